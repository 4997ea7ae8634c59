using System.Globalization;
using TikTokLiveControl.Core.LegacyModels;
using TikTokLiveControl.Core.Models;

namespace TikTokLiveControl.Infrastructure.VideoProcessing;

/// <summary>
/// Re-encodes every video at the top of the input folder into the output folder with ffmpeg:
/// zoom and crop back, contrast, brightness, saturation and sharpening, then H.264 at the chosen
/// quality. An existing output is skipped unless Overwrite is set; a file ffmpeg fails on counts as
/// failed and the run goes on. Cancelling stops ffmpeg, deletes the unfinished output and throws
/// OperationCanceledException.
/// </summary>
public sealed class VideoProcessingService
{
    public async Task<VideoProcessingSummary> ProcessAsync(VideoProcessingJob job, IProgress<VideoProcessingProgress> progress, CancellationToken cancellationToken)
    {
        if (!Directory.Exists(job.InputDirectory))
        {
            throw new DirectoryNotFoundException("输入文件夹不存在：" + job.InputDirectory);
        }

        var ffmpeg = FfmpegTools.Find("ffmpeg");
        if (ffmpeg.Length == 0)
        {
            throw new FileNotFoundException("未找到 ffmpeg，请放入 tools 目录。");
        }

        Directory.CreateDirectory(job.OutputDirectory);
        var files = LegacyVideoSource.GetSupportedVideoFiles(job.InputDirectory);
        var summary = new VideoProcessingSummary { Total = files.Count };
        foreach (var file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The output is always named .mp4 after the input's base name. Two inputs that differ
            // only in extension share one output: the second is skipped, or overwrites the first
            // when Overwrite is set.
            var output = Path.Combine(job.OutputDirectory, Path.GetFileNameWithoutExtension(file) + ".mp4");
            Report(progress, summary, file, string.Empty, "处理中：" + Path.GetFileName(file));
            if (File.Exists(output) && !job.Options.Overwrite)
            {
                summary.Skipped++;
                Report(progress, summary, file, string.Empty, "已存在，跳过：" + Path.GetFileName(output));
                continue;
            }

            var error = string.Empty;
            try
            {
                // In Auto mode NVENC is tried first and x264 only if it fails. Only the last
                // attempt's message is kept in error.
                foreach (var encoder in Encoders(job.Options))
                {
                    var (exitCode, tail) = await FfmpegTools.RunAsync(ffmpeg, BuildArguments(file, output, job.Options, encoder), cancellationToken).ConfigureAwait(false);
                    error = exitCode == 0 ? string.Empty : tail.Trim().Split('\n').LastOrDefault() ?? "ffmpeg 失败";
                    if (exitCode == 0)
                    {
                        break;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // The unfinished output is removed before rethrowing. File.Delete does not throw
                // when ffmpeg never created the file.
                File.Delete(output);
                throw;
            }

            if (error.Length == 0)
            {
                summary.Success++;
                Report(progress, summary, file, $"{Megabytes(file)} → {Megabytes(output)}", "完成：" + Path.GetFileName(output));
            }
            else
            {
                summary.Failed++;
                // A failed output is removed so a later run without Overwrite does not skip it as
                // existing.
                File.Delete(output);
                Report(progress, summary, file, string.Empty, $"失败：{Path.GetFileName(file)}：{error}");
            }
        }

        return summary;
    }

    /// <summary>
    /// The ffmpeg arguments for one file with one encoder.
    /// </summary>
    private static IReadOnlyList<string> BuildArguments(string input, string output, VideoProcessingOptions options, string encoder)
    {
        var invariant = CultureInfo.InvariantCulture;
        var (scaler, matrix) = options.EnhancementMode switch
        {
            VideoProcessingOptions.EnhancementQuality => ("lanczos", 7),
            VideoProcessingOptions.EnhancementBalanced => ("bicubic", 5),
            _ => ("bilinear", 5)
        };
        var filters = new List<string>();
        // The frame is scaled up by Zoom, then cropped back to the original size. For 1920x1080 at
        // zoom 1.2 this is a 2304x1296 scale, then a 1920x1080 crop. trunc(x/2)*2 keeps both sides
        // even, which H.264 with 4:2:0 chroma needs.
        if (options.Zoom > 1)
        {
            // The invariant culture keeps the separator a '.'. A ',' would split the -vf filter
            // chain.
            var zoom = options.Zoom.ToString("0.###", invariant);
            filters.Add($"scale=trunc(iw*{zoom}/2)*2:trunc(ih*{zoom}/2)*2:flags={scaler}");
            filters.Add($"crop=trunc(iw/{zoom}/2)*2:trunc(ih/{zoom}/2)*2");
        }

        filters.Add(string.Format(invariant, "eq=contrast={0:0.###}:brightness={1:0.###}:saturation={2:0.###}", options.Contrast, options.Brightness, options.Saturation));
        if (options.Sharpen > 0)
        {
            // The matrix sets the luma matrix size, e.g. "unsharp=7:7:0.8" in Quality mode.
            filters.Add(string.Format(invariant, "unsharp={0}:{0}:{1:0.###}", matrix, options.Sharpen));
        }

        var bitrate = ParseKilobits(options.VideoBitrate);
        var args = new List<string> { "-hide_banner", "-nostdin", "-y", "-i", input, "-vf", string.Join(',', filters), "-c:v", encoder, "-preset", options.Preset };
        // NVENC takes its constant quality as -cq; x264 takes it as -crf.
        args.AddRange(encoder == VideoProcessingOptions.EncoderNvidiaNvenc ? ["-cq", options.Crf.ToString(invariant)] : ["-crf", options.Crf.ToString(invariant)]);
        // The buffer is twice the rate cap. For "4m" this gives -maxrate 4000k and -bufsize 8000k.
        args.AddRange(["-maxrate", $"{bitrate}k", "-bufsize", $"{bitrate * 2}k", "-c:a", "aac", "-b:a", options.AudioBitrate, "-movflags", "+faststart", output]);
        return args;
    }

    private static IEnumerable<string> Encoders(VideoProcessingOptions options) => options.EncoderMode switch
    {
        VideoProcessingOptions.EncoderAuto => [VideoProcessingOptions.EncoderNvidiaNvenc, VideoProcessingOptions.EncoderCpuX264],
        VideoProcessingOptions.EncoderNvidiaNvenc => [VideoProcessingOptions.EncoderNvidiaNvenc],
        _ => [VideoProcessingOptions.EncoderCpuX264]
    };

    private static int ParseKilobits(string value)
    {
        var text = (value ?? string.Empty).Trim().ToLowerInvariant();
        var factor = text.EndsWith('m') ? 1000 : 1;
        // "2500k" gives 2500 and "4M" gives 4000. Empty, non-numeric, zero or fractional values
        // such as "1.5m" give 2500.
        return int.TryParse(text.TrimEnd('k', 'm'), NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) && number > 0 ? number * factor : 2500;
    }

    /// <summary>
    /// 1048576 bytes per MB. "-" when the file is missing.
    /// </summary>
    private static string Megabytes(string path) => File.Exists(path) ? $"{new FileInfo(path).Length / 1048576d:0.0} MB" : "-";

    private static void Report(IProgress<VideoProcessingProgress> progress, VideoProcessingSummary summary, string file, string sizeSummary, string message)
    {
        progress.Report(new VideoProcessingProgress
        {
            Total = summary.Total,
            Success = summary.Success,
            Failed = summary.Failed,
            Skipped = summary.Skipped,
            CurrentFile = file,
            SizeSummary = sizeSummary,
            Message = message
        });
    }
}
