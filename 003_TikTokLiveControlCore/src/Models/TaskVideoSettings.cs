/*
 * Per-task video push settings: the source file and mode, output resolution, reconnect count,
 * video and audio bitrates, looping and speed, deduplication strength, background music with its
 * volume, random audio from a folder at an interval, and a switch for copying codecs directly.
 */
namespace TikTokLiveControl.Core.Models;

public sealed class TaskVideoSettings
{
    public string VideoFile { get; set; } = string.Empty;
    public string VideoSourceMode { get; set; } = "File";
    public string Resolution { get; set; } = "原始分辨率";
    public int ReconnectCount { get; set; } = 3;
    public int VideoBitrateKbps { get; set; } = 2500;
    public int AudioBitrateKbps { get; set; } = 128;
    public bool LoopPlayback { get; set; } = true;
    public double PlaybackSpeed { get; set; } = 1.0;
    public bool EnableDeduplication { get; set; }
    public int DeduplicationStrength { get; set; } = 3;
    public string BackgroundMusicFile { get; set; } = string.Empty;
    public double BackgroundMusicVolume { get; set; } = 0.3;
    public bool RandomAudio { get; set; }
    public string RandomAudioDirectory { get; set; } = string.Empty;
    public int RandomAudioIntervalSeconds { get; set; } = 180;
    public bool DirectCodecCopy { get; set; } = true;
}
