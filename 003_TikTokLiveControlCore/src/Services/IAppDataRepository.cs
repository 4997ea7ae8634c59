using TikTokLiveControl.Core.Models;

namespace TikTokLiveControl.Core.Services;

/// <summary>
/// The whole store is loaded and saved in one piece, with no partial update.
/// </summary>
public interface IAppDataRepository
{
    Task<AppDataStore> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(AppDataStore data, CancellationToken cancellationToken = default);
}
