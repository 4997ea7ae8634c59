/*
 * Carries the outcome of a room id lookup: a success flag, the id, where it was found, and an
 * error or a raw summary.
 */
namespace TikTokLiveControl.Core.Models;

public sealed class RoomIdResult
{
    public bool Success { get; set; }
    public string RoomId { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string SourcePath { get; set; } = string.Empty;
    public string ErrorMessage { get; set; } = string.Empty;
    public string RawSummary { get; set; } = string.Empty;

    /// <summary>
    /// Builds a failed result with only the error message set, leaving the other strings empty.
    /// </summary>
    public static RoomIdResult Fail(string errorMessage)
    {
        return new RoomIdResult
        {
            Success = false,
            ErrorMessage = errorMessage
        };
    }
}
