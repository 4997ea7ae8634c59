/*
 * Handles the main window's account, task and stream-key actions. Each click handler picks a
 * target account from the sender or the current selection, then opens a modal dialog or the
 * embedded browser, and reloads view-model state only when the dialog confirms. Stream keys come
 * from one of two paths. The DID path checks the stored device id and calls the DID stream-key
 * service using the account's saved cookies. The web path makes sure the WebView session is ready,
 * navigates to the live centre or waits for the page, then captures the key from the page. Both
 * paths record progress and failure text on a StreamKeyRefreshWorkflow, which feeds the summary
 * dialog, and raw error text is rewritten into user-facing messages before display.
 */
using System;
using System.Diagnostics;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using TikTokLiveControl.App.ViewModels;
using TikTokLiveControl.Core.Models;
using Microsoft.Web.WebView2.Core;

namespace TikTokLiveControl.App;

public partial class MainWindow
{
    /// <summary>
    /// Releases every task lease when the user logs out, capped at two seconds so logout cannot
    /// hang on the lease service. A timeout is logged at info level and any other exception as an
    /// error, so this method never throws to its caller.
    /// </summary>
    private static async Task ReleaseTaskLeasesForAccountLogoutAsync()
    {
        try
        {
            // The token cancels after two seconds. If the release call observes it, that surfaces
            // as the OperationCanceledException caught below. The source is disposed when the try
            // block exits.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            await App.Services.TaskLeases.ReleaseAllForShutdownAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
            App.Services.Logger.Info("Task lease release on account logout timed out.");
        }
        catch (Exception ex)
        {
            App.Services.Logger.Error("Task lease release on account logout failed.", ex);
        }
    }

