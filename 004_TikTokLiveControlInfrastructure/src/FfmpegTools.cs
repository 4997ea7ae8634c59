using System.Diagnostics;

namespace TikTokLiveControl.Infrastructure;

/// <summary>
/// Finds ffmpeg (a configured path, else tools/, else PATH) and runs it to the end.
/// </summary>
public static class FfmpegTools
{
    public static string Find(string tool, string? configuredPath = null)
    {
        var name = OperatingSystem.IsWindows() ? tool + ".exe" : tool;
        var candidates = new[] { string.IsNullOrWhiteSpace(configuredPath) ? string.Empty : AppPaths.Resolve(configuredPath), AppPaths.Resolve(Path.Combine("tools", name)) }
            .Concat((Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries).Select(dir => Path.Combine(dir, name)));
        return candidates.FirstOrDefault(File.Exists) ?? string.Empty;
    }

    /// <summary>
    /// Runs the tool and returns its exit code and the end of its error output. Cancelling kills
    /// the process tree and throws OperationCanceledException.
    /// </summary>
    public static async Task<(int ExitCode, string ErrorTail)> RunAsync(string executable, IEnumerable<string> arguments, CancellationToken cancellationToken = default)
    {
        var info = new ProcessStartInfo(executable) { RedirectStandardError = true, RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
        foreach (var argument in arguments)
        {
            info.ArgumentList.Add(argument);
        }

        using var process = Process.Start(info) ?? throw new InvalidOperationException("无法启动 " + executable);
        var errors = process.StandardError.ReadToEndAsync(CancellationToken.None);
        _ = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        try
        {
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }

        var text = await errors.ConfigureAwait(false);
        return (process.ExitCode, text.Length > 2000 ? text[^2000..] : text);
    }
}
