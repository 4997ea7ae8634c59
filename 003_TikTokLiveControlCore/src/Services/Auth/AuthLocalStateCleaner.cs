/*
 * Clears local authentication state at three levels. Session clearing only logs. Refresh-token
 * clearing goes through the token store. Installation clearing runs an optional callback given at
 * construction. ClearAllLocalAuthStateAsync runs the refresh-token step before the installation
 * step, and every step first logs its scope with blank reason codes and request ids shown as a
 * placeholder.
 */
namespace TikTokLiveControl.Core.Services.Auth;

public sealed class AuthLocalStateCleaner : IAuthLocalStateCleaner
{
    private readonly IAuthTokenStore _tokenStore;
    private readonly Func<CancellationToken, Task>? _clearInstallationForRebind;
    private readonly IAppLogger? _logger;

    public AuthLocalStateCleaner(
        IAuthTokenStore tokenStore,
        Func<CancellationToken, Task>? clearInstallationForRebind = null,
        IAppLogger? logger = null)
    {
        _tokenStore = tokenStore;
        _clearInstallationForRebind = clearInstallationForRebind;
        _logger = logger;
    }

    /// <summary>
    /// This class holds no session data, so this step only writes the log line.
    /// </summary>
    public Task ClearSessionOnlyAsync(string? reasonCode, string? requestId = null, CancellationToken cancellationToken = default)
    {
        Log("session", reasonCode, requestId);
        return Task.CompletedTask;
    }

    public async Task ClearRefreshTokenAsync(string? reasonCode, string? requestId = null, CancellationToken cancellationToken = default)
    {
        Log("refresh_token", reasonCode, requestId);
        // Exceptions from the token store reach the caller, unlike failures of the installation
        // callback.
        await _tokenStore.ClearAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task ClearInstallationForRebindAsync(string? reasonCode, string? requestId = null, CancellationToken cancellationToken = default)
    {
        Log("installation_for_rebind", reasonCode, requestId);

        // Without a callback the step ends after logging.
        if (_clearInstallationForRebind is null)
        {
            return;
        }

        try
        {
            await _clearInstallationForRebind(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any failure is logged and swallowed, including a cancellation raised by the
            // callback, so the caller continues.
            _logger?.Error($"Local installation cleanup failed. ReasonCode={Normalize(reasonCode)} RequestId={Normalize(requestId)} ExceptionType={ex.GetType().Name}", ex);
        }
    }

    public async Task ClearAllLocalAuthStateAsync(string? reasonCode, string? requestId = null, CancellationToken cancellationToken = default)
    {
        // If clearing the token throws, the installation step never runs.
        await ClearRefreshTokenAsync(reasonCode, requestId, cancellationToken).ConfigureAwait(false);
        await ClearInstallationForRebindAsync(reasonCode, requestId, cancellationToken).ConfigureAwait(false);
    }

    private void Log(string scope, string? reasonCode, string? requestId)
    {
        _logger?.License($"local auth state cleanup scope={scope} code={Normalize(reasonCode)} request_id={Normalize(requestId)}");
    }

    /// <summary>
    /// Null or whitespace becomes "(none)"; other values are trimmed.
    /// </summary>
    private static string Normalize(string? value) => string.IsNullOrWhiteSpace(value) ? "(none)" : value.Trim();
}
