/*
 * Configuration model for fetching stream parameters by device id. It holds global switches and
 * defaults, the login and channel-sync URLs, and lists of channels, endpoints and accounts. The
 * lists start empty, and StreamKeyDidLegacyChannel derives a display label that is excluded from
 * JSON. The catalog only stores these values; whatever reads it decides how they are used.
 */
using System.Text.Json.Serialization;

namespace TikTokLiveControl.Core.Models;

public sealed class StreamKeyDidProviderCatalog
{
    public bool Enabled { get; set; }
    public bool PreferNoPhoneMsj { get; set; }
    public bool SyncLegacyChannelBeforeFetch { get; set; }
    /// <summary>
    /// Zero unless configured; nothing in this class enforces a minimum.
    /// </summary>
    public int TimeoutSeconds { get; set; }
    /// <summary>
    /// The region and aid fall back to these strings when none is configured.
    /// </summary>
    public string DefaultRegion { get; set; } = "us";
    public string DefaultAid { get; set; } = "1233";
    public string LegacyTkToolsUser { get; set; } = string.Empty;
    public string LegacyDeviceCode { get; set; } = string.Empty;
    public string LegacyLoginUrl { get; set; } = "https://legacy-api.example/v2/tiktok/api/channel/index.php";
    public string LegacyLoginCaptchaUrl { get; set; } = "https://legacy-api.example/v1/captcha/index.php";
    public string LegacyChannelSyncUrl { get; set; } = "https://legacy-api.example/v2/tiktok/api/channelsync/index.php";
    public List<StreamKeyDidLegacyChannel> LegacyChannels { get; set; } = [];
    public List<StreamKeyDidEndpoint> Endpoints { get; set; } = [];
    public List<StreamKeyDidAccount> Accounts { get; set; } = [];
    public string Notes { get; set; } = string.Empty;
}

/// <summary>
/// One endpoint entry. It is enabled unless the configuration says otherwise.
/// </summary>
public sealed class StreamKeyDidEndpoint
{
    public string Name { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string Mode { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
}

/// <summary>
/// One account entry linking an account to its device and channel identifiers. It is enabled by
/// default, like endpoints.
/// </summary>
public sealed class StreamKeyDidAccount
{
    public bool Enabled { get; set; } = true;
    public string AccountId { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string Region { get; set; } = string.Empty;
    public string Aid { get; set; } = string.Empty;
    public string TkToolsUser { get; set; } = string.Empty;
    public string ChannelName { get; set; } = string.Empty;
    public string ChannelDeviceId { get; set; } = string.Empty;
    public string ChannelId { get; set; } = string.Empty;
    public string TikTokUsername { get; set; } = string.Empty;
}

/// <summary>
/// One channel record with its identifiers, owner details and expiry. Status and IsOccupied are
/// stored as plain integers.
/// </summary>
public sealed class StreamKeyDidLegacyChannel
{
    public string ChannelId { get; set; } = string.Empty;
    public string ChannelName { get; set; } = string.Empty;
    public string ChannelDeviceId { get; set; } = string.Empty;
    public string TikTokUsername { get; set; } = string.Empty;
    public string TikTokUserId { get; set; } = string.Empty;
    public string PhoneDid { get; set; } = string.Empty;
    public string Region { get; set; } = string.Empty;
    public string Aid { get; set; } = string.Empty;
    public string TkToolsUser { get; set; } = string.Empty;
    public string ExpireTime { get; set; } = string.Empty;
    public int Status { get; set; }
    public int IsOccupied { get; set; }

    /// <summary>
    /// Computed on every read and ignored by System.Text.Json, so it never round-trips through
    /// saved configuration.
    /// </summary>
    [JsonIgnore]
    public string DisplayLabel
    {
        get
        {
            // A blank ChannelName gives a fixed fallback label. Otherwise the name is trimmed, but
            // ChannelDeviceId is used untrimmed.
            var name = string.IsNullOrWhiteSpace(ChannelName) ? "未命名通道" : ChannelName.Trim();
            // The username is normalized by AccountModel.NormalizeUsername. The "(@...)" part is
            // left out when the normalized value is blank.
            var username = AccountModel.NormalizeUsername(TikTokUsername);
            var usernamePart = string.IsNullOrWhiteSpace(username) ? string.Empty : $" (@{username})";
            var deviceId = string.IsNullOrWhiteSpace(ChannelDeviceId) ? string.Empty : $" #{ChannelDeviceId}";
            // For name " Main ", a normalized username "abc" and device id "42", the label is
            // "Main (@abc) #42".
            return $"{name}{usernamePart}{deviceId}";
        }
    }
}
