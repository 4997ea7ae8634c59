/*
 * Runs the stream-key refresh and auto-start flow for an account in the main window's embedded
 * WebView, together with login-state sync, proxy changes and authorization revocation. Accounts
 * are kept apart by capturing the current WebView account id, the Browser instance and
 * _browserGeneration before browser awaits and dropping results when any of them changed. A
 * refresh may try a DID provider, then page capture, then a page-snapshot fallback, and records
 * each stage on a StreamKeyRefreshWorkflow. ApplyStreamKeyResultAsync saves the result, tries to
 * start a task bound to the account and shows a summary built from that workflow. Auth revocation
 * events are moved onto the dispatcher, where they stop running tasks and reopen the login dialog.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TikTokLiveControl.App.ViewModels;
using TikTokLiveControl.Core.Models;
using TikTokLiveControl.Core.LegacyModels;
using TikTokLiveControl.Core.Services;
using TikTokLiveControl.App.Converters;
using TikTokLiveControl.Infrastructure;
using TikTokLiveControl.Core.Services.Auth;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace TikTokLiveControl.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// On failure only the workflow summary is shown and nothing is saved. On success the info is
    /// applied, the workflow stage is recorded, an auto-start is attempted and one combined message
    /// box is shown.
    /// </summary>
    private async Task ApplyStreamKeyResultAsync(
        AccountModel account,
        StreamKeyResult result,
        string title,
        StreamKeyRefreshWorkflow workflow)
    {
        if (!result.Success)
        {
            MessageBox.Show(BuildWorkflowSummary(result.Message, workflow, customerBrief: true), title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        _viewModel.ApplyStreamKeyResult(account, result.Info);
        // Must run before BuildWorkflowSummary below, because the customer summary adds its
        // "parameters synced" line only when the StreamInfoSaved stage is present.
        workflow.MarkStreamInfoSaved();
        RefreshAccountCards();
        // Each warning goes on its own line after a leading newline, so warnings "A" and "B" add
        // "\nA\nB" to the message. An empty list adds nothing.
        var warningText = result.Warnings.Count == 0 ? string.Empty : Environment.NewLine + string.Join(Environment.NewLine, result.Warnings);
        // Runs only after the info is applied, so the check on account.RtmpInfo sees the new
        // values. Its text is appended only when it is not blank.
        var autoStartText = await AutoStartTaskAfterStreamKeyAsync(account, title);
        var message = result.Message + warningText;
        if (!string.IsNullOrWhiteSpace(autoStartText))
        {
            message += Environment.NewLine + autoStartText;
        }

        // A successful result still gets the Warning icon when the saved info is not complete.
        MessageBox.Show(BuildWorkflowSummary(message, workflow, customerBrief: true), title, MessageBoxButton.OK, result.Info.IsComplete ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    /// <summary>
    /// The set only ever holds non-blank ids, because blank ids are ignored here and in the two
    /// methods below.
    /// </summary>
    private void MarkStreamKeyWorkflowActive(string accountId)
    {
        if (!string.IsNullOrWhiteSpace(accountId))
        {
            _streamKeyWorkflowAccountIds.Add(accountId);
        }
    }

    private void MarkStreamKeyWorkflowInactive(string accountId)
    {
        if (!string.IsNullOrWhiteSpace(accountId))
        {
            _streamKeyWorkflowAccountIds.Remove(accountId);
        }
    }

    /// <summary>
    /// A blank id is never reported as active.
    /// </summary>
    private bool IsStreamKeyWorkflowActive(string accountId)
    {
        return !string.IsNullOrWhiteSpace(accountId) && _streamKeyWorkflowAccountIds.Contains(accountId);
    }

    /// <summary>
    /// Returns the line appended to the user message. A null RtmpInfo counts as incomplete.
    /// Otherwise the data is reloaded so Tasks reflects the saved stream info, then the method
    /// reports a task that is already starting or pushing, or starts the first startable task bound
    /// to the account.
    /// </summary>
    private async Task<string?> AutoStartTaskAfterStreamKeyAsync(AccountModel account, string sourceName)
    {
        if (account.RtmpInfo?.CanStartStreaming != true)
        {
            App.Services.Logger.Info($"AutoStartAfterStreamKey skipped because stream info is incomplete. AccountId={account.Id}, Source={sourceName}");
            return "已保存推流参数，但参数还不完整，请确认页面已生成推流地址和密钥。";
        }

        await _viewModel.ReloadDataAsync();
        // This list is used only for the log line below. Selection runs its own queries on Tasks.
        var candidateTasks = _viewModel.Tasks
            .Where(task => IsTaskBoundToAccount(task, account.Id))
            .ToList();
        App.Services.Logger.Info(
            $"AutoStartAfterStreamKey candidates. AccountId={account.Id}, Source={sourceName}, " +
            $"TaskCount={candidateTasks.Count}, Tasks={string.Join("|", candidateTasks.Select(task => $"{task.Id}:{GetTaskDisplayName(task)}:{task.Status}:CanStart={task.CanStart}"))}");

        // Checked before looking for a startable task, so a second task is not started while one
        // for this account is in Starting or Pushing.
        var runningTask = _viewModel.Tasks.FirstOrDefault(task => IsTaskBoundToAccount(task, account.Id) && task.Status is LiveTaskStatus.Starting or LiveTaskStatus.Pushing);
        if (runningTask is not null)
        {
            return $"已获取最新推流码，任务“{GetTaskDisplayName(runningTask)}”已经在启动或推流中。";
        }

        var taskToStart = _viewModel.Tasks.FirstOrDefault(task => IsTaskBoundToAccount(task, account.Id) && task.CanStart);
        if (taskToStart is null)
        {
            App.Services.Logger.Info($"AutoStartAfterStreamKey skipped because no startable task was found. AccountId={account.Id}, Source={sourceName}");
            return "已获取最新推流码，但没有找到该账号可启动的任务。请先保存任务配置。";
        }

        App.Services.Logger.Info($"AutoStartAfterStreamKey starting task. AccountId={account.Id}, TaskId={taskToStart.Id}, Source={sourceName}");
        await _viewModel.StartTaskAfterStreamKeyAsync(taskToStart);
        return $"已自动启动任务“{GetTaskDisplayName(taskToStart)}”。";
    }

    /// <summary>
    /// Matching ignores case. A blank account id never matches, even a task whose AccountId is also
    /// blank.
    /// </summary>
    private static bool IsTaskBoundToAccount(LiveTaskModel task, string accountId)
    {
        return !string.IsNullOrWhiteSpace(accountId) &&
               string.Equals(task.AccountId, accountId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Uses Name, then TaskName, then a fixed default label when both are blank.
    /// </summary>
    private static string GetTaskDisplayName(LiveTaskModel task)
    {
        if (!string.IsNullOrWhiteSpace(task.Name))
        {
            return task.Name;
        }

        if (!string.IsNullOrWhiteSpace(task.TaskName))
        {
            return task.TaskName;
        }

        return "直播任务";
    }

    /// <summary>
    /// Saving the dialog copies the profile and its DisplayStatus onto the account. For the account
    /// loaded in the WebView, the browser is also reset, the address is set to its open URL without
    /// navigating, and the status asks the user to reopen.
    /// </summary>
    private async void OpenProxy_Click(object sender, RoutedEventArgs e)
    {
        var account = ResolveAccountFromActionSender(sender);
        if (account is null)
        {
            MessageBox.Show("请先选择账号。", "网络设置", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var proxyWindow = new ProxySettingsWindow(account)
        {
            Owner = this
        };
        if (proxyWindow.ShowDialog() == true)
        {
            account.ProxyProfile = proxyWindow.SavedProfile;
            account.ProxyName = proxyWindow.SavedProfile.DisplayStatus;
            RefreshAccountCards();
            // Other accounts only get their cards refreshed, and their browser is left as it is.
            if (IsCurrentWebViewAccount(account))
            {
                await ResetBrowserAfterProxySettingsChangedAsync(account.Id);
                _viewModel.Address = BuildAccountOpenUrl(account);
                SetBrowserStatus(ProxySettingsSavedReopenMessage, (Brush)FindResource("WarningBrush"));
                account.Status = ProxySettingsSavedReopenMessage;
                RefreshAccountCards();
                App.Services.Logger.Info($"WebViewProxy SettingsSaved accountId={account.Id}, stage=SaveNetwork, browserReset=true, autoOpen=false");
            }
        }
    }

    /// <summary>
    /// Checks a Button's CommandParameter first, then a MenuItem's CommandParameter, then any
    /// element's DataContext. A Button whose parameter is not an account falls through to its
    /// DataContext, because a Button is also a FrameworkElement.
    /// </summary>
    private static AccountModel? ResolveAccountFromActionSender(object sender)
    {
        return sender is Button button && button.CommandParameter is AccountModel buttonAccount
            ? buttonAccount
            : (sender as MenuItem)?.CommandParameter as AccountModel ??
              (sender as FrameworkElement)?.DataContext as AccountModel;
    }

    /// <summary>
    /// A session passed in is used as is. Otherwise one is extracted when the WebView core exists.
    /// After every browser await, the snapshot check stops the write when the account, browser or
    /// generation changed.
    /// </summary>
    private async Task SyncLoginStateAsync(AccountModel account, bool browserOpened = true, WebViewSessionInfo? extracted = null, string? usernameOverride = null)
    {
        try
        {
            var generation = _browserGeneration;
            var browser = Browser;
            if (!IsCurrentWebViewAccount(account))
            {
                App.Services.Logger.Info($"Account isolation guard skipped login-state writeback. CurrentWebViewAccountId={_currentWebViewAccountId}, TargetAccountId={account.Id}");
                return;
            }

            var session = extracted;
            if (session is null && browser.CoreWebView2 is not null)
            {
                session = await _sessionExtractor.ExtractAsync(browser);
            }

            if (!IsCurrentBrowserSnapshot(account, browser, generation))
            {
                App.Services.Logger.Info($"Account isolation guard skipped stale login-state sync. AccountId={account.Id}, snapshotGeneration={generation}, currentGeneration={_browserGeneration}");
                return;
            }

            var currentUrl = browser.Source?.ToString() ?? string.Empty;
            await TryGetDocumentTitleAsync(browser, generation);
            // Checked again because awaiting the title script lets an account switch or browser
            // reset happen in between.
            if (!IsCurrentBrowserSnapshot(account, browser, generation))
            {
                return;
            }

            // Candidates are checked in this order: override, session username, current URL. A
            // stored username that differs still wins inside ResolveLoginUsername.
            var username = ResolveLoginUsername(account, usernameOverride, session?.Username, currentUrl);
            var hasVerifiedUsername = _liveUrlResolver.IsUsableUsername(username);
            // The login counts as verified only when the page is a profile path containing
            // "tiktok.com/@".
            var isVerifiedLoggedIn = currentUrl.Contains("tiktok.com/@", StringComparison.OrdinalIgnoreCase);

            // hasSession needs both a session flag from the page and a usable username, so a
            // cookie-only page is not stored as a session.
            var snapshot = await App.Services.Accounts.UpdateLoginStateAsync(
                account.Id,
                browserOpened,
                hasCookies: session?.HasCookies == true,
                hasSession: session?.HasSession == true && hasVerifiedUsername,
                isVerifiedLoggedIn: isVerifiedLoggedIn,
                username: username,
                tikTokSessionId: session?.TikTokSessionId,
                tikTokTargetIdc: session?.TikTokTargetIdc,
                tikTokCookies: session?.CookieHeader,
                csrfToken: session?.CsrfToken,
                userAgent: session?.UserAgent);

            account.Status = snapshot.StatusText;
            account.Username = snapshot.Username;
            account.DisplayName = snapshot.DisplayName;
            account.Remark = snapshot.Remark;
            account.LastLoginTime = snapshot.LastLoginTime;
            // The pending new-account marker is cleared only when the stored username matches the
            // verified one for that same pending account.
            if (hasVerifiedUsername &&
                !string.IsNullOrWhiteSpace(snapshot.Username) &&
                string.Equals(snapshot.Username, username, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(_pendingNewAccountLoginId, account.Id, StringComparison.OrdinalIgnoreCase))
            {
                _pendingNewAccountLoginId = string.Empty;
            }
            // Exceptions are logged and not rethrown, so callers go on as if the sync finished.
            // Disposal during an account switch is logged as info rather than as an error.
            RefreshAccountCards();
        }
        catch (ObjectDisposedException ex)
        {
            App.Services.Logger.Info($"Login state sync skipped because the WebView was disposed during account switch. AccountId={account.Id}, message={ex.Message}");
        }
        catch (Exception ex)
        {
            App.Services.Logger.Error("Login state sync failed. AccountId=" + account.Id, ex);
        }
    }

    private async Task<StreamKeyNavigationPlan> PrepareNavigationAsync(AccountModel account)
    {
        if (!IsCurrentWebViewAccount(account))
        {
            App.Services.Logger.Info($"Account isolation guard skipped stream-key navigation preparation. CurrentWebViewAccountId={_currentWebViewAccountId}, TargetAccountId={account.Id}");
            return new StreamKeyNavigationPlan { MissingLegacyDetail = "AccountMismatch" };
        }

        // The browser and generation are captured before the awaits, so a switch or reset during
        // them ends with the same mismatch plan instead of saving another account's page state.
        var generation = _browserGeneration;
        var browser = Browser;
        // Loaded before the staleness check below, so a stale call still pays for the catalog load
        // but then discards it.
        var catalog = await App.Services.StreamKeyNavigation.LoadCatalogAsync();
        var currentUrl = browser.Source?.ToString() ?? string.Empty;
        var session = browser.CoreWebView2 is null ? null : await _sessionExtractor.ExtractAsync(browser);
        // Same test as IsCurrentBrowserSnapshot except that a null CoreWebView2 is allowed, so a
        // browser without a core still gets a plan from its URL.
        if (!ReferenceEquals(browser, Browser) || generation != _browserGeneration || !IsCurrentWebViewAccount(account))
        {
            App.Services.Logger.Info($"Account isolation guard skipped stale stream-key navigation preparation. AccountId={account.Id}, snapshotGeneration={generation}, currentGeneration={_browserGeneration}");
            return new StreamKeyNavigationPlan { MissingLegacyDetail = "AccountMismatch" };
        }

        // No override here, so the candidates are the session username and then the current URL.
        var username = ResolveLoginUsername(account, session?.Username, currentUrl);
        var hasVerifiedUsername = _liveUrlResolver.IsUsableUsername(username);
        // Login state is persisted only when a usable username was found. Otherwise the account is
        // left unchanged and a plan is still built.
        if (hasVerifiedUsername)
        {
            var snapshot = await App.Services.Accounts.UpdateLoginStateAsync(
                account.Id,
                isBrowserOpened: true,
                hasCookies: session?.HasCookies == true,
                hasSession: session?.HasSession == true && hasVerifiedUsername,
                isVerifiedLoggedIn: currentUrl.Contains("tiktok.com/@", StringComparison.OrdinalIgnoreCase),
                username,
                tikTokSessionId: session?.TikTokSessionId,
                tikTokTargetIdc: session?.TikTokTargetIdc,
                tikTokCookies: session?.CookieHeader,
                csrfToken: session?.CsrfToken,
                userAgent: session?.UserAgent);
            account.Status = snapshot.StatusText;
            account.Username = snapshot.Username;
            account.DisplayName = snapshot.DisplayName;
            account.Remark = snapshot.Remark;
            account.LastLoginTime = snapshot.LastLoginTime;
        }

        return App.Services.StreamKeyNavigation.BuildPlan(account, currentUrl, catalog.Candidates);
    }

    /// <summary>
    /// Navigates, then waits up to 30 seconds. On timeout it returns the wait's failure without
    /// syncing. When the page is ready it syncs login state before reporting success.
    /// </summary>
    private async Task<BrowserInitResult> NavigateAndWaitForLiveCenterAsync(AccountModel account, string targetUrl)
    {
        NavigateBrowser(targetUrl);
        var pageReady = await WaitForPageReadyAsync(TimeSpan.FromSeconds(30));
        if (!pageReady.Success)
        {
            return pageReady;
        }

        await SyncLoginStateAsync(account, browserOpened: true);
        return BrowserInitResult.Ok();
    }

    /// <summary>
    /// Polls every 250 ms against a local-clock deadline, so a 30-second timeout gives roughly 120
    /// checks. The failure result never flags a missing runtime.
    /// </summary>
    private async Task<BrowserInitResult> WaitForPageReadyAsync(TimeSpan timeout)
    {
        var deadline = DateTimeOffset.Now + timeout;
        while (DateTimeOffset.Now < deadline)
        {
            var currentUrl = Browser.Source?.ToString();
            if (IsPageReadyForCapture(currentUrl))
            {
                return BrowserInitResult.Ok();
            }

            await Task.Delay(250);
        }

        return BrowserInitResult.Fail("Waiting for navigation to complete. It will retry shortly.", runtimeMissing: false);
    }

    /// <summary>
    /// With the default skipDidRetry true, the DID step is skipped and the method goes straight to
    /// page capture and then to the snapshot fallback. Every exit records success or failure on the
    /// workflow.
    /// </summary>
    private async Task<StreamKeyResult> RefreshStreamKeyFromPageAsync(
        AccountModel account,
        WebViewSessionInfo? session,
        StreamKeyRefreshWorkflow workflow,
        string targetUrl,
        bool skipDidRetry = true)
    {
        if (!skipDidRetry)
        {
            var didBinding = await App.Services.DidStreamKeys.DescribeAccountBindingAsync(account);
            workflow.Messages.Add(didBinding);

            workflow.Messages.Add("正在优先尝试 DID 取码...");
            var didResult = await App.Services.DidStreamKeys.TryRefreshAsync(account, session);
            // DID is used only when it succeeds and also yields info that can start streaming. The
            // info is saved in the legacy format with DidProvider as the method, and the returned
            // Info is read back from the reloaded account.
            if (didResult.Success && didResult.Info.CanStartStreaming)
            {
                await App.Services.TaskManager.UpdateAccountStreamInfoAsync(account.Id, ToLegacyStreamInfo(didResult.Info), default, StreamKeyMethod.DidProvider);
                await _viewModel.ReloadAccountStreamInfoAsync(account);
                workflow.MarkSuccess("DID取码成功，已同步推流参数。");
                return new StreamKeyResult
                {
                    Success = true,
                    Message = "DID取码成功，已同步推流参数。",
                    Info = account.RtmpInfo,
                    RawJsonSummary = didResult.RawJsonSummary,
                    Warnings = didResult.Warnings,
                    CachedPayload = didResult.CachedPayload
                };
            }

            workflow.Messages.Add("DID取码未命中，继续从开播页面获取：" + NormalizeDidFailureMessage(didResult.Message));
            // Recording Unavailable lets the customer summary explain that the page fallback was
            // tried after DID.
            workflow.MarkUnavailable(didResult.Message);
        }

        var captureResult = await _streamCaptureService.CaptureAsync(Browser, account, targetUrl, 20000);
        // Both a successful capture and valid stream info are needed before the capture is saved
        // through TaskManager.
        if (captureResult.Success && captureResult.StreamInfo.IsValid)
        {
            await App.Services.TaskManager.UpdateAccountStreamInfoAsync(account.Id, captureResult.StreamInfo, default);
            await _viewModel.ReloadAccountStreamInfoAsync(account);

            workflow.MarkSuccess("已获取推流参数。");
            return new StreamKeyResult
            {
                Success = true,
                Message = "已获取推流参数。",
                Info = account.RtmpInfo
            };
        }

        // The snapshot is taken from the same Browser and parsed by the StreamKeys service
        // together with the session and the current URL.
        workflow.MarkPageSnapshotFallback(captureResult.Message);
        var pageSnapshot = await _sessionExtractor.CapturePageSnapshotAsync(Browser);
        var snapshotResult = await App.Services.StreamKeys.RefreshByWebViewAsync(
            account,
            session,
            pageSnapshot,
            Browser.Source?.ToString() ?? string.Empty);
        // On this path the account's stream info is only reloaded, and the service's own result is
        // returned unchanged.
        if (snapshotResult.Success)
        {
            await _viewModel.ReloadAccountStreamInfoAsync(account);

            workflow.MarkSuccess(snapshotResult.Message);
            return snapshotResult;
        }

        // The failure text depends on whether a username resolves, and it replaces the service's
        // message on the returned result.
        var username = ResolveCurrentUsername(account);
        var customerMessage = string.IsNullOrWhiteSpace(username)
            ? "未识别到 TikTok 用户名。请先确认账号已登录 TikTok，再获取推流码。"
            : $"已打开 TikTok 开播取码页面，但未检测到推流信息。请确认 @{username} 有直播权限，并且页面已进入开播取码步骤。";

        workflow.MarkFailure(customerMessage);
        snapshotResult.Message = customerMessage;
        return snapshotResult;
    }

    /// <summary>
    /// FullUrl keeps FullPushUrl when it is set and otherwise joins the URL and key. CaptureTime is
    /// the local time of the conversion, not of the capture.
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

    /// <summary>
    /// Any one of the three load signals is enough. The URL must also not be a blocked intermediate
    /// page.
    /// </summary>
    private bool IsPageReadyForCapture(string? url)
    {
        if (!_pageLoaded && !_domReady && _lastDomReadyAt is null)
        {
            return false;
        }

        return !App.Services.StreamKeyNavigation.IsBlockedIntermediateUrl(url);
    }

    /// <summary>
    /// A blank current id means no account matches. Matching ignores case.
    /// </summary>
    private bool IsCurrentWebViewAccount(AccountModel account)
    {
        return !string.IsNullOrWhiteSpace(_currentWebViewAccountId) &&
               string.Equals(_currentWebViewAccountId, account.Id, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns null when no account is loaded or the loaded id is not in Accounts.
    /// </summary>
    private AccountModel? GetCurrentWebViewAccount()
    {
        if (string.IsNullOrWhiteSpace(_currentWebViewAccountId))
        {
            return null;
        }

        return _viewModel.Accounts.FirstOrDefault(account =>
            string.Equals(account.Id, _currentWebViewAccountId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// All four conditions must hold. A browser replaced, regenerated or left without a core makes
    /// the snapshot stale.
    /// </summary>
    private bool IsCurrentBrowserSnapshot(AccountModel account, Microsoft.Web.WebView2.Wpf.WebView2 browser, int generation)
    {
        return ReferenceEquals(browser, Browser) &&
               generation == _browserGeneration &&
               IsCurrentWebViewAccount(account) &&
               browser.CoreWebView2 is not null;
    }

    /// <summary>
    /// Candidates are the stored username, the current browser URL, then the extras in order.
    /// Picking among them is left to the resolver.
    /// </summary>
    private string ResolveCurrentUsername(AccountModel account, params string?[] extraCandidates)
    {
        var candidates = new List<string?> { account.Username, Browser.Source?.ToString() };
        candidates.AddRange(extraCandidates);
        return _liveUrlResolver.ResolveUsername(account, candidates.ToArray());
    }

    /// <summary>
    /// Walks the candidates in order. While this account is the pending new login, TikTok profile
    /// URLs are skipped. The first usable name is returned when nothing is stored or it equals the
    /// stored name. For stored "alice" with candidates "bob" and "alice", "bob" is logged and
    /// skipped and "alice" is returned. If nothing matches, the stored name is returned.
    /// </summary>
    private string ResolveLoginUsername(AccountModel account, params string?[] candidates)
    {
        var stored = AccountModel.NormalizeUsername(account.Username);
        foreach (var candidate in candidates)
        {
            if (string.Equals(_pendingNewAccountLoginId, account.Id, StringComparison.OrdinalIgnoreCase) &&
                Uri.TryCreate(candidate, UriKind.Absolute, out var candidateUri) &&
                candidateUri.Host.Contains("tiktok.com", StringComparison.OrdinalIgnoreCase) &&
                candidateUri.AbsolutePath.Contains("/@", StringComparison.OrdinalIgnoreCase))
            {
                App.Services.Logger.Info($"Pending new-account login ignored URL username candidate. AccountId={account.Id}, Candidate={candidate}");
                continue;
            }

            var extracted = _liveUrlResolver.ExtractUsername(candidate);
            if (!_liveUrlResolver.IsUsableUsername(extracted))
            {
                continue;
            }

            if (string.IsNullOrWhiteSpace(stored) ||
                string.Equals(stored, extracted, StringComparison.OrdinalIgnoreCase))
            {
                return extracted;
            }

            App.Services.Logger.Info($"Login username candidate ignored because account already has a different username. AccountId={account.Id}, Stored={stored}, Candidate={extracted}");
        }

        return stored;
    }

    /// <summary>
    /// Blank counts as a placeholder. So does a trimmed value equal to, or starting with, either of
    /// the two literals; for example "账号 3" returns true.
    /// </summary>
    private static bool ShouldReplacePlaceholderName(string? displayName)
    {
        if (string.IsNullOrWhiteSpace(displayName))
        {
            return true;
        }

        var value = displayName.Trim();
        return value.Equals("账号", StringComparison.OrdinalIgnoreCase) ||
               value.StartsWith("账号 ", StringComparison.OrdinalIgnoreCase) ||
               value.StartsWith("账号", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("璀﹀彿", StringComparison.OrdinalIgnoreCase) ||
               value.StartsWith("璀﹀彿 ", StringComparison.OrdinalIgnoreCase) ||
               value.StartsWith("璀﹀彿", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Passes the current browser and generation, so only a missing core makes it return empty
    /// before the script runs.
    /// </summary>
    private Task<string> TryGetDocumentTitleAsync()
    {
        return TryGetDocumentTitleAsync(Browser, _browserGeneration);
    }

    /// <summary>
    /// ExecuteScriptAsync returns JSON, so the title is deserialized into a plain string. A stale
    /// browser, a missing core, disposal or any script error all give an empty string.
    /// </summary>
    private async Task<string> TryGetDocumentTitleAsync(Microsoft.Web.WebView2.Wpf.WebView2 browser, int generation)
    {
        if (!ReferenceEquals(browser, Browser) || generation != _browserGeneration || browser.CoreWebView2 is null)
        {
            return string.Empty;
        }

        try
        {
            var raw = await browser.ExecuteScriptAsync("document.title || ''");
            // Checked again after the await because an account switch can replace the browser
            // while the script runs.
            if (!ReferenceEquals(browser, Browser) || generation != _browserGeneration)
            {
                return string.Empty;
            }

            return JsonSerializer.Deserialize<string>(raw) ?? string.Empty;
        }
        catch (ObjectDisposedException)
        {
            return string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Decided from the status text alone, with ordinal matching, so a status worded any other way
    /// counts as not opened.
    /// </summary>
    private static bool IsAccountBrowserOpened(AccountModel account)
    {
        return account.Status.Contains("已打开", StringComparison.Ordinal) ||
               account.Status.Contains("已检测到登录态", StringComparison.Ordinal) ||
               account.Status.Contains("Login detected", StringComparison.Ordinal);
    }

    /// <summary>
    /// The full form lists the workflow messages and then the message, unless an identical line is
    /// already there, and drops blank lines.
    /// </summary>
    private static string BuildWorkflowSummary(string? message, StreamKeyRefreshWorkflow workflow, bool customerBrief = false)
    {
        if (customerBrief)
        {
            return BuildCustomerWorkflowSummary(message, workflow);
        }

        var lines = new List<string>();
        lines.AddRange(workflow.Messages);
        if (!string.IsNullOrWhiteSpace(message) && !lines.Contains(message, StringComparer.Ordinal))
        {
            lines.Add(message);
        }

        return string.Join(Environment.NewLine, lines.Where(line => !string.IsNullOrWhiteSpace(line)));
    }

    /// <summary>
    /// Starts with the message, or the workflow's failure reason when the message is blank. It then
    /// adds either the synced line or the DID-fallback line, adds a login reminder when a target
    /// URL is set, and removes duplicate lines.
    /// </summary>
    private static string BuildCustomerWorkflowSummary(string? message, StreamKeyRefreshWorkflow workflow)
    {
        var lines = new List<string>();
        var primary = string.IsNullOrWhiteSpace(message) ? workflow.FailureReason : message.Trim();
        if (!string.IsNullOrWhiteSpace(primary))
        {
            lines.Add(primary);
        }

        if (workflow.HasStage(StreamKeyRefreshStage.StreamInfoSaved))
        {
            lines.Add("推流参数已同步到当前账号，可以直接启动直播任务。");
        }
        else if (workflow.DidAttempted && workflow.HasStage(StreamKeyRefreshStage.Unavailable))
        {
            lines.Add("DID 暂未直接返回参数，软件已自动尝试开播页面获取。");
        }

        if (!string.IsNullOrWhiteSpace(workflow.TargetUrl))
        {
            lines.Add("请确认当前账号已登录，并且已进入 TikTok 开播取码页面。");
        }

        return string.Join(Environment.NewLine, lines.Distinct(StringComparer.Ordinal).Where(line => !string.IsNullOrWhiteSpace(line)));
    }

    /// <summary>
    /// A missing runtime shows a fixed install prompt instead of the result's own message.
    /// </summary>
    private void ShowBrowserError(BrowserInitResult result, string title)
    {
        MessageBox.Show(
            result.RuntimeMissing ? "未检测到 WebView2 Runtime，请安装后重试。" : result.Message,
            title,
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
    }

    /// <summary>
    /// The flag turns away any revocation that arrives while one is being handled. It is set before
    /// the dispatcher call and cleared in finally, even if handling throws.
    /// </summary>
    private void AuthSession_AuthorizationRevoked(AuthState state)
    {
        if (_handlingAuthRevocation)
        {
            return;
        }

        _handlingAuthRevocation = true;
        _ = Dispatcher.InvokeAsync(async () =>
        {
            try
            {
                await HandleAuthRevokedOnUiAsync(state);
            }
            finally
            {
                _handlingAuthRevocation = false;
            }
        });
    }

    /// <summary>
    /// Tasks are stopped before the license and data refresh, and the login dialog comes last. A
    /// blank state message is replaced by a default one.
    /// </summary>
    private async Task HandleAuthRevokedOnUiAsync(AuthState state)
    {
        await StopProtectedTasksAsync(state.Message);
        _viewModel.RefreshLicenseState();
        await _viewModel.ReloadDataAsync();
        await ReturnToLoginAsync(string.IsNullOrWhiteSpace(state.Message)
            ? "账号授权已失效，请重新登录。"
            : state.Message);
    }

    /// <summary>
    /// Copies the matching tasks with ToList before stopping them, so status changes do not alter
    /// the loop. Crashed and Reconnecting tasks are included. A failure on one task is logged and
    /// the loop moves on to the next.
    /// </summary>
    private async Task StopProtectedTasksAsync(string reason)
    {
        var runningTasks = _viewModel.Tasks
            .Where(task => task.Status is LiveTaskStatus.Starting or LiveTaskStatus.Pushing or LiveTaskStatus.Crashed or LiveTaskStatus.Reconnecting)
            .ToList();
        foreach (var task in runningTasks)
        {
            try
            {
                await App.Services.Tasks.StopTaskAsync(task.Id);
                await App.Services.Tasks.SetStatusAsync(task.Id, LiveTaskStatus.AuthRevoked, "账号授权已失效：" + reason);
            }
            catch (Exception ex)
            {
                App.Services.Logger.Error("Failed to stop task after auth revocation. TaskId=" + task.Id, ex);
            }
        }
    }

    /// <summary>
    /// The heartbeat is stopped before the modal dialog. A successful login reloads state, while a
    /// cancelled dialog closes the window and shuts down the application.
    /// </summary>
    private async Task ReturnToLoginAsync(string message)
    {
        App.Services.AuthSession.StopHeartbeat();
        var loginWindow = new LoginWindow(message)
        {
            Owner = this
        };
        var loggedIn = loginWindow.ShowDialog() == true;
        if (loggedIn)
        {
            _viewModel.RefreshLicenseState();
            await _viewModel.ReloadDataAsync();
            return;
        }

        Close();
        System.Windows.Application.Current.Shutdown();
    }

    /// <summary>
    /// The legacy gate checks only the local license state. Otherwise the auth session is checked,
    /// license state is refreshed either way, and the message shown on failure comes from the
    /// current auth state or a default.
    /// </summary>
    private async Task<bool> EnsureAuthorizedForProtectedActionAsync(string actionName)
    {
        if (IsLegacyLicenseGateEnabled())
        {
            _viewModel.RefreshLicenseState();
            if (_viewModel.LicenseState.IsValid)
            {
                return true;
            }

            MessageBox.Show($"旧授权未验证，无法{actionName}。", "授权不可用", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        var authorized = await App.Services.AuthSession.EnsureAuthorizedAsync();
        _viewModel.RefreshLicenseState();
        if (authorized)
        {
            return true;
        }

        var message = App.Services.AuthSession.CurrentState.Message;
        MessageBox.Show(
            string.IsNullOrWhiteSpace(message) ? "账号授权不可用，请重新登录或检查订阅状态。" : message,
            "账号授权不可用",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
        return false;
    }
}
