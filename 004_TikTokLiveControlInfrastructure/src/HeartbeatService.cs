using TikTokLiveControl.Core.Services;

namespace TikTokLiveControl.Infrastructure;

/// <summary>
/// Composed at start-up and not called: the session heartbeat runs in AuthHeartbeatService.
/// </summary>
public sealed class HeartbeatService
{
    public HeartbeatService(IAppLogger logger)
    {
    }
}
