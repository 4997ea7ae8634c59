using System.Diagnostics;
using TikTokLiveControl.Core.Models;
using TikTokLiveControl.Core.Services.Auth;
using TikTokLiveControl.Infrastructure;
using TikTokLiveControl.Infrastructure.LegacyCompat;
using TikTokLiveControl.Infrastructure.TaskLeases;

namespace TikTokLiveControl.Tests.Infrastructure;

/// <summary>
/// The account, task and stream-engine services joined as AppServices joins them, signed in to a
/// test server that grants (or refuses) task leases.
/// </summary>
public sealed class TaskTestApp : IDisposable
{
    private TaskTestApp(TestHttpServer server)
    {
        Server = server;
        Settings = new AppSettingsService(Logger);
        Settings.Settings.ServerBaseUrl = server.BaseUrl;
        // A 1 s retry interval keeps the reconnect and failure tests short.
        Settings.Settings.StreamRetryIntervalSeconds = 1;
        Repository = new AppDataRepository(Settings, Logger);
        Accounts = new AccountService(Repository, Settings);
        var api = new AuthApiClient(() => Settings.Settings, Logger);
        Session = new AuthSessionManager(() => Settings.Settings, api, new InMemoryAuthTokenStore(), () => new AuthDeviceIdentity("d", "i", "f", "n", "o", "v"), new AuthHeartbeatService(Logger), Logger);
        Leases = new TaskLeaseManager(new TaskLeaseClient(api, Session, () => Settings.Settings), Logger);
        Manager = new LegacyTaskManagerService(new LegacyTaskPersistenceService(Repository, Logger), Repository, Settings, Logger, Leases);
        Tasks = new TaskService(Manager);
        var events = new LegacyMonitorEventService(Logger);
        var sessions = new LegacyMonitorSessionCompatService(Logger, events, new LegacyMonitorRequestService(Logger, null!));
        Engine = new StreamEngineService(Settings, Repository, Tasks, Logger, events, sessions, new LegacyMonitorSessionService(null!, events, Logger));
        // Manager and engine refer to each other, so the engine is attached only after both exist.
        Manager.AttachStreamEngine(Engine);
    }

    public TestLogger Logger { get; } = new();
    public TestHttpServer Server { get; }
    public AppSettingsService Settings { get; }
    public AppDataRepository Repository { get; }
    public AccountService Accounts { get; }
    public AuthSessionManager Session { get; }
    public TaskLeaseManager Leases { get; }
    public LegacyTaskManagerService Manager { get; }
    public TaskService Tasks { get; }
    public StreamEngineService Engine { get; }

    public static async Task<TaskTestApp> StartAsync(bool grantLeases = true)
    {
        var server = new TestHttpServer(request => request.Path switch
        {
            "/api/v2/auth/login" => (200, """{"access_token":"a1","refresh_token":"r1"}"""),
            "/api/v2/me" => (200, """{"email":"u@example.test"}"""),
            "/api/v2/license/status" => (200, """{"status":"active","has_software_access":true}"""),
            "/api/v2/task-leases/acquire" when grantLeases => (200, """{"lease_id":"L1","ttl_seconds":120}"""),
            "/api/v2/task-leases/acquire" => (403, """{"code":"TASK_LIMIT_REACHED","message":"同时推流任务已达上限"}"""),
            "/api/v2/task-leases/release" => (200, "{}"),
            _ => (404, """{"code":"NOT_FOUND"}""")
        });
        var app = new TaskTestApp(server);
        // Signing in before returning makes lease calls carry the "a1" token.
        await app.Session.LoginAsync("u@example.test", "pw", false);
        return app;
    }

    /// <summary>
    /// Empty URL and key are the defaults the key-refresh test depends on.
    /// </summary>
    public async Task<LiveTaskModel> CreateTaskAsync(string accountId, string videoPath, string rtmpUrl = "", string streamKey = "")
    {
        var model = new LiveTaskModel { Name = "测试任务", TaskName = "测试任务", AccountId = accountId, RtmpUrl = rtmpUrl, StreamKey = streamKey };
        model.LegacyConfig.Video.VideoPath = videoPath;
        return await Manager.CreateFromModelAsync(model);
    }

    /// <summary>
    /// On timeout this returns the last state instead of throwing, so the caller's assert reports
    /// the actual status.
    /// </summary>
    public async Task<LiveTaskModel> WaitForAsync(string taskId, Func<LiveTaskModel, bool> condition, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            var task = Manager.GetTask(taskId)!;
            if (condition(task))
            {
                return task;
            }

            await Task.Delay(100);
        }

        return Manager.GetTask(taskId)!;
    }

    /// <summary>
    /// The temporary folder is removed by AppFilesTest, not here.
    /// </summary>
    public void Dispose()
    {
        Server.Dispose();
    }
}

/// <summary>
/// Runs ffmpeg for test media and as an RTMP receiver on 127.0.0.1.
/// </summary>
public static class Ffmpeg
{
    public static string MakeVideo(string folder, int seconds = 3)
    {
        // The name is fixed, so a second call in the same folder overwrites the file (-y).
        var path = Path.Combine(folder, "source.mp4");
        // At 25 fps, -g 25 places a keyframe every second. -shortest stops at the shorter of the
        // two streams.
        Run($"-y -f lavfi -i testsrc=size=320x240:rate=25 -f lavfi -i sine=frequency=440 -t {seconds} -c:v libx264 -preset ultrafast -g 25 -c:a aac -shortest \"{path}\"");
        return path;
    }

    public static Process Receive(string url, string outputPath)
    {
        // -listen 1 makes ffmpeg act as the RTMP server. It copies what it receives into an flv
        // file.
        return Process.Start(new ProcessStartInfo("ffmpeg", $"-hide_banner -nostdin -nostats -loglevel error -y -listen 1 -timeout 20 -i {url} -c copy -f flv \"{outputPath}\"")
        {
            RedirectStandardError = true,
            UseShellExecute = false
        })!;
    }

    public static void Run(string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo("ffmpeg", "-hide_banner -nostdin -loglevel error " + arguments) { UseShellExecute = false, RedirectStandardError = true })!;
        // Reading stderr to the end before WaitForExit keeps a full pipe from blocking ffmpeg.
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, error);
    }
}
