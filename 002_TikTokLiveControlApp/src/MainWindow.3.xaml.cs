/*
 * Creates and replaces the visible WebView2 control for an account, tracks whether its page is
 * ready from browser events, and runs monitor-board pin requests on the UI thread. Environment
 * options come from BuildWebViewEnvironmentOptions, which either uses the base argument string or
 * adds proxy flags that point at a local SOCKS relay built from the account's proxy profile. That
 * relay is held in _activeWebViewProxyRelay and is disposed only when no auto-comment session
 * still refers to it. RecreateBrowserForAccountAsync unhooks the old control, inserts a fresh
 * collapsed one and clears the readiness flags; the initialization handler then attaches capture
 * services and navigation handlers once per control. Pinning tries a browser XHR first, then a DOM
 * fallback, and merges both errors when both fail.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using TikTokLiveControl.App.ViewModels;
using TikTokLiveControl.Core.LegacyModels;
using TikTokLiveControl.Core.Models;

namespace TikTokLiveControl.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The method never disposes the relay it creates; it hands it out through proxyRelay,
        /// which stays null on the no-proxy path.
        /// </summary>
        private CoreWebView2EnvironmentOptions BuildWebViewEnvironmentOptions(
            AccountModel? account,
            string requestedAccountId,
            out WebViewSocks5Relay? proxyRelay)
        {
            proxyRelay = null;
            var proxyProfile = account?.ProxyProfile;
            // A missing account gives a null profile, which is passed to IsUsable like any other
            // profile; when IsUsable rejects it, no relay is built and the base arguments are
            // used.
            if (!WebViewSocks5Relay.IsUsable(proxyProfile))
            {
                var legacyArguments = BuildLegacyWebViewArguments(null);
                App.Services.Logger.Info(
                    $"WebViewProxy Enabled=False AccountId={requestedAccountId} AdditionalArgsLegacy=True");
                return BuildLegacyWebViewOptions(legacyArguments);
            }

            // The log callback sends messages that arrive without an exception to Info and all
            // others to Error.
            proxyRelay = new WebViewSocks5Relay(
                proxyProfile!,
                (message, ex) =>
                {
                    if (ex is null)
                    {
                        App.Services.Logger.Info(message);
                    }
                    else
                    {
                        App.Services.Logger.Error(message, ex);
                    }
                });

            // The browser is given the relay's local URI rather than the remote host. As a result,
            // the remote host and its credentials never appear in the browser arguments.
            string arguments = BuildLegacyWebViewArguments(proxyRelay.LocalProxyUri);

            // Worked example: a username of "alice123" is logged as "al****23", and "bob" as
            // "****". A password that is present is always logged as "****" whatever its length.
            string usernameForLog = string.IsNullOrWhiteSpace(proxyProfile!.Username)
                ? string.Empty
                : MaskProxySecret(proxyProfile.Username);
            string passwordForLog = string.IsNullOrWhiteSpace(proxyProfile.Password) ? string.Empty : "****";
            string normalizedType = ProxyProfileModel.NormalizeProxyType(proxyProfile.ProxyType);
            App.Services.Logger.Info(
                $"WebViewProxy Enabled=True AccountId={requestedAccountId} Type={normalizedType} Host={proxyProfile.Host} Port={proxyProfile.Port} " +
                $"Username={usernameForLog} PasswordMasked={passwordForLog} LocalSocksUri={proxyRelay.LocalProxyUri} " +
                $"AdditionalArgsLegacy=True ProxyBypassLoopback=True");
            return BuildLegacyWebViewOptions(arguments);
        }

        /// <summary>
        /// Every option besides the arguments is fixed. The constructor receives only null and
        /// false, single sign-on with the OS account is turned off, and the page language is set in
        /// code.
        /// </summary>
        private static CoreWebView2EnvironmentOptions BuildLegacyWebViewOptions(string arguments)
        {
            return new CoreWebView2EnvironmentOptions(null, null, null, false)
            {
                AdditionalBrowserArguments = arguments,
                AllowSingleSignOnUsingOSPrimaryAccount = false,
                Language = "zh-CN"
            };
        }

        /// <summary>
        /// A null or blank URI returns the shared base constant unchanged. The proxy branch writes
        /// its full flag list inline rather than building on LegacyWebViewBaseArguments, so an edit
        /// to one list does not carry over to the other.
        /// </summary>
        private static string BuildLegacyWebViewArguments(string? proxyUri)
        {
            if (string.IsNullOrWhiteSpace(proxyUri))
            {
                return LegacyWebViewBaseArguments;
            }

            return
                "--disable-gpu --disable-software-rasterizer --renderer-process-limit=2 " +
                "--js-flags=--max-old-space-size=128 " +
                "--disable-background-networking --disable-extensions --disable-sync " +
                "--disable-translate " +
                "--disable-features=TranslateUI,BackForwardCache,MediaRouter " +
                "--disable-background-timer-throttling --disable-backgrounding-occluded-windows " +
                "--disable-renderer-backgrounding --disable-component-update " +
                "--disable-domain-reliability --disable-client-side-phishing-detection " +
                "--disable-dev-shm-usage --disable-hang-monitor --disable-popup-blocking " +
                "--disable-prompt-on-repost --metrics-recording-only --disable-default-apps " +
                $"--mute-audio --no-first-run --no-pings --proxy-server={proxyUri} " +
                "--proxy-bypass-list=\"<-loopback>\"";
        }

        /// <summary>
        /// The fields are cleared before any check. This means the window forgets the relay and its
        /// fingerprint even when the relay itself must keep running.
        /// </summary>
        private void DisposeActiveWebViewProxyRelay()
        {
            var relay = _activeWebViewProxyRelay;
            _activeWebViewProxyRelay = null;
            _activeWebViewProxyFingerprint = string.Empty;
            if (relay is null)
            {
                return;
            }

            // Matching is by reference, so the relay is left running while any auto-comment
            // browser session holds this exact instance.
            if (_autoCommentBrowserSessions.Values.Any(session => ReferenceEquals(session.ProxyRelay, relay)))
            {
                App.Services.Logger.Info(
                    "WebView proxy relay kept alive because an account-isolated auto-comment browser still uses it.");
                return;
            }

            // A failure during dispose is logged and not rethrown. Callers such as
            // RecreateBrowserForAccountAsync therefore carry on replacing the control.
            try
            {
                relay.Dispose();
            }
            catch (Exception ex)
            {
                App.Services.Logger.Error("WebView proxy relay dispose failed.", ex);
            }
        }

        /// <summary>
        /// Recreating the control with an empty account id leaves the window with no account bound.
        /// </summary>
        private async Task ResetBrowserAfterInitializationFailureAsync(string accountId, string reason)
        {
            try
            {
                await RecreateBrowserForAccountAsync(string.Empty).ConfigureAwait(true);
                _currentWebViewAccountId = string.Empty;
                App.Services.Logger.Info($"WebView2 control reset after initialization failure. accountId={accountId}, reason={reason}");
            }
            catch (Exception ex)
            {
                // This fallback runs when the control swap itself threw. It clears the same state
                // by hand so that the next initialization starts from nothing.
                DisposeActiveWebViewProxyRelay();
                _browserInitialized = false;
                _activeUserDataPath = null;
                _currentWebViewAccountId = string.Empty;
                _activeWebViewProxyFingerprint = string.Empty;
                App.Services.Logger.Error($"WebView2 reset after initialization failure failed. accountId={accountId}, reason={reason}", ex);
            }
        }

        /// <summary>
        /// The reset runs while _browserInitLock is held, so it cannot overlap another piece of
        /// code that takes the same lock to initialize the browser. The finally block releases the
        /// lock even when the reset throws.
        /// </summary>
        private async Task ResetBrowserAfterProxySettingsChangedAsync(string accountId)
        {
            await _browserInitLock.WaitAsync();
            try
            {
                await ResetBrowserAfterInitializationFailureAsync(accountId, "ProxySettingsChanged").ConfigureAwait(true);
            }
            finally
            {
                _browserInitLock.Release();
            }
        }

        /// <summary>
        /// Values of four characters or fewer are fully hidden, so that masking never shows more
        /// than half of a short value.
        /// </summary>
        private static string MaskProxySecret(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            return value.Length <= 4
                ? "****"
                : value[..2] + "****" + value[^2..];
        }

        /// <summary>
        /// The checks run in order and the first match wins. For example, "authentication failed:
        /// timed out" is reported as a timeout, not as an authentication error. Text that matches
        /// nothing is returned trimmed but otherwise unchanged, and a null or blank message gets a
        /// fixed fallback text.
        /// </summary>
        private static string TranslateProxyRouteError(string? message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return "Proxy did not return a clear error.";
            }

            string normalized = message.Trim();
            if (normalized.Contains("Unexpected end of SOCKS stream", StringComparison.OrdinalIgnoreCase) ||
                normalized.Contains("closed the connection unexpectedly", StringComparison.OrdinalIgnoreCase))
            {
                return "Proxy closed during SOCKS handshake or CONNECT. Check proxy credentials, route availability, or target access.";
            }

            if (normalized.Contains("operation was canceled", StringComparison.OrdinalIgnoreCase) ||
                normalized.Contains("timed out", StringComparison.OrdinalIgnoreCase) ||
                normalized.Contains("timeout", StringComparison.OrdinalIgnoreCase))
            {
                return "Connection timed out. Proxy may be unreachable, too slow, or unable to access the target site.";
            }

            if (normalized.Contains("authentication failed", StringComparison.OrdinalIgnoreCase) ||
                normalized.Contains("username/password", StringComparison.OrdinalIgnoreCase) ||
                normalized.Contains("rejected authentication methods", StringComparison.OrdinalIgnoreCase))
            {
                return "Proxy username or password authentication failed.";
            }

            if (normalized.Contains("connection refused", StringComparison.OrdinalIgnoreCase))
            {
                return "Proxy server refused the connection. Check port and service status.";
            }

            if (normalized.Contains("host unreachable", StringComparison.OrdinalIgnoreCase) ||
                normalized.Contains("network unreachable", StringComparison.OrdinalIgnoreCase))
            {
                return "Proxy exit cannot reach the target site.";
            }

            return normalized;
        }

        private void HookCoreEvents()
        {
            // The flag stops the handler from being subscribed twice.
            // RecreateBrowserForAccountAsync clears it, so each new control gets its own
            // subscription.
            if (_coreEventsHooked)
            {
                return;
            }

            Browser.CoreWebView2InitializationCompleted += Browser_CoreWebView2InitializationCompleted;
            _coreEventsHooked = true;
        }

        /// <summary>
        /// All of the work runs through UiDispatcher. Capture services are detached and handlers
        /// are removed before the old control is disposed, which keeps them from touching a dead
        /// CoreWebView2.
        /// </summary>
        private async Task RecreateBrowserForAccountAsync(string accountId)
        {
            await UiDispatcher.InvokeAsync(() =>
            {
                try
                {
                    _streamCaptureService.Detach();
                    _monitorCdpBridge.Detach();
                    if (_coreEventsHooked)
                    {
                        Browser.CoreWebView2InitializationCompleted -= Browser_CoreWebView2InitializationCompleted;
                    }
                    if (_navigationEventsHooked)
                    {
                        Browser.NavigationStarting -= Browser_NavigationStarting;
                        Browser.NavigationCompleted -= Browser_NavigationCompleted;
                        // The CoreWebView2 handlers can only be removed while the core still
                        // exists. A control whose core never initialized has only the
                        // control-level handlers to remove.
                        if (Browser.CoreWebView2 is not null)
                        {
                            Browser.CoreWebView2.DOMContentLoaded -= Browser_CoreWebView2_DOMContentLoaded;
                            Browser.CoreWebView2.ProcessFailed -= Browser_ProcessFailed;
                            Browser.CoreWebView2.SourceChanged -= Browser_SourceChanged;
                        }
                    }

                    BrowserHost.Children.Remove(Browser);
                    // This log is written before Dispose, so Browser.Source still reads from the
                    // live control, and the account id shown is the old one because it is
                    // reassigned only in the finally block.
                    App.Services.Logger.Info($"[dashboard-navigation] action=webview_disposed, accountId={_currentWebViewAccountId}, taskId=, reason=recreate_visible_browser, currentMode={CurrentWorkModeName()}, targetUrl={Browser.Source}");
                    Browser.Dispose();
                    DisposeActiveWebViewProxyRelay();
                    // Each new control gets a higher generation number. The event logs print this
                    // number, so entries from different control instances can be told apart.
                    _browserGeneration++;
                    Browser = new WebView2()
                    {
                        Visibility = Visibility.Collapsed
                    };
                    BrowserHost.Children.Insert(0, Browser);
                    App.Services.Logger.Info($"WebView2 control recreated. accountId={accountId}, generation={_browserGeneration}");
                }
                finally
                {
                    // These resets sit in finally, so the readiness flags and hook flags are
                    // cleared and the new account id is recorded even if a step above throws.
                    _browserInitialized = false;
                    _navigationEventsHooked = false;
                    _coreEventsHooked = false;
                    _pageLoaded = false;
                    _domReady = false;
                    _lastDomReadyAt = null;
                    _activeUserDataPath = null;
                    _currentWebViewAccountId = accountId;
                }
            });
        }

        private void Browser_CoreWebView2InitializationCompleted(object? sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            // Events from a control that has already been replaced fail this check and are
            // ignored.
            if (sender != Browser)
            {
                return;
            }

            if (!e.IsSuccess)
            {
                // On failure no handlers are attached, and the browser stays marked as failed
                // until the control is recreated.
                var result = ClassifyBrowserException(e.InitializationException, _activeUserDataPath ?? string.Empty);
                LogBrowserInitializationFailure(
                    _currentWebViewAccountId ?? string.Empty,
                    "CoreWebView2InitializationCompleted",
                    e.InitializationException,
                    result,
                    false);
                SetBrowserStatus(BrowserOpenFailedStatus, (Brush)FindResource("DangerBrush"));
                return;
            }

            // If this event fires again for the same control, this guard keeps the services and
            // handlers from being attached twice.
            if (_navigationEventsHooked)
            {
                return;
            }

            // Capture and the CDP bridge are attached first, and the active task is then refreshed
            // so the bridge knows which task this browser serves.
            _streamCaptureService.Attach(Browser.CoreWebView2);
            _monitorCdpBridge.Attach(Browser.CoreWebView2);
            RefreshMonitorCdpActiveTask();
            Browser.CoreWebView2.DOMContentLoaded += Browser_CoreWebView2_DOMContentLoaded;
            Browser.CoreWebView2.ProcessFailed += Browser_ProcessFailed;
            Browser.CoreWebView2.SourceChanged += Browser_SourceChanged;
            Browser.NavigationStarting += Browser_NavigationStarting;
            Browser.NavigationCompleted += Browser_NavigationCompleted;
            _navigationEventsHooked = true;
            SetBrowserStatus("浏览器已就绪", (Brush)FindResource("SuccessBrush"));
        }

        private void Browser_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
        {
            if (sender != Browser)
            {
                return;
            }

            // Starting a new navigation clears the readiness state. Without this, the readiness
            // checks would treat the next page as ready on the strength of the old page's flags.
            _pageLoaded = false;
            _domReady = false;
            _lastDomReadyAt = null;
            SetBrowserStatus("正在加载页面", (Brush)FindResource("WarningBrush"));
            App.Services.Logger.Info($"WebView2 NavigationStarting. accountId={_currentWebViewAccountId}, generation={_browserGeneration}, uri={e.Uri}");
        }

        private void Browser_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs args)
        {
            if (sender != Browser)
            {
                return;
            }

            // _pageLoaded simply follows the navigation result, so a failed navigation leaves it
            // false.
            _pageLoaded = args.IsSuccess;
            SetBrowserStatus(args.IsSuccess ? "页面已加载" : "页面加载失败", (Brush)FindResource(args.IsSuccess ? "SuccessBrush" : "DangerBrush"));

            var currentUrl = Browser.Source?.ToString() ?? string.Empty;
            // The address bar is updated only when the control reports a non-empty source, which
            // keeps the last known address otherwise.
            if (!string.IsNullOrWhiteSpace(currentUrl))
            {
                _viewModel.Address = currentUrl;
            }

            App.Services.Logger.Info($"WebView2 NavigationCompleted. accountId={_currentWebViewAccountId}, generation={_browserGeneration}, success={args.IsSuccess}, status={args.WebErrorStatus}, uri={currentUrl}");
            var current = GetCurrentWebViewAccount();
            if (current is not null)
            {
                // The login sync is started but not awaited, so this handler returns before the
                // sync finishes.
                _ = SyncLoginStateAsync(current, browserOpened: true);
            }
        }

        /// <summary>
        /// The sender is compared with CoreWebView2 rather than the control, because this event is
        /// raised by the core object.
        /// </summary>
        private async void Browser_CoreWebView2_DOMContentLoaded(object? sender, CoreWebView2DOMContentLoadedEventArgs e)
        {
            if (sender != Browser.CoreWebView2)
            {
                return;
            }

            _domReady = true;
            // This timestamp is one of the three signals that
            // EnsureVisibleBrowserDashboardReadyForAction accepts as proof that the page is ready.
            _lastDomReadyAt = DateTimeOffset.Now;
            SetBrowserStatus("页面已就绪", (Brush)FindResource("SuccessBrush"));
            App.Services.Logger.Info($"WebView2 DOMContentLoaded. accountId={_currentWebViewAccountId}, generation={_browserGeneration}, uri={Browser.Source}");
            var current = GetCurrentWebViewAccount();
            if (current is not null)
            {
                // Unlike NavigationCompleted, this handler awaits the login sync, so any later
                // code in the handler would wait for it.
                await SyncLoginStateAsync(current, browserOpened: true);
            }
        }

        private void Browser_SourceChanged(object? sender, CoreWebView2SourceChangedEventArgs e)
        {
            if (sender != Browser.CoreWebView2)
            {
                return;
            }

            string currentUrl = Browser.Source?.ToString() ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(currentUrl))
            {
                _viewModel.Address = currentUrl;
            }

            App.Services.Logger.Info($"WebView2 SourceChanged. accountId={_currentWebViewAccountId}, generation={_browserGeneration}, uri={currentUrl}");
        }

        /// <summary>
        /// RecreateBrowserForAccountAsync stores an empty string rather than null, so after a reset
        /// the ?? fallback to the selected account does not apply and the bridge is given no task.
        /// </summary>
        private void RefreshMonitorCdpActiveTask()
        {
            string accountId = _currentWebViewAccountId ?? _viewModel.SelectedAccount?.Id ?? string.Empty;
            if (string.IsNullOrWhiteSpace(accountId))
            {
                _monitorCdpBridge.SetActiveTask(null);
                return;
            }

            // Sorting descending puts tasks that are starting, running or stopping before all
            // others. Within each group, the newest of StartedAt, then UpdatedAt, then CreatedAt
            // wins. For example, a running task started earlier beats a stopped task started
            // later.
            var task = _viewModel.Tasks
                .Where(item => string.Equals(item.AccountId, accountId, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(item => item.Status is LiveTaskStatus.Starting or LiveTaskStatus.Running or LiveTaskStatus.Stopping)
                .ThenByDescending(item => item.StartedAt ?? item.UpdatedAt ?? item.CreatedAt)
                .FirstOrDefault();
            _monitorCdpBridge.SetActiveTask(task);
        }

        /// <summary>
        /// A process failure is only logged here. It does not recreate the browser or change the
        /// readiness flags.
        /// </summary>
        private void Browser_ProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
        {
            if (sender != Browser.CoreWebView2)
            {
                return;
            }

            App.Services.Logger.Error(
                $"WebView2 process failed. accountId={_currentWebViewAccountId}, generation={_browserGeneration}, kind={e.ProcessFailedKind}, reason={e.Reason}, exitCode={e.ExitCode}",
                null);
        }

        /// <summary>
        /// The whole pin flow is sent to the UI thread, where the WebView2 objects of the pin
        /// session are used.
        /// </summary>
        private Task<LegacyMonitorControlActionResult> ExecuteMonitorBrowserPinAsync(
            LegacyMonitorBrowserPinRequest request,
            CancellationToken cancellationToken)
        {
            return UiDispatcher.InvokeAsync(() => ExecuteMonitorBrowserPinOnUiThreadAsync(request, cancellationToken));
        }

        private async Task<LegacyMonitorControlActionResult> ExecuteMonitorBrowserPinOnUiThreadAsync(
            LegacyMonitorBrowserPinRequest request,
            CancellationToken cancellationToken)
        {
            // Cancellation is checked once at the start, and after that only the token passed to
            // each awaited step can stop the flow.
            cancellationToken.ThrowIfCancellationRequested();
            // A blank account id falls back to the selected account, as handled in
            // FindAccountById.
            AccountModel? account = FindAccountById(request.AccountId);
            if (account is null)
            {
                LogDashboardNavigationDecision("pin_channel_not_ready", request.AccountId, TaskIdForRequest(request), "pin_account_not_found", LiveProductDashboardUrl);
                return BrowserPinFail(request, "未找到任务绑定账号，无法初始化后台置顶通道。", "pin_channel_not_ready");
            }

            // Pinning uses its own browser session per account rather than the visible control.
            // The failure reason says whether the WebView2 runtime is missing or the channel could
            // not start.
            var init = await EnsurePinBrowserSessionAsync(account, cancellationToken).ConfigureAwait(true);
            if (!init.Result.Success || init.Session?.Browser.CoreWebView2 is null)
            {
                LogDashboardNavigationDecision("pin_channel_not_ready", request.AccountId, TaskIdForRequest(request), init.Result.RuntimeMissing ? "webview-runtime-missing" : "pin_channel_init_failed", LiveProductDashboardUrl);
                App.Services.Logger.Info($"[dashboard-navigation] action=pin_channel_init_failed, accountId={request.AccountId}, taskId={TaskIdForRequest(request)}, " +
                    $"reason={(init.Result.RuntimeMissing ? "webview-runtime-missing" : "pin_channel_init_failed")}, currentMode={CurrentWorkModeName()}, targetUrl={LiveProductDashboardUrl}");
                return BrowserPinFail(
                    request,
                    "后台置顶通道初始化失败。请检查账号网络、登录状态或店铺授权后重试。",
                    init.Result.RuntimeMissing ? "webview-runtime-missing" : "pin_channel_not_ready");
            }

            // The session must reach the dashboard before any pin request is sent. If it does not,
            // the request fails with the message asking the user to open the dashboard.
            if (!await NavigatePinBrowserAsync(init.Session, TaskIdForRequest(request), cancellationToken).ConfigureAwait(true))
            {
                LogDashboardNavigationDecision("pin_channel_not_ready", request.AccountId, TaskIdForRequest(request), "dashboard_session_not_ready", LiveProductDashboardUrl);
                return BrowserPinFail(request, DashboardChannelRequiredMessage, "pin_channel_not_ready");
            }

            LegacyMonitorRequestContext context = request.Context;
            // The shop CSRF token is read from the session browser and then handed to the XHR pin
            // call.
            string csrfToken = await ReadShopCsrfTokenAsync(init.Session.Browser).ConfigureAwait(true);
            App.Services.Logger.Info($"[dashboard-navigation] action=pin_channel_pin_start, accountId={request.AccountId}, taskId={TaskIdForRequest(request)}, reason=pin_requested_from_localhost_board, currentMode={CurrentWorkModeName()}, targetUrl={init.Session.LastUrl}");
            LegacyMonitorControlActionResult apiResult = await PinMonitorProductViaBrowserAsync(
                init.Session.Browser,
                request,
                context,
                csrfToken,
                cancellationToken).ConfigureAwait(true);
            if (apiResult.Success)
            {
                App.Services.Logger.Info($"[dashboard-navigation] action=pin_channel_pin_success, accountId={request.AccountId}, taskId={TaskIdForRequest(request)}, reason=browser_xhr, currentMode={CurrentWorkModeName()}, targetUrl={init.Session.LastUrl}");
                return apiResult;
            }

            // The DOM fallback runs only after the API attempt has failed, and its result is what
            // gets returned when both attempts fail.
            LegacyMonitorControlActionResult domResult = await TryExecuteBrowserDomPinAsync(
                init.Session.Browser,
                request,
                cancellationToken).ConfigureAwait(true);
            if (domResult.Success)
            {
                App.Services.Logger.Info($"[dashboard-navigation] action=pin_channel_pin_success, accountId={request.AccountId}, taskId={TaskIdForRequest(request)}, reason=browser_dom, currentMode={CurrentWorkModeName()}, targetUrl={init.Session.LastUrl}");
                return domResult;
            }

            // Worked example: ErrorMessage "403" and ResponseMessage "forbidden" give "403;
            // forbidden". When either one is blank, the other is used alone.
            string apiError = string.IsNullOrWhiteSpace(apiResult.ErrorMessage)
                ? apiResult.ResponseMessage
                : string.IsNullOrWhiteSpace(apiResult.ResponseMessage)
                    ? apiResult.ErrorMessage
                    : $"{apiResult.ErrorMessage}; {apiResult.ResponseMessage}";
            // Continuing the example, a DOM error of "button not found" becomes "button not found;
            // API=403; forbidden". A blank DOM error is replaced by the API text alone.
            domResult.ErrorMessage = string.IsNullOrWhiteSpace(domResult.ErrorMessage)
                ? apiError
                : $"{domResult.ErrorMessage}; API={apiError}";
            // The two details are joined with a space, so when both are empty the result is a
            // single space rather than an empty string.
            domResult.MissingLegacyDetail = $"{apiResult.MissingLegacyDetail} {domResult.MissingLegacyDetail}";
            App.Services.Logger.Info($"[dashboard-navigation] action=pin_channel_pin_failed, accountId={request.AccountId}, taskId={TaskIdForRequest(request)}, reason={domResult.ErrorMessage}, currentMode={CurrentWorkModeName()}, targetUrl={init.Session.LastUrl}");
            return domResult;
        }

        /// <summary>
        /// A blank id returns the selected account, which may itself be null. Any other id is
        /// matched without regard to case, and null is returned when nothing matches.
        /// </summary>
        private AccountModel? FindAccountById(string? accountId)
        {
            if (string.IsNullOrWhiteSpace(accountId))
            {
                return _viewModel.SelectedAccount;
            }

            return _viewModel.Accounts.FirstOrDefault(item =>
                string.Equals(item.Id, accountId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// This method does not navigate. It only reports whether the visible browser is already on
        /// a shop dashboard page, and it logs when an action needs the dashboard to be opened
        /// first.
        /// </summary>
        private BrowserInitResult EnsureVisibleBrowserDashboardReadyForAction(string taskId, string actionReason)
        {
            if (Browser.CoreWebView2 is null)
            {
                return BrowserInitResult.Fail(DashboardChannelRequiredMessage, runtimeMissing: false);
            }

            string currentUrl = Browser.Source?.ToString() ?? string.Empty;
            // Any one of the three signals is enough. Because NavigationStarting clears the
            // timestamp, the check can pass after a completed load on _pageLoaded alone.
            if (IsShopDashboardPage(currentUrl) && (_domReady || _pageLoaded || _lastDomReadyAt.HasValue))
            {
                return BrowserInitResult.Ok();
            }

            LogDashboardNavigationDecision(
                "dashboard_open_required_for_action",
                _currentWebViewAccountId,
                taskId,
                actionReason,
                LiveProductDashboardUrl);
            return BrowserInitResult.Fail(DashboardChannelRequiredMessage, runtimeMissing: false);
        }

        /// <summary>
        /// Browser comments are sent to the UI thread in the same way as pin requests.
        /// </summary>
        private Task<LegacyMonitorControlActionResult> ExecuteMonitorBrowserCommentAsync(
            LegacyMonitorBrowserCommentRequest request,
            CancellationToken cancellationToken)
        {
            return UiDispatcher.InvokeAsync(() => ExecuteMonitorBrowserCommentOnUiThreadAsync(request, cancellationToken));
        }
    }
}
