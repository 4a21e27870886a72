/*
 * Counts generations in a text file under the user's local application data and decides from that
 * count and the popup settings whether to show a popup and which target URL to open. The count
 * that IncreaseAndGetCount returns is the value ShouldShow takes.
 */
using System.IO;
using ObviLix.Models;

namespace ObviLix.Services;

public sealed class PopupService
{
    private readonly string _countPath;

    public PopupService()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObviLixFree");
        Directory.CreateDirectory(dir);
        _countPath = Path.Combine(dir, "generation-count.txt");
    }

    public int IncreaseAndGetCount()
    {
        var count = 0;
        // A missing, unreadable or non-numeric file leaves count at 0, so this call returns 1. A
        // failed write is ignored, so the stored count does not advance.
        try { int.TryParse(File.Exists(_countPath) ? File.ReadAllText(_countPath) : "0", out count); }
        catch { }
        count++;
        try { File.WriteAllText(_countPath, count.ToString()); }
        catch { }
        return count;
    }

    public string GetRandomTargetUrl(PopupConfig config)
    {
        var urls = config.TargetUrls
            .Where(url => !string.IsNullOrWhiteSpace(url))
            .Select(url => url.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (urls.Count == 0 && !string.IsNullOrWhiteSpace(config.TargetUrl))
            urls.Add(config.TargetUrl.Trim());

        // When TargetUrls holds no usable entries, the single TargetUrl is the fallback. With
        // neither set, the result is an empty string.
        return urls.Count == 0 ? string.Empty : urls[Random.Shared.Next(urls.Count)];
    }

    public static bool ShouldShow(PopupConfig config, int count)
    {
        if (!config.Enabled) return false;
        if (count == 1 && config.ShowOnFirst) return true;
        var every = Math.Max(1, config.ShowEvery);
        // With ShowEvery 3, popups appear at counts 4, 7, 10 and so on. Count 1 shows only when
        // ShowOnFirst is set. A ShowEvery of 0 or less acts as 1, so every count after the first
        // shows a popup.
        return count > 1 && (count - 1) % every == 0;
    }
}
