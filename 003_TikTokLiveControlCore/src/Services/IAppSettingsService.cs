/*
 * Settings exposes an AppSettings instance alongside asynchronous load and save methods that take
 * a cancellation token.
 */
using TikTokLiveControl.Core.Models;

namespace TikTokLiveControl.Core.Services;

public interface IAppSettingsService
{
    AppSettings Settings { get; }
    Task<AppSettings> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default);
}
