namespace TikTokLiveControl.Core.Services.TaskLease;

/// <summary>Result of renewing a task lease; a terminal status means the task must stop.</summary>
public sealed record TaskLeaseRenewResult(
    TaskLeaseStatus Status,
    bool Renewed,
    DateTimeOffset? ExpiresAt,
    string Message,
    TimeSpan? RenewAfter = null,
    string? ErrorCode = null,
    string? RequestId = null)
{
    public bool IsTerminal => new TaskLeaseAcquireResult(Status, false, true, string.Empty, null, Message).IsTerminal;
}
