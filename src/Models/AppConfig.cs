/*
 * Settings read from config.json. Every section and field starts with a default, so a file that
 * leaves any of them out still loads.
 */
namespace ObviLix.Models;

/// <summary>
/// The program's config.json, which sits beside the program and survives updates.
/// </summary>
public sealed class AppConfig
{
    public ApiConfig Api { get; set; } = new();
    public PopupConfig Popup { get; set; } = new();
    public TrackingConfig Tracking { get; set; } = new();
}

public sealed class ApiConfig
{
    /// <summary>
    /// This default of 5 applies when config.json gives no value.
    /// </summary>
    public int FreeDailyLimit { get; set; } = 5;
}

public sealed class PopupConfig
{
    public bool Enabled { get; set; }
    public bool ShowOnFirst { get; set; }
    public int ShowEvery { get; set; } = 3;
    public List<string> TargetUrls { get; set; } = new();
    public string TargetUrl { get; set; } = string.Empty;
}

public sealed class TrackingConfig
{
    public bool Enabled { get; set; }
    public string ClickEndpoint { get; set; } = string.Empty;
    public string ImpressionEndpoint { get; set; } = string.Empty;
}
