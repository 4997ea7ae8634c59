/*
 * Holds one live-streaming control task as a serializable record: identity, account, RTMP target,
 * media and AI settings, a nested legacy configuration, and runtime statistics such as bytes sent,
 * bitrate and the last log line. Properties marked JsonIgnore are left out of JSON and recomputed
 * from the stored fields on every read. EnsureDefaults repairs nulls a loaded record can carry.
 * ApplyLegacyConfig calls it first, back-fills blank legacy fields from the flat fields, then
 * copies the legacy values over the flat fields and nested settings, so the legacy config wins
 * afterwards.
 */
using System.Text.Json.Serialization;
using TikTokLiveControl.Core.LegacyModels;

namespace TikTokLiveControl.Core.Models;

public sealed class LiveTaskModel
{
    /// <summary>
    /// A 32-character hex GUID without hyphens ("N" format); EnsureDefaults makes a new one if a
    /// loaded record has a blank id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Name { get; set; } = "直播中控任务";

    /// <summary>
    /// ApplyLegacyConfig copies TaskName into Name, and EnsureDefaults fills a blank TaskName from
    /// Name, so the two usually hold the same text.
    /// </summary>
    public string TaskName { get; set; } = "直播中控任务";

    /// <summary>
    /// The only string with no initializer. EnsureDefaults leaves it alone, and ApplyLegacyConfig
    /// replaces it only when the legacy config holds a non-blank id, so null can survive both.
    /// </summary>
    public string AccountId { get; set; }

    public string AccountName { get; set; } = "未选择账号";

    public string LiveTitle { get; set; } = string.Empty;

    public string Remark { get; set; } = string.Empty;

    /// <summary>
    /// HasRequiredStreamInfo needs this and StreamKey to be non-blank, and
    /// StreamInfo.CanStartStreaming to be true.
    /// </summary>
    public string RtmpUrl { get; set; } = string.Empty;

    public string StreamKey { get; set; } = string.Empty;

    public string RoomId { get; set; } = string.Empty;

    /// <summary>
    /// Mirrors the flat RTMP fields. The blank-field fallbacks in ApplyLegacyConfig read from it,
    /// and the same method then overwrites its account, URL, key and room with the flat values.
    /// </summary>
    public RtmpInfoModel StreamInfo { get; set; } = new();

    /// <summary>
    /// ApplyLegacyConfig sets this and Remark to the same legacy remark.
    /// </summary>
    public string Note { get; set; } = string.Empty;

    public string VideoFile { get; set; } = string.Empty;

    public string VideoFilePath { get; set; } = string.Empty;

    public bool IsLocalTest { get; set; }

    public LiveTaskStatus Status { get; set; } = LiveTaskStatus.Draft;

    public TaskAudioSettings Audio { get; set; } = new();

    public TaskVideoSettings Video { get; set; } = new();

    public MonitorSettings Monitor { get; set; } = new();

    public TaskAiVoiceSettings AiVoice { get; set; } = new();

    public TaskEventReplySettings EventReply { get; set; } = new();

    /// <summary>
    /// Treated as the source of truth by ApplyLegacyConfig, which copies it over Audio, Video,
    /// Monitor, AiVoice and EventReply. Several display texts also read it before or alongside the
    /// new settings.
    /// </summary>
    public LegacyTaskConfig LegacyConfig { get; set; } = LegacyTaskConfig.CreateDefault();

    /// <summary>
    /// Taken in local time when the object is built; a value present in deserialized JSON replaces
    /// it.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;

    public DateTimeOffset? UpdatedAt { get; set; }

    public DateTimeOffset? StartedAt { get; set; }

    public DateTimeOffset? StoppedAt { get; set; }

    public TimeSpan Duration { get; set; }

    /// <summary>
    /// A positive value here or in Bitrate counts as RTMP progress in HasRtmpBytesProgress.
    /// </summary>
    public long BytesSent { get; set; }

    public double Bitrate { get; set; }

    public int ReconnectCount { get; set; }

    public int? ProcessId { get; set; }

    public DateTimeOffset? LastStatsUpdateTime { get; set; }

    /// <summary>
    /// Backs StatusMessage. It is also fed to the failure classifier, searched for reconnect hints
    /// and shown by RecentDisplayText.
    /// </summary>
    public string LastLogLine { get; set; } = string.Empty;

    public string LastError { get; set; } = string.Empty;

