using System.Text.Json.Serialization;
using TikTokLiveControl.Core.Models;

namespace TikTokLiveControl.Core.Services.Auth;

/// <summary>
/// Stores the refresh token between runs. Loading returns null when nothing is stored.
/// </summary>
public interface IAuthTokenStore
{
    Task<string?> LoadRefreshTokenAsync(CancellationToken cancellationToken = default);
    Task SaveRefreshTokenAsync(string refreshToken, CancellationToken cancellationToken = default);
    Task ClearAsync(CancellationToken cancellationToken = default);
}

public static class AuthConstants
{
    /// <summary>
    /// Codes that end the session: the local session is cleared and the user signs in again.
    /// </summary>
    public static IReadOnlySet<string> TerminalErrorCodes { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "AUTH_REQUIRED", "TOKEN_INVALID", "SESSION_REVOKED", "SESSION_EXPIRED",
        "DEVICE_REPLACED", "DEVICE_DISABLED", "DEVICE_MISMATCH", "DEVICE_NOT_BOUND", "DEVICE_REVOKED", "DEVICE_NOT_MATCHED",
        "INVALID_REFRESH_TOKEN", "REFRESH_TOKEN_REVOKED", "REFRESH_TOKEN_EXPIRED",
        "ACCOUNT_DISABLED", "ACCOUNT_FROZEN"
    };

    /// <summary>
    /// Codes answered by refreshing the access token and trying again.
    /// </summary>
    public static IReadOnlySet<string> RefreshableErrorCodes { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "TOKEN_EXPIRED"
    };
}

public class AuthTokenPair
{
    public string AccessToken { get; set; } = string.Empty;
    public string RefreshToken { get; set; } = string.Empty;
    public DateTimeOffset? ExpiresAt { get; set; }
}

public sealed class AuthUserProfile
{
    public string Email { get; set; } = string.Empty;
    public string? Username { get; set; }
    public string? Status { get; set; }
    public AuthSubscriptionStatus? Subscription { get; set; }
}

public sealed class AuthSubscriptionStatus
{
    [JsonPropertyName("status")]
    public string SubscriptionStatus { get; set; } = string.Empty;
    public bool HasSoftwareAccess { get; set; }
    public string? Reason { get; set; }
    public string? PlanName { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
    public int MaxDevices { get; set; }
    public int MaxStreamingTasks { get; set; }
}

public sealed class AuthDeviceSummary
{
    public string? DeviceId { get; set; }
    public string? InstallationId { get; set; }
    public string? DeviceName { get; set; }
    public string? Status { get; set; }
    public string? ClientVersion { get; set; }
}

public sealed class AuthMessageResponse
{
    public string? Message { get; set; }
}

public sealed class AuthHeartbeatResult
{
    public bool Success { get; set; }
    public bool Terminal { get; set; }
    public string? Code { get; set; }
    public string? Message { get; set; }
    public string? RequestId { get; set; }
}

/// <summary>
/// What the client knows of the signed-in account. Only the server's answers set IsAuthorized.
/// </summary>
public sealed class AuthState
{
    public bool IsAuthenticated { get; set; }
    public bool IsAuthorized { get; set; }
    public bool HasSoftwareAccess { get; set; }
    public bool IsInGracePeriod { get; set; }
    public int ConsecutiveHeartbeatFailures { get; set; }
    public int MaxDevices { get; set; }
    public int MaxStreamingTasks { get; set; }
    public string Email { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string AccountStatus { get; set; } = string.Empty;
    public string SubscriptionStatus { get; set; } = string.Empty;
    public string SessionStatus { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string InstallationId { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public string DeviceStatus { get; set; } = string.Empty;
    public string ClientVersion { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string? PlanName { get; set; }
    public string? Reason { get; set; }
    public string? ErrorCode { get; set; }
    public string? RequestId { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
    public DateTimeOffset? LastStatusRefreshAt { get; set; }
    public DateTimeOffset? LastRefreshAt { get; set; }
    public DateTimeOffset? LastHeartbeatAt { get; set; }

    /// <summary>
    /// Whole days left, counting a started day; 0 once expired, null without an expiry.
    /// </summary>
    public int? RemainingDays => ExpiresAt is null ? null : Math.Max(0, (int)Math.Ceiling((ExpiresAt.Value - DateTimeOffset.Now).TotalDays));

    public AuthState Clone() => (AuthState)MemberwiseClone();

    public static AuthState LoggedOut(string? message = null) => new()
    {
        SessionStatus = "未登录",
        Message = message ?? "请登录账号。"
    };

    /// <summary>
    /// Shows the account session in the licence shape the main window reads. Valid only when the
    /// server authenticated and authorized the session.
    /// </summary>
    public LicenseState ToLicenseState(int maxAccounts) => new()
    {
        IsConfigured = true,
        IsValid = IsAuthenticated && IsAuthorized,
        Status = IsAuthenticated && IsAuthorized ? "Valid" : (IsAuthenticated ? "Unauthorized" : "LoggedOut"),
        Message = Message,
        DeviceId = DeviceId,
        ExpiresAt = ExpiresAt,
        RemainingDays = RemainingDays,
        MaxDevices = MaxDevices > 0 ? MaxDevices : null,
        MaxStreamingTasks = MaxStreamingTasks > 0 ? MaxStreamingTasks : maxAccounts,
        DeviceBound = !string.IsNullOrWhiteSpace(DeviceId),
        Plan = PlanName,
        LastVerifyTime = LastStatusRefreshAt,
        LastHeartbeatTime = LastHeartbeatAt,
        LastError = ErrorCode
    };
}
