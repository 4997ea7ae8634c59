using TikTokLiveControl.Core.Models;
using TikTokLiveControl.Core.Services;
using TikTokLiveControl.Core.Services.Auth;
using TikTokLiveControl.Core.Services.TaskLease;

namespace TikTokLiveControl.Infrastructure.TaskLeases;

/// <summary>
/// Acquires, renews and releases streaming-task leases on the Auth V2 server with the session's
/// access token. The server's refusal codes map to TaskLeaseStatus; account-level refusals are
/// handed to the session.
/// </summary>
public sealed class TaskLeaseClient : ITaskLeaseClient
{
    private readonly AuthApiClient _api;
    private readonly AuthSessionManager _session;
    private readonly Func<AppSettings> _settingsAccessor;

    public TaskLeaseClient(AuthApiClient api, AuthSessionManager session, Func<AppSettings> settingsAccessor)
    {
        _api = api;
        _session = session;
        _settingsAccessor = settingsAccessor;
    }

    public async Task<TaskLeaseAcquireResult> AcquireAsync(string taskId, string clientInstanceId, CancellationToken cancellationToken = default)
    {
        // Only acquire checks for a server address; renew and release send regardless.
        if (!LicenseEndpointProvider.HasEndpoint(_settingsAccessor().ServerBaseUrl))
        {
            return TaskLeaseAcquireResult.PendingBackendContract("未配置账号服务器，任务授权无法获取。");
        }

        try
        {
            var lease = await SendAsync("/api/v2/task-leases/acquire", new { task_id = taskId, client_instance_id = clientInstanceId }, cancellationToken).ConfigureAwait(false);
            return new TaskLeaseAcquireResult(
                TaskLeaseStatus.Acquired,
                CanStart: true,
                LeaseEnforced: true,
                lease.LeaseId ?? string.Empty,
                lease.ExpiresAt,
                lease.Message ?? "任务授权已获取",
                RenewAfter(lease),
                lease.TtlSeconds,
                lease.ActiveCount,
                lease.MaxStreamingTasks);
        }
        catch (AuthApiException ex)
        {
            var status = await MapRejectionAsync(ex, cancellationToken).ConfigureAwait(false);
            // A refusal never lets the task start, and LeaseEnforced stays true so the refusal is
            // not read as "no lease needed".
            return new TaskLeaseAcquireResult(status, false, true, string.Empty, null, AuthApiClient.ToChineseError(ex.Code, ex.Message), ErrorCode: ex.Code, RequestId: ex.RequestId);
        }
    }

    public async Task<TaskLeaseRenewResult> RenewAsync(string taskId, string leaseId, CancellationToken cancellationToken = default)
    {
        try
        {
            var lease = await SendAsync("/api/v2/task-leases/renew", new { task_id = taskId, lease_id = leaseId }, cancellationToken).ConfigureAwait(false);
            return new TaskLeaseRenewResult(TaskLeaseStatus.Renewed, true, lease.ExpiresAt, lease.Message ?? "任务授权已续期", RenewAfter(lease));
        }
        catch (AuthApiException ex)
        {
            var status = await MapRejectionAsync(ex, cancellationToken).ConfigureAwait(false);
            return new TaskLeaseRenewResult(status, false, null, AuthApiClient.ToChineseError(ex.Code, ex.Message), ErrorCode: ex.Code, RequestId: ex.RequestId);
        }
    }

    public async Task ReleaseAsync(string taskId, string leaseId, string reason, CancellationToken cancellationToken = default)
    {
        // Send errors are not caught here; they reach the caller.
        await SendAsync("/api/v2/task-leases/release", new { task_id = taskId, lease_id = leaseId, reason }, cancellationToken).ConfigureAwait(false);
    }

    private async Task<LeaseBody> SendAsync(string path, object body, CancellationToken cancellationToken)
    {
        // The token is fetched on every call, so each request gets the session's current token.
        var accessToken = await _session.GetAccessTokenForProtectedApiAsync(cancellationToken).ConfigureAwait(false);
        return await _api.SendAsync<LeaseBody>(HttpMethod.Post, path, accessToken, body, cancellationToken).ConfigureAwait(false);
    }

    private async Task<TaskLeaseStatus> MapRejectionAsync(AuthApiException ex, CancellationToken cancellationToken)
    {
        // Codes are compared ignoring case. The network codes map to Error. An unlisted code
        // becomes Unauthorized when the exception is terminal or asks for a refresh, and Denied
        // otherwise.
        var status = ex.Code.ToUpperInvariant() switch
        {
            "TASK_LIMIT_REACHED" or "TASK_LIMIT_EXCEEDED" => TaskLeaseStatus.TaskLimitExceeded,
            "LEASE_EXPIRED" => TaskLeaseStatus.LeaseExpired,
            "LEASE_INVALID" or "LEASE_NOT_FOUND" or "LEASE_REVOKED" => TaskLeaseStatus.LeaseInvalid,
            "OWNERSHIP_MISMATCH" => TaskLeaseStatus.OwnershipMismatch,
            "SUBSCRIPTION_INACTIVE" or "SUBSCRIPTION_EXPIRED" or "LICENSE_EXPIRED" => TaskLeaseStatus.LicenseExpired,
            "DEVICE_DISABLED" or "DEVICE_BLOCKED" => TaskLeaseStatus.DeviceBlocked,
            "DEVICE_NOT_BOUND" or "DEVICE_REVOKED" or "DEVICE_REPLACED" or "DEVICE_MISMATCH" or "DEVICE_NOT_MATCHED" => TaskLeaseStatus.DeviceNotBound,
            "NETWORK_ERROR" or "TIMEOUT" or "INVALID_RESPONSE" => TaskLeaseStatus.Error,
            _ when ex.IsTerminal || ex.ShouldRefresh => TaskLeaseStatus.Unauthorized,
            _ => TaskLeaseStatus.Denied
        };

        // Only account-level refusals go to the session. Lease, limit and ownership refusals stay
        // with the task.
        if (status is TaskLeaseStatus.Unauthorized or TaskLeaseStatus.LicenseExpired or TaskLeaseStatus.DeviceBlocked or TaskLeaseStatus.DeviceNotBound)
        {
            await _session.HandleProtectedApiRejectedAsync(ex.Code, ex.Message, ex.RequestId, cancellationToken).ConfigureAwait(false);
        }

        return status;
    }

    private static TimeSpan? RenewAfter(LeaseBody lease)
    {
        // Without RenewAfterSeconds the lease is renewed at half its TTL, so a TTL of 60 gives 30
        // s. Integer division makes a TTL of 1 give 0. Zero, a negative value or no TTL at all
        // returns null, and the caller uses its own default.
        var seconds = lease.RenewAfterSeconds ?? (lease.TtlSeconds / 2);
        return seconds is > 0 ? TimeSpan.FromSeconds(seconds.Value) : null;
    }

    /// <summary>
    /// Fields missing from the response stay null.
    /// </summary>
    private sealed class LeaseBody
    {
        public string? LeaseId { get; set; }
        public DateTimeOffset? ExpiresAt { get; set; }
        public int? RenewAfterSeconds { get; set; }
        public int? TtlSeconds { get; set; }
        public int? ActiveCount { get; set; }
        public int? MaxStreamingTasks { get; set; }
        public string? Message { get; set; }
    }
}
