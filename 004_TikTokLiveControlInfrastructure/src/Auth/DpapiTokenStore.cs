using System.Security.Cryptography;
using System.Text;
using TikTokLiveControl.Core.Services;
using TikTokLiveControl.Core.Services.Auth;

namespace TikTokLiveControl.Infrastructure.Auth;

/// <summary>
/// Keeps the refresh token in data/auth/refresh-token.bin, protected with Windows DPAPI for the
/// current user. Loading never throws: a missing or unreadable file gives null.
/// </summary>
public sealed class DpapiTokenStore : IAuthTokenStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("TikTokLiveControl.AuthV2.RefreshToken");
    private readonly IAppLogger _logger;

    public DpapiTokenStore(IAppLogger logger)
    {
        _logger = logger;
    }

    private static string FilePath => AppPaths.Resolve(Path.Combine("data", "auth", "refresh-token.bin"));

    public async Task<string?> LoadRefreshTokenAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                return null;
            }

            var bytes = await File.ReadAllBytesAsync(FilePath, cancellationToken).ConfigureAwait(false);
            return Encoding.UTF8.GetString(Unprotect(bytes));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.Error($"Stored refresh token is unreadable. ExceptionType={ex.GetType().Name}", ex);
            return null;
        }
    }

    public async Task SaveRefreshTokenAsync(string refreshToken, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        await File.WriteAllBytesAsync(FilePath, Protect(Encoding.UTF8.GetBytes(refreshToken)), cancellationToken).ConfigureAwait(false);
    }

    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        File.Delete(FilePath);
        return Task.CompletedTask;
    }

    private static byte[] Protect(byte[] data)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("DPAPI is only available on Windows.");
        }

        return ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);
    }

    private static byte[] Unprotect(byte[] data)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("DPAPI is only available on Windows.");
        }

        return ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser);
    }
}
