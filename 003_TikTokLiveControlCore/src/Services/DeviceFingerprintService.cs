using System.Security.Cryptography;
using System.Text;

namespace TikTokLiveControl.Core.Services;

public sealed record DeviceFingerprint(string DeviceId, string MachineFingerprint);

/// <summary>
/// Derives a stable device id and machine fingerprint from the operating system's machine id
/// (Windows MachineGuid, /etc/machine-id elsewhere) and the machine name.
/// </summary>
public sealed class DeviceFingerprintService
{
    private DeviceFingerprint? _cached;

    public DeviceFingerprint GetDeviceIdentity()
    {
        return _cached ??= Compute();
    }

    private static DeviceFingerprint Compute()
    {
        var source = ReadMachineId() + "|" + Environment.MachineName + "|" + Environment.ProcessorCount;
        var fingerprint = Hash("machine:" + source);
        return new DeviceFingerprint(Hash("device:" + fingerprint)[..32], fingerprint);
    }

    private static string ReadMachineId()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                return key?.GetValue("MachineGuid")?.ToString() ?? string.Empty;
            }

            foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
            {
                if (File.Exists(path))
                {
                    return File.ReadAllText(path).Trim();
                }
            }
        }
        catch (Exception)
        {
            // An unreadable machine id leaves the machine name alone as the source.
        }

        return string.Empty;
    }

    private static string Hash(string value)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    }
}
