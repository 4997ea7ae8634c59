/*
 * Carries the outcome of a stream key fetch: the parsed push info, a raw summary, warnings and a
 * cached payload.
 */
namespace TikTokLiveControl.Core.Models;

public sealed class StreamKeyResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public RtmpInfoModel Info { get; set; } = new();
    public string RawJsonSummary { get; set; } = string.Empty;
    public List<string> Warnings { get; set; } = new();
    public string CachedPayload { get; set; } = string.Empty;

    /// <summary>
    /// Fail sets only Success and Message. Info stays a fresh empty RtmpInfoModel rather than null.
    /// </summary>
    public static StreamKeyResult Fail(string message)
    {
        return new StreamKeyResult
        {
            Success = false,
            Message = message
        };
    }
}
