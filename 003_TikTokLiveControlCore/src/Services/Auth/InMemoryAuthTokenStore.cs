/*
 * Keeps the refresh token in one field for the object's lifetime. Save overwrites it, clear resets
 * it to null, and load returns it. Every method completes synchronously and ignores its
 * cancellation token.
 */
namespace TikTokLiveControl.Core.Services.Auth;

public sealed class InMemoryAuthTokenStore : IAuthTokenStore
{
    private string? _refreshToken;

    public Task<string?> LoadRefreshTokenAsync(CancellationToken cancellationToken = default)
    {
        return Task.FromResult(_refreshToken);
    }

    public Task SaveRefreshTokenAsync(string refreshToken, CancellationToken cancellationToken = default)
    {
        _refreshToken = refreshToken;
        return Task.CompletedTask;
    }

    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        _refreshToken = null;
        return Task.CompletedTask;
    }
}
