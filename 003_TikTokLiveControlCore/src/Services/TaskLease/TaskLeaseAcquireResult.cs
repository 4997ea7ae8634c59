/*
 * Holds the backend's answer to a task lease request: whether the task may start, whether the
 * lease is enforced, and the lease data used for later renewal and release. IsTerminal groups the
 * statuses that end a lease.
 */
using System;

namespace TikTokLiveControl.Core.Services.TaskLease;

/// <summary>授权任务租约获取结果。</summary>
/// <remarks>
/// 该结果用于表达授权后端是否允许当前任务启动，以及后续续约/释放所需的最小租约信息。
/// </remarks>
public sealed record TaskLeaseAcquireResult(
    TaskLeaseStatus Status,
    bool CanStart,
    bool LeaseEnforced,
    string LeaseId,
    DateTimeOffset? ExpiresAt,
    string Message,
    TimeSpan? RenewAfter = null,
    int? TtlSeconds = null,
    int? ActiveCount = null,
    int? MaxStreamingTasks = null,
    string? ErrorCode = null,
    string? RequestId = null)
{
    /// <summary>
    /// True for seven statuses, from an exceeded task limit to an unbound device.
    /// </summary>
    public bool IsTerminal => Status is TaskLeaseStatus.TaskLimitExceeded or TaskLeaseStatus.LeaseExpired or TaskLeaseStatus.LeaseInvalid or TaskLeaseStatus.Unauthorized or TaskLeaseStatus.LicenseExpired or TaskLeaseStatus.DeviceBlocked or TaskLeaseStatus.DeviceNotBound;

    /// <summary>
    /// Lets the task start with no lease enforced and an empty lease id.
    /// </summary>
    public static TaskLeaseAcquireResult Disabled(string message) => new(
        TaskLeaseStatus.Disabled,
        CanStart: true,
        LeaseEnforced: false,
        LeaseId: string.Empty,
        ExpiresAt: null,
        Message: message);

    /// <summary>
    /// Blocks the start while still marking the lease as enforced, with an empty lease id.
    /// </summary>
    public static TaskLeaseAcquireResult PendingBackendContract(string message) => new(
        TaskLeaseStatus.PendingBackendContract,
        CanStart: false,
        LeaseEnforced: true,
        LeaseId: string.Empty,
        ExpiresAt: null,
        Message: message);
}
