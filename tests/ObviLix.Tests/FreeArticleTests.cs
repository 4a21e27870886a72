/*
 * Checks the free article engine without any network access. CreateFree first lets
 * LocalFactDatabase add the built-in facts that match the topic to the research object, then hands
 * that same object to FreeArticleEngine.Create with a fixed type, length and style. The tests can
 * then inspect both what was added to the research and the finished article: title, slug, body,
 * HTML links, tags, list numbering, profile tags taken from topic words, recommended titles per
 * article type and the SEO score.
 */
using ObviLix.Models;
using ObviLix.Services;

namespace ObviLix.Tests;

public sealed class FreeArticleTests
{
    private readonly FreeArticleEngine _engine = new();

    private SeoArticleResult CreateFree(string topic, WebResearchResult research)
    {
        // AddMatchingFacts fills research in place, so it must run before Create for the article
        // to include those facts and sources.
        LocalFactDatabase.AddMatchingFacts(topic, research);
        return _engine.Create(topic, "정보글", "보통", "기본", research);
    }

    [Fact]
    public void WatermelonTopicGetsTheBuiltInFactsAndTheirSource()
    {
        var research = new WebResearchResult();
        var article = CreateFree("수박 효능", research);

        // "수박 효능" brings four facts and exactly one source on fdc.nal.usda.gov, and the slug joins
        // the topic words with a hyphen.
        Assert.Equal(4, research.Facts.Count);
        Assert.Equal("fdc.nal.usda.gov", Assert.Single(research.Sources).Domain);
        Assert.Equal("수박 효능 총정리｜핵심 정보와 확인할 점", article.Title);
        Assert.Equal("수박-효능", article.Slug);
        Assert.Contains("- 생수박은 100g 기준 약 30kcal입니다.", article.PlainText);
        Assert.Contains("- USDA FoodData Central / Watermelon nutrition (fdc.nal.usda.gov)", article.PlainText);
        Assert.Contains("<a href=\"https://fdc.nal.usda.gov/food-search?query=watermelon%20raw\"", article.Html);
        Assert.StartsWith("#수박효능", article.Tags);
    }

    [Fact]
    public void CountedTopicGetsAListArticleWithoutResearch()
    {
        var research = new WebResearchResult();
        var article = CreateFree("캠핑 용품 7가지", research);

        // Nothing built in matches this topic, so the body says that too little material was found
        // and has no source section. The number 7 in the topic sets the list length, so item 8
        // must not appear.
        Assert.Empty(research.Facts);
        Assert.Equal("캠핑 용품 TOP 7｜실제로 자주 쓰는 기준으로 정리", article.Title);
        Assert.Contains("7. 가성비를 고려한 선택형", article.PlainText);
        Assert.DoesNotContain("8. ", article.PlainText);
        Assert.Contains("인터넷에서 확인 가능한 구체적 자료를 충분히 찾지 못했습니다", article.PlainText);
        Assert.DoesNotContain("참고한 출처", article.PlainText);

        // Asking for 20 items is capped at ten: the title says TOP 10 and the list ends at item
        // 10.
        var twenty = CreateFree("캠핑 용품 20가지", new WebResearchResult());
        Assert.StartsWith("캠핑 용품 TOP 10｜", twenty.Title);
        Assert.Contains("10. 보관이 쉬운 간편형", twenty.PlainText);
    }

    [Fact]
    public void ProfileWordsCountOnlyWhereTheyMeanTheProfile()
    {
        // Each topic word picks its profile, and that profile shows up as a tag such as #증상, #증거,
        // #수수료 or #사용후기.
        Assert.Contains("#증상", CreateFree("감기약 부작용", new WebResearchResult()).Tags);
        Assert.Contains("#증거", CreateFree("전세 계약 주의사항", new WebResearchResult()).Tags);
        Assert.Contains("#수수료", CreateFree("자동차 리스", new WebResearchResult()).Tags);
        Assert.Contains("#사용후기", CreateFree("캠핑 용품 리스트", new WebResearchResult()).Tags);
    }

    [Fact]
    public void RecommendedTitlesFollowTheArticleType()
    {
        var titles = _engine.CreateRecommendedTitles("아이폰 갤럭시", "비교글");

        Assert.Equal(5, titles.Count);
        Assert.Equal("아이폰 갤럭시 비교 총정리｜차이점과 선택 기준", titles[0]);
        Assert.StartsWith("아이폰 갤럭시 솔직 후기", _engine.CreateRecommendedTitles("아이폰 갤럭시", "후기글")[0]);
    }

    [Fact]
    public void SeoScoreRewardsAFullArticleAndPenalisesRepeats()
    {
        var article = CreateFree("수박 효능", new WebResearchResult());

        // The scores are pinned exactly: a full article scores 89, an empty title and body 35, and
        // a body that repeats one sentence 27, which is below the empty case, so repeats lose
        // points.
        Assert.Equal(89, _engine.CalculateSeoScore("수박 효능", article.Title, article.PlainText));
        Assert.Equal(35, _engine.CalculateSeoScore("수박 효능", string.Empty, string.Empty));
        var repeated = "수박은 여름에 먹기 좋은 과일입니다. 수박은 여름에 먹기 좋은 과일입니다.";
        Assert.Equal(27, _engine.CalculateSeoScore("수박 효능", string.Empty, repeated));
    }
}
