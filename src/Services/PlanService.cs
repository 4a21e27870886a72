/*
 * Builds a fixed free-tier access record from local settings and today's creation count, with
 * image, HTML and publishing features switched off.
 */
using System.Net.Http.Json;
using System.Text.Json;
using ObviLix.Models;

namespace ObviLix.Services;

public sealed class PlanService
{
    public PlanAccess CreateLocalFallback(AppConfig config, UserState state) =>
        new()
        {
            Plan = "free",
            DisplayName = "FREE",
            DailyLimit = Math.Max(1, config.Api.FreeDailyLimit),
            UsedToday = Math.Min(state.TodayCreated, Math.Max(1, config.Api.FreeDailyLimit)),
            MaxOutputCharacters = 50000,
            AllowedLengths = new List<string> { "짧게", "보통", "길게", "아주 길게" },
            ImageGeneration = false,
            HtmlGeneration = false,
            WordpressPublishing = false
        };
}
