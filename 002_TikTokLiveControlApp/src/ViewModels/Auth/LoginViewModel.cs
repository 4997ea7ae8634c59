/*
 * Drives the login form. It signs in with email and password through the shared AuthSessionManager
 * and, when a recharge code is entered, redeems it right after. If the session is already signed
 * in but lacks authorization, LoginAsync skips the password and only redeems the code.
 * StatusMessage carries each outcome to the view, and IsBusy and LoginButtonText follow each
 * request. LastErrorCode holds the code of the latest API error and is cleared when an attempt
 * starts.
 */
using System;
using System.Threading.Tasks;
using TikTokLiveControl.Core.Services;
using TikTokLiveControl.Core.Services.Auth;

namespace TikTokLiveControl.App.ViewModels.Auth;

public sealed class LoginViewModel : ObservableObject
{
    private readonly AuthSessionManager _session;
    private readonly IAppLogger _logger;

    private bool _showPassword;
    private bool _isBusy;
    private string _email = string.Empty;
    private string _activationCode = string.Empty;
    private bool _rememberLogin = true;
    private string _statusMessage = "请输入邮箱和密码登录。";

    public LoginViewModel(AuthSessionManager session, IAppLogger? logger = null)
    {
        _session = session;
        // The logger may end up null, which is why every log call uses the null-conditional
        // operator.
        _logger = logger ?? App.Services?.Logger;
        // A signed-in but unauthorized session opens the form prefilled with its email and a
        // prompt to redeem a code. It uses the session's own message when it has one.
        if (_session.CurrentState.IsAuthenticated && !_session.CurrentState.IsAuthorized)
        {
            _email = _session.CurrentState.Email;
            _statusMessage = string.IsNullOrWhiteSpace(_session.CurrentState.Message)
                ? "账号未充值，请输入充值码 / CDK 兑换激活。"
                : _session.CurrentState.Message;
        }
    }

    public string Email
    {
        get => _email;
        set => SetProperty(ref _email, value);
    }

    public string ActivationCode
    {
        get => _activationCode;
        set
        {
            if (SetProperty(ref _activationCode, value))
            {
                // The button text depends on whether a code is entered, so it is refreshed
                // whenever the code changes.
                OnPropertyChanged(nameof(LoginButtonText));
            }
        }
    }

    public bool RememberLogin
    {
        get => _rememberLogin;
        set => SetProperty(ref _rememberLogin, value);
    }

    public bool ShowPassword
    {
        get => _showPassword;
        set => SetProperty(ref _showPassword, value);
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

    public string? LastErrorCode { get; private set; }

    /// <summary>
    /// Derived from IsBusy and ActivationCode. The IsBusy setter raises no change for it, so each
    /// busy toggle raises it explicitly.
    /// </summary>
    public string LoginButtonText => IsBusy
        ? HasActivationCode ? "正在登录并兑换..." : "正在登录..."
        : HasActivationCode ? "登录并兑换" : "登录";

    private bool HasActivationCode => !string.IsNullOrWhiteSpace(ActivationCode);

    public async Task<bool> LoginAsync(string password)
    {
        // Redeem-only path: the password argument is ignored, and the code is sent for the session
        // already held.
        if (_session.CurrentState.IsAuthenticated && !_session.CurrentState.IsAuthorized && HasActivationCode)
        {
            try
            {
                LastErrorCode = null;
                IsBusy = true;
                OnPropertyChanged(nameof(LoginButtonText));
                StatusMessage = "正在兑换激活码...";
                await _session.RedeemAsync(ActivationCode);
                ActivationCode = string.Empty;
                // Authorization is read back from the session state after redeeming, not from the
                // call's return value.
                if (_session.CurrentState.IsAuthorized)
                {
                    StatusMessage = "兑换成功，正在进入 SoTikTok...";
                    return true;
                }

                StatusMessage = string.IsNullOrWhiteSpace(_session.CurrentState.Message)
                    ? "兑换已提交，但订阅状态暂未生效，请稍后刷新或联系技术支持。"
                    : _session.CurrentState.Message;
                return false;
            }
            catch (AuthApiException ex)
            {
                LastErrorCode = ex.Code;
                StatusMessage = AuthUiMessage.ForCustomer(ToRedeemErrorMessage(ex));
                _logger?.License($"login page redeem failed: code={ex.Code}, request_id={ex.RequestId}");
                return false;
            }
            catch (Exception ex)
            {
                _logger?.Error("login page redeem failed.", ex);
                StatusMessage = "兑换失败，请稍后再试。";
                return false;
            }
            finally
            {
                IsBusy = false;
                OnPropertyChanged(nameof(LoginButtonText));
            }
        }

        // The login path needs both fields, and whitespace counts as empty. This check runs before
        // anything is marked busy.
        if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(password))
        {
            StatusMessage = "请填写邮箱和密码。";
            return false;
        }

        try
        {
            LastErrorCode = null;
            IsBusy = true;
            OnPropertyChanged(nameof(LoginButtonText));
            StatusMessage = "正在连接账号服务...";
            var loggedIn = await _session.LoginAsync(Email, password, RememberLogin);
            if (loggedIn)
            {
                // A successful login with no code ends here. With a code, redemption follows
                // within the same busy period.
                if (!HasActivationCode)
                {
                    StatusMessage = "登录成功";
                    return true;
                }

                StatusMessage = "正在兑换激活码...";
                return await RedeemActivationCodeAsync();
            }

            // A failed login that left the session unauthenticated shows whatever message the
            // session recorded.
            if (!_session.CurrentState.IsAuthenticated)
            {
                StatusMessage = _session.CurrentState.Message;
                return false;
            }

            // Signed in, but login returned false: without a code, the user is asked to enter one
            // and press the combined button.
            if (!HasActivationCode)
            {
                StatusMessage = "账号未充值，请输入充值码 / CDK 后点击“登录并兑换”。";
                return false;
            }

            return await RedeemActivationCodeAsync();
        }
        catch (AuthApiException ex)
        {
            LastErrorCode = ex.Code;
            StatusMessage = AuthUiMessage.FromException(ex, false);
            _logger?.License($"login failed: code={ex.Code}, request_id={ex.RequestId}");
            return false;
        }
        catch (Exception ex)
        {
            _logger?.Error("login failed.", ex);
            StatusMessage = "登录失败，请稍后再试。";
            return false;
        }
        finally
        {
            IsBusy = false;
            OnPropertyChanged(nameof(LoginButtonText));
        }
    }

