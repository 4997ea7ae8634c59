/*
 * Records the outcome of license verification: status and message, limits, device binding, expiry
 * and check times. The signer session members are marked JsonIgnore, so System.Text.Json leaves
 * them out when the object is serialized. StatusText, MaxAccounts, HasSignerSession and
 * LastVerifiedAt are read-only views over other fields.
 */
using System.Text.Json.Serialization;

namespace TikTokLiveControl.Core.Models;

public sealed class LicenseState
{
    public string Status { get; set; } = "NotConfigured";

    public string Message { get; set; } = "未配置授权服务器";

    public bool IsConfigured { get; set; }

    public bool IsValid { get; set; }

    public string ServerBaseUrl { get; set; } = string.Empty;

    public string LicenseKeyMasked { get; set; } = string.Empty;

    public string? DeviceId { get; set; }

    public string? MachineFingerprint { get; set; }

    public DateTimeOffset? ExpiresAt { get; set; }

    public int? RemainingDays { get; set; }

    public int? MaxDevices { get; set; }

    public int? CurrentDevices { get; set; }

    public int? MaxStreamingTasks { get; set; }

    public int? CurrentStreamingTasks { get; set; }

    public DateTimeOffset? LastVerifyTime { get; set; }

    public DateTimeOffset? LastHeartbeatTime { get; set; }

    public string? LastError { get; set; }

    public string StatusText => Message;

    /// <summary>
    /// Falls back to 10 only when MaxStreamingTasks is null; a value of 0 stays 0.
    /// </summary>
    public int MaxAccounts => MaxStreamingTasks ?? 10;

    public bool DeviceBound { get; set; }

    public string? LicenseType { get; set; }

    public string? Plan { get; set; }

    [JsonIgnore]
    public string? SignerSessionToken { get; set; }

    [JsonIgnore]
    public DateTimeOffset? SignerSessionExpiresAt { get; set; }

    [JsonIgnore]
    public string? SignerAppSecret { get; set; }

    [JsonIgnore]
    public DateTimeOffset? SignerCredentialUpdatedAt { get; set; }

    /// <summary>
    /// Checks only that a token is present, not SignerSessionExpiresAt.
    /// </summary>
    [JsonIgnore]
    public bool HasSignerSession => !string.IsNullOrWhiteSpace(SignerSessionToken);

    public DateTimeOffset? LastVerifiedAt => LastVerifyTime;
}
