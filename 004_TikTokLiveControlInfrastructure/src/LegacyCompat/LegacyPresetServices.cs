using System.Text.Json;
using TikTokLiveControl.Core.LegacyModels;
using TikTokLiveControl.Core.Models;
using TikTokLiveControl.Core.Services;

namespace TikTokLiveControl.Infrastructure.LegacyCompat;

/// <summary>
/// Translation presets in data/task-presets/audio-presets.json, one per name (ignoring case).
/// </summary>
public sealed class LegacyTaskPresetService
{
    private readonly IAppLogger _logger;

    public LegacyTaskPresetService(IAppLogger logger)
    {
        _logger = logger;
    }

    private static string FilePath => AppPaths.Resolve(Path.Combine("data", "task-presets", "audio-presets.json"));

    /// <summary>
    /// A missing or unreadable file reads as an empty list, so the next save overwrites an
    /// unreadable file with only the new record.
    /// </summary>
    public IReadOnlyList<LegacyAudioPresetRecord> LoadAudioPresets() => PresetFile.Load<List<LegacyAudioPresetRecord>>(FilePath, _logger) ?? [];

    public void SaveOrUpdateAudioPreset(LegacyAudioPresetRecord record)
    {
        // Any preset whose name matches ignoring case is dropped before the new one is added, so a
        // name that differs only in case still replaces the old entry. The saved record always
        // goes last.
        var presets = LoadAudioPresets().Where(item => !string.Equals(item.PresetName, record.PresetName, StringComparison.OrdinalIgnoreCase)).ToList();
        // The timestamp is written onto the caller's own record object.
        record.UpdatedAt = DateTimeOffset.Now;
        presets.Add(record);
        PresetFile.Save(FilePath, presets);
    }
}

/// <summary>
/// Voice presets in data/task-presets/voice-presets.json, one per voice id (ignoring case), and the
/// model lists in data/task-presets/model-catalog.json, built from the AI settings.
/// </summary>
public sealed class LegacyVoicePresetService
{
    private readonly IAppLogger _logger;

    public LegacyVoicePresetService(IAppLogger logger)
    {
        _logger = logger;
    }

    private static string VoiceFilePath => AppPaths.Resolve(Path.Combine("data", "task-presets", "voice-presets.json"));

    private static string CatalogFilePath => AppPaths.Resolve(Path.Combine("data", "task-presets", "model-catalog.json"));

    public IReadOnlyList<LegacyVoicePresetRecord> LoadVoicePresets() => PresetFile.Load<List<LegacyVoicePresetRecord>>(VoiceFilePath, _logger) ?? [];

    public void SaveOrUpdateVoicePreset(LegacyVoicePresetRecord record)
    {
        // Presets are replaced by voice id in the same way as by name above, but no timestamp is
        // set here.
        var presets = LoadVoicePresets().Where(item => !string.Equals(item.VoiceId, record.VoiceId, StringComparison.OrdinalIgnoreCase)).ToList();
        presets.Add(record);
        PresetFile.Save(VoiceFilePath, presets);
    }

    /// <summary>
    /// False when no preset has that voice id.
    /// </summary>
    public bool DeleteVoicePreset(string voiceId)
    {
        var presets = LoadVoicePresets().ToList();
        // Only the given id is trimmed; stored ids are compared as saved. When nothing matches,
        // the file is not rewritten.
        if (presets.RemoveAll(item => string.Equals(item.VoiceId, voiceId?.Trim(), StringComparison.OrdinalIgnoreCase)) == 0)
        {
            return false;
        }

        PresetFile.Save(VoiceFilePath, presets);
        return true;
    }

    public LegacyModelPresetCatalog LoadModelCatalog() => PresetFile.Load<LegacyModelPresetCatalog>(CatalogFilePath, _logger) ?? new LegacyModelPresetCatalog();

    /// <summary>
    /// Rebuilds the model lists from the AI settings alone and saves them.
    /// </summary>
    public LegacyModelPresetCatalog RefreshModelCatalog(AiGlobalSettingsModel settings)
    {
        // Starts from an empty catalog, so whatever was saved before is replaced rather than
        // merged.
        var catalog = new LegacyModelPresetCatalog();
        catalog.EnsureDefaults(settings);
        PresetFile.Save(CatalogFilePath, catalog);
        return catalog;
    }
}

internal static class PresetFile
{
    public static T? Load<T>(string path, IAppLogger logger) where T : class
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOptions.Default);
        }
        catch (JsonException ex)
        {
            logger.Error($"Preset file is unreadable: {path}", ex);
            return null;
        }
    }

    public static void Save<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing to a side file and then moving it over the target means a failed write leaves
        // the previous file intact rather than truncated.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(value, JsonOptions.Default));
        File.Move(path + ".tmp", path, overwrite: true);
    }
}
