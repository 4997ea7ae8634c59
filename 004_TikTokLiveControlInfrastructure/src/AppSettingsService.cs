using System.Text.Json;
using TikTokLiveControl.Core.Models;
using TikTokLiveControl.Core.Services;

namespace TikTokLiveControl.Infrastructure;

/// <summary>
/// Keeps config/appsettings.json. A missing file is written with the defaults; a broken one is
/// logged and left as it is, and the defaults are used.
/// </summary>
public sealed class AppSettingsService : IAppSettingsService
{
    private readonly IAppLogger _logger;

    public AppSettingsService(IAppLogger logger)
    {
        _logger = logger;
    }

    public AppSettings Settings { get; private set; } = new();

    public static string FilePath => AppPaths.Resolve(Path.Combine("config", "appsettings.json"));

    public async Task<AppSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(FilePath))
        {
            Settings = new AppSettings();
            await SaveAsync(Settings, cancellationToken).ConfigureAwait(false);
            return Settings;
        }

        try
        {
            var text = await File.ReadAllTextAsync(FilePath, cancellationToken).ConfigureAwait(false);
            Settings = JsonSerializer.Deserialize<AppSettings>(text, JsonOptions.Default) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            _logger.Error($"Settings file is unreadable, defaults are used: {FilePath}", ex);
            Settings = new AppSettings();
        }

        return Settings;
    }

    public async Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default)
    {
        Settings = settings;
        await AppPaths.WriteAllTextAtomicAsync(FilePath, JsonSerializer.Serialize(settings, JsonOptions.Default), cancellationToken).ConfigureAwait(false);
    }
}
