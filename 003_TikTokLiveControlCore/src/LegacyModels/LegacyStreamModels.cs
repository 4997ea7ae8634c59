/*
 * Holds the older, flat shapes of a stream task, the app settings and the RTMP push target, and
 * builds them from the newer models. StreamTask.FromModel reads a LiveTaskModel's nested
 * LegacyConfig sections into one flat object, and it calls EnsureDefaults and then
 * ApplyLegacyConfig on the model before any read. AppConfig.From copies AppSettings field by field
 * and fixes most AI model lists to single built-in entries. LegacyStreamInfo turns saved RTMP info
 * into URLs for an OBS-style server field or for FFmpeg. The other types only carry data.
 */
using System;
using System.Text.Json.Serialization;
using TikTokLiveControl.Core.Models;

namespace TikTokLiveControl.Core.LegacyModels;

/// <summary>
/// Carries the same task settings as StreamTask but none of its runtime state: no Account object,
/// status, counters, process id or resume positions. Its defaults differ from StreamTask's. Id
/// starts empty, not as a new GUID. VideoBitrate, AudioBitrate, MaxReconnectAttempts and
/// ReconnectIntervalSeconds start at 0, not 2500, 128, 3 and 30. LoopPlayback starts false, and
/// AIConfig starts null, so code that copies between the two types gets different results for
/// fields it leaves unset.
/// </summary>
public sealed class StreamTaskSaveDto
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string VideoSourcePath { get; set; } = string.Empty;
    public string AudioSourcePath { get; set; } = string.Empty;
    public string TranslatedAudioPath { get; set; } = string.Empty;
    public string TranslationAsrModel { get; set; } = "qwen3-asr-flash-filetrans";
    public string TranslationAsrLanguage { get; set; } = string.Empty;
    public string TranslationLlmModel { get; set; } = "qwen-plus";
    public string TranslationTtsModel { get; set; } = "speech-2.8-turbo";
    public string TranslationVoiceId { get; set; } = string.Empty;
    public double TranslationTtsSpeed { get; set; } = 1.0;
    public double TranslationTtsVolume { get; set; } = 1.0;
    public double TranslationTtsPitch { get; set; }
    public string TranslationProsodyMode { get; set; } = "Balanced";
    public string TranslationTargetLanguage { get; set; } = string.Empty;
    public bool UseTranslationPreset { get; set; }
    public string TranslationInputMode { get; set; } = "Audio";
    public string TranslationPresetName { get; set; } = string.Empty;
    public StreamInfo? StreamInfo { get; set; }
    public bool LoopPlayback { get; set; }
    public int MaxReconnectAttempts { get; set; }
    public int ReconnectIntervalSeconds { get; set; }
    public DateTime CreatedAt { get; set; }
    public int OutputWidth { get; set; }
    public int OutputHeight { get; set; }
    public int VideoBitrate { get; set; }
    public int AudioBitrate { get; set; }
    public double PlaybackSpeed { get; set; } = 1.0;
    public bool EnableDeduplication { get; set; }
    public int DeduplicationStrength { get; set; } = 3;
    public bool EnableWssMonitor { get; set; } = true;
    public bool EnableBgm { get; set; }
    public string BgmFilePath { get; set; } = string.Empty;
    public double BgmVolume { get; set; } = 0.3;
    public bool EnableRandomAudio { get; set; }
    public string RandomAudioDirectory { get; set; } = string.Empty;
    public int RandomAudioIntervalSeconds { get; set; } = 180;
    public AITaskConfig? AIConfig { get; set; }
    public bool EnableVideoCopy { get; set; } = true;
}

