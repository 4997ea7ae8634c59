using TikTokLiveControl.Core.LegacyModels;
using TikTokLiveControl.Core.Models;
using TikTokLiveControl.Core.Services;

namespace TikTokLiveControl.Infrastructure.LegacyCompat;

/// <summary>
/// Holds the task list and runtime state that the monitor board shows.
/// </summary>
public sealed class LegacyMonitorEventService
{
    private readonly IAppLogger _logger;
    private readonly object _gate = new();
    private IReadOnlyList<LiveTaskModel> _tasks = [];
    private IReadOnlyList<LegacyTaskRuntimeContext> _contexts = [];

    public LegacyMonitorEventService(IAppLogger logger)
    {
        _logger = logger;
    }

    public void SyncTasks(IReadOnlyList<LiveTaskModel> tasks, IReadOnlyList<LegacyTaskRuntimeContext> contexts)
    {
        lock (_gate)
        {
            _tasks = tasks;
            _contexts = contexts;
        }
    }
}

public sealed class LegacyMonitorRequestService
{
    public LegacyMonitorRequestService(IAppLogger logger, LegacySignerReauthBridge signerReauthBridge)
    {
    }
}

public sealed class LegacyMonitorSessionCompatService
{
    public LegacyMonitorSessionCompatService(IAppLogger logger, LegacyMonitorEventService events, LegacyMonitorRequestService requests)
    {
    }
}

public sealed class LegacyMonitorSessionManager
{
    public LegacyMonitorSessionManager(LegacyMonitorEventService events, LegacyMonitorRequestService requests, LegacyMonitorSessionCompatService sessions, IAppLogger logger)
    {
    }
}

public sealed class LegacyMonitorSessionService
{
    public LegacyMonitorSessionService(LegacyMonitorSessionManager manager, LegacyMonitorEventService events, IAppLogger logger)
    {
    }
}
