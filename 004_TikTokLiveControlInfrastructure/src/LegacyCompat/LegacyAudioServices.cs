using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using TikTokLiveControl.Core.LegacyModels;
using TikTokLiveControl.Core.Services;

namespace TikTokLiveControl.Infrastructure.LegacyCompat;

public sealed record LegacyAudioRepairResult(bool Success, string Message, string OutputFile);

/// <summary>
/// Re-encodes an audio file with ffmpeg into data/fixed-audio as 44.1 kHz stereo MP3, with its
/// timing resampled and its loudness normalized. Each run is logged to logs/audio/repair.log.
/// </summary>
public sealed class LegacyAudioRepairService
{
    private readonly IAppLogger _logger;

    public LegacyAudioRepairService(IAppLogger logger)
    {
        _logger = logger;
    }

    public LegacyAudioRepairResult Repair(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return new LegacyAudioRepairResult(false, "音频文件不存在：" + path, string.Empty);
        }

        var ffmpeg = FfmpegTools.Find("ffmpeg");
        if (ffmpeg.Length == 0)
        {
            return new LegacyAudioRepairResult(false, "未找到 ffmpeg，请放入 tools 目录。", string.Empty);
        }

        var output = AppPaths.Resolve(Path.Combine("data", "fixed-audio", Path.GetFileNameWithoutExtension(path) + "_fixed.mp3"));
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        var (exitCode, errors) = FfmpegTools.RunAsync(ffmpeg, ["-hide_banner", "-nostdin", "-y", "-i", path, "-vn", "-af", "aresample=async=1:first_pts=0,loudnorm=I=-16:TP=-1.5:LRA=11", "-ar", "44100", "-ac", "2", "-c:a", "libmp3lame", "-b:a", "192k", output]).GetAwaiter().GetResult();
        Log($"repair input={path} output={output} exitCode={exitCode}{(exitCode == 0 ? string.Empty : Environment.NewLine + errors)}");
        return exitCode == 0
            ? new LegacyAudioRepairResult(true, "音频已修复为 44.1 kHz 立体声。", output)
            : new LegacyAudioRepairResult(false, "音频修复失败，请查看 logs/audio/repair.log。", string.Empty);
    }

    private void Log(string message)
    {
        try
        {
            var path = AppPaths.Resolve(Path.Combine("logs", "audio", "repair.log"));
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.AppendAllText(path, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} {message}{Environment.NewLine}");
        }
        catch (IOException ex)
        {
            _logger.Error("Audio repair log write failed.", ex);
        }
    }
}

public sealed record LegacyVoicePreviewResult(bool Success, bool MissingConfig, string Message, string PreviewFile);

/// <summary>
/// Makes a short sample of the task's AI voice with the text-to-speech service in the AI settings
/// (POST {MiniMaxBaseUrl}/v1/t2a_v2) and writes it under data/translated-audio.
/// </summary>
public sealed class LegacyVoicePreviewService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
    private readonly IAppLogger _logger;
    private readonly AiSettingsService _aiSettings;

    public LegacyVoicePreviewService(IAppLogger logger, AiSettingsService aiSettings, LegacyAudioTranslateJobService audioTranslateJobs)
    {
        _logger = logger;
        _aiSettings = aiSettings;
    }

    public async Task<LegacyVoicePreviewResult> GenerateAsync(LegacyTaskConfig config, CancellationToken cancellationToken)
    {
        var settings = await _aiSettings.LoadAsync(cancellationToken).ConfigureAwait(false);
        config.EnsureDefaults();
        var voiceId = string.IsNullOrWhiteSpace(config.AiVoice.VoiceId) ? settings.MiniMaxDefaultVoice : config.AiVoice.VoiceId;
        var missing = new[] { (settings.MiniMaxBaseUrl, "语音合成地址"), (settings.MiniMaxApiKey, "语音合成 API Key"), (voiceId, "音色 ID") }
            .Where(item => string.IsNullOrWhiteSpace(item.Item1)).Select(item => item.Item2).ToList();
        if (missing.Count > 0)
        {
            return new LegacyVoicePreviewResult(false, true, "请先在 AI 设置中填写：" + string.Join("、", missing), string.Empty);
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, settings.MiniMaxBaseUrl.TrimEnd('/') + "/v1/t2a_v2")
        {
            Content = JsonContent.Create(new
            {
                model = config.AiVoice.TtsModel,
                text = "你好，欢迎来到直播间，这是当前音色的试听。",
                stream = false,
                voice_setting = new { voice_id = voiceId, speed = config.AiVoice.TtsSpeed, vol = config.AiVoice.TtsVolume, pitch = (int)config.AiVoice.TtsPitch },
                audio_setting = new { sample_rate = 32000, format = "mp3", channel = 1 }
            })
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.MiniMaxApiKey);
        try
        {
            using var response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var body = JsonNode.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            var audio = body?["data"]?["audio"]?.GetValue<string>();
            if (!response.IsSuccessStatusCode || string.IsNullOrWhiteSpace(audio))
            {
                return new LegacyVoicePreviewResult(false, false, "试听生成失败：" + (body?["base_resp"]?["status_msg"]?.ToString() ?? response.ReasonPhrase), string.Empty);
            }

            var file = AppPaths.Resolve(Path.Combine("data", "translated-audio", $"preview-{DateTimeOffset.Now:yyyyMMddHHmmss}.mp3"));
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            await File.WriteAllBytesAsync(file, Convert.FromHexString(audio), cancellationToken).ConfigureAwait(false);
            return new LegacyVoicePreviewResult(true, false, "试听音频已生成。", file);
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException or FormatException)
        {
            _logger.Error("Voice preview failed.", ex);
            return new LegacyVoicePreviewResult(false, false, "试听生成失败：" + ex.Message, string.Empty);
        }
    }
}

/// <summary>
/// Composed by the task window and handed to the preview service; no translation job is started
/// through it.
/// </summary>
public sealed class LegacyAudioTranslateJobService
{
    public LegacyAudioTranslateJobService(IAppLogger logger)
    {
    }
}

/// <summary>
/// Composed by the task window and not called.
/// </summary>
public sealed class LegacyVoiceCloneService
{
    public LegacyVoiceCloneService(IAppLogger logger, AiSettingsService aiSettings)
    {
    }
}
