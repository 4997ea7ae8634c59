using TikTokLiveControl.Core.Models;
using TikTokLiveControl.Infrastructure.LegacyCompat;

namespace TikTokLiveControl.Infrastructure;

/// <summary>
/// The task operations the windows call, handed on to the task manager.
/// </summary>
public sealed class TaskService
{
    public TaskService(LegacyTaskManagerService manager)
    {
        Manager = manager;
    }

    public LegacyTaskManagerService Manager { get; }

    /// <summary>
    /// The manager's list is read synchronously, and the token is not used.
    /// </summary>
    public Task<IReadOnlyList<LiveTaskModel>> LoadAllAsync(CancellationToken cancellationToken = default) => Task.FromResult(Manager.GetTasks());

    public Task<StreamEngineResult> StartTaskAsync(string taskId) => Manager.StartTaskAsync(taskId);

    public Task StopTaskAsync(string taskId) => Manager.StopTaskAsync(taskId);

    public Task SetStatusAsync(string taskId, LiveTaskStatus status, string message) => Manager.SetStatusAsync(taskId, status, message);

    public Task DeleteAsync(string taskId) => Manager.DeleteAsync(taskId);

    public bool IsAccountOccupied(string accountId, string? exceptTaskId = null) => Manager.IsAccountOccupied(accountId, exceptTaskId);
}
