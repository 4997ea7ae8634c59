/*
 * Contract for an engine that starts, pauses, resumes and stops live tasks, each returning a
 * StreamEngineResult. Stop needs only the task id, while the other three take the whole
 * LiveTaskModel.
 */
using TikTokLiveControl.Core.Models;

namespace TikTokLiveControl.Core.Services;

public interface IStreamEngineService
{
    bool IsEngineAvailable { get; }
    string EnginePath { get; }

    Task<StreamEngineResult> StartAsync(LiveTaskModel task, CancellationToken cancellationToken = default);
    Task<StreamEngineResult> StopAsync(string taskId, CancellationToken cancellationToken = default);
    Task<StreamEngineResult> PauseAsync(LiveTaskModel task, CancellationToken cancellationToken = default);
    Task<StreamEngineResult> ResumeAsync(LiveTaskModel task, CancellationToken cancellationToken = default);
    string GetTaskLogPath(string taskId);
}
