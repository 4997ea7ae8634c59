/*
 * Code-behind for the login window, which hosts login, registration and password-reset tabs over a
 * shell view model built from the shared auth session. A client update check runs once, either
 * from a result passed to the constructor or on Loaded. The login, register, verification and
 * reset handlers first call EnsureUpdateAllowsContinue, so a blocking update keeps the user on the
 * login tab. Each password field exists as a PasswordBox and a plain TextBox, switched by a
 * show-password checkbox, and per-tab flags stop the two change handlers from echoing edits back
 * and forth. A successful login sets DialogResult to true and closes the window.
 */
using System;
using System.Diagnostics;
using System.Windows;
using TikTokLiveControl.App.ViewModels;
using TikTokLiveControl.App.ViewModels.Auth;
using TikTokLiveControl.Core.Services;

namespace TikTokLiveControl.App;

public partial class LoginWindow : Window
{
    /// <summary>
    /// Re-entrancy guard for the login pair: while code writes one control, the other control's
    /// change handler returns early instead of writing the value back.
    /// </summary>
    private bool _syncingPassword;
    private bool _syncingRegisterPassword;
    private bool _syncingResetPassword;
    /// <summary>
    /// Set once a result has been applied, from the constructor or from Loaded, so the network
    /// check runs at most once per window instance.
    /// </summary>
    private bool _updateCheckStarted;

    public LoginWindow(string? initialMessage = null, ClientUpdateResult? startupUpdate = null)
    {
        InitializeComponent();
        ViewModel = new LoginShellViewModel();
        DataContext = ViewModel;
        if (startupUpdate is not null)
        {
            // A result handed in at startup is applied directly and marks the check as done, so
            // Loaded makes no second request.
            ViewModel.Update.Apply(startupUpdate);
            _updateCheckStarted = true;
        }
        Loaded += LoginWindow_Loaded;
        // A null, empty or whitespace message is ignored, leaving the view model's default status.
        if (!string.IsNullOrWhiteSpace(initialMessage))
        {
            ViewModel.Login.StatusMessage = initialMessage;
        }
    }

    private LoginShellViewModel ViewModel { get; }

