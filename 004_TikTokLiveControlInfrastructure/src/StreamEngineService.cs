using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using TikTokLiveControl.Core.LegacyModels;
using TikTokLiveControl.Core.Models;
using TikTokLiveControl.Core.Services;
using TikTokLiveControl.Infrastructure.LegacyCompat;

namespace TikTokLiveControl.Infrastructure;

/// <summary>
/// Pushes a task's video, with the audio it chose, to the account's RTMP address through an
/// ffmpeg process. Progress comes from ffmpeg's -progress output; the process's messages go to the
/// task log with the stream key masked. A process that ends on its own is classified and handed to
/// the task manager.
/// </summary>
public sealed class StreamEngineService : IStreamEngineService
{
    private readonly IAppSettingsService _settings;
    private readonly TaskService _tasks;
    private readonly IAppLogger _logger;
    private readonly ConcurrentDictionary<string, EngineRun> _runs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Positions outlive runs. Pause stores one, and Start and Stop clear it. Keys ignore case, as
    /// in _runs.
    /// </summary>
    private readonly ConcurrentDictionary<string, TimeSpan> _resumePositions = new(StringComparer.OrdinalIgnoreCase);

    public StreamEngineService(IAppSettingsService settings, IAppDataRepository repository, TaskService tasks, IAppLogger logger, LegacyMonitorEventService monitorEvents, LegacyMonitorSessionCompatService monitorSessions, LegacyMonitorSessionService monitorRuntime)
    {
        _settings = settings;
        _tasks = tasks;
        _logger = logger;
    }

    public bool IsEngineAvailable => !string.IsNullOrEmpty(EnginePath);

    /// <summary>
    /// The ffmpeg from the settings, else tools/ffmpeg, else the one on PATH; empty when none.
    /// </summary>
    public string EnginePath => FfmpegTools.Find("ffmpeg", _settings.Settings.StreamEnginePath);

    public string GetTaskLogPath(string taskId) => AppPaths.Resolve(Path.Combine("logs", "tasks", taskId + ".log"));

    public Task<StreamEngineResult> StartAsync(LiveTaskModel task, CancellationToken cancellationToken = default)
    {
        _resumePositions.TryRemove(task.Id, out _);
        return LaunchAsync(task, TimeSpan.Zero);
    }

    public Task<StreamEngineResult> ResumeAsync(LiveTaskModel task, CancellationToken cancellationToken = default)
    {
        // With no stored position, Resume behaves as a start from zero.
        return LaunchAsync(task, _resumePositions.TryGetValue(task.Id, out var position) ? position : TimeSpan.Zero);
    }

    /// <summary>
    /// Stops the process and keeps the playback position, from which Resume starts again.
    /// </summary>
    public async Task<StreamEngineResult> PauseAsync(LiveTaskModel task, CancellationToken cancellationToken = default)
    {
        if (_runs.TryGetValue(task.Id, out var run))
        {
            // The position is the run's start offset plus ffmpeg's out_time. For example, a run
            // resumed at 10:00 that streams 2:30 gives 12:30. It is read before the stop, which
            // removes the run.
            _resumePositions[task.Id] = run.StartPosition + run.OutTime;
        }

        await StopProcessAsync(task.Id).ConfigureAwait(false);
        // Without a run, a position kept by an earlier pause is reused, or zero if there is none.
        var position = _resumePositions.GetValueOrDefault(task.Id);
        // Hours are written whole, so a position past one day shows as 25:03:07 rather than
        // wrapping.
        WriteLog(task.Id, $"Paused at {(int)position.TotalHours:00}:{position:mm\\:ss}");
        await _tasks.Manager.UpdateAsync(task.Id, current =>
        {
            current.Status = LiveTaskStatus.Paused;
            current.StatusMessage = "已暂停";
            current.ProcessId = null;
        }).ConfigureAwait(false);
        return StreamEngineResult.Ok(StreamEngineState.Stopped, "已暂停");
    }

    public async Task<StreamEngineResult> StopAsync(string taskId, CancellationToken cancellationToken = default)
    {
        _resumePositions.TryRemove(taskId, out _);
        var stopped = await StopProcessAsync(taskId).ConfigureAwait(false);
        if (stopped)
        {
            WriteLog(taskId, "Stopped by user");
        }

        return StreamEngineResult.Ok(StreamEngineState.Stopped, "已停止");
    }

