/*
 * Mutable property bags that carry monitoring state for live-room tasks: plans for a browser-based
 * pin fallback, results of routing, polling and parsing responses, shop websocket configuration
 * and handshake settings, per-room metrics, pin status and the payloads handed to transport
 * consumers. Only one type has behaviour: LegacyShopWsCoreStats.ToMonitorData copies websocket
 * core statistics into a LegacyMonitorLiveMetrics tagged with the Wss data source. The snapshot
 * and transport types compose the others by nesting metrics, pin status and product lists. Most
 * strings default to empty and every list to an empty array, so a default-constructed object holds
 * no null there unless a caller assigns one.
 */
namespace TikTokLiveControl.Core.LegacyModels;

/// <summary>
/// Settings for pinning a product through page interaction rather than a direct call: selectors to
/// locate the search box, product container and button, text and voucher matchers, step lists for
/// the search and match flows, and how the result is verified. A default instance has
/// SearchPinDefaultEnabled true, a 1500 ms verify delay, and the five behaviour flags further down
/// off.
/// </summary>
public sealed class LegacyMonitorBrowserFallbackPlan
{
    public string TaskId { get; set; } = string.Empty;
    public string ProductId { get; set; } = string.Empty;
    public string ProductTitle { get; set; } = string.Empty;
    public string Trigger { get; set; } = string.Empty;
    /// <summary>
    /// Each list starts as an empty array rather than null, so consumers can enumerate it without a
    /// null check; the type does not tie the lists to one another, so their lengths and order are
    /// independent.
    /// </summary>
    public IReadOnlyList<string> Strategies { get; set; } = Array.Empty<string>();
    public IReadOnlyList<string> SearchSelectors { get; set; } = Array.Empty<string>();
    public IReadOnlyList<string> ContainerSelectors { get; set; } = Array.Empty<string>();
    public IReadOnlyList<string> ButtonSelectors { get; set; } = Array.Empty<string>();
    public IReadOnlyList<string> TextMatchers { get; set; } = Array.Empty<string>();
    public IReadOnlyList<string> VoucherKeywords { get; set; } = Array.Empty<string>();
    public IReadOnlyList<string> SearchFlowSteps { get; set; } = Array.Empty<string>();
    public IReadOnlyList<string> MatchFlowSteps { get; set; } = Array.Empty<string>();
    public string ExecuteScriptShape { get; set; } = string.Empty;
    public string VerificationPlan { get; set; } = string.Empty;
    public bool SearchPinDefaultEnabled { get; set; } = true;
    /// <summary>
    /// Defaults to 1500, i.e. 1.5 seconds; held in milliseconds as an int.
    /// </summary>
    public int VerifyDelayMilliseconds { get; set; } = 1500;
    public string VerifyApiCallPreview { get; set; } = string.Empty;
    public IReadOnlyList<string> VerifySupplementalHeaders { get; set; } = Array.Empty<string>();
    public string MissingPinGetUrlError { get; set; } = string.Empty;
    public IReadOnlyList<string> KnownErrorMessages { get; set; } = Array.Empty<string>();
    public IReadOnlyList<string> RequiredConditions { get; set; } = Array.Empty<string>();
    public IReadOnlyList<string> BlockedWhen { get; set; } = Array.Empty<string>();
    public IReadOnlyList<string> StrictStatusFlow { get; set; } = Array.Empty<string>();
    /// <summary>
    /// These five flags default to false, so a plan built without setting them leaves auto-click,
    /// script injection, DOM fallback, soft success and optimistic status writeback switched off.
    /// </summary>
    public bool AutoClickEnabled { get; set; }
    public bool JsInjectDefaultEnabled { get; set; }
    public bool DomFallbackDefaultEnabled { get; set; }
    public bool SoftSuccessDocumented { get; set; }
    public bool OptimisticStatusWritebackAllowed { get; set; }
    public string Status { get; set; } = string.Empty;
    public string MissingLegacyDetail { get; set; } = string.Empty;
}

