/*
 * Carries one generated article, with single image fields and a list of images. Validate rejects
 * an article with no title or no body. System.IO is imported for InvalidDataException.
 */
using System.IO;
using System.Text.Json.Serialization;

namespace ObviLix.Models;

/// <summary>
/// A finished article. The JSON names are the snake_case keys that PromptService asks the model
/// for, so its reply binds as written.
/// </summary>
public sealed class SeoArticleResult
{
    public string Title { get; set; } = string.Empty;
    [JsonPropertyName("meta_title")] public string MetaTitle { get; set; } = string.Empty;
    [JsonPropertyName("meta_description")] public string MetaDescription { get; set; } = string.Empty;
    public string Slug { get; set; } = string.Empty;
    /// <summary>
    /// Tags is one string, shown as it is in the hashtags box.
    /// </summary>
    public string Tags { get; set; } = string.Empty;
    public string Html { get; set; } = string.Empty;
    [JsonPropertyName("plain_text")] public string PlainText { get; set; } = string.Empty;
    [JsonPropertyName("image_title")] public string ImageTitle { get; set; } = string.Empty;
    [JsonPropertyName("image_prompt")] public string ImagePrompt { get; set; } = string.Empty;
    [JsonPropertyName("image_alt")] public string ImageAlt { get; set; } = string.Empty;
    [JsonPropertyName("image_filename")] public string ImageFilename { get; set; } = string.Empty;
    /// <summary>
    /// MainWindow's image generation reads the first entry here, not the single image_* fields
    /// above.
    /// </summary>
    public List<ArticleImage> Images { get; set; } = new();

    /// <summary>
    /// Whitespace-only counts as missing. A body in either PlainText or Html is enough, so an empty
    /// plain_text with HTML present passes.
    /// </summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Title))
            throw new InvalidDataException("생성된 글에 제목이 없습니다.");
        if (string.IsNullOrWhiteSpace(PlainText) && string.IsNullOrWhiteSpace(Html))
            throw new InvalidDataException("생성된 글에 본문이 없습니다.");
    }
}

public sealed class ArticleImage
{
    public string Title { get; set; } = string.Empty;
    public string Prompt { get; set; } = string.Empty;
    public string Alt { get; set; } = string.Empty;
    public string Filename { get; set; } = string.Empty;
}