/// <summary>
/// A flat task object that mixes saved settings with live runtime values such as status, bytes
/// sent, bitrate, reconnect count and process id. FromModel fills every property from a
/// LiveTaskModel.
/// </summary>
public sealed class StreamTask
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens. FromModel replaces this value with the
    /// model's Id, so the generated GUID only remains when the object is built directly.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string AccountId { get; set; } = string.Empty;
    /// <summary>
    /// JsonIgnore leaves Account out of JSON, so only AccountId is written. After deserialization
    /// Account stays null until code sets it again.
    /// </summary>
    [JsonIgnore]
    public Account? Account { get; set; }
    public string Name { get; set; } = string.Empty;
    public string VideoSourcePath { get; set; } = string.Empty;
    public string AudioSourcePath { get; set; } = string.Empty;
    public string TranslatedAudioPath { get; set; } = string.Empty;
    public string TranslationAsrModel { get; set; } = "qwen3-asr-flash-filetrans";
    public string TranslationAsrLanguage { get; set; } = string.Empty;
    public string TranslationLlmModel { get; set; } = "qwen-plus";
    public string TranslationTtsModel { get; set; } = "speech-2.8-turbo";
    public string TranslationVoiceId { get; set; } = string.Empty;
    public double TranslationTtsSpeed { get; set; } = 1.0;
    public double TranslationTtsVolume { get; set; } = 1.0;
    public double TranslationTtsPitch { get; set; }
    public string TranslationProsodyMode { get; set; } = "Balanced";
    public string TranslationTargetLanguage { get; set; } = string.Empty;
    public bool UseTranslationPreset { get; set; }
    public string TranslationInputMode { get; set; } = "Audio";
    public string TranslationPresetName { get; set; } = string.Empty;
    public StreamInfo? StreamInfo { get; set; }

    public int OutputWidth { get; set; }
    public int OutputHeight { get; set; }
    public int VideoBitrate { get; set; } = 2500;
    public int AudioBitrate { get; set; } = 128;
    public double PlaybackSpeed { get; set; } = 1.0;

    public bool EnableDeduplication { get; set; } = false;
    public int DeduplicationStrength { get; set; } = 3;

    /// <summary>
    /// A new task starts Idle with an empty message and zero duration. FromModel copies the model's
    /// own status over these values.
    /// </summary>
    public TikTokLiveControl.Core.Models.LiveTaskStatus Status { get; set; } = TikTokLiveControl.Core.Models.LiveTaskStatus.Idle;
    public string StatusMessage { get; set; } = string.Empty;
    public TimeSpan Duration { get; set; } = TimeSpan.Zero;
    public long BytesSent { get; set; }
    public double Bitrate { get; set; }
    public int ReconnectCount { get; set; }
    public DateTime? StartTime { get; set; }
    public DateTime? LastStatsUpdateTime { get; set; }
    public int? ProcessId { get; set; }

    /// <summary>
    /// DateTime.Now gives local time. FromModel also stores local time, by converting the model's
    /// offset-based CreatedAt, so both paths give the same kind of value.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    public bool LoopPlayback { get; set; } = true;
    public bool EnableWssMonitor { get; set; } = true;
    public int MaxReconnectAttempts { get; set; } = 3;
    public int ReconnectIntervalSeconds { get; set; } = 30;

    public bool EnableBgm { get; set; }
    public string BgmFilePath { get; set; } = string.Empty;
    public double BgmVolume { get; set; } = 0.3;

    public bool EnableRandomAudio { get; set; } = false;
    public string RandomAudioDirectory { get; set; } = string.Empty;
    public int RandomAudioIntervalSeconds { get; set; } = 180;

    /// <summary>
    /// This starts as a fresh instance, unlike the DTO's null, so a task built directly has a
    /// non-null AIConfig unless it is set to null.
    /// </summary>
    public AITaskConfig? AIConfig { get; set; } = new AITaskConfig();

    public bool EnableVideoCopy { get; set; } = true;

    /// <summary>
    /// The three resume fields start at zero, zero and -1, and FromModel sets the same values
    /// again. A task built from a model therefore never carries a playback position over. -1 cannot
    /// equal any non-negative whole-second count.
    /// </summary>
    public TimeSpan LastPlaybackPosition { get; set; } = TimeSpan.Zero;
    public TimeSpan ResumeBasePosition { get; set; } = TimeSpan.Zero;
    public int LastResumeLogSecond { get; set; } = -1;

    /// <summary>
    /// Throws ArgumentNullException when model is null, but account may be null, which leaves
    /// Account null. EnsureDefaults and ApplyLegacyConfig run first because every setting below is
    /// read from model.LegacyConfig. Reading it before those calls would pick up whatever the model
    /// held before them.
    /// </summary>
    public static StreamTask FromModel(LiveTaskModel model, AccountModel? account, string webViewRootPath, string defaultShopUrl)
    {
        ArgumentNullException.ThrowIfNull(model);
        model.EnsureDefaults();
        model.ApplyLegacyConfig();

        // StreamInfo is built from a new RtmpInfoModel that carries only the account id, RTMP URL,
        // stream key and room id. Any other RTMP details on the model are not passed on.
        // MaxReconnectAttempts comes from Video.RetryCount, while ReconnectIntervalSeconds is
        // always 30, whatever the model holds. Offset timestamps become local DateTime values
        // through LocalDateTime, and a null StartedAt or LastStatsUpdateTime stays null.
        return new StreamTask
        {
            Id = model.Id,
            AccountId = model.AccountId ?? string.Empty,
            Account = account == null ? null : Account.FromModel(account, webViewRootPath, defaultShopUrl),
            Name = model.Name,
            VideoSourcePath = model.LegacyConfig.Video.VideoPath,
            AudioSourcePath = model.LegacyConfig.Audio.AudioPath,
            TranslatedAudioPath = model.LegacyConfig.Audio.TranslatedAudioPath,
            TranslationAsrModel = model.LegacyConfig.Audio.TranslationAsrModel,
            TranslationAsrLanguage = model.LegacyConfig.Audio.TranslationAsrLanguage,
            TranslationLlmModel = model.LegacyConfig.Audio.TranslationLlmModel,
            TranslationTtsModel = model.LegacyConfig.Audio.TranslationTtsModel,
            TranslationVoiceId = model.LegacyConfig.Audio.TranslationVoiceId,
            TranslationTtsSpeed = model.LegacyConfig.Audio.TranslationTtsSpeed,
            TranslationTtsVolume = model.LegacyConfig.Audio.TranslationTtsVolume,
            TranslationTtsPitch = model.LegacyConfig.Audio.TranslationTtsPitch,
            TranslationProsodyMode = model.LegacyConfig.Audio.TranslationProsodyMode,
            TranslationTargetLanguage = model.LegacyConfig.Audio.TranslationTargetLanguage,
            UseTranslationPreset = model.LegacyConfig.Audio.UseTranslationPreset,
            TranslationInputMode = model.LegacyConfig.Audio.TranslationInputMode,
            TranslationPresetName = model.LegacyConfig.Audio.TranslationPresetName,
            StreamInfo = StreamInfo.FromModel(new RtmpInfoModel
            {
                AccountId = model.AccountId,
                RtmpUrl = model.RtmpUrl,
                StreamKey = model.StreamKey,
                RoomId = model.RoomId
            }),
            OutputWidth = model.LegacyConfig.Video.OutputWidth,
            OutputHeight = model.LegacyConfig.Video.OutputHeight,
            VideoBitrate = model.LegacyConfig.Video.VideoBitrateKbps,
            AudioBitrate = model.LegacyConfig.Video.AudioBitrateKbps,
            PlaybackSpeed = model.LegacyConfig.Video.PlaybackSpeed,
            EnableDeduplication = model.LegacyConfig.Video.EnableDeduplication,
            DeduplicationStrength = model.LegacyConfig.Video.DeduplicationStrength,
            Status = model.Status,
            StatusMessage = model.StatusMessage,
            Duration = model.Duration,
            BytesSent = model.BytesSent,
            Bitrate = model.Bitrate,
            ReconnectCount = model.ReconnectCount,
            StartTime = model.StartedAt?.LocalDateTime,
            LastStatsUpdateTime = model.LastStatsUpdateTime?.LocalDateTime,
            ProcessId = model.ProcessId,
            CreatedAt = model.CreatedAt.LocalDateTime,
            LoopPlayback = model.LegacyConfig.Video.LoopPlayback,
            EnableWssMonitor = model.LegacyConfig.Monitor.EnableRealtimeWebSocket,
            MaxReconnectAttempts = model.LegacyConfig.Video.RetryCount,
            ReconnectIntervalSeconds = 30,
            EnableBgm = model.LegacyConfig.Video.EnableBgm,
            BgmFilePath = model.LegacyConfig.Video.BgmFilePath,
            BgmVolume = model.LegacyConfig.Video.BgmVolume,
            EnableRandomAudio = model.LegacyConfig.Video.EnableRandomAudio,
            RandomAudioDirectory = model.LegacyConfig.Video.RandomAudioDirectory,
            RandomAudioIntervalSeconds = model.LegacyConfig.Video.RandomAudioIntervalSeconds,
            AIConfig = AITaskConfig.FromLegacy(model.LegacyConfig),
            EnableVideoCopy = model.LegacyConfig.Video.EnableVideoCopy,
            LastPlaybackPosition = TimeSpan.Zero,
            ResumeBasePosition = TimeSpan.Zero,
            LastResumeLogSecond = -1,
        };
    }
}

