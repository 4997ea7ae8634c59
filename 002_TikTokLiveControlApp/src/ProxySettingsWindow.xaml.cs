/*
 * Edits the proxy profile of one account. On load it fetches the saved profile through
 * App.Services.Proxy and copies it into the form, and Collect reads the form back into a new
 * ProxyProfileModel. Test_Click builds a relay from the collected, unsaved values and tries to
 * connect through it to the test URL's host and port, then reports success or a translated error.
 * Save_Click persists the collected profile, exposes it in SavedProfile and closes the dialog with
 * a true result.
 */
using System;
using System.Threading;
using System.Windows;
using TikTokLiveControl.Core.Models;

namespace TikTokLiveControl.App
{
    public partial class ProxySettingsWindow : Window
    {
        private const string DefaultProxyTestUrl = "https://www.tiktok.com/";
        private readonly AccountModel _account;
        /// <summary>
        /// Starts as an empty profile and is replaced only in Save_Click, so a caller that reads it
        /// after a cancelled dialog gets the default.
        /// </summary>
        public ProxyProfileModel SavedProfile { get; private set; } = new();

        public ProxySettingsWindow(AccountModel account)
        {
            _account = account;
            InitializeComponent();
            // The profile loads asynchronously after the window is shown, so the fields keep their
            // XAML defaults until the load finishes.
            Loaded += async (_, _) => Fill(await App.Services.Proxy.LoadForAccountAsync(_account.Id));
        }

        private void Fill(ProxyProfileModel p)
        {
            EnabledBox.IsChecked = p.Enabled;
            TypeBox.SelectedValue = ProxyProfileModel.NormalizeProxyType(p.ProxyType);
            HostBox.Text = p.Host;
            // Port 0 means no port and is shown as an empty box. Collect turns an empty or
            // non-numeric box back into 0.
            PortBox.Text = p.Port == 0 ? string.Empty : p.Port.ToString();
            UserBox.Text = p.Username;
            PasswordBox.Password = p.Password;
            TestUrlBox.Text = NormalizeTestUrl(p.TestUrl);
            RemarkBox.Text = p.Remark;
        }

        /// <summary>
        /// Builds a fresh profile from the current fields on each call. Every text field is trimmed
        /// except the password, which is kept exactly as typed.
        /// </summary>
        private ProxyProfileModel Collect() => new()
        {
            AccountId = _account.Id,
            Enabled = EnabledBox.IsChecked == true,
            ProxyType = ProxyProfileModel.NormalizeProxyType(TypeBox.SelectedValue?.ToString()),
            Host = HostBox.Text.Trim(),
            Port = int.TryParse(PortBox.Text, out var port) ? port : 0,
            Username = UserBox.Text.Trim(),
            Password = PasswordBox.Password,
            TestUrl = NormalizeTestUrl(TestUrlBox.Text),
            Remark = RemarkBox.Text.Trim(),
        };

