using System.Runtime.InteropServices;
using TikTokLiveControl.Core.Services;
using TikTokLiveControl.Core.Services.Auth;

namespace TikTokLiveControl.Infrastructure.Auth;

/// <summary>
/// The device identity sent with sign-in and heartbeats: the machine's fingerprint plus an
/// installation id kept in data/auth/installation-id, which a rebind deletes.
/// </summary>
public sealed class DeviceIdentityProvider
{
    private readonly DeviceFingerprintService _fingerprint;
    private readonly IAppLogger _logger;
    private readonly object _gate = new();

    public DeviceIdentityProvider(DeviceFingerprintService fingerprint, IAppLogger logger)
    {
        _fingerprint = fingerprint;
        _logger = logger;
    }

    private static string FilePath => AppPaths.Resolve(Path.Combine("data", "auth", "installation-id"));

    public void EnsureInstallationId()
    {
        lock (_gate)
        {
            if (string.IsNullOrWhiteSpace(ReadInstallationId()))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, Guid.NewGuid().ToString("N"));
                _logger.License("installation id created");
            }
        }
    }

    public AuthDeviceIdentity GetDeviceIdentity()
    {
        EnsureInstallationId();
        var device = _fingerprint.GetDeviceIdentity();
        return new AuthDeviceIdentity(
            device.DeviceId,
            ReadInstallationId(),
            device.MachineFingerprint,
            Environment.MachineName,
            RuntimeInformation.OSDescription,
            ClientUpdateService.CurrentVersion);
    }

    public AuthLocalIdentityDiagnostics GetLocalIdentityDiagnostics()
    {
        var installationId = ReadInstallationId();
        return new AuthLocalIdentityDiagnostics(
            !string.IsNullOrWhiteSpace(installationId),
            Suffix(installationId),
            Suffix(_fingerprint.GetDeviceIdentity().DeviceId));
    }

    public Task ClearInstallationForRebindAsync(CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            File.Delete(FilePath);
        }

        return Task.CompletedTask;
    }

    private static string ReadInstallationId()
    {
        return File.Exists(FilePath) ? File.ReadAllText(FilePath).Trim() : string.Empty;
    }

    private static string Suffix(string value) => value.Length <= 6 ? value : value[^6..];
}
