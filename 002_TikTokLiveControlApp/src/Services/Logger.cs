namespace TikTokLiveControl.App.Services;

/// <summary>
/// The program's logger for classes that run outside the composed services; writes nothing before
/// the services exist.
/// </summary>
internal static class Logger
{
    public static void Info(string message) => App.Services?.Logger.Info(message);

    public static void Error(string message, Exception? exception = null) => App.Services?.Logger.Error(message, exception);
}
