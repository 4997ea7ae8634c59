using TikTokLiveControl.Core.Services;

namespace TikTokLiveControl.Infrastructure;

/// <summary>
/// Composed at start-up; the shop entry address is read from the settings by its users.
/// </summary>
public sealed class ShopEntryService
{
    public ShopEntryService(IAppSettingsService settings)
    {
    }
}