/// <summary>
/// A flat copy of application settings: server URL, retry and GStreamer startup timings, FFmpeg
/// encoding options, relay and event ports, and the lists and defaults for AI models.
/// </summary>
public sealed class AppConfig
{
    public string ServerBaseUrl { get; set; } = string.Empty;
    public int StreamRetryCount { get; set; }
    public int StreamRetryIntervalSeconds { get; set; }
    public int GstHostConnectTimeoutSeconds { get; set; }
    public int GstHostReadyTimeoutSeconds { get; set; }
    public int GstPipelineReadyTimeoutSeconds { get; set; }
    public int GstStreamingStartTimeoutSeconds { get; set; }
    public int GstStartupTotalBudgetSeconds { get; set; }
    public int GstStartupRetryCount { get; set; }
    public int GstStartupRetryBaseDelayMs { get; set; }
    public int GstStartupRetryMaxDelayMs { get; set; }
    public int GstStartupRetryJitterMs { get; set; }
    public string FFmpegPreset { get; set; } = string.Empty;
    public int FFmpegMaxBitrate { get; set; }
    public int FFmpegBufferSize { get; set; }
    public int FFmpegAudioBitrate { get; set; }
    public int FFmpegFps { get; set; }
    public int FFmpegAudioSampleRate { get; set; }
    public bool FFmpegLowLatency { get; set; }
    public bool EnableHardwareAcceleration { get; set; }
    public int RtmpBufferMs { get; set; }
    public int MaxMuxingQueueSize { get; set; }
    public int RtmpRelayPort { get; set; }
    public int DefaultRandomAudioIntervalSeconds { get; set; }
    public int AIEventServerPort { get; set; }
    /// <summary>
    /// Each list starts with one built-in model name, and From overwrites every list with a fresh
    /// list. Instances from From never share a list with their sources.
    /// </summary>
    public System.Collections.Generic.List<string> AIAvailableAliLlmModels { get; set; } = ["qwen-plus"];
    public System.Collections.Generic.List<string> AIAvailableAliAsrModels { get; set; } = ["qwen3-asr-flash-filetrans"];
    public System.Collections.Generic.List<string> AIAvailableMiniMaxTtsModels { get; set; } = ["speech-2.8-turbo"];
    public string AIDefaultAliLlmModel { get; set; } = "qwen-plus";
    public string AIDefaultAliAsrModel { get; set; } = "qwen3-asr-flash-filetrans";
    public string AIDefaultMiniMaxTtsModel { get; set; } = "speech-2.8-turbo";
    public System.Collections.Generic.List<string> AIAvailableTranslationLlmModels { get; set; } = ["qwen-plus"];

