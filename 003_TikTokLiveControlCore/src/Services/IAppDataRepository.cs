using TikTokLiveControl.Core.Models;

namespace TikTokLiveControl.Core.Services;

/// <summary>
/// The whole store is loaded and saved in one piece, with no partial update.
/// </summary>
public interface IAppDataRepository
{
    Task<AppDataStore> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(AppDataStore data, CancellationToken cancellationToken = default);

    /// <summary>
    /// Loads, changes and saves the store under one lock, so a change saved meanwhile by another
    /// caller is not overwritten.
    /// </summary>
    Task UpdateAsync(Action<AppDataStore> change, CancellationToken cancellationToken = default);
}
