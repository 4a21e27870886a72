/*
 * Sends GET pings for click and impression events to the endpoints in TrackingConfig, doing
 * nothing when tracking is disabled or the chosen endpoint is blank.
 */
using System.Net.Http;
using ObviLix.Models;

namespace ObviLix.Services;

public sealed class TrackingService
{
    public Task TrackClickAsync(TrackingConfig config, string placement, string itemId)
        => TrackAsync(config.ClickEndpoint, config, placement, itemId);

    public Task TrackImpressionAsync(TrackingConfig config, string placement, string itemId)
        => TrackAsync(config.ImpressionEndpoint, config, placement, itemId);

    private static async Task TrackAsync(string endpoint, TrackingConfig config, string placement, string itemId)
    {
        if (!config.Enabled || string.IsNullOrWhiteSpace(endpoint)) return;
        try
        {
            // Joins with "&" when the endpoint already has a query string, so ".../t?a=1" becomes
            // ".../t?a=1&placement=...&id=...".
            var separator = endpoint.Contains('?') ? "&" : "?";
            var url = endpoint + separator + "placement=" + Uri.EscapeDataString(placement) + "&id=" + Uri.EscapeDataString(itemId ?? string.Empty);
            // A new client per call with a two-second timeout limits how long a slow endpoint can
            // delay the awaiting caller.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
            await http.GetAsync(url);
        }
        catch
        {
            // 추적 실패가 본문 생성이나 링크 이동을 방해하지 않도록 조용히 건너뜁니다.
        }
    }
}
