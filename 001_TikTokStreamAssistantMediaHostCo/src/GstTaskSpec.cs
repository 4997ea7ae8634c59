/*
 * Defines the data exchanged with the media host: command and event kinds, a task description for
 * one streaming job with nested background music, random clip and AI settings, and a metrics
 * snapshot. GstTaskSpecAudioRouting reads a GstTaskSpec to decide which audio inputs a pipeline
 * needs: the video's own track, looped files, or audio pushed in real time. HasAnyAudioInput
 * builds on the static-loop and realtime checks. The file checks query the disk on every call, so
 * the same spec can give different answers if files appear or vanish.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace TikTokStreamAssistant.MediaHost.Contracts;

public enum GstHostCommandType
{
    PrepareTask,
    Start,
    Stop,
    DisposeTask,
    PlayRandomClip,
    BeginAISession,
    PushAIPcm,
    EndAISession,
    UpdateAudioPolicy,
    Ping
}

/// <summary>
/// Sent through the nullable GstHostCommand.AudioPolicyState, where null means no state was
/// supplied.
/// </summary>
public enum GstAudioPolicyState
{
    Normal,
    RandomExclusive,
    AiActive
}

public enum GstHostEventType
{
    HostReady,
    PipelineReady,
    StreamingStarted,
    StreamingStopped,
    RandomClipStarted,
    RandomClipEnded,
    AISessionStarted,
    AISessionEnded,
    Recovering,
    Error,
    Metrics,
    Log,
    Pong
}

public enum GstPrimaryAudioSource
{
    VideoOriginal,
    ExternalFile,
    TranslatedFile
}

/// <summary>
/// Nested specs start non-null, so the routing checks can read Bgm, Ai and RandomAudio directly. A
/// spec that assigns null to one of them would make those checks throw.
/// </summary>
public sealed class GstTaskSpec
{
    public string TaskId { get; set; } = "";
    public string TaskName { get; set; } = "";
    public string VideoPath { get; set; } = "";
    public string VideoSourceMode { get; set; } = "File";
    public string VideoSourceRootPath { get; set; } = "";
    public List<string> VideoPlaylist { get; set; } = new();
    public string RtmpUrl { get; set; } = "";
    public string FfmpegPath { get; set; } = "";
    public int VideoBitrateKbps { get; set; } = 2500;
    public int AudioBitrateKbps { get; set; } = 128;
    public int Fps { get; set; } = 30;
    public double PlaybackSpeed { get; set; } = 1.0;
    public bool LoopPlayback { get; set; } = true;
    public bool EnableVideoCopy { get; set; } = true;
    public int DeduplicationStrength { get; set; } = 3;
    public GstPrimaryAudioSource PrimaryAudioSource { get; set; } = GstPrimaryAudioSource.VideoOriginal;
    public string PrimaryAudioPath { get; set; } = "";
    public bool SourceHasAudio { get; set; } = true;
    public string SourceVideoCodec { get; set; } = "";
    public int OutputWidth { get; set; }
    public int OutputHeight { get; set; }
    public bool EnableDeduplication { get; set; }
    public int SourceWidth { get; set; }
    public int SourceHeight { get; set; }
    public double SourceFrameRate { get; set; }
    /// <summary>
    /// A value of zero or below counts as unknown in HasFiniteCycleDuration, and zero is the
    /// default.
    /// </summary>
    public int SourceDurationMs { get; set; }
    public int InitialSeekMs { get; set; }
    public GstBgmSpec Bgm { get; set; } = new();
    public GstRandomAudioSpec RandomAudio { get; set; } = new();
    public GstAiSpec Ai { get; set; } = new();
    /// <summary>
    /// Keys compare case-insensitively, so "Mode" and "mode" are one entry. Assigning a new
    /// dictionary replaces this comparer with whatever the new instance uses.
    /// </summary>
    public Dictionary<string, string> Tags { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class GstAiSpec
{
    public bool Enabled { get; set; }
    public bool EnableReplyVoice { get; set; }
    public bool UseProductContext { get; set; }
    /// <summary>
    /// With these defaults, one second of audio in this format is 44100 × 2 channels × 2 bytes =
    /// 176,400 bytes.
    /// </summary>
    public int SampleRate { get; set; } = 44100;
    public int Channels { get; set; } = 2;
    public int BitsPerSample { get; set; } = 16;
    public string LlmModel { get; set; } = "";
    public string TtsModel { get; set; } = "";
    public string VoiceId { get; set; } = "";
    public string ReplyLanguage { get; set; } = "";
    public string VoiceLanguage { get; set; } = "";
    public string KnowledgeFile { get; set; } = "";
    public int KnowledgeBaseMaxChars { get; set; } = 6000;
    public string SystemPrompt { get; set; } = "";
    public double Temperature { get; set; } = 0.7;
    public int MaxTokens { get; set; } = 1024;
    public int TtsTimeoutMs { get; set; } = 10000;
    public int LlmTimeoutMs { get; set; } = 15000;
}

public static class GstTaskSpecAudioRouting
{
    /// <summary>
    /// True only for a positive duration, so a spec left at the default of 0 has no finite cycle.
    /// </summary>
    public static bool HasFiniteCycleDuration(GstTaskSpec? spec)
        => spec is not null && spec.SourceDurationMs > 0;

    /// <summary>
    /// A file source counts only if its path is non-blank and the file exists at call time. For
    /// example, TranslatedFile with a missing file returns false, and the video's original track is
    /// not counted instead, because the source is not VideoOriginal.
    /// </summary>
    public static bool UsesStaticLoopPrimaryAudio(GstTaskSpec? spec)
        => spec is not null
           && spec.PrimaryAudioSource is GstPrimaryAudioSource.ExternalFile or GstPrimaryAudioSource.TranslatedFile
           && !string.IsNullOrWhiteSpace(spec.PrimaryAudioPath)
           && File.Exists(spec.PrimaryAudioPath);

    /// <summary>
    /// Enabled alone is not enough: the BGM file must also exist, or no looped BGM input is
    /// assumed.
    /// </summary>
    public static bool UsesStaticLoopBgmAudio(GstTaskSpec? spec)
        => spec is not null
           && spec.Bgm.Enabled
           && !string.IsNullOrWhiteSpace(spec.Bgm.FilePath)
           && File.Exists(spec.Bgm.FilePath);

    public static bool HasStaticLoopAudio(GstTaskSpec? spec)
        => UsesStaticLoopPrimaryAudio(spec) || UsesStaticLoopBgmAudio(spec);

    /// <summary>
    /// Depends only on the Enabled flags. The random clip directory and AI models are not checked
    /// here.
    /// </summary>
    public static bool NeedsRealtimeAppSrcInput(GstTaskSpec? spec)
        => spec is not null && (spec.Ai.Enabled || spec.RandomAudio.Enabled);

    public static bool HasAnyAudioInput(GstTaskSpec? spec)
    {
        if (spec is null)
        {
            return false;
        }

        // The original track counts only when it is selected and the source reports audio. For
        // example, VideoOriginal with SourceHasAudio false, BGM disabled and AI and random audio
        // off gives false.
        return (spec.PrimaryAudioSource is GstPrimaryAudioSource.VideoOriginal && spec.SourceHasAudio)
               || HasStaticLoopAudio(spec)
               || NeedsRealtimeAppSrcInput(spec);
    }
}

public sealed class GstBgmSpec
{
    public bool Enabled { get; set; }
    public string FilePath { get; set; } = "";
    public double Volume { get; set; } = 0.3;
}

public sealed class GstRandomAudioSpec
{
    public bool Enabled { get; set; }

    /// <summary>Directory containing the random audio clips.</summary>
    public string Directory { get; set; } = "";

    /// <summary>Seconds between random clips.</summary>
    public int IntervalSeconds { get; set; } = 180;
}

/// <summary>
/// One class carries every command type, so which fields matter depends on CommandType.
/// </summary>
public sealed class GstHostCommand
{
    public GstHostCommandType CommandType { get; set; }
    public string TaskId { get; set; } = "";
    public string AudioFilePath { get; set; } = "";
    public GstTaskSpec? TaskSpec { get; set; }
    public string PayloadBase64 { get; set; } = "";
    public bool ClearQueue { get; set; }
    public GstAudioPolicyState? AudioPolicyState { get; set; }
    public string Message { get; set; } = "";
}

public sealed class GstHostMetrics
{
    public int ProcessId { get; set; }
    public double CpuUsagePercent { get; set; }
    public long WorkingSetBytes { get; set; }
    public long PrivateMemoryBytes { get; set; }
    public int ThreadCount { get; set; }
    public int HandleCount { get; set; }
    public long BytesSent { get; set; }
    public double OutputBitrateKbps { get; set; }
    public long FramesRendered { get; set; }
    public long FramesDropped { get; set; }
    public long PlaybackPositionMs { get; set; }
    public string OutputState { get; set; } = "";
    public string LastError { get; set; } = "";
    /// <summary>
    /// Defaults to the UTC time at which the object was constructed.
    /// </summary>
    public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;
}
