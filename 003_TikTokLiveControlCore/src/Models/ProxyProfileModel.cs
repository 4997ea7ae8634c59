/*
 * Describes one saved network proxy, which may be bound to an account, and turns it into a status
 * label and a proxy URL. NormalizeProxyType is the shared gate. Both the displayed type and the
 * URL scheme pass through it, so any unrecognised type is shown and used as socks5.
 */
namespace TikTokLiveControl.Core.Models;

public sealed class ProxyProfileModel
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string? AccountId { get; set; }
    public string ProxyType { get; set; } = "socks5";
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string Remark { get; set; } = string.Empty;
    public bool Enabled { get; set; }
    public string TestUrl { get; set; } = "https://www.google.com/generate_204";
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.Now;

    public string DisplayStatus
    {
        get
        {
            // A blank host, or a port of zero or less, counts as unconfigured even when Enabled is
            // true.
            if (string.IsNullOrWhiteSpace(Host) || Port <= 0)
                return "未配置网络";
            if (!Enabled)
                return "已配置网络";
            return DisplayProxyType + " 已启用";
        }
    }

    public string DisplayProxyType => NormalizeProxyType(ProxyType).ToUpperInvariant();

    public string ToProxyServer()
    {
        var proxyType = NormalizeProxyType(ProxyType);
        if (string.IsNullOrWhiteSpace(Username))
            return $"{proxyType}://{Host}:{Port}";

        var user = Uri.EscapeDataString(Username);
        var pass = Uri.EscapeDataString(Password ?? string.Empty);
        return $"{proxyType}://{user}:{pass}@{Host}:{Port}";
    }

    public static string NormalizeProxyType(string? value)
    {
        // Blank input and unknown values such as "socks4" both become "socks5", and "socks" is an
        // alias for it.
        var text = string.IsNullOrWhiteSpace(value) ? "socks5" : value.Trim().ToLowerInvariant();
        return text switch
        {
            "socks" or "socks5" => "socks5",
            "http" => "http",
            "https" => "https",
            _ => "socks5"
        };
    }
}
