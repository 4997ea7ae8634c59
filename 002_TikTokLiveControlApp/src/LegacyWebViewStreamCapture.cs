/*
 * Event argument and result types for stream info captured from a web view, carried with its
 * account, source URI and a raw summary, and for a username found on a page. The capture result
 * starts with an empty stream info and empty strings, so callers never see null in those fields.
 */
using System;
using TikTokLiveControl.Core.LegacyModels;

namespace TikTokLiveControl.App;

public sealed class LegacyWebViewStreamInfoCapturedEventArgs : EventArgs
{
    public LegacyWebViewStreamInfoCapturedEventArgs(
        string accountId,
        LegacyStreamInfo streamInfo,
        string sourceUri,
        string rawSummary)
    {
        AccountId = accountId;
        StreamInfo = streamInfo;
        SourceUri = sourceUri;
        RawSummary = rawSummary;
    }

    public string AccountId { get; }

    public LegacyStreamInfo StreamInfo { get; }

    public string SourceUri { get; }

    public string RawSummary { get; }
}

public sealed class LegacyWebViewUsernameFoundEventArgs : EventArgs
{
    public LegacyWebViewUsernameFoundEventArgs(string username, string sourceUri)
    {
        Username = username;
        SourceUri = sourceUri;
    }

    public string Username { get; }

    public string SourceUri { get; }
}

public sealed class LegacyWebViewCaptureResult
{
    public bool Success { get; set; }

    public LegacyStreamInfo StreamInfo { get; set; } = new();

    public string SourceUri { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Builds a failed result with only the message set; StreamInfo and SourceUri keep their empty
    /// defaults.
    /// </summary>
    public static LegacyWebViewCaptureResult Fail(string message)
        => new() { Success = false, Message = message };
}
