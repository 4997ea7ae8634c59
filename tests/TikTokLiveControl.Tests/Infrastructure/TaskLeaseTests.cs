using TikTokLiveControl.Core.Models;
using TikTokLiveControl.Core.Services.Auth;
using TikTokLiveControl.Core.Services.TaskLease;
using TikTokLiveControl.Infrastructure.TaskLeases;

namespace TikTokLiveControl.Tests.Infrastructure;

public class TaskLeaseTests
{
    private static readonly AuthDeviceIdentity Device = new("dev-1", "inst-1", "fp", "pc", "os", "1.1.142");

    /// <summary>
    /// A signed-in session against the test server, as AppServices joins it.
    /// </summary>
    private static async Task<TaskLeaseManager> CreateManagerAsync(TestHttpServer server, AppSettings settings)
    {
        var logger = new TestLogger();
        var api = new AuthApiClient(() => settings, logger);
        var session = new AuthSessionManager(() => settings, api, new InMemoryAuthTokenStore(), () => Device, new AuthHeartbeatService(logger), logger);
        await session.LoginAsync("u@example.test", "pw", false);
        return new TaskLeaseManager(new TaskLeaseClient(api, session, () => settings), logger);
    }

    /// <summary>
    /// Sign-in routes that every test server in this class shares.
    /// </summary>
    private static (int, string) Account(TestRequest request) => request.Path switch
    {
        "/api/v2/auth/login" => (200, """{"access_token":"a1","refresh_token":"r1"}"""),
        "/api/v2/me" => (200, """{"email":"u@example.test"}"""),
        "/api/v2/license/status" => (200, """{"status":"active","has_software_access":true}"""),
        _ => (404, """{"code":"NOT_FOUND"}""")
    };

    [Fact]
    public async Task Lease_is_acquired_renewed_and_released_on_shutdown()
    {
        var renewals = 0;
        using var server = new TestHttpServer(request => request.Path switch
        {
            "/api/v2/task-leases/acquire" => (200, """{"lease_id":"L1","ttl_seconds":60,"renew_after_seconds":1}"""),
            "/api/v2/task-leases/renew" => (200, $$"""{"renew_after_seconds":1,"message":"renew {{Interlocked.Increment(ref renewals)}}"}"""),
            "/api/v2/task-leases/release" => (200, "{}"),
            _ => Account(request)
        });
        var manager = await CreateManagerAsync(server, new AppSettings { ServerBaseUrl = server.BaseUrl });

        var result = await manager.AcquireAsync("task-1");

        Assert.True(result.CanStart);
        Assert.Equal("L1", result.LeaseId);
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (Volatile.Read(ref renewals) < 2 && DateTime.UtcNow < deadline)
        {
            await Task.Delay(100);
        }

        Assert.True(renewals >= 2);
        // Renewals must carry the lease id and the bearer token from login ("a1").
        Assert.Contains(server.Requests, r => r.Path == "/api/v2/task-leases/renew" && r.Body.Contains("\"lease_id\":\"L1\"") && r.Authorization == "Bearer a1");

        await manager.ReleaseAllForShutdownAsync();

        // Exactly one release request: shutdown frees the lease once.
        var release = Assert.Single(server.Requests, r => r.Path == "/api/v2/task-leases/release");
        Assert.Contains("\"reason\":\"app_exit\"", release.Body);
        // The client_instance_id sent with acquire is the manager's own.
        Assert.Contains($"\"client_instance_id\":\"{manager.ClientInstanceId}\"", server.Requests.First(r => r.Path == "/api/v2/task-leases/acquire").Body);
    }

    [Fact]
    public async Task Terminal_renew_answer_raises_TerminalRenewFailed_and_drops_the_lease()
    {
        using var server = new TestHttpServer(request => request.Path switch
        {
            "/api/v2/task-leases/acquire" => (200, """{"lease_id":"L2","renew_after_seconds":1}"""),
            "/api/v2/task-leases/renew" => (410, """{"code":"LEASE_EXPIRED","message":"lease expired"}"""),
            _ => Account(request)
        });
        var manager = await CreateManagerAsync(server, new AppSettings { ServerBaseUrl = server.BaseUrl });
        var failed = new TaskCompletionSource<(string, TaskLeaseRenewResult)>();
        // TrySetResult tolerates the event being raised more than once.
        manager.TerminalRenewFailed += (taskId, result, _) =>
        {
            failed.TrySetResult((taskId, result));
            return Task.CompletedTask;
        };

        await manager.AcquireAsync("task-2");
        var (taskId, renew) = await failed.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal("task-2", taskId);
        Assert.Equal(TaskLeaseStatus.LeaseExpired, renew.Status);
        Assert.Equal("lease expired", renew.Message);
        await manager.ReleaseAllForShutdownAsync();
        // A lease dropped after a terminal renew sends no release at shutdown.
        Assert.DoesNotContain(server.Requests, r => r.Path == "/api/v2/task-leases/release");
    }

    [Fact]
    public async Task Refused_lease_cannot_start_and_an_unconfigured_server_refuses_too()
    {
        using var server = new TestHttpServer(request => request.Path == "/api/v2/task-leases/acquire"
            ? (403, """{"code":"TASK_LIMIT_REACHED","message":"最多同时 1 个任务"}""")
            : Account(request));
        var manager = await CreateManagerAsync(server, new AppSettings { ServerBaseUrl = server.BaseUrl });

        var refused = await manager.AcquireAsync("task-3");

        Assert.False(refused.CanStart);
        Assert.True(refused.IsTerminal);
        Assert.Equal("最多同时 1 个任务", refused.Message);

        // With default settings there is no server URL. The session is null here, so this path
        // must answer PendingBackendContract without using it.
        var unconfigured = await new TaskLeaseClient(new AuthApiClient(() => new AppSettings(), new TestLogger()), null!, () => new AppSettings()).AcquireAsync("task-4", "c");
        Assert.False(unconfigured.CanStart);
        Assert.Equal(TaskLeaseStatus.PendingBackendContract, unconfigured.Status);
    }
}