    /// <summary>
    /// Throws ArgumentNullException when settings is null, while aiSettings is optional. Every
    /// non-AI field is copied one to one. Only the MiniMax TTS list depends on aiSettings; the
    /// other AI lists and all three defaults are fixed values.
    /// </summary>
    public static AppConfig From(AppSettings settings, AiGlobalSettingsModel? aiSettings = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // The MiniMax list uses aiSettings' list only when that list exists and has at least one
        // entry. The spread then copies it into a new list, so later edits to either list do not
        // touch the other. For example, ["a","b"] gives a new list ["a","b"]. A null aiSettings, a
        // null list or an empty list gives ["speech-2.8-turbo"].
        return new AppConfig
        {
            ServerBaseUrl = settings.ServerBaseUrl,
            StreamRetryCount = settings.StreamRetryCount,
            StreamRetryIntervalSeconds = settings.StreamRetryIntervalSeconds,
            GstHostConnectTimeoutSeconds = settings.GstHostConnectTimeoutSeconds,
            GstHostReadyTimeoutSeconds = settings.GstHostReadyTimeoutSeconds,
            GstPipelineReadyTimeoutSeconds = settings.GstPipelineReadyTimeoutSeconds,
            GstStreamingStartTimeoutSeconds = settings.GstStreamingStartTimeoutSeconds,
            GstStartupTotalBudgetSeconds = settings.GstStartupTotalBudgetSeconds,
            GstStartupRetryCount = settings.GstStartupRetryCount,
            GstStartupRetryBaseDelayMs = settings.GstStartupRetryBaseDelayMs,
            GstStartupRetryMaxDelayMs = settings.GstStartupRetryMaxDelayMs,
            GstStartupRetryJitterMs = settings.GstStartupRetryJitterMs,
            FFmpegPreset = settings.FFmpegPreset,
            FFmpegMaxBitrate = settings.FFmpegMaxBitrate,
            FFmpegBufferSize = settings.FFmpegBufferSize,
            FFmpegAudioBitrate = settings.FFmpegAudioBitrate,
            FFmpegFps = settings.FFmpegFps,
            FFmpegAudioSampleRate = settings.FFmpegAudioSampleRate,
            FFmpegLowLatency = settings.FFmpegLowLatency,
            EnableHardwareAcceleration = settings.EnableHardwareAcceleration,
            RtmpBufferMs = settings.RtmpBufferMs,
            MaxMuxingQueueSize = settings.MaxMuxingQueueSize,
            RtmpRelayPort = settings.RtmpRelayPort,
            DefaultRandomAudioIntervalSeconds = settings.DefaultRandomAudioIntervalSeconds,
            AIEventServerPort = settings.AIEventServerPort,
            AIAvailableAliLlmModels = ["qwen-plus"],
            AIAvailableAliAsrModels = ["qwen3-asr-flash-filetrans"],
            AIAvailableMiniMaxTtsModels = aiSettings?.AIAvailableMiniMaxTtsModels is { Count: > 0 } miniMaxModels
                ? [.. miniMaxModels]
                : ["speech-2.8-turbo"],
            AIDefaultAliLlmModel = "qwen-plus",
            AIDefaultAliAsrModel = "qwen3-asr-flash-filetrans",
            AIDefaultMiniMaxTtsModel = "speech-2.8-turbo",
            AIAvailableTranslationLlmModels = ["qwen-plus"],
        };
    }
}

