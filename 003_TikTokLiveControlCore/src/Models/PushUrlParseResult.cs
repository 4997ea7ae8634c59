/*
 * Holds the result of splitting a push URL into its RTMP address and stream key. It also exposes a
 * masked form of the key for display.
 */
namespace TikTokLiveControl.Core.Models;

public sealed class PushUrlParseResult
{
    public bool Success { get; set; }
    public string RtmpUrl { get; set; } = string.Empty;
    public string StreamKey { get; set; } = string.Empty;
    /// <summary>
    /// Recomputed on every read, never stored. A key longer than 8 characters keeps its first and
    /// last 4: "123456789" becomes "1234****6789". Any key of 8 characters or fewer shows only
    /// "****", and a blank key gives "".
    /// </summary>
    public string StreamKeyMasked
    {
        get
        {
            if (string.IsNullOrWhiteSpace(StreamKey))
            {
                return string.Empty;
            }

            return StreamKey.Length > 8 ? $"{StreamKey[..4]}****{StreamKey[^4..]}" : "****";
        }
    }
    public string FullPushUrl { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string ErrorMessage { get; set; } = string.Empty;
    public List<string> ParseWarnings { get; set; } = [];
}
