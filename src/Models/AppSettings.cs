namespace ObviLix.Models;

/// <summary>
/// The user's settings file: the API key as DPAPI-protected base64 and the OpenAI options.
/// </summary>
public sealed class AppSettings
{
    public string EncryptedApiKey { get; set; } = string.Empty;
    public string Model { get; set; } = "gpt-4.1-mini";
    public int TimeoutSeconds { get; set; } = 180;
    public string PromptProfile { get; set; } = "기본";
}
