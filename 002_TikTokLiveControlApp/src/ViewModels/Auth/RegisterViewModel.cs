/*
 * Runs account sign-up in two stages: creating the account with email and password, then entering
 * the emailed verification code. CreateAccountAsync and ResendVerificationAsync move the form into
 * the verification stage and start a 60-second resend cooldown that counts down in the background.
 * PrepareUnverifiedAccount jumps straight there for an existing unverified address, and
 * ReturnToAccountStage goes back. StatusMessage carries every outcome, and MaskedEmail hides most
 * of the address in the messages.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using TikTokLiveControl.Core.Services;
using TikTokLiveControl.Core.Services.Auth;

namespace TikTokLiveControl.App.ViewModels.Auth;

public sealed class RegisterViewModel : ObservableObject
{
    private readonly AuthSessionManager _session;
    private readonly IAppLogger _logger;

    private bool _isBusy;
    private bool _isVerificationStage;
    private int _verificationCooldownSeconds;
    private string _email = string.Empty;
    private string _verificationCode = string.Empty;
    private bool _acceptTerms = true;
    private string _statusMessage = "先创建账号，注册成功后系统会自动发送邮箱验证码。";

    public RegisterViewModel(AuthSessionManager session, IAppLogger? logger = null)
    {
        _session = session;
        _logger = logger ?? App.Services?.Logger;
    }

    public string Email
    {
        get => _email;
        set
        {
            if (SetProperty(ref _email, value))
            {
                // MaskedEmail is derived from Email, so it is raised on each change.
                OnPropertyChanged(nameof(MaskedEmail));
            }
        }
    }

    public string VerificationCode
    {
        get => _verificationCode;
        set => SetProperty(ref _verificationCode, value);
    }

    public bool AcceptTerms
    {
        get => _acceptTerms;
        set => SetProperty(ref _acceptTerms, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set => SetProperty(ref _isBusy, value);
    }

    public bool IsVerificationStage
    {
        get => _isVerificationStage;
        private set => SetProperty(ref _isVerificationStage, value);
    }

    public int VerificationCooldownSeconds
    {
        get => _verificationCooldownSeconds;
        private set => SetProperty(ref _verificationCooldownSeconds, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    public string MaskedEmail => MaskEmail(Email);

    public string ResendButtonText => VerificationCooldownSeconds > 0
        ? $"重新发送（{VerificationCooldownSeconds} 秒）"
        : "重新发送验证码";

    public string CreateAccountButtonText => IsBusy ? "正在创建..." : "创建账号";

    public string VerifyButtonText => IsBusy ? "正在验证..." : "完成验证";

    public async Task<bool> CreateAccountAsync(string password, string confirmPassword)
    {
        // Validation runs before the busy state is set, so a rejected form never disables the
        // buttons.
        if (!ValidateAccountFields(password, confirmPassword))
        {
            return false;
        }

        try
        {
            SetBusy(true);
            var response = await _session.RegisterAsync(Email, password, AcceptTerms);
            // Success moves the form to verification and starts the cooldown right away, so the
            // resend button waits before another code can be requested.
            EnterVerificationStage("验证码已发送到 " + MaskedEmail + "，请检查收件箱和垃圾邮件。", startCooldown: true);
            if (!string.IsNullOrWhiteSpace(response.Message))
            {
                _logger?.License("register succeeded; email verification is required.");
            }
            return true;
        }
        catch (AuthApiException ex)
        {
            // CONFLICT gets its own hint pointing to the resend entry, and other codes use the
            // shared mapping.
            StatusMessage = ex.Code == "CONFLICT"
                ? AuthUiMessage.ForCustomer("该邮箱已注册。如果账号尚未验证，请使用下方入口重新发送验证码。")
                : AuthUiMessage.FromException(ex);
            _logger?.License($"register failed: code={ex.Code}, request_id={ex.RequestId}");
            return false;
        }
        finally
        {
            SetBusy(false);
        }
    }

    public async Task<bool> ResendVerificationAsync(bool enterVerificationStage = false)
    {
        // Resend is refused silently while the cooldown runs or a request is pending.
        if (VerificationCooldownSeconds > 0 || IsBusy)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(Email))
        {
            StatusMessage = "请先填写邮箱。";
            return false;
        }

        try
        {
            SetBusy(true);
            await _session.ResendVerificationAsync(Email);
            // The message names the masked address when the form is already in, or asked to enter,
            // the verification stage. Either way, the form ends up in that stage with a fresh
            // cooldown.
            var message = IsVerificationStage || enterVerificationStage
                ? "如果该账号存在且尚未验证，验证码已发送到 " + MaskedEmail + "。请检查收件箱和垃圾邮件。"
                : "如果该账号存在且尚未验证，验证码已重新发送。";
            EnterVerificationStage(message, startCooldown: true);
            return true;
        }
        catch (AuthApiException ex)
        {
            StatusMessage = AuthUiMessage.FromException(ex);
            _logger?.License($"resend verification failed: code={ex.Code}, request_id={ex.RequestId}");
            return false;
        }
        finally
        {
            SetBusy(false);
        }
    }

    public async Task<bool> VerifyEmailAsync()
    {
        if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(VerificationCode))
        {
            StatusMessage = "请填写邮箱和 6 位邮箱验证码。";
            return false;
        }

        try
        {
            SetBusy(true);
            await _session.VerifyEmailAsync(Email, VerificationCode);
            StatusMessage = "邮箱验证成功，正在返回登录页。";
            VerificationCode = string.Empty;
            return true;
        }
        catch (AuthApiException ex)
        {
            StatusMessage = AuthUiMessage.FromException(ex);
            _logger?.License($"verify email failed: code={ex.Code}, request_id={ex.RequestId}");
            return false;
        }
        finally
        {
            SetBusy(false);
        }
    }

    public void PrepareUnverifiedAccount(string email)
    {
        // The address is trimmed and no cooldown is started, so the user can resend a code at
        // once.
        Email = email.Trim();
        EnterVerificationStage("该账号尚未验证，请重新发送验证码后完成验证。", startCooldown: false);
    }

    public void ReturnToAccountStage()
    {
        // The cooldown keeps running, so a resend from the account stage still waits for it to
        // finish.
        IsVerificationStage = false;
        VerificationCode = string.Empty;
        StatusMessage = "修改邮箱后重新创建账号，或使用“账号尚未验证”入口重发验证码。";
    }

    private bool ValidateAccountFields(string password, string confirmPassword)
    {
        if (string.IsNullOrWhiteSpace(Email))
        {
            StatusMessage = "请填写邮箱。";
            return false;
        }

        if (!AcceptTerms)
        {
            StatusMessage = "必须同意服务条款和隐私政策后才能创建账号。";
            return false;
        }

        // The password is not trimmed, so spaces count toward the eight-character minimum.
        if (password.Length < 8)
        {
            StatusMessage = "密码至少需要 8 位。";
            return false;
        }

        if (!string.Equals(password, confirmPassword, StringComparison.Ordinal))
        {
            StatusMessage = "密码和确认密码不一致。";
            return false;
        }

        return true;
    }

    private void EnterVerificationStage(string message, bool startCooldown)
    {
        IsVerificationStage = true;
        StatusMessage = message;
        OnPropertyChanged(nameof(MaskedEmail));
        if (startCooldown)
        {
            StartCooldown();
        }
    }

    /// <summary>
    /// ResendButtonText is not raised here because it depends only on the cooldown.
    /// </summary>
    private void SetBusy(bool value)
    {
        IsBusy = value;
        OnPropertyChanged(nameof(CreateAccountButtonText));
        OnPropertyChanged(nameof(VerifyButtonText));
    }

    private void StartCooldown()
    {
        // A running countdown is not restarted, so a trigger during the countdown does not start a
        // second loop.
        if (VerificationCooldownSeconds > 0)
        {
            return;
        }

        _ = RunCooldownAsync();
    }

    /// <summary>
    /// Counts from 60 down to 0, one step per second, raising ResendButtonText at each step. The
    /// value reaches 0 before the last delay, so resend opens about 60 seconds after the start. The
    /// task is started without being awaited.
    /// </summary>
    private async Task RunCooldownAsync()
    {
        for (var remaining = 60; remaining >= 0; remaining--)
        {
            VerificationCooldownSeconds = remaining;
            OnPropertyChanged(nameof(ResendButtonText));
            await Task.Delay(1000);
        }
    }

    private static string MaskEmail(string email)
    {
        var value = email.Trim();
        var at = value.IndexOf('@');
        if (at <= 0)
        {
            return value;
        }

        var local = value[..at];
        var domain = value[at..];
        if (local.Length <= 6)
        {
            return $"{local[0]}***{domain}";
        }

        return local[..3] + "****" + local[^3..] + domain;
    }
}
