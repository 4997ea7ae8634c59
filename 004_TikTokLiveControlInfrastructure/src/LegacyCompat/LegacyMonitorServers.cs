using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using TikTokLiveControl.Core.LegacyModels;
using TikTokLiveControl.Core.Models;
using TikTokLiveControl.Core.Services;

namespace TikTokLiveControl.Infrastructure.LegacyCompat;

/// <summary>
/// A local server of the monitor board on http://localhost:{port}/. Every started server is kept,
/// so shutdown can stop them all.
/// </summary>
public abstract class LegacyMonitorServer
{
    private static readonly ConcurrentDictionary<LegacyMonitorServer, byte> Running = new();
    private readonly HttpListener _listener = new();

    protected LegacyMonitorServer(IAppLogger logger, int port)
    {
        Logger = logger;
        Port = port;
    }

    public int Port { get; init; }

    public bool IsRunning => _listener.IsListening;

    protected IAppLogger Logger { get; }

    protected CancellationTokenSource Stopping { get; } = new();

    public void Start()
    {
        try
        {
            _listener.Prefixes.Add($"http://localhost:{Port}/");
            _listener.Start();
        }
        catch (Exception ex) when (ex is HttpListenerException or InvalidOperationException)
        {
            Logger.Error($"Monitor server could not listen on port {Port}.", ex);
            return;
        }

        Running[this] = 0;
        Logger.Info($"{GetType().Name} listening on http://localhost:{Port}/");
        _ = Task.Run(AcceptLoopAsync);
    }

    public static Task StopAllAsync()
    {
        foreach (var server in Running.Keys)
        {
            Running.TryRemove(server, out _);
            server.Stopping.Cancel();
            server._listener.Close();
        }

        return Task.CompletedTask;
    }

    protected abstract Task HandleAsync(HttpListenerContext context);

    private async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception)
            {
                return;
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    await HandleAsync(context).ConfigureAwait(false);
                }
                catch (Exception ex) when (!Stopping.IsCancellationRequested)
                {
                    Logger.Error($"{GetType().Name} request failed.", ex);
                }
                catch (Exception)
                {
                }
            });
        }
    }
}

/// <summary>
/// Serves the monitor board page (board/index.html, shipped in this assembly).
/// </summary>
public sealed class LegacyMonitorHttpServer : LegacyMonitorServer
{
    public LegacyMonitorHttpServer(IAppLogger logger, int port = 5174)
        : base(logger, port)
    {
    }

    protected override async Task HandleAsync(HttpListenerContext context)
    {
        using var response = context.Response;
        var path = context.Request.Url?.AbsolutePath ?? "/";
        if (path is not ("/" or "/index.html"))
        {
            response.StatusCode = 404;
            return;
        }

        await using var page = typeof(LegacyMonitorHttpServer).Assembly.GetManifestResourceStream("TikTokLiveControl.Infrastructure.Board.index.html")!;
        response.ContentType = "text/html; charset=utf-8";
        await page.CopyToAsync(response.OutputStream).ConfigureAwait(false);
    }
}

/// <summary>
/// The board's socket on ws://localhost:9527: sends the task list on connect and every monitor
/// update after it, and runs the board's commands ({type, taskId, requestId, data}), answering each
/// with a controlResult.
/// </summary>
public sealed class LegacyMonitorWebSocketServer : LegacyMonitorServer
{
    private readonly LegacyMonitorEventService _events;
    private readonly LegacyMonitorControlService _controls;
    private readonly ConcurrentDictionary<WebSocket, SemaphoreSlim> _clients = new();

    public LegacyMonitorWebSocketServer(IAppLogger logger, LegacyMonitorEventService events, LegacyMonitorControlService controls, LegacyMonitorSessionManager manager)
        : base(logger, new MonitorSettings().MonitorPort)
    {
        _events = events;
        _controls = controls;
        _events.Published += message => _ = BroadcastAsync(message);
    }

    protected override async Task HandleAsync(HttpListenerContext context)
    {
        if (!context.Request.IsWebSocketRequest)
        {
            context.Response.StatusCode = 400;
            context.Response.Close();
            return;
        }

        var socket = (await context.AcceptWebSocketAsync(null).ConfigureAwait(false)).WebSocket;
        _clients[socket] = new SemaphoreSlim(1, 1);
        try
        {
            await SendAsync(socket, new LegacyMonitorBoardMessage("tasks", string.Empty, _events.GetTaskPayloads())).ConfigureAwait(false);
            var buffer = new byte[64 * 1024];
            while (socket.State == WebSocketState.Open && !Stopping.IsCancellationRequested)
            {
                var text = new StringBuilder();
                WebSocketReceiveResult received;
                do
                {
                    received = await socket.ReceiveAsync(buffer, Stopping.Token).ConfigureAwait(false);
                    text.Append(Encoding.UTF8.GetString(buffer, 0, received.Count));
                }
                while (!received.EndOfMessage && received.MessageType != WebSocketMessageType.Close);

                if (received.MessageType == WebSocketMessageType.Close)
                {
                    break;
                }

                await HandleCommandAsync(socket, text.ToString()).ConfigureAwait(false);
            }
        }
        finally
        {
            _clients.TryRemove(socket, out _);
            socket.Dispose();
        }
    }

    private async Task HandleCommandAsync(WebSocket socket, string text)
    {
        JsonObject? command;
        try
        {
            command = JsonNode.Parse(text) as JsonObject;
        }
        catch (JsonException)
        {
            return;
        }

        var taskId = command?["taskId"]?.ToString() ?? string.Empty;
        var type = command?["type"]?.ToString() ?? string.Empty;
        LegacyMonitorControlActionResult result;
        try
        {
            result = await _controls.HandleAsync(type, taskId, command?["data"] as JsonObject, Stopping.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (!Stopping.IsCancellationRequested)
        {
            // A throwing executor (a page-load wait that timed out) is answered as a failure, and
            // the board keeps its connection.
            Logger.Error($"Board command failed. Type={type} TaskId={taskId}", ex);
            result = new LegacyMonitorControlActionResult { Operation = type, ErrorMessage = ex.Message, ResponseCode = "executor-error" };
        }

        await SendAsync(socket, new LegacyMonitorBoardMessage("controlResult", taskId, new { requestId = command?["requestId"]?.ToString(), result })).ConfigureAwait(false);
    }

    private async Task BroadcastAsync(LegacyMonitorBoardMessage message)
    {
        foreach (var socket in _clients.Keys)
        {
            await SendAsync(socket, message).ConfigureAwait(false);
        }
    }

    private async Task SendAsync(WebSocket socket, LegacyMonitorBoardMessage message)
    {
        if (!_clients.TryGetValue(socket, out var gate) || socket.State != WebSocketState.Open)
        {
            return;
        }

        var bytes = JsonSerializer.SerializeToUtf8Bytes(message, JsonOptions.CamelCase);
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            await socket.SendAsync(bytes, WebSocketMessageType.Text, true, Stopping.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException)
        {
            Logger.Info($"Board client dropped: {ex.Message}");
        }
        finally
        {
            gate.Release();
        }
    }
}