/// <summary>
/// Result of routing one response; the products and polling results are both nullable, so a
/// consumer must null-check each before reading it, and Success alone does not say which of them
/// was filled.
/// </summary>
public sealed class LegacyMonitorResponseRouteResult
{
    public string Route { get; set; } = string.Empty;
    public bool Success { get; set; }
    public string RoomId { get; set; } = string.Empty;
    public LegacyMonitorProductsParseResult? ProductsResult { get; set; }
    public LegacyMonitorPollingResult? PollingResult { get; set; }
    /// <summary>
    /// The three pin-get flags are separate booleans; nothing in the type stops combinations such
    /// as PinGetParseSucceeded true with PinGetParsed false, so consumers should read them
    /// together.
    /// </summary>
    public bool PinGetParsed { get; set; }
    public bool PinGetParseSucceeded { get; set; }
    public bool PinGetProductIdMissing { get; set; }
    /// <summary>
    /// Empty by default; an empty value cannot be told apart from an unset one without the pin-get
    /// flags above.
    /// </summary>
    public string CurrentPinnedProductId { get; set; } = string.Empty;
    public string ErrorMessage { get; set; } = string.Empty;
    public string MissingLegacyDetail { get; set; } = string.Empty;
}

/// <summary>
/// Connection settings for the shop websocket; both booleans default to false, so
/// ParsedFromWebsocketConfigResponse is only true when a caller sets it.
/// </summary>
public sealed class LegacyShopWsConfig
{
    public string Url { get; set; } = string.Empty;
    public string Token { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string ServiceId { get; set; } = string.Empty;
    public string Sid { get; set; } = string.Empty;
    public string DelegationToken { get; set; } = string.Empty;
    public string LegacyFixedConst { get; set; } = string.Empty;
    public string ServiceIdSource { get; set; } = string.Empty;
    public bool ServiceIdMayBeServerFoldedIntoToken { get; set; }
    public bool ParsedFromWebsocketConfigResponse { get; set; }
    public string MissingLegacyDetail { get; set; } = string.Empty;
}

/// <summary>
/// WebsocketConfig is created with new() at construction, so it is non-null on a default envelope
/// even when the response carried no config; Code defaults to 0.
/// </summary>
public sealed class LegacyShopWsConfigResponseEnvelope
{
    public int Code { get; set; }
    public string Message { get; set; } = string.Empty;
    public LegacyShopWsConfigResponseDto WebsocketConfig { get; set; } = new();
}

/// <summary>
/// Plan for opening the shop websocket and keeping it alive: connection values, header slots,
/// handshake and heartbeat payloads and timings, and flags saying what the handshake carries.
/// </summary>
public sealed class LegacyShopWsHandshakePlan
{
    public bool Success { get; set; }
    public string Url { get; set; } = string.Empty;
    public string UrlPreview { get; set; } = string.Empty;
    public string TokenPreview { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string ServiceId { get; set; } = string.Empty;
    public string Sid { get; set; } = string.Empty;
    public string DelegationTokenPreview { get; set; } = string.Empty;
    public string Uid { get; set; } = string.Empty;
    public string FpId { get; set; } = string.Empty;
    public string AId { get; set; } = string.Empty;
    public string EffectiveFpId { get; set; } = string.Empty;
    public string CookiePreview { get; set; } = string.Empty;
    public bool HasResolvedAccessKey { get; set; }
    public string AccessKeyPreview { get; set; } = string.Empty;
    public bool LegacyFixedConstInjected { get; set; }
    public string LegacyFixedConstPreview { get; set; } = string.Empty;
    public string AccessKeyComputationState { get; set; } = string.Empty;
    public string AccessKeyFailureState { get; set; } = string.Empty;
    public string FixedQueryPreview { get; set; } = string.Empty;
    public string HeadersPreview { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to 2.
    /// </summary>
    public int VersionField { get; set; } = 2;
    public string CookieHeaderSlot { get; set; } = string.Empty;
    public string UserAgentHeaderSlot { get; set; } = string.Empty;
    public string OriginOrRefererHeaderSlot { get; set; } = string.Empty;
    public string DefaultOrigin { get; set; } = string.Empty;
    public string DefaultUserAgent { get; set; } = string.Empty;
    public string CookieHeaderValuePreview { get; set; } = string.Empty;
    public string RefererHandling { get; set; } = string.Empty;
    public string HandshakePayloadPreview { get; set; } = string.Empty;
    public string HandshakeText { get; set; } = string.Empty;
    public bool HandshakeTextUnknown { get; set; }
    public string HeartbeatPayloadPreview { get; set; } = string.Empty;
    public string HeartbeatText { get; set; } = string.Empty;
    public bool HeartbeatTextUnknown { get; set; }
    public string HeartbeatFailureHandling { get; set; } = string.Empty;
    /// <summary>
    /// Each of these three timings defaults to 30000 ms, i.e. 30 seconds, matching
    /// HeartbeatIntervalSeconds = 30 below, but they are separate properties and changing one does
    /// not update the others.
    /// </summary>
    public int KeepAliveIntervalMilliseconds { get; set; } = 30000;
    public int HeartbeatDueTimeMilliseconds { get; set; } = 30000;
    public int HeartbeatPeriodMilliseconds { get; set; } = 30000;
    /// <summary>
    /// Starts as an empty array, so a plan with no methods set reports none supported.
    /// </summary>
    public IReadOnlyList<LegacyShopWsMethod> SupportedMethods { get; set; } = Array.Empty<LegacyShopWsMethod>();
    public bool FixedHeadersUnknown { get; set; }
    /// <summary>
    /// Same 30-second default as the millisecond timings above, expressed in seconds.
    /// </summary>
    public int HeartbeatIntervalSeconds { get; set; } = 30;
    public bool HandshakeIncludesRoomId { get; set; }
    public bool HandshakeIncludesSid { get; set; }
    public bool HandshakeIncludesToken { get; set; }
    public bool HandshakeIncludesServiceId { get; set; }
    public bool ServiceIdIncludedInUrl { get; set; }
    public bool ServiceIdMayBeServerFoldedIntoToken { get; set; }
    public string ServiceIdClientSideUse { get; set; } = string.Empty;
    public string HandshakeType { get; set; } = string.Empty;
    public string HeartbeatType { get; set; } = string.Empty;
    public string MissingLegacyDetail { get; set; } = string.Empty;
}

/// <summary>
/// One decoded websocket message; MessageType defaults to "Unknown" rather than empty, so an
/// envelope whose type was never set reads as Unknown.
/// </summary>
public sealed class LegacyShopWsMessageEnvelope
{
    public LegacyShopWsMethod Method { get; set; }
    public int MethodCode { get; set; }
    public string MessageType { get; set; } = "Unknown";
    public string ParsingPath { get; set; } = string.Empty;
    public LegacyShopWsCoreStats? CoreStats { get; set; }
    /// <summary>
    /// Keys compare with OrdinalIgnoreCase, so product ids "Ab1" and "ab1" address the same entry;
    /// a caller that assigns its own dictionary brings that dictionary's comparer instead.
    /// </summary>
    public IReadOnlyDictionary<string, LegacyShopWsProductStats> ProductStats { get; set; } =
        new Dictionary<string, LegacyShopWsProductStats>(StringComparer.OrdinalIgnoreCase);
    public long CreateTimestamp { get; set; }
    public string RoomId { get; set; } = string.Empty;
    public bool LiveEnded { get; set; }
    public bool JsonPreferred { get; set; }
    public bool DiagnosticsOnlyWhenUnparsed { get; set; }
    public string ProtobufFallbackPlan { get; set; } = string.Empty;
    public IReadOnlyList<string> EnvelopeFieldMap { get; set; } = Array.Empty<string>();
    public IReadOnlyList<string> ProtobufFieldMap { get; set; } = Array.Empty<string>();
    public string ErrorMessage { get; set; } = string.Empty;
    public string MissingLegacyDetail { get; set; } = string.Empty;
}

/// <summary>
/// One polling pass over a live room; each metric has a matching Has flag so a consumer can tell a
/// value reported as zero from one left at its default 0, e.g. ViewerCount 0 with HasViewerCount
/// false means no viewer count arrived.
/// </summary>
public sealed class LegacyMonitorPollingResult
{
    public bool Success { get; set; }
    public bool IsLive { get; set; }
    public long CreateTimestamp { get; set; }
    public string DurationFormatted { get; set; } = string.Empty;
    public long DurationSeconds { get; set; }
    public string LiveStatus { get; set; } = string.Empty;
    /// <summary>
    /// GMV is held as decimal while the per-hour and GPM figures below are double; converting
    /// between them can lose precision.
    /// </summary>
    public decimal Gmv { get; set; }
    public int ViewerCount { get; set; }
    public int LikeCount { get; set; }
    public int Impressions { get; set; }
    public int ProductClicks { get; set; }
    public int DirectSales { get; set; }
    public double AvgViewDuration { get; set; }
    public double EnterRoomRate { get; set; }
    public double GpmLocal { get; set; }
    public string GpmLocalFormatted { get; set; } = string.Empty;
    public double GmvPerHour { get; set; }
    public string GmvPerHourFormatted { get; set; } = string.Empty;
    public string CurrencySymbol { get; set; } = string.Empty;
    public bool HasGmv { get; set; }
    public bool HasViewerCount { get; set; }
    public bool HasLikeCount { get; set; }
    public bool HasImpressions { get; set; }
    public bool HasProductClicks { get; set; }
    public bool HasDirectSales { get; set; }
    public bool HasAvgViewDuration { get; set; }
    public bool HasEnterRoomRate { get; set; }
    public bool HasGpmLocal { get; set; }
    public bool HasGmvPerHour { get; set; }
    public string DataUpdatePayloadPreview { get; set; } = string.Empty;
    public string DataUpdateBoundary { get; set; } = string.Empty;
    public string ProductsUpdateBoundary { get; set; } = string.Empty;
    public string PinStatusBoundary { get; set; } = string.Empty;
    public string RequestPreview { get; set; } = string.Empty;
    public string ErrorMessage { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "LivePolling" rather than empty, so results not tagged otherwise report this
    /// source.
    /// </summary>
    public string UpdateSource { get; set; } = "LivePolling";
    public string MissingLegacyDetail { get; set; } = string.Empty;
}

/// <summary>
/// Per-task live metrics; DataSource defaults to Http, CurrencySymbol to "$" and LastUpdateTime to
/// null until a caller stamps it.
/// </summary>
public sealed class LegacyMonitorLiveMetrics
{
    public string TaskId { get; set; } = string.Empty;
    public string TaskName { get; set; } = string.Empty;
    public string AccountName { get; set; } = string.Empty;
    public string RoomId { get; set; } = string.Empty;
    public LegacyMonitorDataSource DataSource { get; set; } = LegacyMonitorDataSource.Http;
    public bool IsConnected { get; set; }
    public string LiveStatus { get; set; } = string.Empty;
    public string LiveDuration { get; set; } = string.Empty;
    public decimal Gmv { get; set; }
    public string DirectGmvLocalFormatted { get; set; } = string.Empty;
    public double AvgViewDuration { get; set; }
    public double EnterRoomRate { get; set; }
    public int ViewerCount { get; set; }
    public int Impressions { get; set; }
    public int LikeCount { get; set; }
    public int ProductClicks { get; set; }
    public int DirectSales { get; set; }
    public double GpmLocal { get; set; }
    public string GpmLocalFormatted { get; set; } = string.Empty;
    public double GmvPerHour { get; set; }
    public string GmvPerHourFormatted { get; set; } = string.Empty;
    public string CurrencySymbol { get; set; } = "$";
    public DateTimeOffset? LastUpdateTime { get; set; }
    public string ProductListState { get; set; } = string.Empty;
    public string ProductListMessage { get; set; } = string.Empty;
    public IReadOnlyList<LegacyMonitorProductInfo> Products { get; set; } = Array.Empty<LegacyMonitorProductInfo>();
    public string MissingLegacyDetail { get; set; } = string.Empty;
}

/// <summary>
/// Per-product counters from the websocket; Source defaults to "WSS".
/// </summary>
public sealed class LegacyShopWsProductStats
{
    public string ProductId { get; set; } = string.Empty;
    public int ProductClicks { get; set; }
    public int DirectSales { get; set; }
    public int AddToCartCount { get; set; }
    public string Source { get; set; } = "WSS";
}

/// <summary>
/// Room-level statistics from the websocket, named with their own field names, which ToMonitorData
/// maps onto the metrics model.
/// </summary>
public sealed class LegacyShopWsCoreStats
{
    public decimal DirectGmvLocal { get; set; }
    public string DirectGmvLocalFormatted { get; set; } = string.Empty;
    public int CurrentViewers { get; set; }
    public double AvgViewDuration { get; set; }
    public int Impressions { get; set; }
    public int ProductClicks { get; set; }
    public int DirectSales { get; set; }
    public double DirectGmvLocalPerHour { get; set; }
    public string DirectGmvLocalPerHourFormatted { get; set; } = string.Empty;
    public double ShowGpmLocal { get; set; }
    public string ShowGpmLocalFormatted { get; set; } = string.Empty;
    public double EnterRoomRate { get; set; }
    public string CurrencySymbol { get; set; } = "$";

    /// <summary>
    /// Builds a fresh LegacyMonitorLiveMetrics each call and does not keep it; mapped fields are
    /// renamed on the way, e.g. DirectGmvLocal to Gmv, CurrentViewers to ViewerCount, ShowGpmLocal
    /// to GpmLocal and DirectGmvLocalPerHour to GmvPerHour.
    /// </summary>
    public LegacyMonitorLiveMetrics ToMonitorData()
    {
        // Fields not listed keep their defaults: TaskId, TaskName, AccountName and RoomId stay
        // empty, IsConnected is false, LikeCount is 0, LastUpdateTime is null and Products is
        // empty, so identity and connection fields have to be filled afterwards if a consumer
        // needs them.
        return new LegacyMonitorLiveMetrics
        {
            DataSource = LegacyMonitorDataSource.Wss,
            Gmv = DirectGmvLocal,
            DirectGmvLocalFormatted = DirectGmvLocalFormatted,
            ViewerCount = CurrentViewers,
            AvgViewDuration = AvgViewDuration,
            Impressions = Impressions,
            ProductClicks = ProductClicks,
            DirectSales = DirectSales,
            GpmLocal = ShowGpmLocal,
            GpmLocalFormatted = ShowGpmLocalFormatted,
            GmvPerHour = DirectGmvLocalPerHour,
            GmvPerHourFormatted = DirectGmvLocalPerHourFormatted,
            EnterRoomRate = EnterRoomRate,
            CurrencySymbol = CurrencySymbol
        };
    }
}

/// <summary>
/// Current state of the pin loop for one task, including the last attempted and currently pinned
/// product and the outcome details of the last call; LastPinTime is null until a pin time is
/// recorded.
/// </summary>
public sealed class LegacyMonitorPinStatus
{
    public bool Success { get; set; }
    public string TaskId { get; set; } = string.Empty;
    public bool IsRunning { get; set; }
    public int Interval { get; set; }
    public string Status { get; set; } = string.Empty;
    public string LastAttemptProductId { get; set; } = string.Empty;
    public string LastAttemptProductTitle { get; set; } = string.Empty;
    public string CurrentPinnedProductId { get; set; } = string.Empty;
    public string CurrentPinnedProductTitle { get; set; } = string.Empty;
    public DateTimeOffset? LastPinTime { get; set; }
    /// <summary>
    /// ProductIndices and ProductIds are independent lists; the type does not keep them the same
    /// length or aligned.
    /// </summary>
    public IReadOnlyList<int> ProductIndices { get; set; } = Array.Empty<int>();
    public IReadOnlyList<string> ProductIds { get; set; } = Array.Empty<string>();
    public string LastMethodUsed { get; set; } = string.Empty;
    public string Endpoint { get; set; } = string.Empty;
    public string ResponseStatusCode { get; set; } = string.Empty;
    public string RequestId { get; set; } = string.Empty;
    public string VerificationState { get; set; } = string.Empty;
    public string ApiFailureCode { get; set; } = string.Empty;
    public string FallbackState { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string ErrorMessage { get; set; } = string.Empty;
    public string DataSource { get; set; } = string.Empty;
    public string Error { get; set; } = string.Empty;
}

/// <summary>
/// Snapshot of one task; Data and PinStatus are created per instance so they are non-null by
/// default, and Products is a separate list from Data.Products that nothing here keeps in sync.
/// </summary>
public sealed class LegacyMonitorTaskSnapshot
{
    public string TaskId { get; set; } = string.Empty;
    public string TaskName { get; set; } = string.Empty;
    public string AccountName { get; set; } = string.Empty;
    public string RoomId { get; set; } = string.Empty;
    public LegacyMonitorLiveEventStatus LiveEventStatus { get; set; }
    public LegacyMonitorLiveMetrics Data { get; set; } = new();
    public LegacyMonitorPinStatus PinStatus { get; set; } = new();
    public IReadOnlyList<LegacyMonitorProductInfo> Products { get; set; } = Array.Empty<LegacyMonitorProductInfo>();
}

/// <summary>
/// Task payload for transport consumers; it nests the data payload, products and pin status, and
/// SessionState defaults to an empty anonymous object so it is never null on a default instance.
/// </summary>
public sealed class LegacyMonitorTransportTaskPayload
{
    public string TaskId { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string RoomId { get; set; } = string.Empty;
    public string TaskName { get; set; } = string.Empty;
    public string AccountName { get; set; } = string.Empty;
    public LegacyMonitorLiveEventStatus LiveEventStatus { get; set; }
    public LegacyMonitorTransportDataPayload Data { get; set; } = new();
    public IReadOnlyList<LegacyMonitorProductInfo> Products { get; set; } = Array.Empty<LegacyMonitorProductInfo>();
    public LegacyMonitorPinStatus PinStatus { get; set; } = new();
    /// <summary>
    /// Typed as object, so any shape can be assigned and the type gives readers no structure to
    /// rely on.
    /// </summary>
    public object SessionState { get; set; } = new { };
}

/// <summary>
/// Transport form of the live metrics, with DataSource as a string instead of the enum and its own
/// nested PinStatus and product list; CurrencySymbol defaults to "$" as in the metrics model.
/// </summary>
public sealed class LegacyMonitorTransportDataPayload
{
    public string TaskId { get; set; } = string.Empty;
    public string TaskName { get; set; } = string.Empty;
    public string AccountName { get; set; } = string.Empty;
    public string RoomId { get; set; } = string.Empty;
    public string DataSource { get; set; } = string.Empty;
    public bool IsConnected { get; set; }
    public string LiveStatus { get; set; } = string.Empty;
    public string LiveDuration { get; set; } = string.Empty;
    public decimal Gmv { get; set; }
    public string DirectGmvLocalFormatted { get; set; } = string.Empty;
    public int ViewerCount { get; set; }
    public int Impressions { get; set; }
    public double AvgViewDuration { get; set; }
    public int ProductClicks { get; set; }
    public int DirectSales { get; set; }
    public double EnterRoomRate { get; set; }
    public int LikeCount { get; set; }
    public double GpmLocal { get; set; }
    public string GpmLocalFormatted { get; set; } = string.Empty;
    public double GmvPerHour { get; set; }
    public string GmvPerHourFormatted { get; set; } = string.Empty;
    public string CurrencySymbol { get; set; } = "$";
    public DateTimeOffset? LastUpdateTime { get; set; }
    public string ProductListState { get; set; } = string.Empty;
    public string ProductListMessage { get; set; } = string.Empty;
    public IReadOnlyList<LegacyMonitorProductInfo> Products { get; set; } = Array.Empty<LegacyMonitorProductInfo>();
    public LegacyMonitorPinStatus PinStatus { get; set; } = new();
    public string MissingLegacyDetail { get; set; } = string.Empty;
}

/// <summary>
/// Payload announcing a product-list update; properties marked JsonIgnore stay in memory but are
/// left out by System.Text.Json serialization, so only Products, TotalCount, ProductListState and
/// the other unmarked members go on the wire.
/// </summary>
public sealed class LegacyMonitorProductsUpdatePayload
{
    public bool Success { get; set; }
    public int Code { get; set; }
    public string TaskId { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string RoomId { get; set; } = string.Empty;
    public string UpdateSource { get; set; } = string.Empty;
    public IReadOnlyList<LegacyMonitorProductInfo> Products { get; set; } = Array.Empty<LegacyMonitorProductInfo>();
    /// <summary>
    /// Items and Data are ignored by System.Text.Json and are not linked to Products; lists
    /// assigned here are never serialized and do not change Products.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public IReadOnlyList<LegacyMonitorProductInfo> Items { get; set; } = Array.Empty<LegacyMonitorProductInfo>();
    [System.Text.Json.Serialization.JsonIgnore]
    public IReadOnlyList<LegacyMonitorProductInfo> Data { get; set; } = Array.Empty<LegacyMonitorProductInfo>();
    /// <summary>
    /// Set independently of Products, so it need not equal Products.Count unless the caller makes
    /// it so.
    /// </summary>
    public int TotalCount { get; set; }
    [System.Text.Json.Serialization.JsonIgnore]
    public IReadOnlyList<LegacyMonitorProductInfo> CachedProducts { get; set; } = Array.Empty<LegacyMonitorProductInfo>();
    public string ProductListState { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonIgnore]
    public string State { get; set; } = string.Empty;
    public string ProductListMessage { get; set; } = string.Empty;
    public bool CacheOnly { get; set; }
    public bool CacheHit { get; set; }
    [System.Text.Json.Serialization.JsonIgnore]
    public string ActiveMonitorChain { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonIgnore]
    public string SessionManager { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonIgnore]
    public string PureApiCompatChain { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string ErrorMessage { get; set; } = string.Empty;
    public string DataSource { get; set; } = string.Empty;
    /// <summary>
    /// Set to local DateTimeOffset.Now at construction, not at serialization, so it records when
    /// the payload object was created.
    /// </summary>
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.Now;
    public string MissingLegacyDetail { get; set; } = string.Empty;
}
