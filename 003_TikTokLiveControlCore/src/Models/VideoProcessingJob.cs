/*
 * Describes a batch video job: input and output folders plus encoding options. The progress and
 * summary classes report counts of total, successful, failed and skipped files. The options class
 * holds numeric filter settings, encoding settings and the string constants for encoder, output
 * profile and enhancement choices.
 */
namespace TikTokLiveControl.Core.Models;

public sealed class VideoProcessingJob
{
    public string InputDirectory { get; set; } = string.Empty;
    public string OutputDirectory { get; set; } = string.Empty;
    /// <summary>
    /// Defaults creates a new instance on every access. Each job therefore gets its own options,
    /// and changing one job's options never affects another's.
    /// </summary>
    public VideoProcessingOptions Options { get; set; } = VideoProcessingOptions.Defaults;
}

public sealed class VideoProcessingProgress
{
    public int Total { get; set; }
    public int Success { get; set; }
    public int Failed { get; set; }
    public int Skipped { get; set; }
    public string Message { get; set; } = string.Empty;
    public string CurrentFile { get; set; } = string.Empty;
    public string SizeSummary { get; set; } = string.Empty;
}

public sealed class VideoProcessingSummary
{
    public int Total { get; set; }
    public int Success { get; set; }
    public int Failed { get; set; }
    public int Skipped { get; set; }
    public bool Cancelled { get; set; }
}

public sealed class VideoProcessingOptions
{
    /// <summary>
    /// Allowed values for EncoderMode, OutputProfile and EnhancementMode. OutputProfileBalanced and
    /// EnhancementBalanced are both "balanced" and differ only by the property they go into.
    /// </summary>
    public const string EncoderAuto = "auto";
    public const string EncoderCpuX264 = "libx264";
    public const string EncoderNvidiaNvenc = "h264_nvenc";
    public const string OutputProfileHigh = "high";
    public const string OutputProfileBalanced = "balanced";
    public const string OutputProfileSmall = "small";
    public const string EnhancementFast = "fast";
    public const string EnhancementBalanced = "balanced";
    public const string EnhancementQuality = "quality";
    public bool Overwrite { get; set; }
    public static VideoProcessingOptions Defaults => new();
    /// <summary>
    /// Defaults: 5% zoom and contrast, a small brightness offset, 8% extra saturation and moderate
    /// sharpening.
    /// </summary>
    public double Zoom { get; set; } = 1.05;
    public double Contrast { get; set; } = 1.05;
    public double Brightness { get; set; } = 0.01;
    public double Saturation { get; set; } = 1.08;
    public double Sharpen { get; set; } = 0.6;
    /// <summary>
    /// CRF 28 with the "medium" preset. Bitrates are kept as strings with a "k" suffix, such as
    /// "2500k".
    /// </summary>
    public int Crf { get; set; } = 28;
    public string Preset { get; set; } = "medium";
    public string EncoderMode { get; set; } = EncoderAuto;
    public string OutputProfile { get; set; } = OutputProfileBalanced;
    public string EnhancementMode { get; set; } = EnhancementFast;
    public string VideoBitrate { get; set; } = "2500k";
    public string AudioBitrate { get; set; } = "128k";
}
