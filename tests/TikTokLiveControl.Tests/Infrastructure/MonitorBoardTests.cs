using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using TikTokLiveControl.Core.LegacyModels;
using TikTokLiveControl.Core.Models;
using TikTokLiveControl.Infrastructure.LegacyCompat;

namespace TikTokLiveControl.Tests.Infrastructure;

/// <summary>
/// xUnit builds a new instance for each test, so every test gets its own servers on free ports plus
/// a fresh client.
/// </summary>
public class MonitorBoardTests : IAsyncLifetime
{
    /// <summary>
    /// room_id=7300 is later echoed as the board's roomId. msToken is one of the signature values
    /// stripped from requests.
    /// </summary>
    private const string ListUrl = "https://shop.tiktok.com/api/v1/streamer_desktop/live_product/list?room_id=7300&msToken=t";
    private readonly TestLogger _logger = new();
    private readonly LiveTaskModel _task = new() { Id = "task-1", Name = "晚场", AccountId = "acc-1", AccountName = "主号" };
    private LegacyMonitorEventService _events = null!;
    private LegacyMonitorSessionManager _manager = null!;
    private LegacyMonitorWebSocketServer _socketServer = null!;
    private LegacyMonitorHttpServer _httpServer = null!;
    private ClientWebSocket _client = null!;

    public async Task InitializeAsync()
    {
        _events = new LegacyMonitorEventService(_logger);
        // The null! dependencies are never reached by the paths these tests use.
        _manager = new LegacyMonitorSessionManager(_events, new LegacyMonitorRequestService(_logger, null!), null!, _logger);
        // Only task-1 resolves. Every account lookup returns "@host", which is the comment target
        // username once the "@" is dropped.
        _manager.ConfigureDirectCommentSender(null!, id => id == _task.Id ? _task : null, _ => new AccountModel { Id = "acc-1", Username = "@host" });
        var controls = new LegacyMonitorControlService(_events, _manager, _logger, null!, null!, null!);
        _socketServer = new LegacyMonitorWebSocketServer(_logger, _events, controls, _manager) { Port = TestHttpServer.FreePort() };
        _httpServer = new LegacyMonitorHttpServer(_logger, TestHttpServer.FreePort());
        // The task list is synced before the client connects. The assertion at the end checks that
        // the board pushes it as the first "tasks" message.
        _events.SyncTasks([_task], []);
        _socketServer.Start();
        _httpServer.Start();
        _client = new ClientWebSocket();
        await _client.ConnectAsync(new Uri($"ws://localhost:{_socketServer.Port}/"), CancellationToken.None);
        Assert.Equal("task-1", (await ReceiveAsync("tasks"))["data"]![0]!["taskId"]!.ToString());
    }

    public async Task DisposeAsync()
    {
        _client.Dispose();
        // Shutdown stops both servers and frees their ports.
        await new LegacyMonitorSessionService(_manager, _events, _logger).ForceCloseForShutdownAsync();
    }

    [Fact]
    public async Task Dashboard_bodies_reach_the_board_as_products_and_metrics()
    {
        // The second product carries is_pinned without a price, so optional fields must be
        // tolerated.
        var products = await _manager.ProcessApiResponseAsync("task-1", "r1", ListUrl, """{"code":0,"data":{"products":[{"product_id":"p1","title":"保温杯","price":"$9.90"},{"product_id":"p2","title":"雨伞","is_pinned":true}]}}""");
        var productsMessage = await ReceiveAsync("productsUpdate");
        var stats = await _manager.ProcessApiResponseAsync("task-1", "r2", "https://shop.tiktok.com/api/v1/insights/workbench/live/detail/core/stats?room_id=7300", """{"code":0,"data":{"current_viewers":"128","impressions":5000,"like_count":42,"direct_gmv_local":"199.5"}}""");
        var dataMessage = await ReceiveAsync("dataUpdate");
        // This body holds only current_viewers. The board keeps the earlier gmv 199.5, likes 42
        // and impressions 5000 and replaces the viewer count with 130.
        await _manager.ProcessApiResponseAsync("task-1", "r5", "https://shop.tiktok.com/api/v1/insights/workbench/live/detail/core/stats?room_id=7300", """{"code":0,"data":{"current_viewers":"130"}}""");
        var partial = (await ReceiveAsync("dataUpdate"))["data"]!["data"]!;
        // A non-zero API code fails and carries the server message. A non-JSON body also fails
        // instead of throwing.
        var refused = await _manager.ProcessApiResponseAsync("task-1", "r3", ListUrl, """{"code":10001,"message":"no permission"}""");
        var broken = await _manager.ProcessApiResponseAsync("task-1", "r4", ListUrl, "<html>");

        Assert.True(products.Success);
        Assert.Equal(2, products.ProductsResult!.Products.Count);
        Assert.Equal("保温杯", productsMessage["data"]!["products"]![0]!["title"]!.ToString());
        Assert.True(productsMessage["data"]!["products"]![1]!["isPinned"]!.GetValue<bool>());
        // current_viewers arrives as the string "128" and must still be parsed to an int.
        Assert.True(stats.PollingResult!.HasViewerCount);
        Assert.Equal(128, dataMessage["data"]!["data"]!["viewerCount"]!.GetValue<int>());
        Assert.Equal(199.5m, dataMessage["data"]!["data"]!["gmv"]!.GetValue<decimal>());
        Assert.Equal("7300", dataMessage["data"]!["roomId"]!.ToString());
        Assert.Equal((130, 199.5m, 42, 5000), (partial["viewerCount"]!.GetValue<int>(), partial["gmv"]!.GetValue<decimal>(), partial["likeCount"]!.GetValue<int>(), partial["impressions"]!.GetValue<int>()));
        Assert.False(refused.Success);
        Assert.Contains("no permission", refused.ErrorMessage);
        Assert.False(broken.Success);
    }

