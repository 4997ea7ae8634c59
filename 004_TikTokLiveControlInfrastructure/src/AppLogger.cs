using System.Text;
using TikTokLiveControl.Core.Services;

namespace TikTokLiveControl.Infrastructure;

/// <summary>
/// Appends to logs/app.log, logs/error.log and logs/license.log. A file past 5 MB is moved to
/// .1 first. Logging never throws.
/// </summary>
public sealed class AppLogger : IAppLogger
{
    private const long MaxFileBytes = 5 * 1024 * 1024;
    private static readonly object Gate = new();

    public void Info(string message) => Write("app.log", "INFO", message, null);

    public void Error(string message, Exception? exception = null) => Write("error.log", "ERROR", message, exception);

    public void License(string message) => Write("license.log", "LICENSE", message, null);

    private static void Write(string fileName, string level, string message, Exception? exception)
    {
        var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} [{level}] {message}{Environment.NewLine}";
        if (exception is not null)
        {
            line += exception + Environment.NewLine;
        }

        try
        {
            var path = AppPaths.Resolve(Path.Combine("logs", fileName));
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                if (File.Exists(path) && new FileInfo(path).Length > MaxFileBytes)
                {
                    File.Move(path, path + ".1", overwrite: true);
                }

                File.AppendAllText(path, line, Encoding.UTF8);
            }
        }
        catch
        {
            // A log that cannot be written is dropped; logging must not break the caller.
        }
    }
}
