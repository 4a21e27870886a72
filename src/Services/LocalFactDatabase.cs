/*
 * Keeps a fixed in-memory table of fruit nutrition facts and copies the facts of every matching
 * entry into a research result. Each entry pairs Korean and English keywords with one source and
 * its fact sentences. The topic is matched by a case-insensitive substring test, so one topic can
 * pull in several entries, and each match adds all of its facts plus one source record.
 */
using ObviLix.Models;

namespace ObviLix.Services;

public static class LocalFactDatabase
{
    /// <summary>
    /// All facts in a pack share its single SourceTitle and SourceUrl, and any one of Keys is
    /// enough to select the pack.
    /// </summary>
    private sealed record FactPack(
        string[] Keys,
        string SourceTitle,
        string SourceUrl,
        string[] Facts);

    private static readonly FactPack[] Packs =
    [
        new(
            Keys: ["수박", "watermelon"],
            SourceTitle: "USDA FoodData Central / Watermelon nutrition",
            SourceUrl: "https://fdc.nal.usda.gov/food-search?query=watermelon%20raw",
            Facts:
            [
                "생수박은 100g 기준 약 30kcal입니다.",
                "생수박은 약 91%가 수분입니다.",
                "생수박 100g에는 탄수화물이 약 7.6g, 당류가 약 6.2g 들어 있습니다.",
                "수박은 지방과 단백질 함량이 매우 낮은 과일입니다."
            ]),

        new(
            Keys: ["바나나", "banana"],
            SourceTitle: "USDA FoodData Central / Banana nutrition",
            SourceUrl: "https://fdc.nal.usda.gov/food-search?query=banana%20raw",
            Facts:
            [
                "생바나나는 100g 기준 약 89kcal입니다.",
                "중간 크기 바나나 1개는 크기에 따라 대략 100kcal 안팎입니다."
            ]),

        new(
            Keys: ["사과", "apple"],
            SourceTitle: "USDA FoodData Central / Apple nutrition",
            SourceUrl: "https://fdc.nal.usda.gov/food-search?query=apple%20raw",
            Facts:
            [
                "껍질을 포함한 생사과는 100g 기준 약 52kcal입니다."
            ]),

        new(
            Keys: ["딸기", "strawberry"],
            SourceTitle: "USDA FoodData Central / Strawberry nutrition",
            SourceUrl: "https://fdc.nal.usda.gov/food-search?query=strawberries%20raw",
            Facts:
            [
                "생딸기는 100g 기준 약 32kcal입니다."
            ]),

        new(
            Keys: ["참외", "korean melon"],
            SourceTitle: "식품 영양성분 자료 기준",
            SourceUrl: "https://various.foodsafetykorea.go.kr/nutrient/",
            Facts:
            [
                "참외의 열량은 품종과 자료 기준에 따라 차이가 있지만 100g당 대체로 30kcal 안팎입니다."
            ])
    ];

    /// <summary>
    /// A null topic throws when Contains is called on it. A topic with no keyword leaves the result
    /// unchanged.
    /// </summary>
    public static void AddMatchingFacts(string topic, WebResearchResult result)
    {
        foreach (var pack in Packs)
        {
            // Matching is by substring, so a topic such as "수박주스 만들기" or "Watermelon smoothie"
            // selects the watermelon pack.
            if (!pack.Keys.Any(k => topic.Contains(k, StringComparison.OrdinalIgnoreCase)))
                continue;

            foreach (var fact in pack.Facts)
            {
                // Every built-in fact gets the same fixed confidence of 96, whatever its source.
                result.Facts.Add(new ResearchFact
                {
                    Text = fact,
                    SourceTitle = pack.SourceTitle,
                    SourceUrl = pack.SourceUrl,
                    Confidence = 96
                });
            }

            // Domain keeps only the host part of SourceUrl, without scheme or path. Nothing here
            // checks for entries already present, so calling again with the same result adds the
            // facts and source a second time.
            result.Sources.Add(new ResearchSource
            {
                Title = pack.SourceTitle,
                Url = pack.SourceUrl,
                Domain = new Uri(pack.SourceUrl).Host
            });
        }
    }
}