    [Fact]
    public async Task Board_pin_command_reaches_the_pin_executor_and_its_result_comes_back()
    {
        LegacyMonitorBrowserPinRequest? seen = null;
        // This registers the captured request headers for task-1. They later reach the pin
        // executor as its context, for example the x-csrftoken value.
        _manager.RegisterCdpRequestWillBeSent("task-1", "r0", ListUrl, null, new Dictionary<string, string> { ["cookie"] = "sid=1", ["x-csrftoken"] = "csrf" });
        await _manager.ProcessApiResponseAsync("task-1", "r1", ListUrl, """{"code":0,"data":{"products":[{"product_id":"p1","title":"保温杯"},{"product_id":"p2","title":"雨伞"}]}}""");
        await ReceiveAsync("productsUpdate");
        await SendAsync("""{"type":"pinProduct","taskId":"task-1","requestId":"9","data":{"productId":"p2"}}""");
        // With no browser executor and the fallback off, the pin fails but still sends a
        // controlResult.
        var notReady = await ReceiveAsync("controlResult");

        // Both the fallback flag and the executor are set here before the second pin.
        _manager.LocalhostBoardWebViewFallbackEnabled = true;
        _manager.BrowserPinExecutor = (request, _) =>
        {
            seen = request;
            return Task.FromResult(new LegacyMonitorControlActionResult { Success = true, ProductId = request.ProductId, MethodUsed = "browser-xhr" });
        };
        await SendAsync("""{"type":"pinProduct","taskId":"task-1","requestId":"10","data":{"productId":"p2"}}""");
        // ReceiveAsync discards messages of other types. pinStatus must therefore be sent before
        // controlResult, or this second wait would time out.
        var pinStatus = await ReceiveAsync("pinStatus");
        var done = await ReceiveAsync("controlResult");

        Assert.False(notReady["data"]!["result"]!["success"]!.GetValue<bool>());
        Assert.Equal("10", done["data"]!["requestId"]!.ToString());
        Assert.True(done["data"]!["result"]!["success"]!.GetValue<bool>());
        Assert.Equal("p2", pinStatus["data"]!["pinStatus"]!["currentPinnedProductId"]!.ToString());
        // ProductIndex is the zero-based position of p2 in the product list.
        Assert.Equal(("acc-1", "7300", "雨伞", 1), (seen!.AccountId, seen.RoomId, seen.ProductTitle, seen.ProductIndex));
        Assert.Equal("csrf", seen.Context.HeaderValues["x-csrftoken"]);
        Assert.Equal("7300", seen.Context.QueryValues["room_id"]);
    }

