using System.Text.RegularExpressions;
using System.Windows;
using TikTokLiveControl.Core.Models;

namespace TikTokLiveControl.App;

/// <summary>
/// Shows and edits the account's DID binding; saving enables it.
/// </summary>
public partial class DidStreamKeyWindow : Window
{
    private readonly AccountModel _account;
    private StreamKeyDidAccount? _binding;

    public DidStreamKeyWindow(AccountModel account)
    {
        InitializeComponent();
        _account = account;
        AccountText.Text = account.FullDisplayName;
        Loaded += async (_, _) =>
        {
            _binding = await App.Services.DidStreamKeys.LoadEditableAccountBindingAsync(_account);
            StatusText.Text = await App.Services.DidStreamKeys.DescribeAccountBindingAsync(_account);
            DeviceIdBox.Text = _binding.DeviceId;
            RegionBox.Text = _binding.Region;
            AidBox.Text = _binding.Aid;
        };
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        var deviceId = DeviceIdBox.Text.Trim();
        if (_binding is null || !Regex.IsMatch(deviceId, "^[0-9]{15,20}$"))
        {
            MessageBox.Show("DID 必须是 15 到 20 位纯数字。", "DID 取码配置", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _binding.AccountId = _account.Id;
        _binding.Username = _account.Username;
        _binding.DeviceId = deviceId;
        _binding.Region = RegionBox.Text.Trim();
        _binding.Aid = AidBox.Text.Trim();
        _binding.Enabled = true;
        await App.Services.DidStreamKeys.SaveAccountBindingAsync(_binding);
        DialogResult = true;
        Close();
    }
}
