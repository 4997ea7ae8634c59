/*
 * Holds what probing one video file found: its dimensions, frame rate, duration, codecs, audio
 * sample rate and bitrate. It also carries IsValid, an error message, extra detail text and a list
 * of warnings.
 */
namespace TikTokLiveControl.Core.LegacyModels;

public sealed class LegacyMediaProbeResult
{
    public bool IsValid { get; set; }
    public string VideoPath { get; set; } = string.Empty;
    public string ProbeToolPath { get; set; } = string.Empty;
    public int SourceWidth { get; set; }
    public int SourceHeight { get; set; }
    public double SourceFrameRate { get; set; }
    /// <summary>
    /// Duration is stored in whole milliseconds.
    /// </summary>
    public int SourceDurationMs { get; set; }
    public bool SourceHasAudio { get; set; }
    public string SourceVideoCodec { get; set; } = string.Empty;
    public string SourceAudioCodec { get; set; } = string.Empty;
    public int SourceAudioSampleRate { get; set; }
    public long SourceBitrate { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
    public string MissingLegacyDetail { get; set; } = string.Empty;
    public IReadOnlyList<string> Warnings { get; set; } = Array.Empty<string>();
}