    /// <summary>
    /// The ffmpeg arguments for a task, starting the video at the given position.
    /// </summary>
    private IReadOnlyList<string> BuildArguments(LiveTaskModel task, TimeSpan startPosition)
    {
        task.ApplyLegacyConfig();
        var settings = _settings.Settings;
        var config = task.LegacyConfig;
        var video = LegacyVideoSource.Resolve(config.Video.VideoPath, config.Video.VideoSourceMode);
        // Warnings and errors only: info lines such as "1401 kb/s" would mislead the failure
        // classifier.
        var args = new List<string> { "-hide_banner", "-nostats", "-loglevel", "warning", "-progress", "pipe:1", "-re" };
        if (config.Video.LoopPlayback)
        {
            args.AddRange(["-stream_loop", "-1"]);
        }

        // -ss with -stream_loop sends timestamps backwards at every loop point, so a looped task
        // resumes from the start.
        if (startPosition > TimeSpan.Zero && !config.Video.LoopPlayback)
        {
            // Invariant culture with at most three decimals, so 90.5 s becomes "90.5". A comma
            // separator would not parse as seconds.
            args.AddRange(["-ss", startPosition.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture)]);
        }

        if (video.IsFolder)
        {
            // -safe 0 allows absolute paths in the list. Random mode shuffles the list again on
            // every launch, including a resume.
            args.AddRange(["-f", "concat", "-safe", "0", "-i", WritePlaylist(task.Id, video.Playlist, LegacyVideoSourceModes.IsRandomMode(video.Mode))]);
        }
        else
        {
            args.AddRange(["-i", video.ActiveVideoPath]);
        }

        // Counts the inputs added so far, so each audio index matches its -i order. Video is 0,
        // translated audio is 1 when present, and BGM comes next.
        var inputs = 1;
        var primaryAudio = "0:a?";
        // Translated audio is used only when the mode matches and the file exists. Otherwise the
        // video's own audio is primary, and "?" makes it optional.
        if (string.Equals(config.Audio.AudioSourceMode, "TranslationPreset", StringComparison.OrdinalIgnoreCase) && File.Exists(config.Audio.TranslatedAudioPath))
        {
            args.AddRange(["-stream_loop", "-1", "-i", config.Audio.TranslatedAudioPath]);
            // With translated audio, primaryAudio becomes "1:a" and inputs becomes 2.
            primaryAudio = $"{inputs++}:a";
        }

        var bgm = config.Video.EnableBgm && File.Exists(config.Video.BgmFilePath);
        if (bgm)
        {
            // BGM loops forever. Its index is the current inputs value, which is not incremented
            // after it.
            args.AddRange(["-stream_loop", "-1", "-i", config.Video.BgmFilePath]);
        }

        args.AddRange(["-map", "0:v:0"]);
        if (bgm)
        {
            var volume = config.Video.BgmVolume.ToString("0.##", CultureInfo.InvariantCulture);
            // The "?" is dropped because a filter pad cannot be optional. duration=first ends the
            // mix with the primary audio. The BGM weight is the volume, so 0.3 gives "weights=1
            // 0.3".
            args.AddRange(["-filter_complex", $"[{primaryAudio.TrimEnd('?')}][{inputs}:a]amix=inputs=2:duration=first:weights=1 {volume}[aout]", "-map", "[aout]"]);
        }
        else
        {
            args.AddRange(["-map", primaryAudio]);
        }

        if (config.Video.EnableVideoCopy)
        {
            args.AddRange(["-c:v", "copy"]);
        }
        else
        {
            args.AddRange(["-c:v", "libx264", "-preset", settings.FFmpegPreset, "-b:v", $"{config.Video.VideoBitrateKbps}k", "-maxrate", $"{settings.FFmpegMaxBitrate}k", "-bufsize", $"{settings.FFmpegBufferSize}k"]);
            // -r is added only for a positive frame rate. Zero or less leaves the rate to ffmpeg.
            if (settings.FFmpegFps > 0)
            {
                args.AddRange(["-r", settings.FFmpegFps.ToString(CultureInfo.InvariantCulture)]);
            }
        }