        /// <summary>
        /// Tests the values currently in the form rather than the saved profile, so edits can be
        /// checked before saving.
        /// </summary>
        private async void Test_Click(object sender, RoutedEventArgs e)
        {
            var p = Collect();
            // When IsUsable rejects the profile, a warning asks for the proxy to be enabled and
            // for type, host and port to be filled in, and no connection is attempted.
            if (!WebViewSocks5Relay.IsUsable(p))
            {
                MessageBox.Show("请先启用账号代理网络，并填写代理类型、主机和端口。", "连接测试失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                var target = ResolveTestTarget(p.TestUrl);
                // This callback sends relay log messages to the app logger. A message is logged as
                // an error when an exception comes with it.
                using var relay = new WebViewSocks5Relay(p, (message, ex) =>
                {
                    if (ex is null)
                        App.Services.Logger.Info(message);
                    else
                        App.Services.Logger.Error(message, ex);
                });
                // The connect attempt is cancelled after 20 seconds. TranslateProxyError maps the
                // resulting cancellation message to the timeout text.
                using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                // ConfigureAwait(true) resumes on the UI thread, where the MessageBox below must
                // run.
                var result = await relay.TestConnectAsync(target.Host, target.Port, timeoutCts.Token).ConfigureAwait(true);
                MessageBox.Show(BuildTestMessage(result, target), result.Ok ? "连接测试成功" : "连接测试失败", MessageBoxButton.OK, result.Ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                // GetBaseException unwraps nested exceptions, so the innermost message is the one
                // matched against the known phrases.
                MessageBox.Show("代理连通性测试失败：" + TranslateProxyError(ex.GetBaseException().Message), "连接测试失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            // Resets only the form to a blank profile for this account. Nothing is stored until
            // Save is clicked.
            Fill(new ProxyProfileModel { AccountId = _account.Id });
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            SavedProfile = Collect();
            await App.Services.Proxy.SaveAsync(SavedProfile);
            MessageBox.Show("网络配置已保存，重新打开账号后生效。", "网络配置", MessageBoxButton.OK, MessageBoxImage.Information);
            // The dialog closes with a true result only after SaveAsync has completed.
            DialogResult = true;
            Close();
        }

        private static ProxyTestTarget ResolveTestTarget(string? testUrl)
        {
            // Falls back to the default when the URL is not absolute or has no host. For example,
            // "tiktok.com" without a scheme is replaced by the default URL.
            if (!Uri.TryCreate(testUrl, UriKind.Absolute, out var uri) || string.IsNullOrWhiteSpace(uri.Host))
                uri = new Uri(DefaultProxyTestUrl);

            var port = uri.Port > 0 ? uri.Port : (uri.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase) ? 80 : 443);
            return new ProxyTestTarget(uri.Host, port, uri.ToString());
        }

        private static string BuildTestMessage(WebViewSocks5RelayTestResult result, ProxyTestTarget target)
        {
            if (result.Ok)
                return $"代理连通成功：已通过当前账号代理连接到 {target.Host}:{target.Port}。\n\n测试地址：{target.Url}\n保存后请重新打开账号页，让浏览器使用新的网络配置。";

            var reason = TranslateProxyError(result.Message);
            return $"代理连通性测试失败：无法通过当前账号代理连接到 {target.Host}:{target.Port}。\n\n测试地址：{target.Url}\n原因：{reason}\n\n请检查代理类型、主机、端口、用户名、密码是否正确，并确认该代理出口可以访问 TikTok 直播页面。";
        }

        /// <summary>
        /// Maps known English error phrases to localized explanations using ordered,
        /// case-insensitive substring checks, so the first matching group wins. A null or blank
        /// message gives a fixed "no clear error" text.
        /// </summary>
        private static string TranslateProxyError(string? message)
        {
            if (string.IsNullOrWhiteSpace(message)) return "代理未返回明确错误。";
            var text = message.Trim();
            // Any message containing "canceled" or "timeout" is reported as a timeout, including
            // the 20-second cancellation from Test_Click.
            if (text.Contains("operation was canceled", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("canceled", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("cancelled", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("timed out", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("timeout", StringComparison.OrdinalIgnoreCase))
                return "连接超时。通常是代理不可达、代理出口无法访问目标网站，或网络响应太慢。";
            if (text.Contains("Unexpected end of SOCKS stream", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("closed the connection unexpectedly", StringComparison.OrdinalIgnoreCase))
                return "代理服务端在 SOCKS 握手或 CONNECT 阶段提前断开连接。通常是代理账号/密码不匹配、代理线路不可用，或该代理出口拒绝访问目标网站。";
            if (text.Contains("authentication failed", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("username/password", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("rejected authentication methods", StringComparison.OrdinalIgnoreCase))
                return "代理账号或密码认证失败。";
            if (text.Contains("connection refused", StringComparison.OrdinalIgnoreCase))
                return "代理服务器拒绝连接，请检查端口或服务状态。";
            if (text.Contains("host unreachable", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("network unreachable", StringComparison.OrdinalIgnoreCase))
                return "代理出口无法访问目标网站。";
            if (text.Contains("No such host is known", StringComparison.OrdinalIgnoreCase))
                return "代理主机无法解析，请检查主机地址。";
            // Messages that match none of the phrases are shown trimmed but untranslated.
            return text;
        }

        private static string NormalizeTestUrl(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return DefaultProxyTestUrl;
            var text = value.Trim();
            if (text.Contains("google.com/generate_204", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("www.google.com", StringComparison.OrdinalIgnoreCase))
                return DefaultProxyTestUrl;
            return text;
        }

        /// <summary>
        /// Holds the host and port handed to the relay test, plus the normalized URL text shown in
        /// the result messages.
        /// </summary>
        private sealed record ProxyTestTarget(string Host, int Port, string Url);
    }
}
