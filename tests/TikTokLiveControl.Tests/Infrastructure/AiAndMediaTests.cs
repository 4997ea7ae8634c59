using System.Diagnostics;
using TikTokLiveControl.Core.LegacyModels;
using TikTokLiveControl.Core.Models;
using TikTokLiveControl.Infrastructure;
using TikTokLiveControl.Infrastructure.LegacyCompat;
using TikTokLiveControl.Infrastructure.VideoProcessing;

namespace TikTokLiveControl.Tests.Infrastructure;

/// <summary>
/// Tests in one xUnit collection never run in parallel. That matters because they all read and
/// write files under the same Root.
/// </summary>
[Collection("AppFiles")]
public class AiAndMediaTests : AppFilesTest
{
    private readonly TestLogger _logger = new();

    [Fact]
    public async Task Ai_settings_start_from_defaults_and_survive_save_and_reload()
    {
        var service = new AiSettingsService(_logger);
        var settings = await service.LoadAsync();
        // A first load with no file yields the built-in defaults, which include this ASR model.
        Assert.Contains("qwen3-asr-flash-filetrans", settings.AIAvailableAliAsrModels);

        settings.MiniMaxApiKey = "mm-key";
        settings.AIAvailableMiniMaxTtsModels.Insert(0, "custom-tts");
        await service.SaveAsync(settings);
        var reloaded = await new AiSettingsService(_logger).LoadAsync();

        Assert.Equal("mm-key", reloaded.MiniMaxApiKey);
        Assert.Equal("custom-tts", reloaded.AIAvailableMiniMaxTtsModels[0]);
        // A new service and a new object prove the values came back from disk and not from a
        // shared instance.
        Assert.NotSame(settings, reloaded);
    }

    [Fact]
    public async Task Presets_are_saved_updated_and_deleted_and_the_catalog_follows_the_settings()
    {
        var tasks = new LegacyTaskPresetService(_logger);
        var config = LegacyTaskConfig.CreateDefault();
        config.Audio.TranslatedAudioPath = "/audio/en.mp3";
        var record = LegacyAudioPresetRecord.FromConfig(config);
        record.PresetName = "English";
        tasks.SaveOrUpdateAudioPreset(record);
        var update = LegacyAudioPresetRecord.FromConfig(config);
        // The name differs only by case. The second save must update the first record, not add
        // one, so a single preset remains with the new path.
        update.PresetName = "english";
        update.TranslatedAudioPath = "/audio/en-v2.mp3";
        tasks.SaveOrUpdateAudioPreset(update);
        Assert.Equal("/audio/en-v2.mp3", Assert.Single(tasks.LoadAudioPresets()).TranslatedAudioPath);

        var voices = new LegacyVoicePresetService(_logger);
        voices.SaveOrUpdateVoicePreset(new LegacyVoicePresetRecord { VoiceId = "Voice-1", DisplayName = "一号", Notes = "AI语音" });
        // Voice ids also match without regard to case, both for update and for delete.
        voices.SaveOrUpdateVoicePreset(new LegacyVoicePresetRecord { VoiceId = "voice-1", DisplayName = "一号新", Notes = "翻译音色" });
        Assert.Equal("一号新", Assert.Single(voices.LoadVoicePresets()).DisplayName);
        Assert.False(voices.DeleteVoicePreset("voice-2"));
        Assert.True(voices.DeleteVoicePreset("VOICE-1"));
        Assert.Empty(voices.LoadVoicePresets());

        var settings = await new AiSettingsService(_logger).LoadAsync();
        // Entries are trimmed and deduplicated ignoring case. Here " my-asr " and "MY-ASR"
        // collapse to the one entry "my-asr".
        settings.AIAvailableAliAsrModels = [" my-asr ", "MY-ASR"];
        var catalog = voices.RefreshModelCatalog(settings);
        Assert.Equal("my-asr", catalog.AsrModels[0]);
        Assert.Single(catalog.AsrModels, model => model.Equals("my-asr", StringComparison.OrdinalIgnoreCase));
        // RefreshModelCatalog also stores the catalog, so a later load returns the same TTS list.
        Assert.Equal(catalog.TtsModels, voices.LoadModelCatalog().TtsModels);
    }

    [Fact]
    public void Repaired_audio_is_44_1_khz_stereo()
    {
        var source = Path.Combine(Root, "voice.wav");
        // The source is 22.05 kHz mono. The repair must both resample and upmix to reach
        // "44100,2".
        Ffmpeg.Run($"-y -f lavfi -i sine=frequency=300:sample_rate=22050 -t 1 -ac 1 \"{source}\"");

        var result = new LegacyAudioRepairService(_logger).Repair(source);
        // A missing input gives a failed result rather than an exception.
        var missing = new LegacyAudioRepairService(_logger).Repair(Path.Combine(Root, "none.wav"));

        Assert.True(result.Success, result.Message);
        Assert.StartsWith(Path.Combine(Root, "data", "fixed-audio"), result.OutputFile);
        Assert.Equal("44100,2", Probe(result.OutputFile, "stream=sample_rate,channels"));
        // The repair log records the ffmpeg exit code of each run.
        Assert.Contains("exitCode=0", File.ReadAllText(Path.Combine(Root, "logs", "audio", "repair.log")));
        Assert.False(missing.Success);
    }

