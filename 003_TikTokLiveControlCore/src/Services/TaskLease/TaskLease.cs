/*
 * Lease status codes, release reason labels and a client contract that acquires, renews and
 * releases a lease per task. Renew and release take a lease id alongside the task id.
 */
namespace TikTokLiveControl.Core.Services.TaskLease;

public enum TaskLeaseStatus
{
    Disabled = 0,
    PendingBackendContract = 1,
    Acquired = 2,
    Renewed = 3,
    Released = 4,
    AuthRequired = 5,
    SubscriptionInactive = 6,
    DeviceUnavailable = 7,
    TaskLimitReached = 8,
    Denied = 9,
    Expired = 10,
    Revoked = 11,
    NotFound = 12,
    OwnershipMismatch = 13,
    Error = 14,
    /// <summary>
    /// Aliases share numbers, for example LeaseInvalid with NotFound (12). DeviceNotBound is a new
    /// value, 15.
    /// </summary>
    TaskLimitExceeded = TaskLimitReached,
    LeaseExpired = Expired,
    LeaseInvalid = NotFound,
    Unauthorized = AuthRequired,
    LicenseExpired = SubscriptionInactive,
    DeviceBlocked = DeviceUnavailable,
    DeviceNotBound = 15
}

public static class TaskLeaseReleaseReasons
{
    /// <summary>
    /// Lowercase snake_case literals, in contrast to the nameof-based sets elsewhere.
    /// </summary>
    public const string UserStop = "user_stop";
    public const string StartFailed = "start_failed";
    public const string AppExit = "app_exit";
}

public interface ITaskLeaseClient
{
    Task<TaskLeaseAcquireResult> AcquireAsync(string taskId, string clientInstanceId, CancellationToken cancellationToken = default);
    Task<TaskLeaseRenewResult> RenewAsync(string taskId, string leaseId, CancellationToken cancellationToken = default);
    Task ReleaseAsync(string taskId, string leaseId, string reason, CancellationToken cancellationToken = default);
}