    public string LastEngineEvent { get; set; } = string.Empty;

    /// <summary>
    /// Only the presence of the words "BytesSent" or "Bitrate" in this text is used, to tell
    /// whether the host can report RTMP byte counts.
    /// </summary>
    public string LastMetricsSummary { get; set; } = string.Empty;

    public string FailureCategory { get; set; } = string.Empty;

    public string EngineName { get; set; } = string.Empty;

    public string MonitorUrl { get; set; } = string.Empty;

    public string MonitorStatus { get; set; } = "待接入";

    /// <summary>
    /// Not serialized, so it lasts only as long as this in-memory instance.
    /// </summary>
    [JsonIgnore]
    public bool StartAfterCreate { get; set; }

    [JsonIgnore]
    public bool HasRequiredStreamInfo =>
        !string.IsNullOrWhiteSpace(RtmpUrl) &&
        !string.IsNullOrWhiteSpace(StreamKey) &&
        StreamInfo.CanStartStreaming;

    /// <summary>
    /// Allows a start from idle states and from every failure state, including missing config,
    /// missing engine and revoked auth. It does not look at HasRequiredStreamInfo.
    /// </summary>
    [JsonIgnore]
    public bool CanStart => Status is LiveTaskStatus.Draft or LiveTaskStatus.Ready or LiveTaskStatus.Stopped
        or LiveTaskStatus.Failed or LiveTaskStatus.Error or LiveTaskStatus.MissingConfig
        or LiveTaskStatus.MissingEngine or LiveTaskStatus.AuthRevoked;

    /// <summary>
    /// None of these statuses is in CanStart, so CanStart and CanStop are never both true.
    /// </summary>
    [JsonIgnore]
    public bool CanStop => Status is LiveTaskStatus.Starting or LiveTaskStatus.Running
        or LiveTaskStatus.Paused or LiveTaskStatus.Stopping;

    /// <summary>
    /// The aliases StatusMessage, LastEvent and ErrorCategory have no JsonIgnore, so the same text
    /// is serialized under both names. Setting null through an alias stores an empty string
    /// instead.
    /// </summary>
    public string StatusMessage
    {
        get => LastLogLine;
        set => LastLogLine = value ?? string.Empty;
    }

    public string LastEvent
    {
        get => LastEngineEvent;
        set => LastEngineEvent = value ?? string.Empty;
    }

    public string ErrorCategory
    {
        get => FailureCategory;
        set => FailureCategory = value ?? string.Empty;
    }

    /// <summary>
    /// Plain alias with no normalization, because StartedAt is nullable anyway.
    /// </summary>
    public DateTimeOffset? StartTime
    {
        get => StartedAt;
        set => StartedAt = value;
    }

    /// <summary>
    /// Paused and Stopping fall into the local-config text, because only Starting and Running count
    /// as the engine running.
    /// </summary>
    [JsonIgnore]
    public string RuntimeBoundary =>
        Status is LiveTaskStatus.Starting or LiveTaskStatus.Running
            ? "推流引擎运行中"
            : "本地配置 / 待启动";

    /// <summary>
    /// A non-blank classifier result comes first when the status is terminal, or when the engine
    /// event says StreamingStopped or ProcessExited. For example, Status Running with
    /// LastEngineEvent "ProcessExited" and a recognized failure shows the failure text, not the
    /// running text.
    /// </summary>
    [JsonIgnore]
    public string StatusDisplayText
    {
        get
        {
            var rtmpStatus = ClassifyRtmpStatusText();
            if (!string.IsNullOrWhiteSpace(rtmpStatus) &&
                (Status is LiveTaskStatus.Stopped
                    or LiveTaskStatus.Failed
                    or LiveTaskStatus.Error
                    || LastEngineEvent.Contains("StreamingStopped", StringComparison.OrdinalIgnoreCase)
                    || LastEngineEvent.Contains("ProcessExited", StringComparison.OrdinalIgnoreCase)))
            {
                return rtmpStatus;
            }

            if (Status == LiveTaskStatus.Running)
                return "推流中";

            if (Status is LiveTaskStatus.Stopped or LiveTaskStatus.Failed or LiveTaskStatus.Error &&
                !string.IsNullOrWhiteSpace(rtmpStatus))
            {
                return rtmpStatus;
            }

            // While Starting, a reconnect hint in the engine event or log line shows the
            // reconnecting text instead of the starting text.
            if (Status == LiveTaskStatus.Starting &&
                ((LastEngineEvent + " " + LastLogLine).Contains("AutoReconnect", StringComparison.OrdinalIgnoreCase) ||
                LastLogLine.Contains("重连中", StringComparison.OrdinalIgnoreCase)))
            {
                return "重连中";
            }

            // Failed and Error share one label; any enum value not listed gets the unknown label.
            return Status switch
            {
                LiveTaskStatus.Draft => "本地配置 / 待启动",
                LiveTaskStatus.Ready => "待启动",
                LiveTaskStatus.Starting => "启动中",
                LiveTaskStatus.Paused => "已暂停",
                LiveTaskStatus.Stopping => "停止中",
                LiveTaskStatus.Stopped => "已停止",
                LiveTaskStatus.MissingEngine => "推流引擎待接入",
                LiveTaskStatus.MissingConfig => "配置不完整",
                LiveTaskStatus.Failed or LiveTaskStatus.Error => "异常",
                LiveTaskStatus.AuthRevoked => "授权已失效",
                _ => "未知",
            };
        }
    }

