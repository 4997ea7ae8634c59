using TikTokLiveControl.Core.LegacyModels;
using TikTokLiveControl.Core.Models;
using TikTokLiveControl.Infrastructure;

namespace TikTokLiveControl.Tests.Infrastructure;

/// <summary>
/// AppPaths.Root is static and each test points it at its own folder, so this collection runs its
/// tests one at a time.
/// </summary>
[Collection("AppFiles")]
public class TaskAndStreamTests : AppFilesTest
{
    [Fact]
    public async Task Account_and_its_task_are_reloaded_from_disk_and_the_account_takes_one_task()
    {
        using var app = await TaskTestApp.StartAsync();
        var account = await app.Accounts.AddAsync("主号");
        await app.Accounts.UpdateRemarkAsync(account.Id, "直播一号");
        var task = await app.CreateTaskAsync(account.Id, "/media/loop.mp4", "rtmp://push.example.test/live", "k1");
        var changes = 0;
        app.Manager.TasksChanged += (_, _) => changes++;

        // Left unawaited so that Assert.ThrowsAsync observes the failure. An account may hold only
        // one task.
        var second = app.CreateTaskAsync(account.Id, "/media/other.mp4");

        await Assert.ThrowsAsync<InvalidOperationException>(() => second);
        // Upper-casing the id still finds the account busy, so the occupancy check does not depend
        // on the case of the id.
        Assert.True(app.Tasks.IsAccountOccupied(account.Id.ToUpperInvariant()));
        // Passing the task's own id leaves that task out, so the account counts as free for it.
        Assert.False(app.Tasks.IsAccountOccupied(account.Id, task.Id));

        // AppPaths.Root is unchanged, so this second app reads the files the first one wrote.
        using var restarted = await TaskTestApp.StartAsync();
        await restarted.Manager.LoadAsync();
        var reloadedTask = Assert.Single(await restarted.Tasks.LoadAllAsync());
        var reloadedAccount = Assert.Single((await restarted.Repository.LoadAsync()).Accounts);
        Assert.Equal(task.Id, reloadedTask.Id);
        Assert.Equal(account.Id, reloadedTask.AccountId);
        Assert.Equal("/media/loop.mp4", reloadedTask.LegacyConfig.Video.VideoPath);
        Assert.Equal("k1", reloadedTask.StreamKey);
        Assert.Equal("直播一号", reloadedAccount.Remark);

        // Only this change counts. The refused create above must not raise TasksChanged, and the
        // restarted app has its own manager.
        await app.Tasks.SetStatusAsync(task.Id, LiveTaskStatus.Paused, "x");
        Assert.Equal(1, changes);
    }

    [Fact]
    public async Task Task_without_a_key_gets_one_from_the_refresh_event_then_pushes_until_stopped()
    {
        using var app = await TaskTestApp.StartAsync();
        var port = TestHttpServer.FreePort();
        var video = Ffmpeg.MakeVideo(Root);
        var received = Path.Combine(Root, "received.flv");
        using var receiver = Ffmpeg.Receive($"rtmp://127.0.0.1:{port}/live/secret-key", received);
        var account = await app.Accounts.AddAsync("主号");
        var task = await app.CreateTaskAsync(account.Id, video);
        // The task was created with no URL or key, so the push target comes from this handler. The
        // saved RtmpInfo is expected to record it as "DidProvider".
        app.Manager.DidStreamKeyRefreshRequested += (_, _) => Task.FromResult<LegacyStreamInfo?>(new LegacyStreamInfo { RtmpUrl = $"rtmp://127.0.0.1:{port}/live", StreamKey = "secret-key", RoomId = "room-1" });
        // Gives the ffmpeg listener time to open its port before the push connects.
        await Task.Delay(500);

        var result = await app.Tasks.StartTaskAsync(task.Id);

        Assert.True(result.Success, result.Message);
        var running = await app.WaitForAsync(task.Id, t => t.Status == LiveTaskStatus.Running);
        Assert.Equal(LiveTaskStatus.Running, running.Status);
        var saved = (await app.Repository.LoadAsync()).Accounts.Single().RtmpInfo;
        Assert.Equal("secret-key", saved.StreamKey);
        Assert.Equal("DidProvider", saved.SourceMethod);
        // Polls for at most 150 × 100 ms = 15 s until the receiver has written bytes.
        for (var i = 0; i < 150 && !(File.Exists(received) && new FileInfo(received).Length > 0); i++)
        {
            await Task.Delay(100);
        }

        Assert.True(new FileInfo(received).Length > 0);

        await app.Tasks.StopTaskAsync(task.Id);

        var stopped = app.Manager.GetTask(task.Id)!;
        Assert.Equal(LiveTaskStatus.Stopped, stopped.Status);
        Assert.Null(stopped.ProcessId);
        // GetProcessById throws ArgumentException when no process has that id, so the pushing
        // ffmpeg has exited.
        Assert.Throws<ArgumentException>(() => System.Diagnostics.Process.GetProcessById(result.Process!.ProcessId));
        Assert.Contains(app.Server.Requests, r => r.Path == "/api/v2/task-leases/release" && r.Body.Contains("user_stop"));
        Assert.True(receiver.WaitForExit(10000));
        var log = File.ReadAllText(app.Engine.GetTaskLogPath(task.Id));
        Assert.Contains("Streaming started", log);
        // The stream key must never be written to the task log.
        Assert.DoesNotContain("secret-key", log);
    }

