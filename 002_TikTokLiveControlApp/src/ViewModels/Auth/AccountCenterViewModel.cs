/*
 * Shows the authentication session's state as display text for an account screen, and offers
 * refresh and logout actions. The constructor takes a snapshot of the session state and subscribes
 * to the session's StateChanged event. Later state pushed by the session goes through
 * OnStateChanged into RefreshDerived, which re-reads the session and raises change notifications
 * for every derived text property. RefreshAsync first loads the task count, then asks the session
 * to confirm authorization, then refreshes the derived text. Dispose must be called to detach the
 * event handler.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TikTokLiveControl.Core.Services;
using TikTokLiveControl.Core.Services.Auth;

namespace TikTokLiveControl.App.ViewModels.Auth;

public sealed class AccountCenterViewModel : ObservableObject
{
    private readonly AuthSessionManager _session;
    private readonly IAppLogger? _logger;
    /// <summary>
    /// Returns how many tasks exist. Unless a provider is injected, it defaults to
    /// LoadCurrentTaskCountAsync, which loads every task from App.Services and counts them.
    /// </summary>
    private readonly Func<CancellationToken, Task<int>> _taskCountProvider;
    private AuthState _state;
    private bool _isBusy;
    private int _currentTaskCount;
    private string _statusMessage = string.Empty;

    /// <summary>
    /// The logger falls back to App.Services?.Logger, so it may stay null, and every log call is
    /// null-conditional. Redeem receives this instance so it can reach the account view model.
    /// </summary>
    public AccountCenterViewModel(AuthSessionManager session, IAppLogger? logger = null, Func<CancellationToken, Task<int>>? taskCountProvider = null)
    {
        _session = session;
        _logger = logger ?? App.Services?.Logger;
        _taskCountProvider = taskCountProvider ?? LoadCurrentTaskCountAsync;
        _state = session.CurrentState;
        _session.StateChanged += OnStateChanged;
        Redeem = new RedeemViewModel(session, this, _logger);
    }

    public AuthState State
    {
        get => _state;
        private set => SetProperty(ref _state, value);
    }

    public RedeemViewModel Redeem { get; }

    public bool IsBusy
    {
        get => _isBusy;
        private set => SetProperty(ref _isBusy, value);
    }

    public int CurrentTaskCount
    {
        get => _currentTaskCount;
        private set => SetProperty(ref _currentTaskCount, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    /// <summary>
    /// This and the text properties below it are computed from State on each read. The view only
    /// sees new values when RefreshDerived or SetBusy raises notifications for them.
    /// </summary>
    public string EmailText => string.IsNullOrWhiteSpace(State.Email) ? "-" : State.Email;

    public string AuthorizationStatusText => BuildAuthorizationStatus(State);

    public string PlanText => FormatPlanName(State.PlanName);

    public string SubscriptionStatusText => FormatSubscriptionStatus(State);

    public string ExpireText => State.ExpiresAt?.ToString("yyyy-MM-dd HH:mm") ?? "-";

    public string RemainingDaysText => State.RemainingDays?.ToString() ?? "-";

    /// <summary>
    /// A zero or negative limit shows "-" rather than the number.
    /// </summary>
    public string MaxDevicesText => State.MaxDevices > 0 ? State.MaxDevices.ToString() : "-";

    public string MaxStreamingTasksText => State.MaxStreamingTasks > 0 ? State.MaxStreamingTasks.ToString() : "-";

    /// <summary>
    /// For example, 3 tasks with a limit of 5 gives "3/5", and with a limit of 0 gives "3/-".
    /// </summary>
    public string TaskQuotaText => $"{CurrentTaskCount}/{(State.MaxStreamingTasks > 0 ? State.MaxStreamingTasks.ToString() : "-")}";

    public string DeviceText => string.IsNullOrWhiteSpace(State.DeviceId) ? "-" : Mask(State.DeviceId);

    public string DeviceStatusText => BuildDeviceStatus(State);

    public string LoginStatusText => FormatSessionStatus(State.SessionStatus);

    public string RefreshText => State.LastStatusRefreshAt?.ToString("HH:mm:ss") ?? "-";

    public string RefreshButtonText => IsBusy ? "正在刷新..." : "刷新状态";

    public string LogoutButtonText => IsBusy ? "正在处理..." : "退出登录";

    /// <summary>
    /// Busy is set before any await and cleared in finally, even on failure. AuthApiException gets
    /// a localized message and a log entry with its code and request id. Any other exception gets a
    /// generic message and is logged as an error.
    /// </summary>
    public async Task RefreshAsync()
    {
        try
        {
            SetBusy(true);
            StatusMessage = "正在刷新账号状态...";
            // The count is refreshed before authorization is checked, so the quota text updates
            // even if EnsureAuthorizedAsync later throws.
            CurrentTaskCount = await _taskCountProvider(CancellationToken.None).ConfigureAwait(false);
            OnPropertyChanged(nameof(TaskQuotaText));
            await _session.EnsureAuthorizedAsync("AccountCenterRefresh");
            // If the session's message is blank, a default "refreshed" text is used instead.
            StatusMessage = AuthUiMessage.ForCustomer(string.IsNullOrWhiteSpace(_session.CurrentState.Message) ? "账号状态已刷新。" : _session.CurrentState.Message);
            RefreshDerived();
        }
        catch (AuthApiException ex)
        {
            StatusMessage = AuthUiMessage.FromException(ex);
            _logger?.License($"account center refresh failed: code={ex.Code}, request_id={ex.RequestId}");
        }
        catch (Exception ex)
        {
            StatusMessage = "账号状态刷新失败，请稍后重试。";
            _logger?.Error("account center refresh failed.", ex);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Only the finally block runs on failure, so a logout error reaches the caller with busy
    /// already cleared and the status message unchanged.
    /// </summary>
    public async Task LogoutAsync()
    {
        SetBusy(true);
        try
        {
            await _session.LogoutAsync();
            StatusMessage = "已退出登录";
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Replaces State with the session's current state, then raises a notification for each derived
    /// text property. Any new text property built on State must be added to this list, or the view
    /// will not update it.
    /// </summary>
    internal void RefreshDerived()
    {
        State = _session.CurrentState;
        OnPropertyChanged(nameof(EmailText));
        OnPropertyChanged(nameof(AuthorizationStatusText));
        OnPropertyChanged(nameof(PlanText));
        OnPropertyChanged(nameof(SubscriptionStatusText));
        OnPropertyChanged(nameof(ExpireText));
        OnPropertyChanged(nameof(RemainingDaysText));
        OnPropertyChanged(nameof(MaxDevicesText));
        OnPropertyChanged(nameof(MaxStreamingTasksText));
        OnPropertyChanged(nameof(TaskQuotaText));
        OnPropertyChanged(nameof(DeviceText));
        OnPropertyChanged(nameof(DeviceStatusText));
        OnPropertyChanged(nameof(LoginStatusText));
        OnPropertyChanged(nameof(RefreshText));
    }

    /// <summary>
    /// The button labels depend on IsBusy, so they need their own notifications.
    /// </summary>
    private void SetBusy(bool value)
    {
        IsBusy = value;
        OnPropertyChanged(nameof(RefreshButtonText));
        OnPropertyChanged(nameof(LogoutButtonText));
    }

    /// <summary>
    /// Without this, the session's event keeps a reference to the view model and keeps updating it
    /// after the screen is gone.
    /// </summary>
    public void Dispose()
    {
        _session.StateChanged -= OnStateChanged;
    }

    private void OnStateChanged(AuthState state)
    {
        // RefreshDerived then overwrites State again with _session.CurrentState.
        State = state;
        RefreshDerived();
    }

    /// <summary>
    /// An id of 12 characters or fewer is fully hidden. A longer one keeps its first 6 and last 4,
    /// so "ABCDEF1234567890" becomes "ABCDEF...7890".
    /// </summary>
    private static string Mask(string value)
        => value.Length <= 12 ? "****" : value[..6] + "..." + value[^4..];

    private static async Task<int> LoadCurrentTaskCountAsync(CancellationToken cancellationToken)
    {
        var tasks = await App.Services.Tasks.LoadAllAsync(cancellationToken).ConfigureAwait(false);
        return tasks.Count;
    }

    /// <summary>
    /// The checks run in order: not authenticated, then frozen, then disabled, then valid access. A
    /// status that matches both frozen and disabled shows as frozen. If none match, a past
    /// ExpiresAt shows as expired, and a null or future one shows as not recharged.
    /// </summary>
    private static string BuildAuthorizationStatus(AuthState state)
    {
        if (!state.IsAuthenticated)
        {
            return "未登录";
        }
        if (state.AccountStatus.Contains("冻结", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(state.AccountStatus, "frozen", StringComparison.OrdinalIgnoreCase))
        {
            return "冻结";
        }
        if (state.AccountStatus.Contains("禁用", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(state.AccountStatus, "disabled", StringComparison.OrdinalIgnoreCase))
        {
            return "禁用";
        }
        if (state.HasSoftwareAccess && state.IsAuthorized)
        {
            return "有效";
        }
        return state.ExpiresAt is not null && state.ExpiresAt <= DateTimeOffset.Now ? "已过期" : "未充值";
    }

    /// <summary>
    /// A blank device id means unbound. Otherwise, a "disabled" match anywhere in DeviceStatus, in
    /// either language and ignoring case, marks the device disabled.
    /// </summary>
    private static string BuildDeviceStatus(AuthState state)
    {
        if (string.IsNullOrWhiteSpace(state.DeviceId))
        {
            return "未绑定";
        }
        if (state.DeviceStatus.Contains("disabled", StringComparison.OrdinalIgnoreCase) || state.DeviceStatus.Contains("禁用", StringComparison.OrdinalIgnoreCase))
        {
            return "设备已禁用";
        }
        return "已绑定";
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces. An unknown plan name is returned as given,
    /// without trimming.
    /// </summary>
    private static string FormatPlanName(string? planName)
        => string.IsNullOrWhiteSpace(planName) ? "-" : planName.Trim().ToLowerInvariant() switch
        {
            "standard" => "标准版",
            "basic" => "基础版",
            "pro" or "professional" => "专业版",
            "enterprise" => "企业版",
            "trial" => "试用版",
            _ => planName
        };

    /// <summary>
    /// The expiry date takes precedence over SubscriptionStatus: a past ExpiresAt shows expired
    /// even if the status says active. Unknown status strings fall back to HasSoftwareAccess.
    /// </summary>
    private static string FormatSubscriptionStatus(AuthState state)
    {
        if (state.ExpiresAt is null)
        {
            return "未充值";
        }
        if (state.ExpiresAt <= DateTimeOffset.Now)
        {
            return "已过期";
        }
        return state.SubscriptionStatus.Trim().ToLowerInvariant() switch
        {
            "active" => "有效",
            "inactive" => "未生效",
            "expired" => "已过期",
            "disabled" => "已停用",
            "frozen" => "已冻结",
            _ => state.HasSoftwareAccess ? "有效" : "未生效"
        };
    }

    /// <summary>
    /// "online" and "active" both map to online. Unknown values are returned untrimmed.
    /// </summary>
    private static string FormatSessionStatus(string? sessionStatus)
        => string.IsNullOrWhiteSpace(sessionStatus) ? "-" : sessionStatus.Trim().ToLowerInvariant() switch
        {
            "online" => "在线",
            "active" => "在线",
            "offline" => "已下线",
            "limited" => "受限",
            _ => sessionStatus
        };

}