    [JsonIgnore]
    public bool HasRtmpBytesProgress => BytesSent > 0 || Bitrate > 0;

    [JsonIgnore]
    public bool MetricsCanReportRtmpBytes =>
        LastMetricsSummary.Contains("BytesSent", StringComparison.OrdinalIgnoreCase) ||
        LastMetricsSummary.Contains("Bitrate", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Terminal states measure up to StoppedAt, or to now if it is missing. All other states,
    /// including Paused, count up to now. A negative span, such as StoppedAt before StartedAt, is
    /// clamped to zero. Example: StartedAt 10:00:00 and StoppedAt 11:30:15 while Stopped gives
    /// 01:30:15.
    /// </summary>
    [JsonIgnore]
    public string RuntimeDurationText
    {
        get
        {
            if (!StartedAt.HasValue)
                return "运行时长：00:00:00";

            var end = Status is LiveTaskStatus.Stopped or LiveTaskStatus.Failed or LiveTaskStatus.Error
                ? StoppedAt ?? DateTimeOffset.Now
                : DateTimeOffset.Now;
            var segment = end - StartedAt.Value;
            if (segment < TimeSpan.Zero)
                segment = TimeSpan.Zero;

            // Hours are counted in whole, so 25 h 3 min shows as 25:03:00.
            return $"运行时长：{(int)segment.TotalHours:00}:{segment:mm\\:ss}";
        }
    }

    /// <summary>
    /// Same calculation as RuntimeDurationText without the label; change both together.
    /// </summary>
    [JsonIgnore]
    public string RuntimeDurationCompactText
    {
        get
        {
            if (!StartedAt.HasValue)
                return "00:00:00";

            var end = Status is LiveTaskStatus.Stopped or LiveTaskStatus.Failed or LiveTaskStatus.Error
                ? StoppedAt ?? DateTimeOffset.Now
                : DateTimeOffset.Now;
            var segment = end - StartedAt.Value;
            if (segment < TimeSpan.Zero)
                segment = TimeSpan.Zero;

            return $"{(int)segment.TotalHours:00}:{segment:mm\\:ss}";
        }
    }

    /// <summary>
    /// F0 rounds to whole kbps, so 2499.6 shows as "2500 kbps".
    /// </summary>
    [JsonIgnore]
    public string BitrateCompactText => Bitrate > 0 ? $"{Bitrate:F0} kbps" : "N/A";

    [JsonIgnore]
    public string BytesSentCompactText => BytesSent > 0 ? FormatBytes(BytesSent) : "N/A";

    /// <summary>
    /// Checks run in this order: classified failure, then byte or bitrate progress, then Running
    /// without byte metrics, then a host without byte metrics. The last text is reached only when
    /// the metrics summary mentions bytes or bitrate but both counters are zero. Example: Bitrate
    /// 2500.25 and BytesSent 3145728 give "2500.3 kbps / 3.0 MB".
    /// </summary>
    [JsonIgnore]
    public string RtmpRuntimeText
    {
        get
        {
            var rtmpStatus = ClassifyRtmpStatusText();
            if (!string.IsNullOrWhiteSpace(rtmpStatus))
                return rtmpStatus;

            if (HasRtmpBytesProgress)
                return $"RTMP发送中：{Bitrate:F1} kbps / {FormatBytes(BytesSent)}";
            if (Status == LiveTaskStatus.Running && !MetricsCanReportRtmpBytes)
                return "RTMP发送中";
            if (!MetricsCanReportRtmpBytes)
                return "RTMP指标：当前host未提供bytes/bitrate";

            return "本地管线运行，RTMP未确认发送";
        }
    }

    [JsonIgnore]
    public string LastErrorText => string.IsNullOrWhiteSpace(LastError)
        ? "最近错误：-"
        : "最近错误：" + LastError;

    /// <summary>
    /// Hides prompts that a later status has made stale. A reconnect line while Running shows the
    /// streaming text. A login or authorization line turns into a waiting text for idle states and
    /// a missing-config text for MissingConfig. The reconnect check runs first, so a Running line
    /// with both kinds of hint shows streaming.
    /// </summary>
    [JsonIgnore]
    public string RecentDisplayText

    {
        get
        {
            // LastLogLine has a public setter, so null can still reach it directly, bypassing the
            // StatusMessage alias; the null-conditional handles that.
            var line = LastLogLine?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(line))
                return "等待操作";

            if (Status == LiveTaskStatus.Running && LooksLikeStaleReconnectPrompt(line))
                return "推流中";

            if (LooksLikeStaleLoginPrompt(line))
                return Status switch
                {
                    LiveTaskStatus.Draft or LiveTaskStatus.Ready or LiveTaskStatus.Stopped => "等待启动",
                    LiveTaskStatus.MissingConfig => "任务配置不完整",
                    _ => line,
                };

            return line;
        }
    }

