using System.Text.Json;
using TikTokLiveControl.Core.LegacyModels;
using TikTokLiveControl.Core.Models;
using TikTokLiveControl.Core.Services;
using TikTokLiveControl.Core.Services.TaskLease;
using TikTokLiveControl.Infrastructure.TaskLeases;

namespace TikTokLiveControl.Infrastructure.LegacyCompat;

/// <summary>
/// Owns the live tasks: one per account, saved after every change, started through a task lease
/// and the stream engine, reconnected after a push failure and stopped on request. Callers get
/// copies; TasksChanged is raised after each change, outside the lock.
/// </summary>
public sealed class LegacyTaskManagerService
{
    private readonly LegacyTaskPersistenceService _persistence;
    private readonly IAppDataRepository _repository;
    private readonly IAppSettingsService _settings;
    private readonly IAppLogger _logger;
    private readonly TaskLeaseManager _leases;
    private readonly object _gate = new();
    private readonly List<LiveTaskModel> _tasks = [];
    /// <summary>
    /// Keyed by task id ignoring case. A context is created with its task and removed with it;
    /// updating a task keeps the existing context.
    /// </summary>
    private readonly Dictionary<string, LegacyTaskRuntimeContext> _contexts = new(StringComparer.OrdinalIgnoreCase);
    private IStreamEngineService? _engine;
    private LegacyMonitorSessionService? _monitorRuntime;

    public LegacyTaskManagerService(LegacyTaskPersistenceService persistence, IAppDataRepository repository, IAppSettingsService settings, IAppLogger logger, TaskLeaseManager leases)
    {
        _persistence = persistence;
        _repository = repository;
        _settings = settings;
        _logger = logger;
        _leases = leases;
    }

    public event EventHandler? TasksChanged;
    /// <summary>
    /// The handlers of the three refresh events are tried in a fixed order: DID first, then web,
    /// then this one.
    /// </summary>
    public event Func<LiveTaskModel, CancellationToken, Task<LegacyStreamInfo?>>? StreamKeyRefreshRequested;
    public event Func<LiveTaskModel, CancellationToken, Task<LegacyStreamInfo?>>? DidStreamKeyRefreshRequested;
    public event Func<LiveTaskModel, CancellationToken, Task<LegacyStreamInfo?>>? WebStreamKeyRefreshRequested;

    public void AttachStreamEngine(IStreamEngineService engine) => _engine = engine;

    public void AttachMonitorRuntime(LegacyMonitorSessionService monitorRuntime) => _monitorRuntime = monitorRuntime;

    /// <summary>
    /// Loads the saved tasks. A task that was running when the program ended comes back stopped.
    /// </summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        var tasks = await _persistence.LoadAsync(cancellationToken).ConfigureAwait(false);
        lock (_gate)
        {
            _tasks.Clear();
            _contexts.Clear();
            foreach (var task in tasks)
            {
                // No push process survives a restart. Any active task is therefore marked stopped,
                // and every task's process id is cleared. Loading does not save the result.
                if (IsActive(task.Status))
                {
                    task.Status = LiveTaskStatus.Stopped;
                    task.StatusMessage = "上次运行未正常结束，任务已停止。";
                }

                task.ProcessId = null;
                _tasks.Add(task);
                _contexts[task.Id] = LegacyTaskRuntimeContext.Create(task);
            }
        }