    [Fact]
    public async Task Closed_port_fails_with_the_network_category_after_its_retries()
    {
        using var app = await TaskTestApp.StartAsync();
        var account = await app.Accounts.AddAsync("主号");
        // FreePort returns a port that nothing listens on, so every connection attempt fails.
        var task = await app.CreateTaskAsync(account.Id, Ffmpeg.MakeVideo(Root, 1), $"rtmp://127.0.0.1:{TestHttpServer.FreePort()}/live", "k");

        Assert.True((await app.Tasks.StartTaskAsync(task.Id)).Success);
        var failed = await app.WaitForAsync(task.Id, t => t.Status == LiveTaskStatus.Failed);

        Assert.Equal(LiveTaskStatus.Failed, failed.Status);
        Assert.Equal(PushFailureClassifier.RtmpNetworkTimeout, failed.FailureCategory);
        // With StreamRetryIntervalSeconds = 1, three retries finish well inside WaitForAsync's 20
        // s.
        Assert.Equal(3, failed.ReconnectCount);
        Assert.Contains("category=RtmpNetworkTimeout", File.ReadAllText(app.Engine.GetTaskLogPath(task.Id)));
        Assert.Contains(app.Server.Requests, r => r.Path == "/api/v2/task-leases/release" && r.Body.Contains("start_failed"));
    }

    [Fact]
    public async Task Paused_task_resumes_from_its_position()
    {
        using var app = await TaskTestApp.StartAsync();
        var port = TestHttpServer.FreePort();
        var account = await app.Accounts.AddAsync("主号");
        var task = await app.CreateTaskAsync(account.Id, Ffmpeg.MakeVideo(Root, 10), $"rtmp://127.0.0.1:{port}/live", "k");
        // Looping is off for the 10-second clip.
        await app.Manager.UpdateAsync(task.Id, t => t.LegacyConfig.Video.LoopPlayback = false);
        using (Ffmpeg.Receive($"rtmp://127.0.0.1:{port}/live/k", Path.Combine(Root, "first.flv")))
        {
            await Task.Delay(500);
            await app.Tasks.StartTaskAsync(task.Id);
            // Waiting past 1 s of playback makes the resume offset at least 1 s, which is what the
            // "-ss [1-9]" check below needs.
            await app.WaitForAsync(task.Id, t => t.Status == LiveTaskStatus.Running && t.Duration > TimeSpan.FromSeconds(1));

            await app.Engine.PauseAsync(app.Manager.GetTask(task.Id)!);
        }

        Assert.Equal(LiveTaskStatus.Paused, app.Manager.GetTask(task.Id)!.Status);
        using var second = Ffmpeg.Receive($"rtmp://127.0.0.1:{port}/live/k", Path.Combine(Root, "second.flv"));
        await Task.Delay(500);

        Assert.True((await app.Tasks.StartTaskAsync(task.Id)).Success);
        var resumed = await app.WaitForAsync(task.Id, t => t.Status == LiveTaskStatus.Running);

        Assert.Equal(LiveTaskStatus.Running, resumed.Status);
        Assert.Matches(@"Starting ffmpeg .* -ss [1-9]", File.ReadAllText(app.Engine.GetTaskLogPath(task.Id)));
        await app.Tasks.StopTaskAsync(task.Id);
    }

