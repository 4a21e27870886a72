/*
 * Checks that UserStateService records, saves and reloads user state, and that
 * PlanService.CreateLocalFallback builds a plan from the config and that state. Each
 * UserStateService call returns the updated state. Load reads back what RecordGeneration,
 * SaveDraft, ClearRecentTopics and SyncTodayUsage stored, so the tests share one state file under
 * the temporary home.
 */
using ObviLix.Models;
using ObviLix.Services;

namespace ObviLix.Tests;

public sealed class PlanAndUserStateTests
{
    private readonly UserStateService _states = new();
    private readonly SeoArticleResult _article = new() { Title = "제목", Tags = "#태그", PlainText = "본문" };

    /// <summary>
    /// Only the topic changes between records; the type, length, style and article stay fixed.
    /// </summary>
    private UserState Record(UserState state, string topic) =>
        _states.RecordGeneration(state, topic, "정보글", "보통", "기본", _article);

    [Fact]
    public void FreePlanReachesItsDailyLimitFromTodaysCount()
    {
        var config = new AppConfig { Api = { FreeDailyLimit = 2 } };
        // Two generations today against a limit of 2 exhaust the free plan, which also turns off
        // images, HTML and WordPress publishing.
        var state = Record(Record(new UserState(), "수박 효능"), "캠핑 용품");

        var plan = new PlanService().CreateLocalFallback(config, state);
        Assert.Equal(2, plan.UsedToday);
        Assert.True(plan.UsedToday >= plan.DailyLimit);
        Assert.False(plan.ImageGeneration || plan.HtmlGeneration || plan.WordpressPublishing);

        // A third record still reports UsedToday as 2, so the used count never goes above the
        // limit.
        plan = new PlanService().CreateLocalFallback(config, Record(state, "사과"));
        Assert.Equal(2, plan.UsedToday);

        config.Api.FreeDailyLimit = 0;
        // A configured limit of 0 becomes a limit of 1.
        Assert.Equal(1, new PlanService().CreateLocalFallback(config, state).DailyLimit);
    }

    [Fact]
    public void RecordGenerationKeepsTenRecentTopicsNewestFirst()
    {
        // The old date makes the starting count of 5 stale. After 13 records TodayCreated is 13,
        // not 18, so the count was reset rather than added to.
        var state = new UserState { LastCreatedDate = "2000-01-01", TodayCreated = 5 };
        for (var i = 0; i < 12; i++) state = Record(state, "주제 " + i);
        // Recording "주제 5" again moves it to the front and drops its older entry, while the list
        // stays at ten topics.
        state = Record(state, "주제 5");

        Assert.Equal(13, state.TodayCreated);
        var loaded = _states.Load();
        Assert.Equal(10, loaded.RecentTopics.Count);
        Assert.Equal(["주제 5", "주제 11", "주제 10"], loaded.RecentTopics.Take(3));
        Assert.Single(loaded.RecentTopics, "주제 5");
        Assert.Equal("제목", loaded.LastTitle);
    }

    [Fact]
    public void DraftClearAndSyncArePersisted()
    {
        var state = Record(_states.Load(), "바나나 칼로리");
        state = _states.SaveDraft(state, "딸기", "리스트형", "길게", "뉴스형", "딸기 제목", "#딸기", "딸기 본문");
        state = _states.ClearRecentTopics(state);
        _states.SyncTodayUsage(state, 7);

        var loaded = _states.Load();
        Assert.Equal(("딸기", "리스트형", "길게", "뉴스형"), (loaded.LastTopic, loaded.LastArticleType, loaded.LastLength, loaded.LastWritingStyle));
        Assert.Equal(("딸기 제목", "#딸기", "딸기 본문"), (loaded.LastTitle, loaded.LastHashtags, loaded.LastBody));
        Assert.Empty(loaded.RecentTopics);
        Assert.Equal(7, loaded.TodayCreated);
        // A negative count is clamped to 0.
        Assert.Equal(0, _states.SyncTodayUsage(loaded, -3).TodayCreated);
    }
}
