/*
 * Provides a license activation window that shows the machine fingerprint, device ID, status
 * message and expiry from the shared license service. The window renders that service's current
 * state and re-renders whenever its StateChanged event fires, unsubscribing when the window
 * closes. On first load it fills in the saved key and may verify it. Activation saves the server
 * URL and key, binds the device, and falls back to verification if binding is not valid. When
 * CloseOnValidLicense is set, a valid result ends the dialog with DialogResult true.
 */
using System.Windows;
using TikTokLiveControl.Core.Models;

namespace TikTokLiveControl.App;

public partial class AuthorizationWindow : Window
{
    /// <summary>
    /// Guards LoadStateAsync so the key box, render and verification run only once, even if Loaded
    /// is raised again.
    /// </summary>
    private bool _loaded;

    public bool ActivationSucceeded { get; private set; }

    /// <summary>
    /// When true, a valid license closes the window with DialogResult true instead of showing a
    /// result message.
    /// </summary>
    public bool CloseOnValidLicense { get; init; }

    public bool VerifySavedLicenseOnLoaded { get; init; }

    public AuthorizationWindow()
    {
        InitializeComponent();
        Loaded += async (_, _) => await LoadStateAsync();
        App.Services.License.StateChanged += OnLicenseStateChanged;
        // Detaches from the shared license service so it stops calling Render on a window that has
        // closed.
        Closed += (_, _) => App.Services.License.StateChanged -= OnLicenseStateChanged;
    }

    private async Task LoadStateAsync()
    {
        if (_loaded)
        {
            return;
        }

        _loaded = true;
        LicenseBox.Text = App.Services.Settings.Settings.LicenseKey;
        Render(App.Services.License.CurrentState);
        // Contacts the service only when asked and a key is saved; otherwise an already valid
        // state counts as success.
        if (VerifySavedLicenseOnLoaded && !string.IsNullOrWhiteSpace(App.Services.Settings.Settings.LicenseKey))
        {
            await VerifySavedLicenseAsync();
        }
        else if (App.Services.License.CurrentState.IsValid)
        {
            ActivationSucceeded = true;
            CompleteIfStartupGate();
        }
    }

    private void OnLicenseStateChanged(LicenseState state)
    {
        // Controls may only be touched on the window's dispatcher thread, so rendering is
        // marshalled there.
        Dispatcher.Invoke(() => Render(state));
    }

    private void Render(LicenseState state)
    {
        DeviceCodeText.Text = state.MachineFingerprint ?? string.Empty;
        DeviceIdText.Text = state.DeviceId ?? string.Empty;
        StatusText.Text = state.Message;
        // A null expiry is shown as "-".
        ExpiresText.Text = state.ExpiresAt?.ToString("yyyy-MM-dd HH:mm:ss") ?? "-";
    }

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        var key = LicenseBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(key))
        {
            MessageBox.Show("请先填写授权码。", "授权中心", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // Disabling the whole window blocks repeat clicks while the awaits run; the finally
            // block re-enables it even after an exception.
            IsEnabled = false;
            var serverUrl = ResolveLicenseServerBaseUrl();
            await App.Services.License.SaveSettingsAsync(serverUrl, key);
            var state = await App.Services.License.BindDeviceAsync();
            // If binding does not return a valid state, a verification result replaces it and is
            // what gets rendered.
            if (!state.IsValid)
            {
                state = await App.Services.License.VerifyAsync();
            }

            Render(state);
            ActivationSucceeded = state.IsValid;
            // A message box appears only when the window was not closed by the startup gate.
            if (!CompleteIfStartupGate())
            {
                MessageBox.Show(state.Message, "授权中心", MessageBoxButton.OK, state.IsValid ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            App.Services.Logger.Error("Authorization activation failed.", ex);
            MessageBox.Show("授权服务不可用，请联系管理员。", "授权失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsEnabled = true;
        }
    }

    private string ResolveLicenseServerBaseUrl()
    {
        return TikTokLiveControl.Core.Services.LicenseEndpointProvider.NormalizePersistedBaseUrl(App.Services.Settings.Settings.ServerBaseUrl);
    }

    private async Task VerifySavedLicenseAsync()
    {
        try
        {
            IsEnabled = false;
            var state = await App.Services.License.VerifyAsync();
            Render(state);
            ActivationSucceeded = state.IsValid;
            CompleteIfStartupGate();
        }
        catch (Exception ex)
        {
            App.Services.Logger.Error("Startup saved license verification failed.", ex);
            MessageBox.Show("授权服务不可用，请联系管理员。", "授权失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsEnabled = true;
        }
    }

    /// <summary>
    /// Returns true only when both flags are set. WPF allows setting DialogResult only on a window
    /// opened with ShowDialog.
    /// </summary>
    private bool CompleteIfStartupGate()
    {
        if (!CloseOnValidLicense || !ActivationSucceeded)
        {
            return false;
        }

        DialogResult = true;
        Close();
        return true;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
