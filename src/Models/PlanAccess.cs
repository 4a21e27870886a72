namespace ObviLix.Models;

/// <summary>
/// The plan in force and what it allows, as PlanService builds it.
/// </summary>
public sealed class PlanAccess
{
    public string Plan { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public int DailyLimit { get; set; }
    public int UsedToday { get; set; }
    public int MaxOutputCharacters { get; set; }
    public List<string> AllowedLengths { get; set; } = new();
    public bool ImageGeneration { get; set; }
    public bool HtmlGeneration { get; set; }
    public bool WordpressPublishing { get; set; }
}