        args.AddRange(["-c:a", "aac", "-b:a", $"{config.Video.AudioBitrateKbps}k", "-ar", settings.FFmpegAudioSampleRate.ToString(CultureInfo.InvariantCulture)]);
        // The push URL must come last, because ffmpeg treats it as the output. The key inside it
        // is masked in the log line.
        args.AddRange(["-max_muxing_queue_size", settings.MaxMuxingQueueSize.ToString(CultureInfo.InvariantCulture), "-f", "flv", PushUrl(task)]);
        return args;
    }

    private async Task<StreamEngineResult> LaunchAsync(LiveTaskModel task, TimeSpan startPosition)
    {
        if (!IsEngineAvailable)
        {
            return StreamEngineResult.Fail(StreamEngineState.MissingEngine, "未找到推流引擎 ffmpeg。");
        }

        // Any earlier run of this task is stopped first. It is marked as an expected exit, so it
        // is not reported as a failure.
        await StopProcessAsync(task.Id).ConfigureAwait(false);
        var arguments = BuildArguments(task, startPosition);
        var info = new ProcessStartInfo(EnginePath)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // ArgumentList passes each item as its own argument, so paths with spaces need no quoting.
        // The quotes added below are for the log only.
        foreach (var argument in arguments)
        {
            info.ArgumentList.Add(argument);
        }

        var run = new EngineRun(new Process { StartInfo = info, EnableRaisingEvents = true }, task.StreamKey, startPosition);
        WriteLog(task.Id, "Starting ffmpeg " + Mask(string.Join(' ', arguments.Select(a => a.Contains(' ') ? $"\"{a}\"" : a)), task.StreamKey));
        try
        {
            run.Process.Start();
        }
        catch (Exception ex)
        {
            WriteLog(task.Id, "ffmpeg could not start: " + ex.Message);
            return StreamEngineResult.Fail(StreamEngineState.Failed, "推流引擎启动失败：" + ex.Message);
        }

        _runs[task.Id] = run;
        run.Process.ErrorDataReceived += (_, e) => OnErrorLine(task.Id, run, e.Data);
        run.Process.OutputDataReceived += (_, e) => OnProgressLine(task.Id, run, e.Data);
        // The exit task is discarded. Its own catch logs failures from the task manager.
        run.Process.Exited += (_, _) => _ = OnExitedAsync(task.Id, run);
        run.Process.BeginErrorReadLine();
        run.Process.BeginOutputReadLine();
        _logger.Info($"Stream engine started. TaskId={task.Id} Pid={run.Process.Id}");
        return StreamEngineResult.Ok(StreamEngineState.Starting, "推流进程已启动", new StreamEngineProcessInfo
        {
            ProcessId = run.Process.Id,
            TaskId = task.Id,
            EngineName = new StreamEngineOptions().EngineName,
            ExecutablePath = EnginePath
        });
    }

    private async Task<bool> StopProcessAsync(string taskId)
    {
        // Returns false when no run is registered, so Stop logs only when a process was really
        // stopped.
        if (!_runs.TryRemove(taskId, out var run))
        {
            return false;
        }

        // Set before the kill, so the exit handler returns without classifying the exit.
        run.ExpectedExit = true;
        try
        {
            if (!run.Process.HasExited)
            {
                run.Process.Kill(entireProcessTree: true);
            }

            await run.Process.WaitForExitAsync().ConfigureAwait(false);
        }
        catch (InvalidOperationException)
        {
        }

        return true;
    }

    private void OnErrorLine(string taskId, EngineRun run, string? line)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return;
        }

        var masked = Mask(line, run.StreamKey);
        lock (run.LastLines)
        {
            run.LastLines.Enqueue(masked);
            // Only the last 20 masked stderr lines are kept, as evidence for the exit classifier.
            // The lock guards against the exit handler reading them at the same time.
            while (run.LastLines.Count > 20)
            {
                run.LastLines.Dequeue();
            }
        }

        WriteLog(taskId, masked);
    }

    private void OnProgressLine(string taskId, EngineRun run, string? line)
    {
        // -progress writes key=value lines. The split is at the first "=" only. A value that fails
        // to parse keeps the previous reading.
        var parts = line?.Split('=', 2);
        if (parts is not { Length: 2 })
        {
            return;
        }

        switch (parts[0])
        {
            case "total_size" when long.TryParse(parts[1], out var size):
                run.BytesSent = size;
                break;
            case "out_time_us" when long.TryParse(parts[1], out var micros):
                // Microseconds to 100 ns ticks, so 1,500,000 µs gives 15,000,000 ticks, which is
                // 1.5 s.
                run.OutTime = TimeSpan.FromTicks(micros * 10);
                break;
            // "1401.2kbits/s" parses as 1401.2. A value such as "N/A" fails to parse and keeps the
            // last bitrate.
            case "bitrate" when double.TryParse(parts[1].Replace("kbits/s", string.Empty), NumberStyles.Float, CultureInfo.InvariantCulture, out var bitrate):
                run.Bitrate = bitrate;
                break;
            case "progress":
                // "progress" ends each block, so the values above are current. Only the first
                // block with bytes sent counts as the start of streaming.
                var firstBytes = run.BytesSent > 0 && !run.Running;
                run.Running |= run.BytesSent > 0;
                if (firstBytes)
                {
                    WriteLog(taskId, "Streaming started");
                }

                _ = _tasks.Manager.UpdateAsync(taskId, task =>
                {
                    task.BytesSent = run.BytesSent;
                    task.Bitrate = run.Bitrate;
                    task.Duration = run.OutTime;
                    task.LastStatsUpdateTime = DateTimeOffset.Now;
                    task.LastMetricsSummary = $"bytes={run.BytesSent} bitrate={run.Bitrate:0.#}kbps time={(int)run.OutTime.TotalHours:00}:{run.OutTime:mm\\:ss}";
                    if (firstBytes)
                    {
                        task.Status = LiveTaskStatus.Running;
                        task.ReconnectCount = 0;
                        task.StatusMessage = "推流中";
                        task.LastEngineEvent = "StreamingStarted";
                    }
                }, notify: firstBytes);
                break;
        }
    }

    private async Task OnExitedAsync(string taskId, EngineRun run)
    {
        // Waiting without a timeout also lets the redirected output drain, so the final stderr
        // lines are in LastLines before they are read.
        run.Process.WaitForExit();
        if (run.ExpectedExit)
        {
            return;
        }

        // Removes only this run, so a newer run of the same task that was started meanwhile stays
        // registered.
        _runs.TryRemove(new KeyValuePair<string, EngineRun>(taskId, run));
        string evidence;
        lock (run.LastLines)
        {
            evidence = string.Join(Environment.NewLine, run.LastLines);
        }

        // An empty stderr counts as streaming stopped. With a non-zero exit code, it becomes
        // FfmpegExited instead.
        var category = PushFailureClassifier.Classify(evidence, emptyAsStreamingStopped: true);
        category = category == PushFailureClassifier.StreamingStopped && run.Process.ExitCode != 0 ? PushFailureClassifier.FfmpegExited : category;
        var message = PushFailureClassifier.BuildUserMessage(category, evidence);
        WriteLog(taskId, $"ProcessExited exitCode={run.Process.ExitCode} category={category}");
        WriteLog(taskId, message);
        try
        {
            await _tasks.Manager.HandleEngineFailureAsync(taskId, category, message).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Error($"Stream engine exit handling failed. TaskId={taskId}", ex);
        }
    }

    private string WritePlaylist(string taskId, IReadOnlyList<string> playlist, bool shuffle)
    {
        var path = AppPaths.Resolve(Path.Combine("data", "playlists", taskId + ".txt"));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var files = playlist.ToArray();
        if (shuffle)
        {
            Random.Shared.Shuffle(files);
        }

        // Concat list quoting: each path goes in single quotes, and an embedded quote becomes
        // '\''. For example, it's.mp4 is written as file 'it'\''s.mp4'.
        File.WriteAllLines(path, files.Select(file => $"file '{file.Replace("'", "'\\''")}'"));
        return path;
    }

    private void WriteLog(string taskId, string message)
    {
        try
        {
            var path = GetTaskLogPath(taskId);
            // One lock for all tasks, so appends from the stderr, progress and exit threads never
            // interleave within a file.
            lock (_runs)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.AppendAllText(path, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} [{taskId}] {message}{Environment.NewLine}", Encoding.UTF8);
            }
        }
        catch (IOException ex)
        {
            _logger.Error($"Task log write failed. TaskId={taskId}", ex);
        }
    }

    private static string PushUrl(LiveTaskModel task)
    {
        return new LegacyStreamInfo { RtmpUrl = task.RtmpUrl.TrimEnd('/'), StreamKey = task.StreamKey, FullUrl = task.StreamInfo.FullPushUrl }.GetFFmpegUrl();
    }

    private static string Mask(string text, string secret)
    {
        // An empty key is left alone, because String.Replace throws on an empty search string.
        return string.IsNullOrEmpty(secret) ? text : text.Replace(secret, "****", StringComparison.Ordinal);
    }

    /// <summary>
    /// State of one ffmpeg process. The progress fields are written by the output thread and read
    /// elsewhere without a lock. Only LastLines is locked.
    /// </summary>
    private sealed class EngineRun(Process process, string streamKey, TimeSpan startPosition)
    {
        public Process Process { get; } = process;
        public string StreamKey { get; } = streamKey;
        public TimeSpan StartPosition { get; } = startPosition;
        public Queue<string> LastLines { get; } = new();
        public bool ExpectedExit { get; set; }
        public bool Running { get; set; }
        public long BytesSent { get; set; }
        public double Bitrate { get; set; }
        public TimeSpan OutTime { get; set; }
    }
}
