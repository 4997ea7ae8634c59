using TikTokLiveControl.Core.Models;

namespace TikTokLiveControl.Core.LegacyModels;

/// <summary>
/// A saved translation setup: the audio files and the ASR, translation and voice settings of a
/// task's audio section, under a preset name.
/// </summary>
public sealed class LegacyAudioPresetRecord
{
    public string PresetName { get; set; } = string.Empty;
    public string AudioPath { get; set; } = string.Empty;
    public string TranslatedAudioPath { get; set; } = string.Empty;
    public string TranslationInputMode { get; set; } = "Audio";
    public string TranslationAsrModel { get; set; } = string.Empty;
    public string TranslationAsrLanguage { get; set; } = string.Empty;
    public string TranslationTargetLanguage { get; set; } = string.Empty;
    public string TranslationLlmModel { get; set; } = string.Empty;
    public string TranslationTtsModel { get; set; } = string.Empty;
    public string TranslationVoiceId { get; set; } = string.Empty;
    public double TranslationTtsSpeed { get; set; } = 1.0;
    public double TranslationTtsVolume { get; set; } = 1.0;
    public double TranslationTtsPitch { get; set; }
    public string TranslationProsodyMode { get; set; } = "Balanced";
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.Now;

    public static LegacyAudioPresetRecord FromConfig(LegacyTaskConfig config)
    {
        config.EnsureDefaults();
        var audio = config.Audio;
        return new LegacyAudioPresetRecord
        {
            PresetName = audio.TranslationPresetName,
            AudioPath = audio.AudioPath,
            TranslatedAudioPath = audio.TranslatedAudioPath,
            TranslationInputMode = audio.TranslationInputMode,
            TranslationAsrModel = audio.TranslationAsrModel,
            TranslationAsrLanguage = audio.TranslationAsrLanguage,
            TranslationTargetLanguage = audio.TranslationTargetLanguage,
            TranslationLlmModel = audio.TranslationLlmModel,
            TranslationTtsModel = audio.TranslationTtsModel,
            TranslationVoiceId = audio.TranslationVoiceId,
            TranslationTtsSpeed = audio.TranslationTtsSpeed,
            TranslationTtsVolume = audio.TranslationTtsVolume,
            TranslationTtsPitch = audio.TranslationTtsPitch,
            TranslationProsodyMode = audio.TranslationProsodyMode
        };
    }
}

public sealed class LegacyVoicePresetRecord
{
    public string VoiceId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
}

/// <summary>
/// The model names offered in the task window's model boxes.
/// </summary>
public sealed class LegacyModelPresetCatalog
{
    public List<string> AsrModels { get; set; } = [];
    public List<string> TranslateModels { get; set; } = [];
    public List<string> TtsModels { get; set; } = [];
    public List<string> LlmModels { get; set; } = [];

    /// <summary>
    /// Adds the models the AI settings list after the ones already here: trimmed, no blanks, no
    /// repeats (ignoring case).
    /// </summary>
    public void EnsureDefaults(AiGlobalSettingsModel settings)
    {
        settings.EnsureDefaults();
        AsrModels = Merge(AsrModels, settings.AIAvailableAliAsrModels);
        TranslateModels = Merge(TranslateModels, settings.AIAvailableTranslationLlmModels);
        TtsModels = Merge(TtsModels, settings.AIAvailableMiniMaxTtsModels);
        LlmModels = Merge(LlmModels, settings.AIAvailableOpenAiCompatibleLlmModels.Concat(settings.AIAvailableAliLlmModels));
    }

    private static List<string> Merge(IEnumerable<string>? current, IEnumerable<string> added)
    {
        return (current ?? []).Concat(added)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
