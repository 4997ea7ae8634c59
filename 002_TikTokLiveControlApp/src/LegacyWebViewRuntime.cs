/*
 * Captures live-dashboard network traffic from a WebView2 page and refreshes stream push details
 * for a live task. LegacyMonitorCdpBridge subscribes to DevTools Protocol Network events and keeps
 * only requests whose URL matches a fixed set of dashboard API paths. It follows each request id
 * from send to finish, then fetches and decodes the response body and hands it to the monitor
 * session manager, along with JSON-looking WebSocket frames, under the task set by SetActiveTask.
 * LegacyStreamKeyRefreshCoordinator returns the first usable result from three sources: the DID
 * provider with the account's stored cookies, the DID provider with a session taken from the live
 * browser, and a capture after navigating the browser to a planned live-room page. Both classes
 * reach shared services through App.Services.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using TikTokLiveControl.Core.LegacyModels;
using TikTokLiveControl.Core.Models;
using TikTokLiveControl.Core.Services;

namespace TikTokLiveControl.App;

/// <summary>
/// Holds at most one attached core at a time. Every event handler returns early while no task is
/// set, so SetActiveTask must be called before any traffic is forwarded.
/// </summary>
internal sealed class LegacyMonitorCdpBridge : IDisposable
{
    /// <summary>
    /// Maps a DevTools request id to its tracked URL, with case-insensitive keys. The send and
    /// response handlers add entries and the loading-finished handler removes them, so each request
    /// id gets at most one body fetch.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _pendingRequests = new(StringComparer.OrdinalIgnoreCase);
    private CoreWebView2? _core;
    private LiveTaskModel? _activeTask;

    public void Attach(CoreWebView2 core)
    {
        // Attaching the same core again does nothing, so the handlers are not subscribed twice and
        // events are not delivered twice.
        if (ReferenceEquals(_core, core))
        {
            return;
        }

        // Detaching first unhooks the previous core and clears pending ids, because those ids
        // belong to the old core's request space.
        Detach();
        _core = core;
        _core.GetDevToolsProtocolEventReceiver("Network.requestWillBeSent").DevToolsProtocolEventReceived += OnRequestWillBeSent;
        _core.GetDevToolsProtocolEventReceiver("Network.responseReceived").DevToolsProtocolEventReceived += OnNetworkResponseReceived;
        _core.GetDevToolsProtocolEventReceiver("Network.loadingFinished").DevToolsProtocolEventReceived += OnLoadingFinished;
        _core.GetDevToolsProtocolEventReceiver("Network.webSocketCreated").DevToolsProtocolEventReceived += OnWebSocketCreated;
        _core.GetDevToolsProtocolEventReceiver("Network.webSocketFrameReceived").DevToolsProtocolEventReceived += OnWebSocketFrameReceived;
        // Handlers are subscribed before Network.enable is requested, so no early event is missed.
        // The call is not awaited, and EnableNetworkAsync only logs a failure.
        _ = EnableNetworkAsync(core);
    }

    public void SetActiveTask(LiveTaskModel task)
    {
        _activeTask = task;
    }

    public void Detach()
    {
        if (_core is null)
        {
            return;
        }

        // Unsubscribe errors are swallowed, so Detach still clears pending ids and drops the core
        // reference.
        try
        {
            _core.GetDevToolsProtocolEventReceiver("Network.requestWillBeSent").DevToolsProtocolEventReceived -= OnRequestWillBeSent;
            _core.GetDevToolsProtocolEventReceiver("Network.responseReceived").DevToolsProtocolEventReceived -= OnNetworkResponseReceived;
            _core.GetDevToolsProtocolEventReceiver("Network.loadingFinished").DevToolsProtocolEventReceived -= OnLoadingFinished;
            _core.GetDevToolsProtocolEventReceiver("Network.webSocketCreated").DevToolsProtocolEventReceived -= OnWebSocketCreated;
            _core.GetDevToolsProtocolEventReceiver("Network.webSocketFrameReceived").DevToolsProtocolEventReceived -= OnWebSocketFrameReceived;
        }
        catch
        {
        }

        _pendingRequests.Clear();
        _core = null;
    }

    public void Dispose()
    {
        Detach();
    }

    private async Task EnableNetworkAsync(CoreWebView2 core)
    {
        try
        {
            // ConfigureAwait(true) resumes on the captured context, which is where the WebView2
            // was used from.
            await core.CallDevToolsProtocolMethodAsync("Network.enable", "{}").ConfigureAwait(true);
            App.Services.Logger.Info("Legacy monitor CDP bridge enabled Network events for dashboard capture.");
        }
        catch (Exception ex)
        {
            App.Services.Logger.Error("Legacy monitor CDP bridge failed to enable Network events.", ex);
        }
    }

    /// <summary>
    /// Registers an outgoing request to a tracked dashboard URL. For example, a send event with id
    /// "42" for ".../live_product/list?page=1" stores "42" mapped to that URL and passes along its
    /// post data and headers. A request to any untracked path is ignored entirely.
    /// </summary>
    private void OnRequestWillBeSent(object? sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
    {
        // The field is read once into a local, so a concurrent SetActiveTask cannot switch tasks
        // partway through the handler.
        LiveTaskModel? task = _activeTask;
        if (task is null || string.IsNullOrWhiteSpace(task.Id))
        {
            return;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(e.ParameterObjectAsJson);
            JsonElement root = document.RootElement;
            if (!root.TryGetProperty("requestId", out JsonElement requestIdElement) ||
                !root.TryGetProperty("request", out JsonElement requestElement) ||
                !requestElement.TryGetProperty("url", out JsonElement urlElement))
            {
                return;
            }

            string requestId = requestIdElement.GetString() ?? string.Empty;
            string url = urlElement.GetString() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(requestId) ||
                string.IsNullOrWhiteSpace(url) ||
                !IsTrackedMonitorUrl(url))
            {
                return;
            }

            string? postData = requestElement.TryGetProperty("postData", out JsonElement postDataElement)
                ? postDataElement.GetString()
                : null;
            Dictionary<string, string> requestHeaders = requestElement.TryGetProperty("headers", out JsonElement headersElement)
                ? ParseHeaders(headersElement)
                : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The URL stored here is the one later passed to ProcessApiResponseAsync, unless a
            // response event overwrites it.
            _pendingRequests[requestId] = url;
            App.Services.MonitorSessionManager.RegisterCdpRequestWillBeSent(task.Id, requestId, url, postData, requestHeaders);
        }
        catch (Exception ex)
        {
            App.Services.Logger.Error("Legacy monitor CDP requestWillBeSent handling failed.", ex);
        }
    }

    /// <summary>
    /// Registers the id again when the response arrives, so a request whose send event was missed
    /// still gets its body fetched. The response URL replaces any stored value.
    /// </summary>
    private void OnNetworkResponseReceived(object? sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
    {
        LiveTaskModel? task = _activeTask;
        if (task is null || string.IsNullOrWhiteSpace(task.Id))
        {
            return;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(e.ParameterObjectAsJson);
            JsonElement root = document.RootElement;
            if (!root.TryGetProperty("requestId", out JsonElement requestIdElement) ||
                !root.TryGetProperty("response", out JsonElement responseElement) ||
                !responseElement.TryGetProperty("url", out JsonElement urlElement))
            {
                return;
            }

            string requestId = requestIdElement.GetString() ?? string.Empty;
            string url = urlElement.GetString() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(requestId) || string.IsNullOrWhiteSpace(url) || !IsTrackedMonitorUrl(url))
            {
                return;
            }

            _pendingRequests[requestId] = url;
            App.Services.MonitorSessionManager.RegisterCdpResponseReceived(task.Id, requestId, url);
        }
        catch (Exception ex)
        {
            App.Services.Logger.Error("Legacy monitor CDP responseReceived handling failed.", ex);
        }
    }

    /// <summary>
    /// An async void event handler: after the null checks, everything runs inside the try so
    /// exceptions are logged instead of escaping. Unlike the other handlers it also needs a live
    /// core, because it calls back into DevTools. It does not check the task id for blanks.
    /// </summary>
    private async void OnLoadingFinished(object? sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
    {
        LiveTaskModel? task = _activeTask;
        if (task is null || _core is null)
        {
            return;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(e.ParameterObjectAsJson);
            if (!document.RootElement.TryGetProperty("requestId", out JsonElement requestIdElement))
            {
                return;
            }

            string requestId = requestIdElement.GetString() ?? string.Empty;
            // TryRemove drops ids that were never tracked. A second finish event for the same id
            // also finds nothing and stops here.
            if (string.IsNullOrWhiteSpace(requestId) ||
                !_pendingRequests.TryRemove(requestId, out string? url))
            {
                return;
            }

            App.Services.MonitorSessionManager.RegisterCdpLoadingFinished(task.Id, requestId);
            string responseJson;
            try
            {
                // Asks DevTools for the body with parameters of the form {"requestId": id}.
                responseJson = await _core.CallDevToolsProtocolMethodAsync(
                    "Network.getResponseBody",
                    JsonSerializer.Serialize(new
                    {
                        requestId
                    })).ConfigureAwait(true);
            }
            catch (ArgumentException ex)
            {
                // An ArgumentException from the body call is recorded as an unavailable body for
                // this request. Any other exception reaches the outer catch and is logged.
                App.Services.MonitorSessionManager.RegisterCdpBodyUnavailable(task.Id, requestId, ex.Message);
                return;
            }

            string body = ExtractResponseBody(responseJson);
            if (string.IsNullOrWhiteSpace(body))
            {
                return;
            }

            // The result of this call is not awaited, so the handler returns without waiting for
            // the response to be processed.
            App.Services.MonitorSessionManager.ProcessApiResponseAsync(
                task.Id,
                requestId,
                url,
                body);
        }
        catch (Exception ex)
        {
            App.Services.Logger.Error("Legacy monitor CDP loadingFinished handling failed.", ex);
        }
    }

    private void OnWebSocketCreated(object? sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
    {
        LiveTaskModel? task = _activeTask;
        if (task is null)
        {
            return;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(e.ParameterObjectAsJson);
            if (!document.RootElement.TryGetProperty("url", out JsonElement urlElement))
            {
                return;
            }

            string url = urlElement.GetString() ?? string.Empty;
            // Only sockets whose URL contains "im-ws" or "websocket" are reported as created.
            // Frames are not filtered by socket, so any JSON-looking frame is forwarded whichever
            // socket it came from.
            if (url.Contains("im-ws", StringComparison.OrdinalIgnoreCase) ||
                url.Contains("websocket", StringComparison.OrdinalIgnoreCase))
            {
                App.Services.MonitorSessionManager.RegisterCdpWebSocketCreated(task.Id, url);
            }
        }
        catch (Exception ex)
        {
            App.Services.Logger.Error("Legacy monitor CDP webSocketCreated handling failed.", ex);
        }
    }

    private void OnWebSocketFrameReceived(object? sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
    {
        LiveTaskModel? task = _activeTask;
        if (task is null)
        {
            return;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(e.ParameterObjectAsJson);
            JsonElement root = document.RootElement;
            if (!root.TryGetProperty("response", out JsonElement responseElement) ||
                !responseElement.TryGetProperty("payloadData", out JsonElement payloadElement))
            {
                return;
            }

            string payload = payloadElement.GetString() ?? string.Empty;
            // Drops empty frames and frames whose text, after leading whitespace, does not start
            // with { or [.
            if (string.IsNullOrWhiteSpace(payload) || !LooksLikeJson(payload))
            {
                return;
            }

            App.Services.MonitorSessionManager.ProcessShopWsMessage(task.Id, payload);
        }
        catch (Exception ex)
        {
            App.Services.Logger.Error("Legacy monitor CDP webSocketFrameReceived handling failed.", ex);
        }
    }

    /// <summary>
    /// Unwraps the getResponseBody result and returns an empty string when "body" is missing. When
    /// base64Encoded is true, the decoded bytes are read as UTF-8. Invalid base64 also yields an
    /// empty string, which the caller's whitespace check then discards.
    /// </summary>
    private static string ExtractResponseBody(string responseJson)
    {
        using JsonDocument document = JsonDocument.Parse(responseJson);
        if (!document.RootElement.TryGetProperty("body", out JsonElement bodyElement))
        {
            return string.Empty;
        }

        string body = bodyElement.GetString() ?? string.Empty;
        if (document.RootElement.TryGetProperty("base64Encoded", out JsonElement base64Element) &&
            base64Element.ValueKind == JsonValueKind.True)
        {
            try
            {
                byte[] decoded = Convert.FromBase64String(body);
                return Encoding.UTF8.GetString(decoded);
            }
            catch
            {
                return string.Empty;
            }
        }

        return body;
    }

    /// <summary>
    /// A prefix test, not a parse. "  [1" passes and "x{" fails.
    /// </summary>
    private static bool LooksLikeJson(string value)
    {
        string trimmed = value.TrimStart();
        return trimmed.StartsWith("{", StringComparison.Ordinal) ||
               trimmed.StartsWith("[", StringComparison.Ordinal);
    }

    /// <summary>
    /// Case-insensitive substring match anywhere in the URL, including the query string. Each short
    /// form also matches its longer /api/v1 form, and ".../live_product/pin/get" already matches
    /// "/live_product/pin".
    /// </summary>
    private static bool IsTrackedMonitorUrl(string url)
    {
        return url.Contains("/api/v1/insights/workbench/live/detail/room/status", StringComparison.OrdinalIgnoreCase) ||
               url.Contains("/live/detail/room/status", StringComparison.OrdinalIgnoreCase) ||
               url.Contains("/api/v1/insights/workbench/live/detail/core/stats", StringComparison.OrdinalIgnoreCase) ||
               url.Contains("/live/detail/core/stats", StringComparison.OrdinalIgnoreCase) ||
               url.Contains("/api/v1/insights/workbench/live/detail/room/info", StringComparison.OrdinalIgnoreCase) ||
               url.Contains("/live/detail/room/info", StringComparison.OrdinalIgnoreCase) ||
               url.Contains("/api/v1/insights/workbench/live/detail/trend/chart", StringComparison.OrdinalIgnoreCase) ||
               url.Contains("/live/detail/trend/chart", StringComparison.OrdinalIgnoreCase) ||
               url.Contains("/api/v1/streamer_desktop/live_product/list", StringComparison.OrdinalIgnoreCase) ||
               url.Contains("/live_product/list", StringComparison.OrdinalIgnoreCase) ||
               url.Contains("/api/v1/streamer_desktop/live_product/pin", StringComparison.OrdinalIgnoreCase) ||
               url.Contains("/live_product/pin", StringComparison.OrdinalIgnoreCase) ||
               url.Contains("/live_product/pin/get", StringComparison.OrdinalIgnoreCase) ||
               url.Contains("/api/v1/streamer_desktop/live_room_info/get", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Flattens a DevTools headers object into a case-insensitive dictionary, and returns an empty
    /// one for input that is not an object. Non-string values keep their raw JSON text with
    /// surrounding quotes trimmed, so a number 5 becomes "5". Names that differ only in case
    /// collapse to one entry, and the later value wins.
    /// </summary>
    private static Dictionary<string, string> ParseHeaders(JsonElement headersNode)
    {
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (headersNode.ValueKind != JsonValueKind.Object)
        {
            return headers;
        }

        foreach (JsonProperty property in headersNode.EnumerateObject())
        {
            headers[property.Name] = property.Value.ValueKind == JsonValueKind.String
                ? property.Value.GetString() ?? string.Empty
                : property.Value.GetRawText().Trim('"');
        }

        return headers;
    }
}

/// <summary>
/// Tries three sources in a fixed order and returns the first usable stream info. It returns null,
/// with a log line, when none of them yields any.
/// </summary>
public sealed class LegacyStreamKeyRefreshCoordinator
{
    private readonly WebViewSessionExtractor _extractor;
    private readonly LegacyWebViewStreamCaptureService _captureService;

    public LegacyStreamKeyRefreshCoordinator(
        WebViewSessionExtractor extractor,
        LegacyWebViewStreamCaptureService captureService)
    {
        _extractor = extractor;
        _captureService = captureService;
    }

    public async Task<LegacyStreamInfo?> TryRefreshAsync(
        LiveTaskModel task,
        AccountModel account,
        WebView2 browser,
        bool browserReady,
        CancellationToken cancellationToken = default)
    {
        // The first stage runs only when the account has an enabled binding. It needs no browser,
        // so it can succeed even when browserReady is false.
        if (await App.Services.DidStreamKeys.HasEnabledAccountBindingAsync(account, cancellationToken)
            .ConfigureAwait(true))
        {
            WebViewSessionInfo storedSession = BuildStoredDidSession(account);
            App.Services.Logger.Info(
                "Stream-key refresh tries DID provider before any WebView requirement. AccountId=" +
                account.Id +
                ", TaskId=" +
                task.Id);
            StreamKeyResult didResult = await App.Services.DidStreamKeys
                .TryRefreshAsync(account, storedSession, cancellationToken)
                .ConfigureAwait(true);
            // Success alone is not enough: the info must also report CanStartStreaming, otherwise
            // the browser-based stages are tried.
            if (didResult.Success && didResult.Info.CanStartStreaming)
            {
                App.Services.Logger.Info(
                    "Legacy stream-key DID provider succeeded without WebView capture. AccountId=" +
                    account.Id +
                    ", TaskId=" +
                    task.Id +
                    ", RoomId=" +
                    didResult.Info.RoomId);
                return ToLegacyStreamInfo(didResult.Info);
            }

            App.Services.Logger.Info(
                "Legacy stream-key DID provider did not return usable stream info. AccountId=" +
                account.Id +
                ", TaskId=" +
                task.Id +
                ", Message=" +
                didResult.Message);
        }

        // From here on, a ready WebView with a loaded page is required.
        if (!browserReady || browser.CoreWebView2 is null || browser.Source is null)
        {
            App.Services.Logger.Info("MissingLegacyDetail: StreamKey refresh skipped because browser/session is not ready. AccountId=" + account.Id);
            return null;
        }

        // Cookies are read from the live browser, so this session can differ from the one stored
        // on the account.
        WebViewSessionInfo session = await _extractor.ExtractAsync(browser).ConfigureAwait(true);
        if (!session.HasSession)
        {
            App.Services.Logger.Info("MissingLegacyDetail: StreamKey refresh skipped because browser session is incomplete. AccountId=" + account.Id);
            return null;
        }

        App.Services.Logger.Info("Stream-key refresh tries optional DID provider with live WebView session before page capture. AccountId=" + account.Id);
        // This second provider attempt is not gated on the binding check, so it runs for every
        // account that reaches this point.
        StreamKeyResult providerResult = await App.Services.DidStreamKeys.TryRefreshAsync(account, session, cancellationToken).ConfigureAwait(true);
        if (providerResult.Success && providerResult.Info.CanStartStreaming)
        {
            App.Services.Logger.Info("Legacy stream-key DID provider succeeded. AccountId=" + account.Id + ", RoomId=" + providerResult.Info.RoomId);
            return ToLegacyStreamInfo(providerResult.Info);
        }

        StreamKeyNavigationCatalog catalog = await App.Services.StreamKeyNavigation
            .LoadCatalogAsync(cancellationToken)
            .ConfigureAwait(true);
        // The plan is built from the account, the browser's current URL and the catalog
        // candidates. An empty TargetUrl means no live-room destination was found.
        StreamKeyNavigationPlan plan = App.Services.StreamKeyNavigation.BuildPlan(
            account,
            browser.Source?.ToString() ?? string.Empty,
            catalog.Candidates);
        if (string.IsNullOrWhiteSpace(plan.TargetUrl))
        {
            App.Services.Logger.Info("MissingLegacyDetail: Stream-key refresh skipped because no TikTok live-room target was available. AccountId=" + account.Id + ", Detail=" + plan.MissingLegacyDetail);
            return null;
        }

        string targetUrl = plan.TargetUrl;
        // The capture runs against the same browser instance, with 30000 passed as its limit
        // value.
        LegacyWebViewCaptureResult captureResult = await _captureService.CaptureAsync(
            browser,
            account,
            targetUrl,
            30000,
            cancellationToken).ConfigureAwait(true);
        // A capture result is accepted only when it reports success and its stream info is valid.
        if (captureResult.Success && captureResult.StreamInfo.IsValid)
        {
            App.Services.Logger.Info("Legacy stream-key WebView fallback succeeded. AccountId=" + account.Id + ", SourceUri=" + captureResult.SourceUri);
            return captureResult.StreamInfo;
        }

        App.Services.Logger.Info("MissingLegacyDetail: Legacy stream-key refresh callback returned no valid stream info. AccountId=" + account.Id + ", WebViewReason=" + captureResult.Message);
        return null;
    }

    /// <summary>
    /// Builds a session from fields stored on the account. CurrentUrl is empty because no page is
    /// involved. CookieCount counts the non-empty segments separated by ';', so "a=1; b=2;" gives
    /// 2. HasLoginCookies only means the header is not blank.
    /// </summary>
    private static WebViewSessionInfo BuildStoredDidSession(AccountModel account)
    {
        string cookieHeader = account.TikTokCookieHeader ?? string.Empty;
        return new WebViewSessionInfo
        {
            CookieHeader = cookieHeader,
            TikTokSessionId = account.TikTokSessionId,
            TikTokTargetIdc = account.TikTokTargetIdc,
            UserAgent = account.TikTokUserAgent,
            Username = account.Username,
            CurrentUrl = string.Empty,
            CookieCount = string.IsNullOrWhiteSpace(cookieHeader)
                ? 0
                : cookieHeader.Split(';', StringSplitOptions.RemoveEmptyEntries).Length,
            HasLoginCookies = !string.IsNullOrWhiteSpace(cookieHeader)
        };
    }

    /// <summary>
    /// FullUrl prefers the provider's own FullPushUrl and is built from RtmpUrl and StreamKey only
    /// when that is blank. CaptureTime is local time.
    /// </summary>
    private static LegacyStreamInfo ToLegacyStreamInfo(RtmpInfoModel info)
    {
        return new LegacyStreamInfo
        {
            RtmpUrl = info.RtmpUrl,
            StreamKey = info.StreamKey,
            FullUrl = string.IsNullOrWhiteSpace(info.FullPushUrl)
                ? BuildFullPushUrl(info.RtmpUrl, info.StreamKey)
                : info.FullPushUrl,
            RoomId = info.RoomId,
            SourceUri = info.SourceDetail,
            RawJsonSummary = info.RawJsonSummary,
            CaptureTime = DateTime.Now
        };
    }

    private static string BuildFullPushUrl(string rtmpUrl, string streamKey)
    {
        if (string.IsNullOrWhiteSpace(rtmpUrl) || string.IsNullOrWhiteSpace(streamKey))
        {
            return string.Empty;
        }

        return rtmpUrl.TrimEnd('/') + "/" + streamKey.TrimStart('/');
    }
}
