/*
 * Decides whether saved push parameters must be refreshed before a start. TryGetBlockReason blocks
 * only when three things hold: the info is filled, its SourceDetail names one of the recognised
 * web page or API sources, and its UpdatedAt is not within the last 20 minutes. In that case it
 * returns true with a fixed message that starts with the BlockedByStaleStreamInfo code.
 */
namespace TikTokLiveControl.Core.Models;

public static class StreamInfoStartupGuard
{
    public const string BlockedByStaleStreamInfo = nameof(BlockedByStaleStreamInfo);

    private const string StaleStreamInfoMessage = "BlockedByStaleStreamInfo: 当前推流参数不是本次获取的有效参数，请先重新获取推流码后再启动。";

    private static TimeSpan MaxReusableWebStreamInfoAge => TimeSpan.FromMinutes(20);

    public static bool TryGetBlockReason(RtmpInfoModel? info, out string message)
    {
        message = string.Empty;
        // Null or unfilled info is never blocked by this guard.
        if (info is null || !info.IsFilled)
            return false;

        if (!IsKnownStaleWebSource(info.SourceMethod, info.SourceDetail))
            return false;

        if (IsFreshEnoughForCurrentStart(info.UpdatedAt))
            return false;

        message = StaleStreamInfoMessage;
        return true;
    }

    /// <summary>
    /// A null or empty detail never counts as a stale source. Otherwise any one of four
    /// case-insensitive URL fragment checks is enough.
    /// </summary>
    public static bool IsKnownStaleWebSource(string? sourceMethod, string? sourceDetail)
    {
        var combined = sourceDetail ?? string.Empty;
        if (combined.Length == 0)
            return false;

        return IsOldWebcastRoomEnter(combined) ||
               IsWebcastRoomInfo(combined) ||
               IsOldShopDashboard(combined) ||
               IsViewerLiveRoom(combined);
    }

    private static bool IsOldWebcastRoomEnter(string value)
    {
        return value.Contains("webcast/room/enter", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("webcast.tiktok.com/webcast/room/enter", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsOldShopDashboard(string value)
    {
        return value.Contains("shop.tiktok.com/streamer/live/product/dashboard", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("/streamer/live/product/dashboard", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsViewerLiveRoom(string value)
    {
        // Both fragments must appear, so a profile URL without "/live" does not match.
        return value.Contains("www.tiktok.com/@", StringComparison.OrdinalIgnoreCase) &&
               value.Contains("/live", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsWebcastRoomInfo(string value)
    {
        return value.Contains("webcast/room/info", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("webcast.tiktok.com/webcast/room/info", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A default timestamp counts as not fresh, so info with no recorded update time is treated as
    /// stale. For example, an update 25 minutes ago gives an age over 20 minutes and blocks, and a
    /// timestamp in the future gives a negative age and also blocks.
    /// </summary>
    private static bool IsFreshEnoughForCurrentStart(DateTimeOffset updatedAt)
    {
        if (updatedAt == default)
            return false;

        var age = DateTimeOffset.Now - updatedAt.ToLocalTime();
        return age >= TimeSpan.Zero && age <= MaxReusableWebStreamInfoAge;
    }
}
