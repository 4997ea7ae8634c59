/*
 * Holds one configurable URL, defaulting to the seller shop site.
 */
namespace TikTokLiveControl.Core.Models;

public sealed class ShopEntryModel
{
    public string Url { get; set; } = "https://seller.tiktokglobalshop.com";
}
