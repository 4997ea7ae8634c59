/*
 * Handles a recharge code from the account center. RedeemAsync sends the code through
 * AuthSessionManager and compares the expiry time before and after to phrase the result. It then
 * asks AccountCenterViewModel to recompute its derived values. Busy state, button text and
 * CanSubmit change together, so the view can disable the button during a request.
 */
using System;
using TikTokLiveControl.Core.Services;
using TikTokLiveControl.Core.Services.Auth;

namespace TikTokLiveControl.App.ViewModels.Auth;

public sealed class RedeemViewModel : ObservableObject
{
    private readonly AuthSessionManager _session;
    private readonly AccountCenterViewModel _accountCenter;
    private readonly IAppLogger _logger;

    private bool _isBusy;
    private string _code = string.Empty;
    private string _statusMessage = "兑换成功后会立即刷新订阅状态。";

    public RedeemViewModel(AuthSessionManager session, AccountCenterViewModel accountCenter, IAppLogger? logger = null)
    {
        _session = session;
        _accountCenter = accountCenter;
        _logger = logger ?? App.Services?.Logger;
    }

    public string Code
    {
        get => _code;
        set
        {
            if (SetProperty(ref _code, value))
            {
                // CanSubmit depends on the code, so it is raised on every real change.
                OnPropertyChanged(nameof(CanSubmit));
            }
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set => SetProperty(ref _isBusy, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    public string ButtonText => IsBusy ? "正在兑换..." : "兑换";

    public bool CanSubmit => !IsBusy && !string.IsNullOrWhiteSpace(Code);

    public async System.Threading.Tasks.Task<bool> RedeemAsync()
    {
        // A second call during a pending request is refused without changing the message.
        if (IsBusy)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(Code))
        {
            StatusMessage = "请填写充值码 / CDK。";
            return false;
        }

        try
        {
            SetBusy(true);
            // Expiry is sampled on both sides of the redemption so the message can state how much
            // time was added.
            var before = _session.CurrentState.ExpiresAt;
            var response = await _session.RedeemAsync(Code);
            var after = _session.CurrentState.ExpiresAt;
            // The code is cleared only after success, so after a failure it stays for correction.
            // Exceptions other than AuthApiException are not caught here; they reach the caller
            // after the finally resets the busy state.
            Code = string.Empty;
            StatusMessage = BuildSuccessMessage(response.Message, before, after);
            _accountCenter.RefreshDerived();
            return true;
        }
        catch (AuthApiException ex)
        {
            StatusMessage = AuthUiMessage.ForCustomer(ToRedeemErrorMessage(ex));
            _logger?.License($"redeem failed: code={ex.Code}, request_id={ex.RequestId}");
            return false;
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void SetBusy(bool value)
    {
        IsBusy = value;
        OnPropertyChanged(nameof(ButtonText));
        OnPropertyChanged(nameof(CanSubmit));
    }

    /// <summary>
    /// When expiry moved later, the gain is rounded to whole days with a floor of one: 29.6 days
    /// gives 30, and 0.2 days gives 0, raised to 1. With only a new expiry, it reports that time.
    /// With neither, it falls back to the server message or a default text.
    /// </summary>
    private static string BuildSuccessMessage(string serverMessage, DateTimeOffset? before, DateTimeOffset? after)
    {
        if (before.HasValue && after.HasValue && after.Value > before.Value)
        {
            var days = Math.Max(1, (int)Math.Round((after.Value - before.Value).TotalDays));
            return $"{serverMessage}，预计增加 {days} 天，新到期时间 {after.Value:yyyy-MM-dd HH:mm}。";
        }

        if (after.HasValue)
        {
            return $"{serverMessage}，最新到期时间 {after.Value:yyyy-MM-dd HH:mm}。";
        }

        return string.IsNullOrWhiteSpace(serverMessage) ? "兑换成功，订阅状态已刷新。" : serverMessage;
    }

    /// <summary>
    /// Same mapping as the login form: server messages that mention "充值码" pass through, and other
    /// errors are chosen by code.
    /// </summary>
    private static string ToRedeemErrorMessage(AuthApiException ex)
    {
        if (ContainsChineseRedeemMessage(ex.Message))
        {
            return ex.Message;
        }

        return ex.Code switch
        {
            "INVALID_TOKEN" => "充值码不存在或已失效。",
            "CONFLICT" => "充值码已使用、已禁用或不可重复兑换。",
            "ACCOUNT_DISABLED" => "账号已被禁用，请联系管理员。",
            "ACCOUNT_FROZEN" => "账号已被冻结，请联系管理员。",
            "RATE_LIMITED" => "请求过于频繁，请稍后再试。",
            "TIMEOUT" => "账号服务连接超时，请稍后再试。",
            "NETWORK_ERROR" => "无法连接账号服务，请检查网络。",
            _ => AuthApiClient.ToChineseError(ex.Code, ex.Message)
        };
    }

    private static bool ContainsChineseRedeemMessage(string? message)
    {
        return !string.IsNullOrWhiteSpace(message) &&
               message.Contains("充值码", StringComparison.Ordinal);
    }
}
