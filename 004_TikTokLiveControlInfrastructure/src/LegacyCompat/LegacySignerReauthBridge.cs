using TikTokLiveControl.Core.Services;

namespace TikTokLiveControl.Infrastructure.LegacyCompat;

public sealed record LegacySignerCredentials(
    string SignerBaseUrl,
    string LicenseKey,
    string DeviceId,
    string SessionToken,
    string AppSecret,
    string Extra);

/// <summary>
/// Hands the licence's signer session to the services that sign requests.
/// </summary>
public sealed class LegacySignerReauthBridge
{
    public LegacySignerReauthBridge(IAppLogger logger, LicenseService license)
    {
    }

    /// <summary>
    /// Every null argument becomes an empty string, so the record never holds null. The constructor
    /// keeps neither of its arguments.
    /// </summary>
    public LegacySignerCredentials CreateCredentials(string signerBaseUrl, string licenseKey, string deviceId, string sessionToken, string appSecret, string extra)
    {
        return new LegacySignerCredentials(signerBaseUrl ?? string.Empty, licenseKey ?? string.Empty, deviceId ?? string.Empty, sessionToken ?? string.Empty, appSecret ?? string.Empty, extra ?? string.Empty);
    }
}
