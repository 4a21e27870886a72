/*
 * Persists AppSettings as settings.json in an ObviLix folder under the user's local application
 * data, and stores the API key there only in the form returned by DpapiHelper.Protect.
 */
using System.IO;
using System.Text.Json;
using ObviLix.Helpers;
using ObviLix.Models;

namespace ObviLix.Services;

public sealed class SettingsService
{
    private readonly string _settingsDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObviLix");

    public string SettingsPath => Path.Combine(_settingsDirectory, "settings.json");

    /// <summary>
    /// A missing file, an unreadable file or bad JSON all yield default settings instead of an
    /// exception.
    /// </summary>
    public AppSettings Load()
    {
        try
        {
            if (!File.Exists(SettingsPath)) return new AppSettings();
            var json = File.ReadAllText(SettingsPath);
            return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
        }
        catch { return new AppSettings(); }
    }

    public void Save(AppSettings settings, string plainApiKey)
    {
        Directory.CreateDirectory(_settingsDirectory);
        // A blank key is stored as empty; any other key is trimmed and then protected, and either
        // way the previous EncryptedApiKey is replaced.
        settings.EncryptedApiKey = string.IsNullOrWhiteSpace(plainApiKey)
            ? string.Empty
            : DpapiHelper.Protect(plainApiKey.Trim());

        var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(SettingsPath, json);
    }

    /// <summary>
    /// Returns empty when nothing is stored or when unprotecting throws, so a caller cannot tell a
    /// missing key from one that fails to decrypt.
    /// </summary>
    public string GetApiKey(AppSettings settings)
    {
        if (string.IsNullOrWhiteSpace(settings.EncryptedApiKey)) return string.Empty;
        try { return DpapiHelper.Unprotect(settings.EncryptedApiKey); }
        catch { return string.Empty; }
    }
}
