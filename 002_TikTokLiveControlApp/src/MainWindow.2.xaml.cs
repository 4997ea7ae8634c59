/*
 * Opens TikTok accounts in WebView2 browsers: one visible browser bound to a single account at a
 * time, plus hidden per-account background browsers for the comment and pin channels. The visible
 * path runs from the account handlers into EnsureBrowserInitializedAsync, which reuses the current
 * core only when account id, user-data folder and proxy fingerprint all match, and otherwise
 * rebuilds it under _browserInitLock with one retry for recoverable errors. Background sessions
 * are built by EnsureBackgroundBrowserSessionAsync under a per-channel semaphore, must pass a
 * proxy route check, are cached per account id and live in an off-screen transparent window. Both
 * paths share WebView2 environments cached by profile path, proxy fingerprint and browser
 * arguments.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using TikTokLiveControl.Core.Models;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace TikTokLiveControl.App
{
    public partial class MainWindow
    {
        /// <summary>
        /// Creates an account from the dialog's remark, selects it and starts its login flow;
        /// cancelling the dialog creates nothing. The suggested remark is numbered from the current
        /// count, so with 3 accounts the dialog offers number 4.
        /// </summary>
        private async void AddAccount_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new AddAccountDialog(
                $"账号 {_viewModel.Accounts.Count + 1}",
                "新增账号",
                "先填写运营备注，创建后会打开 TikTok 登录页。登录成功后账号中心会显示“备注（TikTok用户名）”。",
                "创建账号",
                "创建后立即进入账号登录流程。")
            {
                Owner = this
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }
            var account = await App.Services.Accounts.AddAsync(dialog.AccountRemark);
            await _viewModel.ReloadDataAsync();
            // The reload replaces the view model's list, so the instance shown in the UI is looked
            // up by Id; the object returned by AddAsync is only a fallback when the reload does
            // not contain it.
            var createdAccount = _viewModel.Accounts.FirstOrDefault(a => a.Id == account.Id) ?? account;
            _viewModel.SelectedAccount = createdAccount;
            RefreshMonitorCdpActiveTask();
            // The address bar is set to the same login URL that OpenNewAccountForLoginAsync
            // navigates to.
            _viewModel.Address = "https://www.tiktok.com/login";
            await OpenNewAccountForLoginAsync(createdAccount);
        }

        /// <summary>
        /// Event handlers must be async void, so this forwards to a Task-returning method that
        /// other code can await.
        /// </summary>
        private async void ViewModel_OpenAccountRequested(AccountModel account)
        {
            await ViewModel_OpenAccountAsync(account);
        }

        /// <summary>
        /// Opens an existing account in the visible browser and writes back its opened state; a
        /// null account is ignored. If the browser cannot be prepared, the card is marked failed,
        /// an error is shown and nothing is persisted.
        /// </summary>
        private async Task ViewModel_OpenAccountAsync(AccountModel? account)
        {
            if (account is null)
            {
                return;
            }
            var url = BuildAccountOpenUrl(account);
            var initResult = await EnsureAccountBrowserAsync(account, url);
            if (!initResult.Success)
            {
                MarkBrowserOpenFailed(account);
                ShowBrowserError(initResult, "打开账号失败");
                return;
            }
            // The opened mark is persisted before the isolation check, so the service records it
            // even when the checks below skip the in-memory updates.
            await App.Services.Accounts.MarkOpenedAsync(account.Id);
            // Another open request can finish during the awaits above and rebind the visible
            // WebView to a different account; in that case this account's status, RTMP data and
            // login sync are left untouched.
            if (!IsCurrentWebViewAccount(account))
            {
                App.Services.Logger.Info($"Account isolation guard blocked opened-state writeback after WebView init mismatch. AccountId={account.Id}, CurrentWebViewAccountId={_currentWebViewAccountId}");
                return;
            }
            account.Status = "已打开";
            account.LastOpenedAt = DateTimeOffset.Now;
            await _viewModel.LoadSelectedAccountRtmpAsync(account);
            // Only accounts that already carry a stored login identity are synced; brand-new
            // accounts skip this step.
            if (HasStoredLoginIdentity(account))
            {
                await SyncLoginStateAsync(account);
            }
        }

        /// <summary>
        /// Clears the identity fields so the card shows the account as logged out, records it as
        /// the pending new-account login, then opens the login page. Account cards are refreshed
        /// whether or not the browser started.
        /// </summary>
        private async Task OpenNewAccountForLoginAsync(AccountModel account)
        {
            account.Username = string.Empty;
            account.Status = "Not logged in";
            account.LastLoginTime = null;
            _viewModel.SelectedAccount = account;
            RefreshMonitorCdpActiveTask();
            _pendingNewAccountLoginId = account.Id;
            var initResult = await EnsureBrowserInitializedAsync(account, "https://www.tiktok.com/login");
            if (!initResult.Success)
            {
                MarkBrowserOpenFailed(account);
                ShowBrowserError(initResult, "Open new account login failed");
            }
            RefreshAccountCards();
        }

        /// <summary>
        /// FindResource throws if DangerBrush is not defined in the window's resources.
        /// </summary>
        private void MarkBrowserOpenFailed(AccountModel account)
        {
            account.Status = BrowserOpenFailedStatus;
            SetBrowserStatus(BrowserOpenFailedStatus, (Brush)FindResource("DangerBrush"));
            RefreshAccountCards();
        }

        /// <summary>
        /// The task may be null; it is passed to the log window unchanged and the window is modal.
        /// </summary>
        private void ViewModel_OpenTaskLogRequested(LiveTaskModel? task)
        {
            var dialog = new TaskLogWindow(task)
            {
                Owner = this
            };
            dialog.ShowDialog();
        }

        /// <summary>
        /// Keeps the defaults, so dashboard navigation stays refused and the navigation reason is
        /// "auto".
        /// </summary>
        private Task<BrowserInitResult> EnsureAccountBrowserAsync(AccountModel account, string? initialUrl = null)
        {
            return EnsureBrowserInitializedAsync(account, initialUrl);
        }

        /// <summary>
        /// Binds the visible WebView to the given account, reusing the current core when nothing
        /// relevant changed and otherwise recreating it. Missing control or runtime yields a
        /// failure result instead of an exception; the true flag on the runtime failure is passed
        /// only for that case and the one below.
        /// </summary>
        private async Task<BrowserInitResult> EnsureBrowserInitializedAsync(
            AccountModel account,
            string? initialUrl = null,
            bool allowDashboardNavigation = false,
            string navigationReason = "auto")
        {
            if (!IsLoaded || Browser is null)
            {
                return BrowserInitResult.Fail("WebView2 control is not loaded yet. Please try again later.");
            }
            if (!App.Services.WebView2Runtime.CheckOnce())
            {
                return BrowserInitResult.Fail("WebView2 Runtime was not detected. Please install it and restart the client.", true);
            }
            var requestedPath = ResolveUserDataPath(account);
            Directory.CreateDirectory(requestedPath);
            // The null-conditional keeps a null account mapping to an empty id, which also matches
            // the empty id stored by any earlier null-account initialization.
            var requestedAccountId = account?.Id ?? string.Empty;
            var requestedProxyFingerprint = WebViewSocks5Relay.BuildFingerprint(account?.ProxyProfile);
            // Serializes every visible-browser initialization so two opens cannot interleave
            // recreation and the shared _browserInitialized, _currentWebViewAccountId, path and
            // proxy fields.
            await _browserInitLock.WaitAsync();
            try
            {
                // At most two attempts; the second runs only when the first threw an exception
                // judged recoverable, and every other path returns inside the loop.
                for (var attempt = 1; attempt <= 2; attempt++)
                {
                    WebViewSocks5Relay? pendingProxyRelay = null;
                    try
                    {
                        // Fast path: same account, same profile folder (compared
                        // case-insensitively) and same proxy fingerprint (compared exactly) means
                        // the existing core is kept and only navigation is needed.
                        if (_browserInitialized &&
                            Browser.CoreWebView2 is not null &&
                            string.Equals(_currentWebViewAccountId, requestedAccountId, StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(_activeUserDataPath, requestedPath, StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(_activeWebViewProxyFingerprint, requestedProxyFingerprint, StringComparison.Ordinal))
                        {
                            ShowBrowserSurface();
                            if (!string.IsNullOrWhiteSpace(initialUrl))
                            {
                                // Navigation can refuse dashboard URLs unless
                                // allowDashboardNavigation is set; that refusal is reported as a
                                // failure even though the browser itself is ready.
                                if (!NavigateInitializedBrowser(initialUrl, allowDashboardNavigation, navigationReason, account?.Id ?? string.Empty))
                                {
                                    return BrowserInitResult.Fail(DashboardChannelRequiredMessage);
                                }
                            }
                            return BrowserInitResult.Ok();
                        }
                        // Any mismatch with a live core forces a rebuild, because a WebView2
                        // control cannot switch to another environment once its core exists.
                        if (_browserInitialized || Browser.CoreWebView2 is not null)
                        {
                            await RecreateBrowserForAccountAsync(requestedAccountId).ConfigureAwait(true);
                        }
                        // The out relay stays owned by this local until it is moved into
                        // _activeWebViewProxyRelay; the catch block disposes it only while it is
                        // still pending.
                        var environmentOptions = BuildWebViewEnvironmentOptions(account, requestedAccountId, out pendingProxyRelay);
                        if (pendingProxyRelay is not null)
                        {
                            // Unlike background sessions, the visible browser does not run the
                            // proxy route check; the skip is only logged.
                            App.Services.Logger.Info($"WebViewProxy visible browser precheck skipped. accountId={requestedAccountId}, proxyLocal={pendingProxyRelay.LocalProxyUri}");
                        }
                        var environment = await GetOrCreateWebViewEnvironmentAsync(requestedPath, requestedProxyFingerprint, environmentOptions).ConfigureAwait(true);
                        // Core event handlers are hooked before the core is created so they are in
                        // place for its first events.
                        HookCoreEvents();
                        await Browser.EnsureCoreWebView2Async(environment);
                        var coreWebView2 = Browser.CoreWebView2;
                        if (coreWebView2 is null)
                        {
                            return BrowserInitResult.Fail(BrowserStartupFailedMessage);
                        }
                        coreWebView2.Settings.AreDefaultContextMenusEnabled = true;
                        // DevTools follow the debug-log setting; context menus stay enabled for
                        // the interactive browser.
                        coreWebView2.Settings.AreDevToolsEnabled = App.Services.Settings.Settings.EnableDebugLog;
                        // These fields are written only after the core exists, so the fast path
                        // above never matches a half-built browser.
                        _browserInitialized = true;
                        _activeUserDataPath = requestedPath;
                        _currentWebViewAccountId = requestedAccountId;
                        _activeWebViewProxyRelay = pendingProxyRelay;
                        _activeWebViewProxyFingerprint = requestedProxyFingerprint;
                        ShowBrowserSurface();
                        RefreshMonitorCdpActiveTask();
                        // Ownership has moved to _activeWebViewProxyRelay; clearing the local
                        // stops the catch from disposing the live relay if navigation below
                        // throws.
                        pendingProxyRelay = null;
                        // A fresh core has loaded nothing yet, so the page-load and DOM-ready
                        // markers are reset.
                        _pageLoaded = false;
                        _domReady = false;
                        _lastDomReadyAt = null;
                        App.Services.Logger.Info($"WebView2 initialized. accountId={requestedAccountId}, generation={_browserGeneration}, " +
                            $"userData={requestedPath}, proxyEnabled={WebViewSocks5Relay.IsUsable(account?.ProxyProfile)}, " +
                            $"proxyLocal={_activeWebViewProxyRelay?.LocalProxyUri ?? string.Empty}");
                        if (!string.IsNullOrWhiteSpace(initialUrl))
                        {
                            if (!NavigateInitializedBrowser(initialUrl, allowDashboardNavigation, navigationReason, account?.Id ?? string.Empty))
                            {
                                return BrowserInitResult.Fail(DashboardChannelRequiredMessage);
                            }
                        }
                        return BrowserInitResult.Ok();
                    }
                    catch (Exception ex)
                    {
                        // Disposes a relay that was created but never handed over; once handed
                        // over the local is already null.
                        pendingProxyRelay?.Dispose();
                        var result = ClassifyBrowserException(ex, requestedPath);
                        // Retry happens only on attempt 1 and only for recoverable state. Example:
                        // a recoverable error on attempt 1 shows the warning status, resets the
                        // browser, waits 500 ms and tries again; any error on attempt 2 returns
                        // the classified failure with the danger status.
                        var shouldRetry = attempt == 1 && IsRecoverableBrowserStateException(ex);
                        LogBrowserInitializationFailure(requestedAccountId, "CreateBrowserEnvironment", ex, result, shouldRetry);
                        SetBrowserStatus(
                            shouldRetry ? BrowserEnvironmentResetMessage : BrowserOpenFailedStatus,
                            (Brush)FindResource(shouldRetry ? "WarningBrush" : "DangerBrush"));
                        await ResetBrowserAfterInitializationFailureAsync(requestedAccountId, shouldRetry ? "RecoverableWebViewState" : "InitializationException").ConfigureAwait(true);
                        if (shouldRetry)
                        {
                            await Task.Delay(TimeSpan.FromMilliseconds(500)).ConfigureAwait(true);
                            continue;
                        }
                        return result;
                    }
                    finally
                    {
                        pendingProxyRelay = null;
                    }
                }
                return BrowserInitResult.Fail(BrowserStartupFailedMessage);
            }
            finally
            {
                // Released in finally so an early return or exception never leaves later opens
                // waiting forever.
                _browserInitLock.Release();
            }
        }

        private static async Task<BrowserInitResult> VerifyWebViewProxyRouteAsync(string accountId, WebViewSocks5Relay? relay)
        {
            if (relay is null)
            {
                return BrowserInitResult.Ok();
            }
            var result = new WebViewSocks5RelayTestResult(false, "Proxy route check did not return a result.");
            for (var attempt = 1; attempt <= 3; attempt++)
            {
                using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(12));
                result = await relay.TestConnectAsync("www.tiktok.com", 443, timeoutCts.Token).ConfigureAwait(false);
                if (result.Ok)
                {
                    App.Services.Logger.Info($"WebViewProxy RouteCheck=PASS AccountId={accountId} Attempt={attempt}/3 Message={result.Message}");
                    return BrowserInitResult.Ok();
                }
                App.Services.Logger.Info($"WebViewProxy RouteCheck=RETRY AccountId={accountId} Attempt={attempt}/3 Message={result.Message}");
                await Task.Delay(TimeSpan.FromMilliseconds(700 * attempt)).ConfigureAwait(false);
            }
            const string message = "当前账号网络未连通，已阻止打开账号页面。请在“网络”里重新测试账号网络后再打开账号。";
            App.Services.Logger.Info($"WebViewProxy RouteCheck=FAIL AccountId={accountId} Message={result.Message}");
            return BrowserInitResult.Fail(message, false);
        }

        /// <summary>
        /// Comment sessions use their own lock, dictionary and profile suffix, so they initialize
        /// independently of pin sessions.
        /// </summary>
        private async Task<AutoCommentBrowserInitResult> EnsureAutoCommentBrowserSessionAsync(AccountModel account, CancellationToken cancellationToken)
        {
            return await EnsureBackgroundBrowserSessionAsync(
                account,
                _autoCommentBrowserLock,
                _autoCommentBrowserSessions,
                "auto-comment",
                "Background comment browser",
                "AutoComment",
                cancellationToken).ConfigureAwait(true);
        }

        /// <summary>
        /// Same builder as the comment channel, with the pin lock, pin dictionary and "pin" profile
        /// suffix.
        /// </summary>
        private async Task<AutoCommentBrowserInitResult> EnsurePinBrowserSessionAsync(AccountModel account, CancellationToken cancellationToken)
        {
            return await EnsureBackgroundBrowserSessionAsync(
                account,
                _pinBrowserLock,
                _pinBrowserSessions,
                "pin",
                "Background pin browser",
                "PinChannel",
                cancellationToken).ConfigureAwait(true);
        }

        /// <summary>
        /// Returns the cached hidden browser for this account and channel or builds a new one. A
        /// cached session is reused only while its core exists and its profile path and proxy
        /// fingerprint still match; otherwise it is disposed and replaced. Cancellation is checked
        /// on entry and while waiting for the gate, not during creation.
        /// </summary>
        private async Task<AutoCommentBrowserInitResult> EnsureBackgroundBrowserSessionAsync(
            AccountModel account,
            SemaphoreSlim gate,
            Dictionary<string, AutoCommentBrowserSession> sessions,
            string channelName,
            string friendlyName,
            string logPrefix,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!IsLoaded)
            {
                return new AutoCommentBrowserInitResult(BrowserInitResult.Fail($"{friendlyName} is not loaded yet. Please try again later."));
            }
            if (!App.Services.WebView2Runtime.CheckOnce())
            {
                return new AutoCommentBrowserInitResult(BrowserInitResult.Fail("WebView2 Runtime was not detected. Please install it and restart the client.", true));
            }

            // Taken after the cheap checks and outside the try, so a cancelled wait throws without
            // reaching the finally that releases a gate it never acquired.
            await gate.WaitAsync(cancellationToken).ConfigureAwait(true);
            WebViewSocks5Relay? pendingProxyRelay = null;
            WebView2? pendingBrowser = null;
            try
            {
                // Accounts without an id all map to the empty key and therefore share one session
                // entry.
                var accountId = account.Id ?? string.Empty;
                // Each channel has its own profile folder apart from the visible browser's; the
                // visible path is computed only for the log line.
                var requestedPath = ResolveBackgroundUserDataPath(account, channelName);
                var requestedProxyFingerprint = WebViewSocks5Relay.BuildFingerprint(account.ProxyProfile);
                var visiblePath = ResolveUserDataPath(account);
                if (sessions.TryGetValue(accountId, out var existing) &&
                    existing.Browser.CoreWebView2 is not null &&
                    string.Equals(existing.UserDataPath, requestedPath, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(existing.ProxyFingerprint, requestedProxyFingerprint, StringComparison.Ordinal))
                {
                    return new AutoCommentBrowserInitResult(BrowserInitResult.Ok(), existing);
                }
                // TryGetValue leaves existing null when there is no entry, so a non-null value
                // here is a stale session that must be torn down first.
                if (existing is not null)
                {
                    DisposeBackgroundBrowserSession(accountId, existing, sessions, $"{channelName}_session_replaced");
                }

                Directory.CreateDirectory(requestedPath);
                App.Services.Logger.Info($"[dashboard-navigation] action=sender_channel_profile_isolated, accountId={accountId}, taskId=, reason={channelName}, currentMode={CurrentWorkModeName()}, targetUrl=, userData={requestedPath}, visibleUserData={visiblePath}");
                // The control keeps a normal 1280x720 layout size but takes no input; it sits in
                // the off-screen host window.
                var browser = new WebView2
                {
                    Width = 1280,
                    Height = 720,
                    IsHitTestVisible = false,
                    Visibility = Visibility.Visible
                };
                // pendingBrowser and pendingProxyRelay track objects not yet owned by a session,
                // so every failure path can remove and dispose them.
                pendingBrowser = browser;
                EnsureBackgroundBrowserHost().Children.Add(browser);
                // The relay label combines account id and channel, for example "42:pin", so log
                // lines tell the channels apart.
                var options = BuildWebViewEnvironmentOptions(account, $"{accountId}:{channelName}", out pendingProxyRelay);
                var routeCheck = await VerifyWebViewProxyRouteAsync($"{accountId}:{channelName}", pendingProxyRelay).ConfigureAwait(true);
                // A failed route check blocks the background session entirely, unlike the visible
                // browser path.
                if (!routeCheck.Success)
                {
                    RemoveBackgroundBrowser(browser);
                    browser.Dispose();
                    pendingBrowser = null;
                    pendingProxyRelay?.Dispose();
                    pendingProxyRelay = null;
                    return new AutoCommentBrowserInitResult(routeCheck);
                }
                var environment = await GetOrCreateWebViewEnvironmentAsync(requestedPath, requestedProxyFingerprint, options).ConfigureAwait(true);
                await browser.EnsureCoreWebView2Async(environment).ConfigureAwait(true);
                if (browser.CoreWebView2 is null)
                {
                    RemoveBackgroundBrowser(browser);
                    browser.Dispose();
                    pendingBrowser = null;
                    pendingProxyRelay?.Dispose();
                    pendingProxyRelay = null;
                    return new AutoCommentBrowserInitResult(BrowserInitResult.Fail($"{friendlyName} environment creation failed."));
                }
                // Context menus are off because nobody interacts with this hidden browser.
                browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                browser.CoreWebView2.Settings.AreDevToolsEnabled = App.Services.Settings.Settings.EnableDebugLog;
                // The user agent is overridden only when a non-blank value is resolved for the
                // account.
                var backgroundUserAgent = ResolveBackgroundBrowserUserAgent(account);
                if (!string.IsNullOrWhiteSpace(backgroundUserAgent))
                {
                    browser.CoreWebView2.Settings.UserAgent = backgroundUserAgent;
                }
                // Frame tracking must follow core creation, since it returns without tracking when
                // CoreWebView2 is null.
                TrackBackgroundBrowserFrames(browser);
                InjectBackgroundCookies(browser, account, channelName);
                // The session now owns the browser and relay; clearing the pending locals keeps
                // the catch block from disposing them.
                var session = new AutoCommentBrowserSession(accountId, requestedPath, requestedProxyFingerprint, browser, pendingProxyRelay);
                pendingProxyRelay = null;
                pendingBrowser = null;
                sessions[accountId] = session;
                App.Services.Logger.Info($"{logPrefix} background WebView initialized. accountId={accountId}, userData={requestedPath}");
                return new AutoCommentBrowserInitResult(BrowserInitResult.Ok(), session);
            }
            catch (Exception ex)
            {
                if (pendingBrowser is not null)
                {
                    try
                    {
                        RemoveBackgroundBrowser(pendingBrowser);
                        pendingBrowser.Dispose();
                    }
                    catch
                    {
                        // Ignore disposal failures while reporting the original initialization error.
                    }
                }
                pendingProxyRelay?.Dispose();
                // requestedPath is scoped to the try block, so the path is recomputed for
                // classification.
                var result = ClassifyBrowserException(ex, ResolveBackgroundUserDataPath(account, channelName));
                App.Services.Logger.Error(logPrefix + " background WebView initialization failed. accountId=" + account.Id, ex);
                return new AutoCommentBrowserInitResult(result);
            }
            finally
            {
                gate.Release();
            }
        }

        /// <summary>
        /// Navigates a hidden comment browser once per session and afterwards refuses to move it;
        /// dashboard targets are always refused. If the page differs from the target and the
        /// session has navigated before, it returns true only when the page is still where the
        /// session last recorded it. The first navigation waits up to 20 s for completion plus 1.8
        /// s to settle; a timeout throws TimeoutException. When the page already matches, it pauses
        /// 300 ms and reuses it.
        /// </summary>
        private async Task<bool> NavigateAutoCommentBrowserAsync(AutoCommentBrowserSession session, string targetUrl, CancellationToken cancellationToken)
        {
            var browser = session.Browser;
            if (browser.CoreWebView2 is null)
            {
                return false;
            }
            var currentUrl = browser.Source?.ToString() ?? string.Empty;
            if (IsLiveProductDashboardUrl(targetUrl))
            {
                LogDashboardNavigationDecision("auto_open_dashboard_blocked", session.AccountId, string.Empty, "auto_comment_hidden_webview_target_dashboard", targetUrl);
                return false;
            }
            if (!string.Equals(currentUrl, targetUrl, StringComparison.OrdinalIgnoreCase))
            {
                if (!string.IsNullOrWhiteSpace(session.LastUrl))
                {
                    LogDashboardNavigationDecision("webview_navigation_blocked", session.AccountId, string.Empty, "sender_session_already_initialized", targetUrl);
                    return string.Equals(session.LastUrl, currentUrl, StringComparison.OrdinalIgnoreCase);
                }
                // Continuations run asynchronously so the awaiting code is not executed inline
                // inside the WebView event callback.
                var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                // The handler removes itself, so it signals only the first completed navigation
                // after subscribing.
                void NavigationCompleted(object? _, CoreWebView2NavigationCompletedEventArgs __)
                {
                    browser.NavigationCompleted -= NavigationCompleted;
                    ready.TrySetResult();
                }
                browser.NavigationCompleted += NavigationCompleted;
                App.Services.Logger.Info($"[dashboard-navigation] action=sender_channel_init_start, accountId={session.AccountId}, taskId=, reason=initial_sender_navigation, currentMode={CurrentWorkModeName()}, targetUrl={targetUrl}");
                browser.CoreWebView2.Navigate(targetUrl);
                // Completion is signalled whether the navigation succeeded or not; success is
                // judged only by the caller's later use of the page.
                await ready.Task.WaitAsync(TimeSpan.FromSeconds(20), cancellationToken).ConfigureAwait(true);
                await Task.Delay(1800, cancellationToken).ConfigureAwait(true);
                session.LastNavigatedAt = DateTimeOffset.Now;
                session.LastUrl = browser.Source?.ToString() ?? targetUrl;
                App.Services.Logger.Info($"[dashboard-navigation] action=sender_channel_ready, accountId={session.AccountId}, taskId=, reason=initial_sender_navigation, currentMode={CurrentWorkModeName()}, targetUrl={session.LastUrl}");
                return true;
            }
            await Task.Delay(300, cancellationToken).ConfigureAwait(true);
            session.LastUrl = currentUrl;
            App.Services.Logger.Info($"[dashboard-navigation] action=webview_session_reused, accountId={session.AccountId}, taskId=, reason=sender_channel_reused, currentMode={CurrentWorkModeName()}, targetUrl={currentUrl}");
            return true;
        }

        /// <summary>
        /// Keeps the pin browser on the live product dashboard. Already on a shop dashboard page
        /// after an earlier navigation: reused, true. Earlier navigation but now off the dashboard:
        /// false without navigating. Otherwise it navigates, waits up to 25 s plus 1.8 s, and
        /// returns whether the landing URL is a shop dashboard page.
        /// </summary>
        private async Task<bool> NavigatePinBrowserAsync(AutoCommentBrowserSession session, string taskId, CancellationToken cancellationToken)
        {
            var browser = session.Browser;
            if (browser.CoreWebView2 is null)
            {
                return false;
            }
            var targetUrl = LiveProductDashboardUrl;
            var currentUrl = browser.Source?.ToString() ?? string.Empty;
            if (IsShopDashboardPage(currentUrl) && !string.IsNullOrWhiteSpace(session.LastUrl))
            {
                session.LastUrl = currentUrl;
                App.Services.Logger.Info($"[dashboard-navigation] action=webview_session_reused, accountId={session.AccountId}, taskId={taskId}, reason=pin_channel_reused, currentMode={CurrentWorkModeName()}, targetUrl={currentUrl}");
                return true;
            }
            if (!string.IsNullOrWhiteSpace(session.LastUrl) && !IsShopDashboardPage(currentUrl))
            {
                LogDashboardNavigationDecision("webview_navigation_blocked", session.AccountId, taskId, "pin_session_already_initialized_but_not_dashboard", targetUrl);
                return false;
            }
            var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            void NavigationCompleted(object? _, CoreWebView2NavigationCompletedEventArgs __)
            {
                browser.NavigationCompleted -= NavigationCompleted;
                ready.TrySetResult();
            }
            browser.NavigationCompleted += NavigationCompleted;
            App.Services.Logger.Info($"[dashboard-navigation] action=pin_channel_init_start, accountId={session.AccountId}, taskId={taskId}, reason=initial_pin_navigation, currentMode={CurrentWorkModeName()}, targetUrl={targetUrl}");
            browser.CoreWebView2.Navigate(targetUrl);
            await ready.Task.WaitAsync(TimeSpan.FromSeconds(25), cancellationToken).ConfigureAwait(true);
            await Task.Delay(1800, cancellationToken).ConfigureAwait(true);
            session.LastNavigatedAt = DateTimeOffset.Now;
            session.LastUrl = browser.Source?.ToString() ?? targetUrl;
            var ready2 = IsShopDashboardPage(session.LastUrl);
            App.Services.Logger.Info($"[dashboard-navigation] action={(ready2 ? "pin_channel_ready" : "pin_channel_not_ready")}, accountId={session.AccountId}, taskId={taskId}, reason=initial_pin_navigation, currentMode={CurrentWorkModeName()}, targetUrl={session.LastUrl}");
            return ready2;
        }

        /// <summary>
        /// Iterates a snapshot because DisposeBackgroundBrowserSession removes entries from this
        /// same dictionary.
        /// </summary>
        private void DisposeAutoCommentBrowserSessions()
        {
            foreach (var session in _autoCommentBrowserSessions.ToArray())
            {
                DisposeBackgroundBrowserSession(session.Key, session.Value, _autoCommentBrowserSessions, "auto_comment_session_dispose");
            }
            _autoCommentBrowserSessions.Clear();
        }

        /// <summary>
        /// Same teardown as the comment sessions, applied to the pin dictionary.
        /// </summary>
        private void DisposePinBrowserSessions()
        {
            foreach (var session in _pinBrowserSessions.ToArray())
            {
                DisposeBackgroundBrowserSession(session.Key, session.Value, _pinBrowserSessions, "pin_session_dispose");
            }
            _pinBrowserSessions.Clear();
        }

        /// <summary>
        /// Three separate try blocks so a failed detach does not prevent disposing the browser or
        /// relay; the dictionary entry is removed last, whatever happened before.
        /// </summary>
        private void DisposeBackgroundBrowserSession(string accountId, AutoCommentBrowserSession session, Dictionary<string, AutoCommentBrowserSession> sessions, string reason)
        {
            try
            {
                _backgroundBrowserFrames.Remove(session.Browser);
                RemoveBackgroundBrowser(session.Browser);
            }
            catch
            {
                // The background browser can already be detached during app shutdown.
            }
            try
            {
                App.Services.Logger.Info($"[dashboard-navigation] action=webview_disposed, accountId={accountId}, taskId=, reason={reason}, currentMode={CurrentWorkModeName()}, targetUrl={session.LastUrl}");
                session.Browser.Dispose();
            }
            catch (Exception ex)
            {
                App.Services.Logger.Error("Background WebView dispose failed. accountId=" + accountId + ", reason=" + reason, ex);
            }
            try
            {
                session.ProxyRelay?.Dispose();
            }
            catch (Exception ex)
            {
                App.Services.Logger.Error("Background WebView proxy dispose failed. accountId=" + accountId + ", reason=" + reason, ex);
            }
            sessions.Remove(accountId);
        }

        /// <summary>
        /// Keeps a live frame list per background browser. Both handlers look the list up on every
        /// event, so once the browser's entry is removed during disposal, new and destroyed frames
        /// are ignored.
        /// </summary>
        private void TrackBackgroundBrowserFrames(WebView2 browser)
        {
            if (browser.CoreWebView2 is null)
            {
                return;
            }
            _backgroundBrowserFrames[browser] = new List<CoreWebView2Frame>();
            browser.CoreWebView2.FrameCreated += (_, args) =>
            {
                if (!_backgroundBrowserFrames.TryGetValue(browser, out var frames))
                {
                    return;
                }
                frames.Add(args.Frame);
                args.Frame.Destroyed += (_, _) =>
                {
                    if (_backgroundBrowserFrames.TryGetValue(browser, out var current))
                    {
                        current.Remove(args.Frame);
                    }
                };
            };
        }

        /// <summary>
        /// Lazily creates the shared host: a 1280x720 clipping grid inside a 1x1, fully
        /// transparent, borderless window placed at -32000 with no taskbar entry. Later calls
        /// return the same grid.
        /// </summary>
        private Grid EnsureBackgroundBrowserHost()
        {
            if (_backgroundBrowserHost is not null)
            {
                return _backgroundBrowserHost;
            }
            _backgroundBrowserHost = new Grid
            {
                Width = 1280,
                Height = 720,
                ClipToBounds = true
            };
            _backgroundBrowserWindow = new Window
            {
                Width = 1,
                Height = 1,
                Left = -32000,
                Top = -32000,
                ShowInTaskbar = false,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                AllowsTransparency = true,
                Opacity = 0,
                Content = _backgroundBrowserHost
            };
            _backgroundBrowserWindow.Show();
            App.Services.Logger.Info("Background WebView host moved off-screen so it cannot cover the visible TikTok dashboard.");
            return _backgroundBrowserHost;
        }

        /// <summary>
        /// Removing an absent child is harmless; exceptions are swallowed so teardown can continue.
        /// </summary>
        private void RemoveBackgroundBrowser(WebView2 browser)
        {
            try
            {
                _backgroundBrowserHost?.Children.Remove(browser);
            }
            catch
            {
                // Ignore teardown races.
            }
        }

        /// <summary>
        /// Detaches the hosted browsers without disposing them and closes the window; if Clear
        /// throws, both fields stay set and the failure is only logged.
        /// </summary>
        private void DisposeBackgroundBrowserHost()
        {
            try
            {
                _backgroundBrowserHost?.Children.Clear();
                _backgroundBrowserHost = null;
                _backgroundBrowserWindow?.Close();
                _backgroundBrowserWindow = null;
            }
            catch (Exception ex)
            {
                App.Services.Logger.Error("Background WebView host dispose failed.", ex);
            }
        }

        /// <summary>
        /// Environments are cached by profile path, proxy fingerprint and browser arguments; other
        /// option properties are not part of the key, so a cache hit returns the environment
        /// created with the first options. A miss creates one with the default runtime folder.
        /// </summary>
        private async Task<CoreWebView2Environment> GetOrCreateWebViewEnvironmentAsync(string userDataPath, string proxyFingerprint, CoreWebView2EnvironmentOptions options)
        {
            var key = BuildWebViewEnvironmentCacheKey(userDataPath, proxyFingerprint, options.AdditionalBrowserArguments);
            if (_webViewEnvironments.TryGetValue(key, out var cached))
            {
                return cached;
            }
            var environment = await CoreWebView2Environment.CreateAsync(null, userDataPath, options).ConfigureAwait(true);
            _webViewEnvironments[key] = environment;
            return environment;
        }

        /// <summary>
        /// The full path makes relative and absolute spellings of one folder share a key, and null
        /// parts become empty, giving for example "C:\Profiles\a|fp1|" when there are no arguments.
        /// </summary>
        private static string BuildWebViewEnvironmentCacheKey(string userDataPath, string proxyFingerprint, string browserArguments)
        {
            return $"{Path.GetFullPath(userDataPath)}|{proxyFingerprint ?? string.Empty}|{browserArguments ?? string.Empty}";
        }
    }
}
