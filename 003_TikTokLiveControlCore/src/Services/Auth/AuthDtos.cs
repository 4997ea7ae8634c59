/*
 * Defines the data passed around authentication: device identity, local identity diagnostics, an
 * error type that carries an API error code, and the login response, which adds a user profile to
 * a token pair.
 */
namespace TikTokLiveControl.Core.Services.Auth;

public sealed record AuthDeviceIdentity(
    string DeviceId,
    string InstallationId,
    string MachineFingerprint,
    string DeviceName,
    string OsVersion,
    string ClientVersion);

public sealed record AuthLocalIdentityDiagnostics(
    bool InstallationExists,
    string InstallationIdSuffix,
    string DeviceIdSuffix)
{
    /// <summary>
    /// Means no installation was found, with both suffixes blank.
    /// </summary>
    public static AuthLocalIdentityDiagnostics Empty { get; } = new(false, string.Empty, string.Empty);
}

public sealed class AuthApiException : Exception
{
    public AuthApiException(string code, string message, string? requestId = null, System.Net.HttpStatusCode statusCode = default)
        : base(string.IsNullOrWhiteSpace(message) ? code : message)
    {
        Code = code;
        RequestId = requestId;
        StatusCode = statusCode;
    }

    public string Code { get; }
    public string? RequestId { get; }
    public System.Net.HttpStatusCode StatusCode { get; }
    /// <summary>
    /// Each access checks the code against the AuthConstants sets.
    /// </summary>
    public bool IsTerminal => AuthConstants.TerminalErrorCodes.Contains(Code);
    public bool ShouldRefresh => AuthConstants.RefreshableErrorCodes.Contains(Code);
}

public sealed class AuthLoginResponse : AuthTokenPair
{
    [System.Text.Json.Serialization.JsonPropertyName("user")]
    public AuthUserProfile User { get; set; } = new();
}
