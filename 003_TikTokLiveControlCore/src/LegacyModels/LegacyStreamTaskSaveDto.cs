/*
 * Converts between a flat saved task record and LiveTaskModel, in both directions. FromTask copies
 * a task's nested LegacyConfig settings and runtime status out into flat properties. ToTask first
 * runs EnsureDefaults, then rewrites some failure records, then builds a task whose LegacyConfig
 * is filled in from the flat fields. Top-level audio and translation fields override
 * LegacyConfig.Audio only when that block is fully at its defaults and the flat fields differ from
 * theirs; otherwise they only fill gaps. AIConfig is applied to LegacyConfig twice, once before
 * the flat fill-ins and once after task.EnsureDefaults.
 */
using TikTokLiveControl.Core.Models;

namespace TikTokLiveControl.Core.LegacyModels;

/// <summary>
/// Flat, settable shape for saving a task; each field has a default so a record missing keys still
/// gives usable values before EnsureDefaults runs.
/// </summary>
public sealed class LegacyStreamTaskSaveDto
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string AccountName { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string VideoPath { get; set; } = string.Empty;
    public string VideoSourceMode { get; set; } = "File";
    public string AudioPath { get; set; } = string.Empty;
    public string TranslatedAudioPath { get; set; } = string.Empty;
    public string AudioSourceMode { get; set; } = "OriginalAudio";
    public bool UseTranslationPreset { get; set; }
    public string TranslationInputMode { get; set; } = "Audio";
    public string TranslationPresetName { get; set; } = string.Empty;
    /// <summary>
    /// The default model strings here must stay equal to the literals in EnsureDefaults,
    /// ShouldApplyTopLevelAudioFields and HasTopLevelAudioOverride, because those methods treat a
    /// field equal to its default as unset.
    /// </summary>
    public string TranslationAsrModel { get; set; } = "qwen3-asr-flash-filetrans";
    public string TranslationAsrLanguage { get; set; } = string.Empty;
    public string TranslationTargetLanguage { get; set; } = string.Empty;
    public string TranslationLlmModel { get; set; } = "qwen-plus";
    public string TranslationTtsModel { get; set; } = "speech-2.8-turbo";
    public string TranslationVoiceId { get; set; } = string.Empty;
    public double TranslationTtsSpeed { get; set; } = 1d;
    public double TranslationTtsVolume { get; set; } = 1d;
    public double TranslationTtsPitch { get; set; }
    public string TranslationProsodyMode { get; set; } = "Balanced";
    /// <summary>
    /// Declared non-null but may be null after deserialization; EnsureDefaults replaces a null with
    /// a new RtmpInfoModel before anything reads it.
    /// </summary>
    public RtmpInfoModel StreamInfo { get; set; } = null!;
    /// <summary>
    /// Set to the current time when the object is built; a saved value overwrites it when one is
    /// present.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;
    public DateTimeOffset? UpdatedAt { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public int VideoBitrateKbps { get; set; } = 2500;
    public int AudioBitrateKbps { get; set; } = 128;
    public bool Loop { get; set; } = true;
    public double PlaybackSpeed { get; set; } = 1d;
    /// <summary>
    /// FromTask writes this as "RetryCount=" plus Video.RetryCount, for example a RetryCount of 5
    /// gives "RetryCount=5".
    /// </summary>
    public string ReconnectPolicy { get; set; } = "RetryCount=3";
    public bool EnableVideoCopy { get; set; } = true;
    public bool EnableWssMonitor { get; set; } = true;
    public bool EnableBgm { get; set; }
    /// <summary>
    /// BgmFile and BgmFilePath hold the same path; EnsureDefaults copies whichever is set into the
    /// other, and FromTask writes both from Video.BgmFilePath.
    /// </summary>
    public string BgmFile { get; set; } = string.Empty;
    public string BgmFilePath { get; set; } = string.Empty;
    /// <summary>
    /// A value of zero or below is treated as unset and replaced by LegacyConfig.Video.BgmVolume in
    /// EnsureDefaults.
    /// </summary>
    public double BgmVolume { get; set; }
    public bool EnableRandomAudio { get; set; }
    public string RandomAudioDirectory { get; set; } = string.Empty;
    public int RandomAudioIntervalSeconds { get; set; }
    public bool IsLocalTest { get; set; }
    public LiveTaskStatus Status { get; set; }
    public string StatusMessage { get; set; } = string.Empty;
    public string LastLogLine { get; set; } = string.Empty;
    public string LastError { get; set; } = string.Empty;
    public string LastEngineEvent { get; set; } = string.Empty;
    public string LastMetricsSummary { get; set; } = string.Empty;
    public string FailureCategory { get; set; } = string.Empty;
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? StoppedAt { get; set; }
    public long BytesSent { get; set; }
    public double Bitrate { get; set; }
    public int ReconnectCount { get; set; }
    public int? ProcessId { get; set; }
    public DateTimeOffset? LastStatsUpdateTime { get; set; }
    /// <summary>
    /// Nested settings block that ToTask hands to the new task as the same object, so changes made
    /// to task.LegacyConfig in ToTask also show up here.
    /// </summary>
    public LegacyTaskConfig LegacyConfig { get; set; } = LegacyTaskConfig.CreateDefault();

    /// <summary>
    /// When this is null after loading, EnsureDefaults rebuilds it from LegacyConfig, and ToTask
    /// then writes it back into LegacyConfig before and after the flat-field fill-ins.
    /// </summary>
    [Obsolete("Legacy JSON compatibility only. New runtime code should use LegacyConfig or LiveTaskModel.AIConfig.")]
    public AITaskConfig AIConfig { get; set; } = null!;

    /// <summary>
    /// Repairs a loaded record in place. Null strings become empty, blank mode and model strings
    /// get their defaults, and non-positive numbers get fallbacks. ToTask calls this first, so
    /// everything after it can assume non-null fields.
    /// </summary>
    public void EnsureDefaults()
    {
        Id ??= string.Empty;
        AccountId ??= string.Empty;
        AccountName ??= string.Empty;
        Name ??= string.Empty;
        VideoPath ??= string.Empty;
        // The source mode is passed through LegacyVideoSourceModes.Normalize rather than only
        // null-checked, so ToTask and later reads see the normalized form.
        VideoSourceMode = LegacyVideoSourceModes.Normalize(VideoSourceMode);
        AudioPath ??= string.Empty;
        TranslatedAudioPath ??= string.Empty;
        AudioSourceMode = string.IsNullOrWhiteSpace(AudioSourceMode) ? "OriginalAudio" : AudioSourceMode;
        TranslationInputMode = string.IsNullOrWhiteSpace(TranslationInputMode) ? "Audio" : TranslationInputMode;
        TranslationPresetName ??= string.Empty;
        TranslationAsrModel = string.IsNullOrWhiteSpace(TranslationAsrModel) ? "qwen3-asr-flash-filetrans" : TranslationAsrModel;
        TranslationAsrLanguage ??= string.Empty;
        TranslationTargetLanguage ??= string.Empty;
        TranslationLlmModel = string.IsNullOrWhiteSpace(TranslationLlmModel) ? "qwen-plus" : TranslationLlmModel;
        TranslationTtsModel = string.IsNullOrWhiteSpace(TranslationTtsModel) ? "speech-2.8-turbo" : TranslationTtsModel;
        TranslationVoiceId ??= string.Empty;
        // Speed and volume of zero or below fall back to 1; pitch is left alone because 0 is its
        // default and a negative pitch can be valid.
        TranslationTtsSpeed = TranslationTtsSpeed <= 0d ? 1d : TranslationTtsSpeed;
        TranslationTtsVolume = TranslationTtsVolume <= 0d ? 1d : TranslationTtsVolume;
        TranslationProsodyMode = string.IsNullOrWhiteSpace(TranslationProsodyMode) ? "Balanced" : TranslationProsodyMode;
        StreamInfo ??= new RtmpInfoModel();
        // StreamInfo gets its own defaults using this record's AccountId, so AccountId must
        // already be non-null, which the line at the top ensures.
        StreamInfo.EnsureDefaults(AccountId);
        // AIConfig is derived from LegacyConfig as it stands at this point, before LegacyConfig
        // receives its own defaults on the next two lines.
        AIConfig ??= AITaskConfig.FromLegacy(LegacyConfig);
        LegacyConfig ??= LegacyTaskConfig.CreateDefault();
        LegacyConfig.EnsureDefaults();
        BgmFile ??= string.Empty;
        BgmFilePath ??= string.Empty;
        // The two BGM paths are mirrored. For example, BgmFile "" with BgmFilePath "a.mp3" gives
        // "a.mp3" in both; if both are blank, both stay empty.
        if (string.IsNullOrWhiteSpace(BgmFile) && !string.IsNullOrWhiteSpace(BgmFilePath)) BgmFile = BgmFilePath;
        if (string.IsNullOrWhiteSpace(BgmFilePath) && !string.IsNullOrWhiteSpace(BgmFile)) BgmFilePath = BgmFile;
        // This must run after LegacyConfig.EnsureDefaults so the fallback volume and interval are
        // read from a non-null, defaulted Video block.
        BgmVolume = BgmVolume <= 0d ? LegacyConfig.Video.BgmVolume : BgmVolume;
        RandomAudioDirectory ??= string.Empty;
        RandomAudioIntervalSeconds = RandomAudioIntervalSeconds <= 0 ? LegacyConfig.Video.RandomAudioIntervalSeconds : RandomAudioIntervalSeconds;
        // Only null is replaced here; an empty or whitespace policy string is kept as it is.
        ReconnectPolicy ??= "RetryCount=3";
        StatusMessage ??= string.Empty;
        LastLogLine ??= string.Empty;
        LastError ??= string.Empty;
        LastEngineEvent ??= string.Empty;
        LastMetricsSummary ??= string.Empty;
        FailureCategory ??= string.Empty;
        if (PlaybackSpeed <= 0d) PlaybackSpeed = 1d;
    }

    /// <summary>
    /// Builds a save record from a live task. The task is normalized and its legacy config applied
    /// first, so the copied LegacyConfig values match what the task runs with.
    /// </summary>
    public static LegacyStreamTaskSaveDto FromTask(LiveTaskModel task)
    {
        task.EnsureDefaults();
        task.ApplyLegacyConfig();
        // StreamInfo is a fresh snapshot. Blank URL, key and room fields fall back to the task's
        // top-level RtmpUrl, StreamKey and RoomId; a blank SourceMethod becomes "TaskSnapshot";
        // ParseWarnings is copied into a new collection. LegacyConfig is shared by reference, and
        // AIConfig is rebuilt from it.
        return new LegacyStreamTaskSaveDto
        {
            Id = task.Id,
            AccountId = task.AccountId ?? string.Empty,
            AccountName = task.AccountName,
            Name = task.Name,
            VideoPath = task.LegacyConfig.Video.VideoPath,
            VideoSourceMode = task.LegacyConfig.Video.VideoSourceMode,
            AudioPath = task.LegacyConfig.Audio.AudioPath,
            TranslatedAudioPath = task.LegacyConfig.Audio.TranslatedAudioPath,
            AudioSourceMode = task.LegacyConfig.Audio.AudioSourceMode,
            UseTranslationPreset = task.LegacyConfig.Audio.UseTranslationPreset,
            TranslationInputMode = task.LegacyConfig.Audio.TranslationInputMode,
            TranslationPresetName = task.LegacyConfig.Audio.TranslationPresetName,
            TranslationAsrModel = task.LegacyConfig.Audio.TranslationAsrModel,
            TranslationAsrLanguage = task.LegacyConfig.Audio.TranslationAsrLanguage,
            TranslationTargetLanguage = task.LegacyConfig.Audio.TranslationTargetLanguage,
            TranslationLlmModel = task.LegacyConfig.Audio.TranslationLlmModel,
            TranslationTtsModel = task.LegacyConfig.Audio.TranslationTtsModel,
            TranslationVoiceId = task.LegacyConfig.Audio.TranslationVoiceId,
            TranslationTtsSpeed = task.LegacyConfig.Audio.TranslationTtsSpeed,
            TranslationTtsVolume = task.LegacyConfig.Audio.TranslationTtsVolume,
            TranslationTtsPitch = task.LegacyConfig.Audio.TranslationTtsPitch,
            TranslationProsodyMode = task.LegacyConfig.Audio.TranslationProsodyMode,
            StreamInfo = new RtmpInfoModel
            {
                Id = task.StreamInfo.Id,
                AccountId = task.AccountId,
                RtmpUrl = string.IsNullOrWhiteSpace(task.StreamInfo.RtmpUrl) ? task.RtmpUrl : task.StreamInfo.RtmpUrl,
                StreamKey = string.IsNullOrWhiteSpace(task.StreamInfo.StreamKey) ? task.StreamKey : task.StreamInfo.StreamKey,
                RoomId = string.IsNullOrWhiteSpace(task.StreamInfo.RoomId) ? task.RoomId : task.StreamInfo.RoomId,
                SourceMethod = string.IsNullOrWhiteSpace(task.StreamInfo.SourceMethod) ? "TaskSnapshot" : task.StreamInfo.SourceMethod,
                SourceDetail = task.StreamInfo.SourceDetail,
                RawJsonSummary = task.StreamInfo.RawJsonSummary,
                FullPushUrl = task.StreamInfo.FullPushUrl,
                ParseWarnings = [.. task.StreamInfo.ParseWarnings],
                UpdatedAt = task.StreamInfo.UpdatedAt
            },
            CreatedAt = task.CreatedAt,
            UpdatedAt = task.UpdatedAt,
            Width = task.LegacyConfig.Video.OutputWidth,
            Height = task.LegacyConfig.Video.OutputHeight,
            VideoBitrateKbps = task.LegacyConfig.Video.VideoBitrateKbps,
            AudioBitrateKbps = task.LegacyConfig.Video.AudioBitrateKbps,
            Loop = task.LegacyConfig.Video.LoopPlayback,
            PlaybackSpeed = task.LegacyConfig.Video.PlaybackSpeed,
            ReconnectPolicy = $"RetryCount={task.LegacyConfig.Video.RetryCount}",
            EnableVideoCopy = task.LegacyConfig.Video.EnableVideoCopy,
            EnableWssMonitor = task.LegacyConfig.Monitor.EnableRealtimeWebSocket,
            EnableBgm = task.LegacyConfig.Video.EnableBgm,
            BgmFile = task.LegacyConfig.Video.BgmFilePath,
            BgmFilePath = task.LegacyConfig.Video.BgmFilePath,
            BgmVolume = task.LegacyConfig.Video.BgmVolume,
            EnableRandomAudio = task.LegacyConfig.Video.EnableRandomAudio,
            RandomAudioDirectory = task.LegacyConfig.Video.RandomAudioDirectory,
            RandomAudioIntervalSeconds = task.LegacyConfig.Video.RandomAudioIntervalSeconds,
            IsLocalTest = task.IsLocalTest,
            Status = task.Status,
            StatusMessage = task.StatusMessage,
            LastLogLine = task.LastLogLine,
            LastError = task.LastError,
            LastEngineEvent = task.LastEngineEvent,
            LastMetricsSummary = task.LastMetricsSummary,
            FailureCategory = task.FailureCategory,
            StartedAt = task.StartedAt,
            StoppedAt = task.StoppedAt,
            BytesSent = task.BytesSent,
            Bitrate = task.Bitrate,
            ReconnectCount = task.ReconnectCount,
            ProcessId = task.ProcessId,
            LastStatsUpdateTime = task.LastStatsUpdateTime,
            AIConfig = AITaskConfig.FromLegacy(task.LegacyConfig),
            LegacyConfig = task.LegacyConfig
        };
    }

    /// <summary>
    /// Rebuilds a LiveTaskModel from the record. Run order: defaults, failure-category correction,
    /// the audio override decision, then the initializer and the LegacyConfig fill-ins. AIConfig is
    /// applied before and after task.EnsureDefaults, and ApplyLegacyConfig runs last to push
    /// LegacyConfig into the task.
    /// </summary>
    public LiveTaskModel ToTask()
    {
        EnsureDefaults();
        // Must follow EnsureDefaults, because it reads FailureCategory and the four message fields
        // and those must be non-null there.
        NormalizeLegacyRtmpSinkFailureStatus();
        // Decided once, before any fill-in changes LegacyConfig.Audio. Because EnsureDefaults has
        // already run, a blank top-level mode or model counts as its default here, not as an
        // override.
        var applyTopLevelAudioFields = ShouldApplyTopLevelAudioFields();
        // A blank AccountId becomes null on the task. The RTMP fields read from StreamInfo and
        // fall back to LegacyConfig only when the StreamInfo value is null. LastLogLine falls back
        // to StatusMessage, because StatusMessage has no slot of its own on the task.
        var task = new LiveTaskModel
        {
            Id = Id,
            AccountId = string.IsNullOrWhiteSpace(AccountId) ? null : AccountId,
            AccountName = AccountName,
            Name = Name,
            CreatedAt = CreatedAt,
            UpdatedAt = UpdatedAt,
            LegacyConfig = LegacyConfig,
            StreamInfo = StreamInfo ?? new RtmpInfoModel(),
            RtmpUrl = StreamInfo?.RtmpUrl ?? LegacyConfig.RtmpUrl,
            StreamKey = StreamInfo?.StreamKey ?? LegacyConfig.StreamKey,
            RoomId = StreamInfo?.RoomId ?? LegacyConfig.RoomId,
            AiVoice = new TaskAiVoiceSettings(),
            IsLocalTest = IsLocalTest,
            Status = Status,
            LastLogLine = string.IsNullOrWhiteSpace(LastLogLine) ? StatusMessage : LastLogLine,
            LastError = LastError,
            LastEngineEvent = LastEngineEvent,
            LastMetricsSummary = LastMetricsSummary,
            FailureCategory = FailureCategory,
            StartedAt = StartedAt,
            StoppedAt = StoppedAt,
            BytesSent = BytesSent,
            Bitrate = Bitrate,
            ReconnectCount = ReconnectCount,
            ProcessId = ProcessId,
            LastStatsUpdateTime = LastStatsUpdateTime
        };
        // Applying AIConfig first lets its values land in LegacyConfig before the gap-filling
        // below, so the fill-ins only touch what is still blank.
        AIConfig?.ApplyTo(task.LegacyConfig);
        // Identity fields from the flat record are used only where the nested config has a blank
        // value; a non-blank nested value wins.
        task.LegacyConfig.TaskName = string.IsNullOrWhiteSpace(task.LegacyConfig.TaskName) ? Name : task.LegacyConfig.TaskName;
        task.LegacyConfig.AccountId = string.IsNullOrWhiteSpace(task.LegacyConfig.AccountId) ? AccountId : task.LegacyConfig.AccountId;
        task.LegacyConfig.AccountName = string.IsNullOrWhiteSpace(task.LegacyConfig.AccountName) ? AccountName : task.LegacyConfig.AccountName;
        task.LegacyConfig.Video.VideoPath = string.IsNullOrWhiteSpace(task.LegacyConfig.Video.VideoPath) ? VideoPath : task.LegacyConfig.Video.VideoPath;
        task.LegacyConfig.Video.VideoSourceMode = LegacyVideoSourceModes.Normalize(string.IsNullOrWhiteSpace(task.LegacyConfig.Video.VideoSourceMode) ? VideoSourceMode : task.LegacyConfig.Video.VideoSourceMode);
        // Audio rule for the lines that follow: when applyTopLevelAudioFields is true the flat
        // value replaces the nested one; otherwise the flat value only fills a blank nested value.
        task.LegacyConfig.Audio.AudioPath = applyTopLevelAudioFields || string.IsNullOrWhiteSpace(task.LegacyConfig.Audio.AudioPath) ? AudioPath : task.LegacyConfig.Audio.AudioPath;
        task.LegacyConfig.Audio.TranslatedAudioPath = applyTopLevelAudioFields || string.IsNullOrWhiteSpace(task.LegacyConfig.Audio.TranslatedAudioPath) ? TranslatedAudioPath : task.LegacyConfig.Audio.TranslatedAudioPath;
        task.LegacyConfig.Audio.AudioSourceMode = applyTopLevelAudioFields || string.IsNullOrWhiteSpace(task.LegacyConfig.Audio.AudioSourceMode) ? AudioSourceMode : task.LegacyConfig.Audio.AudioSourceMode;
        // The flag cannot be blank, so when not overriding it is ORed. For example, flat false
        // with nested true stays true.
        task.LegacyConfig.Audio.UseTranslationPreset = applyTopLevelAudioFields ? UseTranslationPreset : UseTranslationPreset || task.LegacyConfig.Audio.UseTranslationPreset;
        task.LegacyConfig.Audio.TranslationInputMode = applyTopLevelAudioFields || string.IsNullOrWhiteSpace(task.LegacyConfig.Audio.TranslationInputMode) ? TranslationInputMode : task.LegacyConfig.Audio.TranslationInputMode;
        task.LegacyConfig.Audio.TranslationPresetName = applyTopLevelAudioFields || string.IsNullOrWhiteSpace(task.LegacyConfig.Audio.TranslationPresetName) ? TranslationPresetName : task.LegacyConfig.Audio.TranslationPresetName;
        task.LegacyConfig.Audio.TranslationAsrModel = applyTopLevelAudioFields || string.IsNullOrWhiteSpace(task.LegacyConfig.Audio.TranslationAsrModel) ? TranslationAsrModel : task.LegacyConfig.Audio.TranslationAsrModel;
        task.LegacyConfig.Audio.TranslationAsrLanguage = applyTopLevelAudioFields || string.IsNullOrWhiteSpace(task.LegacyConfig.Audio.TranslationAsrLanguage) ? TranslationAsrLanguage : task.LegacyConfig.Audio.TranslationAsrLanguage;
        task.LegacyConfig.Audio.TranslationTargetLanguage = applyTopLevelAudioFields || string.IsNullOrWhiteSpace(task.LegacyConfig.Audio.TranslationTargetLanguage) ? TranslationTargetLanguage : task.LegacyConfig.Audio.TranslationTargetLanguage;
        task.LegacyConfig.Audio.TranslationLlmModel = applyTopLevelAudioFields || string.IsNullOrWhiteSpace(task.LegacyConfig.Audio.TranslationLlmModel) ? TranslationLlmModel : task.LegacyConfig.Audio.TranslationLlmModel;
        task.LegacyConfig.Audio.TranslationTtsModel = applyTopLevelAudioFields || string.IsNullOrWhiteSpace(task.LegacyConfig.Audio.TranslationTtsModel) ? TranslationTtsModel : task.LegacyConfig.Audio.TranslationTtsModel;
        task.LegacyConfig.Audio.TranslationVoiceId = applyTopLevelAudioFields || string.IsNullOrWhiteSpace(task.LegacyConfig.Audio.TranslationVoiceId) ? TranslationVoiceId : task.LegacyConfig.Audio.TranslationVoiceId;
        // For speed and volume, a nested value of zero or below counts as unset and takes the flat
        // value, which EnsureDefaults has already kept positive.
        task.LegacyConfig.Audio.TranslationTtsSpeed = applyTopLevelAudioFields || task.LegacyConfig.Audio.TranslationTtsSpeed <= 0d ? TranslationTtsSpeed : task.LegacyConfig.Audio.TranslationTtsSpeed;
        task.LegacyConfig.Audio.TranslationTtsVolume = applyTopLevelAudioFields || task.LegacyConfig.Audio.TranslationTtsVolume <= 0d ? TranslationTtsVolume : task.LegacyConfig.Audio.TranslationTtsVolume;
        // For pitch, exactly 0 counts as unset, so a nested pitch of 0 is replaced by the flat
        // pitch even when not overriding.
        task.LegacyConfig.Audio.TranslationTtsPitch = applyTopLevelAudioFields || task.LegacyConfig.Audio.TranslationTtsPitch == 0d ? TranslationTtsPitch : task.LegacyConfig.Audio.TranslationTtsPitch;
        task.LegacyConfig.Audio.TranslationProsodyMode = applyTopLevelAudioFields || string.IsNullOrWhiteSpace(task.LegacyConfig.Audio.TranslationProsodyMode) ? TranslationProsodyMode : task.LegacyConfig.Audio.TranslationProsodyMode;
        // Output size and bitrates are filled from the flat record only when the nested value is
        // zero or negative.
        task.LegacyConfig.Video.OutputWidth = task.LegacyConfig.Video.OutputWidth <= 0 ? Width : task.LegacyConfig.Video.OutputWidth;
        task.LegacyConfig.Video.OutputHeight = task.LegacyConfig.Video.OutputHeight <= 0 ? Height : task.LegacyConfig.Video.OutputHeight;
        task.LegacyConfig.Video.VideoBitrateKbps = task.LegacyConfig.Video.VideoBitrateKbps <= 0 ? VideoBitrateKbps : task.LegacyConfig.Video.VideoBitrateKbps;
        task.LegacyConfig.Video.AudioBitrateKbps = task.LegacyConfig.Video.AudioBitrateKbps <= 0 ? AudioBitrateKbps : task.LegacyConfig.Video.AudioBitrateKbps;
        // From here to the random-audio interval, the flat values overwrite the nested ones
        // unconditionally, so the flat record is what decides them.
        task.LegacyConfig.Video.LoopPlayback = Loop;
        task.LegacyConfig.Video.PlaybackSpeed = PlaybackSpeed;
        task.LegacyConfig.Video.EnableVideoCopy = EnableVideoCopy;
        task.LegacyConfig.Monitor.EnableRealtimeWebSocket = EnableWssMonitor;
        task.LegacyConfig.Video.EnableBgm = EnableBgm;
        // BgmFilePath wins when set; EnsureDefaults has already mirrored the two, so the fallback
        // to BgmFile only matters if both are blank.
        task.LegacyConfig.Video.BgmFilePath = string.IsNullOrWhiteSpace(BgmFilePath) ? BgmFile : BgmFilePath;
        task.LegacyConfig.Video.BgmVolume = BgmVolume;
        task.LegacyConfig.Video.EnableRandomAudio = EnableRandomAudio;
        task.LegacyConfig.Video.RandomAudioDirectory = RandomAudioDirectory;
        task.LegacyConfig.Video.RandomAudioIntervalSeconds = RandomAudioIntervalSeconds;
        // Task-level AiVoice settings are copied one by one from LegacyConfig.AiVoice, after
        // AIConfig has written into it, so both views agree at this point.
        task.AiVoice.EnableAiVoice = task.LegacyConfig.AiVoice.Enabled;
        task.AiVoice.LlmModel = task.LegacyConfig.AiVoice.LlmModel;
        task.AiVoice.TtsModel = task.LegacyConfig.AiVoice.TtsModel;
        task.AiVoice.ReplyLanguage = task.LegacyConfig.AiVoice.ReplyLanguage;
        task.AiVoice.VoiceLanguage = task.LegacyConfig.AiVoice.VoiceLanguage;
        task.AiVoice.EnableAiReplyVoice = task.LegacyConfig.AiVoice.EnableAiReplyVoice;
        task.AiVoice.VoiceId = task.LegacyConfig.AiVoice.VoiceId;
        task.AiVoice.CloneVoice = task.LegacyConfig.AiVoice.CloneVoice;
        task.AiVoice.KeepAlivePreview = task.LegacyConfig.AiVoice.KeepAlivePreview;
        task.AiVoice.SpeechSpeed = task.LegacyConfig.AiVoice.TtsSpeed;
        task.AiVoice.SpeechVolume = task.LegacyConfig.AiVoice.TtsVolume;
        task.AiVoice.SpeechPitch = task.LegacyConfig.AiVoice.TtsPitch;
        task.AiVoice.KnowledgeFile = task.LegacyConfig.AiVoice.KnowledgeBaseFilePath;
        task.AiVoice.KnowledgeBaseMaxChars = task.LegacyConfig.AiVoice.KnowledgeBaseMaxChars;
        task.AiVoice.ReadProductInfo = task.LegacyConfig.AiVoice.UseProductContext;
        task.AiVoice.SystemPrompt = task.LegacyConfig.AiVoice.SystemPrompt;
        task.AiVoice.Temperature = task.LegacyConfig.AiVoice.Temperature;
        task.AiVoice.MaxTokens = task.LegacyConfig.AiVoice.MaxTokens;
        task.AiVoice.TtsTimeoutMs = task.LegacyConfig.AiVoice.TtsTimeoutMs;
        task.AiVoice.LlmTimeoutMs = task.LegacyConfig.AiVoice.LlmTimeoutMs;
        task.AiVoice.WsProxy = task.LegacyConfig.AiVoice.WsProxy;
        // task.EnsureDefaults may change LegacyConfig, so AIConfig is applied again afterwards to
        // put its values back, and ApplyLegacyConfig then pushes the final LegacyConfig into the
        // task.
        task.EnsureDefaults();
        AIConfig?.ApplyTo(task.LegacyConfig);
        task.ApplyLegacyConfig();
        return task;
    }

    /// <summary>
    /// Only records saved with FailureCategory "MediaSourceInvalid" are examined. Their saved text
    /// is re-run through PushFailureClassifier, and the record is rewritten only when the result is
    /// one of two RTMP categories.
    /// </summary>
    private void NormalizeLegacyRtmpSinkFailureStatus()
    {
        if (!string.Equals(FailureCategory, "MediaSourceInvalid", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The four text fields are joined with spaces into one string, so a match in any of them
        // counts. Empty fields only add spaces.
        var evidence = $"{StatusMessage} {LastLogLine} {LastError} {LastEngineEvent}";
        var corrected = PushFailureClassifier.Classify(evidence);
        // Any other result, including "MediaSourceInvalid" itself, leaves every field as loaded.
        if (corrected is not "RtmpNetworkTimeout" and not "RtmpRemoteClosed")
        {
            return;
        }

        // The same generated message goes into StatusMessage, LastLogLine and LastError, so
        // ToTask's LastLogLine fallback and the task's error text agree.
        var message = PushFailureClassifier.BuildUserMessage(corrected, evidence);
        FailureCategory = corrected;
        StatusMessage = message;
        LastLogLine = message;
        LastError = message;
    }

    /// <summary>
    /// Returns true only when every LegacyConfig.Audio field equals its default and the flat fields
    /// hold at least one non-default value. For example, a nested block at defaults with a flat
    /// AudioPath of "x.wav" gives true; a nested TranslationVoiceId "v1" gives false whatever the
    /// flat fields hold.
    /// </summary>
    private bool ShouldApplyTopLevelAudioFields()
    {
        // Doubles are compared with a 0.0001 tolerance, so a stored speed of 1.00005 still counts
        // as the default 1.
        var audio = LegacyConfig.Audio;
        return string.IsNullOrWhiteSpace(audio.AudioPath)
            && string.IsNullOrWhiteSpace(audio.TranslatedAudioPath)
            && string.Equals(audio.AudioSourceMode, "OriginalAudio", StringComparison.OrdinalIgnoreCase)
            && !audio.UseTranslationPreset
            && string.Equals(audio.TranslationInputMode, "Audio", StringComparison.OrdinalIgnoreCase)
            && string.IsNullOrWhiteSpace(audio.TranslationPresetName)
            && string.Equals(audio.TranslationAsrModel, "qwen3-asr-flash-filetrans", StringComparison.OrdinalIgnoreCase)
            && string.IsNullOrWhiteSpace(audio.TranslationAsrLanguage)
            && string.IsNullOrWhiteSpace(audio.TranslationTargetLanguage)
            && string.Equals(audio.TranslationLlmModel, "qwen-plus", StringComparison.OrdinalIgnoreCase)
            && string.Equals(audio.TranslationTtsModel, "speech-2.8-turbo", StringComparison.OrdinalIgnoreCase)
            && string.IsNullOrWhiteSpace(audio.TranslationVoiceId)
            && Math.Abs(audio.TranslationTtsSpeed - 1d) <= 0.0001
            && Math.Abs(audio.TranslationTtsVolume - 1d) <= 0.0001
            && Math.Abs(audio.TranslationTtsPitch) <= 0.0001
            && string.Equals(audio.TranslationProsodyMode, "Balanced", StringComparison.OrdinalIgnoreCase)
            && HasTopLevelAudioOverride();
    }

    /// <summary>
    /// Mirror of the default checks above, run on the flat fields: true as soon as any one flat
    /// audio or translation field differs from its default, by the same 0.0001 tolerance for
    /// doubles.
    /// </summary>
    private bool HasTopLevelAudioOverride() =>
        !string.IsNullOrWhiteSpace(AudioPath)
        || !string.IsNullOrWhiteSpace(TranslatedAudioPath)
        || !string.Equals(AudioSourceMode, "OriginalAudio", StringComparison.OrdinalIgnoreCase)
        || UseTranslationPreset
        || !string.Equals(TranslationInputMode, "Audio", StringComparison.OrdinalIgnoreCase)
        || !string.IsNullOrWhiteSpace(TranslationPresetName)
        || !string.Equals(TranslationAsrModel, "qwen3-asr-flash-filetrans", StringComparison.OrdinalIgnoreCase)
        || !string.IsNullOrWhiteSpace(TranslationAsrLanguage)
        || !string.IsNullOrWhiteSpace(TranslationTargetLanguage)
        || !string.Equals(TranslationLlmModel, "qwen-plus", StringComparison.OrdinalIgnoreCase)
        || !string.Equals(TranslationTtsModel, "speech-2.8-turbo", StringComparison.OrdinalIgnoreCase)
        || !string.IsNullOrWhiteSpace(TranslationVoiceId)
        || Math.Abs(TranslationTtsSpeed - 1d) > 0.0001
        || Math.Abs(TranslationTtsVolume - 1d) > 0.0001
        || Math.Abs(TranslationTtsPitch) > 0.0001
        || !string.Equals(TranslationProsodyMode, "Balanced", StringComparison.OrdinalIgnoreCase);
}
