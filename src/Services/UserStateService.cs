/*
 * Keeps per-user writing state in user-state.json under local application data: daily and total
 * generation counts, the last topic and draft, and up to ten recent topics. Every public method
 * passes the state through Normalize first, and each method that changes state saves it at once
 * and returns the same object. Normalize resets the daily count whenever the stored date is not
 * today's local date, so the count starts over after local midnight.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using ObviLix.Models;

namespace ObviLix.Services;

public sealed class UserStateService
{
    private readonly string _path;
    private readonly JsonSerializerOptions _options = new() { WriteIndented = true };

    public UserStateService()
    {
        // The folder is created once in the constructor, so later writes do not need a directory
        // check.
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PQBlogWriterFree");
        Directory.CreateDirectory(root);
        _path = Path.Combine(root, "user-state.json");
    }

    public UserState Load()
    {
        try
        {
            if (!File.Exists(_path)) return Normalize(new UserState());
            return Normalize(JsonSerializer.Deserialize<UserState>(File.ReadAllText(_path)) ?? new UserState());
        }
        catch { return Normalize(new UserState()); }
    }

    public void Save(UserState state)
    {
        // Write failures are swallowed, so the in-memory state can run ahead of the file without
        // any error reaching the caller.
        try { File.WriteAllText(_path, JsonSerializer.Serialize(Normalize(state), _options)); }
        catch { }
    }

    public UserState RecordGeneration(UserState state, string topic, string articleType, string length, string writingStyle, SeoArticleResult article)
    {
        state = Normalize(state);
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        // Normalize has just reset a stale date, so this branch only runs if the local date
        // changes between the two calls.
        if (state.LastCreatedDate != today)
        {
            state.LastCreatedDate = today;
            state.TodayCreated = 0;
        }
        state.TodayCreated++;
        state.TotalCreated++;
        state.LastTopic = topic;
        state.LastTitle = article.Title;
        state.LastHashtags = article.Tags;
        state.LastBody = article.PlainText;
        state.LastArticleType = articleType;
        state.LastLength = length;
        state.LastWritingStyle = writingStyle;
        // Moves the topic to the front, drops case-insensitive duplicates and keeps the first ten,
        // so entering an earlier topic again puts it at position 0 without a second copy.
        state.RecentTopics.RemoveAll(x => string.Equals(x, topic, StringComparison.OrdinalIgnoreCase));
        state.RecentTopics.Insert(0, topic);
        if (state.RecentTopics.Count > 10) state.RecentTopics = state.RecentTopics.Take(10).ToList();
        Save(state);
        return state;
    }

    public UserState SyncTodayUsage(UserState state, int serverUsedToday)
    {
        state = Normalize(state);
        // The server's count replaces the local one, and negative values are clamped to zero.
        state.TodayCreated = Math.Max(0, serverUsedToday);
        state.LastCreatedDate = DateTime.Now.ToString("yyyy-MM-dd");
        Save(state);
        return state;
    }

    public UserState SaveDraft(UserState state, string topic, string articleType, string length, string writingStyle, string title, string hashtags, string body)
    {
        state = Normalize(state);
        state.LastTopic = topic;
        state.LastArticleType = articleType;
        state.LastLength = length;
        state.LastWritingStyle = writingStyle;
        state.LastTitle = title;
        state.LastHashtags = hashtags;
        state.LastBody = body;
        Save(state);
        return state;
    }

    public UserState ClearRecentTopics(UserState state)
    {
        state = Normalize(state);
        state.RecentTopics.Clear();
        Save(state);
        return state;
    }

    private static UserState Normalize(UserState state)
    {
        // Replaces a null list, such as one read from JSON holding null for the recent topics, so
        // callers can use the list without a null check.
        state.RecentTopics ??= new();
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        if (state.LastCreatedDate != today)
        {
            state.LastCreatedDate = today;
            state.TodayCreated = 0;
        }
        return state;
    }
}
