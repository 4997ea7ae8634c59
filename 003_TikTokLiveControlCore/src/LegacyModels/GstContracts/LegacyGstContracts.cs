/*
 * Holds the full per-task configuration handed to the Gst layer, and decides from that
 * configuration alone which audio inputs a pipeline must build. LegacyGstTaskSpec is a mutable
 * property bag with no validation. LegacyGstTaskSpecAudioRouting reads a handful of its fields and
 * also checks the disk. The file-based checks call File.Exists at the moment they run, so the same
 * spec can give different answers if a file appears or is removed between calls. HasAnyAudioInput
 * combines the other helpers, so a change to any of them changes what counts as having audio.
 */
using System.IO;
using TikTokLiveControl.Core.Models;

namespace TikTokLiveControl.Core.LegacyModels.GstContracts;

/// <summary>
/// Properties without an initializer start at the type default: false, 0, null, or VideoOriginal
/// for PrimaryAudioSource, since that member is 0. Strings, collections and nested specs start
/// non-null.
/// </summary>
public sealed class LegacyGstTaskSpec
{
    public bool HostProxyEnabled { get; set; }
    public int HostProxyPort { get; set; }
    public LegacyGstPrimaryAudioSource PrimaryAudioSource { get; set; }
    public bool CanFallbackToStaticAudio { get; set; }
    public bool DynamicDegradedToStatic { get; set; }

    public bool EnableWssMonitor { get; set; }
    public bool EnableAiReplyVoice { get; set; }
    public bool ReadProductInfo { get; set; }
    public int MaxReplyChars { get; set; }
    public int MaxQueueSize { get; set; }
    public bool ReplyComments { get; set; }
    public bool ReplyGifts { get; set; }
    public bool ReplyFollows { get; set; }
    public bool ReplyShares { get; set; }
    public bool ReplyJoins { get; set; }
    public bool ReplyLikes { get; set; }
    public bool EnableUserDedup { get; set; }
    public int UserDedupSeconds { get; set; }

    public int OutputWidth { get; set; }
    public int OutputHeight { get; set; }
    public bool FFmpegLowLatency { get; set; }
    public bool EnableDeduplication { get; set; }

    public int SourceAudioSampleRate { get; set; }
    public long SourceBitrate { get; set; }
    public int SourceWidth { get; set; }
    public int SourceHeight { get; set; }
    public double SourceFrameRate { get; set; }
    public int SourceDurationMs { get; set; }
    public int InitialSeekMs { get; set; }
    public double PlannedCpuWeight { get; set; }
    public bool PlannedDynamicAudio { get; set; }
    public LegacyStreamInfo? ActiveStreamInfo { get; set; }

