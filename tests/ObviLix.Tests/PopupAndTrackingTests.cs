/*
 * Checks when PopupService shows its popup and which target URL it picks, and that TrackingService
 * sends click data to a local HttpListener. The tracking test reads the query string the listener
 * receives. It then shows that an impression, and a click sent with a default config, send
 * nothing.
 */
using ObviLix.Models;
using ObviLix.Services;

namespace ObviLix.Tests;

public sealed class PopupAndTrackingTests
{
    [Fact]
    public void PopupShowsOnFirstAndEveryNthGeneration()
    {
        var service = new PopupService();
        var first = service.IncreaseAndGetCount();
        // The starting count depends on earlier runs, so the test only checks that each call adds
        // one.
        Assert.Equal(first + 1, service.IncreaseAndGetCount());

        var config = new PopupConfig { Enabled = true, ShowOnFirst = true, ShowEvery = 3 };
        // With ShowOnFirst and ShowEvery 3, counts 1, 4, 7 and 10 show: the first count, then
        // every third one after it.
        var shown = Enumerable.Range(1, 10).Where(count => PopupService.ShouldShow(config, count));
        Assert.Equal([1, 4, 7, 10], shown);
        config.ShowOnFirst = false;
        Assert.False(PopupService.ShouldShow(config, 1));
        config.Enabled = false;
        Assert.False(PopupService.ShouldShow(config, 4));
    }

    [Fact]
    public void TargetUrlFallsBackToTheSingleUrl()
    {
        var service = new PopupService();
        // Blank entries in TargetUrls are skipped, so the single TargetUrl is used, and it is
        // trimmed.
        var config = new PopupConfig { TargetUrls = [" ", ""], TargetUrl = " https://example.com/a " };
        Assert.Equal("https://example.com/a", service.GetRandomTargetUrl(config));

        config.TargetUrls = ["https://example.com/b "];
        Assert.Equal("https://example.com/b", service.GetRandomTargetUrl(config));
        Assert.Equal(string.Empty, service.GetRandomTargetUrl(new PopupConfig()));
    }

    [Fact]
    public async Task TrackingSendsPlacementAndIdOnlyWhenEnabled()
    {
        using var listener = TestSupport.StartListener(out var url);
        var config = new TrackingConfig { Enabled = true, ClickEndpoint = url + "click?app=obvilix" };
        var service = new TrackingService();

        // Start waiting for the request before sending it, and close the response before awaiting
        // the click, so TrackClickAsync can finish.
        var next = listener.GetContextAsync();
        var click = service.TrackClickAsync(config, "popup", "https://example.com/a b");
        var context = await next;
        Assert.Equal("/click", context.Request.Url!.AbsolutePath);
        Assert.Equal("obvilix", context.Request.QueryString["app"]);
        Assert.Equal("popup", context.Request.QueryString["placement"]);
        // The query the endpoint already had (app=obvilix) is kept beside placement and id, and
        // the encoded id decodes back to the original text, space included.
        Assert.Equal("https://example.com/a b", context.Request.QueryString["id"]);
        context.Response.Close();
        await click;

        next = listener.GetContextAsync();
        await service.TrackImpressionAsync(config, "popup", "x");
        await service.TrackClickAsync(new TrackingConfig { ClickEndpoint = url }, "popup", "x");
        // No request arrived, so neither the impression with this config nor the click with a
        // default config reached the listener.
        Assert.False(next.IsCompleted);
    }
}
