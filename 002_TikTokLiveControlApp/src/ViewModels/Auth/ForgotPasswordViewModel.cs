/*
 * Runs a two-stage password reset. In the email stage, SendResetAsync asks the session to send a
 * reset email. On success it switches to the reset stage and starts a 60-second resend cooldown.
 * In the reset stage, ResetPasswordAsync checks the token and the new password before calling the
 * session. ReturnToEmailStage goes back so the email can be changed.
 */
using System;
using System.Threading.Tasks;
using TikTokLiveControl.Core.Services;
using TikTokLiveControl.Core.Services.Auth;

namespace TikTokLiveControl.App.ViewModels.Auth;

public sealed class ForgotPasswordViewModel : ObservableObject
{
    private readonly AuthSessionManager _session;
    private readonly IAppLogger? _logger;
    private bool _isBusy;
    private bool _isResetStage;
    /// <summary>
    /// While this is above zero, resend requests are refused. It is also what the resend button
    /// label shows.
    /// </summary>
    private int _resendCooldownSeconds;
    private string _email = string.Empty;
    private string _resetToken = string.Empty;
    private string _statusMessage = "输入邮箱后，系统会发送密码重置邮件。";

    public ForgotPasswordViewModel(AuthSessionManager session, IAppLogger? logger = null)
    {
        _session = session;
        _logger = logger ?? App.Services?.Logger;
    }

    public string Email
    {
        get => _email;
        set => SetProperty(ref _email, value);
    }

    public string ResetToken
    {
        get => _resetToken;
        set => SetProperty(ref _resetToken, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set => SetProperty(ref _isBusy, value);
    }

    public bool IsResetStage
    {
        get => _isResetStage;
        private set => SetProperty(ref _isResetStage, value);
    }

    public int ResendCooldownSeconds
    {
        get => _resendCooldownSeconds;
        private set => SetProperty(ref _resendCooldownSeconds, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    public string SendResetButtonText => IsBusy ? "正在发送..." : "发送重置邮件";

    public string ResendResetButtonText => ResendCooldownSeconds <= 0
        ? "重新发送重置邮件"
        : $"重新发送（{ResendCooldownSeconds} 秒）";

    public string ResetPasswordButtonText => IsBusy ? "正在重置..." : "重置密码";

    /// <summary>
    /// A resend during the cooldown returns false without changing the message. A first send is not
    /// blocked, but it will not restart a running countdown. Only AuthApiException is caught; other
    /// exceptions propagate after busy is cleared.
    /// </summary>
    public async Task<bool> SendResetAsync(bool isResend = false)
    {
        if (string.IsNullOrWhiteSpace(Email))
        {
            StatusMessage = "请填写邮箱。";
            return false;
        }
        if (isResend && ResendCooldownSeconds > 0)
        {
            return false;
        }

        try
        {
            SetBusy(true);
            await _session.ForgotPasswordAsync(Email);
            IsResetStage = true;
            StatusMessage = "如果该账号存在，重置邮件已发送。请检查收件箱和垃圾邮件。";
            StartCooldown();
            return true;
        }
        catch (AuthApiException ex)
        {
            StatusMessage = AuthUiMessage.FromException(ex);
            _logger?.License($"forgot password failed: code={ex.Code}, request_id={ex.RequestId}");
            return false;
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Checks run in order: email and token present, at least 8 characters counted as given without
    /// trimming, then an exact ordinal match with the confirmation. On success the token is cleared
    /// but IsResetStage stays true.
    /// </summary>
    public async Task<bool> ResetPasswordAsync(string newPassword, string confirmPassword)
    {
        if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(ResetToken))
        {
            StatusMessage = "请填写邮箱和邮件中的验证码或重置码。";
            return false;
        }
        if (newPassword.Length < 8)
        {
            StatusMessage = "新密码至少需要 8 位。";
            return false;
        }
        if (!string.Equals(newPassword, confirmPassword, StringComparison.Ordinal))
        {
            StatusMessage = "新密码和确认新密码不一致。";
            return false;
        }

        try
        {
            SetBusy(true);
            await _session.ResetPasswordAsync(Email, ResetToken, newPassword);
            StatusMessage = "密码已重置，正在返回登录页。";
            ResetToken = string.Empty;
            return true;
        }
        catch (AuthApiException ex)
        {
            StatusMessage = AuthUiMessage.FromException(ex);
            _logger?.License($"reset password failed: code={ex.Code}, request_id={ex.RequestId}");
            return false;
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// The cooldown keeps running, so a resend from the email stage still waits for it.
    /// </summary>
    public void ReturnToEmailStage()
    {
        IsResetStage = false;
        ResetToken = string.Empty;
        StatusMessage = "修改邮箱后重新发送密码重置邮件。";
    }

    private void SetBusy(bool value)
    {
        IsBusy = value;
        OnPropertyChanged(nameof(SendResetButtonText));
        OnPropertyChanged(nameof(ResetPasswordButtonText));
    }

    /// <summary>
    /// This guard stops two countdowns from running at once. The countdown task is not awaited, so
    /// this returns straight away.
    /// </summary>
    private void StartCooldown()
    {
        if (ResendCooldownSeconds > 0)
        {
            return;
        }
        _ = RunCooldownAsync();
    }

    /// <summary>
    /// Counts from 60 down to 0 with a one-second delay after each value, so it sets 61 values over
    /// about 61 seconds. It ends at 0, which re-enables resending.
    /// </summary>
    private async Task RunCooldownAsync()
    {
        for (var i = 60; i >= 0; i--)
        {
            ResendCooldownSeconds = i;
            OnPropertyChanged(nameof(ResendResetButtonText));
            await Task.Delay(1000);
        }
    }
}
