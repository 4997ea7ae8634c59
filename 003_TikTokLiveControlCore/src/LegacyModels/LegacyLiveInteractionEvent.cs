/*
 * A flat record of one live-room interaction. It carries the task, account and room it belongs to,
 * the sender, and fields for comment text, gift counts and like counts. Which fields matter
 * depends on EventType or RawType.
 */
namespace TikTokLiveControl.Core.LegacyModels;

public sealed class LegacyLiveInteractionEvent
{
    public string TaskId { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string UniqueId { get; set; } = string.Empty;
    public string RoomId { get; set; } = string.Empty;
    public string EventType { get; set; } = string.Empty;
    public string RawType { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public string UserUniqueId { get; set; } = string.Empty;
    public string Nickname { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public string CommentId { get; set; } = string.Empty;
    public string MessageId { get; set; } = string.Empty;
    public string GiftName { get; set; } = string.Empty;
    public int GiftCount { get; set; }
    public int DiamondCount { get; set; }
    public int LikeCount { get; set; }
    public bool IsFinalGift { get; set; }
    /// <summary>
    /// Defaults to "TikTokLive" unless the producer sets another source.
    /// </summary>
    public string Source { get; set; } = "TikTokLive";
    /// <summary>
    /// Defaults to the local time at construction, not the time the event happened.
    /// </summary>
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.Now;
}