    /// <summary>
    /// The file name from the legacy path wins when it is non-empty. For example, a legacy path
    /// ending in "a.mp4" shows "a.mp4" whatever Video.VideoFile holds.
    /// </summary>
    [JsonIgnore]
    public string DisplayVideoFileName
    {
        get
        {
            var legacyName = Path.GetFileName(LegacyConfig.Video.VideoPath);
            return !string.IsNullOrEmpty(legacyName) ? legacyName : Path.GetFileName(Video.VideoFile);
        }
    }

    /// <summary>
    /// This flag and the next two read true if either the legacy setting or the new setting is on.
    /// </summary>
    [JsonIgnore]
    public string AiVoiceText => LegacyConfig.AiVoice.Enabled || AiVoice.EnableAiVoice ? "AI语音：启用" : "AI语音：关闭";

    [JsonIgnore]
    public string MonitorText => LegacyConfig.Monitor.EnableRealtimeWebSocket || Monitor.EnableRealtimeWebSocket ? "实时看板：启用" : "实时看板：关闭";

    [JsonIgnore]
    public string LoopPlaybackText => LegacyConfig.Video.LoopPlayback || Video.LoopPlayback ? "循环播放" : "单次播放";

    /// <summary>
    /// Shows the larger of the two bitrates; legacy 3000 and new 2500 give "3000 kbps".
    /// </summary>
    [JsonIgnore]
    public string VideoBitrateText => $"{Math.Max(LegacyConfig.Video.VideoBitrateKbps, Video.VideoBitrateKbps)} kbps";

    /// <summary>
    /// Month, day, hour and minute only; no year is shown.
    /// </summary>
    [JsonIgnore]
    public string CreatedAtText => CreatedAt.ToString("MM-dd HH:mm");

    [JsonIgnore]
    public string RtmpConfiguredText => HasRequiredStreamInfo ? "推流参数已就绪" : "推流参数未完成";

    /// <summary>
    /// Joins the four failure-related fields with spaces, trims them and hands the result to
    /// PushFailureClassifier. Callers treat a blank result as nothing recognized.
    /// </summary>
    private string ClassifyRtmpStatusText()
        => PushFailureClassifier.BuildShortStatusText(PushFailureClassifier.Classify(
            $"{FailureCategory} {LastError} {LastLogLine} {LastEngineEvent}".Trim(),
            false));

