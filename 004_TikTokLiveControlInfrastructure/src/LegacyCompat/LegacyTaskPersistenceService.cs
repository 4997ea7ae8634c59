using System.Text.Json;
using TikTokLiveControl.Core.LegacyModels;
using TikTokLiveControl.Core.Models;
using TikTokLiveControl.Core.Services;

namespace TikTokLiveControl.Infrastructure.LegacyCompat;

/// <summary>
/// Keeps the live tasks in data/tasks.json in their saved form, LegacyStreamTaskSaveDto.
/// </summary>
public sealed class LegacyTaskPersistenceService
{
    private readonly IAppDataRepository _repository;
    private readonly IAppLogger _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public LegacyTaskPersistenceService(IAppDataRepository repository, IAppLogger logger)
    {
        _repository = repository;
        _logger = logger;
    }

    private static string FilePath => AppPaths.Resolve(Path.Combine("data", "tasks.json"));

    public async Task<IReadOnlyList<LiveTaskModel>> LoadAsync(CancellationToken cancellationToken = default)
    {
        // One gate covers both load and save, so within this instance a load never runs while a
        // save is writing the same file.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!File.Exists(FilePath))
            {
                return [];
            }

            var text = await File.ReadAllTextAsync(FilePath, cancellationToken).ConfigureAwait(false);
            // A file that holds JSON null loads as an empty list, the same as a missing file.
            var saved = JsonSerializer.Deserialize<List<LegacyStreamTaskSaveDto>>(text, JsonOptions.Default) ?? [];
            return saved.Select(dto => dto.ToTask()).ToList();
        }
        catch (JsonException ex)
        {
            // The unreadable file is copied aside before an empty list is returned, so a later
            // save cannot replace the only copy. The name has one-second resolution, so two
            // failures in the same second share one backup.
            var backup = $"{FilePath}.broken-{DateTimeOffset.Now:yyyyMMddHHmmss}";
            File.Copy(FilePath, backup, overwrite: true);
            _logger.Error($"Task file is unreadable, no task is loaded; the file was copied to {backup}", ex);
            return [];
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveAsync(IEnumerable<LiveTaskModel> tasks, CancellationToken cancellationToken = default)
    {
        // Tasks are converted before the gate is taken, so a conversion that throws never holds
        // the gate.
        var saved = tasks.Select(LegacyStreamTaskSaveDto.FromTask).ToList();
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await AppPaths.WriteAllTextAtomicAsync(FilePath, JsonSerializer.Serialize(saved, JsonOptions.Default), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }
}
