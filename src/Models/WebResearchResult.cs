namespace ObviLix.Models;

/// <summary>
/// Facts and their sources gathered for a topic, which FreeArticleEngine writes into the article.
/// </summary>
public sealed class WebResearchResult
{
    public List<ResearchFact> Facts { get; set; } = new();
    public List<ResearchSource> Sources { get; set; } = new();
}

public sealed class ResearchFact
{
    public string Text { get; set; } = string.Empty;
    public string SourceTitle { get; set; } = string.Empty;
    public string SourceUrl { get; set; } = string.Empty;
    public int Confidence { get; set; }
}

public sealed class ResearchSource
{
    public string Title { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string Domain { get; set; } = string.Empty;
}
