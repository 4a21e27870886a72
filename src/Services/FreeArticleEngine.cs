/*
 * Turns a topic string into a complete Korean blog article, writing plain text and HTML side by
 * side; it also suggests titles and gives a draft a heuristic SEO score. Create normalizes the
 * topic and classifies it once into an Intent, the reader's goal, and a TopicProfile, the subject
 * area. It passes both values to every builder, so headings, paragraphs, checklists, FAQ and meta
 * text all follow the same branch. Two StringBuilders are filled in lockstep, and every append
 * helper writes to both. Optional research facts are split between an early answer block and a
 * later details block, and only the plain text is then de-duplicated by paragraph.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using ObviLix.Models;

namespace ObviLix.Services;

/// <summary>
/// Holds no fields and every helper is static, so one instance can serve any number of calls.
/// </summary>
public sealed class FreeArticleEngine
{
    /// <summary>
    /// Builds the article in a fixed order: title, introduction, research answer, planned sections,
    /// research details, summary, FAQ, related topics and conclusion. length sets how many sections
    /// the plan has, and style rewrites sentence endings through Tone. research may be null or
    /// empty; a fallback note then stands in for the answer block.
    /// </summary>
    public SeoArticleResult Create(string topic, string articleType, string length, string style, WebResearchResult? research = null)
    {
        // Collapses whitespace runs and trims, so a null topic becomes an empty string and later
        // Contains and Regex calls always get a non-null value.
        topic = NormalizeTopic(topic);
        var intent = AnalyzeIntent(topic, articleType);
        var profile = DetectProfile(topic);
        // Reuses the title generator and takes its first candidate, so the article title is always
        // the first template of the matching intent branch.
        var title = CreateRecommendedTitles(topic, articleType).First();
        var keywords = BuildRelatedKeywords(topic, intent, profile);
        var sections = BuildPlan(topic, articleType, style, intent, profile, keywords);
        // BuildPlan's size depends on the intent: 7 sections for most intents, and 3 to 10 items
        // plus 3 for lists. ResizePlan then trims or pads that plan to the length target, which for
        // a list is raised to keep the opening section and every item that the title counts.
        var target = GetSectionTarget(length);
        if (intent == Intent.List) target = Math.Max(target, 1 + ListItemCount(ExtractCount(topic)));
        sections = ResizePlan(sections, target, topic, style, intent, profile, keywords);

        // The plain builder gets raw text with blank lines between blocks, while html gets encoded
        // markup with no separators.
        var plain = new StringBuilder();
        var html = new StringBuilder();
        plain.AppendLine(title).AppendLine();
        // Every value written into html goes through E, while plain gets the raw text; both
        // writers receive the same blocks in the same order.
        html.Append($"<h1>{E(title)}</h1>");

        // The introduction quotes the chosen title, so it has to be built after the title is
        // picked.
        var intro = BuildIntroduction(topic, title, style, intent, profile);
        AppendParagraphs(plain, html, intro);

        // Placed right after the introduction, so researched facts, or the fallback note, come
        // before any generic section.
        AppendResearchAnswer(topic, research, plain, html);

        foreach (var section in sections)
        {
            plain.AppendLine(section.Heading).AppendLine();
            html.Append($"<h2>{E(section.Heading)}</h2>");
            foreach (var paragraph in section.Paragraphs)
                AppendParagraphs(plain, html, paragraph);

            // Sections without items emit no list at all, which avoids an empty ul element in the
            // HTML.
            if (section.Items.Count > 0)
            {
                foreach (var item in section.Items)
                    plain.AppendLine($"- {item}");
                // The blank line closes the bullet block, so ReviewPlainText later treats the
                // whole list as one paragraph.
                plain.AppendLine();
                html.Append("<ul>");
                foreach (var item in section.Items)
                    html.Append($"<li>{E(item)}</li>");
                html.Append("</ul>");
            }
        }

        // Starts after the first four facts, which AppendResearchAnswer already printed, so no
        // fact appears twice.
        AppendResearchDetails(research, plain, html);
        // The summary and FAQ headings written here are the exact strings CalculateSeoScore looks
        // for.
        AppendSummary(topic, plain, html, intent, profile);
        AppendFaq(topic, articleType, plain, html, intent, profile);
        AppendRelatedTopics(topic, plain, html, intent, profile);

        // The conclusion's closing caution depends on the profile, just like the introduction's
        // opening caution.
        var conclusion = BuildConclusion(topic, style, intent, profile);
        plain.AppendLine("마무리").AppendLine();
        html.Append("<h2>마무리</h2>");
        AppendParagraphs(plain, html, conclusion);

        // Only the plain text is stripped of repeated paragraphs; the HTML keeps every block as
        // appended.
        var cleanedBody = ReviewPlainText(plain.ToString(), topic);
        // Hashtags come from the same keyword list that fed the extension sections and the final
        // checklist.
        var hashtags = CreateHashtags(topic, articleType, keywords);

        // MetaTitle equals Title, while Slug and MetaDescription are built from the normalized
        // topic rather than the title.
        return new SeoArticleResult
        {
            Title = title,
            MetaTitle = title,
            MetaDescription = BuildMetaDescription(topic, intent, profile),
            Slug = BuildSlug(topic),
            Tags = hashtags,
            PlainText = cleanedBody,
            Html = html.ToString()
        };
    }

    /// <summary>
    /// Chooses one of six five-title templates by intent and fills in the topic with its ranking
    /// and count words removed. The branches are tested in order, so a List intent is decided
    /// before the compare or review branch can apply.
    /// </summary>
    public IReadOnlyList<string> CreateRecommendedTitles(string topic, string articleType)
    {
        topic = NormalizeTopic(topic);
        var intent = AnalyzeIntent(topic, articleType);
        // ExtractCount returns the first run of digits, or 0 when there is none; 0 means no count
        // was asked for.
        var count = ExtractCount(topic);
        var core = CleanTitleTopic(topic);
        var titles = new List<string>();
        if (intent == Intent.List)
        {
            // Example: "캠핑 용품 7가지" gives n = "7". A list topic matched only by a word such as
            // "추천", or whose number is 0, gets five; the count is clamped as the list sections are.
            var n = ListItemCount(count).ToString();
            titles.Add($"{core} TOP {n}｜실제로 자주 쓰는 기준으로 정리");
            titles.Add($"{core} {n}가지 추천｜용도별 선택 기준까지");
            titles.Add($"{core} 순위보다 중요한 {n}가지 선택 기준");
            titles.Add($"{core} 베스트 {n}｜처음 고를 때 확인할 점");
            titles.Add($"{core} {n}가지 총정리｜실사용 기준으로 비교");
        }
        else if (intent == Intent.Compare || articleType == "비교글")
        {
            titles.Add($"{core} 비교 총정리｜차이점과 선택 기준");
            titles.Add($"{core}, 무엇이 더 나을까? 상황별 비교");
            titles.Add($"{core} 장단점 비교｜결정 전에 볼 핵심");
            titles.Add($"{core} 비교할 때 놓치기 쉬운 조건 7가지");
            titles.Add($"{core} 선택 가이드｜가격보다 먼저 볼 기준");
        }
        else if (intent == Intent.HowTo)
        {
            titles.Add($"{core} 방법 총정리｜처음부터 순서대로 따라하기");
            titles.Add($"{core} 쉽게 하는 법｜실수 줄이는 체크리스트");
            titles.Add($"{core} 단계별 가이드｜초보자가 놓치는 부분");
            titles.Add($"{core} 제대로 하는 방법과 주의사항");
            titles.Add($"{core} 시작 전 꼭 알아둘 핵심 7가지");
        }
        else if (intent == Intent.Cost)
        {
            titles.Add($"{core} 비용 총정리｜실제로 들어가는 금액과 변수");
            titles.Add($"{core} 가격 비교｜추가 비용까지 확인하는 법");
            titles.Add($"{core} 얼마가 적당할까? 비용 판단 기준");
            titles.Add($"{core} 비용 아끼는 방법과 주의할 점");
            titles.Add($"{core} 가격만 보면 놓치는 핵심 조건");
        }
        else if (intent == Intent.Review || articleType == "후기글")
        {
            titles.Add($"{core} 솔직 후기｜좋았던 점과 아쉬웠던 점");
            titles.Add($"{core} 직접 써보니 알게 된 장단점");
            titles.Add($"{core} 후기｜추천 대상과 비추천 대상");
            titles.Add($"{core} 사용 전 꼭 확인할 현실적인 부분");
            titles.Add($"{core} 경험 후기｜결정 전에 알아둘 점");
        }
        else
        {
            titles.Add($"{core} 총정리｜핵심 정보와 확인할 점");
            titles.Add($"{core} 알아두면 좋은 핵심 가이드");
            titles.Add($"{core}, 사람들이 가장 궁금해하는 내용 정리");
            titles.Add($"{core} 처음 알아볼 때 꼭 확인할 7가지");
            titles.Add($"{core} 쉽게 이해하기｜기준·주의사항·FAQ");
        }

        // Each branch adds five different templates, so this always returns five titles. Create
        // relies on at least one being present.
        return titles.Distinct(StringComparer.OrdinalIgnoreCase).Take(5).ToArray();
    }

    /// <summary>
    /// Scores a draft from a base of 35, adding fixed points for signals in the title and body and
    /// subtracting 8 for a repeated sentence. The highest reachable sum is 98 and the lowest 27, so
    /// the clamp only guards the range. Example: a title of 30 chars that contains the cleaned
    /// topic and "비교", with a body of 3000 chars that has both headings, a "- " and the topic five
    /// times and no repeats, scores 35+18+10+8+8+6+4+4 = 93.
    /// </summary>
    public int CalculateSeoScore(string topic, string title, string body)
    {
        topic = NormalizeTopic(topic);
        int score = 35;
        // Compares against the cleaned topic, so a title that leaves out the count or TOP words
        // still earns the 18 points.
        if (title.Contains(CleanTitleTopic(topic), StringComparison.OrdinalIgnoreCase)) score += 18;
        int length = title.Length;
        // Length is counted in UTF-16 chars, which for Hangul means one per syllable.
        if (length is >= 18 and <= 48) score += 10;
        if (ContainsAny(title, "방법", "비교", "총정리", "기준", "주의", "TOP", "가지")) score += 8;
        // The two length bonuses stack: a body of 4500 chars or more earns 8 plus 5.
        if (body.Length >= 2500) score += 8;
        if (body.Length >= 4500) score += 5;
        // Create always writes both headings, and ReviewPlainText keeps the first copy of every
        // paragraph, so an article from Create always earns these 6 points.
        if (body.Contains("자주 묻는 질문") && body.Contains("핵심 요약")) score += 6;
        // Any "- " sequence counts, including hyphens inside ordinary text, not only bullet lines.
        if (body.Contains("- ")) score += 4;
        // Counts the full normalized topic, not the cleaned one, so a topic containing "TOP 10"
        // must appear word for word to be counted.
        int occurrences = CountOccurrences(body, topic);
        // Too few and too many mentions both miss the bonus; only 3 to 18 inclusive earn it.
        if (occurrences is >= 3 and <= 18) score += 4;
        if (HasRepeatedSentence(body)) score -= 8;
        return Math.Clamp(score, 0, 100);
    }

    /// <summary>
    /// Lays out an opening section, an intent-specific block and two closing sections on mistakes
    /// and a final checklist. ResizePlan keeps sections from the front, so the opening section
    /// always survives and the closing sections go first when the target is smaller. Example: a
    /// list topic with five items gives 1+5+2 = 8 sections, which matches the default length
    /// exactly.
    /// </summary>
    private static List<Section> BuildPlan(string topic, string articleType, string style, Intent intent, TopicProfile profile, List<string> keywords)
    {
        var sections = new List<Section>();
        var core = CleanTitleTopic(topic);
        sections.Add(new Section(
            $"{core}, 먼저 무엇을 알아야 할까요?",
            new List<string>
            {
                Tone(BuildDefinitionParagraph(core, profile), style),
                Tone(BuildPurposeParagraph(core, intent, profile), style)
            },
            BuildOpeningChecklist(intent, profile)));

        if (intent == Intent.List)
        {
            // Passes the raw count; BuildListSections applies its own default and range.
            sections.AddRange(BuildListSections(core, ExtractCount(topic), style, profile));
        }
        else if (intent == Intent.Compare || articleType == "비교글")
        {
            sections.AddRange(BuildCompareSections(core, style, profile));
        }
        else if (intent == Intent.HowTo)
        {
            sections.AddRange(BuildHowToSections(core, style, profile));
        }
        else if (intent == Intent.Cost)
        {
            sections.AddRange(BuildCostSections(core, style, profile));
        }
        else if (intent == Intent.Review || articleType == "후기글")
        {
            sections.AddRange(BuildReviewSections(core, style, profile));
        }
        else
        {
            // Information and Definition intents both land here, since no earlier branch matches
            // them.
            sections.AddRange(BuildInformationSections(core, style, profile));
        }

        sections.Add(new Section(
            "실수하기 쉬운 부분",
            new List<string>
            {
                Tone(BuildMistakeParagraph(core, profile), style),
                Tone("짧은 후기 하나나 광고 문구만 보고 결론을 내리면 실제 조건을 놓칠 수 있습니다. 최소 두세 개의 출처를 같은 기준으로 비교하고, 날짜가 중요한 정보는 최신 안내인지 다시 확인하는 편이 안전합니다.", style)
            },
            new List<string>
            {
                "기준 없이 인기순만 보기",
                "추가 비용과 예외 조건 빼먹기",
                "오래된 정보 그대로 사용하기",
                "내 상황과 다른 후기만 참고하기"
            }));

        // The final checklist depends on keywords, which ties this closing section to the hashtags
        // built from the same list.
        sections.Add(new Section(
            "결정 전에 확인할 체크리스트",
            new List<string>
            {
                Tone($"{core}에 대한 판단을 마치기 전에 목적, 비용, 조건, 위험 요소를 한 번 더 점검하세요. 이 네 가지가 명확하면 선택이 훨씬 쉬워집니다.", style)
            },
            BuildFinalChecklist(core, profile, keywords)));
        return sections;
    }

    /// <summary>
    /// Emits one numbered section per list item, with a label from a fixed list of ten and no
    /// bullet items. The count defaults to 5 and is clamped to 3–10, so labels[i] never goes out of
    /// range: "12" becomes 10 and "2" becomes 3.
    /// </summary>
    private static IEnumerable<Section> BuildListSections(string topic, int requestedCount, string style, TopicProfile profile)
    {
        int count = ListItemCount(requestedCount);
        string[] labels = { "가장 자주 쓰는 기본형", "활용도가 높은 실속형", "공간과 시간을 줄이는 편의형", "관리하기 쉬운 입문형", "상황에 따라 유용한 보조형", "반복 사용에 적합한 내구형", "가성비를 고려한 선택형", "기능을 집중한 전문형", "가족이 함께 쓰기 좋은 공유형", "보관이 쉬운 간편형" };
        for (int i = 0; i < count; i++)
        {
            string heading = $"{i + 1}. {labels[i]}";
            // The paragraph depends on the profile but not on i, so every list section carries the
            // same text. ReviewPlainText keeps only the first copy in the plain output, while the
            // HTML keeps them all.
            string paragraph = profile switch
            {
                TopicProfile.Food => $"{topic} 가운데 이 유형은 준비 과정이 단순하고 일상에서 반복해서 활용하기 좋다는 장점이 있습니다. 맛이나 유행보다 실제 사용 빈도, 세척 편의성, 보관 공간을 기준으로 판단하면 실패 가능성을 줄일 수 있습니다.",
                TopicProfile.Relationship => $"{topic}을 목록으로 볼 때 이 항목은 말보다 반복되는 행동을 확인하는 기준입니다. 한 번의 반응보다 일정 기간 이어지는 태도와 상황에 따른 차이를 함께 보는 것이 중요합니다.",
                TopicProfile.Product => $"{topic} 중 이 유형은 기능이 복잡하지 않고 실제 사용 장면이 분명한 경우에 적합합니다. 구매 전 크기, 재질, 관리 방식, 소모품 여부를 확인하면 만족도를 높일 수 있습니다.",
                _ => $"{topic}을 고를 때 이 항목은 활용 범위와 지속성을 기준으로 볼 만합니다. 처음의 흥미보다 실제로 얼마나 자주 쓰게 되는지, 관리 부담은 어느 정도인지 확인하세요."
            };
            yield return new Section(heading, new List<string> { Tone(paragraph, style) }, new List<string>());
        }
    }

    /// <summary>
    /// Four fixed compare sections; only the first uses profile-specific text, and it carries the
    /// only bullet list.
    /// </summary>
    private static IEnumerable<Section> BuildCompareSections(string topic, string style, TopicProfile profile)
    {
        yield return new Section("비교 기준을 먼저 정하기", new List<string> {
            Tone($"{topic}은 후보부터 나열하기보다 비교 기준을 먼저 정해야 합니다. 가격, 핵심 기능, 사용 편의성, 유지 관리, 사후 지원을 같은 순서로 보면 차이가 선명해집니다.", style),
            Tone(BuildProfileComparison(topic, profile), style)
        }, new List<string> { "처음 드는 비용", "계속 발생하는 비용", "실제 사용 빈도", "관리 난이도", "취소·환불·지원 조건" });
        yield return new Section("가격과 실제 비용의 차이", new List<string> { Tone("표시 가격이 낮아도 소모품, 배송, 유지비, 시간 비용이 더해지면 전체 부담은 커질 수 있습니다. 반대로 초기 비용이 조금 높더라도 오래 쓰고 관리가 쉬우면 총비용은 낮아질 수 있습니다.", style) }, new List<string>());
        yield return new Section("기능과 사용 편의성 비교", new List<string> { Tone($"{topic}의 기능은 많을수록 좋은 것이 아닙니다. 자주 쓰는 핵심 기능이 빠르게 실행되는지, 설명 없이도 사용할 수 있는지, 보관과 관리가 쉬운지를 우선 확인하세요.", style) }, new List<string>());
        yield return new Section("상황별로 더 나은 선택", new List<string> { Tone("초보자는 단순하고 관리가 쉬운 쪽이 유리하고, 사용 빈도가 높은 사람은 내구성과 반복 사용 편의성이 더 중요합니다. 가족이 함께 쓴다면 개인 취향보다 안전성과 공용성을 우선하는 편이 좋습니다.", style) }, new List<string>());
    }

    /// <summary>
    /// Four numbered steps; only step 2 varies by profile, and it is the only step with a
    /// checklist.
    /// </summary>
    private static IEnumerable<Section> BuildHowToSections(string topic, string style, TopicProfile profile)
    {
        yield return new Section("1단계: 목적과 현재 상태 정리", new List<string> { Tone($"{topic}을 시작하기 전에 원하는 결과를 한 문장으로 적어보세요. 현재 상황과 목표가 명확해야 필요한 단계와 불필요한 단계를 구분할 수 있습니다.", style) }, new List<string>());
        yield return new Section("2단계: 필요한 정보와 준비물 확인", new List<string> { Tone(BuildPreparationParagraph(topic, profile), style) }, new List<string> { "공식 안내 확인", "필요한 자료 준비", "예상 비용 계산", "진행 순서 메모" });
        yield return new Section("3단계: 작은 범위부터 실행", new List<string> { Tone("처음부터 가장 큰 선택을 하기보다 되돌리기 쉬운 범위에서 먼저 시험해 보세요. 실제 경험을 통해 부족한 조건을 발견한 뒤 다음 단계로 넘어가는 편이 안전합니다.", style) }, new List<string>());
        yield return new Section("4단계: 결과 확인과 수정", new List<string> { Tone($"{topic}을 실행한 뒤에는 처음 목표와 비교해 결과를 확인하세요. 기대와 다른 부분이 있다면 원인을 하나씩 나누어 수정해야 같은 실수를 반복하지 않습니다.", style) }, new List<string>());
    }

    /// <summary>
    /// The first cost section lists cost components as items, and the second varies by profile
    /// through BuildCostVariationParagraph.
    /// </summary>
    private static IEnumerable<Section> BuildCostSections(string topic, string style, TopicProfile profile)
    {
        yield return new Section("비용을 구성하는 항목", new List<string> { Tone($"{topic} 비용은 처음 보이는 금액만으로 판단하기 어렵습니다. 기본 비용, 선택 옵션, 유지비, 추가 서비스, 해지나 변경 비용을 나누어 계산해야 실제 부담이 보입니다.", style) }, new List<string> { "기본 금액", "필수 추가 비용", "선택 옵션", "유지·관리 비용", "취소·변경 비용" });
        yield return new Section("가격 차이가 생기는 이유", new List<string> { Tone(BuildCostVariationParagraph(topic, profile), style) }, new List<string>());
        yield return new Section("비용을 줄이는 현실적인 방법", new List<string> { Tone("필요하지 않은 옵션을 빼고, 같은 조건으로 두세 곳을 비교하세요. 할인율보다 최종 결제액을 확인하고, 장기 계약이라면 중도 변경 조건까지 함께 보는 것이 좋습니다.", style) }, new List<string>());
        yield return new Section("싸다고 무조건 좋은 것은 아닙니다", new List<string> { Tone("가격이 지나치게 낮다면 제공 범위가 줄어들거나 추가 결제가 필요한지 확인해야 합니다. 핵심 기능과 지원 범위를 충족한 상태에서 더 저렴한 선택을 찾는 것이 순서입니다.", style) }, new List<string>());
    }

    /// <summary>
    /// Only the second review paragraph depends on the profile, through
    /// BuildPositiveReviewParagraph.
    /// </summary>
    private static IEnumerable<Section> BuildReviewSections(string topic, string style, TopicProfile profile)
    {
        yield return new Section("처음 기대했던 부분", new List<string> { Tone($"{topic}을 알아볼 때 가장 기대한 부분은 시간과 수고를 줄이면서 원하는 결과를 얻을 수 있는지였습니다. 후기에서는 기대했던 점과 실제로 달랐던 점을 나누어 보는 것이 중요합니다.", style) }, new List<string>());
        yield return new Section("사용하면서 만족했던 점", new List<string> { Tone(BuildPositiveReviewParagraph(topic, profile), style) }, new List<string>());
        yield return new Section("아쉬웠던 점과 주의할 부분", new List<string> { Tone($"{topic}은 모든 사람에게 같은 만족을 주지는 않습니다. 사용 환경이나 기대 수준이 다르면 단점으로 느끼는 부분도 달라질 수 있으므로, 후기 작성자의 조건이 나와 비슷한지 확인해야 합니다.", style) }, new List<string>());
        yield return new Section("추천하는 사람과 맞지 않는 사람", new List<string> { Tone("목적이 분명하고 반복해서 활용할 사람에게는 잘 맞을 수 있습니다. 반대로 유행 때문에 잠깐 써보려는 경우나 관리에 시간을 쓰기 어려운 경우에는 다른 선택이 나을 수 있습니다.", style) }, new List<string>());
    }

    /// <summary>
    /// Fallback block for every intent not matched earlier in BuildPlan, which includes Definition.
    /// </summary>
    private static IEnumerable<Section> BuildInformationSections(string topic, string style, TopicProfile profile)
    {
        yield return new Section("왜 관심이 높아졌을까요?", new List<string> { Tone(BuildInterestParagraph(topic, profile), style) }, new List<string>());
        yield return new Section("핵심 기준 세 가지", new List<string> { Tone($"{topic}을 판단할 때는 목적 적합성, 실제 부담, 지속 가능성을 함께 봐야 합니다. 어느 하나만 좋아도 나머지가 맞지 않으면 만족도가 떨어질 수 있습니다.", style) }, new List<string> { "내 목적을 실제로 해결하는가", "비용과 시간이 감당 가능한가", "꾸준히 유지하거나 사용할 수 있는가" });
        yield return new Section("상황에 따라 답이 달라집니다", new List<string> { Tone(BuildSituationParagraph(topic, profile), style) }, new List<string>());
        yield return new Section("정보를 확인하는 순서", new List<string> { Tone("먼저 공식 안내에서 기본 조건을 확인하고, 이후 실제 사용자 경험으로 불편한 점을 보완하세요. 마지막으로 내 상황에 적용했을 때 비용과 효과가 어떻게 달라지는지 계산하면 됩니다.", style) }, new List<string>());
    }

    /// <summary>
    /// Keeps at most target sections from the front, then pads with extension sections until the
    /// count matches. The smallest plan has 6 sections and the largest target is 14, so at most
    /// eight extensions are added and indices 0–7 each get a different heading. Example: a compare
    /// plan of 7 at the "길게" target of 11 gains four extensions, indices 0 to 3.
    /// </summary>
    private static List<Section> ResizePlan(List<Section> source, int target, string topic, string style, Intent intent, TopicProfile profile, List<string> keywords)
    {
        var result = source.Take(target).ToList();
        var extensionIndex = 0;
        while (result.Count < target)
        {
            result.Add(BuildExtensionSection(topic, style, intent, profile, keywords, extensionIndex));
            extensionIndex++;
        }
        return result;
    }

    /// <summary>
    /// Picks a heading by index and then picks the paragraph by matching that heading's text.
    /// Renaming an entry in headings therefore also needs the matching switch arm changed, or the
    /// entry falls through to the final-decision paragraph.
    /// </summary>
    private static Section BuildExtensionSection(string topic, string style, Intent intent, TopicProfile profile, List<string> keywords, int index)
    {
        var headings = new[] { "초보자가 먼저 볼 부분", "시간과 비용을 함께 보는 법", "실제 사용 장면으로 판단하기", "정보의 신뢰도를 확인하는 법", "오래 만족하기 위한 조건", "다른 선택지와 비교하는 방법", "문제가 생겼을 때 대응 방법", "마지막 결정 기준" };
        // The modulo keeps the index inside the eight headings if more extensions are ever
        // requested, in which case headings repeat.
        var heading = headings[index % headings.Length];
        // Keywords begin with the cleaned topic, so the topic itself is the first of these three.
        // Example: "노트북" is a Product topic and gives "노트북, 추천, 비교".
        var relatedKeyword = string.Join(", ", keywords.Take(3));
        var paragraph = heading switch
        {
            "초보자가 먼저 볼 부분" => $"{topic}을 처음 접한다면 전문 용어보다 목적과 기본 조건을 먼저 이해하세요. {relatedKeyword}처럼 자주 함께 언급되는 요소도 실제로 내게 필요한지 구분해서 봐야 합니다.",
            "시간과 비용을 함께 보는 법" => $"{topic}은 금액뿐 아니라 알아보고 준비하고 관리하는 시간도 비용입니다. 반복해서 사용할수록 편의성과 유지 부담이 결과에 더 큰 영향을 줍니다.",
            "실제 사용 장면으로 판단하기" => $"좋아 보이는 설명보다 실제로 언제, 어디서, 누구와 {topic}을 이용할지 떠올려 보세요. 사용 장면이 구체적일수록 필요한 조건이 명확해집니다.",
            "정보의 신뢰도를 확인하는 법" => "작성 날짜, 출처, 조건, 예외 사항을 확인하세요. 특히 가격·정책·법률·건강처럼 바뀔 수 있는 내용은 공식 자료를 마지막으로 다시 확인해야 합니다.",
            "오래 만족하기 위한 조건" => $"{topic}을 오래 활용하려면 관리가 어렵지 않고 반복 사용 과정이 단순해야 합니다. 처음의 기능 수보다 꾸준히 손이 가는지가 더 중요합니다.",
            "다른 선택지와 비교하는 방법" => "후보를 세 개 이내로 줄이고 동일한 항목으로 비교하세요. 기준이 바뀌면 장단점도 달라 보이므로 비교표의 항목을 먼저 고정하는 것이 좋습니다.",
            "문제가 생겼을 때 대응 방법" => "문제가 생기면 사용 기록과 안내 내용을 남겨두고, 문의·교환·취소 절차를 순서대로 확인하세요. 감정적으로 대응하기보다 조건과 증거를 정리하는 편이 해결에 도움이 됩니다.",
            _ => $"마지막에는 {topic}이 내 목적에 맞는지, 전체 부담은 감당 가능한지, 더 단순한 대안은 없는지 확인하세요. 세 질문에 답할 수 있다면 결정 근거가 충분해집니다."
        };
        return new Section(heading, new List<string> { Tone(paragraph, style) }, new List<string>());
    }

    /// <summary>
    /// Fills two fixed sentences that quote the title with an intent phrase, followed by a caution
    /// sentence for Health, Legal or Finance. For other profiles the caution is empty, and the
    /// final Trim removes the trailing space it would leave.
    /// </summary>
    private static string BuildIntroduction(string topic, string title, string style, Intent intent, TopicProfile profile)
    {
        var intentSentence = intent switch
        {
            Intent.List => "단순 판매순이 아니라 실제 활용도와 선택 기준을 중심으로",
            Intent.Compare => "각 선택지의 차이와 상황별 판단 기준을 중심으로",
            Intent.HowTo => "처음부터 따라갈 수 있는 순서와 실수하기 쉬운 부분을 중심으로",
            Intent.Cost => "표시 가격뿐 아니라 추가 비용과 변수를 중심으로",
            Intent.Review => "좋은 점과 아쉬운 점을 나누어 현실적인 기준으로",
            _ => "기본 개념부터 실제로 확인해야 할 기준까지"
        };
        var safety = profile switch
        {
            TopicProfile.Health => "건강 관련 내용은 개인 상태에 따라 달라질 수 있으므로 일반 정보와 전문가 판단을 구분해 보겠습니다.",
            TopicProfile.Legal => "법률·제도 관련 내용은 시기와 구체적 사실관계에 따라 달라질 수 있으므로 최신 공식 안내 확인이 필요합니다.",
            TopicProfile.Finance => "금융·비용 관련 내용은 조건과 시점에 따라 달라질 수 있으므로 숫자보다 판단 구조를 먼저 살펴보겠습니다.",
            _ => ""
        };
        return Tone($"‘{title}’을 찾는 분들이 실제로 궁금해할 내용을 {intentSentence} 정리했습니다. 주제를 억지로 넓히지 않고, 바로 판단과 행동에 활용할 수 있는 정보만 순서대로 살펴보겠습니다. {safety}".Trim(), style);
    }

    /// <summary>
    /// Picks the definition sentence by profile alone; intent plays no part here.
    /// </summary>
    private static string BuildDefinitionParagraph(string topic, TopicProfile profile) => profile switch
    {
        TopicProfile.Food => $"{topic}은 단순히 맛이나 유행만으로 판단하기보다 사용 빈도, 조리 과정, 영양과 보관 편의성을 함께 봐야 하는 주제입니다.",
        TopicProfile.Relationship => $"{topic}은 한 번의 말이나 행동으로 단정하기 어려운 주제입니다. 반복되는 태도, 상황의 맥락, 서로의 표현 방식을 함께 봐야 오해를 줄일 수 있습니다.",
        TopicProfile.Health => $"{topic}은 증상이나 수치 하나만으로 결론을 내리기 어렵습니다. 지속 기간, 생활 습관, 동반 증상, 개인의 건강 상태를 함께 고려해야 합니다.",
        TopicProfile.Finance => $"{topic}은 금액 하나가 아니라 조건, 기간, 수수료, 위험을 함께 봐야 정확하게 이해할 수 있습니다.",
        TopicProfile.Legal => $"{topic}은 비슷해 보이는 사례라도 계약 내용과 증거, 시점, 당사자의 관계에 따라 결과가 달라질 수 있습니다.",
        TopicProfile.Product => $"{topic}은 기능이 많거나 많이 팔린다는 이유보다 실제 사용 목적, 크기, 관리 방식, 전체 비용을 기준으로 판단해야 합니다.",
        _ => $"{topic}은 이름만 알고 넘어가기보다 무엇을 해결하는지, 누구에게 필요한지, 어떤 조건에서 달라지는지를 먼저 이해해야 합니다."
    };

    /// <summary>
    /// BuildPlan passes the result through Tone; this method returns the raw text.
    /// </summary>
    private static string BuildPurposeParagraph(string topic, Intent intent, TopicProfile profile)
    {
        var intentText = intent switch
        {
            Intent.List => "여러 항목을 나열하는 것보다 왜 포함되는지와 어떤 상황에 맞는지를 설명하는 것이 핵심입니다.",
            Intent.Compare => "하나의 장점만 보는 대신 같은 항목으로 비교해야 실제 차이가 드러납니다.",
            Intent.HowTo => "정답만 보는 것보다 준비, 실행, 확인 순서를 이해해야 재현할 수 있습니다.",
            Intent.Cost => "최저가를 찾는 것보다 전체 비용과 변동 조건을 구분해야 정확한 판단이 가능합니다.",
            Intent.Review => "좋았다는 평가보다 사용 조건과 단점을 함께 봐야 나에게 맞는지 판단할 수 있습니다.",
            _ => "핵심 개념과 실제 적용 기준을 연결해서 보는 것이 중요합니다."
        };
        return $"{topic}을 제대로 이해하려면 검색어에 들어 있는 목적을 먼저 읽어야 합니다. {intentText}";
    }

    /// <summary>
    /// Starts with three general checks and adds up to two more: a cost check for the Cost intent
    /// or the Finance profile, and one Health or Legal item. DetectProfile returns a single
    /// profile, so only one of the last two can apply.
    /// </summary>
    private static List<string> BuildOpeningChecklist(Intent intent, TopicProfile profile)
    {
        var items = new List<string> { "내가 원하는 결과가 무엇인지", "판단에 필요한 핵심 조건이 무엇인지", "정보가 최신인지" };
        if (intent == Intent.Cost || profile == TopicProfile.Finance) items.Add("추가 비용과 변동 가능성이 있는지");
        if (profile == TopicProfile.Health) items.Add("개인 상태에 따라 달라지는 부분인지");
        if (profile == TopicProfile.Legal) items.Add("계약서·대화·입금내역 등 증거가 있는지");
        return items;
    }

    /// <summary>
    /// In Create the keyword list always holds the cleaned topic plus six profile words, so the
    /// comparison item is always added and names the first three of them.
    /// </summary>
    private static List<string> BuildFinalChecklist(string topic, TopicProfile profile, List<string> keywords)
    {
        var list = new List<string> { $"{topic}이 내 목적과 직접 연결되는가", "장점뿐 아니라 단점과 예외도 확인했는가", "전체 비용과 필요한 시간을 계산했는가", "공식 안내와 최신 정보를 확인했는가" };
        if (keywords.Count > 0) list.Add($"연관 요소({string.Join(", ", keywords.Take(3))})까지 비교했는가");
        if (profile == TopicProfile.Health) list.Add("증상이 지속되거나 심하면 전문가 상담이 필요한가");
        return list;
    }

    /// <summary>
    /// Profile-specific comparison advice; Product and Travel share the general wording here.
    /// </summary>
    private static string BuildProfileComparison(string topic, TopicProfile profile) => profile switch
    {
        TopicProfile.Food => $"{topic}을 비교할 때는 맛뿐 아니라 준비 시간, 세척, 보관, 실제 사용 빈도를 함께 보세요.",
        TopicProfile.Relationship => $"{topic}을 비교하거나 판단할 때는 말 한마디보다 반복되는 행동과 관계의 전체 흐름을 봐야 합니다.",
        TopicProfile.Health => $"{topic} 정보는 개인의 상태와 생활 습관에 따라 적용 결과가 달라질 수 있습니다. 일반적인 정보와 개인 진단을 구분하세요.",
        TopicProfile.Finance => $"{topic}은 금리나 가격뿐 아니라 기간, 수수료, 중도 변경 조건, 손실 가능성을 같은 기준으로 비교해야 합니다.",
        TopicProfile.Legal => $"{topic}은 사실관계, 증거, 계약 문구, 시점에 따라 판단이 달라지므로 사례 제목만 보고 비교하면 위험합니다.",
        _ => $"{topic}의 핵심 차이는 실제 사용 조건에서 드러납니다. 같은 기능도 누구에게, 얼마나 자주 필요한지에 따라 가치가 달라집니다."
    };

    /// <summary>
    /// Only Legal, Health and Finance get their own preparation advice; every other profile shares
    /// the default.
    /// </summary>
    private static string BuildPreparationParagraph(string topic, TopicProfile profile) => profile switch
    {
        TopicProfile.Legal => $"{topic}과 관련된 계약서, 문자·메신저, 입금 내역, 통화 기록, 날짜별 진행 상황을 먼저 정리하세요. 기억에 의존하기보다 자료 순서대로 정리해야 상담이나 대응이 빨라집니다.",
        TopicProfile.Health => $"{topic}을 확인하려면 증상이 시작된 시점, 지속 시간, 악화·완화 요인, 복용 중인 약이나 생활 변화를 기록하는 것이 도움이 됩니다.",
        TopicProfile.Finance => $"{topic}을 진행하기 전에 금액, 기간, 소득과 지출, 수수료, 최악의 경우 감당 가능한 손실을 먼저 계산하세요.",
        _ => $"{topic}에 필요한 자료와 조건을 먼저 목록으로 정리하세요. 준비가 부족하면 중간에 다시 확인하느라 시간과 비용이 더 들 수 있습니다."
    };

    /// <summary>
    /// Distinguishes Finance, Legal and Health; all other profiles get the general explanation of
    /// price differences.
    /// </summary>
    private static string BuildCostVariationParagraph(string topic, TopicProfile profile) => profile switch
    {
        TopicProfile.Finance => $"{topic} 비용은 신용, 기간, 금리 방식, 한도, 우대 조건에 따라 달라질 수 있습니다. 광고에 보이는 최저 조건이 모두에게 적용되는 것은 아닙니다.",
        TopicProfile.Legal => $"{topic} 비용은 사건의 난이도, 자료의 양, 진행 단계, 추가 대응 여부에 따라 달라질 수 있습니다. 최초 상담비와 전체 진행비를 구분해서 확인하세요.",
        TopicProfile.Health => $"{topic} 비용은 검사 범위, 기관, 보험 적용 여부, 추가 치료 필요성에 따라 달라질 수 있습니다. 사전에 포함 항목과 별도 항목을 확인하는 것이 좋습니다.",
        _ => $"{topic} 가격 차이는 기능, 품질, 제공 범위, 브랜드, 사후 지원, 판매 방식에서 생깁니다. 같은 이름의 상품이나 서비스라도 포함 조건이 다를 수 있습니다."
    };

    /// <summary>
    /// Only Food and Product have their own positive-review wording.
    /// </summary>
    private static string BuildPositiveReviewParagraph(string topic, TopicProfile profile) => profile switch
    {
        TopicProfile.Food => $"{topic}은 준비 시간이 줄고 반복해서 활용하기 쉬울 때 만족도가 높습니다. 조리 결과뿐 아니라 세척과 보관까지 편해야 실제 사용 빈도가 유지됩니다.",
        TopicProfile.Product => $"{topic}의 만족도는 자주 사용하는 기능이 단순하고, 꺼내고 정리하는 과정이 번거롭지 않을 때 높아집니다. 기대하지 않았던 부가기능보다 기본 기능의 안정성이 더 크게 체감됩니다.",
        _ => $"{topic}의 장점은 원하는 목적을 더 빠르고 단순하게 해결했을 때 분명하게 느껴집니다. 사용 전 기대와 실제 결과가 일치하는지가 만족도를 좌우합니다."
    };

    private static string BuildInterestParagraph(string topic, TopicProfile profile) => profile switch
    {
        TopicProfile.Relationship => $"{topic}에 대한 관심은 상대의 마음을 확실히 알고 싶다는 불안과 연결되는 경우가 많습니다. 하지만 관계는 정답표보다 대화와 반복되는 행동을 통해 확인하는 편이 정확합니다.",
        TopicProfile.Food => $"{topic}에 대한 관심은 건강, 다이어트, 편의성, 비용처럼 일상적인 문제와 연결됩니다. 같은 음식이나 용품도 양과 사용 방식에 따라 의미가 달라질 수 있습니다.",
        TopicProfile.Finance => $"{topic}에 대한 관심은 비용 부담을 줄이거나 더 나은 조건을 찾으려는 수요에서 커집니다. 다만 높은 혜택에는 조건이나 위험이 함께 있을 수 있습니다.",
        TopicProfile.Product => $"{topic}은 선택지가 많아질수록 비교 피로가 커지기 때문에 관심이 높습니다. 판매량보다 내 사용 환경에 맞는 기준을 세우는 것이 더 중요합니다.",
        _ => $"{topic}은 시간과 비용을 줄이거나 더 나은 결과를 얻으려는 사람들에게 관심을 받습니다. 다만 인기와 적합성은 다르므로 개인 조건을 먼저 확인해야 합니다."
    };

    private static string BuildSituationParagraph(string topic, TopicProfile profile) => profile switch
    {
        TopicProfile.Relationship => $"{topic}은 관계의 기간, 연락 방식, 갈등의 원인, 서로의 성향에 따라 해석이 달라집니다. 한 장면만 떼어내기보다 전체 흐름을 보는 것이 좋습니다.",
        TopicProfile.Food => $"{topic}은 1회 섭취량, 조리법, 함께 먹는 음식, 활동량에 따라 결과가 달라집니다. 숫자 하나보다 실제 식사 전체를 기준으로 보세요.",
        TopicProfile.Health => $"{topic}은 나이, 기존 질환, 복용 약, 증상의 강도와 기간에 따라 대응이 달라집니다. 일반적인 설명을 개인 진단으로 받아들이지 않아야 합니다.",
        TopicProfile.Finance => $"{topic}은 소득, 기간, 부채, 위험 감수 수준에 따라 적합한 선택이 달라집니다. 다른 사람의 수익이나 조건을 그대로 적용하면 안 됩니다.",
        _ => $"{topic}은 사용 빈도, 예산, 공간, 경험 수준에 따라 좋은 선택이 달라집니다. 남에게 맞는 답보다 내 조건에 맞는 답을 찾는 것이 중요합니다."
    };

    /// <summary>
    /// Mistake paragraph used by the fixed closing section, so it appears in every article whose
    /// plan keeps that section.
    /// </summary>
    private static string BuildMistakeParagraph(string topic, TopicProfile profile) => profile switch
    {
        TopicProfile.Relationship => $"{topic}을 판단할 때 상대의 행동 하나를 확대 해석하거나 원하는 결론에 맞는 신호만 고르는 실수가 많습니다. 말과 행동이 일정 기간 일치하는지 확인하세요.",
        TopicProfile.Food => $"{topic}을 볼 때 1회 기준과 전체 섭취량을 혼동하거나, 조리 전후 무게 차이를 빼먹는 경우가 많습니다. 단위와 기준량을 먼저 확인하세요.",
        TopicProfile.Health => $"{topic}과 비슷한 증상을 인터넷 사례만 보고 자가진단하는 것은 위험할 수 있습니다. 지속되거나 심해지는 증상은 전문가에게 확인해야 합니다.",
        TopicProfile.Finance => $"{topic}에서 가장 흔한 실수는 혜택만 보고 수수료, 기간, 손실 가능성, 중도 변경 조건을 놓치는 것입니다.",
        TopicProfile.Legal => $"{topic}에서 감정적인 주장만 반복하고 날짜와 증거를 정리하지 않는 실수가 많습니다. 누가, 언제, 무엇을 약속했고 실제로 무엇이 이행됐는지 구분하세요.",
        _ => $"{topic}을 알아볼 때 유명세나 판매량을 품질과 동일하게 보는 실수가 많습니다. 내 목적과 조건에 맞지 않으면 인기 있는 선택도 만족도가 낮을 수 있습니다."
    };

    /// <summary>
    /// Writes the first block after the introduction: up to four normalized facts as bullets, or
    /// one fallback paragraph. The heading is the same either way, so the article's layout does not
    /// depend on research.
    /// </summary>
    private static void AppendResearchAnswer(string topic, WebResearchResult? research, StringBuilder plain, StringBuilder html)
    {
        // Sources alone do not count: with no facts the fallback is written, and
        // AppendResearchDetails also skips the source list.
        if (research is null || research.Facts.Count == 0)
        {
            string fallback = "인터넷에서 확인 가능한 구체적 자료를 충분히 찾지 못했습니다. 아래 내용은 일반적인 판단 기준을 중심으로 정리했으며, 숫자·가격·날짜는 공식 자료에서 다시 확인해야 합니다.";
            plain.AppendLine("먼저 확인된 답").AppendLine().AppendLine(fallback).AppendLine();
            html.Append($"<h2>먼저 확인된 답</h2><p>{E(fallback)}</p>");
            return;
        }

        plain.AppendLine("먼저 확인된 답").AppendLine();
        html.Append("<h2>먼저 확인된 답</h2><ul>");
        foreach (var fact in research.Facts.Take(4))
        {
            string sentence = NormalizeFactSentence(fact.Text);
            plain.AppendLine($"- {sentence}");
            html.Append($"<li>{E(sentence)}</li>");
        }
        plain.AppendLine();
        html.Append("</ul>");
    }

    /// <summary>
    /// Continues where AppendResearchAnswer stopped. Facts 5 to 12 become paragraphs in HTML but
    /// bullets in plain text, followed by up to five sources. With four facts or fewer, the heading
    /// still appears but has nothing under it.
    /// </summary>
    private static void AppendResearchDetails(WebResearchResult? research, StringBuilder plain, StringBuilder html)
    {
        if (research is null || research.Facts.Count == 0) return;
        plain.AppendLine("인터넷 조사로 확인한 핵심 정보").AppendLine();
        html.Append("<h2>인터넷 조사로 확인한 핵심 정보</h2>");
        foreach (var fact in research.Facts.Skip(4).Take(8))
        {
            string sentence = NormalizeFactSentence(fact.Text);
            plain.AppendLine($"- {sentence}");
            html.Append($"<p>{E(sentence)}</p>");
        }
        plain.AppendLine();

        // The check date is the local date at generation time, formatted year-month-day, and it is
        // written only when there are sources.
        if (research.Sources.Count > 0)
        {
            plain.AppendLine("참고한 출처").AppendLine();
            html.Append("<h2>참고한 출처</h2><ul>");
            foreach (var source in research.Sources.Take(5))
            {
                plain.AppendLine($"- {source.Title} ({source.Domain})");
                // Url, Title and Domain are HTML-encoded. The link opens in a new tab, and rel
                // stops the new page from reaching its opener and from receiving a referrer.
                html.Append($"<li><a href=\"{E(source.Url)}\" target=\"_blank\" rel=\"noopener noreferrer\">{E(source.Title)}</a> ({E(source.Domain)})</li>");
            }
            plain.AppendLine($"- 확인일: {DateTime.Now:yyyy-MM-dd}").AppendLine();
            html.Append($"</ul><p>확인일: {DateTime.Now:yyyy-MM-dd}</p>");
        }
    }

    /// <summary>
    /// Collapses whitespace, drops one leading filler word and caps the length at 220 chars.
    /// Example: a fact of 300 chars keeps its first 220, trimmed at the end, plus an ellipsis, so
    /// the result is at most 221 chars.
    /// </summary>
    private static string NormalizeFactSentence(string text)
    {
        string sentence = Regex.Replace(text, "\\s+", " ").Trim();
        // The anchored pattern removes only one such prefix at the very start; later occurrences
        // stay.
        sentence = Regex.Replace(sentence, "^(?:관련|해당|이 글에서는)\\s*", string.Empty);
        return sentence.Length <= 220 ? sentence : sentence[..220].TrimEnd() + "…";
    }

    /// <summary>
    /// Four fixed summary lines, plus one more for the Health or Legal profile.
    /// </summary>
    private static void AppendSummary(string topic, StringBuilder plain, StringBuilder html, Intent intent, TopicProfile profile)
    {
        var items = new List<string>
        {
            $"{topic}은 목적을 먼저 정한 뒤 같은 기준으로 비교해야 합니다.",
            "표시된 장점뿐 아니라 추가 비용, 예외, 관리 부담을 함께 확인해야 합니다.",
            "최신 정보가 중요한 내용은 공식 안내를 마지막으로 확인해야 합니다.",
            "내 상황에서 실제로 반복해 사용할 수 있는지가 최종 기준입니다."
        };
        if (profile == TopicProfile.Health) items.Add("건강 문제는 일반 정보와 개인 진단을 구분해야 합니다.");
        if (profile == TopicProfile.Legal) items.Add("법률 문제는 증거와 구체적 사실관계에 따라 결과가 달라질 수 있습니다.");
        plain.AppendLine("핵심 요약").AppendLine();
        html.Append("<h2>핵심 요약</h2><ul>");
        foreach (var item in items)
        {
            plain.AppendLine($"- {item}");
            html.Append($"<li>{E(item)}</li>");
        }
        plain.AppendLine();
        html.Append("</ul>");
    }

    /// <summary>
    /// Writes the FAQ as Q./A. line pairs in plain text and as h3/p pairs in HTML.
    /// </summary>
    private static void AppendFaq(string topic, string articleType, StringBuilder plain, StringBuilder html, Intent intent, TopicProfile profile)
    {
        var faq = BuildFaq(topic, intent, profile);
        plain.AppendLine("자주 묻는 질문").AppendLine();
        html.Append("<h2>자주 묻는 질문</h2>");
        foreach (var item in faq)
        {
            plain.AppendLine($"Q. {item.Question}");
            plain.AppendLine($"A. {item.Answer}").AppendLine();
            html.Append($"<h3>{E(item.Question)}</h3><p>{E(item.Answer)}</p>");
        }
    }

    /// <summary>
    /// Five general questions plus at most one profile question, so Take(6) never removes anything
    /// from the current lists.
    /// </summary>
    private static List<(string Question, string Answer)> BuildFaq(string topic, Intent intent, TopicProfile profile)
    {
        var items = new List<(string Question, string Answer)>
        {
            ($"{topic}은 무엇부터 확인해야 하나요?", "내가 원하는 결과와 반드시 필요한 조건을 먼저 적으세요. 그다음 비용, 시간, 예외 사항을 같은 순서로 확인하면 됩니다."),
            ("많이 팔리거나 인기 있으면 좋은 선택인가요?", "인기는 참고 자료일 뿐입니다. 실제 사용 목적과 환경이 다르면 만족도도 달라질 수 있습니다."),
            ("후기만 보고 결정해도 되나요?", "후기는 실제 불편을 확인하는 데 도움이 되지만, 작성자의 조건이 나와 같은지 확인해야 합니다. 공식 조건과 함께 보는 것이 안전합니다."),
            ("비용을 비교할 때 무엇을 봐야 하나요?", "처음 결제하는 금액뿐 아니라 유지비, 소모품, 추가 서비스, 취소나 변경 비용까지 포함해 보세요."),
            ("최종 결정 전에 꼭 확인할 것은 무엇인가요?", "정보의 날짜, 제공 범위, 예외 조건, 환불·지원 기준을 다시 확인하세요.")
        };
        if (profile == TopicProfile.Health) items.Add(("증상이 있으면 인터넷 정보만 참고해도 되나요?", "아닙니다. 증상이 지속되거나 심해지거나 일상에 영향을 준다면 의료 전문가에게 확인하는 것이 필요합니다."));
        if (profile == TopicProfile.Legal) items.Add(("비슷한 판례나 사례와 결과가 같을까요?", "반드시 같지 않습니다. 계약 내용, 증거, 시점, 당사자의 행동 등 구체적 사실관계에 따라 달라질 수 있습니다."));
        return items.Take(6).ToList();
    }

    /// <summary>
    /// The plain output numbers the topics 1 to n, while the HTML uses an unordered list.
    /// </summary>
    private static void AppendRelatedTopics(string topic, StringBuilder plain, StringBuilder html, Intent intent, TopicProfile profile)
    {
        var values = BuildRelatedTopics(topic, intent, profile);
        plain.AppendLine("이 글과 함께 쓰면 좋은 주제").AppendLine();
        html.Append("<h2>이 글과 함께 쓰면 좋은 주제</h2><ul>");
        for (int i = 0; i < values.Count; i++)
        {
            plain.AppendLine($"{i + 1}. {values[i]}");
            html.Append($"<li>{E(values[i])}</li>");
        }
        plain.AppendLine();
        html.Append("</ul>");
    }

    /// <summary>
    /// The Review, Definition and Information intents share the last list. Every template in a list
    /// has a different suffix, so Distinct keeps all five.
    /// </summary>
    private static List<string> BuildRelatedTopics(string topic, Intent intent, TopicProfile profile)
    {
        string core = CleanTitleTopic(topic);
        List<string> values = intent switch
        {
            Intent.List => new List<string> { $"{core} 선택 기준", $"{core} 가성비 비교", $"{core} 초보자 추천", $"{core} 관리 방법", $"{core} 구매 전 체크리스트" },
            Intent.Compare => new List<string> { $"{core} 장단점", $"{core} 가격 차이", $"{core} 추천 대상", $"{core} 실사용 후기", $"{core} 선택 체크리스트" },
            Intent.HowTo => new List<string> { $"{core} 준비물", $"{core} 실패 원인", $"{core} 초보자 가이드", $"{core} 주의사항", $"{core} 자주 묻는 질문" },
            Intent.Cost => new List<string> { $"{core} 평균 비용", $"{core} 추가 비용", $"{core} 비용 절약 방법", $"{core} 가격 비교", $"{core} 환불·해지 조건" },
            _ => new List<string> { $"{core} 장단점", $"{core} 선택 기준", $"{core} 주의사항", $"{core} 비교", $"{core} FAQ" }
        };
        return values.Distinct(StringComparer.OrdinalIgnoreCase).Take(5).ToList();
    }

    /// <summary>
    /// Closes with a fixed summary sentence plus one caution chosen by profile, passed through Tone
    /// like the introduction.
    /// </summary>
    private static string BuildConclusion(string topic, string style, Intent intent, TopicProfile profile)
    {
        string caution = profile switch
        {
            TopicProfile.Health => "증상이 지속되거나 악화된다면 인터넷 정보만으로 판단하지 말고 전문가에게 확인하세요.",
            TopicProfile.Legal => "실제 대응이 필요한 경우에는 자료를 정리한 뒤 법률 전문가나 관련 기관에 구체적인 사실관계를 확인하세요.",
            TopicProfile.Finance => "조건과 금액은 시점에 따라 달라질 수 있으므로 계약이나 결제 전에 최신 내용을 다시 확인하세요.",
            _ => "최종 선택 전에는 최신 조건과 실제 제공 범위를 한 번 더 확인하세요."
        };
        return Tone($"정리하면 {topic}은 유명한 답을 찾는 문제라기보다 내 목적과 조건에 맞는 답을 고르는 과정입니다. 글에서 제시한 기준을 순서대로 확인하고, 후보를 같은 항목으로 비교하면 불필요한 시행착오를 줄일 수 있습니다. {caution}", style);
    }

    /// <summary>
    /// Builds the keyword list from the cleaned topic plus six profile words. Blank entries are
    /// dropped and duplicates are compared case-insensitively, so at most seven remain even though
    /// Take allows ten. Example: the Travel topic "제주 여행" gives "제주 여행, 비용, 일정, 예약, 준비물, 교통, 주의사항".
    /// </summary>
    private static List<string> BuildRelatedKeywords(string topic, Intent intent, TopicProfile profile)
    {
        var core = CleanTitleTopic(topic);
        var keywords = new List<string> { core };
        string[] additions = profile switch
        {
            TopicProfile.Food => new[] { "사용법", "보관", "칼로리", "준비 시간", "세척", "가성비" },
            TopicProfile.Relationship => new[] { "심리", "행동", "호감", "대화", "관계", "확인 방법" },
            TopicProfile.Health => new[] { "증상", "원인", "생활 습관", "주의사항", "검사", "관리" },
            TopicProfile.Finance => new[] { "비용", "수수료", "조건", "기간", "위험", "비교" },
            TopicProfile.Legal => new[] { "증거", "계약", "절차", "기간", "비용", "상담" },
            TopicProfile.Product => new[] { "추천", "비교", "가격", "기능", "사용 후기", "관리" },
            TopicProfile.Travel => new[] { "비용", "일정", "예약", "준비물", "교통", "주의사항" },
            _ => new[] { "방법", "비교", "장단점", "주의사항", "선택 기준", "FAQ" }
        };
        keywords.AddRange(additions);
        return keywords.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).Take(10).ToList();
    }

    /// <summary>
    /// Builds up to ten hashtags from the cleaned topic, each keyword, the article type and two
    /// fixed tags. Each value is stripped to ASCII letters, digits and Hangul syllables before the
    /// duplicate check. So "사용 후기" becomes "사용후기", and the topic tag, which matches the first
    /// keyword, is kept once.
    /// </summary>
    private static string CreateHashtags(string topic, string articleType, List<string> keywords)
    {
        var tags = new List<string>();
        void Add(string value)
        {
            string tag = Regex.Replace(value, "[^0-9A-Za-z가-힣]", "");
            // Values that strip down to nothing, such as an empty articleType, are skipped.
            if (!string.IsNullOrWhiteSpace(tag) && !tags.Contains(tag, StringComparer.OrdinalIgnoreCase)) tags.Add(tag);
        }
        Add(CleanTitleTopic(topic));
        foreach (var keyword in keywords) Add(keyword);
        Add(articleType);
        Add("블로그글쓰기");
        Add("정보정리");
        // With seven distinct keywords the cap is reached exactly: the topic, six additions, the
        // article type and the two fixed tags make ten.
        return string.Join(" ", tags.Take(10).Select(x => "#" + x));
    }

    /// <summary>
    /// One sentence that names the intent's focus, followed by the parts every article from Create
    /// contains.
    /// </summary>
    private static string BuildMetaDescription(string topic, Intent intent, TopicProfile profile)
    {
        string purpose = intent switch
        {
            Intent.List => "추천 항목과 선택 기준",
            Intent.Compare => "차이점과 상황별 비교 기준",
            Intent.HowTo => "단계별 방법과 주의사항",
            Intent.Cost => "비용 구성과 절약 기준",
            Intent.Review => "장점·단점과 추천 대상",
            _ => "핵심 정보와 확인 기준"
        };
        return $"{CleanTitleTopic(topic)}의 {purpose}, 실수하기 쉬운 부분, 체크리스트와 FAQ를 이해하기 쉽게 정리했습니다.";
    }

    /// <summary>
    /// Lowercases the topic, replaces every run of chars outside a–z, 0–9 and Hangul syllables with
    /// a single hyphen, and trims hyphens from both ends. Example: "노트북 TOP 10!" becomes
    /// "노트북-top-10"; a topic with none of those chars gets the fixed fallback slug.
    /// </summary>
    private static string BuildSlug(string topic)
    {
        var slug = Regex.Replace(topic.ToLowerInvariant(), "[^a-z0-9가-힣]+", "-").Trim('-');
        return string.IsNullOrWhiteSpace(slug) ? "pq-free-article" : slug;
    }

    /// <summary>
    /// The first matching rule wins, in the order Compare, Review, List, HowTo, Cost, Definition,
    /// Information. Example: "다이어트 방법 5가지" has a digit, so it becomes List before the HowTo check
    /// sees "방법"; "노트북 vs 태블릿 후기" becomes Compare. An explicit articleType only wins over the rules
    /// tested after its own.
    /// </summary>
    private static Intent AnalyzeIntent(string topic, string articleType)
    {
        if (articleType == "비교글" || ContainsAny(topic, "비교", "차이", "vs", "VS", "뭐가 더", "어느 것이")) return Intent.Compare;
        if (articleType == "후기글" || ContainsAny(topic, "후기", "리뷰", "써보니", "경험")) return Intent.Review;
        // Any digit anywhere in the topic forces List, whatever the digits mean.
        if (articleType == "리스트형" || topic.Any(char.IsDigit) || ContainsAny(topic, "TOP", "top", "추천", "순위", "가지", "베스트")) return Intent.List;
        if (ContainsAny(topic, "방법", "하는 법", "어떻게", "신청", "설치", "사용법", "만드는 법")) return Intent.HowTo;
        if (ContainsAny(topic, "가격", "비용", "얼마", "요금", "수수료", "견적")) return Intent.Cost;
        // Every intent switch sends Definition to its default arm, so Definition produces the same
        // output as Information.
        if (ContainsAny(topic, "뜻", "의미", "무엇", "이란")) return Intent.Definition;
        return Intent.Information;
    }

    /// <summary>
    /// Profiles are tested in a fixed order with case-insensitive substring search, and the first
    /// hit wins. Example: "다이어트 식단" is Food, not Health, because the Food words are checked first.
    /// "약" and "리스" count only where they mean medicine and lease: not inside 계약, 예약, 절약, 요약
    /// or 약속, nor inside a word such as 리스트 or 크리스마스.
    /// </summary>
    private static TopicProfile DetectProfile(string topic)
    {
        if (ContainsAny(topic, "칼로리", "밥", "음식", "요리", "주방", "식단", "영양", "레시피")) return TopicProfile.Food;
        if (ContainsAny(topic, "사랑", "연애", "호감", "짝사랑", "이별", "남자친구", "여자친구", "관계")) return TopicProfile.Relationship;
        if (ContainsAny(topic, "건강", "통증", "증상", "병원", "질환", "다이어트", "운동") || Regex.IsMatch(topic, "(?<![계예절요])약(?!속)")) return TopicProfile.Health;
        if (ContainsAny(topic, "보험", "카드", "대출", "금리", "투자", "주식", "세금", "연금", "지원금") || Regex.IsMatch(topic, "(?<!\\w)리스(?!트)")) return TopicProfile.Finance;
        if (ContainsAny(topic, "고소", "법률", "소송", "계약", "사기", "민사", "형사", "개인회생", "저작권", "상표권")) return TopicProfile.Legal;
        if (ContainsAny(topic, "제품", "용품", "추천", "구매", "가전", "기기", "노트북", "휴대폰", "자동차")) return TopicProfile.Product;
        if (ContainsAny(topic, "여행", "호텔", "항공", "공항", "맛집", "코스", "숙소")) return TopicProfile.Travel;
        return TopicProfile.General;
    }

    /// <summary>
    /// Any unknown or empty length falls back to 8 sections.
    /// </summary>
    private static int GetSectionTarget(string length) => length switch
    {
        "짧게" => 6,
        "길게" => 11,
        "아주 길게" => 14,
        _ => 8
    };

    /// <summary>
    /// The number of items in a list article and its title: 5 without a count, else the count
    /// clamped to 3–10, the number of labels that BuildListSections has.
    /// </summary>
    private static int ListItemCount(int requestedCount) => Math.Clamp(requestedCount > 0 ? requestedCount : 5, 3, 10);

    /// <summary>
    /// Only the first run of digits is used: "3인 가족 캠핑 용품 5가지" yields 3. A run too large for int
    /// fails TryParse and gives 0.
    /// </summary>
    private static int ExtractCount(string topic)
    {
        var match = Regex.Match(topic, "\\d+");
        return match.Success && int.TryParse(match.Value, out var count) ? count : 0;
    }

    /// <summary>
    /// Removes "TOP" with an optional number and any "N가지", collapses spaces, and trims spaces,
    /// hyphens, bars and colons from both ends. Example: "노트북 TOP 10" becomes "노트북" and "캠핑 용품 7가지
    /// 추천" becomes "캠핑 용품 추천". If nothing remains, the original topic is returned.
    /// </summary>
    private static string CleanTitleTopic(string topic)
    {
        var clean = Regex.Replace(topic, "(?i)\\bTOP\\s*\\d*\\b", "");
        clean = Regex.Replace(clean, "\\d+\\s*가지", "");
        clean = Regex.Replace(clean, "\\s+", " ").Trim(' ', '-', '|', ':');
        return string.IsNullOrWhiteSpace(clean) ? topic : clean;
    }

    private static string NormalizeTopic(string topic) => Regex.Replace(topic ?? string.Empty, "\\s+", " ").Trim();

    /// <summary>
    /// Rewrites sentence endings with chained replacements, where each Replace sees the previous
    /// one's output. Example: in the expert style "확인하세요" becomes "확인해야 합니다"; in the friendly style
    /// "해야 합니다" becomes "해보세요". An unknown style returns the text unchanged.
    /// </summary>
    private static string Tone(string text, string style) => style switch
    {
        "전문가형" => text.Replace("좋습니다", "바람직합니다").Replace("보세요", "확인해야 합니다").Replace("하세요", "해야 합니다"),
        "친근한 말투" => text.Replace("해야 합니다", "해보세요").Replace("중요합니다", "중요해요").Replace("있습니다", "있어요"),
        "뉴스형" => text.Replace("하세요", "할 필요가 있습니다").Replace("좋습니다", "효과적입니다"),
        _ => text
    };

    /// <summary>
    /// Converts CRLF to LF, collapses three or more newlines into one blank line, and splits the
    /// text into paragraphs on blank lines. A paragraph longer than 35 chars is dropped if its
    /// whitespace-normalized text was already seen, ignoring case. The paragraphs are rejoined with
    /// blank lines made of the platform newline.
    /// </summary>
    private static string ReviewPlainText(string text, string topic)
    {
        var paragraphs = Regex.Replace(text.Replace("\r\n", "\n"), "\\n{3,}", "\n\n").Split("\n\n", StringSplitOptions.RemoveEmptyEntries);
        var kept = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in paragraphs)
        {
            var p = raw.Trim();
            var normalized = Regex.Replace(p, "\\s+", " ");
            // The length check comes first, so short paragraphs such as headings never enter seen
            // and may repeat freely.
            if (normalized.Length > 35 && !seen.Add(normalized)) continue;
            kept.Add(p);
        }
        return string.Join(Environment.NewLine + Environment.NewLine, kept).Trim();
    }

    /// <summary>
    /// Splits after '.', '!', '?', '다' or '요' when whitespace follows; the lookbehind keeps that
    /// char with the sentence. Returns true if any sentence of 20 chars or more occurs at least
    /// twice, ignoring case.
    /// </summary>
    private static bool HasRepeatedSentence(string text)
    {
        return Regex.Split(text, "(?<=[.!?다요])\\s+").Select(x => x.Trim()).Where(x => x.Length >= 20).ToArray()
            .GroupBy(x => x, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() >= 2);
    }

    /// <summary>
    /// Counts non-overlapping, case-insensitive matches of the literal value; Escape makes chars
    /// such as '+' or '|' match themselves. A blank value yields 0 instead of matching at every
    /// position.
    /// </summary>
    private static int CountOccurrences(string text, string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return 0;
        return Regex.Matches(text, Regex.Escape(value), RegexOptions.IgnoreCase).Count;
    }

    /// <summary>
    /// Case-insensitive substring test that returns true as soon as any candidate occurs.
    /// </summary>
    private static bool ContainsAny(string value, params string[] candidates) => candidates.Any(candidate => value.Contains(candidate, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Each paragraph becomes a plain line followed by a blank line, which is the boundary
    /// ReviewPlainText splits on, plus an encoded p element.
    /// </summary>
    private static void AppendParagraphs(StringBuilder plain, StringBuilder html, string paragraph)
    {
        plain.AppendLine(paragraph).AppendLine();
        html.Append($"<p>{E(paragraph)}</p>");
    }

    /// <summary>
    /// Encodes chars such as '&lt;' and '&amp;' from topics or research facts, so they show as text
    /// instead of markup.
    /// </summary>
    private static string E(string value) => WebUtility.HtmlEncode(value);

    private enum Intent { Information, Definition, List, Compare, HowTo, Cost, Review }
    /// <summary>
    /// Travel only changes the keyword list; every text builder treats it like General.
    /// </summary>
    private enum TopicProfile { General, Food, Relationship, Health, Finance, Legal, Product, Travel }
    /// <summary>
    /// Items is never null in this class; an empty list means no bullet block is written.
    /// </summary>
    private sealed record Section(string Heading, List<string> Paragraphs, List<string> Items);
}
