using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using TikTokLiveControl.Core.Models;
using TikTokLiveControl.Core.Services;

namespace TikTokLiveControl.Tests;

/// <summary>
/// A loopback HTTP server for tests: each request goes to the route delegate, which answers with a
/// status and a JSON body.
/// </summary>
public sealed class TestHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Func<TestRequest, (int Status, string Body)> _route;

    public TestHttpServer(Func<TestRequest, (int Status, string Body)> route)
    {
        _route = route;
        // The probe frees the port before the listener binds it.
        Port = FreePort();
        BaseUrl = $"http://127.0.0.1:{Port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        // The loop runs in the background until Dispose closes the listener.
        _ = Task.Run(LoopAsync);
    }

    public int Port { get; }
    public string BaseUrl { get; }
    public ConcurrentQueue<TestRequest> Requests { get; } = new();

    public static int FreePort()
    {
        // Port 0 lets the system pick an unused loopback port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception)
            {
                return;
            }

            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var request = new TestRequest(context.Request.HttpMethod, context.Request.Url!.AbsolutePath, await reader.ReadToEndAsync(), context.Request.Headers["Authorization"]);
            // Each request is recorded before its route runs, so it is logged even when the route
            // answers 404.
            Requests.Enqueue(request);
            var (status, body) = _route(request);
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        // Closing the listener stops LoopAsync.
        _listener.Close();
    }
}

public sealed record TestRequest(string Method, string Path, string Body, string? Authorization);

public sealed class TestLogger : IAppLogger
{
    public ConcurrentQueue<string> Lines { get; } = new();
    public void Info(string message) => Lines.Enqueue("INFO " + message);
    public void Error(string message, Exception? exception = null) => Lines.Enqueue("ERROR " + message + " " + exception?.Message);
    public void License(string message) => Lines.Enqueue("LICENSE " + message);
}

/// <summary>
/// Tests that read or write the program's files run one at a time, each with AppPaths.Root set to
/// a fresh temporary folder.
/// </summary>
[CollectionDefinition("AppFiles", DisableParallelization = true)]
public sealed class AppFilesCollection
{
}

public abstract class AppFilesTest : IDisposable
{
    protected AppFilesTest()
    {
        // Each test gets its own fresh folder, so files never carry over between tests.
        Root = Directory.CreateTempSubdirectory("tklc-").FullName;
        TikTokLiveControl.Infrastructure.AppPaths.Root = Root;
    }

    protected string Root { get; }

    public void Dispose()
    {
        // Removes the folder and everything the test wrote into it.
        Directory.Delete(Root, recursive: true);
    }
}
