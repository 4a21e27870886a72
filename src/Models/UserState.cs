namespace ObviLix.Models;

/// <summary>
/// What UserStateService keeps between runs: today's and the total generation counts, the last
/// draft and the recent topics, newest first.
/// </summary>
public sealed class UserState
{
    public int TodayCreated { get; set; }
    public int TotalCreated { get; set; }
    public string LastCreatedDate { get; set; } = string.Empty;
    public string LastTopic { get; set; } = string.Empty;
    public string LastTitle { get; set; } = string.Empty;
    public string LastHashtags { get; set; } = string.Empty;
    public string LastBody { get; set; } = string.Empty;
    public string LastArticleType { get; set; } = string.Empty;
    public string LastLength { get; set; } = string.Empty;
    public string LastWritingStyle { get; set; } = string.Empty;
    public List<string> RecentTopics { get; set; } = new();
}
