/*
 * Builds the text sent to an article-writing model: a fixed system instruction that demands one
 * JSON object with set fields, a user prompt filled from an ArticleGenerationRequest, and an
 * output-token cap. The same length label drives both the prompt targets and the token cap. The
 * short, long and very long labels get their own values in both switches, and any other label
 * falls to the middle tier in both.
 */
using ObviLix.Models;

namespace ObviLix.Services;

public sealed class PromptService
{
    /// <summary>
    /// Returns a constant raw string; it asks for both the images array and the older single
    /// image_* fields, and the single fields stay empty strings when zero images are requested.
    /// </summary>
    public string BuildSystemInstructions()
    {
        return """
You are an elite Korean SEO editor. Return only one valid JSON object without markdown fences or commentary.
The JSON must contain these fields: title, meta_title, meta_description, slug, tags, html, plain_text, image_title, image_prompt, image_alt, image_filename, images.
"images" must be a JSON array. Each item must contain exactly these string fields: title, prompt, alt, filename.
Never fabricate statistics, laws, prices, deadlines, official benefits, medical claims, or current facts. When verification is unavailable, avoid false precision.
Write natural, useful Korean with high information density and minimal repetition.
HTML must be article-body HTML only: no html, head, body, style, script, iframe. Use one h1, multiple h2/h3, short p blocks, ul/ol, strong, blockquote, and table only when useful.
Include a concise summary box using a div with inline styles, practical steps, examples, checklist, cautions, comparison table when relevant, FAQ with at least 5 questions, and a decisive conclusion.
Tags must be comma-separated and include core, related, long-tail, and question-intent keywords.
Each image prompt must describe a distinct professional editorial visual relevant to a different section of the article, without logos, watermarks, tiny text, or misleading claims.
The first image is the featured image. Every filename must be lowercase English with hyphens and .png.
For zero requested images, return an empty images array and keep the legacy image fields as empty strings.
""";
    }

    public string BuildUserPrompt(ArticleGenerationRequest request)
    {
        // Maps the length label to a tuple of character range, tag count range and H2 section
        // count. For example "길게" gives 12,000~18,000 characters, 15~25 tags and 10~14 sections. A
        // null or unknown label matches no constant and takes the default middle tier.
        var lengthTarget = request.Length switch
        {
            "짧게" => ("3,000~4,500 Korean characters", "8~12", "5~7 major H2 sections"),
            "길게" => ("12,000~18,000 Korean characters", "15~25", "10~14 major H2 sections"),
            "아주 길게" => ("18,000~24,000 Korean characters", "20~30", "14~18 major H2 sections"),
            _ => ("7,000~10,000 Korean characters", "12~18", "8~11 major H2 sections")
        };

        // The tuple is read as Item1 for length, Item3 for structure and Item2 for tags.
        // ImageCount appears twice, so the model is given the count and told the images array must
        // hold exactly that many items.
        return $"""
Create a production-ready Korean SEO article.
Keyword: {request.Keyword}
Length target: {lengthTarget.Item1}; do not stop early.
Structure target: {lengthTarget.Item3}.
Category: {request.Category}
Tone: {request.Style}
Profile: {request.PromptProfile}
Tags: {lengthTarget.Item2} tags.
Requested image count: {request.ImageCount}. Return exactly {request.ImageCount} items in the images array.

Rules:
- Resolve the reader's primary search intent immediately.
- Expand with concrete explanations, scenarios, decision criteria, mistakes, action steps, checklist, FAQ, and conclusion rather than filler.
- Keep paragraphs mobile-friendly and avoid repetitive introductions or summaries.
- If the topic depends on current facts, clearly phrase uncertain items as items the reader should verify; never invent dates or numbers.
- HTML and plain_text must carry the same complete article, not a shortened summary.
- Image 1 is the featured visual. Later images must map to different H2 sections and must not repeat the same composition.
- Return only the requested JSON object.
""";
    }

    /// <summary>
    /// Uses the same labels as the switch in BuildUserPrompt, and an unknown label gets 15000, in
    /// line with that method's default middle tier.
    /// </summary>
    public int GetMaximumOutputTokens(string length) => length switch
    {
        "짧게" => 7000,
        "길게" => 26000,
        "아주 길게" => 32000,
        _ => 15000
    };
}