    private async void LoginWindow_Loaded(object sender, RoutedEventArgs e)
    {
        if (_updateCheckStarted)
        {
            return;
        }

        _updateCheckStarted = true;
        // An exception from the check or from applying it is caught and ignored, and the update
        // prompt keeps its earlier state.
        try
        {
            ClientUpdateResult result = await App.Services.ClientUpdates.CheckAsync();
            ViewModel.Update.Apply(result);
            // On a forced update the login tab is shown. Its status switches to the update message
            // only when the result forbids continuing; otherwise the current status is kept.
            if (result.IsForceUpdate)
            {
                AuthTabs.SelectedIndex = 0;
                ViewModel.Login.StatusMessage = result.CanContinue ? ViewModel.Login.StatusMessage : ViewModel.Update.Message;
            }
        }
        catch
        {
        }
    }

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureUpdateAllowsContinue())
        {
            return;
        }

        if (ViewModel.Login.IsBusy)
        {
            return;
        }

        // Reads whichever control is visible. The change handlers keep both equal, and the TextBox
        // holds the value while the show-password box is checked.
        string password = ShowLoginPasswordCheck.IsChecked == true
            ? LoginPasswordTextBox.Text
            : LoginPasswordBox.Password;
        if (await ViewModel.Login.LoginAsync(password))
        {
            // The activation code is cleared before leaving. Setting DialogResult to true ends a
            // ShowDialog call with true, and Close follows it.
            ViewModel.Login.ActivationCode = string.Empty;
            DialogResult = true;
            Close();
            return;
        }

        // The error code is compared ignoring case. An unverified email moves the user to the
        // register tab with that email prepared for verification, and the typed password is wiped.
        if (string.Equals(ViewModel.Login.LastErrorCode, "EMAIL_NOT_VERIFIED", StringComparison.OrdinalIgnoreCase))
        {
            ViewModel.Register.PrepareUnverifiedAccount(ViewModel.Login.Email);
            ClearLoginPassword();
            AuthTabs.SelectedIndex = 1;
        }
    }

    /// <summary>
    /// This handler does not call the update gate, so local auth data can be cleared even while an
    /// update blocks the other actions.
    /// </summary>
    private async void ClearLocalAuthState_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel.Login.IsBusy)
        {
            return;
        }

        await ViewModel.Login.ClearLocalAuthStateAsync();
        ClearLoginPassword();
        AuthTabs.SelectedIndex = 0;
        LoginEmailTextBox.Focus();
    }

    private async void Register_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureUpdateAllowsContinue())
        {
            return;
        }

        if (ViewModel.Register.IsBusy)
        {
            return;
        }

        // Passwords are read from the PasswordBoxes, which the sync handlers keep equal to the
        // text boxes. They are cleared only on success, so a failed attempt can be retried without
        // retyping.
        if (await ViewModel.Register.CreateAccountAsync(RegisterPasswordBox.Password, RegisterConfirmPasswordBox.Password))
        {
            ClearRegisterPasswords();
        }
    }

    private async void SendVerification_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureUpdateAllowsContinue())
        {
            return;
        }

        if (ViewModel.Register.IsBusy)
        {
            return;
        }

        // Passes false here and true in ResendExistingVerification_Click; only that second handler
        // clears the register password fields on success.
        await ViewModel.Register.ResendVerificationAsync(false);
    }

    private async void ResendExistingVerification_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureUpdateAllowsContinue())
        {
            return;
        }

        if (ViewModel.Register.IsBusy)
        {
            return;
        }

        if (await ViewModel.Register.ResendVerificationAsync(true))
        {
            ClearRegisterPasswords();
        }
    }

    private async void VerifyEmail_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureUpdateAllowsContinue())
        {
            return;
        }

        if (ViewModel.Register.IsBusy)
        {
            return;
        }

        // After verification, the verified email is copied to the login form and focus moves to
        // its password box, so the user can sign in next.
        if (await ViewModel.Register.VerifyEmailAsync())
        {
            ViewModel.Login.Email = ViewModel.Register.Email;
            AuthTabs.SelectedIndex = 0;
            LoginPasswordBox.Focus();
        }
    }

    private async void SendReset_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureUpdateAllowsContinue())
        {
            return;
        }

        if (ViewModel.ForgotPassword.IsBusy)
        {
            return;
        }

        await ViewModel.ForgotPassword.SendResetAsync(false);
    }

    private async void ResendReset_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureUpdateAllowsContinue())
        {
            return;
        }

        if (ViewModel.ForgotPassword.IsBusy)
        {
            return;
        }

        await ViewModel.ForgotPassword.SendResetAsync(true);
    }

    private async void ResetPassword_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureUpdateAllowsContinue())
        {
            return;
        }

        if (ViewModel.ForgotPassword.IsBusy)
        {
            return;
        }

        // On success, the reset email moves to the login form and all four reset fields are
        // cleared. On failure they stay as typed for correction.
        if (await ViewModel.ForgotPassword.ResetPasswordAsync(ResetPasswordBox.Password, ResetConfirmPasswordBox.Password))
        {
            AuthTabs.SelectedIndex = 0;
            ViewModel.Login.Email = ViewModel.ForgotPassword.Email;
            ClearResetPasswords();
            LoginPasswordBox.Focus();
        }
    }

    /// <summary>
    /// Neither back-navigation handler checks the update gate or the busy flag.
    /// </summary>
    private void ReturnToRegister_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.Register.ReturnToAccountStage();
        ClearRegisterPasswords();
    }

    private void ReturnToForgotEmail_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.ForgotPassword.ReturnToEmailStage();
        ClearResetPasswords();
    }

    private void GoRegister_Click(object sender, RoutedEventArgs e)
    {
        // Carries the email typed on the login tab over to the register tab. The next handler does
        // the same for the forgot-password tab at index 2.
        ViewModel.Register.Email = ViewModel.Login.Email;
        AuthTabs.SelectedIndex = 1;
    }

    private void GoForgotPassword_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.ForgotPassword.Email = ViewModel.Login.Email;
        AuthTabs.SelectedIndex = 2;
    }

    private void OpenUpdateDownload_Click(object sender, RoutedEventArgs e)
    {
        // Uses the view model's download URL only when ClientUpdateService.IsSafeBrowserUrl
        // accepts it; otherwise a fixed fallback address is used.
        string url = ClientUpdateService.IsSafeBrowserUrl(ViewModel.Update.DownloadUrl)
            ? ViewModel.Update.DownloadUrl
            : "https://updates.example/download";
        try
        {
            // UseShellExecute set to true hands the URL to the shell, which opens it in the
            // default browser. On failure the error is logged and the status asks the user, in
            // Chinese, to visit the download page by hand.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            App.Services.Logger.Error("open client update download url failed.", ex);
            ViewModel.Login.StatusMessage = "无法打开浏览器，请手动访问 https://updates.example/download 下载最新版。";
        }
    }

    /// <summary>
    /// When the update result forbids continuing, shows the update message on the login tab and
    /// returns false, so the caller stops before any request.
    /// </summary>
    private bool EnsureUpdateAllowsContinue()
    {
        if (ViewModel.Update.CanContinue)
        {
            return true;
        }

        ViewModel.Login.StatusMessage = ViewModel.Update.Message;
        AuthTabs.SelectedIndex = 0;
        return false;
    }

    private void ShowLoginPasswordCheck_OnChanged(object sender, RoutedEventArgs e)
    {
        // Showing copies the hidden box's password into the text box and puts the caret at the
        // end; hiding copies the text back. The change events these writes raise run into the sync
        // guard, so they stop after one copy.
        if (ShowLoginPasswordCheck.IsChecked == true)
        {
            LoginPasswordTextBox.Text = LoginPasswordBox.Password;
            LoginPasswordBox.Visibility = Visibility.Collapsed;
            LoginPasswordTextBox.Visibility = Visibility.Visible;
            LoginPasswordTextBox.Focus();
            LoginPasswordTextBox.CaretIndex = LoginPasswordTextBox.Text.Length;
            return;
        }

        LoginPasswordBox.Password = LoginPasswordTextBox.Text;
        LoginPasswordTextBox.Visibility = Visibility.Collapsed;
        LoginPasswordBox.Visibility = Visibility.Visible;
        LoginPasswordBox.Focus();
    }

    private void LoginPasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_syncingPassword)
        {
            return;
        }

        // Typing "a" in the PasswordBox sets the flag and copies "a" to the TextBox. The
        // TextChanged event this raises returns at once, so no loop forms.
        _syncingPassword = true;
        LoginPasswordTextBox.Text = LoginPasswordBox.Password;
        _syncingPassword = false;
    }

    private void LoginPasswordTextBox_OnTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_syncingPassword)
        {
            return;
        }

        _syncingPassword = true;
        LoginPasswordBox.Password = LoginPasswordTextBox.Text;
        _syncingPassword = false;
    }

    private void ShowRegisterPasswordCheck_OnChanged(object sender, RoutedEventArgs e)
    {
        // Unlike the login toggle, this sets the guard for the whole switch, so copying values
        // between the pairs does not run the per-field sync handlers.
        _syncingRegisterPassword = true;
        if (ShowRegisterPasswordCheck.IsChecked == true)
        {
            RegisterPasswordTextBox.Text = RegisterPasswordBox.Password;
            RegisterConfirmPasswordTextBox.Text = RegisterConfirmPasswordBox.Password;
            RegisterPasswordBox.Visibility = Visibility.Collapsed;
            RegisterConfirmPasswordBox.Visibility = Visibility.Collapsed;
            RegisterPasswordTextBox.Visibility = Visibility.Visible;
            RegisterConfirmPasswordTextBox.Visibility = Visibility.Visible;
            RegisterPasswordTextBox.Focus();
            RegisterPasswordTextBox.CaretIndex = RegisterPasswordTextBox.Text.Length;
        }
        else
        {
            RegisterPasswordBox.Password = RegisterPasswordTextBox.Text;
            RegisterConfirmPasswordBox.Password = RegisterConfirmPasswordTextBox.Text;
            RegisterPasswordTextBox.Visibility = Visibility.Collapsed;
            RegisterConfirmPasswordTextBox.Visibility = Visibility.Collapsed;
            RegisterPasswordBox.Visibility = Visibility.Visible;
            RegisterConfirmPasswordBox.Visibility = Visibility.Visible;
            RegisterPasswordBox.Focus();
        }
        _syncingRegisterPassword = false;
    }

    private void RegisterPasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_syncingRegisterPassword)
        {
            return;
        }

        // Copies both password and confirmation, not only the value that changed, so this one
        // handler keeps both pairs equal.
        _syncingRegisterPassword = true;
        RegisterPasswordTextBox.Text = RegisterPasswordBox.Password;
        RegisterConfirmPasswordTextBox.Text = RegisterConfirmPasswordBox.Password;
        _syncingRegisterPassword = false;
    }

    private void RegisterPasswordTextBox_OnTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_syncingRegisterPassword)
        {
            return;
        }

        _syncingRegisterPassword = true;
        RegisterPasswordBox.Password = RegisterPasswordTextBox.Text;
        RegisterConfirmPasswordBox.Password = RegisterConfirmPasswordTextBox.Text;
        _syncingRegisterPassword = false;
    }

    private void ShowResetPasswordCheck_OnChanged(object sender, RoutedEventArgs e)
    {
        // Same pattern as the register toggle: the guard covers the whole switch of both reset
        // pairs.
        _syncingResetPassword = true;
        if (ShowResetPasswordCheck.IsChecked == true)
        {
            ResetPasswordTextBox.Text = ResetPasswordBox.Password;
            ResetConfirmPasswordTextBox.Text = ResetConfirmPasswordBox.Password;
            ResetPasswordBox.Visibility = Visibility.Collapsed;
            ResetConfirmPasswordBox.Visibility = Visibility.Collapsed;
            ResetPasswordTextBox.Visibility = Visibility.Visible;
            ResetConfirmPasswordTextBox.Visibility = Visibility.Visible;
            ResetPasswordTextBox.Focus();
            ResetPasswordTextBox.CaretIndex = ResetPasswordTextBox.Text.Length;
        }
        else
        {
            ResetPasswordBox.Password = ResetPasswordTextBox.Text;
            ResetConfirmPasswordBox.Password = ResetConfirmPasswordTextBox.Text;
            ResetPasswordTextBox.Visibility = Visibility.Collapsed;
            ResetConfirmPasswordTextBox.Visibility = Visibility.Collapsed;
            ResetPasswordBox.Visibility = Visibility.Visible;
            ResetConfirmPasswordBox.Visibility = Visibility.Visible;
            ResetPasswordBox.Focus();
        }
        _syncingResetPassword = false;
    }

    private void ResetPasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_syncingResetPassword)
        {
            return;
        }

        // Copies both reset pairs in one pass, like the register handler.
        _syncingResetPassword = true;
        ResetPasswordTextBox.Text = ResetPasswordBox.Password;
        ResetConfirmPasswordTextBox.Text = ResetConfirmPasswordBox.Password;
        _syncingResetPassword = false;
    }

    private void ResetPasswordTextBox_OnTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_syncingResetPassword)
        {
            return;
        }

        _syncingResetPassword = true;
        ResetPasswordBox.Password = ResetPasswordTextBox.Text;
        ResetConfirmPasswordBox.Password = ResetConfirmPasswordTextBox.Text;
        _syncingResetPassword = false;
    }

    private void ClearLoginPassword()
    {
        // The guard is set so that clearing one control does not write the other back partway
        // through.
        _syncingPassword = true;
        LoginPasswordBox.Clear();
        LoginPasswordTextBox.Clear();
        _syncingPassword = false;
    }

    private void ClearRegisterPasswords()
    {
        _syncingRegisterPassword = true;
        RegisterPasswordBox.Clear();
        RegisterConfirmPasswordBox.Clear();
        RegisterPasswordTextBox.Clear();
        RegisterConfirmPasswordTextBox.Clear();
        _syncingRegisterPassword = false;
    }

    private void ClearResetPasswords()
    {
        _syncingResetPassword = true;
        ResetPasswordBox.Clear();
        ResetConfirmPasswordBox.Clear();
        ResetPasswordTextBox.Clear();
        ResetConfirmPasswordTextBox.Clear();
        _syncingResetPassword = false;
    }

    protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Enter submits only while the login tab at index 0 is selected. Login_Click then applies
        // the same update and busy checks as a button press.
        if (e.Key == System.Windows.Input.Key.Enter && AuthTabs.SelectedIndex == 0)
        {
            Login_Click(this, new RoutedEventArgs());
        }
    }

    /// <summary>
    /// Groups the four child view models. Login, register and forgot-password all share
    /// App.Services.AuthSession, and the update prompt needs no session.
    /// </summary>
    private sealed class LoginShellViewModel
    {
        public LoginShellViewModel()
        {
            Update = new UpdatePromptViewModel();
            Login = new LoginViewModel(App.Services.AuthSession);
            Register = new RegisterViewModel(App.Services.AuthSession);
            ForgotPassword = new ForgotPasswordViewModel(App.Services.AuthSession);
        }

        public UpdatePromptViewModel Update { get; }

        public LoginViewModel Login { get; }

        public RegisterViewModel Register { get; }

        public ForgotPasswordViewModel ForgotPassword { get; }
    }
}
