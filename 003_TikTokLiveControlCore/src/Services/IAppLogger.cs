/*
 * Logging contract with info, error with an optional exception, and a separate license channel.
 */
using TikTokLiveControl.Core.Models;

namespace TikTokLiveControl.Core.Services;

public interface IAppLogger
{
    void Info(string message);
    void Error(string message, Exception? exception = null);

    void License(string message);
}