    /// <summary>
    /// Redeems ActivationCode for the current session, clears the code once the call returns, and
    /// reports whether the session is now authorized. Only AuthApiException is caught here. Other
    /// exceptions reach the general catch of LoginAsync, whose finally also resets the busy state.
    /// </summary>
    private async Task<bool> RedeemActivationCodeAsync()
    {
        try
        {
            await _session.RedeemAsync(ActivationCode);
            ActivationCode = string.Empty;
            if (_session.CurrentState.IsAuthorized)
            {
                StatusMessage = "兑换成功，正在进入 SoTikTok...";
                return true;
            }

            StatusMessage = string.IsNullOrWhiteSpace(_session.CurrentState.Message)
                ? "兑换已提交，但订阅状态暂未生效，请稍后刷新或联系技术支持。"
                : _session.CurrentState.Message;
            return false;
        }
        catch (AuthApiException ex)
        {
            LastErrorCode = ex.Code;
            StatusMessage = AuthUiMessage.ForCustomer(ToRedeemErrorMessage(ex));
            _logger?.License($"login page redeem failed: code={ex.Code}, request_id={ex.RequestId}");
            return false;
        }
    }

    /// <summary>
    /// Resets the stored login on this machine. A failure is logged, but the user still sees a
    /// reset message and is asked to sign in again.
    /// </summary>
    public async Task ClearLocalAuthStateAsync()
    {
        try
        {
            IsBusy = true;
            OnPropertyChanged(nameof(LoginButtonText));
            await _session.ClearLocalAuthStateForCustomerAsync().ConfigureAwait(false);
            LastErrorCode = null;
            StatusMessage = "已清除本机登录状态，请重新登录。";
        }
        catch (Exception ex)
        {
            _logger?.Error("clear local auth state failed.", ex);
            StatusMessage = "本机登录状态已重置，请重新登录。";
        }
        finally
        {
            IsBusy = false;
            OnPropertyChanged(nameof(LoginButtonText));
        }
    }

    /// <summary>
    /// A server message that already mentions "充值码" is kept as is. Otherwise the error code picks a
    /// fixed text, and unknown codes go to AuthApiClient.ToChineseError. For example, code CONFLICT
    /// with an English message gives the fixed used-or-disabled text.
    /// </summary>
    private static string ToRedeemErrorMessage(AuthApiException ex)
    {
        if (!string.IsNullOrWhiteSpace(ex.Message) && ex.Message.Contains("充值码", StringComparison.Ordinal))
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
}
