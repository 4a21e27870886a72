namespace ObviLix.Services;

/// <summary>アプリ情報。</summary>
/// <param name="Maintenance">メンテナンス中</param>
/// <param name="Notice">サーバからの通知文</param>
/// <param name="MinClientVersion">最低必要バージョン</param>
/// <param name="LatestClientVersion">サーバ側の最新バージョン</param>
/// <param name="UpdateRequired">強制更新フラグ</param>
/// <param name="UpdateAvailable">更新が利用可能</param>
/// <param name="DownloadUrl">ダウンロード URL</param>
public sealed record PqAppInfo(
    bool Maintenance,
    string Notice,
    string MinClientVersion,
    string LatestClientVersion,
    bool UpdateRequired,
    bool UpdateAvailable,
    string DownloadUrl);

/// <summary>エンタイトルメント。</summary>
/// <param name="InstallId">端末 ID</param>
/// <param name="Plan">プラン名</param>
/// <param name="ProUntil">Pro 有効期限（null なら無効）</param>
/// <param name="Blocked">ブロック済みか</param>
/// <param name="Features">機能フラグ</param>
public sealed record PqEntitlement(
    string InstallId,
    string Plan,
    DateTimeOffset? ProUntil,
    bool Blocked,
    PqFeatures Features);

/// <summary>サーバ接続の起動ハンドシェイク（セッショントークン+エンタイトルメント）。</summary>
/// <param name="Ok">接続成功</param>
/// <param name="SessionToken">セッショントークン</param>
/// <param name="SessionDays">セッション有効日数</param>
/// <param name="App">アプリ情報</param>
/// <param name="Entitlement">エンタイトルメント</param>
/// <param name="Activated">端末アクティベーション済みか</param>
public sealed record PqBootstrapResponse(
    bool Ok,
    string SessionToken,
    int SessionDays,
    PqAppInfo App,
    PqEntitlement Entitlement,
    bool Activated);

/// <summary>状態照会レスポンス。</summary>
/// <param name="Ok">照会成功</param>
/// <param name="InstallId">端末 ID</param>
/// <param name="Plan">プラン名</param>
/// <param name="ProUntil">Pro 有効期限</param>
/// <param name="Blocked">ブロック済みか</param>
/// <param name="Features">機能フラグ</param>
/// <param name="Article">記事生成の使用量</param>
/// <param name="Image">画像生成の使用量</param>
/// <param name="App">アプリ情報</param>
public sealed record PqStatusResponse(
    bool Ok,
    string InstallId,
    string Plan,
    DateTimeOffset? ProUntil,
    bool Blocked,
    PqFeatures Features,
    PqUsage Article,
    PqUsage Image,
    PqAppInfo App);

/// <summary>トークン使用量レコード。</summary>
public sealed record PqTokens(int Input, int Output, int Total);

/// <summary>Usage counts of one feature.</summary>
public sealed record PqUsage(int UsedToday, int DailyLimit);

/// <summary>Feature flags, as PlanAccess holds them.</summary>
public sealed record PqFeatures(bool ImageGeneration, bool HtmlGeneration, bool WordpressPublishing);
