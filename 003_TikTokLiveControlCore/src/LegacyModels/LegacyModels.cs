/*
 * Plain mutable data models that carry the state of a live-room monitoring session between
 * components: a top-level session snapshot, sub-states for API polling, a shop WebSocket, CDP
 * network capture, product pin rotation, auto-commenting and dashboard diagnostics, plus the
 * request, response, plan and result objects passed around product-list and pin operations. Almost
 * every member is an auto-property with a default, so a freshly built object is usable without
 * null checks on its strings or lists. The only computed logic is in LegacyMonitorRequestContext,
 * which turns the captured product-list URL and headers into fresh query and header dictionaries
 * on each read, and in LegacyShopApiResponse's two flags.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Win32;

namespace TikTokLiveControl.Core.LegacyModels
{
/// <summary>
/// Top-level snapshot of one monitoring session. It combines connection flags, timer-presence
/// flags, timestamps, identity strings, cached products and pin status, and one instance of each
/// sub-state. Nothing here links flags that look alike (for example WssConnected and
/// ShopWssRuntime.IsConnected), so each one holds only what its writer last set.
/// </summary>
public sealed class LegacyMonitorSessionState
{
    public bool IsMonitoring { get; set; }
    public bool WebViewReady { get; set; }
    public bool CdpReady { get; set; }
    public bool ApiMode { get; set; }
    public bool IsPureApiMode { get; set; }
    public bool WssConnected { get; set; }
    public bool IsShopWssConnected { get; set; }
    public bool PollingActive { get; set; }
    public bool IsHttpPollingActive { get; set; }
    public bool Reconnecting { get; set; }
    public bool IsReconnectingShopWss { get; set; }
    public LegacyMonitorDataSource DataSource { get; set; }
    public bool IsConnected { get; set; }
    public bool HttpPollingActive { get; set; }
    public bool WssReconnectScheduled { get; set; }
    /// <summary>
    /// Counter kept apart from ReconnectAttemptCount further down; the class does not keep the two
    /// in step.
    /// </summary>
    public int WssReconnectAttempts { get; set; }
    public bool CancellationRequested { get; set; }
    public bool HasMemoryCleanupTimer { get; set; }
    public bool HasDataReadyCheckTimer { get; set; }
    public bool HasApiDataPollingTimer { get; set; }
    public bool HasPinRotationTimer { get; set; }
    public bool HasRoomStatusPollingTimer { get; set; }
    public bool HasShopWsCancellation { get; set; }
    public bool HasReconnectDelayTask { get; set; }
    /// <summary>
    /// Nullable timestamps stay null until something records the event, so null means "not yet
    /// happened" and not a zero time.
    /// </summary>
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? StoppedAt { get; set; }
    public DateTimeOffset? LastConnectedAt { get; set; }
    public DateTimeOffset? UpdatedAt { get; set; }
    public DateTimeOffset? LastUpdatedAt { get; set; }
    public DateTimeOffset? LastLifecycleUpdateAt { get; set; }
    public DateTimeOffset? LastDataUpdatedAt { get; set; }
    public DateTimeOffset? LastProductsUpdatedAt { get; set; }
    public DateTimeOffset? LastPinStatusUpdatedAt { get; set; }
    public DateTimeOffset? LastWssConnectAttemptAt { get; set; }
    public DateTimeOffset? LastWssConnectedAt { get; set; }
    public DateTimeOffset? LastPollingStartedAt { get; set; }
    public DateTimeOffset? LastReconnectScheduledAt { get; set; }
    public DateTimeOffset? LastReconnectAttemptAt { get; set; }
    public DateTimeOffset? LastErrorAt { get; set; }
    public int ReconnectAttemptCount { get; set; }
    public string TaskId { get; set; } = string.Empty;
    public string TaskName { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string AccountName { get; set; } = string.Empty;
    public string RoomId { get; set; } = string.Empty;
    public string CurrentUrl { get; set; } = string.Empty;
    public string DashboardUrl { get; set; } = string.Empty;
    /// <summary>
    /// Starts as "Idle". LifecyclePhase and the other phase fields are free strings, not an enum,
    /// so readers compare text.
    /// </summary>
    public string LifecyclePhase { get; set; } = "Idle";
    public string LastEvent { get; set; } = string.Empty;
    /// <summary>
    /// Starts as an empty array instead of null, so a new session can be enumerated before any
    /// product data arrives.
    /// </summary>
    public IReadOnlyList<LegacyMonitorProductInfo> CachedProducts { get; set; } = Array.Empty<LegacyMonitorProductInfo>();
    public string CachedProductsUpdateSource { get; set; } = string.Empty;
    public LegacyMonitorPinStatus CurrentPinStatus { get; set; } = new();
    public string CurrentPinStatusUpdateSource { get; set; } = string.Empty;
    public LegacyMonitorDataUpdatePayload LastDataUpdate { get; set; } = new();
    public string LastDataUpdateSource { get; set; } = string.Empty;
    public LegacyMonitorProductsUpdatePayload LastProductsUpdate { get; set; } = new();
    public LegacyMonitorPinStatusPayload LastPinStatusUpdate { get; set; } = new();
    public string LastError { get; set; } = string.Empty;
    public string LastWssError { get; set; } = string.Empty;
    public string LastPollingError { get; set; } = string.Empty;
    public string PollingFallbackReason { get; set; } = string.Empty;
    public string StatusMessage { get; set; } = string.Empty;
    public string MissingLegacyDetail { get; set; } = string.Empty;
    /// <summary>
    /// Each sub-state below is created new for each session instance, so two sessions never share
    /// nested state unless a caller assigns the same object to both.
    /// </summary>
    public LegacyMonitorApiRuntimeState ApiRuntime { get; set; } = new();
    public LegacyShopWssRuntimeState ShopWssRuntime { get; set; } = new();
    public LegacyCdpNetworkCaptureState CdpCaptureState { get; set; } = new();
    public LegacyPinRotationState PinRotationState { get; set; } = new();
    public LegacyMonitorAutoCommentState AutoCommentState { get; set; } = new();
    public LegacyMonitorDashboardDiagnostics DashboardDiagnostics { get; set; } = new();
}

/// <summary>
/// API-mode runtime details for one session: whether data readiness was seen, whether the API
/// client was set up, and how polling is timed.
/// </summary>
public sealed class LegacyMonitorApiRuntimeState
{
    public bool DataReadyObserved { get; set; }
    public bool HasCookies { get; set; }
    public bool HasCachedProducts { get; set; }
    public bool ProductListWaitTimedOut { get; set; }
    public bool PureApiModeRequested { get; set; }
    public bool WebViewClosePlanned { get; set; }
    public bool ApiClientInitialized { get; set; }
    /// <summary>
    /// Attempted and Initialized are separate, so a failed setup can be told apart from one that
    /// was never tried.
    /// </summary>
    public bool ApiClientInitializationAttempted { get; set; }
    public DateTimeOffset? LastApiClientInitializedAt { get; set; }
    public bool PollingEnabled { get; set; }
    public bool PollingTimerActive { get; set; }
    public DateTimeOffset? LastPollingStartedAt { get; set; }
    public DateTimeOffset? LastPollingExecutedAt { get; set; }
    /// <summary>
    /// Defaults give a first readiness check after 10 seconds and repeat checks every 5 seconds
    /// after that, in the units the names state.
    /// </summary>
    public int DataReadyFirstCheckDelaySeconds { get; set; } = 10;
    public int DataReadyRepeatCheckDelaySeconds { get; set; } = 5;
    public string LastPollingTrigger { get; set; } = string.Empty;
    public string LastApiOperation { get; set; } = string.Empty;
    public string LastError { get; set; } = string.Empty;
    public string MissingLegacyDetail { get; set; } = string.Empty;
}

/// <summary>
/// Runtime record for the shop WebSocket connection: config and token status, identifiers used to
/// build the connection, handshake and heartbeat details, and reconnect bookkeeping.
/// </summary>
public sealed class LegacyShopWssRuntimeState
{
    public bool StartAttempted { get; set; }
    public bool ConfigRequested { get; set; }
    public bool HasValidConfigToken { get; set; }
    public bool IsConnected { get; set; }
    public bool IsDisposed { get; set; }
    public bool ReconnectScheduled { get; set; }
    public int ReconnectAttempts { get; set; }
    public bool HandshakePlanned { get; set; }
    public bool HeartbeatPlanned { get; set; }
    public bool ServiceIdIncludedInUrl { get; set; }
    public DateTimeOffset? LastConnectedAt { get; set; }
    public DateTimeOffset? LastDisconnectedAt { get; set; }
    public DateTimeOffset? LastReconnectAttemptAt { get; set; }
    public string LastConfigUrl { get; set; } = string.Empty;
    /// <summary>
    /// Fields ending in Preview hold a shortened or display form of a value, not the value itself.
    /// How they are shortened is decided by whoever writes them.
    /// </summary>
    public string LastTokenPreview { get; set; } = string.Empty;
    public string LastDeviceId { get; set; } = string.Empty;
    public string LastServiceId { get; set; } = string.Empty;
    public string LastSid { get; set; } = string.Empty;
    public string LastDelegationTokenPreview { get; set; } = string.Empty;
    public string LastCookiePreview { get; set; } = string.Empty;
    public string LastUid { get; set; } = string.Empty;
    public string LastFpId { get; set; } = string.Empty;
    public string LastAId { get; set; } = string.Empty;
    public string LastAccessKeyPreview { get; set; } = string.Empty;
    public string LastHandshakeUrlPreview { get; set; } = string.Empty;
    public string LastHandshakeType { get; set; } = string.Empty;
    public string LastHeartbeatType { get; set; } = string.Empty;
    public string LastHandshakeText { get; set; } = string.Empty;
    public string LastHeartbeatText { get; set; } = string.Empty;
    public string HeartbeatFailureHandling { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to a 30-second heartbeat interval.
    /// </summary>
    public int HeartbeatIntervalSeconds { get; set; } = 30;
    public string LastMessageType { get; set; } = string.Empty;
    /// <summary>
    /// Captured overrides sit beside the Last* identifiers so a value captured from traffic can be
    /// kept apart from the one last used.
    /// </summary>
    public string CapturedFpIdOverride { get; set; } = string.Empty;
    public string CapturedAIdOverride { get; set; } = string.Empty;
    public string CapturedUidOverride { get; set; } = string.Empty;
    public string LastConnectionEvent { get; set; } = string.Empty;
    public string LastError { get; set; } = string.Empty;
    public string MissingLegacyDetail { get; set; } = string.Empty;
}

/// <summary>
/// What network capture has collected so far: which events are registered, requests still waiting
/// for a response, the last matched URL and route, identifiers pulled from traffic, and how a
/// pin-status URL is picked.
/// </summary>
public sealed class LegacyCdpNetworkCaptureState
{
    public int PendingRequestCount { get; set; }
    public IReadOnlyList<string> RegisteredEvents { get; set; } = Array.Empty<string>();
    /// <summary>
    /// Key lookups ignore case in the default dictionary. It is exposed as read-only, so updating
    /// it means assigning a new dictionary.
    /// </summary>
    public IReadOnlyDictionary<string, string> PendingRequests { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public string LastRequestId { get; set; } = string.Empty;
    public string LastMatchedUrl { get; set; } = string.Empty;
    public string LastRoute { get; set; } = string.Empty;
    public DateTimeOffset? LastResponseReceivedAt { get; set; }
    public DateTimeOffset? LastLoadingFinishedAt { get; set; }
    public DateTimeOffset? LastWebSocketCreatedAt { get; set; }
    public string LastResponseBodyRequestId { get; set; } = string.Empty;
    public string LastCapturedRoomId { get; set; } = string.Empty;
    public string LastCapturedFpId { get; set; } = string.Empty;
    public string LastCapturedAId { get; set; } = string.Empty;
    public string LastCapturedUid { get; set; } = string.Empty;
    public IReadOnlyList<string> PinGetUrlPatterns { get; set; } = Array.Empty<string>();
    public string PreferredPinGetUrl { get; set; } = string.Empty;
    public string PinGetUrlSelectionRule { get; set; } = string.Empty;
    /// <summary>
    /// Together with PinGetUrlPatterns, this says whether a candidate URL must match every pattern
    /// or whether fewer matches are enough. The matching itself is done by code that reads these
    /// fields.
    /// </summary>
    public bool PinGetMatchRequiresAllPatterns { get; set; }
    public bool PinGetPreferUrlWithQueryApplied { get; set; }
    public int PinGetRawHeaderCount { get; set; }
    public bool PinGetHeadersFiltered { get; set; }
    public IReadOnlyList<string> PinGetVerifySupplementalHeaders { get; set; } = Array.Empty<string>();
    public string PinGetCapturePlan { get; set; } = string.Empty;
    public string LastError { get; set; } = string.Empty;
    public string MissingLegacyDetail { get; set; } = string.Empty;
}

/// <summary>
/// Input for starting a pin rotation: which products, by index and/or id, how often to rotate, and
/// what triggered it. The class does not check that the two lists agree in length or that
/// IntervalSeconds is positive.
/// </summary>
public sealed class LegacyPinRotationRequest
{
    public string TaskId { get; set; } = string.Empty;
    public IReadOnlyList<int> ProductIndices { get; set; } = Array.Empty<int>();
    public IReadOnlyList<string> ProductIds { get; set; } = Array.Empty<string>();
    public int IntervalSeconds { get; set; }
    public string Trigger { get; set; } = string.Empty;
}

/// <summary>
/// Live state of the pin-rotation loop, including its strategy plan and the results of the last
/// attempt.
/// </summary>
public sealed class LegacyPinRotationState
{
    public bool IsRunning { get; set; }
    public bool TimerActive { get; set; }
    /// <summary>
    /// Search-based pinning starts enabled. The other strategy switches start disabled.
    /// </summary>
    public bool SearchPinEnabled { get; set; } = true;
    public IReadOnlyList<int> ProductIndices { get; set; } = Array.Empty<int>();
    public IReadOnlyList<string> ProductIds { get; set; } = Array.Empty<string>();
    public int IntervalSeconds { get; set; }
    /// <summary>
    /// Defaults to a 1500 ms wait, i.e. 1.5 seconds, before verification.
    /// </summary>
    public int VerifyDelayMilliseconds { get; set; } = 1500;
    /// <summary>
    /// Starts at 0, the first entry of ProductIndices/ProductIds. An empty list leaves no valid
    /// position.
    /// </summary>
    public int CurrentPinIndex { get; set; }
    public DateTimeOffset? LastRotationStartedAt { get; set; }
    public DateTimeOffset? LastExecutedAt { get; set; }
    public string LastTrigger { get; set; } = string.Empty;
    public string LastPinnedProductId { get; set; } = string.Empty;
    public string LastPinnedProductTitle { get; set; } = string.Empty;
    public string LastError { get; set; } = string.Empty;
    public bool DomFallbackEnabled { get; set; }
    public bool IsPureApiMode { get; set; }
    public bool JsInjectEnabled { get; set; }
    public string LastStrategy { get; set; } = string.Empty;
    public string NextStrategy { get; set; } = string.Empty;
    public IReadOnlyList<string> StrategyOrder { get; set; } = Array.Empty<string>();
    public IReadOnlyList<LegacyPinRotationStrategyResult> LastStrategyResults { get; set; } = Array.Empty<LegacyPinRotationStrategyResult>();
    public bool DomFallbackEnabledByPlan { get; set; }
    public string VerifyApiPlan { get; set; } = string.Empty;
    public IReadOnlyList<string> VerifySupplementalHeaders { get; set; } = Array.Empty<string>();
    public string LastFailureCategory { get; set; } = string.Empty;
    /// <summary>
    /// Counts failures in a row and is separate from the auto-comment counter with the same name.
    /// </summary>
    public int ConsecutiveFailureCount { get; set; }
    public IReadOnlyList<string> KnownErrorMessages { get; set; } = Array.Empty<string>();
    public string MissingLegacyDetail { get; set; } = string.Empty;
}

/// <summary>
/// State of the automatic comment sender: the messages, the send interval bounds, counters and
/// details of the last send.
/// </summary>
public sealed class LegacyMonitorAutoCommentState
{
    public bool IsRunning { get; set; }
    public string TaskId { get; set; } = string.Empty;
    public IReadOnlyList<string> Messages { get; set; } = Array.Empty<string>();
    /// <summary>
    /// Defaults give a window of 30 to 60 seconds between sends. The class itself does not hold min
    /// at or below max.
    /// </summary>
    public int MinIntervalSeconds { get; set; } = 30;
    public int MaxIntervalSeconds { get; set; } = 60;
    /// <summary>
    /// SentCount and FailedCount are running totals, while ConsecutiveFailureCount is a separate
    /// streak value.
    /// </summary>
    public int SentCount { get; set; }
    public int FailedCount { get; set; }
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? StoppedAt { get; set; }
    public DateTimeOffset? LastSentAt { get; set; }
    public DateTimeOffset? NextSendAt { get; set; }
    public string LastMessage { get; set; } = string.Empty;
    public string LastStatus { get; set; } = string.Empty;
    public string LastError { get; set; } = string.Empty;
    public string LastResponseCode { get; set; } = string.Empty;
    public string LastResponseStatusCode { get; set; } = string.Empty;
    public string LastFailureStage { get; set; } = string.Empty;
    public string LastEndpoint { get; set; } = string.Empty;
    public string LastRequestId { get; set; } = string.Empty;
    public int ConsecutiveFailureCount { get; set; }
    public string LastPhase { get; set; } = string.Empty;
    public string MissingLegacyDetail { get; set; } = string.Empty;
}

/// <summary>
/// Flattened readiness and failure summary for a dashboard view: login and session-credential
/// presence, room and live status, comment endpoint setup, and details of the last send.
/// </summary>
public sealed class LegacyMonitorDashboardDiagnostics
{
    /// <summary>
    /// Starts as "unknown" and not empty, so a view can tell "not yet checked" apart from a real
    /// state. CommentListenerState works the same way.
    /// </summary>
    public string AccountPageState { get; set; } = "unknown";
    public bool AccountPageRecentlyOpened { get; set; }
    public DateTimeOffset? AccountLastOpenedAt { get; set; }
    public bool IsLoggedIn { get; set; }
    public bool HasCookies { get; set; }
    public bool HasCsrf { get; set; }
    public bool HasSessionId { get; set; }
    public bool HasTargetIdc { get; set; }
    public bool HasUserAgent { get; set; }
    public bool HasUsername { get; set; }
    public bool UsernameMissingIsBlocking { get; set; }
    public bool HasRoomId { get; set; }
    public bool IsLive { get; set; }
    /// <summary>
    /// Holds a masked form of the room id for display, beside the HasRoomId flag.
    /// </summary>
    public string MaskedRoomId { get; set; } = string.Empty;
    public string CommentListenerState { get; set; } = "unknown";
    public bool AutoCommentRunning { get; set; }
    public bool CommentSendEndpointConfigured { get; set; }
    public bool ReplyEndpointConfigured { get; set; }
    public bool CommentPinEndpointConfigured { get; set; }
    public string CommentSendEndpoint { get; set; } = string.Empty;
    public string ReplyUnavailableReason { get; set; } = string.Empty;
    public string CommentPinUnavailableReason { get; set; } = string.Empty;
    public string LastSendEndpoint { get; set; } = string.Empty;
    public string LastRequestId { get; set; } = string.Empty;
    public string LastResponseStatusCode { get; set; } = string.Empty;
    public string LastErrorCode { get; set; } = string.Empty;
    public string LastFailureStage { get; set; } = string.Empty;
    public string LastFailureReason { get; set; } = string.Empty;
    /// <summary>
    /// Set to the local clock, with its offset, when the object is built, so a new instance looks
    /// freshly updated even before any real check runs.
    /// </summary>
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.Now;
}
}

namespace TikTokLiveControl.Core.LegacyModels
{
/// <summary>
/// Per-session request material: session credentials, the room id, and URLs, headers and post-data
/// templates captured from product list, pin, unpin and pin-status traffic. The two computed
/// properties join these into values ready to use for a product-list request.
/// </summary>
public sealed class LegacyMonitorRequestContext
{
    public string Cookies { get; set; } = string.Empty;
    public string CsrfToken { get; set; } = string.Empty;
    public string UserAgent { get; set; } = string.Empty;
    public string MsToken { get; set; } = string.Empty;
    public string RoomId { get; set; } = string.Empty;
    public string ExtractedFpToken { get; set; } = string.Empty;
    public string CapturedProductListUrl { get; set; } = string.Empty;
    /// <summary>
    /// Captured header dictionaries ignore case by default, so "Cookie" and "cookie" land in one
    /// entry.
    /// </summary>
    public Dictionary<string, string> CapturedProductListHeaders { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public string CapturedProductPinUrl { get; set; } = string.Empty;
    public string CapturedProductPinPostDataTemplate { get; set; } = string.Empty;
    public Dictionary<string, string> CapturedProductPinHeaders { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public string CapturedProductUnpinUrl { get; set; } = string.Empty;
    public string CapturedProductUnpinPostDataTemplate { get; set; } = string.Empty;
    public Dictionary<string, string> CapturedProductUnpinHeaders { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public string CapturedPinGetUrl { get; set; } = string.Empty;
    public Dictionary<string, string> CapturedPinGetHeaders { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public string AccountId { get; set; } = string.Empty;
    public string MissingLegacyDetail { get; set; } = string.Empty;

    /// <summary>
    /// The captured product-list query, decoded, with room_id set from RoomId when known.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public IReadOnlyDictionary<string, string> QueryValues
    {
        // Builds a new dictionary on every read, so changes to it never reach the context, and
        // repeated reads re-parse the URL.
        get
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var queryStart = CapturedProductListUrl.IndexOf('?');
            // Takes the text after the first '?' and drops any '#' fragment. With no '?' the query
            // is empty and only room_id can be added. Example: "/list?a=1&b=x+y#top" yields
            // "a=1&b=x+y".
            var query = queryStart < 0 ? string.Empty : CapturedProductListUrl[(queryStart + 1)..].Split('#')[0];
            // RemoveEmptyEntries skips blanks from "&&" or a trailing "&".
            foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                // Splitting at most once keeps any later '=' in the value, so "t=a=b" gives key
                // "t" and value "a=b". A pair with no '=' gets an empty value.
                var parts = pair.Split('=', 2);
                // '+' is turned into a space before percent-decoding, so "x+y" becomes "x y" while
                // "%2B" still decodes to '+'. A repeated key, in any letter case, keeps the last
                // value.
                values[Uri.UnescapeDataString(parts[0].Replace('+', ' '))] = parts.Length > 1 ? Uri.UnescapeDataString(parts[1].Replace('+', ' ')) : string.Empty;
            }

            // A known RoomId replaces whatever room_id the captured URL held. A blank RoomId
            // leaves the captured value, or none at all.
            if (!string.IsNullOrWhiteSpace(RoomId))
            {
                values["room_id"] = RoomId;
            }

            return values;
        }
    }

    /// <summary>
    /// The captured product-list headers with the session's cookie, user agent and csrf token.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public IReadOnlyDictionary<string, string> HeaderValues
    {
        get
        {
            // Copies the captured headers into a new case-insensitive dictionary, so the overrides
            // below replace captured entries whatever their letter case.
            var values = new Dictionary<string, string>(CapturedProductListHeaders, StringComparer.OrdinalIgnoreCase);
            // Session values win over captured ones only when they are non-blank. A blank Cookies,
            // UserAgent or CsrfToken keeps the captured header if there is one. Example: captured
            // "cookie: a=1" with Cookies "b=2" gives one "Cookie" entry with "b=2".
            if (!string.IsNullOrWhiteSpace(Cookies)) values["Cookie"] = Cookies;
            if (!string.IsNullOrWhiteSpace(UserAgent)) values["User-Agent"] = UserAgent;
            if (!string.IsNullOrWhiteSpace(CsrfToken)) values["x-csrftoken"] = CsrfToken;
            return values;
        }
    }
}

/// <summary>
/// Outcome of one control action, such as a pin, unpin or product fetch, with request and response
/// previews, failure details and a browser fallback suggestion. ProductsResult and
/// BrowserFallbackPlan are null when not set.
/// </summary>
public sealed class LegacyMonitorControlActionResult
{
    public bool Success { get; set; }
    public string ProductId { get; set; } = string.Empty;
    public string Operation { get; set; } = string.Empty;
    public string MethodUsed { get; set; } = string.Empty;
    public string RequestPreview { get; set; } = string.Empty;
    public string HeaderPreview { get; set; } = string.Empty;
    public string BodyPreview { get; set; } = string.Empty;
    public string ResponseCode { get; set; } = string.Empty;
    public string ResponseStatusCode { get; set; } = string.Empty;
    public string ResponseMessage { get; set; } = string.Empty;
    public string ErrorMessage { get; set; } = string.Empty;
    public string FailureStage { get; set; } = string.Empty;
    public string Endpoint { get; set; } = string.Empty;
    public string RequestId { get; set; } = string.Empty;
    public string DataSource { get; set; } = string.Empty;
    public bool BrowserFallbackRecommended { get; set; }
    public LegacyMonitorBrowserFallbackPlan? BrowserFallbackPlan { get; set; }
    public LegacyMonitorProductsParseResult? ProductsResult { get; set; }
    public string MissingLegacyDetail { get; set; } = string.Empty;
}

/// <summary>
/// Normalized reply from a shop API call, with the numeric code, message and data payload as raw
/// JSON text, plus previews of what was sent.
/// </summary>
public sealed class LegacyShopApiResponse
{
    public bool Success { get; set; }
    public int Code { get; set; }
    public string Message { get; set; } = string.Empty;
    public string DataJson { get; set; } = string.Empty;
    public string ErrorMessage { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string RequestPreview { get; set; } = string.Empty;
    public string HeaderPreview { get; set; } = string.Empty;
    public string BodyPreview { get; set; } = string.Empty;
    public string RawJson { get; set; } = string.Empty;
    public string MissingLegacyDetail { get; set; } = string.Empty;

    /// <summary>
    /// True when DataJson has any non-whitespace text, whether or not that text is valid JSON.
    /// </summary>
    public bool HasData => !string.IsNullOrWhiteSpace(DataJson);
    /// <summary>
    /// True only for the two codes listed. Any other code, including the default 0, gives false.
    /// </summary>
    public bool IsSignatureValidationFailure => Code is 98001003 or 98001004;
}

/// <summary>
/// Plan for fetching the product list: the ordered attempt names, whether a retry with fewer
/// headers is needed and why, and how the query string is built.
/// </summary>
public sealed class LegacyMonitorProductListRequestPlan
{
    public IReadOnlyList<string> Attempts { get; set; } = Array.Empty<string>();
    public bool ReducedHeaderRetryRequired { get; set; }
    public string RetryReason { get; set; } = string.Empty;
    public LegacyQueryBuilderPlan QueryBuilderPlan { get; set; } = new();
    public string MissingLegacyDetail { get; set; } = string.Empty;
}

/// <summary>
/// Describes how a query string is put together: which endpoints share the builder and which are
/// left out, whether the captured query is preferred, which signature keys are removed, and the
/// default and effective query previews.
/// </summary>
public sealed class LegacyQueryBuilderPlan
{
    public string BuilderName { get; set; } = string.Empty;
    public IReadOnlyList<string> SharedByEndpoints { get; set; } = Array.Empty<string>();
    public IReadOnlyList<string> ExcludedEndpoints { get; set; } = Array.Empty<string>();
    public string CapturedQuerySource { get; set; } = string.Empty;
    public bool CapturedQueryPreferred { get; set; }
    public IReadOnlyList<string> StrippedSignatureKeys { get; set; } = Array.Empty<string>();
    /// <summary>
    /// The default is an empty case-insensitive dictionary, read-only to callers, so fields are
    /// replaced by assigning a new dictionary.
    /// </summary>
    public IReadOnlyDictionary<string, string> DefaultQueryFields { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public string DefaultQueryPreview { get; set; } = string.Empty;
    public string EffectiveQueryPreview { get; set; } = string.Empty;
    public string MissingLegacyDetail { get; set; } = string.Empty;
}

/// <summary>
/// Result of parsing a product-list response: success, code, the products found and a state label.
/// Products starts empty, so a failed parse still gives a list that can be enumerated.
/// </summary>
public sealed class LegacyMonitorProductsParseResult
{
    public bool Success { get; set; }
    public int Code { get; set; }
    public IReadOnlyList<LegacyMonitorProductInfo> Products { get; set; } = Array.Empty<LegacyMonitorProductInfo>();
    public string Message { get; set; } = string.Empty;
    public string ErrorMessage { get; set; } = string.Empty;
    public string ProductListState { get; set; } = string.Empty;
    public string DataSource { get; set; } = string.Empty;
    public string MissingLegacyDetail { get; set; } = string.Empty;
}

/// <summary>
/// Result of merging new products into a cached list: the merged list with counts of products added
/// and updated, plus a state and message for display.
/// </summary>
public sealed class LegacyMonitorProductMergeResult
{
    public IReadOnlyList<LegacyMonitorProductInfo> Products { get; set; } = Array.Empty<LegacyMonitorProductInfo>();
    public int Added { get; set; }
    public int Updated { get; set; }
    public string ProductListState { get; set; } = string.Empty;
    public string ProductListMessage { get; set; } = string.Empty;
    public string MissingLegacyDetail { get; set; } = string.Empty;
}
}
