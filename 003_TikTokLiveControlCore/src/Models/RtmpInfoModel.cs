/*
 * Holds the RTMP push parameters for an account, where they came from and any parse warnings, and
 * answers whether they are filled, complete or usable for starting a stream. EnsureDefaults
 * restores null properties so the computed checks can read them. The checks differ in what they
 * require: IsFilled needs any one of four fields, IsComplete needs RtmpUrl, StreamKey and RoomId
 * with no blocking warning, and CanStartStreaming drops the RoomId requirement.
 */
namespace TikTokLiveControl.Core.Models;

public sealed class RtmpInfoModel
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string? AccountId { get; set; }
    public string RtmpUrl { get; set; } = string.Empty;
    public string StreamKey { get; set; } = string.Empty;
    public string RoomId { get; set; } = string.Empty;
    public string Remark { get; set; } = string.Empty;
    public string SourceMethod { get; set; } = "ManualFallback";
    public string SourceDetail { get; set; } = string.Empty;
    public string RawJsonSummary { get; set; } = string.Empty;
    public List<string> ParseWarnings { get; set; } = new();
    public string FullPushUrl { get; set; } = string.Empty;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.Now;

    /// <summary>
    /// Only a blank AccountId is filled in, so an existing binding is never overwritten by the
    /// argument.
    /// </summary>
    public void EnsureDefaults(string? accountId = null)
    {
        if (string.IsNullOrWhiteSpace(Id))
            Id = Guid.NewGuid().ToString("N");

        if (!string.IsNullOrWhiteSpace(accountId) && string.IsNullOrWhiteSpace(AccountId))
            AccountId = accountId;

        RtmpUrl ??= string.Empty;
        StreamKey ??= string.Empty;
        RoomId ??= string.Empty;
        Remark ??= string.Empty;
        // A blank SourceMethod becomes a fixed placeholder label, which differs from the
        // "ManualFallback" default set at construction.
        SourceMethod = string.IsNullOrWhiteSpace(SourceMethod) ? "未获取" : SourceMethod;
        SourceDetail ??= string.Empty;
        RawJsonSummary ??= string.Empty;
        FullPushUrl ??= string.Empty;
        // ParseWarnings has to be non-null here because HasBlockingParseWarning enumerates it.
        ParseWarnings ??= new List<string>();
    }

    public bool IsFilled =>
        !string.IsNullOrWhiteSpace(RtmpUrl) ||
        !string.IsNullOrWhiteSpace(StreamKey) ||
        !string.IsNullOrWhiteSpace(RoomId) ||
        !string.IsNullOrWhiteSpace(FullPushUrl);

    /// <summary>
    /// A warning blocks only if it contains one of the missing-entry or missing-key markers tested
    /// in IsBlockingParseWarning; any other warning is informational.
    /// </summary>
    public bool HasBlockingParseWarning =>
        ParseWarnings.Any(IsBlockingParseWarning);

    public bool IsComplete =>
        !string.IsNullOrWhiteSpace(RtmpUrl) &&
        !string.IsNullOrWhiteSpace(StreamKey) &&
        !string.IsNullOrWhiteSpace(RoomId) &&
        !HasBlockingParseWarning;

    /// <summary>
    /// True when the combined URL is the only push data, for example FullPushUrl set while RtmpUrl
    /// and StreamKey are blank, whatever RoomId holds.
    /// </summary>
    public bool HasOnlyFullPushUrl =>
        string.IsNullOrWhiteSpace(RtmpUrl) &&
        string.IsNullOrWhiteSpace(StreamKey) &&
        !string.IsNullOrWhiteSpace(FullPushUrl);

    public bool CanStartStreaming =>
        !string.IsNullOrWhiteSpace(RtmpUrl) &&
        !string.IsNullOrWhiteSpace(StreamKey) &&
        !HasBlockingParseWarning;

    private static bool IsBlockingParseWarning(string? warning)
    {
        if (string.IsNullOrWhiteSpace(warning))
            return false;

        return warning.Contains("缺少 RTMP", StringComparison.OrdinalIgnoreCase) ||
               warning.Contains("缺少RTMP", StringComparison.OrdinalIgnoreCase) ||
               warning.Contains("缺少推流地址", StringComparison.OrdinalIgnoreCase) ||
               warning.Contains("缺少直播密钥", StringComparison.OrdinalIgnoreCase) ||
               warning.Contains("缺少密钥", StringComparison.OrdinalIgnoreCase) ||
               warning.Contains("RTMP entry missing", StringComparison.OrdinalIgnoreCase) ||
               warning.Contains("stream key missing", StringComparison.OrdinalIgnoreCase);
    }

    public string ToCopyText()
    {
        // The three labelled lines are always written, even when their values are empty. The full
        // push URL line is added only when it is present.
        var lines = new List<string>
        {
            "RTMP入口：" + RtmpUrl,
            "直播密钥：" + StreamKey,
            "RoomId：" + RoomId
        };

        if (!string.IsNullOrWhiteSpace(FullPushUrl))
            lines.Add("完整PushUrl：" + FullPushUrl);

        return string.Join(Environment.NewLine, lines);
    }
}