    private void OpenOfficialWebsite_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute is required so the address is handed to the shell's default handler
        // rather than treated as an executable path.
        Process.Start(new ProcessStartInfo("https://www.vendor-site.example")
        {
            UseShellExecute = true
        });
    }
    private async void OpenAccountCenter_Click(object sender, RoutedEventArgs e)
    {
        // The state is captured before the dialog opens. Only a change from signed-in to
        // signed-out while the dialog was open triggers revocation handling; a user who was
        // already signed out does not.
        var wasAuthenticated = App.Services.AuthSession.CurrentState.IsAuthenticated;
        new AccountCenterWindow { Owner = this }.ShowDialog();
        // The licence state is refreshed whatever the dialog returned, because its result is not
        // checked here.
        _viewModel.RefreshLicenseState();
        // Logging out in the account centre ends the session: nothing may keep pushing without it.
        if (wasAuthenticated && !App.Services.AuthSession.CurrentState.IsAuthenticated)
        {
            await HandleAuthRevokedOnUiAsync(App.Services.AuthSession.CurrentState);
        }
    }
    private void OpenDiagnosticLog_Click(object sender, RoutedEventArgs e)
    {
        new DiagnosticLogWindow { Owner = this }.ShowDialog();
    }
    private async void OpenStreamKeyWindow_Click(object sender, RoutedEventArgs e)
    {
        // Menu items can carry their own account. When the sender resolves to none, the currently
        // selected account is used instead.
        var account = ResolveAccountFromActionSender(sender) ?? _viewModel.SelectedAccount;
        if (account is null)
        {
            MessageBox.Show("请先选择账号。", "推流码", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // ShowDialog returns bool?, so only an explicit true reloads stream info. Cancelling or
        // closing leaves the shown values as they were.
        if (new StreamKeyWindow(account) { Owner = this }.ShowDialog() == true)
        {
            await _viewModel.ReloadAccountStreamInfoAsync(account);
        }
    }
    private async void OpenAuthorization_Click(object sender, RoutedEventArgs e)
    {
        var window = new AuthorizationWindow { Owner = this };
        // Activation counts if the dialog returned true or the window set ActivationSucceeded. A
        // user who activated and then closed the window some other way still gets the verification
        // step.
        var activated = window.ShowDialog() == true || window.ActivationSucceeded;
        _viewModel.RefreshLicenseState();
        if (activated)
        {
            // The licence state is refreshed once before verification, so the local activation
            // shows at once, and again afterwards to reflect the verified result.
            await App.Services.License.VerifyAsync();
            _viewModel.RefreshLicenseState();
        }
    }
    private void OpenAiSettings_Click(object sender, RoutedEventArgs e)
    {
        var window = new AiSettingsWindow { Owner = this };
        window.ShowDialog();
    }
    private void OpenVideoProcessing_Click(object sender, RoutedEventArgs e)
    {
        // Keeps a single modeless instance. If one is still visible, it is brought to the front
        // instead of opening a second.
        if (_videoProcessingWindow is { IsVisible: true })
        {
            _videoProcessingWindow.Activate();
            return;
        }

        _videoProcessingWindow = new VideoProcessingWindow
        {
            Owner = this
        };
        // Clearing the field on close releases the closed window. The next click then builds a
        // fresh instance rather than keeping the old reference.
        _videoProcessingWindow.Closed += (_, _) => _videoProcessingWindow = null;
        _videoProcessingWindow.Show();
    }
    private async void OpenTaskConfig_Click(object sender, RoutedEventArgs e)
    {
        // The licence state is refreshed first so the authorization and quota checks below use
        // current values.
        _viewModel.RefreshLicenseState();
        if (!await EnsureAuthorizedForProtectedActionAsync("新建任务"))
        {
            return;
        }

        // MaxStreamingTasks is nullable, and the `is > 0` pattern treats null or 0 as no limit.
        // For example, a limit of 3 with 3 tasks blocks creation; with 2 tasks it proceeds.
        if (_viewModel.LicenseState.MaxStreamingTasks is > 0 && _viewModel.Tasks.Count >= _viewModel.LicenseState.MaxStreamingTasks)
        {
            MessageBox.Show("当前任务数量已达到账号额度。", "任务额度", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Only accounts that the task service does not report as occupied are offered. With none
        // free, no dialog opens.
        var availableAccounts = _viewModel.Accounts
            .Where(account => !App.Services.Tasks.IsAccountOccupied(account.Id))
            .ToList();
        if (availableAccounts.Count == 0)
        {
            MessageBox.Show("没有可用账号。请先新增账号，或先删除当前账号已绑定的任务后再试。", "创建任务", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var window = new TaskConfigWindow(availableAccounts, _viewModel.LicenseState, _viewModel.Tasks.Count) { Owner = this };
        // Data is reloaded only when the dialog confirmed and actually produced a task.
        if (window.ShowDialog() == true && window.CreatedTask is not null)
        {
            await _viewModel.ReloadDataAsync();
            _viewModel.RefreshLicenseState();
        }
    }
    private async void EditTask_Click(object sender, RoutedEventArgs e)
    {
        // Both buttons and menu items carry the task in CommandParameter. Any other sender or
        // parameter, including null, is ignored.
        if (((sender as Button)?.CommandParameter ?? (sender as MenuItem)?.CommandParameter) is not LiveTaskModel task)
        {
            return;
        }

        // Unlike creation, editing offers all accounts rather than only free ones, and runs no
        // authorization or quota check first.
        var window = new TaskConfigWindow(_viewModel.Accounts, _viewModel.LicenseState, _viewModel.Tasks.Count, task) { Owner = this };
        if (window.ShowDialog() == true)
        {
            await _viewModel.ReloadDataAsync();
            _viewModel.RefreshLicenseState();
        }
    }
    private void OpenTaskMoreMenu_Click(object sender, RoutedEventArgs e)
    {
        OpenButtonMenu(sender);
    }
    private void OpenAccountMoreMenu_Click(object sender, RoutedEventArgs e)
    {
        OpenButtonMenu(sender);
    }
    private void OpenToolMoreMenu_Click(object sender, RoutedEventArgs e)
    {
        OpenButtonMenu(sender);
    }
    private void OpenParameterCopyMenu_Click(object sender, RoutedEventArgs e)
    {
        OpenButtonMenu(sender);
    }
    /// <summary>
    /// Opens a button's context menu on a normal click. Setting PlacementTarget first positions the
    /// menu against that button. A sender that is not a Button, or a button without a menu, does
    /// nothing.
    /// </summary>
    private static void OpenButtonMenu(object sender)
    {
        if (sender is not Button button || button.ContextMenu is null)
        {
            return;
        }

        button.ContextMenu.PlacementTarget = button;
        button.ContextMenu.IsOpen = true;
    }
    private async void OpenShop_Click(object sender, RoutedEventArgs e)
    {
        var account = ResolveAccountFromActionSender(sender);
        if (account is null)
        {
            MessageBox.Show("请先选择账号。", "直播看板", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The account is selected and the monitor target refreshed before browser initialization,
        // so the dashboard opens for this account.
        _viewModel.SelectedAccount = account;
        RefreshMonitorCdpActiveTask();
        LogDashboardNavigationDecision("dashboard_open_requested_by_user", account.Id, string.Empty, "open_shop_menu", LiveProductDashboardUrl);
        // allowDashboardNavigation lets initialization load the dashboard address. Any failure is
        // reported through ShowBrowserError under the dashboard title.
        var init = await EnsureBrowserInitializedAsync(account, LiveProductDashboardUrl, allowDashboardNavigation: true, navigationReason: "dashboard_open_requested_by_user");
        if (!init.Success)
        {
            ShowBrowserError(init, "直播看板");
        }
    }
    private async void RefreshAccountName_Click(object sender, RoutedEventArgs e)
    {
        var account = ResolveAccountFromActionSender(sender) ?? _viewModel.SelectedAccount;
        if (account is null)
        {
            MessageBox.Show("请先选择账号。", "刷新账号名称", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The name is read from the live page, so the WebView must already show this account and
        // be initialized. Otherwise the user is asked to open the page first.
        if (!IsCurrentWebViewAccount(account) || Browser.CoreWebView2 is null)
        {
            MessageBox.Show("请先打开这个账号的 TikTok 页面，再刷新账号名称。", "刷新账号名称", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        await SyncLoginStateAsync(account, browserOpened: true);
        _viewModel.SelectedAccount = account;
        RefreshAccountCards();
        // The message reports an attempt and shows whatever name the account holds after syncing,
        // changed or not.
        MessageBox.Show($"已尝试从当前页面同步账号名称：{account.FullDisplayName}", "刷新账号名称", MessageBoxButton.OK, MessageBoxImage.Information);
    }
    private async void EditAccountRemark_Click(object sender, RoutedEventArgs e)
    {
        var account = ResolveAccountFromActionSender(sender);
        if (account is null)
        {
            MessageBox.Show("请先选择账号。", "编辑备注", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dialog = new AddAccountDialog(
            account.DisplayLabel,
            "编辑账号备注",
            "更新账号中心和任务配置里显示的备注。",
            "保存备注",
            "只修改显示备注，不影响登录、推流码和网络设置。")
        {
            Owner = this
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // The remark is saved first, then the same normalisation is applied in memory so the card
        // updates without a reload. A blank remark makes the display name fall back to the
        // normalised existing name and username.
        await App.Services.Accounts.UpdateRemarkAsync(account.Id, dialog.AccountRemark);
        account.Remark = AccountModel.NormalizeRemark(dialog.AccountRemark, account.Username);
        account.DisplayName = string.IsNullOrWhiteSpace(account.Remark)
            ? AccountModel.NormalizeDisplayName(account.DisplayName, account.Username)
            : account.Remark;
        RefreshAccountCards();
        _viewModel.SelectedAccount = account;
    }
    private async void OpenDidStreamKey_Click(object sender, RoutedEventArgs e)
    {
        var account = ResolveAccountFromActionSender(sender) ?? _viewModel.SelectedAccount;
        if (account is null)
        {
            MessageBox.Show("请先选择账号。", "DID 取码配置", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The account is selected before the dialog opens. Only a confirmed save refreshes the DID
        // status and the account cards.
        _viewModel.SelectedAccount = account;
        var window = new DidStreamKeyWindow(account) { Owner = this };
        if (window.ShowDialog() == true)
        {
            await _viewModel.RefreshDidStreamKeyStatusAsync(account);
            RefreshAccountCards();
        }
    }
    private void OpenStreamKeyMenu_Click(object sender, RoutedEventArgs e)
    {
        OpenButtonMenu(sender);
    }
    private async void RefreshStreamKeyByDid_Click(object sender, RoutedEventArgs e)
    {
        var account = ResolveAccountFromActionSender(sender) ?? _viewModel.SelectedAccount;
        if (account is null)
        {
            MessageBox.Show("请先选择账号。", "获取推流码", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        await RefreshStreamKeyByDidOnlyAsync(account);
    }
    private async void RefreshStreamKeyByWeb_Click(object sender, RoutedEventArgs e)
    {
        var account = ResolveAccountFromActionSender(sender) ?? _viewModel.SelectedAccount;
        if (account is null)
        {
            MessageBox.Show("请先选择账号。", "获取推流码", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        await RefreshStreamKeyWorkflowAsync(account);
    }
    private async Task RefreshStreamKeyWorkflowAsync(AccountModel account)
    {
        // Each click uses a new workflow and marks the account's stream-key workflow active. The
        // finally block clears that flag on every exit, including early returns and exceptions.
        var workflow = new StreamKeyRefreshWorkflow();
        workflow.MarkSessionChecking();
        MarkStreamKeyWorkflowActive(account.Id);

        try
        {
            // autoOpenBrowser lets the session check open the login page when this account's
            // browser is not yet open.
            var session = await EnsureSessionReadyAsync(account, "获取推流码", autoOpenBrowser: true);
            if (!session.Success)
            {
                workflow.MarkFailure(session.Message);
                ShowBrowserError(session, "获取推流码");
                return;
            }

            var navigationPlan = await PrepareNavigationAsync(account);
            // The plan signals a missing username through MissingLegacyDetail. This path stops
            // with a message but does not mark the workflow as failed.
            if (string.Equals(navigationPlan.MissingLegacyDetail, "MissingUsername", StringComparison.Ordinal))
            {
                MessageBox.Show("未识别到 TikTok 用户名。请先打开账号主页或重新登录，再获取推流码。", "获取推流码", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Session data is extracted and synced before the navigation decision. Without a
            // session, the summary uses the page's login hint.
            var info = await _sessionExtractor.ExtractAsync(Browser);
            await SyncLoginStateAsync(account, browserOpened: true, info);
            if (!info.HasSession)
            {
                workflow.MarkFailure("未识别到 TikTok 用户名。请先打开账号主页或重新登录，再获取推流码。");
                MessageBox.Show(BuildWorkflowSummary(info.LoginStateHint, workflow), "获取推流码", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // After navigating to the live centre, session info is extracted and synced again,
            // because the page has changed. If no navigation is needed but the current address is
            // not ready for capture, the code waits up to 20 seconds instead.
            if (navigationPlan.NavigationRequired)
            {
                workflow.MarkNavigateRequired(navigationPlan);
                workflow.MarkWaitingForPageLoad();
                var navigationResult = await NavigateAndWaitForLiveCenterAsync(account, navigationPlan.TargetUrl);
                if (!navigationResult.Success)
                {
                    workflow.MarkFailure(navigationResult.Message);
                    MessageBox.Show(BuildWorkflowSummary(navigationResult.Message, workflow), "获取推流码", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                info = await _sessionExtractor.ExtractAsync(Browser);
                await SyncLoginStateAsync(account, browserOpened: true, info);
            }
            else if (!IsPageReadyForCapture(Browser.Source?.ToString()))
            {
                workflow.MarkWaitingForPageLoad();
                var waitResult = await WaitForPageReadyAsync(TimeSpan.FromSeconds(20));
                if (!waitResult.Success)
                {
                    workflow.MarkFailure(waitResult.Message);
                    MessageBox.Show(BuildWorkflowSummary(waitResult.Message, workflow), "获取推流码", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
            }

            workflow.MarkPageCapture();
            // Capture uses the most recent session info and the plan's target address.
            // ApplyStreamKeyResultAsync then handles both success and failure display.
            var result = await RefreshStreamKeyFromPageAsync(account, info, workflow, navigationPlan.TargetUrl, true);
            await ApplyStreamKeyResultAsync(account, result, "获取推流码", workflow);
            return;
        }
        catch (Exception ex)
        {
            // Any exception is logged. The user sees one of two messages, depending on whether a
            // username can still be resolved for the account.
            App.Services.Logger.Error("Failed to refresh stream key workflow.", ex);
            var usernameDisplay = ResolveCurrentUsername(account);
            var friendlyMessage = string.IsNullOrWhiteSpace(usernameDisplay)
                ? "未识别到 TikTok 用户名。请先确认账号已登录 TikTok，再获取推流码。"
                : $"已打开 TikTok 开播取码页面，但未检测到推流信息。请确认 @{usernameDisplay} 有直播权限，并且页面已进入开播取码步骤。";
            workflow.MarkFailure(friendlyMessage);
            MessageBox.Show(BuildWorkflowSummary(friendlyMessage, workflow), "获取推流码", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        finally
        {
            MarkStreamKeyWorkflowInactive(account.Id);
        }
    }
    private async Task RefreshStreamKeyByDidOnlyAsync(AccountModel account)
    {
        var workflow = new StreamKeyRefreshWorkflow();
        // requireConfigured is true, so a missing, malformed or disabled DID records a reason the
        // user can see.
        var didResult = await TryRefreshStreamKeyByDidAsync(account, workflow, requireConfigured: true);
        if (didResult is null)
        {
            // The message is chosen in order: the workflow's failure reason, then the last line
            // tagged as a DID failure, then a generic text about needing a fresh broadcast.
            var message = workflow.FailureReason;
            if (string.IsNullOrWhiteSpace(message))
            {
                message = workflow.Messages.LastOrDefault(line => line.Contains("DID取码失败", StringComparison.Ordinal))
                    ?? "DID没有返回本次新的推流地址。旧直播的推流码不能复用，请重新开播后再获取。";
            }

            MessageBox.Show(BuildWorkflowSummary(message, workflow), "DID取码", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        await ApplyStreamKeyResultAsync(account, didResult, "DID取码", workflow);
    }
    /// <summary>
    /// Validates the saved DID binding, calls the DID service with a session built from stored
    /// account fields, and returns a result only when the parameters are usable for streaming.
    /// Every other outcome returns null and leaves its reason on the workflow.
    /// </summary>
    private async Task<StreamKeyResult?> TryRefreshStreamKeyByDidAsync(AccountModel account, StreamKeyRefreshWorkflow workflow, bool requireConfigured)
    {
        var editableAccount = await App.Services.DidStreamKeys.LoadEditableAccountBindingAsync(account);
        // Null becomes empty and surrounding whitespace is trimmed before checking, so a DID that
        // is only spaces counts as missing.
        var deviceId = editableAccount.DeviceId?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            // With requireConfigured false, invalid configuration returns null silently, so
            // callers can treat DID as optional.
            if (requireConfigured)
            {
                workflow.Messages.Add("请先填写 DID 码。");
                workflow.MarkFailure("请先填写 DID 码。");
            }

            return null;
        }

        // Requires 15 to 20 digits and nothing else. For example, 15 digits pass, while 14 digits
        // or an inner space fail. In .NET, \d also matches non-ASCII Unicode decimal digits.
        if (!System.Text.RegularExpressions.Regex.IsMatch(deviceId, "^\\d{15,20}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant))
        {
            if (requireConfigured)
            {
                workflow.Messages.Add("DID 必须是 15 到 20 位纯数字。");
                workflow.MarkFailure("DID 必须是 15 到 20 位纯数字。");
            }

            return null;
        }

        if (!editableAccount.Enabled)
        {
            if (requireConfigured)
            {
                workflow.Messages.Add("当前账号 DID 取码未启用，请重新填写 DID 后保存。");
                workflow.MarkFailure("当前账号 DID 取码未启用，请重新填写 DID 后保存。");
            }

            return null;
        }

        workflow.Messages.Add(await App.Services.DidStreamKeys.DescribeAccountBindingAsync(account));
        workflow.Messages.Add("正在通过 DID 获取推流参数...");
        workflow.MarkDidDirectFetch();

        // The session is built from values stored on the account, not from the browser, so this
        // path needs no open WebView. The cookie count splits on ';' and drops empty segments:
        // "a=1; b=2;" gives 2.
        var session = new WebViewSessionInfo
        {
            CookieHeader = account.TikTokCookieHeader,
            TikTokSessionId = account.TikTokSessionId,
            TikTokTargetIdc = account.TikTokTargetIdc,
            UserAgent = account.TikTokUserAgent,
            Username = account.Username,
            CurrentUrl = string.Empty,
            CookieCount = string.IsNullOrWhiteSpace(account.TikTokCookieHeader)
                ? 0
                : account.TikTokCookieHeader.Split(';', StringSplitOptions.RemoveEmptyEntries).Length,
            HasLoginCookies = !string.IsNullOrWhiteSpace(account.TikTokCookieHeader)
        };

        StreamKeyResult didResult;
        try
        {
            // Cancellation is reported as a request timeout. Any other exception's text goes
            // through NormalizeDidFailureMessage, with a generic retry message if that comes back
            // blank.
            didResult = await App.Services.DidStreamKeys.TryRefreshAsync(account, session);
        }
        catch (OperationCanceledException ocEx)
        {
            App.Services.Logger.Error("DID stream key refresh timed out or was canceled.", ocEx);
            workflow.Messages.Add("DID取码失败：DID取码请求超时，请确认手机端已进入开播页面后重试。");
            workflow.MarkDidFailure("DID取码请求超时，请确认手机端已进入开播页面后重试。");
            return null;
        }
        catch (Exception ex)
        {
            App.Services.Logger.Error("DID stream key refresh failed before returning a result.", ex);
            var fallbackMessage = NormalizeDidFailureMessage(ex.Message);
            if (string.IsNullOrWhiteSpace(fallbackMessage))
            {
                fallbackMessage = "DID取码失败，请稍后重试。";
            }
            workflow.Messages.Add($"DID取码失败：{fallbackMessage}");
            workflow.MarkDidFailure(fallbackMessage);
            return null;
        }

        // Success needs both a successful call and parameters that can start streaming. A
        // successful but incomplete result is handled as a failure below.
        if (didResult.Success && didResult.Info.CanStartStreaming)
        {
            // The info is stored in the legacy format tagged as DID-sourced, then the view model
            // reloads it. The returned Info is therefore the reloaded account.RtmpInfo, not the
            // raw provider result.
            await App.Services.TaskManager.UpdateAccountStreamInfoAsync(account.Id, ToLegacyStreamInfo(didResult.Info), method: StreamKeyMethod.DidProvider);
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

        var incompleteMessage = didResult.Success
            ? "DID取码返回的推流参数不完整，暂时不能用于开播。"
            : NormalizeDidFailureMessage(didResult.Message);
        workflow.Messages.Add($"DID取码失败：{incompleteMessage}");
        workflow.MarkDidFailure(incompleteMessage);
        return null;
    }
    private async Task<StreamKeyResult?> TryRefreshStreamKeyByDidFallbackAsync(AccountModel account, StreamKeyRefreshWorkflow workflow)
    {
        // Runs only after the workflow recorded a DID attempt; otherwise it returns null without
        // trying. It mirrors the web workflow but returns StreamKeyResult.Fail instead of showing
        // dialogs, and it also rejects an account mismatch.
        if (!workflow.DidAttempted)
        {
            return null;
        }

        workflow.Messages.Add("DID取码暂未返回可用参数，正在自动换一种方式获取...");
        workflow.MarkSessionChecking();

        // Session and page-load failures pass through BuildCustomerDidFallbackFailure, so
        // technical navigation errors reach the user as a plain retry hint.
        var session = await EnsureSessionReadyAsync(account, "DID取码", autoOpenBrowser: true);
        if (!session.Success)
        {
            var fallbackFailure = BuildCustomerDidFallbackFailure(session.Message);
            workflow.MarkFailure(fallbackFailure);
            return StreamKeyResult.Fail(fallbackFailure);
        }

        var navigationPlan = await PrepareNavigationAsync(account);
        if (string.Equals(navigationPlan.MissingLegacyDetail, "MissingUsername", StringComparison.Ordinal))
        {
            var message = "未识别到 TikTok 用户名。请先打开账号主页或重新登录，再获取推流码。";
            workflow.MarkFailure(message);
            return StreamKeyResult.Fail(message);
        }

        if (string.Equals(navigationPlan.MissingLegacyDetail, "AccountMismatch", StringComparison.Ordinal))
        {
            var message = "当前打开的账号和要取码的账号不一致，请重新打开该账号后再试。";
            workflow.MarkFailure(message);
            return StreamKeyResult.Fail(message);
        }

        // Session data is extracted and synced before navigation is decided, and again after
        // navigating, so capture sees the live-centre page's session.
        var info = await _sessionExtractor.ExtractAsync(Browser);
        await SyncLoginStateAsync(account, browserOpened: true, info);
        if (!info.HasSession)
        {
            var message = "未检测到账号登录状态。请先确认账号已登录 TikTok，再获取推流码。";
            workflow.MarkFailure(message);
            return StreamKeyResult.Fail(message);
        }

        if (navigationPlan.NavigationRequired)
        {
            workflow.MarkNavigateRequired(navigationPlan);
            workflow.MarkWaitingForPageLoad();
            var navigationResult = await NavigateAndWaitForLiveCenterAsync(account, navigationPlan.TargetUrl);
            if (!navigationResult.Success)
            {
                var fallbackFailure = BuildCustomerDidFallbackFailure(navigationResult.Message);
                workflow.MarkFailure(fallbackFailure);
                return StreamKeyResult.Fail(fallbackFailure);
            }

            info = await _sessionExtractor.ExtractAsync(Browser);
            await SyncLoginStateAsync(account, browserOpened: true, info);
        }
        else if (!IsPageReadyForCapture(Browser.Source?.ToString()))
        {
            workflow.MarkWaitingForPageLoad();
            var waitResult = await WaitForPageReadyAsync(TimeSpan.FromSeconds(20));
            if (!waitResult.Success)
            {
                var fallbackFailure = BuildCustomerDidFallbackFailure(waitResult.Message);
                workflow.MarkFailure(fallbackFailure);
                return StreamKeyResult.Fail(fallbackFailure);
            }
        }

        workflow.MarkPageCapture();
        var result = await RefreshStreamKeyFromPageAsync(account, info, workflow, navigationPlan.TargetUrl, true);
        return result;
    }
    /// <summary>
    /// Blank input becomes a generic retry message. Any text containing "navigation" or "page
    /// load", in any case, becomes the slow-page message; for example, "Navigation timed out" maps
    /// there. Everything else passes through unchanged.
    /// </summary>
    private static string BuildCustomerDidFallbackFailure(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return "暂时没有获取到推流参数，请确认账号已登录并进入开播页面后重试。";
        }

        if (message.Contains("Waiting for navigation", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("navigation", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("page load", StringComparison.OrdinalIgnoreCase))
        {
            return "开播页面加载较慢，请稍后再点一次获取推流码。";
        }

        return message;
    }
    /// <summary>
    /// Maps raw DID error text to user messages with ordered substring checks, and the first match
    /// wins. For example, "request timed out while reading push URL" hits the network branch before
    /// the push-URL branch. Blank input gets a fixed message, and unmatched text is returned as is.
    /// </summary>
    private static string NormalizeDidFailureMessage(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return "DID取码没有返回有效推流地址。";
        }

        if (message.Contains("no TikTok cookie", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("missing_cookie", StringComparison.OrdinalIgnoreCase))
        {
            return "未检测到本机登录状态，已按卡黑屏 DID 方式尝试取码。";
        }

        if (message.Contains("no configured DID", StringComparison.OrdinalIgnoreCase))
        {
            return "请先填写 DID 码。";
        }

        if (message.Contains("请先填写 DID", StringComparison.OrdinalIgnoreCase))
        {
            return "请先填写 DID 码。";
        }

        if (message.Contains("DID 必须", StringComparison.OrdinalIgnoreCase) || message.Contains("DID 格式", StringComparison.OrdinalIgnoreCase))
        {
            return "DID 必须是 15 到 20 位纯数字。";
        }

        if (message.Contains("disabled", StringComparison.OrdinalIgnoreCase))
        {
            return "当前账号 DID 取码未启用，请重新填写 DID 后保存。";
        }

        if (message.Contains("valid push_url", StringComparison.OrdinalIgnoreCase))
        {
            return "DID 服务本次没有返回推流码。请确认手机端已开播并停在黑屏开播页，然后再点一次 DID取码。";
        }

        if (message.Contains("缺少必要参数", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("必要参数", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("缺少旧版通道配置", StringComparison.OrdinalIgnoreCase))
        {
            return "DID取码缺少安装包内置服务通道。请联系售后获取最新版安装包或远端通道修复。";
        }

        if (message.Contains("用户不存在", StringComparison.OrdinalIgnoreCase) ||
            (message.Contains("TkToolsUser", StringComparison.OrdinalIgnoreCase) && message.Contains("不存在", StringComparison.OrdinalIgnoreCase)))
        {
            return "安装包内置的 DID 服务账号在远端不可用。请联系售后处理远端服务通道。";
        }

        // Matches a channel error when both words appear anywhere in the text. For example,
        // "channel not found" maps to the missing-channel message.
        if (message.Contains("通道信息不存在", StringComparison.OrdinalIgnoreCase) ||
            (message.Contains("channel", StringComparison.OrdinalIgnoreCase) && message.Contains("not", StringComparison.OrdinalIgnoreCase)))
        {
            return "DID服务端没有找到安装包内置通道。请联系售后处理远端服务通道。";
        }

        if (message.Contains("SSL connection", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("TLS", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("certificate", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("NameResolution", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("DNS", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("timed out", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("timeout", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("actively refused", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("unreachable", StringComparison.OrdinalIgnoreCase))
        {
            return "当前电脑网络无法稳定访问 DID 取码服务。请检查代理/防火墙/DNS 后重试，或给当前账号配置可用 SOCKS5 网络。";
        }

        if (message.Contains("push URL", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("RTMP", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("stream key", StringComparison.OrdinalIgnoreCase))
        {
            return "卡黑屏 DID 返回的推流参数不完整，请确认手机端已开播并稍后重试。";
        }

        if (message.Contains("provider", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("endpoint", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("TkToolsUser", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("hblTK", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("tkapi", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("旧 DID", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("通道同步", StringComparison.OrdinalIgnoreCase))
        {
            return "DID取码服务暂时不可用，请稍后重试或联系售后处理。";
        }

        return message;
    }
    /// <summary>
    /// Selects the account, initializes the browser and confirms the WebView exists. If the
    /// account's browser is not open, it either fails or, with autoOpenBrowser, records the open
    /// and starts the TikTok login page. It does not wait for that page; when neither load flag is
    /// set it only logs, and still returns Ok, so callers must wait for the page themselves.
    /// </summary>
    private async Task<BrowserInitResult> EnsureSessionReadyAsync(AccountModel account, string actionName, bool autoOpenBrowser = false)
    {
        _viewModel.SelectedAccount = account;
        var init = await EnsureBrowserInitializedAsync(account);
        if (!init.Success)
        {
            return init;
        }

        if (Browser.CoreWebView2 is null)
        {
            return BrowserInitResult.Fail("WebView2 尚未初始化，请稍后重试。");
        }

        if (!IsAccountBrowserOpened(account))
        {
            if (!autoOpenBrowser)
            {
                return BrowserInitResult.Fail("请先点击账号的打开按钮，再重试。");
            }

            // The opened state is saved first, then the in-memory status and timestamp are updated
            // so the account card reflects the change without a reload.
            await App.Services.Accounts.MarkOpenedAsync(account.Id);
            account.Status = "已打开";
            account.LastOpenedAt = DateTimeOffset.Now;
            NavigateBrowser("https://www.tiktok.com/login");
        }

        if (!_pageLoaded && !_domReady)
        {
            App.Services.Logger.Info($"Legacy stream-key workflow waiting for page load. action={actionName}, accountId={account.Id}");
        }

        return BrowserInitResult.Ok();
    }
}