    [Fact]
    public async Task Task_with_background_music_reaches_the_receiver()
    {
        using var app = await TaskTestApp.StartAsync();
        var port = TestHttpServer.FreePort();
        var bgm = Path.Combine(Root, "bgm.m4a");
        Ffmpeg.Run($"-y -f lavfi -i sine=frequency=220 -t 2 -c:a aac \"{bgm}\"");
        var account = await app.Accounts.AddAsync("主号");
        var task = await app.CreateTaskAsync(account.Id, Ffmpeg.MakeVideo(Root), $"rtmp://127.0.0.1:{port}/live", "k");
        await app.Manager.UpdateAsync(task.Id, t =>
        {
            t.LegacyConfig.Video.EnableBgm = true;
            t.LegacyConfig.Video.BgmFilePath = bgm;
        });
        using var receiver = Ffmpeg.Receive($"rtmp://127.0.0.1:{port}/live/k", Path.Combine(Root, "bgm.flv"));
        await Task.Delay(500);

        Assert.True((await app.Tasks.StartTaskAsync(task.Id)).Success);
        var running = await app.WaitForAsync(task.Id, t => t.Status == LiveTaskStatus.Running);

        Assert.Equal(LiveTaskStatus.Running, running.Status);
        Assert.Contains("amix", File.ReadAllText(app.Engine.GetTaskLogPath(task.Id)));
        await app.Tasks.StopTaskAsync(task.Id);
    }

    [Fact]
    public async Task Push_whose_receiver_dies_reconnects_and_runs_again()
    {
        using var app = await TaskTestApp.StartAsync();
        var port = TestHttpServer.FreePort();
        var account = await app.Accounts.AddAsync("主号");
        var task = await app.CreateTaskAsync(account.Id, Ffmpeg.MakeVideo(Root), $"rtmp://127.0.0.1:{port}/live", "stream-key");
        var first = Ffmpeg.Receive($"rtmp://127.0.0.1:{port}/live/stream-key", Path.Combine(Root, "first.flv"));
        await Task.Delay(500);
        Assert.True((await app.Tasks.StartTaskAsync(task.Id)).Success);
        await app.WaitForAsync(task.Id, t => t.Status == LiveTaskStatus.Running && t.Duration > TimeSpan.FromSeconds(1));

        // Killing the receiver closes the connection from the far end. A new listener is opened on
        // the same port before the engine reconnects.
        first.Kill();
        first.Dispose();
        var secondFile = Path.Combine(Root, "second.flv");
        using var second = Ffmpeg.Receive($"rtmp://127.0.0.1:{port}/live/stream-key", secondFile);
        var reconnecting = await app.WaitForAsync(task.Id, t => t.Status == LiveTaskStatus.Reconnecting);
        Assert.Equal(PushFailureClassifier.RtmpRemoteClosed, reconnecting.FailureCategory);
        var again = await app.WaitForAsync(task.Id, t => t.Status == LiveTaskStatus.Running);

        Assert.Equal(LiveTaskStatus.Running, again.Status);
        // The reconnect counter is back at 0 once the push runs again.
        Assert.Equal(0, again.ReconnectCount);
        // Waits at most 100 × 100 ms = 10 s for data at the second receiver.
        for (var i = 0; i < 100 && !(File.Exists(secondFile) && new FileInfo(secondFile).Length > 0); i++)
        {
            await Task.Delay(100);
        }

        Assert.True(new FileInfo(secondFile).Length > 0);
        await app.Tasks.StopTaskAsync(task.Id);
    }

    [Fact]
    public async Task Refused_lease_leaves_the_task_unstarted_with_the_server_message()
    {
        // The test server answers the lease request with 403 TASK_LIMIT_REACHED, and its message
        // must reach the caller unchanged.
        using var app = await TaskTestApp.StartAsync(grantLeases: false);
        var account = await app.Accounts.AddAsync("主号");
        var task = await app.CreateTaskAsync(account.Id, Ffmpeg.MakeVideo(Root, 1), "rtmp://127.0.0.1:1/live", "k");

        var result = await app.Tasks.StartTaskAsync(task.Id);

        Assert.False(result.Success);
        Assert.Equal("同时推流任务已达上限", result.Message);
        var refused = app.Manager.GetTask(task.Id)!;
        Assert.Equal(LiveTaskStatus.Failed, refused.Status);
        Assert.Null(refused.ProcessId);
        // No log file means ffmpeg was never started for the refused task.
        Assert.False(File.Exists(app.Engine.GetTaskLogPath(task.Id)));
    }
}
