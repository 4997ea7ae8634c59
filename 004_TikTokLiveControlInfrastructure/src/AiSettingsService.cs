using System.Text.Json;
using TikTokLiveControl.Core.Models;
using TikTokLiveControl.Core.Services;

namespace TikTokLiveControl.Infrastructure;

/// <summary>
/// Keeps the global AI settings (model services, keys, model lists) in data/ai-settings.json. Each
/// load returns a new object with defaults filled in; a missing or broken file gives the defaults.
/// </summary>
public sealed class AiSettingsService
{
    private readonly IAppLogger _logger;

    public AiSettingsService(IAppLogger logger)
    {
        _logger = logger;
    }

    private static string FilePath => AppPaths.Resolve(Path.Combine("data", "ai-settings.json"));

    public async Task<AiGlobalSettingsModel> LoadAsync(CancellationToken cancellationToken = default)
    {
        var settings = new AiGlobalSettingsModel();
        if (File.Exists(FilePath))
        {
            try
            {
                var text = await File.ReadAllTextAsync(FilePath, cancellationToken).ConfigureAwait(false);
                settings = JsonSerializer.Deserialize<AiGlobalSettingsModel>(text, JsonOptions.Default) ?? settings;
            }
            catch (JsonException ex)
            {
                _logger.Error("AI settings file is unreadable, defaults are used.", ex);
            }
        }

        settings.EnsureDefaults();
        return settings;
    }

    public async Task SaveAsync(AiGlobalSettingsModel settings, CancellationToken cancellationToken = default)
    {
        settings.EnsureDefaults();
        await AppPaths.WriteAllTextAtomicAsync(FilePath, JsonSerializer.Serialize(settings, JsonOptions.Default), cancellationToken).ConfigureAwait(false);
        _logger.Info("AI settings saved.");
    }
}