    [Theory]
    [InlineData(VideoProcessingOptions.EncoderAuto, VideoProcessingOptions.EnhancementFast, 1.05)]
    [InlineData(VideoProcessingOptions.EncoderCpuX264, VideoProcessingOptions.EnhancementQuality, 1.0)]
    public async Task Videos_are_processed_counted_and_reported(string encoder, string enhancement, double zoom)
    {
        var input = Directory.CreateDirectory(Path.Combine(Root, "in")).FullName;
        Ffmpeg.Run($"-y -f lavfi -i testsrc=size=320x240:rate=25 -f lavfi -i sine -t 1 -c:v libx264 -preset ultrafast -c:a aac -shortest \"{Path.Combine(input, "clip.mp4")}\"");
        // This file has a video extension but cannot be decoded, so it must count as failed and
        // not stop the run.
        File.WriteAllText(Path.Combine(input, "broken.mov"), "not a video");
        var output = Path.Combine(Root, "out");
        Directory.CreateDirectory(output);
        File.WriteAllText(Path.Combine(output, "kept.mp4"), "existing");
        // Output is written with an .mp4 name. kept.mkv maps to the existing kept.mp4 and is
        // skipped, which makes the totals 3 found, 1 done, 1 failed and 1 skipped.
        File.WriteAllText(Path.Combine(input, "kept.mkv"), "would be skipped");
        var options = new VideoProcessingOptions { EncoderMode = encoder, EnhancementMode = enhancement, Zoom = zoom, Crf = 30, Preset = "fast" };
        var reports = new List<VideoProcessingProgress>();

        var summary = await new VideoProcessingService().ProcessAsync(new VideoProcessingJob { InputDirectory = input, OutputDirectory = output, Options = options }, new ListProgress(reports), CancellationToken.None);

        Assert.Equal((3, 1, 1, 1), (summary.Total, summary.Success, summary.Failed, summary.Skipped));
        // Even with zoom 1.05 the output keeps the input's 320x240 size.
        Assert.Equal("320,240", Probe(Path.Combine(output, "clip.mp4"), "stream=width,height", "v:0"));
        Assert.Contains(reports, report => report.SizeSummary.Contains("MB →") && report.CurrentFile.EndsWith("clip.mp4"));
        Assert.Contains(reports, report => report.Message.StartsWith("失败：broken.mov"));
        Assert.Equal("existing", File.ReadAllText(Path.Combine(output, "kept.mp4")));
        // A missing input directory throws rather than reporting an empty run.
        await Assert.ThrowsAsync<DirectoryNotFoundException>(() => new VideoProcessingService().ProcessAsync(new VideoProcessingJob { InputDirectory = Path.Combine(Root, "missing"), OutputDirectory = output }, new ListProgress(reports), CancellationToken.None));
    }

    [Fact]
    public async Task Cancelled_video_run_leaves_no_output_file()
    {
        var input = Directory.CreateDirectory(Path.Combine(Root, "in")).FullName;
        // A 10 s clip at 640x480 with the "slow" preset keeps ffmpeg busy long enough to cancel it
        // mid-write.
        Ffmpeg.Run($"-y -f lavfi -i testsrc=size=640x480:rate=25 -t 10 -c:v libx264 -preset ultrafast \"{Path.Combine(input, "long.mp4")}\"");
        var output = Path.Combine(Root, "out", "long.mp4");
        using var cancel = new CancellationTokenSource();
        var options = new VideoProcessingOptions { EncoderMode = VideoProcessingOptions.EncoderCpuX264, Preset = "slow" };

        var run = new VideoProcessingService().ProcessAsync(new VideoProcessingJob { InputDirectory = input, OutputDirectory = Path.Combine(Root, "out"), Options = options }, new ListProgress([]), cancel.Token);
        // This polls for up to 100 × 50 ms = 5 s until the partial output appears.
        for (var i = 0; i < 100 && !File.Exists(output); i++)
        {
            await Task.Delay(50);
        }

        Assert.True(File.Exists(output));
        cancel.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        // Cancellation must remove the partial output file.
        Assert.False(File.Exists(output));
    }

    [Fact]
    public async Task Voice_preview_without_settings_reports_missing_config()
    {
        var preview = new LegacyVoicePreviewService(_logger, new AiSettingsService(_logger), new LegacyAudioTranslateJobService(_logger));

        // The default config has no API key and no voice id, so the message must name both missing
        // settings.
        var result = await preview.GenerateAsync(LegacyTaskConfig.CreateDefault(), CancellationToken.None);

        Assert.False(result.Success);
        Assert.True(result.MissingConfig);
        Assert.Contains("语音合成 API Key", result.Message);
        Assert.Contains("音色 ID", result.Message);
    }

    /// <summary>
    /// This prints the requested entries as bare CSV with no header, for example "44100,2". By
    /// default it reads the first audio stream.
    /// </summary>
    private static string Probe(string file, string entries, string stream = "a:0")
    {
        using var process = Process.Start(new ProcessStartInfo("ffprobe", $"-v error -select_streams {stream} -show_entries {entries} -of csv=p=0 \"{file}\"") { RedirectStandardOutput = true, UseShellExecute = false })!;
        var text = process.StandardOutput.ReadToEnd().Trim();
        process.WaitForExit();
        return text;
    }

    /// <summary>
    /// Reports are recorded at once on the calling thread. Progress&lt;T&gt; would post them
    /// through a SynchronizationContext or the thread pool, and they could arrive after the
    /// assertions.
    /// </summary>
    private sealed class ListProgress(List<VideoProcessingProgress> reports) : IProgress<VideoProcessingProgress>
    {
        public void Report(VideoProcessingProgress value) => reports.Add(value);
    }
}
