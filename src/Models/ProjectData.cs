namespace ObviLix.Models;

/// <summary>
/// A project file: the screen's choices and the article they produced.
/// </summary>
public sealed class ProjectData
{
    public string Topic { get; set; } = string.Empty;
    public string ArticleType { get; set; } = string.Empty;
    public string Length { get; set; } = string.Empty;
    public string Style { get; set; } = string.Empty;
    public SeoArticleResult Article { get; set; } = new();
}