    public string TaskId { get; set; } = string.Empty;
    public string TaskName { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string AccountName { get; set; } = string.Empty;
    public string VideoPath { get; set; } = string.Empty;
    public string VideoSourceMode { get; set; } = "File";
    public string VideoSourceRootPath { get; set; } = string.Empty;
    public System.Collections.Generic.List<string> VideoPlaylist { get; set; } = new();
    public string RtmpUrl { get; set; } = string.Empty;
    public string StreamKey { get; set; } = string.Empty;
    public string RoomId { get; set; } = string.Empty;
    public string FfmpegPath { get; set; } = string.Empty;
    public string PublishUrl { get; set; } = string.Empty;
    public string RtmpEntryUrl { get; set; } = string.Empty;
    public string HostProxyType { get; set; } = string.Empty;
    public string HostProxyHost { get; set; } = string.Empty;
    public string HostProxyUsername { get; set; } = string.Empty;
    public string HostProxyPasswordMasked { get; set; } = string.Empty;
    /// <summary>
    /// 1935 is the standard RTMP port.
    /// </summary>
    public int RtmpRelayPort { get; set; } = 1935;
    public string PrimaryAudioPath { get; set; } = string.Empty;
    public string PrimaryAudioType { get; set; } = string.Empty;
    /// <summary>
    /// The routing helpers dereference Bgm, RandomAudio and Ai without a null check, so setting any
    /// of them to null makes those helpers throw NullReferenceException.
    /// </summary>
    public LegacyGstBgmSpec Bgm { get; set; } = new();
    public LegacyGstRandomAudioSpec RandomAudio { get; set; } = new();
    public LegacyGstAiSpec Ai { get; set; } = new();
    public string AudioRouteMode { get; set; } = string.Empty;
    public string VideoRouteMode { get; set; } = string.Empty;
    public string StartRiskLevel { get; set; } = string.Empty;
    public string MonitorRoomId { get; set; } = string.Empty;
    public string MonitorWebSocketUrl { get; set; } = string.Empty;
    public string LlmModel { get; set; } = string.Empty;
    public string TtsModel { get; set; } = string.Empty;
    public string VoiceId { get; set; } = string.Empty;
    public string KnowledgeFile { get; set; } = string.Empty;
    public int VideoBitrateKbps { get; set; } = 2500;
    public int AudioBitrateKbps { get; set; } = 128;
    public int Fps { get; set; } = 30;
    public string FFmpegPreset { get; set; } = "veryfast";
    public int FFmpegMaxBitrate { get; set; } = 2500;
    public int FFmpegBufferSize { get; set; } = 5000;
    public int FFmpegAudioSampleRate { get; set; } = 44100;
    public bool EnableHardwareAcceleration { get; set; } = true;
    public int RtmpBufferMs { get; set; } = 750;
    public int MaxMuxingQueueSize { get; set; } = 1024;
    public int StreamRetryCount { get; set; } = 5;
    public int StreamRetryIntervalSeconds { get; set; } = 30;
    public double PlaybackSpeed { get; set; } = 1d;
    public bool LoopPlayback { get; set; } = true;
    public bool EnableVideoCopy { get; set; } = true;
    public int DeduplicationStrength { get; set; } = 3;
    public bool SourceHasAudio { get; set; } = true;
    public string SourceVideoCodec { get; set; } = string.Empty;
    public string SourceAudioCodec { get; set; } = string.Empty;
    public string MissingLegacyDetail { get; set; } = string.Empty;
    /// <summary>
    /// Keys compare case-insensitively, so "Codec" and "codec" address one entry. Assigning a new
    /// dictionary replaces this comparer with whatever comparer that dictionary uses.
    /// </summary>
    public System.Collections.Generic.Dictionary<string, string> Tags { get; set; } =
        new(System.StringComparer.OrdinalIgnoreCase);
}

public static class LegacyGstTaskSpecAudioRouting
{
    /// <summary>
    /// A duration of 0 or less counts as unknown or endless, so only a positive SourceDurationMs
    /// gives a finite cycle. A null spec gives false.
    /// </summary>
    public static bool HasFiniteCycleDuration(LegacyGstTaskSpec? spec)
    {
        return spec is not null && spec.SourceDurationMs > 0;
    }

    /// <summary>
    /// True only for an ExternalFile or TranslatedFile source whose path is non-blank and exists at
    /// call time. VideoOriginal never qualifies, whatever the path holds.
    /// </summary>
    public static bool UsesStaticLoopPrimaryAudio(LegacyGstTaskSpec? spec)
    {
        if (spec is null)
        {
            return false;
        }

        // The && chain short-circuits, so the disk is touched only after the enum and blank-path
        // checks pass.
        return (spec.PrimaryAudioSource == LegacyGstPrimaryAudioSource.ExternalFile ||
                spec.PrimaryAudioSource == LegacyGstPrimaryAudioSource.TranslatedFile) &&
               !string.IsNullOrWhiteSpace(spec.PrimaryAudioPath) &&
               File.Exists(spec.PrimaryAudioPath);
    }

    /// <summary>
    /// The same rule applies to background music: Bgm.Enabled must be set and Bgm.FilePath must
    /// name an existing file.
    /// </summary>
    public static bool UsesStaticLoopBgmAudio(LegacyGstTaskSpec? spec)
    {
        return spec is not null &&
               spec.Bgm.Enabled &&
               !string.IsNullOrWhiteSpace(spec.Bgm.FilePath) &&
               File.Exists(spec.Bgm.FilePath);
    }

    public static bool HasStaticLoopAudio(LegacyGstTaskSpec? spec)
    {
        return UsesStaticLoopPrimaryAudio(spec) || UsesStaticLoopBgmAudio(spec);
    }

    /// <summary>
    /// Depends only on the Ai and RandomAudio Enabled flags; no path or file is checked.
    /// </summary>
    public static bool NeedsRealtimeAppSrcInput(LegacyGstTaskSpec? spec)
    {
        return spec is not null && (spec.Ai.Enabled || spec.RandomAudio.Enabled);
    }

    /// <summary>
    /// Example: VideoOriginal with SourceHasAudio false, Bgm disabled, and Ai and RandomAudio off
    /// gives false. The same spec with RandomAudio enabled gives true through
    /// NeedsRealtimeAppSrcInput. An ExternalFile source whose file is missing adds nothing.
    /// </summary>
    public static bool HasAnyAudioInput(LegacyGstTaskSpec? spec)
    {
        return spec is not null &&
               ((spec.PrimaryAudioSource == LegacyGstPrimaryAudioSource.VideoOriginal && spec.SourceHasAudio) ||
                HasStaticLoopAudio(spec) ||
                NeedsRealtimeAppSrcInput(spec));
    }
}
