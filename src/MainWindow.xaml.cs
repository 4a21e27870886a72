/*
 * The program's only window. It creates the services, fills the screen from the saved settings,
 * the user's last draft and the free plan, and joins each control to its job.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using ObviLix.Models;
using ObviLix.Services;

namespace ObviLix;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Fixed choices for three of the combo boxes. Lengths come from the plan instead (see the
    /// constructor), so the lengths on offer depend on PlanService.
    /// </summary>
    private static readonly string[] ArticleTypes = ["정보글", "리스트형", "비교글", "후기글"];
    private static readonly string[] WritingStyles = ["기본", "전문가형", "친근한 말투", "뉴스형"];
    private static readonly string[] ImageSizes = ["16:9", "4:3", "세로형", "정사각형"];
    private const string ProjectFilter = "ObviLix 프로젝트 (*.json)|*.json";

    /// <summary>
    /// Each window creates its own service instances; none is shared or passed in.
    /// </summary>
    private readonly SettingsService _settingsService = new();
    private readonly UserStateService _userStateService = new();
    private readonly PlanService _planService = new();
    private readonly FreeArticleEngine _engine = new();
    private readonly OpenAiService _openAiService = new();
    private readonly ImageGenerationService _imageService = new();
    private readonly PopupService _popupService = new();
    private readonly TrackingService _trackingService = new();
    private readonly ProjectService _projectService = new();

    /// <summary>
    /// _settings and _config are read once, in the constructor. _state is replaced after each
    /// generation, draft save or recent-list clear, and _plan only after a generation.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly AppConfig _config;
    private string _apiKey;
    private UserState _state;
    private PlanAccess _plan;
    /// <summary>
    /// The last article shown, from a generation or an opened project. Image generation, HTML copy
    /// and project save read it.
    /// </summary>
    private SeoArticleResult? _article;
    /// <summary>
    /// Set only while RunCancellableAsync runs, so Cancel_Click has a source to cancel; null
    /// otherwise.
    /// </summary>
    private CancellationTokenSource? _cancellation;

    public MainWindow()
    {
        InitializeComponent();
        _settings = _settingsService.Load();
        // GetApiKey reads the key from the loaded settings, so Load must come first.
        _apiKey = _settingsService.GetApiKey(_settings);
        _state = _userStateService.Load();
        _config = LoadConfig();
        // The plan is built from config and state, so both must be loaded first. LengthBox below
        // takes its items from the plan.
        _plan = _planService.CreateLocalFallback(_config, _state);

        ArticleTypeBox.ItemsSource = ArticleTypes;
        LengthBox.ItemsSource = _plan.AllowedLengths;
        StyleBox.ItemsSource = WritingStyles;
        ImageSizeBox.ItemsSource = ImageSizes;
        ModelBox.ItemsSource = CostEstimator.Models;
        ImageSizeBox.SelectedIndex = 0;

        // Draft fields are restored only after every ItemsSource is set, because Select picks a
        // saved value only if it is among the box's items.
        TopicBox.Text = _state.LastTopic;
        Select(ArticleTypeBox, _state.LastArticleType, "정보글");
        Select(LengthBox, _state.LastLength, "보통");
        Select(StyleBox, _state.LastWritingStyle, "기본");
        TitleBox.Text = _state.LastTitle;
        HashtagsBox.Text = _state.LastHashtags;
        BodyBox.Text = _state.LastBody;

        // These boxes show the saved values. Edits here reach generation only after
        // SaveSettings_Click stores them.
        ApiKeyBox.Password = _apiKey;
        ModelBox.Text = _settings.Model;
        TimeoutBox.Text = _settings.TimeoutSeconds.ToString();
        PromptProfileBox.Text = _settings.PromptProfile;

        ShowPlan();
        ShowRecentTopics();
    }

    /// <summary>
    /// Casting a null SelectedItem to string gives null rather than throwing.
    /// </summary>
    private string SelectedType => (string)ArticleTypeBox.SelectedItem;
    private string SelectedLength => (string)LengthBox.SelectedItem;
    private string SelectedStyle => (string)StyleBox.SelectedItem;

    /// <summary>
    /// config.json beside the program; a missing or unreadable file gives the defaults.
    /// </summary>
    private static AppConfig LoadConfig()
    {
        try
        {
            var json = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "config.json"));
            // Any failure, such as a missing file or malformed JSON, gives the defaults, and so
            // does a file holding only null, through ??. Names match case-insensitively, so
            // freeDailyLimit binds FreeDailyLimit.
            return JsonSerializer.Deserialize<AppConfig>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new AppConfig();
        }
        catch { return new AppConfig(); }
    }

    /// <summary>
    /// Items.Contains compares strings by value. For example, a saved length that the current plan
    /// no longer offers is replaced by 보통.
    /// </summary>
    private static void Select(Selector box, string value, string fallback) =>
        box.SelectedItem = box.Items.Contains(value) ? value : fallback;

    private void ShowPlan()
    {
        // For example, after two generations on a plan of five a day, this shows the display name
        // followed by 2/5.
        PlanText.Text = $"{_plan.DisplayName} {_plan.UsedToday}/{_plan.DailyLimit}";
        // Disabling the buttons is not the only gate: GenerateImage_Click and CopyHtml_Click check
        // the plan again.
        ImageButton.IsEnabled = _plan.ImageGeneration;
        HtmlButton.IsEnabled = _plan.HtmlGeneration;
    }

    private void ShowRecentTopics()
    {
        // Clearing first makes the list read RecentTopics again. Assigning the same List instance
        // would not change the property, and a List raises no change notices.
        RecentList.ItemsSource = null;
        RecentList.ItemsSource = _state.RecentTopics;
    }

    private void ShowArticle(SeoArticleResult article)
    {
        // Only PlainText goes to the body box; Html stays in _article for CopyHtml_Click.
        _article = article;
        TitleBox.Text = article.Title;
        HashtagsBox.Text = article.Tags;
        BodyBox.Text = article.PlainText;
    }

    private bool CanGenerate(out string topic)
    {
        // The trimmed topic is the one recorded and sent, so whitespace-only input counts as
        // empty.
        topic = TopicBox.Text.Trim();
        if (topic.Length == 0)
        {
            MessageBox.Show(this, "주제를 입력해 주세요.", Title);
            return false;
        }
        // The check uses the plan's counts. For example, UsedToday 5 with DailyLimit 5 blocks
        // generation until the plan reports a lower count.
        if (_plan.UsedToday >= _plan.DailyLimit)
        {
            MessageBox.Show(this, $"오늘 생성할 수 있는 {_plan.DailyLimit}회를 모두 사용했습니다. 내일 다시 이용해 주세요.", Title);
            return false;
        }
        return true;
    }

    private async void FreeGenerate_Click(object sender, RoutedEventArgs e)
    {
        if (!CanGenerate(out var topic)) return;
        // The free path calls no OpenAI service. Facts come from LocalFactDatabase matches for the
        // topic, and UsageText is cleared because no tokens are spent.
        var research = new WebResearchResult();
        LocalFactDatabase.AddMatchingFacts(topic, research);
        var article = _engine.Create(topic, SelectedType, SelectedLength, SelectedStyle, research);
        UsageText.Text = string.Empty;
        await CompleteGenerationAsync(topic, article);
    }

    private async void AiGenerate_Click(object sender, RoutedEventArgs e)
    {
        if (!CanGenerate(out var topic)) return;
        // The saved key is used, not unsaved text in ApiKeyBox. Model, timeout and prompt profile
        // likewise come from _settings.
        if (string.IsNullOrWhiteSpace(_apiKey))
        {
            MessageBox.Show(this, "OpenAI API Key를 설정에서 먼저 저장해 주세요.", Title);
            return;
        }

        // One image prompt is requested only when the plan allows image generation.
        var request = new ArticleGenerationRequest
        {
            Keyword = topic,
            Category = SelectedType,
            Length = SelectedLength,
            Style = SelectedStyle,
            PromptProfile = _settings.PromptProfile,
            Model = _settings.Model,
            TimeoutSeconds = _settings.TimeoutSeconds,
            ImageCount = _plan.ImageGeneration ? 1 : 0
        };

        var response = await RunCancellableAsync("AI 글을 생성하는 중입니다...", "AI 글 생성",
            token => _openAiService.GenerateArticleAsync(_apiKey, request, token));
        // Null means a failure or a cancellation, which RunCancellableAsync has already reported.
        // Nothing is recorded, and RecordGeneration isn't called.
        if (response is null) return;
        // N0 adds group separators and the cost keeps four decimals; for example, an estimate of
        // 0.00592 shows as $0.0059.
        UsageText.Text = $"토큰 {response.InputTokens:N0} + {response.OutputTokens:N0} = {response.TotalTokens:N0} · 예상 비용 ${response.EstimatedUsd:0.0000}";
        await CompleteGenerationAsync(topic, response.Article);
    }

    /// <summary>
    /// Runs a job that the 취소 button can cancel; a failure or a cancellation is shown as a
    /// message and gives null.
    /// </summary>
    private async Task<T?> RunCancellableAsync<T>(string status, string caption, Func<CancellationToken, Task<T>> job) where T : class
    {
        // The source is disposed when the method returns, after finally has cleared _cancellation.
        // So Cancel_Click, on the same UI thread, never reaches a disposed source.
        using var cancellation = new CancellationTokenSource();
        _cancellation = cancellation;
        // Only AiButton is disabled while a job runs, image jobs included. CancelButton is enabled
        // just for the job's duration.
        AiButton.IsEnabled = false;
        CancelButton.IsEnabled = true;
        StatusText.Text = status;
        try
        {
            return await job(cancellation.Token);
        }
        catch (Exception ex)
        {
            // Every exception is caught here. Once a cancel was requested, whatever was thrown is
            // reported as a cancellation.
            MessageBox.Show(this, cancellation.IsCancellationRequested ? "생성을 취소했습니다." : ex.Message, caption);
            return null;
        }
        finally
        {
            // Done in finally, so success, failure and cancellation all leave AiButton enabled,
            // CancelButton disabled and the status empty.
            _cancellation = null;
            AiButton.IsEnabled = true;
            CancelButton.IsEnabled = false;
            StatusText.Text = string.Empty;
        }
    }

    /// <summary>
    /// Does nothing when no job runs, since _cancellation is then null.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => _cancellation?.Cancel();

    private async Task CompleteGenerationAsync(string topic, SeoArticleResult article)
    {
        ShowArticle(article);
        ShowSeoScore(topic, article.Title, article.PlainText);
        // RecordGeneration returns the new state, and the plan is rebuilt from it at once, so
        // PlanText and the next CanGenerate see the updated count.
        _state = _userStateService.RecordGeneration(_state, topic, SelectedType, SelectedLength, SelectedStyle, article);
        _plan = _planService.CreateLocalFallback(_config, _state);
        ShowPlan();
        ShowRecentTopics();
        // Awaited last, so a popup only follows a generation that has already been recorded.
        await ShowPopupAsync();
    }

    private async Task ShowPopupAsync()
    {
        // The counter goes up on every completed generation, even when ShouldShow then says no.
        var count = _popupService.IncreaseAndGetCount();
        if (!PopupService.ShouldShow(_config.Popup, count)) return;
        var url = _popupService.GetRandomTargetUrl(_config.Popup);
        // An empty URL ends the method before anything is tracked.
        if (url.Length == 0) return;

        // The impression is tracked before the question is asked. The click is tracked only on
        // Yes.
        await _trackingService.TrackImpressionAsync(_config.Tracking, "popup", url);
        if (MessageBox.Show(this, $"추천 페이지를 열어 보시겠습니까?\n{url}", Title, MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        await _trackingService.TrackClickAsync(_config.Tracking, "popup", url);
        // UseShellExecute is required so the shell opens the URL with its default handler instead
        // of starting it as a program.
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    /// <summary>
    /// The topic is passed here untrimmed, unlike in CanGenerate.
    /// </summary>
    private void RecommendTitles_Click(object sender, RoutedEventArgs e) =>
        TitleList.ItemsSource = _engine.CreateRecommendedTitles(TopicBox.Text, SelectedType);

    private void TitleList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (TitleList.SelectedItem is string title) TitleBox.Text = title;
    }

    /// <summary>
    /// Scores the boxes as edited. After a generation, CompleteGenerationAsync scores the article's
    /// own title and text instead.
    /// </summary>
    private void SeoScore_Click(object sender, RoutedEventArgs e) => ShowSeoScore(TopicBox.Text, TitleBox.Text, BodyBox.Text);

    private void ShowSeoScore(string topic, string title, string body) =>
        SeoScoreText.Text = $"SEO 점수 {_engine.CalculateSeoScore(topic, title, body)}점";

    private void SaveSettings_Click(object sender, RoutedEventArgs e)
    {
        _settings.Model = ModelBox.Text.Trim();
        // A timeout that doesn't parse silently keeps the previous value.
        if (int.TryParse(TimeoutBox.Text, out var timeout)) _settings.TimeoutSeconds = timeout;
        _settings.PromptProfile = PromptProfileBox.Text.Trim();
        // The key from ApiKeyBox is passed to Save on its own, and _apiKey is then read back from
        // _settings so both agree.
        _settingsService.Save(_settings, ApiKeyBox.Password);
        _apiKey = _settingsService.GetApiKey(_settings);
        MessageBox.Show(this, "설정을 저장했습니다.", Title);
    }

    private async void TestConnection_Click(object sender, RoutedEventArgs e)
    {
        // The test uses the boxes' unsaved values; a timeout that doesn't parse falls back to the
        // saved one.
        var timeout = int.TryParse(TimeoutBox.Text, out var seconds) ? seconds : _settings.TimeoutSeconds;
        StatusText.Text = "연결을 확인하는 중입니다...";
        // Not run through RunCancellableAsync, so it can't be cancelled and leaves the buttons as
        // they are. The outcome comes back through IsSuccess and Message.
        var result = await _openAiService.TestConnectionAsync(ApiKeyBox.Password, ModelBox.Text.Trim(), timeout);
        StatusText.Text = string.Empty;
        var message = result.IsSuccess ? $"{result.Message}\n사용 가능한 모델: {result.ModelIds.Count}개" : result.Message;
        MessageBox.Show(this, message, "연결 테스트");
    }

    private async void GenerateImage_Click(object sender, RoutedEventArgs e)
    {
        if (!_plan.ImageGeneration) return;
        if (_article is null)
        {
            MessageBox.Show(this, "먼저 글을 생성해 주세요.", Title);
            return;
        }
        if (string.IsNullOrWhiteSpace(_apiKey))
        {
            MessageBox.Show(this, "OpenAI API Key를 설정에서 먼저 저장해 주세요.", Title);
            return;
        }

        var image = _article.Images.FirstOrDefault();
        // Uses the first image's prompt when it has one, otherwise the article title.
        var prompt = string.IsNullOrWhiteSpace(image?.Prompt) ? _article.Title : image.Prompt;
        // A ratio label such as 16:9 is passed to the service as it is.
        var size = (string)ImageSizeBox.SelectedItem;
        var bytes = await RunCancellableAsync("이미지를 생성하는 중입니다...", "이미지 생성",
            token => _imageService.GenerateAsync(_apiKey, prompt, size, _settings.TimeoutSeconds, token));
        if (bytes is null) return;

        var dialog = new SaveFileDialog
        {
            Filter = "PNG 이미지 (*.png)|*.png",
            FileName = string.IsNullOrWhiteSpace(image?.Filename) ? "image.png" : image.Filename
        };
        // The bytes are written only if the user confirms the dialog; cancelling drops the image.
        if (dialog.ShowDialog(this) == true) File.WriteAllBytes(dialog.FileName, bytes);
    }

    private void CopyHtml_Click(object sender, RoutedEventArgs e)
    {
        if (!_plan.HtmlGeneration) return;
        if (_article is null)
        {
            MessageBox.Show(this, "먼저 글을 생성해 주세요.", Title);
            return;
        }
        // Copies the generated Html, which edits in the title and body boxes don't change.
        Clipboard.SetText(_article.Html);
        StatusText.Text = "HTML을 복사했습니다.";
    }

    private void SaveDraft_Click(object sender, RoutedEventArgs e)
    {
        // Stores the boxes' text as it is. These are the Last* fields that the constructor reads
        // back.
        _state = _userStateService.SaveDraft(_state, TopicBox.Text, SelectedType, SelectedLength, SelectedStyle,
            TitleBox.Text, HashtagsBox.Text, BodyBox.Text);
        StatusText.Text = "임시 저장했습니다.";
    }

    private void ClearRecent_Click(object sender, RoutedEventArgs e)
    {
        _state = _userStateService.ClearRecentTopics(_state);
        ShowRecentTopics();
    }

    private void RecentList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (RecentList.SelectedItem is string topic) TopicBox.Text = topic;
    }

    private void SaveProject_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog { Filter = ProjectFilter, FileName = "project.json" };
        if (dialog.ShowDialog(this) != true) return;

        // An existing article is changed in place, so _article takes the edited title, tags and
        // text, while Html and Images keep their generated values.
        var article = _article ?? new SeoArticleResult();
        article.Title = TitleBox.Text;
        article.Tags = HashtagsBox.Text;
        article.PlainText = BodyBox.Text;
        _projectService.Save(dialog.FileName, new ProjectData
        {
            Topic = TopicBox.Text,
            ArticleType = SelectedType,
            Length = SelectedLength,
            Style = SelectedStyle,
            Article = article
        });
        StatusText.Text = "프로젝트를 저장했습니다.";
    }

    private void OpenProject_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = ProjectFilter };
        if (dialog.ShowDialog(this) != true) return;

        ProjectData project;
        // Any load failure is shown as a message and leaves the screen unchanged.
        try { project = _projectService.Load(dialog.FileName); }
        catch (Exception ex)
        {
            MessageBox.Show(this, "프로젝트를 열지 못했습니다: " + ex.Message, Title);
            return;
        }
        TopicBox.Text = project.Topic;
        // Values not among the boxes' items fall back the same way as at start-up.
        Select(ArticleTypeBox, project.ArticleType, "정보글");
        Select(LengthBox, project.Length, "보통");
        Select(StyleBox, project.Style, "기본");
        // This sets _article too, so image generation and HTML copy then work on the opened
        // article.
        ShowArticle(project.Article);
    }
}