        OnTasksChanged();
    }

    public IReadOnlyList<LiveTaskModel> GetTasks()
    {
        lock (_gate)
        {
            // Copies are made by a JSON round trip, so changes a caller makes never reach the
            // stored tasks.
            return _tasks.Select(Clone).ToList();
        }
    }

    public IReadOnlyList<LegacyTaskRuntimeContext> GetRuntimeContexts()
    {
        lock (_gate)
        {
            // These are the stored context objects themselves, not copies.
            return _contexts.Values.ToList();
        }
    }

    public LiveTaskModel? GetTask(string taskId)
    {
        lock (_gate)
        {
            var task = Find(taskId);
            return task is null ? null : Clone(task);
        }
    }

    public bool IsAccountOccupied(string accountId, string? exceptTaskId = null)
    {
        lock (_gate)
        {
            // A blank account id never counts as occupied, because SameId rejects blank ids. A
            // null exceptTaskId excludes no task.
            return _tasks.Any(task => SameId(task.AccountId, accountId) && !SameId(task.Id, exceptTaskId));
        }
    }

    public async Task<LiveTaskModel> CreateFromModelAsync(LiveTaskModel model)
    {
        model.EnsureDefaults();
        model.ApplyLegacyConfig();
        lock (_gate)
        {
            // Tasks with a blank account id may coexist; only non-blank account ids must be
            // unique.
            if (!string.IsNullOrWhiteSpace(model.AccountId) && _tasks.Any(task => SameId(task.AccountId, model.AccountId)))
            {
                throw new InvalidOperationException("该账号已被其他任务占用。请更换账号或删除已有任务后再保存。");
            }

            // A clashing id is replaced with a fresh one instead of failing; the returned copy
            // carries the new id.
            if (Find(model.Id) is not null)
            {
                model.Id = Guid.NewGuid().ToString("N");
            }

            model.CreatedAt = DateTimeOffset.Now;
            _tasks.Add(model);
            _contexts[model.Id] = LegacyTaskRuntimeContext.Create(model);
        }

        await SaveAndNotifyAsync().ConfigureAwait(false);
        return Clone(model);
    }

    /// <summary>
    /// Replaces a task's configuration. A task that is running keeps its runtime state.
    /// </summary>
    public async Task<LiveTaskModel> UpdateFromModelAsync(LiveTaskModel model)
    {
        model.EnsureDefaults();
        model.ApplyLegacyConfig();
        lock (_gate)
        {
            var index = _tasks.FindIndex(task => SameId(task.Id, model.Id));
            if (index < 0)
            {
                throw new InvalidOperationException("任务不存在或已被删除。");
            }

            if (!string.IsNullOrWhiteSpace(model.AccountId) && _tasks.Any(task => SameId(task.AccountId, model.AccountId) && !SameId(task.Id, model.Id)))
            {
                throw new InvalidOperationException("该账号已被其他任务占用。请更换账号或删除已有任务后再保存。");
            }

            var current = _tasks[index];
            model.CreatedAt = current.CreatedAt;
            model.UpdatedAt = DateTimeOffset.Now;
            // A running task keeps its status, start time, process id and reconnect count, so an
            // edit cannot make it look stopped. An inactive task takes the status in the model.
            if (IsActive(current.Status))
            {
                model.Status = current.Status;
                model.StatusMessage = current.StatusMessage;
                model.StartedAt = current.StartedAt;
                model.ProcessId = current.ProcessId;
                model.ReconnectCount = current.ReconnectCount;
            }

            _tasks[index] = model;
        }

        await SaveAndNotifyAsync().ConfigureAwait(false);
        return Clone(model);
    }

    public async Task DeleteAsync(string taskId, CancellationToken cancellationToken = default)
    {
        // The task is stopped first, so its push process and lease are released before the task is
        // removed. CanStop is read from a copy.
        if (GetTask(taskId) is { CanStop: true })
        {
            await StopTaskAsync(taskId, cancellationToken).ConfigureAwait(false);
        }

        lock (_gate)
        {
            _tasks.RemoveAll(task => SameId(task.Id, taskId));
            _contexts.Remove(taskId);
        }

        await SaveAndNotifyAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteTasksForAccountAsync(string accountId)
    {
        // GetTasks returns a snapshot, so deleting inside the loop does not change what is being
        // enumerated. Each deletion saves on its own.
        foreach (var task in GetTasks().Where(task => SameId(task.AccountId, accountId)))
        {
            await DeleteAsync(task.Id).ConfigureAwait(false);
        }
    }

    public Task SetStatusAsync(string taskId, LiveTaskStatus status, string message, CancellationToken cancellationToken = default)
    {
        return UpdateAsync(taskId, task =>
        {
            task.Status = status;
            task.StatusMessage = message;
            // LastError changes only for failure statuses; any other status leaves the previous
            // error in place.
            if (status is LiveTaskStatus.Failed or LiveTaskStatus.Error or LiveTaskStatus.AuthRevoked)
            {
                task.LastError = message;
            }
        }, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Changes one task in place. With notify, the tasks are saved and TasksChanged is raised;
    /// without it (progress figures) the change stays in memory until the next save.
    /// </summary>
    public async Task<bool> UpdateAsync(string taskId, Action<LiveTaskModel> update, bool notify = true, CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            var task = Find(taskId);
            if (task is null)
            {
                return false;
            }

            // The update runs while _gate is held, so it must be short and synchronous.
            update(task);
            if (_contexts.TryGetValue(taskId, out var context))
            {
                // The context mirrors only these three fields.
                context.ReconnectCount = task.ReconnectCount;
                context.StatusMessage = task.StatusMessage;
                context.LastStatsSummary = task.LastMetricsSummary;
            }
        }

        if (notify)
        {
            await SaveAndNotifyAsync(cancellationToken).ConfigureAwait(false);
        }

        return true;
    }

    /// <summary>
    /// Starts a task, or resumes a paused one: video and stream key are checked (a missing key is
    /// asked for through the refresh events), a task lease is acquired, then the engine starts. A
    /// refused lease leaves the task unstarted with the server's message.
    /// </summary>
    public async Task<StreamEngineResult> StartTaskAsync(string taskId, CancellationToken cancellationToken = default)
    {
        var task = GetTask(taskId);
        if (task is null)
        {
            return StreamEngineResult.Fail(StreamEngineState.Failed, "任务不存在或已被删除。");
        }

        // A paused task is let through even when CanStart is false. Any other task that cannot
        // start is reported as already running.
        var resume = task.Status == LiveTaskStatus.Paused;
        if (!task.CanStart && !resume)
        {
            return StreamEngineResult.Fail(StreamEngineState.Running, "任务正在运行，无需重复启动。");
        }

        if (_engine is null || !_engine.IsEngineAvailable)
        {
            await SetStatusAsync(taskId, LiveTaskStatus.MissingEngine, "未找到推流引擎 ffmpeg，请放入 tools 目录或在设置里填写路径。", cancellationToken).ConfigureAwait(false);
            return StreamEngineResult.Fail(StreamEngineState.MissingEngine, "未找到推流引擎 ffmpeg。");
        }

        // Engine, video and stream key are all checked before a lease is requested, so a task that
        // fails these checks never takes a lease.
        var video = LegacyVideoSource.Resolve(task.LegacyConfig.Video.VideoPath, task.LegacyConfig.Video.VideoSourceMode);
        if (!video.Success)
        {
            await SetStatusAsync(taskId, LiveTaskStatus.MissingConfig, video.ErrorMessage, cancellationToken).ConfigureAwait(false);
            return StreamEngineResult.Fail(StreamEngineState.MissingConfig, video.ErrorMessage);
        }

        var info = await ResolveStreamInfoAsync(task, cancellationToken).ConfigureAwait(false);
        if (info is null)
        {
            var message = PushFailureClassifier.BuildUserMessage(PushFailureClassifier.StreamKeyMissingOrRefreshFailed, null);
            await FailAsync(taskId, PushFailureClassifier.StreamKeyMissingOrRefreshFailed, message, cancellationToken).ConfigureAwait(false);
            return StreamEngineResult.Fail(StreamEngineState.MissingConfig, message);
        }

        var lease = await _leases.AcquireAsync(taskId, cancellationToken).ConfigureAwait(false);
        if (!lease.CanStart)
        {
            // Set directly instead of through FailAsync, because FailAsync would release a lease
            // that was never granted.
            await SetStatusAsync(taskId, LiveTaskStatus.Failed, lease.Message, cancellationToken).ConfigureAwait(false);
            return StreamEngineResult.Fail(StreamEngineState.Failed, lease.Message);
        }

        await UpdateAsync(taskId, current =>
        {
            ApplyStreamInfo(current, info);
            current.Status = LiveTaskStatus.Starting;
            current.StatusMessage = resume ? "正在恢复推流..." : "正在启动推流...";
            current.FailureCategory = string.Empty;
            current.LastError = string.Empty;
            // A resume keeps the start time and reconnect count. A fresh start resets the count to
            // 0, so retries are counted from scratch.
            current.StartedAt = resume ? current.StartedAt : DateTimeOffset.Now;
            current.ReconnectCount = resume ? current.ReconnectCount : 0;
        }, cancellationToken: cancellationToken).ConfigureAwait(false);

        // The copy is read after the update, so the engine receives the applied stream info and
        // the Starting status.
        var started = GetTask(taskId)!;
        var result = resume
            ? await _engine.ResumeAsync(started, cancellationToken).ConfigureAwait(false)
            : await _engine.StartAsync(started, cancellationToken).ConfigureAwait(false);
        if (!result.Success)
        {
            await FailAsync(taskId, PushFailureClassifier.FfmpegExited, result.Message, cancellationToken).ConfigureAwait(false);
            return result;
        }

        // Only the process id is recorded here; this method never sets the status to Running.
        await UpdateAsync(taskId, current => current.ProcessId = result.Process?.ProcessId, cancellationToken: cancellationToken).ConfigureAwait(false);
        return result;
    }

    public async Task StopTaskAsync(string taskId, CancellationToken cancellationToken = default)
    {
        if (_engine is not null)
        {
            // The lease is released even when no engine is attached.
            await _engine.StopAsync(taskId, cancellationToken).ConfigureAwait(false);
        }

        await _leases.ReleaseAsync(taskId, TaskLeaseReleaseReasons.UserStop, cancellationToken).ConfigureAwait(false);
        await UpdateAsync(taskId, task =>
        {
            task.Status = LiveTaskStatus.Stopped;
            task.StatusMessage = "已停止";
            task.StoppedAt = DateTimeOffset.Now;
            task.ProcessId = null;
        }, cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Called by the engine when the push process ends on its own. A network or key failure is
    /// retried up to the task's retry count, asking for a new key first when the old one was
    /// rejected; otherwise the task fails and its lease is released.
    /// </summary>
    public async Task HandleEngineFailureAsync(string taskId, string failureCategory, string message)
    {
        var task = GetTask(taskId);
        // Failures of tasks that are not Starting, Running, Paused or Stopping are ignored, so a
        // task the user stopped is not reconnected.
        if (task is null || !IsActive(task.Status))
        {
            return;
        }

        var retryable = failureCategory is PushFailureClassifier.RtmpNetworkTimeout or PushFailureClassifier.RtmpRemoteClosed
            or PushFailureClassifier.RtmpAuthOrKeyRejected or PushFailureClassifier.RtmpTlsSessionInvalidated;
        // Example: with RetryCount 3, failures one to three each schedule a reconnect and the
        // fourth fails the task. With RetryCount 0 the task fails at once.
        if (!retryable || task.ReconnectCount >= task.LegacyConfig.Video.RetryCount)
        {
            await FailAsync(taskId, failureCategory, message).ConfigureAwait(false);
            return;
        }

        await UpdateAsync(taskId, current =>
        {
            current.ReconnectCount++;
            current.Status = LiveTaskStatus.Reconnecting;
            current.FailureCategory = failureCategory;
            current.LastEngineEvent = "AutoReconnect";
            current.StatusMessage = $"重连中（{current.ReconnectCount}/{current.LegacyConfig.Video.RetryCount}）：{message}";
            current.ProcessId = null;
        }).ConfigureAwait(false);
        // Not awaited; ReconnectAsync catches its own exceptions. Only a rejected key triggers a
        // request for a new one.
        _ = ReconnectAsync(taskId, failureCategory == PushFailureClassifier.RtmpAuthOrKeyRejected);
    }

    /// <summary>
    /// Saves new stream info on the account and its tasks, then restarts the account's running
    /// tasks with it.
    /// </summary>
    public async Task UpdateAccountStreamInfoAsync(string accountId, LegacyStreamInfo info, CancellationToken cancellationToken = default, StreamKeyMethod method = StreamKeyMethod.WebViewCapture)
    {
        var rtmp = new RtmpInfoModel
        {
            AccountId = accountId,
            RtmpUrl = info.RtmpUrl,
            StreamKey = info.StreamKey,
            RoomId = info.RoomId,
            FullPushUrl = info.FullUrl,
            SourceMethod = method.ToString(),
            SourceDetail = info.SourceUri,
            RawJsonSummary = info.RawJsonSummary,
            UpdatedAt = DateTimeOffset.Now
        };
        // The account is written to the repository first, so ResolveStreamInfoAsync finds the new
        // info there on a later start.
        await _repository.UpdateAsync(store => RtmpService.ApplyToAccount(store, rtmp), cancellationToken).ConfigureAwait(false);

        List<LiveTaskModel> running;
        lock (_gate)
        {
            foreach (var task in _tasks.Where(task => SameId(task.AccountId, accountId)))
            {
                ApplyStreamInfo(task, rtmp);
                if (_contexts.TryGetValue(task.Id, out var context))
                {
                    context.ActiveStreamInfo = info;
                }
            }

            // Only Running tasks are restarted; other tasks keep the new info for their next
            // start. The copies are taken after ApplyStreamInfo, so they carry the new key.
            running = _tasks.Where(task => SameId(task.AccountId, accountId) && task.Status == LiveTaskStatus.Running).Select(Clone).ToList();
        }

        await SaveAndNotifyAsync(cancellationToken).ConfigureAwait(false);
        foreach (var task in running.Where(_ => _engine is not null))
        {
            _logger.Info($"Restarting task with new stream info. TaskId={task.Id}");
            // The task is stopped and started with its lease left as it is; no lease is released
            // or acquired here.
            await _engine!.StopAsync(task.Id, cancellationToken).ConfigureAwait(false);
            var result = await _engine.StartAsync(task, cancellationToken).ConfigureAwait(false);
            if (!result.Success)
            {
                await FailAsync(task.Id, PushFailureClassifier.FfmpegExited, result.Message, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    private async Task ReconnectAsync(string taskId, bool refreshKey)
    {
        try
        {
            // The wait is at least one second; a setting of 0 or below gives 1 s. No cancellation
            // token is passed, so the wait always runs to the end.
            await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, _settings.Settings.StreamRetryIntervalSeconds))).ConfigureAwait(false);
            var task = GetTask(taskId);
            // Checked again after the wait: a stop, delete or failure in the meantime changes the
            // status, and the reconnect is dropped.
            if (task is null || task.Status != LiveTaskStatus.Reconnecting || _engine is null)
            {
                return;
            }

            if (refreshKey)
            {
                var info = await RequestStreamKeyAsync(task, CancellationToken.None).ConfigureAwait(false);
                if (info is null)
                {
                    await FailAsync(taskId, PushFailureClassifier.StreamKeyMissingOrRefreshFailed, PushFailureClassifier.BuildUserMessage(PushFailureClassifier.StreamKeyMissingOrRefreshFailed, null)).ConfigureAwait(false);
                    return;
                }

                await UpdateAsync(taskId, current => ApplyStreamInfo(current, info)).ConfigureAwait(false);
                // Read again so the engine receives the refreshed key.
                task = GetTask(taskId)!;
            }

            var result = await _engine.StartAsync(task).ConfigureAwait(false);
            if (!result.Success)
            {
                await FailAsync(taskId, PushFailureClassifier.FfmpegExited, result.Message).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _logger.Error($"Task reconnect failed. TaskId={taskId}", ex);
            await FailAsync(taskId, PushFailureClassifier.FfmpegExited, ex.Message).ConfigureAwait(false);
        }
    }

    private async Task FailAsync(string taskId, string failureCategory, string message, CancellationToken cancellationToken = default)
    {
        // Every failure, including one after a successful start, releases the lease with the
        // StartFailed reason before the status is set.
        await _leases.ReleaseAsync(taskId, TaskLeaseReleaseReasons.StartFailed, cancellationToken).ConfigureAwait(false);
        await UpdateAsync(taskId, task =>
        {
            task.Status = LiveTaskStatus.Failed;
            task.FailureCategory = failureCategory;
            task.StatusMessage = message;
            task.LastError = message;
            task.StoppedAt = DateTimeOffset.Now;
            task.ProcessId = null;
        }, cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The account's saved info when it can start a stream and is not stale, else the task's own,
    /// else whatever the refresh handlers return.
    /// </summary>
    private async Task<RtmpInfoModel?> ResolveStreamInfoAsync(LiveTaskModel task, CancellationToken cancellationToken)
    {
        var store = await _repository.LoadAsync(cancellationToken).ConfigureAwait(false);
        var account = store.Accounts.FirstOrDefault(item => SameId(item.Id, task.AccountId));
        foreach (var candidate in new[] { account?.RtmpInfo, task.StreamInfo })
        {
            // The account's info comes first, so a key refreshed for the account wins over the
            // task's older copy. Stale info is skipped in favour of the next source.
            if (candidate is { CanStartStreaming: true } && !StreamInfoStartupGuard.TryGetBlockReason(candidate, out _))
            {
                return candidate;
            }
        }

        return await RequestStreamKeyAsync(task, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Asks the DID handlers, then the page handlers, then the older handlers for stream info; the
    /// first usable answer is saved on the account.
    /// </summary>
    private async Task<RtmpInfoModel?> RequestStreamKeyAsync(LiveTaskModel task, CancellationToken cancellationToken)
    {
        foreach (var (handlers, method) in new[] { (DidStreamKeyRefreshRequested, StreamKeyMethod.DidProvider), (WebStreamKeyRefreshRequested, StreamKeyMethod.WebViewCapture), (StreamKeyRefreshRequested, StreamKeyMethod.WebViewCapture) })
        {
            // Each subscriber is invoked separately. If one throws, the error is logged and the
            // next subscriber is tried. Handlers receive a copy of the task.
            foreach (var handler in handlers?.GetInvocationList().Cast<Func<LiveTaskModel, CancellationToken, Task<LegacyStreamInfo?>>>() ?? [])
            {
                try
                {
                    var info = await handler(Clone(task), cancellationToken).ConfigureAwait(false);
                    // A valid answer is used only when the task has an account; otherwise every
                    // answer is discarded and null is returned.
                    if (info is { IsValid: true } && !string.IsNullOrWhiteSpace(task.AccountId))
                    {
                        await UpdateAccountStreamInfoAsync(task.AccountId, info, cancellationToken, method).ConfigureAwait(false);
                        // Returns the info exactly as ApplyToAccount stored it. If the account has
                        // been removed meanwhile, First throws; the catch below logs it and moves
                        // on to the next handler.
                        return (await _repository.LoadAsync(cancellationToken).ConfigureAwait(false)).Accounts.First(item => SameId(item.Id, task.AccountId)).RtmpInfo;
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error($"Stream key refresh handler failed. TaskId={task.Id}", ex);
                }
            }
        }

        return null;
    }

    private static void ApplyStreamInfo(LiveTaskModel task, RtmpInfoModel info)
    {
        // URL, key and room id are kept in three places: the task, its legacy config and its
        // stream info. All three must stay equal.
        task.RtmpUrl = task.LegacyConfig.RtmpUrl = task.StreamInfo.RtmpUrl = info.RtmpUrl;
        task.StreamKey = task.LegacyConfig.StreamKey = task.StreamInfo.StreamKey = info.StreamKey;
        task.RoomId = task.LegacyConfig.RoomId = task.StreamInfo.RoomId = info.RoomId;
        task.StreamInfo.FullPushUrl = info.FullPushUrl;
        task.StreamInfo.SourceMethod = info.SourceMethod;
        task.StreamInfo.SourceDetail = info.SourceDetail;
        task.StreamInfo.UpdatedAt = info.UpdatedAt;
    }

    private async Task SaveAndNotifyAsync(CancellationToken cancellationToken = default)
    {
        List<LiveTaskModel> snapshot;
        lock (_gate)
        {
            // The snapshot is taken under the lock; saving and notifying happen outside it, so
            // file I/O and handlers never hold _gate.
            snapshot = _tasks.Select(Clone).ToList();
        }

        await _persistence.SaveAsync(snapshot, cancellationToken).ConfigureAwait(false);
        OnTasksChanged();
    }

    private void OnTasksChanged()
    {
        TasksChanged?.Invoke(this, EventArgs.Empty);
    }

    private LiveTaskModel? Find(string taskId) => _tasks.FirstOrDefault(task => SameId(task.Id, taskId));

    private static bool IsActive(LiveTaskStatus status) => status is LiveTaskStatus.Starting or LiveTaskStatus.Running or LiveTaskStatus.Paused or LiveTaskStatus.Stopping;

    /// <summary>
    /// Blank ids never match anything, including each other.
    /// </summary>
    private static bool SameId(string? left, string? right) => !string.IsNullOrWhiteSpace(left) && string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    private static LiveTaskModel Clone(LiveTaskModel task) => JsonSerializer.Deserialize<LiveTaskModel>(JsonSerializer.Serialize(task))!;
}
