using System.Collections.Concurrent;
using TikTokLiveControl.Core.Services;
using TikTokLiveControl.Core.Services.TaskLease;

namespace TikTokLiveControl.Infrastructure.TaskLeases;

/// <summary>
/// Holds the lease of each running task and renews it in the background. A terminal renew answer
/// drops the lease and raises TerminalRenewFailed, whose handler stops the task.
/// </summary>
public sealed class TaskLeaseManager
{
    private static readonly TimeSpan DefaultRenewAfter = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan RetryAfter = TimeSpan.FromSeconds(5);
    private readonly ITaskLeaseClient _client;
    private readonly IAppLogger _logger;
    /// <summary>
    /// Task ids are matched ignoring case.
    /// </summary>
    private readonly ConcurrentDictionary<string, HeldLease> _leases = new(StringComparer.OrdinalIgnoreCase);

    public TaskLeaseManager(ITaskLeaseClient client, IAppLogger logger)
    {
        _client = client;
        _logger = logger;
    }

    public event Func<string, TaskLeaseRenewResult, CancellationToken, Task>? TerminalRenewFailed;

    /// <summary>
    /// There is one id per manager instance, sent with every acquire.
    /// </summary>
    public string ClientInstanceId { get; } = Guid.NewGuid().ToString("N");

    public async Task<TaskLeaseAcquireResult> AcquireAsync(string taskId, CancellationToken cancellationToken = default)
    {
        // Any lease still held for this task is released first, so a new acquire never leaves two
        // renew loops running for it.
        await ReleaseAsync(taskId, TaskLeaseReleaseReasons.StartFailed, cancellationToken).ConfigureAwait(false);
        var result = await _client.AcquireAsync(taskId, ClientInstanceId, cancellationToken).ConfigureAwait(false);
        _logger.Info($"TaskLease acquire. TaskId={taskId} Status={result.Status} CanStart={result.CanStart} Message={result.Message}");
        // A lease is kept and renewed only when the server enforces leases and returned an id.
        // Otherwise the result is returned with nothing held.
        if (result.CanStart && result.LeaseEnforced && !string.IsNullOrWhiteSpace(result.LeaseId))
        {
            var lease = new HeldLease(result.LeaseId, new CancellationTokenSource());
            _leases[taskId] = lease;
            // The loop is not awaited; it logs its own failures.
            _ = RenewLoopAsync(taskId, lease, result.RenewAfter ?? DefaultRenewAfter);
        }

        return result;
    }

    public async Task ReleaseAsync(string taskId, string reason, CancellationToken cancellationToken = default)
    {
        if (!_leases.TryRemove(taskId, out var lease))
        {
            return;
        }

        // Renewal is cancelled before the server release, so the loop cannot renew a lease that is
        // being given back.
        lease.Renewal.Cancel();
        try
        {
            await _client.ReleaseAsync(taskId, lease.LeaseId, reason, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.Error($"TaskLease release failed. TaskId={taskId} Reason={reason}", ex);
        }
    }

    public Task ReleaseAllForShutdownAsync(CancellationToken cancellationToken = default)
    {
        // The keys are copied first because each ReleaseAsync removes its entry.
        return Task.WhenAll(_leases.Keys.ToList().Select(taskId => ReleaseAsync(taskId, TaskLeaseReleaseReasons.AppExit, cancellationToken)));
    }

    private async Task RenewLoopAsync(string taskId, HeldLease lease, TimeSpan delay)
    {
        var token = lease.Renewal.Token;
        try
        {
            while (true)
            {
                await Task.Delay(delay, token).ConfigureAwait(false);
                var result = await _client.RenewAsync(taskId, lease.LeaseId, token).ConfigureAwait(false);
                if (result.Renewed)
                {
                    delay = result.RenewAfter ?? DefaultRenewAfter;
                    continue;
                }

                if (!result.IsTerminal)
                {
                    _logger.Info($"TaskLease renew failed, retrying. TaskId={taskId} Status={result.Status} Message={result.Message}");
                    // Non-terminal failures are retried every 5 s with no limit, until a renew
                    // succeeds, a terminal answer comes or the lease is released.
                    delay = RetryAfter;
                    continue;
                }

                // The entry is removed only if it still holds this lease, so a newer lease
                // acquired for the same task is kept.
                _leases.TryRemove(new KeyValuePair<string, HeldLease>(taskId, lease));
                if (TerminalRenewFailed is { } handler)
                {
                    // The handler gets no token, so stopping the task is not cut short by a
                    // cancellation.
                    await handler(taskId, result, CancellationToken.None).ConfigureAwait(false);
                }

                return;
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _logger.Error($"TaskLease renew loop failed. TaskId={taskId}", ex);
        }
    }

    private sealed record HeldLease(string LeaseId, CancellationTokenSource Renewal);
}
