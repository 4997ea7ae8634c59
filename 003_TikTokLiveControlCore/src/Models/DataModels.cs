/*
 * Status enums for live tasks, the stream engine, stream key methods and stream key refresh
 * stages.
 */
namespace TikTokLiveControl.Core.Models;

public enum LiveTaskStatus
{
    Draft = 0,
    Ready = 1,
    Starting = 2,
    Running = 3,
    Paused = 4,
    Stopping = 5,
    Stopped = 6,
    Failed = 7,
    MissingEngine = 8,
    MissingConfig = 9,
    Error = 10,
    AuthRevoked = 11,
    /// <summary>
    /// Aliases reuse earlier numbers: Idle is Draft (0), Configured is Ready (1), Reconnecting is
    /// Starting (2), Pushing is Running (3) and Crashed is Failed (7). A stored Reconnecting value
    /// therefore cannot be told apart from Starting.
    /// </summary>
    Idle = Draft,
    Configured = Ready,
    Pushing = Running,
    Reconnecting = Starting,
    Crashed = Failed
}

public enum StreamEngineState
{
    Idle = 0,
    Starting = 1,
    Running = 2,
    Stopping = 3,
    Stopped = 4,
    Failed = 5,
    MissingEngine = 6,
    MissingConfig = 7
}

public enum StreamKeyMethod
{
    WebViewCapture = 0,
    ApiProxy = 1,
    DidProvider = 2,
    ManualFallback = 3,
    /// <summary>
    /// ManualInput is ManualFallback (3).
    /// </summary>
    ManualInput = ManualFallback
}

public enum StreamKeyRefreshStage
{
    SessionChecking = 0,
    DidDirectFetch = 1,
    NavigateRequired = 2,
    NavigatingToLiveCenter = 3,
    WaitingForPageLoad = 4,
    /// <summary>从页面解析推流地址（WebView2 捕获）</summary>
    PageCapture = 5,
    WebViewFallback = 6,
    /// <summary>页面快照解析兜底中</summary>
    PageSnapshotFallback = 7,
    /// <summary>解析成功</summary>
    Success = 8,
    /// <summary>解析失败</summary>
    Failed = 9,
    StreamInfoSaved = 10,
    Unavailable = 11
}
