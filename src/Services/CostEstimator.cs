/*
 * Estimates what one OpenAI call costs from its token counts, using the published standard
 * per-million-token prices of the text models that the settings offer.
 */
namespace ObviLix.Services;

public static class CostEstimator
{
    private static readonly Dictionary<string, (decimal Input, decimal Output)> PricesPerMillion =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["gpt-4.1-mini"] = (0.40m, 1.60m),
            ["gpt-4.1"] = (2.00m, 8.00m),
            ["gpt-4.1-nano"] = (0.10m, 0.40m),
            ["gpt-4o"] = (2.50m, 10.00m),
            ["gpt-4o-mini"] = (0.15m, 0.60m),
            ["gpt-5"] = (1.25m, 10.00m),
            ["gpt-5-mini"] = (0.25m, 2.00m),
            ["gpt-5-nano"] = (0.05m, 0.40m)
        };

    public static IReadOnlyCollection<string> Models => PricesPerMillion.Keys;

    /// <summary>
    /// An unknown model costs 0.
    /// </summary>
    public static decimal EstimateUsd(string model, int inputTokens, int outputTokens) =>
        PricesPerMillion.TryGetValue(model ?? string.Empty, out var price)
            ? (inputTokens * price.Input + outputTokens * price.Output) / 1_000_000m
            : 0m;
}
