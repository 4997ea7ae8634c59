/*
 * Main application window. It hosts the embedded WebView2 browser and answers the task manager's
 * stream-key refresh requests by switching onto the UI thread, where the account's page, session
 * cookies or stored DID binding yield fresh stream info. Captured stream info and usernames from
 * the capture service are written back into task and account state. A debounced reload keeps task
 * cards current. Handlers, executors and browser resources are wired in the constructor and
 * released when the window closes, and a set of account ids brackets each stream-key workflow with
 * paired active/inactive marks.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using TikTokLiveControl.App.ViewModels;
using TikTokLiveControl.Core.LegacyModels;
using TikTokLiveControl.Core.Models;
using TikTokLiveControl.Infrastructure;

namespace TikTokLiveControl.App;

public partial class MainWindow
{
    /// <summary>
    /// Fixed shop dashboard address for live product management, kept as a single constant so
    /// callers compare against one exact string.
    /// </summary>
    private const string LiveProductDashboardUrl = "https://shop.tiktok.com/streamer/live/product/dashboard";
    private const string BoardModeName = "board";
    private const string DashboardModeName = "dashboard";
    /// <summary>
    /// Upper bounds for retained support logs: at most 80 files, each capped at 2 * 1024 * 1024 =
    /// 2,097,152 bytes.
    /// </summary>
    private const int MaxSupportLogFiles = 80;
    private const int MaxSupportLogBytesPerFile = 2 * 1024 * 1024;
    /// <summary>
    /// User-facing status and error texts shown by the dashboard, browser startup, proxy and
    /// open-failure paths.
    /// </summary>
    private const string DashboardChannelRequiredMessage = "后台置顶通道未就绪。看板会按需初始化后台置顶通道；如果持续失败，请检查账号网络、登录状态或店铺授权。";
    private const string BrowserEnvironmentResetMessage = "浏览器环境正在重置，请稍后重试。";
    private const string BrowserStartupFailedMessage = "浏览器启动失败，请关闭当前账号后重试。";
    private const string ProxySettingsSavedReopenMessage = "网络配置已保存，重新打开账号后生效。";
    private const string BrowserOpenFailedStatus = "打开失败";
    /// <summary>
    /// The unchecked cast stores the 32-bit HRESULT pattern as a negative int, so it can be
    /// compared directly with an exception's HResult property without an overflow error.
    /// </summary>
    private const int WebViewInvalidStateHResult = unchecked((int)0x8007139F);
    /// <summary>
    /// Chromium command-line switches for the browser. Each fragment ends in a space so the
    /// concatenation stays one space-separated list. Among them, renderer-process-limit=2 and
    /// max-old-space-size=128 bound process count and script heap, and the background-throttling
    /// switches keep hidden pages running at full speed.
    /// </summary>
    private const string LegacyWebViewBaseArguments =
        "--disable-gpu " +
        "--disable-software-rasterizer " +
        "--renderer-process-limit=2 " +
        "--js-flags=--max-old-space-size=128 " +
        "--disable-background-networking " +
        "--disable-extensions " +
        "--disable-sync " +
        "--disable-translate " +
        "--disable-features=TranslateUI,BackForwardCache,MediaRouter " +
        "--disable-background-timer-throttling " +
        "--disable-backgrounding-occluded-windows " +
        "--disable-renderer-backgrounding " +
        "--disable-component-update " +
        "--disable-domain-reliability " +
        "--disable-client-side-phishing-detection " +
        "--disable-dev-shm-usage " +
        "--disable-hang-monitor " +
        "--disable-popup-blocking " +
        "--disable-prompt-on-repost " +
        "--metrics-recording-only " +
        "--disable-default-apps " +
        "--mute-audio " +
        "--no-first-run " +
        "--no-pings";

    private readonly MainViewModel _viewModel = new();
    private readonly WebViewSessionExtractor _sessionExtractor = new();
    /// <summary>
    /// Assigned in the constructor rather than inline because it is built from the session
    /// extractor and capture service fields above.
    /// </summary>
    private readonly LegacyStreamKeyRefreshCoordinator _streamKeyRefreshCoordinator;
    /// <summary>
    /// Receives the application logger so capture events and failures land in the same log as the
    /// rest of the window.
    /// </summary>
    private readonly LegacyWebViewStreamCaptureService _streamCaptureService = new(App.Services.Logger);
    private readonly LegacyMonitorCdpBridge _monitorCdpBridge = new();
    private readonly TikTokLiveUrlResolver _liveUrlResolver = new();
    /// <summary>
    /// Each semaphore has a capacity of one, so it admits a single holder at a time for browser
    /// initialization, auto-comment browsers or pin browsers respectively.
    /// </summary>
    private readonly SemaphoreSlim _browserInitLock = new(1, 1);
    private readonly SemaphoreSlim _autoCommentBrowserLock = new(1, 1);
    private readonly SemaphoreSlim _pinBrowserLock = new(1, 1);
    /// <summary>
    /// Keyed by account or profile id with ordinal case-insensitive comparison, so ids differing
    /// only in letter case map to the same entry.
    /// </summary>
    private readonly Dictionary<string, CoreWebView2Environment> _webViewEnvironments = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, AutoCommentBrowserSession> _autoCommentBrowserSessions = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, AutoCommentBrowserSession> _pinBrowserSessions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Frames tracked per background WebView instance, kept separately for each control.
    /// </summary>
    private readonly Dictionary<WebView2, List<CoreWebView2Frame>> _backgroundBrowserFrames = new();
    /// <summary>
    /// Account ids currently inside a stream-key refresh. Every refresh handler adds the id before
    /// its work and removes it in a finally block, so the set empties even when the refresh throws
    /// or is cancelled.
    /// </summary>
    private readonly HashSet<string> _streamKeyWorkflowAccountIds = new(StringComparer.OrdinalIgnoreCase);
    private Window? _backgroundBrowserWindow;
    private VideoProcessingWindow? _videoProcessingWindow;
    private Grid? _backgroundBrowserHost;
    private string? _activeUserDataPath;
    private string? _currentWebViewAccountId;
    private bool _browserInitialized;
    private bool _pageLoaded;
    private bool _domReady;
    private bool _navigationEventsHooked;
    private bool _coreEventsHooked;
    private string _pendingNewAccountLoginId = string.Empty;
    private DateTimeOffset? _lastDomReadyAt;
    private int _browserGeneration;
    /// <summary>
    /// Held as an int rather than a bool so it can be flipped atomically with Interlocked; 1 means
    /// a delayed reload is already pending.
    /// </summary>
    private int _taskRefreshQueued;
    private WebViewSocks5Relay? _activeWebViewProxyRelay;
    private string _activeWebViewProxyFingerprint = string.Empty;
    private bool _handlingAuthRevocation;

    /// <summary>
    /// Subscribes to task-manager, auth and capture events and installs the comment and pin
    /// executors; MainWindow_Closed undoes each of these so the shared services hold no references
    /// to a closed window.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        // Runs after InitializeComponent so the XAML-defined controls, including Browser, exist
        // before any handler can use them.
        _streamKeyRefreshCoordinator = new LegacyStreamKeyRefreshCoordinator(_sessionExtractor, _streamCaptureService);
        DataContext = _viewModel;
        Loaded += MainWindow_Loaded;
        Closed += MainWindow_Closed;
        _viewModel.OpenAccountRequested += ViewModel_OpenAccountRequested;
        _viewModel.OpenTaskLogRequested += ViewModel_OpenTaskLogRequested;
        App.Services.TaskManager.StreamKeyRefreshRequested += HandleLegacyStreamKeyRefreshAsync;
        App.Services.TaskManager.DidStreamKeyRefreshRequested += HandleLegacyDidStreamKeyRefreshAsync;
        App.Services.TaskManager.WebStreamKeyRefreshRequested += HandleLegacyWebStreamKeyRefreshAsync;
        App.Services.TaskManager.TasksChanged += TaskManager_TasksChanged;
        App.Services.AuthSession.AuthorizationRevoked += AuthSession_AuthorizationRevoked;
        _streamCaptureService.StreamInfoCaptured += StreamCaptureService_StreamInfoCaptured;
        _streamCaptureService.UsernameFound += StreamCaptureService_UsernameFound;
        App.Services.MonitorSessionManager.BrowserCommentExecutor = ExecuteMonitorBrowserCommentAsync;
        App.Services.MonitorSessionManager.BrowserPinExecutor = ExecuteMonitorBrowserPinAsync;
        // Enables the monitor session manager's fallback to a localhost board WebView. The comment
        // and pin executors above are cleared to null on close, but this flag is left set.
        App.Services.MonitorSessionManager.LocalhostBoardWebViewFallbackEnabled = true;
        // The legacy authorization menu entry is shown or collapsed once, at construction, based
        // on ShouldShowLegacyAuthorizationEntry.
        LegacyAuthorizationMenuItem.Visibility = ShouldShowLegacyAuthorizationEntry() ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The view model's data is loaded only after the window has loaded. Because this handler is
    /// async void, a failing LoadAsync surfaces as an unhandled dispatcher exception rather than to
    /// a caller.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await _viewModel.LoadAsync();
    }

    /// <summary>
    /// Unhooks events and clears executors first, then disposes the CDP bridge, browser sessions,
    /// background host and proxy relay, so no callback can reach resources already being torn down.
    /// </summary>
    private void MainWindow_Closed(object? sender, EventArgs e)
    {
        App.Services.TaskManager.StreamKeyRefreshRequested -= HandleLegacyStreamKeyRefreshAsync;
        App.Services.TaskManager.DidStreamKeyRefreshRequested -= HandleLegacyDidStreamKeyRefreshAsync;
        App.Services.TaskManager.WebStreamKeyRefreshRequested -= HandleLegacyWebStreamKeyRefreshAsync;
        App.Services.TaskManager.TasksChanged -= TaskManager_TasksChanged;
        App.Services.AuthSession.AuthorizationRevoked -= AuthSession_AuthorizationRevoked;
        App.Services.MonitorSessionManager.BrowserPinExecutor = null;
        App.Services.MonitorSessionManager.BrowserCommentExecutor = null;
        _streamCaptureService.StreamInfoCaptured -= StreamCaptureService_StreamInfoCaptured;
        _streamCaptureService.UsernameFound -= StreamCaptureService_UsernameFound;
        _monitorCdpBridge.Dispose();
        DisposeAutoCommentBrowserSessions();
        DisposePinBrowserSessions();
        DisposeBackgroundBrowserHost();
        DisposeActiveWebViewProxyRelay();
    }

    /// <summary>
    /// Debounces task-change bursts. Interlocked.Exchange returns the previous value, so a second
    /// event while the flag is 1 returns at once. For example, five events within 250 ms trigger
    /// only one reload.
    /// </summary>
    private async void TaskManager_TasksChanged(object? sender, EventArgs e)
    {
        if (Interlocked.Exchange(ref _taskRefreshQueued, 1) == 1)
        {
            return;
        }

        try
        {
            // ConfigureAwait(false) lets the delay and reload continue on a pool thread, which is
            // why the monitor refresh below is explicitly dispatched back to the UI thread.
            await Task.Delay(250).ConfigureAwait(false);
            await _viewModel.ReloadDataAsync().ConfigureAwait(false);
            await UiDispatcher.InvokeAsync(RefreshMonitorCdpActiveTask).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Errors are logged instead of rethrown, since an exception escaping an async void
            // handler would reach the dispatcher unhandled.
            App.Services.Logger.Error("Failed to refresh task cards after task state change.", ex);
        }
        finally
        {
            // Runs in finally so the flag returns to 0 even after a failed reload; otherwise every
            // later task change would be ignored.
            Interlocked.Exchange(ref _taskRefreshQueued, 0);
        }
    }

    /// <summary>
    /// The task manager may raise this from any thread. The work is marshalled through UiDispatcher
    /// because the WebView2 control and view-model collections are used from the UI thread.
    /// </summary>
    private async Task<LegacyStreamInfo?> HandleLegacyStreamKeyRefreshAsync(
        LiveTaskModel task,
        CancellationToken cancellationToken)
    {
        return await UiDispatcher.InvokeAsync(async () =>
            await HandleLegacyStreamKeyRefreshOnUiThreadAsync(task, cancellationToken).ConfigureAwait(true)).ConfigureAwait(false);
    }

    private async Task<LegacyStreamInfo?> HandleLegacyWebStreamKeyRefreshAsync(
        LiveTaskModel task,
        CancellationToken cancellationToken)
    {
        return await UiDispatcher.InvokeAsync(async () =>
            await HandleLegacyWebStreamKeyRefreshOnUiThreadAsync(task, cancellationToken).ConfigureAwait(true)).ConfigureAwait(false);
    }

    private async Task<LegacyStreamInfo?> HandleLegacyDidStreamKeyRefreshAsync(
        LiveTaskModel task,
        CancellationToken cancellationToken)
    {
        return await UiDispatcher.InvokeAsync(async () =>
            await HandleLegacyDidStreamKeyRefreshOnUiThreadAsync(task, cancellationToken).ConfigureAwait(true)).ConfigureAwait(false);
    }

    /// <summary>
    /// Main-window browser path. The coordinator is told whether the browser already shows this
    /// account on a capture-ready page, so it can avoid reloading.
    /// </summary>
    private async Task<LegacyStreamInfo?> HandleLegacyStreamKeyRefreshOnUiThreadAsync(
        LiveTaskModel task,
        CancellationToken cancellationToken)
    {
        // Defensive guard: if the method runs off the UI thread it returns null (no refresh)
        // instead of touching the browser.
        if (!UiDispatcher.CheckAccess())
        {
            App.Services.Logger.Info($"StreamKey refresh callback blocked because it is not running on the UI thread. TaskId={task.Id}");
            return null;
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Accounts are matched to the task by id, ignoring case; a task whose account is no longer
        // listed yields null.
        var account = _viewModel.Accounts.FirstOrDefault(item => string.Equals(item.Id, task.AccountId, StringComparison.OrdinalIgnoreCase));
        if (account is null)
        {
            App.Services.Logger.Info($"MissingLegacyDetail: StreamKey refresh callback could not resolve account. TaskId={task.Id}");
            return null;
        }

        // True only when the browser belongs to this account, has finished initializing, and its
        // current URL passes IsPageReadyForCapture; any single miss makes it false.
        var browserAlreadyOnTarget = string.Equals(_currentWebViewAccountId, account.Id, StringComparison.OrdinalIgnoreCase)
            && _browserInitialized
            && IsPageReadyForCapture(Browser.Source?.ToString());
        MarkStreamKeyWorkflowActive(account.Id);
        try
        {
            return await _streamKeyRefreshCoordinator.TryRefreshAsync(
                task,
                account,
                Browser,
                browserAlreadyOnTarget,
                cancellationToken).ConfigureAwait(true);
        }
        finally
        {
            MarkStreamKeyWorkflowInactive(account.Id);
        }
    }

    /// <summary>
    /// Web-capture path. It plans a target URL, brings the main browser to that page, confirms a
    /// TikTok session exists, then captures stream info from the page. Any failed step logs and
    /// returns null.
    /// </summary>
    private async Task<LegacyStreamInfo?> HandleLegacyWebStreamKeyRefreshOnUiThreadAsync(
        LiveTaskModel task,
        CancellationToken cancellationToken)
    {
        if (!UiDispatcher.CheckAccess())
        {
            App.Services.Logger.Info($"Web stream-key refresh callback blocked because it is not running on the UI thread. TaskId={task.Id}");
            return null;
        }

        cancellationToken.ThrowIfCancellationRequested();
        var account = _viewModel.Accounts.FirstOrDefault(item => string.Equals(item.Id, task.AccountId, StringComparison.OrdinalIgnoreCase));
        if (account is null)
        {
            App.Services.Logger.Info($"AutoReconnect WebStreamKeyRefresh skipped: account missing. TaskId={task.Id}");
            return null;
        }
        MarkStreamKeyWorkflowActive(account.Id);
        try
        {

        // The workflow records progress stages in order (session check, navigation, page load,
        // capture) and is passed into the page refresh.
        var workflow = new StreamKeyRefreshWorkflow();
        workflow.MarkSessionChecking();
        var catalog = await App.Services.StreamKeyNavigation.LoadCatalogAsync(cancellationToken).ConfigureAwait(true);
        var currentUrl = Browser.Source?.ToString() ?? string.Empty;
        // The plan compares the browser's current URL with catalog candidates for this account and
        // reports both the target and whether navigation is needed.
        var plan = App.Services.StreamKeyNavigation.BuildPlan(account, currentUrl, catalog.Candidates);
        var targetUrl = plan.TargetUrl;
        if (string.IsNullOrWhiteSpace(targetUrl))
        {
            App.Services.Logger.Info($"AutoReconnect WebStreamKeyRefresh skipped: no task-bound live target. TaskId={task.Id}, AccountId={account.Id}, MissingReason={plan.MissingLegacyDetail}, CurrentUrl={currentUrl}");
            return null;
        }
        // Expected and current usernames are resolved only for the diagnostic log line below.
        var expectedUsername = _liveUrlResolver.ResolveUsername(account, Array.Empty<string>());
        var currentUrlUsername = _liveUrlResolver.ExtractUsername(currentUrl);
        App.Services.Logger.Info(
            $"AutoReconnect WebStreamKeyRefreshTarget TaskId={task.Id}, AccountId={account.Id}, " +
            $"BrowserAccountId={_currentWebViewAccountId ?? string.Empty}, BrowserInitialized={_browserInitialized}, " +
            $"ExpectedUsername={expectedUsername}, CurrentUrlUsername={currentUrlUsername}, CurrentUrl={currentUrl}, TargetUrl={targetUrl}, NavigationRequired={plan.NavigationRequired}");

        // Selecting the account first keeps the UI selection consistent with the account whose
        // page is about to load.
        _viewModel.SelectedAccount = account;
        // Three cases: the browser is uninitialized or bound to another account, so it is
        // reinitialized and given 30 s; the right account needs a different page, so it navigates
        // and waits 30 s; or it is already on target but not ready, so it waits only 8 s.
        if (!_browserInitialized || Browser.CoreWebView2 is null || !string.Equals(_currentWebViewAccountId, account.Id, StringComparison.OrdinalIgnoreCase))
        {
            workflow.MarkNavigateRequired(plan);
            workflow.MarkWaitingForPageLoad();
            var initResult = await EnsureBrowserInitializedAsync(account, targetUrl, navigationReason: "auto_reconnect_stream_key").ConfigureAwait(true);
            if (!initResult.Success)
            {
                App.Services.Logger.Info($"AutoReconnect WebStreamKeyRefresh skipped: account browser init failed. TaskId={task.Id}, AccountId={account.Id}, Reason={initResult.Message}");
                return null;
            }

            var readyResult = await WaitForPageReadyAsync(TimeSpan.FromSeconds(30)).ConfigureAwait(true);
            if (!readyResult.Success)
            {
                App.Services.Logger.Info($"AutoReconnect WebStreamKeyRefresh skipped: target page not ready after browser init. TaskId={task.Id}, AccountId={account.Id}, TargetUrl={targetUrl}, Reason={readyResult.Message}");
                return null;
            }
        }
        else if (plan.NavigationRequired)
        {
            workflow.MarkNavigateRequired(plan);
            workflow.MarkWaitingForPageLoad();
            // Dashboard navigation is disallowed here; a false result means the navigation was
            // refused, and the refresh stops.
            var navigationResult = NavigateInitializedBrowser(targetUrl, allowDashboardNavigation: false, reason: "auto_reconnect_stream_key", taskId: task.Id);
            if (!navigationResult)
            {
                App.Services.Logger.Info($"AutoReconnect WebStreamKeyRefresh skipped: target navigation was blocked. TaskId={task.Id}, AccountId={account.Id}, TargetUrl={targetUrl}");
                return null;
            }

            var readyResult = await WaitForPageReadyAsync(TimeSpan.FromSeconds(30)).ConfigureAwait(true);
            if (!readyResult.Success)
            {
                App.Services.Logger.Info($"AutoReconnect WebStreamKeyRefresh skipped: target page not ready after navigation. TaskId={task.Id}, AccountId={account.Id}, TargetUrl={targetUrl}, Reason={readyResult.Message}");
                return null;
            }
        }
        else if (!IsPageReadyForCapture(Browser.Source?.ToString()))
        {
            workflow.MarkWaitingForPageLoad();
            var readyResult = await WaitForPageReadyAsync(TimeSpan.FromSeconds(8)).ConfigureAwait(true);
            if (!readyResult.Success)
            {
                App.Services.Logger.Info($"AutoReconnect WebStreamKeyRefresh skipped: page not ready. TaskId={task.Id}, Reason={readyResult.Message}");
                return null;
            }
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Login state is synced from the extracted session before HasSession is checked, so a
        // logged-out page is still recorded against the account.
        var session = await _sessionExtractor.ExtractAsync(Browser).ConfigureAwait(true);
        await SyncLoginStateAsync(account, browserOpened: true, session).ConfigureAwait(true);
        if (!session.HasSession)
        {
            App.Services.Logger.Info($"AutoReconnect WebStreamKeyRefresh skipped: TikTok session missing. TaskId={task.Id}, AccountId={account.Id}, TargetUrl={targetUrl}");
            return null;
        }

        workflow.MarkPageCapture();
        var refresh = await RefreshStreamKeyFromPageAsync(
            account,
            session,
            workflow,
            targetUrl).ConfigureAwait(true);
        // Success alone is not enough: the info must exist and report CanStartStreaming, otherwise
        // the task gets null.
        if (!refresh.Success || refresh.Info is null || !refresh.Info.CanStartStreaming)
        {
            App.Services.Logger.Info($"AutoReconnect WebStreamKeyRefresh failed. TaskId={task.Id}, Message={refresh.Message}");
            return null;
        }

        App.Services.Logger.Info($"AutoReconnect WebStreamKeyRefresh succeeded. TaskId={task.Id}, WebCapture=True");
        return ToLegacyStreamInfo(refresh.Info);
        }
        finally
        {
            MarkStreamKeyWorkflowInactive(account.Id);
        }
    }

    /// <summary>
    /// DID path. It needs no browser: it rebuilds a session from the account's stored cookies and
    /// asks the DID service for stream info.
    /// </summary>
    private async Task<LegacyStreamInfo?> HandleLegacyDidStreamKeyRefreshOnUiThreadAsync(
        LiveTaskModel task,
        CancellationToken cancellationToken)
    {
        if (!UiDispatcher.CheckAccess())
        {
            App.Services.Logger.Info($"DID stream-key refresh callback blocked because it is not running on the UI thread. TaskId={task.Id}");
            return null;
        }

        cancellationToken.ThrowIfCancellationRequested();
        var account = _viewModel.Accounts.FirstOrDefault(item => string.Equals(item.Id, task.AccountId, StringComparison.OrdinalIgnoreCase));
        if (account is null)
        {
            App.Services.Logger.Info($"AutoReconnect DidStreamKeyRefresh skipped: account missing. TaskId={task.Id}");
            return null;
        }

        // The binding check happens before the workflow is marked active, so accounts without an
        // enabled binding never enter the active set.
        if (!await App.Services.DidStreamKeys.HasEnabledAccountBindingAsync(account, cancellationToken).ConfigureAwait(true))
        {
            App.Services.Logger.Info($"AutoReconnect DidStreamKeyRefresh skipped: DID binding disabled or missing. TaskId={task.Id}, AccountId={account.Id}");
            return null;
        }

        MarkStreamKeyWorkflowActive(account.Id);
        try
        {
            var session = BuildStoredDidSession(account);
            App.Services.Logger.Info($"AutoReconnect DidStreamKeyRefresh started. TaskId={task.Id}, AccountId={account.Id}");
            var result = await App.Services.DidStreamKeys.TryRefreshAsync(account, session, cancellationToken).ConfigureAwait(true);
            if (result.Success && result.Info.CanStartStreaming)
            {
                App.Services.Logger.Info($"AutoReconnect DidStreamKeyRefresh succeeded. TaskId={task.Id}, AccountId={account.Id}, RoomId={result.Info.RoomId}");
                return ToLegacyStreamInfo(result.Info);
            }

            App.Services.Logger.Info($"AutoReconnect DidStreamKeyRefresh failed. TaskId={task.Id}, AccountId={account.Id}, Message={result.Message}");
            return null;
        }
        finally
        {
            MarkStreamKeyWorkflowInactive(account.Id);
        }
    }

    /// <summary>
    /// Builds a session from persisted account fields. CookieCount splits on ';' removing only
    /// empty entries, so "a=1;;b=2" counts 2, while "a=1; " also counts 2 because the trailing
    /// space is kept as an entry.
    /// </summary>
    private static WebViewSessionInfo BuildStoredDidSession(AccountModel account)
    {
        var cookieHeader = account.TikTokCookieHeader ?? string.Empty;
        return new WebViewSessionInfo
        {
            CookieHeader = cookieHeader,
            TikTokSessionId = account.TikTokSessionId,
            TikTokTargetIdc = account.TikTokTargetIdc,
            UserAgent = account.TikTokUserAgent,
            Username = account.Username,
            CurrentUrl = string.Empty,
            CookieCount = string.IsNullOrWhiteSpace(cookieHeader) ? 0 : cookieHeader.Split(';', StringSplitOptions.RemoveEmptyEntries).Length,
            HasLoginCookies = !string.IsNullOrWhiteSpace(cookieHeader),
        };
    }

    /// <summary>
    /// Writes stream info captured from the page into the task manager for its account; events
    /// without an account id are dropped. The try/catch keeps failures from escaping this async
    /// void handler.
    /// </summary>
    private async void StreamCaptureService_StreamInfoCaptured(object? sender, LegacyWebViewStreamInfoCapturedEventArgs e)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(e.AccountId))
            {
                return;
            }

            await App.Services.TaskManager.UpdateAccountStreamInfoAsync(e.AccountId, e.StreamInfo).ConfigureAwait(true);
            App.Services.Logger.Info($"Legacy StreamInfoCaptured writeback applied. AccountId={e.AccountId}, SourceUri={e.SourceUri}");
            await UiDispatcher.InvokeAsync(async () =>
            {
                if (!string.Equals(_viewModel.SelectedAccount?.Id, e.AccountId, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                return true;
            }).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            App.Services.Logger.Error("Legacy StreamInfoCaptured writeback failed.", ex);
        }
    }

    /// <summary>
    /// Applies a username detected in the page to the account currently bound to the browser, but
    /// only when both that account and a UI selection exist and the normalized name passes
    /// IsUsableUsername.
    /// </summary>
    private async void StreamCaptureService_UsernameFound(object? sender, LegacyWebViewUsernameFoundEventArgs e)
    {
        var currentAccount = GetCurrentWebViewAccount();
        if (currentAccount is null)
        {
            return;
        }

        if (_viewModel.SelectedAccount is null)
        {
            return;
        }

        var username = AccountModel.NormalizeUsername(e.Username);
        if (!_liveUrlResolver.IsUsableUsername(username))
        {
            return;
        }

        // No session object is passed, only the username, so login state is synced from the
        // detected name alone.
        await SyncLoginStateAsync(currentAccount, browserOpened: true, null, username);
        // Selection moves to the browser's account, which can change the selected item when
        // another account was selected.
        _viewModel.SelectedAccount = currentAccount;
        RefreshMonitorCdpActiveTask();
        RefreshAccountCards();
    }

    /// <summary>
    /// Refreshing the default collection view makes sorting, filtering and bound card values
    /// re-evaluate; the dispatch is fire-and-forget, so callers do not wait for it.
    /// </summary>
    private void RefreshAccountCards()
    {
        _ = UiDispatcher.InvokeAsync(() =>
            CollectionViewSource.GetDefaultView(_viewModel.Accounts).Refresh());
    }

    /// <summary>
    /// Without an explicit brush the status dot falls back to the WarningBrush resource, which
    /// FindResource throws for if missing.
    /// </summary>
    private void SetBrowserStatus(string text, Brush? brush = null)
    {
        BrowserStatusText.Text = text;
        BrowserStatusDot.Fill = brush ?? (Brush)FindResource("WarningBrush");
    }

    /// <summary>
    /// Shows the live browser and hides the board placeholder; ShowBoardPlaceholder is its inverse.
    /// </summary>
    private void ShowBrowserSurface()
    {
        Browser.Visibility = Visibility.Visible;
        BrowserBoardPlaceholder.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Besides swapping visibility, board mode overwrites the address bar text and status so the UI
    /// no longer shows the hidden browser's URL.
    /// </summary>
    private void ShowBoardPlaceholder()
    {
        Browser.Visibility = Visibility.Collapsed;
        BrowserBoardPlaceholder.Visibility = Visibility.Visible;
        _viewModel.Address = "实时看板";
        SetBrowserStatus("看板模式：后台未打开", (Brush)FindResource("WarningBrush"));
    }
}
