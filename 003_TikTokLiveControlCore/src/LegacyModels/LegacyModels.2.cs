/*
 * Collects enumerations and string-constant sets used as labels by the legacy models: audio and
 * video route modes, translation stages, monitor data sources and lifecycle phases, pin rotation
 * strategies, ShopWs methods and message types, and stream and start-risk states. Constants built
 * with nameof equal their own member name, while the others hold a different literal, so a stored
 * value must be compared with the constant rather than with the member's name. Several enums give
 * two names to one number. Enum.ToString on such a value returns only one of them, and which one
 * is not specified.
 */
using System.Text.Json;
using TikTokLiveControl.Core.Models;

namespace TikTokLiveControl.Core.LegacyModels;

/// <summary>
/// Passthrough (0) is the default value.
/// </summary>
public enum LegacyAudioRouteMode
{
    Passthrough = 0,
    StaticMix = 1,
    DynamicMix = 2
}

/// <summary>
/// The numbers do not follow one pipeline order: 0-11 form one sequence and 12-20 another. For
/// example, AsrRunning is 12, above AudioCompleted at 11, so a test such as stage &gt;=
/// AsrCompleted does not show that speech recognition has finished.
/// </summary>
public enum LegacyAudioTranslateStage
{
    Pending = 0,
    Validating = 1,
    MissingConfig = 2,
    UploadingToOss = 3,
    OssUploaded = 4,
    AsrSubmitting = 5,
    AsrPolling = 6,
    AsrCompleted = 7,
    TextTranslating = 8,
    TextTranslated = 9,
    TtsCompleted = 10,
    AudioCompleted = 11,

    AsrRunning = 12,
    TranslatingText = 13,
    TtsRunning = 14,
    WritingOutput = 15,
    Completed = 16,
    Failed = 17,
    Cancelled = 18,
    OutputReady = 19,
    GstPushReady = 20,
    /// <summary>
    /// Aliases: Transcribed is 7, SynthesizingAudio is 14 and Complete is 16, the same values as
    /// AsrCompleted, TtsRunning and Completed.
    /// </summary>
    Transcribed = AsrCompleted,
    SynthesizingAudio = TtsRunning,
    Complete = Completed
}

public static class LegacyCachedProductsUpdateSources
{
    public const string ParseProductList = nameof(ParseProductList);
    public const string OnShopWsProductStats = nameof(OnShopWsProductStats);
    public const string CacheOnly = nameof(CacheOnly);
    public const string Error = nameof(Error);
}

public static class LegacyMonitorCdpEventNames
{
    /// <summary>
    /// Network.enable, Network.responseReceived and the other Network.* values are DevTools
    /// Protocol method and event names. EnableMediaBlocking holds a plain label of a different
    /// form.
    /// </summary>
    public const string NetworkEnable = "Network.enable";
    public const string EnableMediaBlocking = "EnableMediaBlockingAsync";
    public const string ResponseReceived = "Network.responseReceived";
    public const string LoadingFinished = "Network.loadingFinished";
    public const string RequestWillBeSent = "Network.requestWillBeSent";
    public const string WebSocketCreated = "Network.webSocketCreated";
    public const string GetResponseBody = "Network.getResponseBody";
}

public enum LegacyMonitorDataSource
{
    Unknown = 0,
    Cdp = 1,
    Api = 2,
    Http = 3,
    Wss = 4
}

public static class LegacyMonitorDataUpdateSources
{
    public const string LivePolling = nameof(LivePolling);
    /// <summary>
    /// ShopWss holds "OnShopWsCoreStats" while ShopWssCoreStats holds "ShopWssCoreStats", so these
    /// are two distinct labels.
    /// </summary>
    public const string ShopWss = "OnShopWsCoreStats";
    public const string ShopWssCoreStats = nameof(ShopWssCoreStats);
    public const string ShopWssRoomInfo = "OnShopWsRoomInfo";
    public const string ShopWssConnectionChanged = "OnShopWsConnectionChanged";
    public const string ShopWssLiveEnded = "OnShopWsLiveEnded";
    public const string ShopWssError = "OnShopWsError";
    public const string Error = nameof(Error);
}

public static class LegacyMonitorFallbackStates
{
    public const string BrowserFallbackPlanned = nameof(BrowserFallbackPlanned);
    public const string ManualBrowserFallbackRequired = nameof(ManualBrowserFallbackRequired);
    public const string VerificationFailed = nameof(VerificationFailed);
    public const string VerificationUnavailable = nameof(VerificationUnavailable);
}

