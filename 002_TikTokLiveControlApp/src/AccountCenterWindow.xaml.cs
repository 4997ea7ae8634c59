/*
 * Hosts the account center window around a view model built from the shared auth session, and
 * disposes the view model when the window closes. On load it refreshes account data and, if asked,
 * puts keyboard focus on the redeem code box. Each button handler does nothing while its busy flag
 * is set. Logout first releases task leases within a two-second limit, then logs out and closes
 * the window with a false result.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using TikTokLiveControl.App.ViewModels.Auth;

namespace TikTokLiveControl.App;

public partial class AccountCenterWindow : Window
{
    private readonly AccountCenterViewModel _viewModel;
    private readonly bool _focusRedeem;

    public AccountCenterWindow(bool focusRedeem = false)
    {
        _focusRedeem = focusRedeem;
        InitializeComponent();
        _viewModel = new AccountCenterViewModel(App.Services.AuthSession);
        DataContext = _viewModel;

        // The view model's lifetime is tied to the window: it is disposed on Closed.
        Closed += (_, _) => _viewModel.Dispose();
        Loaded += AccountCenterWindow_Loaded;
    }

    private async void AccountCenterWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await _viewModel.RefreshAsync();
        // Focus is set only after the refresh has finished.
        if (_focusRedeem)
        {
            RedeemCodeTextBox.Focus();
            Keyboard.Focus(RedeemCodeTextBox);
        }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.IsBusy)
        {
            return;
        }

        await _viewModel.RefreshAsync();
    }

    private async void Redeem_Click(object sender, RoutedEventArgs e)
    {
        // Redeeming has its own busy flag, separate from the window's IsBusy.
        if (_viewModel.Redeem.IsBusy)
        {
            return;
        }

        await _viewModel.Redeem.RedeemAsync();
    }

    private async void Logout_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.IsBusy)
        {
            return;
        }

        // Lease release runs before logout; its failures are logged and swallowed, so logout still
        // happens.
        await ReleaseTaskLeasesForLogoutAsync();
        await _viewModel.LogoutAsync();
        DialogResult = false;
        Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private static async Task ReleaseTaskLeasesForLogoutAsync()
    {
        try
        {
            // The token cancels after two seconds, which ends the wait through the
            // OperationCanceledException handler below.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            await App.Services.TaskLeases.ReleaseAllForShutdownAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
            // A timeout is logged as info rather than error, and neither case stops the logout.
            App.Services.Logger.Info("Task lease release on account logout timed out.");
        }
        catch (Exception ex)
        {
            App.Services.Logger.Error("Task lease release on account logout failed.", ex);
        }
    }

    private void OpenWebsite_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute hands the address to the system's default handler.
        Process.Start(new ProcessStartInfo("https://official-site.example") { UseShellExecute = true });
    }
}
