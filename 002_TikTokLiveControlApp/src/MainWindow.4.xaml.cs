/*
 * Sends host comments into a TikTok live room and pins shop products by running scripts inside
 * WebView2 pages from the UI thread, and turns each outcome into a
 * LegacyMonitorControlActionResult. A comment resolves the task's bound account and gets a browser
 * for it: a per-account hidden session, or the main Browser only when that Browser is bound to the
 * same account. It builds an ordered list of live-room URLs and, for each URL, navigates and runs
 * a send script followed by confirmation polling, stopping at the first confirmed send. A pin
 * either sends an in-page fetch/XHR that carries the page's cookies and a CSRF token read from the
 * cookie store, then verifies the pin, or clicks the Pin button through DOM scripts in the main
 * frame and then in registered child frames. Precondition failures go through BrowserCommentFail
 * or BrowserPinFail, and logs carry truncated detail and debug text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using TikTokLiveControl.App.ViewModels;
using TikTokLiveControl.Core.LegacyModels;
using TikTokLiveControl.Core.Models;
using TikTokLiveControl.Infrastructure;
using TikTokLiveControl.Infrastructure.LegacyApi;

namespace TikTokLiveControl.App;

public partial class MainWindow
{
    /// <summary>
    /// Sends a comment through the account's hidden WebView2 session. It checks the account, starts
    /// the session, builds the target URLs and tries each one in order. It never falls back to the
    /// visible browser: a failed session start returns a failure result and logs the blocked
    /// fallback.
    /// </summary>
    private async Task<LegacyMonitorControlActionResult> ExecuteMonitorBrowserCommentOnUiThreadAsync(
        LegacyMonitorBrowserCommentRequest request,
        CancellationToken cancellationToken)
    {
        // Cancellation is checked again before each target URL, so a cancelled request stops
        // between attempts rather than only at the start.
        cancellationToken.ThrowIfCancellationRequested();

        if (string.IsNullOrWhiteSpace(request.AccountId))
        {
            return BrowserCommentFail(request, "Task has no bound account; cannot send host comment.", "account-missing");
        }

        // Matches the task's account id without regard to case and takes the first match, so
        // duplicate ids resolve to the earliest account in the list.
        var account = _viewModel.Accounts.FirstOrDefault(item => string.Equals(item.Id, request.AccountId, StringComparison.OrdinalIgnoreCase));
        if (account == null)
        {
            return BrowserCommentFail(request, "未找到任务绑定账号，无法发送主播评论。", "account-not-found");
        }

        // ConfigureAwait(true) keeps the continuation on the WPF dispatcher thread, which
        // CoreWebView2 calls require; the later awaits in this file use it for the same reason.
        var init = await EnsureAutoCommentBrowserSessionAsync(account, cancellationToken).ConfigureAwait(true);
        // A missing session or an uninitialised CoreWebView2 counts as an init failure even when
        // Result.Success is true, so the loop below can dereference init.Session safely.
        if (!init.Result.Success || init.Session?.Browser.CoreWebView2 == null)
        {
            // The failure code is "webview-runtime-missing" only when the WebView2 runtime itself
            // is absent; every other init problem is reported as "sender_channel_init_failed".
            LogDashboardNavigationDecision(
                "visible_fallback_blocked",
                request.AccountId,
                TaskIdForRequest(request),
                init.Result.RuntimeMissing ? "webview-runtime-missing" : "sender_channel_init_failed",
                request.TargetUrl);
            App.Services.Logger.Info($"AutoComment hidden WebView unavailable; visible browser fallback blocked. " +
                $"accountId={request.AccountId}, code={(init.Result.RuntimeMissing ? "webview-runtime-missing" : "sender_channel_init_failed")}, message={init.Result.Message}");
            return BrowserCommentFail(request, "发送通道初始化失败。请检查账号网络和登录状态，稍后在看板重试。", init.Result.RuntimeMissing ? "webview-runtime-missing" : "sender_channel_init_failed");
        }

        var targetUrls = BuildAutoCommentTargetUrls(request.TargetUrl, account, request.TargetUsername);
        // An empty list means the request had no usable URL and neither the request nor the
        // account gave a username (see BuildAutoCommentTargetUrls).
        if (targetUrls.Count == 0)
        {
            LogDashboardNavigationDecision("sender_channel_not_ready", request.AccountId, TaskIdForRequest(request), "no_live_room_target_for_auto_comment", string.Empty);
            return BrowserCommentFail(request, "发送通道缺少直播间信息。请确认任务已绑定账号和直播间后，在看板重试。", "sender_channel_not_ready");
        }

        // Stays null if every navigation fails. If an early URL ran the script and failed and a
        // later navigation then fails, this keeps the earlier script result.
        BrowserAutoCommentResult? result = null;
        var attempted = new List<string>();
        foreach (var targetUrl in targetUrls)
        {
            cancellationToken.ThrowIfCancellationRequested();
            attempted.Add(targetUrl);

            // A failed navigation only skips that URL; the hidden path keeps trying later URLs,
            // unlike the visible path, which stops at the first navigation failure.
            if (!await NavigateAutoCommentBrowserAsync(init.Session, targetUrl, cancellationToken).ConfigureAwait(true))
            {
                continue;
            }

            result = await ExecuteAutoCommentScriptWithConfirmationAsync(init.Session.Browser, request.Message, cancellationToken).ConfigureAwait(true);
            if (result?.Success == true)
            {
                break;
            }
        }

        // For example, two attempted URLs A and B are logged as "A -> B"; every listed URL was
        // visited, even if its navigation failed.
        var attemptedText = attempted.Count == 0 ? "(no target)" : string.Join(" -> ", attempted);
        // When result is null, meaning no script ran, the fallback reason "comment_send_failed" is
        // used.
        var failureReason = ResolveAutoCommentFailureReason(result, "comment_send_failed");
        App.Services.Logger.Info(
            $"[dashboard-navigation] action={(result?.Success == true ? "sender_channel_send_success" : "sender_channel_send_failed")}, " +
            $"accountId={request.AccountId}, taskId={TaskIdForRequest(request)}, reason={(result?.Success == true ? "comment_sent" : failureReason)}, " +
            $"currentMode={CurrentWorkModeName()}, targetUrl={attemptedText}, detail={TruncateForLog(result?.Detail, 260)}, debug={TruncateForLog(result?.Debug, 500)}");

        // ResponseCode is "0" on success and the resolved failure reason otherwise; a fallback is
        // recommended on any failure.
        return new LegacyMonitorControlActionResult
        {
            Success = result?.Success == true,
            ProductId = string.Empty,
            Operation = "auto-comment",
            MethodUsed = "background-webview-dom",
            RequestPreview = "Background sender channel targets " + attemptedText + " and sends through the live comment input",
            HeaderPreview = "background-webview account=" + request.AccountId,
            ResponseCode = result?.Success == true ? "0" : failureReason,
            ResponseMessage = result?.SentBy ?? string.Empty,
            ErrorMessage = result?.Success == true ? string.Empty : FirstNonEmpty(result?.Detail, result?.Error, "没有在直播页面找到可用的评论输入框或发送按钮。"),
            DataSource = "WebView",
            BrowserFallbackRecommended = result?.Success != true,
            MissingLegacyDetail = "AutoComment: monitor-web command uses an account-isolated hidden WebView2 and tries the TikTok live room only in board mode; it does not open the visible shop dashboard and does not touch the push pipeline. " +
                                  "LastDebug=" + (result?.Debug ?? string.Empty)
        };
    }

    /// <summary>
    /// Sends the comment through the main visible Browser instead of a hidden session. It returns
    /// null when no Browser exists, so the caller can tell "not available" apart from a failed
    /// attempt. hiddenInitResult only supplies the last-resort error message.
    /// </summary>
    private async Task<LegacyMonitorControlActionResult?> TryExecuteVisibleBrowserCommentAsync(
        LegacyMonitorBrowserCommentRequest request,
        AccountModel account,
        BrowserInitResult hiddenInitResult,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (Browser == null)
        {
            return null;
        }

        var accountId = account.Id ?? string.Empty;
        // Continues only when the visible Browser is initialised and bound to the requesting
        // account (case-insensitive id match), so the comment goes out under that account's
        // session.
        if (Browser.CoreWebView2 == null || !string.Equals(_currentWebViewAccountId, accountId, StringComparison.OrdinalIgnoreCase))
        {
            LogDashboardNavigationDecision("sender_channel_not_ready", request.AccountId, TaskIdForRequest(request), "visible_sender_not_bound", string.Empty);
            return BrowserCommentFail(request, "发送通道未就绪，请在看板重试。", "sender_channel_not_ready");
        }

        var targetUrls = BuildAutoCommentTargetUrls(request.TargetUrl, account, request.TargetUsername);
        if (targetUrls.Count == 0)
        {
            LogDashboardNavigationDecision("sender_channel_not_ready", request.AccountId, TaskIdForRequest(request), "no_live_room_target_for_visible_comment", string.Empty);
            return BrowserCommentFail(request, "发送通道缺少直播间信息。请确认任务已绑定账号和直播间后，在看板重试。", "sender_channel_not_ready");
        }

        BrowserAutoCommentResult? result = null;
        var attempted = new List<string>();
        foreach (var targetUrl in targetUrls)
        {
            cancellationToken.ThrowIfCancellationRequested();
            attempted.Add(targetUrl);

            // Here a navigation failure ends the whole attempt at once; later URLs are not tried.
            if (!NavigateInitializedBrowser(targetUrl, false, "visible_comment_send", TaskIdForRequest(request)))
            {
                return BrowserCommentFail(request, "发送通道未就绪，请在看板重试。", "sender_channel_not_ready");
            }

            // A page that is not ready within 25 seconds is only logged; the send script still
            // runs against whatever has loaded.
            var pageResult = await WaitForPageReadyAsync(TimeSpan.FromSeconds(25)).ConfigureAwait(true);
            if (!pageResult.Success)
            {
                App.Services.Logger.Info($"AutoComment visible browser page not ready. accountId={accountId}, target={targetUrl}, message={pageResult.Message}");
            }

            // A fixed, cancellable pause of 1.2 s before the script runs gives the live-room page
            // time to render after it reports ready.
            await Task.Delay(1200, cancellationToken).ConfigureAwait(true);
            result = await ExecuteAutoCommentScriptWithConfirmationAsync(Browser, request.Message, cancellationToken).ConfigureAwait(true);
            if (result?.Success == true)
            {
                break;
            }
        }

        var attemptedText = attempted.Count == 0 ? "(no target)" : string.Join(" -> ", attempted);
        // Same reporting as the hidden path, but with the fallback reason
        // "visible_comment_send_failed" and the success reason "visible_comment_sent".
        var failureReason = ResolveAutoCommentFailureReason(result, "visible_comment_send_failed");

        App.Services.Logger.Info(
            $"[dashboard-navigation] action={(result?.Success == true ? "sender_channel_send_success" : "sender_channel_send_failed")}, " +
            $"accountId={request.AccountId}, taskId={TaskIdForRequest(request)}, reason={(result?.Success == true ? "visible_comment_sent" : failureReason)}, " +
            $"currentMode={CurrentWorkModeName()}, targetUrl={attemptedText}, detail={TruncateForLog(result?.Detail, 260)}, debug={TruncateForLog(result?.Debug, 500)}");

        return new LegacyMonitorControlActionResult
        {
            Success = result?.Success == true,
            ProductId = string.Empty,
            Operation = "auto-comment",
            MethodUsed = "visible-browser-dom",
            RequestPreview = "Internal browser sender channel targets " + attemptedText + " and sends through the live comment input",
            HeaderPreview = "visible-webview account=" + request.AccountId,
            ResponseCode = result?.Success == true ? "0" : failureReason,
            ResponseMessage = result?.SentBy ?? string.Empty,
            ErrorMessage = result?.Success == true ? string.Empty : FirstNonEmpty(result?.Detail, result?.Error, hiddenInitResult.Message),
            DataSource = "WebView",
            BrowserFallbackRecommended = result?.Success != true,
            MissingLegacyDetail = "AutoComment: visible browser fallback is retained only for explicit internal workflows; localhost board blocks automatic visible-page switching. " +
                                  "LastDebug=" + (result?.Debug ?? string.Empty)
        };
    }

    /// <summary>
    /// Overload with no explicit target username, so the account's own username is used for the
    /// derived live URL.
    /// </summary>
    private static IReadOnlyList<string> BuildAutoCommentTargetUrls(string? requestedTargetUrl, AccountModel account)
    {
        return BuildAutoCommentTargetUrls(requestedTargetUrl, account, string.Empty);
    }

    /// <summary>
    /// Returns the candidate URLs in priority order: first the requested URL, then the /live page
    /// of the target user. The list has no duplicates (case-insensitive) and may be empty.
    /// </summary>
    private static IReadOnlyList<string> BuildAutoCommentTargetUrls(string? requestedTargetUrl, AccountModel account, string? targetUsername)
    {
        var targets = new List<string>();
        // An explicit target username wins; the account's username is used only when the
        // normalised target is blank.
        var requestedUsername = AccountModel.NormalizeUsername(targetUsername);
        if (string.IsNullOrWhiteSpace(requestedUsername))
        {
            requestedUsername = AccountModel.NormalizeUsername(account.Username);
        }

        // Product dashboard URLs are dropped because the comment is sent through the live room's
        // comment input, which those pages are not.
        if (!string.IsNullOrWhiteSpace(requestedTargetUrl) && !IsLiveProductDashboardUrl(requestedTargetUrl))
        {
            targets.Add(requestedTargetUrl);
        }

        if (!string.IsNullOrWhiteSpace(requestedUsername))
        {
            targets.Add("https://www.tiktok.com/@" + Uri.EscapeDataString(requestedUsername) + "/live");
        }

        // If the requested URL is the same as the derived /live URL in a different case, only the
        // first spelling is kept.
        return targets
            .Where(url => !string.IsNullOrWhiteSpace(url))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Pins a product by calling the pinned-card endpoint from inside the dashboard page, so the
    /// request carries that page's cookies. A separate verification step then checks the result,
    /// and success requires both the API response and the verification to pass.
    /// </summary>
    private async Task<LegacyMonitorControlActionResult> TryExecuteBrowserPinApiAsync(
        WebView2 browser,
        LegacyMonitorBrowserPinRequest request,
        LegacyMonitorRequestContext context,
        string? csrf,
        CancellationToken cancellationToken)
    {
        var url = LegacyEndpointDefinitions.ProductPinnedCard.BuildUrl(context.QueryValues);
        // Keeps only the header names the pinned-card endpoint definition lists, taken from the
        // captured request context.
        var headers = BrowserPinExecutor.NormalizeLegacyHeaders(
            context.HeaderValues,
            LegacyEndpointDefinitions.ProductPinnedCard.HeaderNames);

        // A non-empty CSRF token overrides any captured x-csrftoken value; an empty token leaves
        // the captured header as it is.
        if (!string.IsNullOrWhiteSpace(csrf))
        {
            headers["x-csrftoken"] = csrf;
        }

        // The script returns JSON.stringify output, and ExecuteScript results are JSON-encoded, so
        // the value is decoded as a string here to get the raw response envelope.
        var response = await ExecuteScriptAwaitingResultAsync(browser.CoreWebView2.ExecuteScriptAsync, BuildBrowserXhrScript(url, "GET", null, headers)).ConfigureAwait(true);
        var raw = ParseScriptJson<string>(response);
        // A blank result means the script produced nothing usable; this is reported as
        // "empty-response", and mapping and verification are skipped.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return BrowserPinFail(request, "页面接口返回空", "empty-response");
        }

        var apiResult = LegacyResponseMapper.MapMonitorControlActionResult(raw, request.ProductId);
        // Verification runs even when the API call itself failed, so its detail can appear in the
        // error message.
        var verification = await VerifyBrowserPinnedProductAsync(browser, request, context, csrf, cancellationToken).ConfigureAwait(true);

        return new LegacyMonitorControlActionResult
        {
            Success = apiResult.Success && verification.Success,
            ProductId = request.ProductId,
            Operation = "pin",
            MethodUsed = "browser-xhr",
            RequestPreview = "GET " + url,
            HeaderPreview = "Cookie=<shop cookies>; x-csrftoken=<dashboard cookie>; headers=" + BrowserPinExecutor.BuildHeaderKeyPreview(headers) + "; " + apiResult.HeaderPreview,
            ResponseCode = apiResult.ResponseCode,
            ResponseMessage = apiResult.ResponseMessage,
            ErrorMessage = apiResult.Success
                ? verification.ErrorMessage
                : FirstNonEmpty(verification.ErrorMessage, apiResult.ErrorMessage),
            DataSource = "WebView",
            BrowserFallbackRecommended = false,
            MissingLegacyDetail = "BrowserPinExecutor: inside the real dashboard page, pinned-card GET returned code=" +
                                  (apiResult.ResponseCode ?? string.Empty) +
                                  "; verification detail=" + verification.RequestPreview
        };
    }

    /// <summary>
    /// Pins a product by clicking through the dashboard DOM. The script runs in the main frame
    /// first, then in each registered child frame until one reports success. Every frame's result
    /// is collected for the diagnostic summary.
    /// </summary>
    private async Task<LegacyMonitorControlActionResult> TryExecuteBrowserDomPinAsync(
        WebView2 browser,
        LegacyMonitorBrowserPinRequest request,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var script = BuildDomPinScriptV2(
            request.ProductId,
            request.ProductTitle,
            request.ProductIndex,
            request.RequireExactProductMatch);

        var attempts = new List<BrowserDomPinResult>();
        // Main-frame attempt; a result that cannot be parsed is not added to attempts.
        var response = await ExecuteScriptAwaitingResultAsync(browser.CoreWebView2.ExecuteScriptAsync, script).ConfigureAwait(true);
        var result = ParseScriptJson<BrowserDomPinResult>(response);
        if (result != null)
        {
            result.FrameName = "main";
            attempts.Add(result);
        }

        // Child frames are tried only when the main frame did not succeed and frames were
        // registered for this browser instance.
        if (result?.Success != true && _backgroundBrowserFrames.TryGetValue(browser, out var frames))
        {
            // ToArray takes a snapshot, so frames added or removed during the awaits below cannot
            // break the enumeration.
            foreach (var frame in frames.ToArray())
            {
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    // CoreWebView2Frame.IsDestroyed returns an int, and a nonzero value means the
                    // frame is gone and cannot run scripts.
                    if (frame.IsDestroyed() != 0)
                    {
                        continue;
                    }

                    var frameResponse = await ExecuteScriptAwaitingResultAsync(frame.ExecuteScriptAsync, script).ConfigureAwait(true);
                    var frameResult = ParseScriptJson<BrowserDomPinResult>(frameResponse);
                    if (frameResult == null)
                    {
                        continue;
                    }

                    frameResult.FrameName = frame.Name ?? string.Empty;
                    attempts.Add(frameResult);
                    if (frameResult.Success)
                    {
                        result = frameResult;
                        break;
                    }
                }
                catch (Exception ex)
                {
                    attempts.Add(new BrowserDomPinResult
                    {
                        Success = false,
                        Error = "frame_execute_failed",
                        Detail = ex.Message,
                        FrameName = frame.Name ?? string.Empty
                    });
                }
            }
        }

        // Without a success, the last recorded attempt drives the reported error; if nothing
        // parsed at all, result stays null and the generic messages apply.
        result ??= attempts.LastOrDefault();
        var attemptSummary = BuildDomPinDebugSummary(result, attempts);
        return new LegacyMonitorControlActionResult
        {
            Success = result?.Success == true,
            ProductId = request.ProductId,
            Operation = "pin",
            MethodUsed = "browser-dom",
            RequestPreview = "DOM click Pin button inside shop.tiktok.com live product dashboard",
            HeaderPreview = "browser-dom",
            ResponseCode = result?.Success == true ? "0" : FirstNonEmpty(result?.Error, "dom_pin_failed"),
            ResponseMessage = FirstNonEmpty(result?.FoundBy, attemptSummary),
            ErrorMessage = result?.Success == true
                ? string.Empty
                : FirstNonEmpty(result?.Detail, result?.Error, "页面中没有找到可点击的商品置顶按钮。") +
                  (string.IsNullOrWhiteSpace(attemptSummary) ? string.Empty : "; " + attemptSummary),
            DataSource = "WebView",
            BrowserFallbackRecommended = result?.Success != true,
            MissingLegacyDetail = "BrowserPinExecutor: DOM fallback searches product rows/buttons/frames/menus in the existing dashboard page and clicks Pin/置顶; no fake success is returned when no button is found. " +
                                  attemptSummary
        };
    }

    /// <summary>
    /// Returns the value of the first shop.tiktok.com cookie whose name contains "csrf" (any case).
    /// It returns empty when the WebView is not ready, no such cookie exists or the cookie lookup
    /// throws; the pin call then sends no x-csrftoken override.
    /// </summary>
    private async Task<string> ReadShopCsrfTokenAsync(WebView2 browser)
    {
        try
        {
            if (browser.CoreWebView2 == null)
            {
                return string.Empty;
            }

            var cookies = await browser.CoreWebView2.CookieManager.GetCookiesAsync("https://shop.tiktok.com/").ConfigureAwait(true);
            foreach (var cookie in cookies)
            {
                if ((cookie.Name ?? string.Empty).Contains("csrf", StringComparison.OrdinalIgnoreCase))
                {
                    return cookie.Value ?? string.Empty;
                }
            }
        }
        catch
        {
        }

        return string.Empty;
    }

    /// <summary>
    /// Builds a failed pin result for a precondition problem; the code is both the ResponseCode and
    /// the suffix of MissingLegacyDetail, and a browser fallback is always recommended.
    /// </summary>
    private static LegacyMonitorControlActionResult BrowserPinFail(LegacyMonitorBrowserPinRequest request, string message, string code)
    {
        return new LegacyMonitorControlActionResult
        {
            Success = false,
            ProductId = request.ProductId,
            Operation = "pin",
            MethodUsed = "browser-xhr",
            ResponseCode = code,
            ResponseMessage = message,
            ErrorMessage = message,
            DataSource = "WebView",
            BrowserFallbackRecommended = true,
            MissingLegacyDetail = "BrowserPinExecutor precondition failed: " + code
        };
    }

    /// <summary>
    /// Builds a failed comment result; unlike pin failures it carries no ProductId, and a browser
    /// fallback is always recommended.
    /// </summary>
    private static LegacyMonitorControlActionResult BrowserCommentFail(LegacyMonitorBrowserCommentRequest request, string message, string code)
    {
        return new LegacyMonitorControlActionResult
        {
            Success = false,
            Operation = "auto-comment",
            MethodUsed = "browser-dom",
            ResponseCode = code,
            ResponseMessage = message,
            ErrorMessage = message,
            DataSource = "WebView",
            BrowserFallbackRecommended = true,
            MissingLegacyDetail = "AutoComment precondition failed: " + code
        };
    }

    /// <summary>
    /// Builds a single diagnostic line from the chosen result, or from the last attempt when there
    /// is none, for the DOM pin error and response text.
    /// </summary>
    private static string BuildDomPinDebugSummary(
        BrowserDomPinResult? result,
        IReadOnlyList<BrowserDomPinResult> attempts)
    {
        var latest = result ?? attempts.LastOrDefault();
        if (latest == null)
        {
            return "DOM诊断：脚本没有返回结果。";
        }

        var parts = new List<string>
        {
            "失败阶段：" + FirstNonEmpty(latest.Stage, latest.Error, "unknown"),
            "页面：" + FirstNonEmpty(latest.Url, "unknown"),
            $"shop页面：{latest.ShopPage}",
            $"frame数量：{latest.FrameCount}",
            $"商品行数量：{latest.RowCount}",
            "已选ID尾号：" + FirstNonEmpty(latest.ProductIdTail, "无"),
            $"已选序号：{latest.ProductIndex + 1}",
            $"找到商品行：{latest.ProductRowFound}",
            $"找到更多按钮：{latest.MoreButtonFound}",
            $"找到Pin按钮：{latest.PinButtonFound}",
            $"尝试frame：{attempts.Count}"
        };

        return "DOM诊断：" + string.Join("；", parts);
    }

    /// <summary>
    /// Builds a self-invoking async script that sends an HTTP request from inside the page and
    /// always resolves to a JSON string with status, body, transport and any headers it skipped.
    /// </summary>
    private static string BuildBrowserXhrScript(string url, string method, string? body, Dictionary<string, string> headers)
    {
        // url, method, body and headers are serialised with camelCase names, matching the
        // input.url, input.method, input.body and input.headers fields the script reads.
        var payload = JsonSerializer.Serialize(new { url, method, body, headers }, JsonOptions.CamelCase);
        // In the $$ raw string, {{payload}} is the interpolation and single braces are literal
        // JavaScript. The script drops headers the browser forbids and adds content-type for
        // non-GET requests and a default accept header. It tries fetch with credentials and falls
        // back to XHR (15 s timeout) when fetch throws or returns status 0 with an empty body.
        return $$"""
            (async () => {
                const input = {{payload}};
                const forbidden = /^(accept-charset|accept-encoding|access-control-request-headers|access-control-request-method|connection|content-length|cookie|cookie2|date|dnt|expect|host|keep-alive|origin|referer|te|trailer|transfer-encoding|upgrade|via)$/i;
                const normalizeHeaders = () => {
                    const headers = {};
                    const skipped = [];
                    for (const [key, value] of Object.entries(input.headers || {})) {
                        if (!key || value == null || forbidden.test(key) || /^proxy-/i.test(key) || /^sec-/i.test(key)) {
                            skipped.push(key);
                            continue;
                        }

                        headers[key] = String(value);
                    }

                    if ((input.method || 'GET').toUpperCase() !== 'GET' && !Object.keys(headers).some(x => x.toLowerCase() === 'content-type')) {
                        headers['content-type'] = 'application/json;charset=UTF-8';
                    }

                    if (!Object.keys(headers).some(x => x.toLowerCase() === 'accept')) {
                        headers.accept = 'application/json, text/plain, */*';
                    }

                    return { headers, skipped };
                };
                const readBody = (xhr) => xhr.responseText || '';
                const xhrSend = ({ headers, skipped }) => new Promise(resolve => {
                    const xhr = new XMLHttpRequest();
                    xhr.open(input.method || 'GET', input.url, true);
                    xhr.withCredentials = true;
                    xhr.timeout = 15000;
                    for (const [key, value] of Object.entries(headers)) {
                        try { xhr.setRequestHeader(key, value); }
                        catch (e) { skipped.push(key + ':' + (e && e.message ? e.message : String(e))); }
                    }

                    xhr.onload = () => resolve({ status: xhr.status, statusText: xhr.statusText || '', response: readBody(xhr), transport: 'xhr', skippedHeaders: skipped, location: location.href });
                    xhr.onerror = () => resolve({ status: xhr.status || 0, statusText: xhr.statusText || 'xhr-error', response: readBody(xhr), error: 'XMLHttpRequest network error', transport: 'xhr', skippedHeaders: skipped, location: location.href });
                    xhr.ontimeout = () => resolve({ status: xhr.status || 0, statusText: 'timeout', response: readBody(xhr), error: 'XMLHttpRequest timeout', transport: 'xhr', skippedHeaders: skipped, location: location.href });
                    xhr.send((input.method || 'GET').toUpperCase() === 'GET' ? null : input.body);
                });
                const normalized = normalizeHeaders();
                try {
                    const response = await fetch(input.url, {
                        method: input.method || 'GET',
                        credentials: 'include',
                        headers: normalized.headers,
                        body: (input.method || 'GET').toUpperCase() === 'GET' ? undefined : input.body
                    });
                    const text = await response.text();
                    if (response.status > 0 || text) {
                        return JSON.stringify({ status: response.status, statusText: response.statusText, response: text, transport: 'fetch', skippedHeaders: normalized.skipped, location: location.href });
                    }

                    return JSON.stringify(await xhrSend(normalized));
                } catch (e) {
                    const fallback = await xhrSend(normalized);
                    if (fallback.status > 0 || fallback.response) {
                        fallback.fetchError = e && e.message ? e.message : String(e);
                        fallback.errorName = e && e.name ? e.name : '';
                        return JSON.stringify(fallback);
                    }

                    return JSON.stringify({ error: e && e.message ? e.message : String(e), errorName: e && e.name ? e.name : '', stack: e && e.stack ? e.stack : '', transport: 'fetch+xhr', skippedHeaders: normalized.skipped, location: location.href });
                }
            })();
            """;
    }

    /// <summary>
    /// Copies only headers with a non-blank name and value that pass IsBrowserForbiddenHeader. The
    /// dictionary ignores case, so a caller's "Accept" is replaced by the fixed accept value.
    /// </summary>
    private static Dictionary<string, string> NormalizeBrowserApiHeaders(IDictionary<string, string>? headers, bool hasBody)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in headers ?? new Dictionary<string, string>())
        {
            if (string.IsNullOrWhiteSpace(pair.Key) || string.IsNullOrWhiteSpace(pair.Value) || IsBrowserForbiddenHeader(pair.Key))
            {
                continue;
            }

            result[pair.Key] = pair.Value;
        }

        result["accept"] = "application/json, text/plain, */*";
        // content-type is forced to JSON whenever there is a body, replacing any content-type the
        // caller supplied.
        if (hasBody)
        {
            result["content-type"] = "application/json;charset=UTF-8";
        }

        return result;
    }

    /// <summary>
    /// Treats any sec- or proxy- prefixed header, plus cookie, host, origin, referer,
    /// content-length, accept-encoding and connection, as headers the page cannot set itself.
    /// </summary>
    private static bool IsBrowserForbiddenHeader(string headerName)
    {
        if (headerName.StartsWith("sec-", StringComparison.OrdinalIgnoreCase) ||
            headerName.StartsWith("proxy-", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return headerName.Equals("cookie", StringComparison.OrdinalIgnoreCase) ||
               headerName.Equals("host", StringComparison.OrdinalIgnoreCase) ||
               headerName.Equals("origin", StringComparison.OrdinalIgnoreCase) ||
               headerName.Equals("referer", StringComparison.OrdinalIgnoreCase) ||
               headerName.Equals("content-length", StringComparison.OrdinalIgnoreCase) ||
               headerName.Equals("accept-encoding", StringComparison.OrdinalIgnoreCase) ||
               headerName.Equals("connection", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Runs the send script and, if it reports "pending-confirmation", polls a confirmation script
    /// until the message shows up in the live room or the attempts run out. It only reports success
    /// when a script confirms it.
    /// </summary>
    private static async Task<BrowserAutoCommentResult?> ExecuteAutoCommentScriptWithConfirmationAsync(WebView2 browser, string message, CancellationToken cancellationToken)
    {
        if (browser.CoreWebView2 == null)
        {
            return AutoCommentFailure("webview-not-ready", "后台发送通道尚未初始化。", string.Empty);
        }

        var response = await browser.CoreWebView2.ExecuteScriptAsync(BuildAutoCommentScript(message)).ConfigureAwait(true);
        var result = ParseScriptJson<BrowserAutoCommentResult>(response);
        // A null or empty parsed result becomes a failure carrying up to 500 characters of the raw
        // response, so a silent script is never treated as a send.
        if (result == null || IsEmptyAutoCommentResult(result))
        {
            return AutoCommentFailure("script-result-empty", "发送脚本没有返回可解析结果，已阻止假成功。", "raw=" + TruncateForLog(response, 500));
        }

        // Fills in a default error code and detail on a failed result, so later checks and logs
        // have values to read.
        NormalizeAutoCommentResult(result, "comment_send_failed", "发送脚本执行失败。", string.Empty);
        // Both a confirmed success and any definite failure return at once; only
        // "pending-confirmation" goes on to polling.
        if (result.Success || !string.Equals(result.Error, "pending-confirmation", StringComparison.OrdinalIgnoreCase))
        {
            return result;
        }

        var last = result;
        // 14 attempts with a 350 ms wait before each give roughly 4.9 s of waiting, plus the time
        // the scripts take.
        const int maxAttempts = 14;
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await Task.Delay(TimeSpan.FromMilliseconds(350), cancellationToken).ConfigureAwait(true);

            var confirmResponse = await browser.CoreWebView2.ExecuteScriptAsync(BuildAutoCommentConfirmScript(message)).ConfigureAwait(true);
            var confirmResult = ParseScriptJson<BrowserAutoCommentResult>(confirmResponse);
            // An unparsable confirmation is recorded as the latest failure, but polling continues,
            // since a later check may still see the message.
            if (confirmResult == null || IsEmptyAutoCommentResult(confirmResult))
            {
                last = AutoCommentFailure("confirm-result-empty", "发送确认脚本没有返回可解析结果。", "raw=" + TruncateForLog(confirmResponse, 500));
                continue;
            }

            NormalizeAutoCommentResult(confirmResult, "send-not-confirmed", "已触发发送，但页面未确认直播间出现该消息。", string.Empty);
            last = confirmResult;
            if (confirmResult.Success)
            {
                return confirmResult;
            }
        }

        // Still pending after every attempt is turned into an explicit "send-not-confirmed"
        // failure, keeping the last debug text.
        if (string.Equals(last.Error, "pending-confirmation", StringComparison.OrdinalIgnoreCase))
        {
            return AutoCommentFailure("send-not-confirmed", "已触发发送，但页面在超时前没有确认直播间出现该消息，已按失败处理。", last.Debug);
        }

        // For any other final failure, empty fields are filled with the not-confirmed defaults
        // before it is returned.
        NormalizeAutoCommentResult(last, "send-not-confirmed", "已触发发送，但页面未确认直播间出现该消息。", string.Empty);
        return last;
    }

    /// <summary>
    /// Builds a failed script result with the given error code, user-facing detail and optional
    /// debug text.
    /// </summary>
    private static BrowserAutoCommentResult AutoCommentFailure(string error, string detail, string? debug)
    {
        return new BrowserAutoCommentResult
        {
            Success = false,
            Error = error,
            Detail = detail,
            Debug = debug
        };
    }
}