public static class LegacyMonitorLifecyclePhases
{
    public const string Idle = nameof(Idle);
    public const string WebView2EnvironmentCreating = nameof(WebView2EnvironmentCreating);
    public const string WebView2Configured = nameof(WebView2Configured);
    public const string CdpNetworkMonitoringEnabled = nameof(CdpNetworkMonitoringEnabled);
    public const string DashboardNavigating = nameof(DashboardNavigating);
    public const string DashboardDomContentLoaded = nameof(DashboardDomContentLoaded);
    public const string PermissionCheckCleared = nameof(PermissionCheckCleared);
    public const string MemoryTimerStarted = nameof(MemoryTimerStarted);
    public const string DataReadyTimerStarted = nameof(DataReadyTimerStarted);
    public const string PureApiModeSwitching = nameof(PureApiModeSwitching);
    public const string StartingShopWss = nameof(StartingShopWss);
    public const string ShopWssConnected = nameof(ShopWssConnected);
    public const string ShopWssFailed = nameof(ShopWssFailed);
    public const string HttpPollingFallbackStarted = nameof(HttpPollingFallbackStarted);
    public const string ShopWssDisconnected = nameof(ShopWssDisconnected);
    public const string ShopWssReconnectScheduled = nameof(ShopWssReconnectScheduled);
    public const string ShopWssReconnecting = nameof(ShopWssReconnecting);
    public const string Stopping = nameof(Stopping);
    public const string ForceClosingForShutdown = nameof(ForceClosingForShutdown);
    public const string Stopped = nameof(Stopped);
}

public static class LegacyPinRotationStrategies
{
    /// <summary>
    /// Lowercase hyphenated literals, unlike the nameof-based sets.
    /// </summary>
    public const string ApiDirect = "api-direct";
    public const string SearchPin = "search-pin";
    public const string JsInject = "js-inject";
    public const string DomFallback = "dom-fallback";
}

public static class LegacyPinStatusUpdateSources
{
    public const string StartPinRotationAsync = nameof(StartPinRotationAsync);
    public const string ExecutePinRotationAsync = nameof(ExecutePinRotationAsync);
    public const string StopPinRotationAsync = nameof(StopPinRotationAsync);
    public const string BrowserFallback = nameof(BrowserFallback);
    public const string Error = nameof(Error);
}

public static class LegacyProductInfoSource
{
    /// <summary>
    /// Upper-case "API" and "WSS", which do not match LegacyMonitorDataSource.Api.ToString() or
    /// Wss.ToString().
    /// </summary>
    public const string Api = "API";
    public const string Wss = "WSS";
}

public static class LegacyProductListStates
{
    public const string Loading = nameof(Loading);
    public const string Ready = nameof(Ready);
    public const string PartialWss = nameof(PartialWss);
    public const string Empty = nameof(Empty);
    public const string NetworkError = nameof(NetworkError);
}

public static class LegacyShopWsMessageTypes
{
    public const string InitialPull = nameof(InitialPull);
    public const string CoreStats = nameof(CoreStats);
    public const string ProductStats = nameof(ProductStats);
    public const string RoomInfo = nameof(RoomInfo);
    public const string LiveEnded = nameof(LiveEnded);
    public const string Unknown = nameof(Unknown);
}

/// <summary>
/// Values 1-4 and 100-104 form two separate ranges. Unknown and UnknownMethod are both 0, which is
/// also default(LegacyShopWsMethod).
/// </summary>
public enum LegacyShopWsMethod
{
    Unknown = 0,
    UnknownMethod = 0,
    GetLiveRoomInfo = 1,
    GetInitialPullInfo = 2,
    GetLiveCoreStats = 3,
    GetLiveProductStats = 4,
    PushLiveRoomInfo = 100,
    PushLiveSession = 101,
    PushLiveCoreStats = 102,
    PushLiveProductStats = 103,
    PushEndLiveEvent = 104
}

/// <summary>
/// Each state has its own number; Idle (0) is the default.
/// </summary>
public enum LegacyStreamState
{
    Idle = 0,
    Preparing = 1,
    Streaming = 2,
    Paused = 3,
    Reconnecting = 4,
    Error = 5,
    Stopped = 6
}

/// <summary>
/// CombinedRisk is 3, the bitwise OR of CpuBudgetExceeded (1) and DynamicTaskCapExceeded (2); the
/// enum has no [Flags] attribute.
/// </summary>
public enum LegacyTaskStartRiskLevel
{
    None = 0,
    CpuBudgetExceeded = 1,
    DynamicTaskCapExceeded = 2,
    CombinedRisk = 3
}

/// <summary>
/// Passthrough is another name for Copy (0), which is also the default value.
/// </summary>
public enum LegacyVideoRouteMode
{
    Copy = 0,
    Transcode = 1,
    Passthrough = Copy
}