    [Fact]
    public async Task Comment_without_an_executor_or_with_a_throwing_one_fails_with_a_message_and_reaches_one_when_set()
    {
        // With no comment executor set, the command is refused with a message instead of being
        // dropped.
        await SendAsync("""{"type":"sendComment","taskId":"task-1","requestId":"1","data":{"message":"欢迎"}}""");
        var refused = await ReceiveAsync("controlResult");
        // The executor's exception message becomes the errorMessage, and the requestId is still
        // echoed.
        _manager.BrowserCommentExecutor = (_, _) => throw new TimeoutException("页面加载超时");
        await SendAsync("""{"type":"sendComment","taskId":"task-1","requestId":"3","data":{"message":"欢迎"}}""");
        var thrown = await ReceiveAsync("controlResult");
        LegacyMonitorBrowserCommentRequest? seen = null;
        _manager.BrowserCommentExecutor = (request, _) =>
        {
            seen = request;
            return Task.FromResult(new LegacyMonitorControlActionResult { Success = true });
        };
        await SendAsync("""{"type":"sendComment","taskId":"task-1","requestId":"2","data":{"message":"欢迎"}}""");
        await ReceiveAsync("controlResult");

        Assert.Contains("评论通道未就绪", refused["data"]!["result"]!["errorMessage"]!.ToString());
        Assert.Equal("3", thrown["data"]!["requestId"]!.ToString());
        Assert.False(thrown["data"]!["result"]!["success"]!.GetValue<bool>());
        Assert.Equal("页面加载超时", thrown["data"]!["result"]!["errorMessage"]!.ToString());
        // The target username is the account username without the "@".
        Assert.Equal(("host", "欢迎"), (seen!.TargetUsername, seen.Message));
    }

    [Fact]
    public async Task Http_server_serves_the_board_and_shutdown_stops_both_servers()
    {
        using var http = new HttpClient();
        var page = await http.GetStringAsync($"http://localhost:{_httpServer.Port}/");
        Assert.Contains("new WebSocket", page);
        Assert.Contains("pinProduct", page);

        await new LegacyMonitorSessionService(_manager, _events, _logger).ForceCloseForShutdownAsync();

        Assert.False(_httpServer.IsRunning);
        Assert.False(_socketServer.IsRunning);
        // After shutdown the HTTP port no longer answers.
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => http.GetStringAsync($"http://localhost:{_httpServer.Port}/"));
    }

    private Task SendAsync(string json) => _client.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);

    /// <summary>
    /// This reads whole messages, joining fragments until EndOfMessage, and skips any whose type
    /// differs. If no match arrives within 10 s it throws OperationCanceledException.
    /// </summary>
    private async Task<JsonNode> ReceiveAsync(string type)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var buffer = new byte[256 * 1024];
        while (true)
        {
            var text = new StringBuilder();
            WebSocketReceiveResult result;
            do
            {
                result = await _client.ReceiveAsync(buffer, timeout.Token);
                text.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
            }
            while (!result.EndOfMessage);

            var message = JsonNode.Parse(text.ToString())!;
            if (message["type"]!.ToString() == type)
            {
                return message;
            }
        }
    }
}

public class LegacyApiHelperTests
{
    [Theory]
    [InlineData("""{"status":200,"response":"{\"code\":0,\"message\":\"ok\"}"}""", true, "0")]
    [InlineData("""{"status":200,"response":{"code":98001004,"message":"bad sign"}}""", false, "98001004")]
    [InlineData("""{"status":403,"statusText":"Forbidden","response":""}""", false, "403")]
    public void Page_xhr_results_map_to_pin_results(string raw, bool success, string code)
    {
        var result = TikTokLiveControl.Infrastructure.LegacyApi.LegacyResponseMapper.MapMonitorControlActionResult(raw, "p1");

        Assert.Equal((success, code, "p1"), (result.Success, result.ResponseCode, result.ProductId));
        // The error message is empty exactly when the call succeeded.
        Assert.Equal(success, string.IsNullOrEmpty(result.ErrorMessage));
    }

    [Fact]
    public void Signature_values_and_unlisted_headers_are_left_out()
    {
        // msToken and X-Bogus are removed while room_id is kept.
        Assert.Equal("https://shop.tiktok.com/a?room_id=7", TikTokLiveControl.Infrastructure.LegacyCompat.LegacyShopApiClient.StripLegacySignatureQuery("https://shop.tiktok.com/a?msToken=x&room_id=7&X-Bogus=y"));
        // Keys are lower-cased and only allowed ones are kept. Cookie is not allowed and Accept
        // has an empty value, so only x-csrftoken remains.
        var headers = TikTokLiveControl.Infrastructure.LegacyApi.BrowserPinExecutor.NormalizeLegacyHeaders(new Dictionary<string, string> { ["Cookie"] = "c", ["X-CSRFToken"] = "t", ["Accept"] = "" }, ["accept", "x-csrftoken"]);
        Assert.Equal("x-csrftoken", TikTokLiveControl.Infrastructure.LegacyApi.BrowserPinExecutor.BuildHeaderKeyPreview(headers));
        Assert.Equal("https://shop.tiktok.com/api/v1/streamer_desktop/live_product/pin/get?room_id=7", TikTokLiveControl.Infrastructure.LegacyApi.LegacyEndpointDefinitions.ProductPinnedCard.BuildUrl(new Dictionary<string, string> { ["room_id"] = "7" }));
    }
}