/// <summary>
/// A plain holder for a reconnect: a flag asking for a fresh stream key, an optional stream target
/// already resolved, and a text detail. It has no behavior of its own.
/// </summary>
public sealed class LegacyReconnectRequest
{
    public bool RefreshStreamKey { get; set; }
    public LegacyStreamInfo? ResolvedStreamInfo { get; set; }
    public string MissingLegacyDetail { get; set; } = string.Empty;
}

/// <summary>
/// The older view of an RTMP push target: server URL, stream key, optional full URL, room id,
/// source detail, a JSON summary and the capture time.
/// </summary>
public sealed class LegacyStreamInfo
{
    public string RtmpUrl { get; set; } = string.Empty;
    public string StreamKey { get; set; } = string.Empty;
    public string FullUrl { get; set; } = string.Empty;
    public string RoomId { get; set; } = string.Empty;
    public string SourceUri { get; set; } = string.Empty;
    public string RawJsonSummary { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to local now. FromModel replaces it with the saved UpdatedAt in local time.
    /// </summary>
    public DateTime CaptureTime { get; set; } = DateTime.Now;

    /// <summary>
    /// Only RtmpUrl and StreamKey count here; FullUrl is ignored. An instance with only FullUrl set
    /// is reported invalid even though GetFFmpegUrl would still return that URL.
    /// </summary>
    public bool IsValid => !string.IsNullOrEmpty(RtmpUrl) && !string.IsNullOrEmpty(StreamKey);

    /// <summary>
    /// Builds the older stream info shape from the saved RTMP info.
    /// </summary>
    public static LegacyStreamInfo FromModel(RtmpInfoModel model) => new()
    {
        RtmpUrl = model.RtmpUrl ?? string.Empty,
        StreamKey = model.StreamKey ?? string.Empty,
        FullUrl = model.FullPushUrl ?? string.Empty,
        RoomId = model.RoomId ?? string.Empty,
        SourceUri = model.SourceDetail ?? string.Empty,
        RawJsonSummary = model.RawJsonSummary ?? string.Empty,
        CaptureTime = model.UpdatedAt.LocalDateTime
    };

    /// <summary>
    /// Returns the server URL alone, without the stream key, and returns an empty string when
    /// RtmpUrl is empty.
    /// </summary>
    public string GetObsServerUrl()
    {
        return RtmpUrl;
    }

    public string GetFFmpegUrl()
    {
        if (!string.IsNullOrEmpty(FullUrl))
        {
            return FullUrl;
        }

        if (!string.IsNullOrEmpty(RtmpUrl) && !string.IsNullOrEmpty(StreamKey))
        {
            return $"{RtmpUrl}/{StreamKey}";
        }

        return string.Empty;
    }
}

/// <summary>
/// A positional record, so two instances with the same CpuWeight and IsDynamic compare equal. Its
/// properties are init-only and set through the constructor.
/// </summary>
public sealed record LegacyTaskResourceCost(double CpuWeight, bool IsDynamic);
