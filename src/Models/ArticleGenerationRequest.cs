namespace ObviLix.Models;

/// <summary>
/// What the AI article job is asked for: the screen's choices and the OpenAI settings.
/// </summary>
public sealed class ArticleGenerationRequest
{
    public string Keyword { get; set; } = string.Empty;
    public string Length { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Style { get; set; } = string.Empty;
    public string PromptProfile { get; set; } = string.Empty;
    public int ImageCount { get; set; }
    public string Model { get; set; } = string.Empty;
    public int TimeoutSeconds { get; set; }
}

public sealed record GenerationResponse(
    SeoArticleResult Article,
    int InputTokens,
    int OutputTokens,
    int TotalTokens,
    decimal EstimatedUsd);
