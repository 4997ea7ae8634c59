using System.Text.Json;
using TikTokLiveControl.Core.Models;
using TikTokLiveControl.Core.Services;

namespace TikTokLiveControl.Infrastructure;

/// <summary>
/// Keeps the whole AppDataStore in the file AppSettings.DatabasePath names. Each load returns a new
/// object. A broken file is copied aside before an empty store is returned, so a later save does
/// not lose it.
/// </summary>
public sealed class AppDataRepository : IAppDataRepository
{
    private readonly IAppSettingsService _settings;
    private readonly IAppLogger _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly SemaphoreSlim _updateGate = new(1, 1);

    public AppDataRepository(IAppSettingsService settings, IAppLogger logger)
    {
        _settings = settings;
        _logger = logger;
    }

    private string FilePath => AppPaths.Resolve(_settings.Settings.DatabasePath);

    public async Task<AppDataStore> LoadAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!File.Exists(FilePath))
            {
                return new AppDataStore();
            }

            try
            {
                var text = await File.ReadAllTextAsync(FilePath, cancellationToken).ConfigureAwait(false);
                return JsonSerializer.Deserialize<AppDataStore>(text, JsonOptions.Default) ?? new AppDataStore();
            }
            catch (JsonException ex)
            {
                var backup = $"{FilePath}.broken-{DateTimeOffset.Now:yyyyMMddHHmmss}";
                File.Copy(FilePath, backup, overwrite: true);
                _logger.Error($"Data file is unreadable, an empty store is used; the file was copied to {backup}", ex);
                return new AppDataStore();
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveAsync(AppDataStore data, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await AppPaths.WriteAllTextAtomicAsync(FilePath, JsonSerializer.Serialize(data, JsonOptions.Default), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task UpdateAsync(Action<AppDataStore> change, CancellationToken cancellationToken = default)
    {
        await _updateGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var store = await LoadAsync(cancellationToken).ConfigureAwait(false);
            change(store);
            await SaveAsync(store, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _updateGate.Release();
        }
    }
}
