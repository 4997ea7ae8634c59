/*
 * Per-task settings for automatic replies to live-room events. Comments, gifts, follows, shares,
 * room entries and likes each have the same group of an enable switch, a prompt and a cooldown in
 * seconds. Gifts add a diamond threshold, entries add a batch size and a batch window, and likes
 * add a minimum count. Global limits cap reply length and queue size, and an optional per-user
 * dedup window applies across events.
 */
namespace TikTokLiveControl.Core.Models;

public sealed class TaskEventReplySettings
{
    public bool EnableAiEventReply { get; set; }
    public string SystemPrompt { get; set; } = string.Empty;
    public string ReplyStrategy { get; set; } = "旧版事件回复策略";
    public int MaxReplyChars { get; set; } = 50;
    public int MaxQueueSize { get; set; } = 10;

    public bool ReplyComments { get; set; } = true;
    public string CommentPrompt { get; set; } = string.Empty;
    public int CommentCooldownSeconds { get; set; } = 30;

    public bool ThankGifts { get; set; } = true;
    public int GiftThresholdDiamonds { get; set; }
    public string GiftPrompt { get; set; } = string.Empty;
    public int GiftCooldownSeconds { get; set; } = 30;

    public bool WelcomeFollows { get; set; } = true;
    public string FollowPrompt { get; set; } = string.Empty;
    public int FollowCooldownSeconds { get; set; } = 30;

    public bool ThankShares { get; set; }
    public string SharePrompt { get; set; } = string.Empty;
    public int ShareCooldownSeconds { get; set; } = 30;

    public bool WelcomeEnter { get; set; }
    public int JoinMode { get; set; }
    public string EnterPrompt { get; set; } = string.Empty;
    public int JoinCooldownSeconds { get; set; } = 30;
    public int JoinBatchSize { get; set; } = 5;
    public int JoinBatchWindowSeconds { get; set; } = 15;

    public bool ThankLikes { get; set; }
    public int LikeMode { get; set; }
    public string LikePrompt { get; set; } = string.Empty;
    public int LikeCooldownSeconds { get; set; } = 30;
    public int MinLikeCount { get; set; } = 50;

    public bool DeduplicateSameUser { get; set; } = true;
    /// <summary>
    /// Defaults to 10 seconds and is paired with DeduplicateSameUser.
    /// </summary>
    public int UserDedupSeconds { get; set; } = 10;
}