    /// <summary>
    /// The Chinese phrase is matched ordinally; the English phrases are matched case-insensitively.
    /// </summary>
    private static bool LooksLikeStaleLoginPrompt(string line)
        => line.Contains("请先登录账号", StringComparison.Ordinal)
            || line.Contains("Account authorization is unavailable", StringComparison.OrdinalIgnoreCase)
            || line.Contains("Please log in or check the subscription", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Any line containing "reconnect" in any case, or the Chinese term, counts as a reconnect
    /// prompt.
    /// </summary>
    private static bool LooksLikeStaleReconnectPrompt(string line)
        => line.Contains("Auto reconnect", StringComparison.OrdinalIgnoreCase)
            || line.Contains("AutoReconnect", StringComparison.OrdinalIgnoreCase)
            || line.Contains("重连", StringComparison.Ordinal)
            || line.Contains("reconnect", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Uses binary steps of 1024 and one decimal place. For example, 1536 gives "1.5 KB" and 1023
    /// gives "1023 B". The decimal separator follows the current culture.
    /// </summary>
    private static string FormatBytes(long value)
    {
        if (value >= 1024L * 1024L * 1024L) return $"{value / 1024.0 / 1024.0 / 1024.0:F1} GB";
        if (value >= 1024L * 1024L) return $"{value / 1024.0 / 1024.0:F1} MB";
        if (value >= 1024L) return $"{value / 1024.0:F1} KB";
        return $"{value} B";
    }

    /// <summary>
    /// JSON properties that are missing keep their initializers, but an explicit null overrides
    /// them; this restores non-null values. Status, timestamps, counters and AccountId are left
    /// untouched.
    /// </summary>
    public void EnsureDefaults()
    {
        if (string.IsNullOrWhiteSpace(Id))
            Id = Guid.NewGuid().ToString("N");
        Name = string.IsNullOrWhiteSpace(Name) ? "直播中控任务" : Name;
        // Name is repaired on the line before, so a blank TaskName never copies a blank Name.
        TaskName = string.IsNullOrWhiteSpace(TaskName) ? Name : TaskName;
        AccountName = string.IsNullOrWhiteSpace(AccountName) ? "未选择账号" : AccountName;
        LiveTitle ??= string.Empty;
        Remark ??= string.Empty;
        RtmpUrl ??= string.Empty;
        StreamKey ??= string.Empty;
        RoomId ??= string.Empty;
        // StreamInfo must be non-null before its own EnsureDefaults is called on the next line;
        // the same order holds for LegacyConfig at the end.
        StreamInfo ??= new RtmpInfoModel();
        StreamInfo.EnsureDefaults(AccountId);
        Note ??= string.Empty;
        VideoFile ??= string.Empty;
        VideoFilePath ??= string.Empty;
        LastLogLine ??= string.Empty;
        LastError ??= string.Empty;
        LastEngineEvent ??= string.Empty;
        LastMetricsSummary ??= string.Empty;
        FailureCategory ??= string.Empty;
        EngineName ??= string.Empty;
        MonitorUrl ??= string.Empty;
        MonitorStatus ??= "待接入";
        Audio ??= new TaskAudioSettings();
        Video ??= new TaskVideoSettings();
        Monitor ??= new MonitorSettings();
        AiVoice ??= new TaskAiVoiceSettings();
        EventReply ??= new TaskEventReplySettings();
        LegacyConfig ??= LegacyTaskConfig.CreateDefault();
        LegacyConfig.EnsureDefaults();
    }

    /// <summary>
    /// Works in two phases. First, each blank legacy field is filled from the flat fields. Then the
    /// legacy values are copied back over the flat fields and the nested settings. A value set in
    /// only one place therefore ends up in both.
    /// </summary>
    public void ApplyLegacyConfig()
    {
        // Runs first so that LegacyConfig, StreamInfo and every nested settings object are
        // non-null before they are read.
        EnsureDefaults();

        if (string.IsNullOrWhiteSpace(LegacyConfig.TaskName))
            LegacyConfig.TaskName = TaskName;
        if (string.IsNullOrWhiteSpace(LegacyConfig.AccountId))
            LegacyConfig.AccountId = AccountId ?? string.Empty;
        if (string.IsNullOrWhiteSpace(LegacyConfig.AccountName))
            LegacyConfig.AccountName = AccountName;
        if (string.IsNullOrWhiteSpace(LegacyConfig.TaskRemark))
            LegacyConfig.TaskRemark = Remark;
        // For URL, key and room, the flat field is used if it is non-blank, otherwise the
        // StreamInfo value.
        if (string.IsNullOrWhiteSpace(LegacyConfig.RtmpUrl))
            LegacyConfig.RtmpUrl = string.IsNullOrWhiteSpace(RtmpUrl) ? StreamInfo.RtmpUrl : RtmpUrl;
        if (string.IsNullOrWhiteSpace(LegacyConfig.StreamKey))
            LegacyConfig.StreamKey = string.IsNullOrWhiteSpace(StreamKey) ? StreamInfo.StreamKey : StreamKey;
        if (string.IsNullOrWhiteSpace(LegacyConfig.RoomId))
            LegacyConfig.RoomId = string.IsNullOrWhiteSpace(RoomId) ? StreamInfo.RoomId : RoomId;
        if (string.IsNullOrWhiteSpace(LegacyConfig.Video.VideoPath))
            LegacyConfig.Video.VideoPath = string.IsNullOrWhiteSpace(VideoFile) ? Video.VideoFile : VideoFile;
        if (string.IsNullOrWhiteSpace(LegacyConfig.Audio.AudioPath))
            LegacyConfig.Audio.AudioPath = Audio.MaterialAudioFile;

        // Legacy values now win. A blank legacy account keeps the current one. Example: RtmpUrl
        // blank, StreamInfo.RtmpUrl X and legacy blank: phase one sets legacy to X, and this phase
        // copies X into RtmpUrl.
        TaskName = LegacyConfig.TaskName;
        Name = TaskName;
        AccountId = string.IsNullOrWhiteSpace(LegacyConfig.AccountId) ? AccountId : LegacyConfig.AccountId;
        AccountName = string.IsNullOrWhiteSpace(LegacyConfig.AccountName) ? AccountName : LegacyConfig.AccountName;
        Remark = LegacyConfig.TaskRemark;
        Note = LegacyConfig.TaskRemark;
        RtmpUrl = string.IsNullOrWhiteSpace(LegacyConfig.RtmpUrl) ? (string.IsNullOrWhiteSpace(RtmpUrl) ? StreamInfo.RtmpUrl : RtmpUrl) : LegacyConfig.RtmpUrl;
        StreamKey = string.IsNullOrWhiteSpace(LegacyConfig.StreamKey) ? (string.IsNullOrWhiteSpace(StreamKey) ? StreamInfo.StreamKey : StreamKey) : LegacyConfig.StreamKey;
        RoomId = string.IsNullOrWhiteSpace(LegacyConfig.RoomId) ? (string.IsNullOrWhiteSpace(RoomId) ? StreamInfo.RoomId : RoomId) : LegacyConfig.RoomId;

        // StreamInfo is resynced from the merged flat values. It takes the task's UpdatedAt, or
        // now if none is set.
        StreamInfo.AccountId = AccountId;
        StreamInfo.RtmpUrl = RtmpUrl;
        StreamInfo.StreamKey = StreamKey;
        StreamInfo.RoomId = RoomId;
        StreamInfo.UpdatedAt = UpdatedAt ?? DateTimeOffset.Now;

        // Only AudioPath was back-filled, so every other audio setting here is replaced by the
        // legacy value even when the flat one differed.
        Audio.AudioSourceMode = LegacyConfig.Audio.AudioSourceMode;
        Audio.UseTranslationPreset = LegacyConfig.Audio.UseTranslationPreset;
        Audio.TranslationInputMode = LegacyConfig.Audio.TranslationInputMode;
        Audio.TranslationPresetName = LegacyConfig.Audio.TranslationPresetName;
        Audio.MaterialAudioFile = LegacyConfig.Audio.AudioPath;
        Audio.TranslatedAudioPath = LegacyConfig.Audio.TranslatedAudioPath;
        Audio.RecognitionModel = LegacyConfig.Audio.TranslationAsrModel;
        Audio.RecognitionLanguage = LegacyConfig.Audio.TranslationAsrLanguage;
        Audio.TargetLanguage = LegacyConfig.Audio.TranslationTargetLanguage;
        Audio.TranslationModel = LegacyConfig.Audio.TranslationLlmModel;
        Audio.SynthesisModel = LegacyConfig.Audio.TranslationTtsModel;
        Audio.TranslationVoice = LegacyConfig.Audio.TranslationVoiceId;
        Audio.TranslationVolume = LegacyConfig.Audio.TranslationTtsVolume;
        Audio.TranslationSpeed = LegacyConfig.Audio.TranslationTtsSpeed;
        Audio.TranslationPitch = LegacyConfig.Audio.TranslationTtsPitch;
        Audio.TranslationProsodyMode = LegacyConfig.Audio.TranslationProsodyMode;

        // All three video path fields end up holding the legacy path.
        VideoFile = LegacyConfig.Video.VideoPath;
        VideoFilePath = LegacyConfig.Video.VideoPath;
        Video.VideoFile = LegacyConfig.Video.VideoPath;
        Video.VideoSourceMode = LegacyConfig.Video.VideoSourceMode;
        Video.Resolution = LegacyConfig.Video.ResolutionLabel;
        // The legacy retry count goes into the settings object, not into the task's own
        // ReconnectCount statistic.
        Video.ReconnectCount = LegacyConfig.Video.RetryCount;
        Video.VideoBitrateKbps = LegacyConfig.Video.VideoBitrateKbps;
        Video.AudioBitrateKbps = LegacyConfig.Video.AudioBitrateKbps;
        Video.LoopPlayback = LegacyConfig.Video.LoopPlayback;
        Video.PlaybackSpeed = LegacyConfig.Video.PlaybackSpeed;
        Video.EnableDeduplication = LegacyConfig.Video.EnableDeduplication;
        Video.DeduplicationStrength = LegacyConfig.Video.DeduplicationStrength;
        Video.BackgroundMusicFile = LegacyConfig.Video.BgmFilePath;
        Video.BackgroundMusicVolume = LegacyConfig.Video.BgmVolume;
        Video.RandomAudio = LegacyConfig.Video.EnableRandomAudio;
        Video.RandomAudioDirectory = LegacyConfig.Video.RandomAudioDirectory;
        Video.RandomAudioIntervalSeconds = LegacyConfig.Video.RandomAudioIntervalSeconds;
        Video.DirectCodecCopy = LegacyConfig.Video.EnableVideoCopy;

        Monitor.EnableRealtimeWebSocket = LegacyConfig.Monitor.EnableRealtimeWebSocket;
        Monitor.WebSocketUrl = LegacyConfig.Monitor.WebSocketUrl;
        Monitor.MonitorHost = LegacyConfig.Monitor.MonitorHost;
        Monitor.MonitorPort = LegacyConfig.Monitor.MonitorPort;
        Monitor.PreviewRoomId = LegacyConfig.Monitor.PreviewRoomId;

        AiVoice.EnableAiVoice = LegacyConfig.AiVoice.Enabled;
        AiVoice.LlmModel = LegacyConfig.AiVoice.LlmModel;
        AiVoice.TtsModel = LegacyConfig.AiVoice.TtsModel;
        AiVoice.ReplyLanguage = LegacyConfig.AiVoice.ReplyLanguage;
        AiVoice.VoiceLanguage = LegacyConfig.AiVoice.VoiceLanguage;
        AiVoice.EnableAiReplyVoice = LegacyConfig.AiVoice.EnableAiReplyVoice;
        AiVoice.VoiceId = LegacyConfig.AiVoice.VoiceId;
        AiVoice.CloneVoice = LegacyConfig.AiVoice.CloneVoice;
        AiVoice.KeepAlivePreview = LegacyConfig.AiVoice.KeepAlivePreview;
        AiVoice.SpeechSpeed = LegacyConfig.AiVoice.TtsSpeed;
        AiVoice.SpeechVolume = LegacyConfig.AiVoice.TtsVolume;
        AiVoice.SpeechPitch = LegacyConfig.AiVoice.TtsPitch;
        AiVoice.KnowledgeFile = LegacyConfig.AiVoice.KnowledgeBaseFilePath;
        AiVoice.KnowledgeBaseMaxChars = LegacyConfig.AiVoice.KnowledgeBaseMaxChars;
        AiVoice.ReadProductInfo = LegacyConfig.AiVoice.UseProductContext;
        AiVoice.SystemPrompt = LegacyConfig.AiVoice.SystemPrompt;
        AiVoice.Temperature = LegacyConfig.AiVoice.Temperature;
        AiVoice.MaxTokens = LegacyConfig.AiVoice.MaxTokens;
        AiVoice.TtsTimeoutMs = LegacyConfig.AiVoice.TtsTimeoutMs;
        AiVoice.LlmTimeoutMs = LegacyConfig.AiVoice.LlmTimeoutMs;
        AiVoice.WsProxy = LegacyConfig.AiVoice.WsProxy;

        // EventReply reuses the AI voice system prompt, so both hold the same prompt after the
        // merge.
        EventReply.SystemPrompt = LegacyConfig.AiVoice.SystemPrompt;
        EventReply.EnableAiEventReply = LegacyConfig.EventReply.EnableAiEventReply;
        EventReply.ReplyStrategy = LegacyConfig.EventReply.ReplyStrategyLabel;
        EventReply.MaxReplyChars = LegacyConfig.EventReply.MaxReplyChars;
        EventReply.MaxQueueSize = LegacyConfig.EventReply.MaxQueueSize;
        EventReply.ReplyComments = LegacyConfig.EventReply.ReplyComments;
        EventReply.CommentPrompt = LegacyConfig.EventReply.CommentHint;
        EventReply.CommentCooldownSeconds = LegacyConfig.EventReply.CommentCooldownSec;
        EventReply.ThankGifts = LegacyConfig.EventReply.ReplyGifts;
        EventReply.GiftPrompt = LegacyConfig.EventReply.GiftHint;
        EventReply.GiftCooldownSeconds = LegacyConfig.EventReply.GiftCooldownSec;
        EventReply.GiftThresholdDiamonds = LegacyConfig.EventReply.MinGiftDiamonds;
        EventReply.WelcomeFollows = LegacyConfig.EventReply.ReplyFollows;
        EventReply.FollowPrompt = LegacyConfig.EventReply.FollowHint;
        EventReply.FollowCooldownSeconds = LegacyConfig.EventReply.FollowCooldownSec;
        EventReply.ThankShares = LegacyConfig.EventReply.ReplyShares;
        EventReply.SharePrompt = LegacyConfig.EventReply.ShareHint;
        EventReply.ShareCooldownSeconds = LegacyConfig.EventReply.ShareCooldownSec;
        EventReply.WelcomeEnter = LegacyConfig.EventReply.ReplyJoins;
        EventReply.EnterPrompt = LegacyConfig.EventReply.JoinHint;
        EventReply.JoinCooldownSeconds = LegacyConfig.EventReply.JoinCooldownSec;
        EventReply.JoinMode = LegacyConfig.EventReply.JoinMode;
        EventReply.JoinBatchSize = LegacyConfig.EventReply.JoinBatchSize;
        EventReply.JoinBatchWindowSeconds = LegacyConfig.EventReply.JoinBatchWindowSec;
        EventReply.ThankLikes = LegacyConfig.EventReply.ReplyLikes;
        EventReply.LikePrompt = LegacyConfig.EventReply.LikeHint;
        EventReply.LikeCooldownSeconds = LegacyConfig.EventReply.LikeCooldownSec;
        EventReply.LikeMode = LegacyConfig.EventReply.LikeMode;
        EventReply.MinLikeCount = LegacyConfig.EventReply.MinLikeCount;
        EventReply.DeduplicateSameUser = LegacyConfig.EventReply.EnableUserDedup;
        EventReply.UserDedupSeconds = LegacyConfig.EventReply.UserDedupWindowSec;
    }
}

/// <summary>
/// Audio settings of a task. ApplyLegacyConfig overwrites each of these properties from the legacy
/// audio section, so the defaults here matter only for objects that are never merged.
/// </summary>
public sealed class TaskAudioSettings
{
    public string AudioSourceMode { get; set; } = "OriginalAudio";

    public bool UseTranslationPreset { get; set; }

    public string TranslationInputMode { get; set; } = "Audio";

    public string TranslationPresetName { get; set; } = string.Empty;

    public string MaterialAudioFile { get; set; } = string.Empty;

    public string TranslatedAudioPath { get; set; } = string.Empty;

    public string RecognitionModel { get; set; } = "qwen3-asr-flash-filetrans";

    public string RecognitionLanguage { get; set; } = string.Empty;

    public string TargetLanguage { get; set; } = string.Empty;

    public string TranslationModel { get; set; } = "qwen-plus";

    public string SynthesisModel { get; set; } = "speech-2.8-turbo";

    public string TranslationVoice { get; set; } = string.Empty;

    /// <summary>
    /// Volume and speed default to 1.0, and pitch to 0.
    /// </summary>
    public double TranslationVolume { get; set; } = 1.0;

    public double TranslationSpeed { get; set; } = 1.0;

    public double TranslationPitch { get; set; }

    public string TranslationProsodyMode { get; set; } = "Balanced";
}
