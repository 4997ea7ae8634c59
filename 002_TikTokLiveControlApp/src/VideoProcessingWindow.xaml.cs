/*
 * Lets the user pick input and output folders and tune zoom, colour, sharpening and encoder
 * settings, then runs a VideoProcessingService batch with live progress and cancellation.
 * Start_Click reads the controls into a VideoProcessingJob, saves them as JSON, resets the
 * counters and awaits ProcessAsync. Each progress report goes through UpdateProgress into the
 * counters, progress bar and timestamped log. _cts and _isProcessing hold the run state: SetBusy
 * sets the flag and locks the inputs, and Cancel_Click and the Closing handler cancel through
 * _cts.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using TikTokLiveControl.Core.Models;
using TikTokLiveControl.Infrastructure.VideoProcessing;

namespace TikTokLiveControl.App;

public partial class VideoProcessingWindow : Window
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly VideoProcessingService _service = new();
    /// <summary>
    /// Exists only during a run. Start_Click creates it just before processing and disposes and
    /// clears it in its finally block, so cancel requests outside a run do nothing.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// True while a run is in progress. It blocks a second Start, triggers the close prompt and
    /// gates the minimum progress shown in UpdateProgressBar.
    /// </summary>
    private bool _isProcessing;
    /// <summary>
    /// Set while LoadConfig fills the controls, so the output profile handler does not overwrite
    /// the restored CRF and bitrates.
    /// </summary>
    private bool _loadingConfig;

    public VideoProcessingWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => LoadConfig();
        Closing += VideoProcessingWindow_Closing;
    }

    private void ChooseInput_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "选择要处理的视频文件夹"
        };
        if (dialog.ShowDialog() == true)
        {
            InputDirBox.Text = dialog.FolderName;
            // Moves the output to a processed subfolder of the new input when no output is set or
            // the output points at the input itself. An output the user chose elsewhere is kept.
            if (string.IsNullOrWhiteSpace(OutputDirBox.Text) || IsSameDirectory(OutputDirBox.Text, dialog.FolderName))
            {
                OutputDirBox.Text = Path.Combine(dialog.FolderName, "processed");
            }
        }
    }

    private void ChooseOutput_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "选择输出文件夹"
        };
        if (dialog.ShowDialog() == true)
        {
            OutputDirBox.Text = dialog.FolderName;
        }
    }

    /// <summary>
    /// Runs one batch: validates the input folder, settles the output folder and saves settings. It
    /// then awaits the service until it finishes, fails or is cancelled, and restores the idle
    /// state in every case.
    /// </summary>
    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        if (_isProcessing)
        {
            return;
        }

        var input = InputDirBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(input) || !Directory.Exists(input))
        {
            MessageBox.Show("请先选择有效的输入文件夹。", "视频处理", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The resolved folder is written back so the box shows where files will actually go; for
        // example, a blank box becomes the input's processed subfolder.
        var outputDirectory = ResolveOutputDirectory(input, OutputDirBox.Text);
        OutputDirBox.Text = outputDirectory;
        var job = new VideoProcessingJob
        {
            InputDirectory = input,
            OutputDirectory = outputDirectory,
            Options = ReadOptions()
        };
        // Settings are saved before processing starts, so they persist even if the run later fails
        // or is cancelled.
        SaveConfig(job);
        ResetCounters();
        AppendLog($"开始处理。输入目录={input}");
        AppendLog($"输出目录={outputDirectory}");
        _cts = new CancellationTokenSource();
        SetBusy(true);

        try
        {
            // A Progress created here on the UI thread posts each report back to that thread, so
            // UpdateProgress can touch controls directly.
            var progress = new Progress<VideoProcessingProgress>(UpdateProgress);
            var summary = await _service.ProcessAsync(job, progress, _cts.Token);
            AppendLog($"完成。总数={summary.Total} 成功={summary.Success} 失败={summary.Failed} 跳过={summary.Skipped}");
            MessageBox.Show($"处理完成：成功 {summary.Success}，失败 {summary.Failed}，跳过 {summary.Skipped}。", "视频处理", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (OperationCanceledException)
        {
            AppendLog("已取消处理。当前 ffmpeg 子进程已请求终止。");
        }
        catch (Exception ex)
        {
            AppendLog("处理失败：" + ex.Message);
            MessageBox.Show(ex.Message, "视频处理", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Clearing the field turns later Cancel clicks and window closes into no-ops until the
            // next run.
            _cts?.Dispose();
            _cts = null;
            SetBusy(false);
        }
    }

    /// <summary>
    /// Keeps output apart from input: a blank output, or one equal to the input, gives the input's
    /// processed subfolder. Otherwise the trimmed output is used.
    /// </summary>
    private static string ResolveOutputDirectory(string inputDirectory, string? outputDirectory)
    {
        if (string.IsNullOrWhiteSpace(outputDirectory) || IsSameDirectory(inputDirectory, outputDirectory))
        {
            return Path.Combine(inputDirectory, "processed");
        }

        return outputDirectory.Trim();
    }

    /// <summary>
    /// Compares absolute paths with trailing separators removed and case ignored, so C:\Videos\ and
    /// c:\videos match. Relative paths resolve against the current directory, and a blank side
    /// never matches.
    /// </summary>
    private static bool IsSameDirectory(string left, string right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
        {
            return false;
        }

        return string.Equals(
            Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only requests cancellation; the run ends once ProcessAsync observes the token. Disabling the
    /// button limits the request to one click.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        _cts?.Cancel();
        AppendLog("正在取消，请等待当前进程退出...");
        CancelButton.IsEnabled = false;
    }

    /// <summary>
    /// While idle the window closes freely. During a run the user must confirm, and answering No
    /// keeps the window open; after Yes it closes right after requesting cancellation.
    /// </summary>
    private void VideoProcessingWindow_Closing(object? sender, CancelEventArgs e)
    {
        if (!_isProcessing)
        {
            return;
        }

        var result = MessageBox.Show("视频正在处理，是否取消并关闭窗口？", "视频处理", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes)
        {
            e.Cancel = true;
            return;
        }

        _cts?.Cancel();
    }

    /// <summary>
    /// Turns the controls into options and replaces unparseable text with fixed defaults. Numbers
    /// use invariant culture, so "1,05" falls back to 1.05 and a non-integer CRF falls back to 28.
    /// </summary>
    private VideoProcessingOptions ReadOptions()
    {
        return new VideoProcessingOptions
        {
            Zoom = ReadDouble(ZoomBox.Text, 1.05),
            Contrast = ReadDouble(ContrastBox.Text, 1.05),
            Brightness = ReadDouble(BrightnessBox.Text, 0.01),
            Saturation = ReadDouble(SaturationBox.Text, 1.08),
            Sharpen = ReadDouble(SharpenBox.Text, 0.6),
            Crf = int.TryParse(CrfBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var crf) ? crf : 28,
            Preset = string.IsNullOrWhiteSpace(PresetBox.Text) ? "medium" : PresetBox.Text.Trim(),
            OutputProfile = ReadOutputProfile(),
            EncoderMode = ReadEncoderMode(),
            EnhancementMode = ReadEnhancementMode(),
            VideoBitrate = ReadVideoBitrate(),
            AudioBitrate = ReadAudioBitrate(),
            Overwrite = OverwriteBox.IsChecked == true
        };
    }

    /// <summary>
    /// Picking a profile fills in its CRF and bitrates: high gives 23/6000k/160k, small gives
    /// 28/1500k/96k, and any other profile gives 26/2500k/128k. The handler is skipped before load
    /// and while restoring config, so saved values survive.
    /// </summary>
    private void OutputProfileBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded || _loadingConfig)
        {
            return;
        }

        switch (ReadOutputProfile())
        {
            case "high":
                CrfBox.Text = "23";
                VideoBitrateBox.Text = "6000k";
                AudioBitrateBox.Text = "160k";
                break;
            case "small":
                CrfBox.Text = "28";
                VideoBitrateBox.Text = "1500k";
                AudioBitrateBox.Text = "96k";
                break;
            default:
                CrfBox.Text = "26";
                VideoBitrateBox.Text = "2500k";
                AudioBitrateBox.Text = "128k";
                break;
        }
    }

    /// <summary>
    /// Reads the mode from the selected item's Tag and uses auto when nothing is selected or the
    /// Tag is blank or not a string. The two readers below work the same way, with defaults
    /// balanced and fast.
    /// </summary>
    private string ReadEncoderMode()
    {
        return EncoderBox.SelectedItem is ComboBoxItem item && item.Tag is string mode && !string.IsNullOrWhiteSpace(mode)
            ? mode
            : "auto";
    }

    private string ReadOutputProfile()
    {
        return OutputProfileBox.SelectedItem is ComboBoxItem item && item.Tag is string profile && !string.IsNullOrWhiteSpace(profile)
            ? profile
            : "balanced";
    }

    private string ReadEnhancementMode()
    {
        return EnhancementModeBox.SelectedItem is ComboBoxItem item && item.Tag is string mode && !string.IsNullOrWhiteSpace(mode)
            ? mode
            : "fast";
    }

    /// <summary>
    /// Accepts only the listed values; anything else, such as 192k or a blank box, becomes 128k.
    /// </summary>
    private string ReadAudioBitrate()
    {
        return AudioBitrateBox.Text.Trim() switch
        {
            "96k" => "96k",
            "160k" => "160k",
            _ => "128k"
        };
    }

    /// <summary>
    /// Likewise limited to known rates, so 3000k is sent as 2500k.
    /// </summary>
    private string ReadVideoBitrate()
    {
        return VideoBitrateBox.Text.Trim() switch
        {
            "1500k" => "1500k",
            "4000k" => "4000k",
            "6000k" => "6000k",
            _ => "2500k"
        };
    }

    /// <summary>
    /// Selects the item whose Tag matches the saved mode, ignoring case, and falls back to the
    /// first item when none matches.
    /// </summary>
    private void SelectEncoderMode(string? encoderMode)
    {
        var normalized = string.IsNullOrWhiteSpace(encoderMode) ? "auto" : encoderMode;
        foreach (var item in EncoderBox.Items.OfType<object>().OfType<ComboBoxItem>())
        {
            if (item.Tag is string mode && string.Equals(mode, normalized, StringComparison.OrdinalIgnoreCase))
            {
                EncoderBox.SelectedItem = item;
                return;
            }
        }

        EncoderBox.SelectedIndex = 0;
    }

    private void SelectEnhancementMode(string? enhancementMode)
    {
        var normalized = string.IsNullOrWhiteSpace(enhancementMode) ? "fast" : enhancementMode;
        foreach (var item in EnhancementModeBox.Items.OfType<object>().OfType<ComboBoxItem>())
        {
            if (item.Tag is string mode && string.Equals(mode, normalized, StringComparison.OrdinalIgnoreCase))
            {
                EnhancementModeBox.SelectedItem = item;
                return;
            }
        }

        EnhancementModeBox.SelectedIndex = 0;
    }

    private void SelectOutputProfile(string? outputProfile)
    {
        var normalized = string.IsNullOrWhiteSpace(outputProfile) ? "balanced" : outputProfile;
        foreach (var item in OutputProfileBox.Items.OfType<object>().OfType<ComboBoxItem>())
        {
            if (item.Tag is string profile && string.Equals(profile, normalized, StringComparison.OrdinalIgnoreCase))
            {
                OutputProfileBox.SelectedItem = item;
                return;
            }
        }

        // Unlike the other two selectors, an unknown profile falls back to the second item.
        OutputProfileBox.SelectedIndex = 1;
    }

    private static double ReadDouble(string value, double fallback)
    {
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result)
            ? result
            : fallback;
    }

    /// <summary>
    /// Applies one report: its message goes to the log and the counters are copied as sent. Total
    /// only updates when positive, so a report without it keeps the last known total.
    /// </summary>
    private void UpdateProgress(VideoProcessingProgress progress)
    {
        if (!string.IsNullOrWhiteSpace(progress.Message))
        {
            AppendLog(progress.Message);
        }

        if (!string.IsNullOrWhiteSpace(progress.CurrentFile))
        {
            // With a size summary, the line shows the file plus the summary. Without one, the text
            // is replaced only if it doesn't already start with that file, so an earlier summary
            // for the same file stays visible.
            if (!string.IsNullOrWhiteSpace(progress.SizeSummary))
            {
                CurrentFileText.Text = progress.CurrentFile + "  " + progress.SizeSummary;
            }
            else if (!CurrentFileText.Text.StartsWith(progress.CurrentFile, StringComparison.OrdinalIgnoreCase))
            {
                CurrentFileText.Text = progress.CurrentFile;
            }
        }

        if (progress.Total > 0)
        {
            TotalText.Text = progress.Total.ToString(CultureInfo.InvariantCulture);
        }

        SuccessText.Text = progress.Success.ToString(CultureInfo.InvariantCulture);
        FailedText.Text = progress.Failed.ToString(CultureInfo.InvariantCulture);
        SkippedText.Text = progress.Skipped.ToString(CultureInfo.InvariantCulture);
        UpdateProgressBar(progress);
    }

    /// <summary>
    /// Percent is finished items over Total, clamped to 0–100. With Total 8 and 2 successes plus 1
    /// skip, 3 * 100 / 8 gives 37.5, shown rounded as 38%.
    /// </summary>
    private void UpdateProgressBar(VideoProcessingProgress progress)
    {
        if (progress.Total <= 0)
        {
            ProcessingProgressBar.Value = 0;
            ProgressPercentText.Text = "0%";
            return;
        }

        var completed = progress.Success + progress.Failed + progress.Skipped;
        var percent = Math.Clamp(completed * 100.0 / progress.Total, 0, 100);
        // While the first file is still running the bar would sit at zero, so it shows a small
        // start of 100/Total capped at 5. Total 40 gives 2.5 and Total 10 gives 5.
        if (_isProcessing && completed < progress.Total && percent <= 0 && !string.IsNullOrWhiteSpace(progress.CurrentFile))
        {
            percent = Math.Min(5, 100.0 / progress.Total);
        }

        ProcessingProgressBar.Value = percent;
        ProgressPercentText.Text = $"{Math.Round(percent):0}%";
    }

    /// <summary>
    /// Also clears the log, so each run's log begins empty.
    /// </summary>
    private void ResetCounters()
    {
        CurrentFileText.Text = "-";
        TotalText.Text = "0";
        SuccessText.Text = "0";
        FailedText.Text = "0";
        SkippedText.Text = "0";
        ProcessingProgressBar.Value = 0;
        ProgressPercentText.Text = "0%";
        LogBox.Clear();
    }

    private void AppendLog(string message)
    {
        LogBox.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}");
        LogBox.ScrollToEnd();
    }

    /// <summary>
    /// Flips the run flag and switches every input control with it: Cancel is enabled only while
    /// busy, and the rest only while idle.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _isProcessing = busy;
        StartButton.IsEnabled = !busy;
        CancelButton.IsEnabled = busy;
        InputDirBox.IsEnabled = !busy;
        OutputDirBox.IsEnabled = !busy;
        ZoomBox.IsEnabled = !busy;
        ContrastBox.IsEnabled = !busy;
        BrightnessBox.IsEnabled = !busy;
        SaturationBox.IsEnabled = !busy;
        SharpenBox.IsEnabled = !busy;
        CrfBox.IsEnabled = !busy;
        PresetBox.IsEnabled = !busy;
        EncoderBox.IsEnabled = !busy;
        OutputProfileBox.IsEnabled = !busy;
        EnhancementModeBox.IsEnabled = !busy;
        VideoBitrateBox.IsEnabled = !busy;
        AudioBitrateBox.IsEnabled = !busy;
        OverwriteBox.IsEnabled = !busy;
    }

    /// <summary>
    /// Restores the last saved settings into the controls. A missing file or a null result leaves
    /// the designer values. Any read or parse error is swallowed, keeping whatever fields were set
    /// before it.
    /// </summary>
    private void LoadConfig()
    {
        try
        {
            _loadingConfig = true;
            var path = GetConfigPath();
            if (!File.Exists(path))
            {
                return;
            }

            var config = JsonSerializer.Deserialize<VideoProcessingWindowConfig>(File.ReadAllText(path), JsonOptions);
            if (config is null)
            {
                return;
            }

            ZoomBox.Text = config.Zoom.ToString(CultureInfo.InvariantCulture);
            ContrastBox.Text = config.Contrast.ToString(CultureInfo.InvariantCulture);
            BrightnessBox.Text = config.Brightness.ToString(CultureInfo.InvariantCulture);
            SaturationBox.Text = config.Saturation.ToString(CultureInfo.InvariantCulture);
            SharpenBox.Text = config.Sharpen.ToString(CultureInfo.InvariantCulture);
            CrfBox.Text = config.Crf.ToString(CultureInfo.InvariantCulture);
            // Blank strings in the file fall back to the same defaults that ReadOptions uses.
            PresetBox.Text = string.IsNullOrWhiteSpace(config.Preset) ? "medium" : config.Preset;
            SelectEncoderMode(config.EncoderMode);
            // The profile is selected inside the _loadingConfig guard, so its handler does not
            // replace the CRF restored above or the bitrates restored next.
            SelectOutputProfile(config.OutputProfile);
            SelectEnhancementMode(config.EnhancementMode);
            VideoBitrateBox.Text = string.IsNullOrWhiteSpace(config.VideoBitrate) ? "2500k" : config.VideoBitrate;
            AudioBitrateBox.Text = string.IsNullOrWhiteSpace(config.AudioBitrate) ? "128k" : config.AudioBitrate;
            OverwriteBox.IsChecked = config.Overwrite;
            InputDirBox.Text = config.LastInputDir ?? string.Empty;
            OutputDirBox.Text = config.LastOutputDir ?? string.Empty;
        }
        catch
        {
        }
        finally
        {
            _loadingConfig = false;
        }
    }

    /// <summary>
    /// Snapshots the job's options and both folders for the next session. Any write or
    /// serialization failure is ignored, so it never stops the run.
    /// </summary>
    private void SaveConfig(VideoProcessingJob job)
    {
        try
        {
            var path = GetConfigPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var config = new VideoProcessingWindowConfig
            {
                Zoom = job.Options.Zoom,
                Contrast = job.Options.Contrast,
                Brightness = job.Options.Brightness,
                Saturation = job.Options.Saturation,
                Sharpen = job.Options.Sharpen,
                Crf = job.Options.Crf,
                Preset = job.Options.Preset,
                EncoderMode = job.Options.EncoderMode,
                OutputProfile = job.Options.OutputProfile,
                EnhancementMode = job.Options.EnhancementMode,
                VideoBitrate = job.Options.VideoBitrate,
                AudioBitrate = job.Options.AudioBitrate,
                Overwrite = job.Options.Overwrite,
                LastInputDir = job.InputDirectory,
                LastOutputDir = job.OutputDirectory
            };
            File.WriteAllText(path, JsonSerializer.Serialize(config, JsonOptions));
        }
        catch
        {
        }
    }

    /// <summary>
    /// The file lives beside the executable in a config subfolder, so each install keeps its own
    /// settings.
    /// </summary>
    private static string GetConfigPath()
    {
        return Path.Combine(AppContext.BaseDirectory, "config", "video-processing.json");
    }

    /// <summary>
    /// Serialized form of the saved settings. Its property defaults match the fallbacks in
    /// ReadOptions and apply when the JSON lacks a property.
    /// </summary>
    private sealed class VideoProcessingWindowConfig
    {
        public double Zoom { get; set; } = 1.05;

        public double Contrast { get; set; } = 1.05;

        public double Brightness { get; set; } = 0.01;

        public double Saturation { get; set; } = 1.08;

        public double Sharpen { get; set; } = 0.6;

        public int Crf { get; set; } = 28;

        public string Preset { get; set; } = "medium";

        public string EncoderMode { get; set; } = "auto";

        public string OutputProfile { get; set; } = "balanced";

        public string EnhancementMode { get; set; } = "fast";

        public string VideoBitrate { get; set; } = "2500k";

        public string AudioBitrate { get; set; } = "128k";

        public bool Overwrite { get; set; }

        public string? LastInputDir { get; set; }

        public string? LastOutputDir { get; set; }
    }
}
