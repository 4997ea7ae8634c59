using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using TikTokLiveControl.Core.LegacyModels;
using TikTokLiveControl.Core.Models;
using TikTokLiveControl.Core.Services;

namespace TikTokLiveControl.Infrastructure.LegacyCompat;

/// <summary>
/// One message to the localhost board: {type, taskId, data}.
/// </summary>
public sealed record LegacyMonitorBoardMessage(string Type, string TaskId, object Data);

/// <summary>
/// The monitor hub: holds each task's board view (task, live data, products, pin status) and
/// publishes every change to the board server.
/// </summary>
public sealed class LegacyMonitorEventService
{
    private readonly IAppLogger _logger;
    private readonly object _gate = new();
    private Dictionary<string, LegacyMonitorTransportTaskPayload> _tasks = new(StringComparer.OrdinalIgnoreCase);

    public LegacyMonitorEventService(IAppLogger logger)
    {
        _logger = logger;
    }

    public event Action<LegacyMonitorBoardMessage>? Published;

    public void SyncTasks(IReadOnlyList<LiveTaskModel> tasks, IReadOnlyList<LegacyTaskRuntimeContext> contexts)
    {
        lock (_gate)
        {
            _tasks = tasks.ToDictionary(task => task.Id, task =>
            {
                var payload = _tasks.GetValueOrDefault(task.Id) ?? new LegacyMonitorTransportTaskPayload();
                payload.TaskId = task.Id;
                payload.TaskName = task.Name;
                payload.AccountId = task.AccountId ?? string.Empty;
                payload.AccountName = task.AccountName;
                payload.RoomId = string.IsNullOrWhiteSpace(payload.RoomId) ? task.RoomId : payload.RoomId;
                payload.SessionState = new { status = task.Status.ToString(), statusText = task.StatusDisplayText, reconnectCount = contexts.FirstOrDefault(context => context.TaskId == task.Id)?.ReconnectCount ?? task.ReconnectCount };
                return payload;
            }, StringComparer.OrdinalIgnoreCase);
        }

        Publish("tasks", string.Empty, GetTaskPayloads());
    }

    public IReadOnlyList<LegacyMonitorTransportTaskPayload> GetTaskPayloads()
    {
        lock (_gate)
        {
            return _tasks.Values.ToList();
        }
    }

    public void PublishData(string taskId, LegacyMonitorTransportDataPayload data, string updateSource)
    {
        lock (_gate)
        {
            if (_tasks.TryGetValue(taskId, out var task))
            {
                data.Products = task.Data.Products.Count > 0 && data.Products.Count == 0 ? task.Data.Products : data.Products;
                task.Data = data;
                task.RoomId = string.IsNullOrWhiteSpace(data.RoomId) ? task.RoomId : data.RoomId;
            }
        }

        Publish("dataUpdate", taskId, new LegacyMonitorDataUpdatePayload { TaskId = taskId, RoomId = data.RoomId, UpdateSource = updateSource, Timestamp = DateTimeOffset.Now, Data = data });
    }

    public void PublishProducts(string taskId, IReadOnlyList<LegacyMonitorProductInfo> products, string updateSource)
    {
        string roomId;
        lock (_gate)
        {
            var task = _tasks.GetValueOrDefault(taskId);
            if (task is not null)
            {
                task.Products = products;
                task.Data.Products = products;
            }

            roomId = task?.RoomId ?? string.Empty;
        }

        Publish("productsUpdate", taskId, new LegacyMonitorProductsUpdatePayload { Success = true, TaskId = taskId, RoomId = roomId, UpdateSource = updateSource, Products = products, TotalCount = products.Count, ProductListState = products.Count == 0 ? LegacyProductListStates.Empty : LegacyProductListStates.Ready });
    }

    public void PublishPinStatus(string taskId, LegacyMonitorPinStatus pinStatus, string updateSource)
    {
        string roomId;
        lock (_gate)
        {
            var task = _tasks.GetValueOrDefault(taskId);
            if (task is not null)
            {
                task.PinStatus = pinStatus;
            }

            roomId = task?.RoomId ?? string.Empty;
        }

        Publish("pinStatus", taskId, new LegacyMonitorPinStatusPayload { TaskId = taskId, RoomId = roomId, UpdateSource = updateSource, Timestamp = DateTimeOffset.Now, PinStatus = pinStatus });
    }

    private void Publish(string type, string taskId, object data)
    {
        try
        {
            Published?.Invoke(new LegacyMonitorBoardMessage(type, taskId, data));
        }
        catch (Exception ex)
        {
            _logger.Error($"Monitor event publish failed. Type={type} TaskId={taskId}", ex);
        }
    }
}

/// <summary>
/// Takes what the dashboard page's network traffic shows (captured requests, response bodies,
/// shop socket frames), keeps each task's request context and products, publishes live data and
/// products, and carries pin and comment requests to the browser executors the main window sets.
/// </summary>
public sealed class LegacyMonitorSessionManager
{
    private readonly LegacyMonitorEventService _events;
    private readonly IAppLogger _logger;
    private readonly ConcurrentDictionary<string, LegacyMonitorRequestContext> _contexts = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, IReadOnlyList<LegacyMonitorProductInfo>> _products = new(StringComparer.OrdinalIgnoreCase);
    private Func<string, LiveTaskModel?> _taskResolver = _ => null;
    private Func<string, AccountModel?> _accountResolver = _ => null;

    public LegacyMonitorSessionManager(LegacyMonitorEventService events, LegacyMonitorRequestService requests, LegacyMonitorSessionCompatService sessions, IAppLogger logger)
    {
        _events = events;
        _logger = logger;
    }

    public Func<LegacyMonitorBrowserPinRequest, CancellationToken, Task<LegacyMonitorControlActionResult>>? BrowserPinExecutor { get; set; }

    public Func<LegacyMonitorBrowserCommentRequest, CancellationToken, Task<LegacyMonitorControlActionResult>>? BrowserCommentExecutor { get; set; }

    /// <summary>
    /// Lets a pin asked for on the localhost board run in the hidden pin browser.
    /// </summary>
    public bool LocalhostBoardWebViewFallbackEnabled { get; set; }

    public void ConfigureDirectCommentSender(TikTokLiveDirectCommentSender sender, Func<string, LiveTaskModel?> taskResolver, Func<string, AccountModel?> accountResolver)
    {
        _taskResolver = taskResolver;
        _accountResolver = accountResolver;
    }

    /// <summary>
    /// Records the product list, pin and pin/get requests the page sends, with their headers and
    /// the session's cookie, user agent, csrf token and room id.
    /// </summary>
    public void RegisterCdpRequestWillBeSent(string taskId, string requestId, string url, string? postData, Dictionary<string, string> headers)
    {
        var context = _contexts.GetOrAdd(taskId, _ => new LegacyMonitorRequestContext());
        context.Cookies = headers.GetValueOrDefault("cookie") ?? context.Cookies;
        context.UserAgent = headers.GetValueOrDefault("user-agent") ?? context.UserAgent;
        context.CsrfToken = headers.GetValueOrDefault("x-csrftoken") ?? context.CsrfToken;
        var roomId = QueryValue(url, "room_id");
        context.RoomId = string.IsNullOrWhiteSpace(roomId) ? context.RoomId : roomId;
        var captured = new Dictionary<string, string>(headers, StringComparer.OrdinalIgnoreCase);
        if (url.Contains("/live_product/pin/get", StringComparison.OrdinalIgnoreCase))
        {
            (context.CapturedPinGetUrl, context.CapturedPinGetHeaders) = (url, captured);
        }
        else if (url.Contains("/live_product/pin", StringComparison.OrdinalIgnoreCase))
        {
            (context.CapturedProductPinUrl, context.CapturedProductPinPostDataTemplate, context.CapturedProductPinHeaders) = (url, postData ?? string.Empty, captured);
        }
        else if (url.Contains("/live_product/list", StringComparison.OrdinalIgnoreCase))
        {
            (context.CapturedProductListUrl, context.CapturedProductListHeaders) = (url, captured);
        }
    }

    /// <summary>
    /// Nothing to keep: the bridge hands each body over with its URL in ProcessApiResponseAsync.
    /// </summary>
    public void RegisterCdpResponseReceived(string taskId, string requestId, string url)
    {
    }

    public void RegisterCdpLoadingFinished(string taskId, string requestId)
    {
    }

    public void RegisterCdpBodyUnavailable(string taskId, string requestId, string message)
    {
        _logger.Info($"Monitor response body unavailable. TaskId={taskId} RequestId={requestId} Reason={message}");
    }

    public void RegisterCdpWebSocketCreated(string taskId, string url)
    {
        _logger.Info($"Monitor page opened a socket. TaskId={taskId} Url={LegacyShopApiClient.StripLegacySignatureQuery(url)}");
    }

    /// <summary>
    /// Routes a response body by its URL: the product list becomes the task's products, live stats
    /// and room status become its live data, pin/get its pinned product. Never throws.
    /// </summary>
    public Task<LegacyMonitorResponseRouteResult> ProcessApiResponseAsync(string taskId, string requestId, string url, string body)
    {
        var result = new LegacyMonitorResponseRouteResult { Route = RouteOf(url), RoomId = QueryValue(url, "room_id") };
        try
        {
            var root = JsonNode.Parse(body) as JsonObject;
            var code = root?["code"]?.ToString() ?? "0";
            var data = root?["data"] as JsonObject;
            if (code != "0" || data is null)
            {
                result.ErrorMessage = $"code={code} message={root?["message"]}";
                return Task.FromResult(result);
            }

            switch (result.Route)
            {
                case "products":
                    result.ProductsResult = ParseProducts(data);
                    _products[taskId] = result.ProductsResult.Products;
                    _events.PublishProducts(taskId, result.ProductsResult.Products, LegacyCachedProductsUpdateSources.ParseProductList);
                    break;
                case "stats":
                    result.PollingResult = ParseStats(data);
                    result.RoomId = string.IsNullOrWhiteSpace(result.RoomId) ? Text(data, "room_id") : result.RoomId;
                    _events.PublishData(taskId, ToTransport(taskId, result.RoomId, result.PollingResult, LegacyMonitorDataSource.Http), LegacyMonitorDataUpdateSources.LivePolling);
                    break;
                case "pin-get":
                    result.PinGetParsed = true;
                    result.CurrentPinnedProductId = Text(data, "product_id");
                    result.PinGetParseSucceeded = result.CurrentPinnedProductId.Length > 0;
                    result.PinGetProductIdMissing = !result.PinGetParseSucceeded;
                    break;
            }

            result.Success = result.Route != "other";
        }
        catch (Exception ex)
        {
            result.ErrorMessage = ex.Message;
            _logger.Error($"Monitor response parse failed. TaskId={taskId} Route={result.Route}", ex);
        }

        return Task.FromResult(result);
    }

    /// <summary>
    /// A shop socket frame {type, data}: CoreStats become live data, ProductStats update the
    /// products' counters.
    /// </summary>
    public void ProcessShopWsMessage(string taskId, string json)
    {
        try
        {
            var root = JsonNode.Parse(json) as JsonObject;
            var data = root?["data"] as JsonObject;
            var stats = root?["data"] as JsonArray;
            switch (root?["type"]?.ToString())
            {
                case LegacyShopWsMessageTypes.CoreStats when data is not null:
                    _events.PublishData(taskId, ToTransport(taskId, Text(data, "room_id"), ParseStats(data), LegacyMonitorDataSource.Wss), LegacyMonitorDataUpdateSources.ShopWssCoreStats);
                    break;
                case LegacyShopWsMessageTypes.ProductStats when stats is not null:
                    var byId = stats.OfType<JsonObject>().ToDictionary(item => Text(item, "product_id"), item => item);
                    var products = _products.GetValueOrDefault(taskId) ?? [];
                    foreach (var product in products.Where(product => byId.ContainsKey(product.ProductId)))
                    {
                        product.ProductClicks = Int(byId[product.ProductId], "product_clicks") ?? product.ProductClicks;
                        product.DirectSales = Int(byId[product.ProductId], "direct_sales") ?? product.DirectSales;
                        product.AddToCartCount = Int(byId[product.ProductId], "add_to_cart_count") ?? product.AddToCartCount;
                        product.Source = LegacyProductInfoSource.Wss;
                    }

                    _events.PublishProducts(taskId, products, LegacyCachedProductsUpdateSources.OnShopWsProductStats);
                    break;
            }
        }
        catch (JsonException ex)
        {
            _logger.Error($"Shop socket frame unreadable. TaskId={taskId}", ex);
        }
    }

    /// <summary>
    /// A pin asked for on the board, run by the browser pin executor with the task's captured
    /// request context.
    /// </summary>
    public async Task<LegacyMonitorControlActionResult> PinProductAsync(string taskId, string productId, int productIndex, CancellationToken cancellationToken)
    {
        var task = _taskResolver(taskId);
        if (task is null)
        {
            return Fail("pin", "任务不存在或未加载。", "task-not-found", productId);
        }

        var product = (_products.GetValueOrDefault(taskId) ?? []).FirstOrDefault(item => item.ProductId == productId);
        var context = _contexts.GetOrAdd(taskId, _ => new LegacyMonitorRequestContext());
        context.AccountId = task.AccountId ?? string.Empty;
        if (!LocalhostBoardWebViewFallbackEnabled || BrowserPinExecutor is not { } executor)
        {
            return Fail("pin", "置顶通道未就绪：请先打开主窗口并进入账号的直播商品后台。", "pin-channel-not-ready", productId);
        }

        _logger.Info($"Pin requested from localhost board. TaskId={taskId} ProductId={productId} reason=pin_requested_from_localhost_board");
        var result = await executor(new LegacyMonitorBrowserPinRequest
        {
            TaskId = taskId,
            AccountId = task.AccountId ?? string.Empty,
            RoomId = string.IsNullOrWhiteSpace(context.RoomId) ? task.RoomId : context.RoomId,
            ProductId = productId,
            ProductTitle = product?.Title ?? string.Empty,
            ProductIndex = Math.Max(0, product?.Index ?? productIndex),
            RequireExactProductMatch = true,
            Context = context
        }, cancellationToken).ConfigureAwait(false);
        if (result.Success)
        {
            _events.PublishPinStatus(taskId, new LegacyMonitorPinStatus
            {
                Success = true,
                TaskId = taskId,
                Status = "pinned",
                CurrentPinnedProductId = productId,
                CurrentPinnedProductTitle = product?.Title ?? string.Empty,
                LastPinTime = DateTimeOffset.Now,
                LastMethodUsed = result.MethodUsed
            }, LegacyPinStatusUpdateSources.BrowserFallback);
        }

        return result;
    }

    /// <summary>
    /// A comment asked for on the board, sent by the browser comment executor on the account's
    /// live page.
    /// </summary>
    public async Task<LegacyMonitorControlActionResult> SendCommentAsync(string taskId, string message, CancellationToken cancellationToken)
    {
        var task = _taskResolver(taskId);
        if (task is null)
        {
            return Fail("auto-comment", "任务不存在或未加载。", "task-not-found");
        }

        if (BrowserCommentExecutor is not { } executor)
        {
            return Fail("auto-comment", "评论通道未就绪：请先打开主窗口并登录账号。", "comment-channel-not-ready");
        }

        var account = string.IsNullOrWhiteSpace(task.AccountId) ? null : _accountResolver(task.AccountId);
        return await executor(new LegacyMonitorBrowserCommentRequest
        {
            TaskId = taskId,
            AccountId = task.AccountId ?? string.Empty,
            TargetUsername = AccountModel.NormalizeUsername(account?.Username),
            Message = message
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Drops every task's captured state; the next page visit captures afresh.
    /// </summary>
    public void StopAll()
    {
        _contexts.Clear();
        _products.Clear();
    }

    private static LegacyMonitorControlActionResult Fail(string operation, string message, string code, string productId = "") => new()
    {
        Success = false,
        ProductId = productId,
        Operation = operation,
        ResponseCode = code,
        ResponseMessage = message,
        ErrorMessage = message,
        DataSource = "LocalhostBoard"
    };

    private static string RouteOf(string url) =>
        url.Contains("/live_product/pin/get", StringComparison.OrdinalIgnoreCase) ? "pin-get"
        : url.Contains("/live_product/list", StringComparison.OrdinalIgnoreCase) ? "products"
        : url.Contains("/core/stats", StringComparison.OrdinalIgnoreCase) || url.Contains("/room/status", StringComparison.OrdinalIgnoreCase) ? "stats"
        : "other";

    private static LegacyMonitorProductsParseResult ParseProducts(JsonObject data)
    {
        var list = (data["products"] ?? data["product_list"] ?? data["list"]) as JsonArray ?? [];
        var products = list.OfType<JsonObject>().Select((item, index) => new LegacyMonitorProductInfo
        {
            ProductId = Text(item, "product_id", "id"),
            Title = Text(item, "title", "product_name", "name"),
            Index = index,
            ImageUrl = Text(item, "cover", "image"),
            Price = Text(item, "price", "sale_price"),
            IsPinned = item["is_pinned"]?.ToString() is "true" or "1" || item["pin_status"]?.ToString() == "1",
            ProductClicks = Int(item, "product_clicks") ?? 0,
            DirectSales = Int(item, "direct_sales") ?? 0,
            AddToCartCount = Int(item, "add_to_cart_count") ?? 0,
            Source = LegacyProductInfoSource.Api
        }).Where(product => product.ProductId.Length > 0).ToList();
        return new LegacyMonitorProductsParseResult
        {
            Success = true,
            Products = products,
            ProductListState = products.Count == 0 ? LegacyProductListStates.Empty : LegacyProductListStates.Ready,
            DataSource = LegacyProductInfoSource.Api
        };
    }

    private static LegacyMonitorPollingResult ParseStats(JsonObject data)
    {
        var gmv = Decimal(data, "direct_gmv_local", "gmv");
        var viewers = Int(data, "current_viewers", "viewer_count");
        var impressions = Int(data, "impressions");
        var clicks = Int(data, "product_clicks");
        var sales = Int(data, "direct_sales");
        var likes = Int(data, "like_count");
        var duration = Int(data, "duration", "live_duration");
        var enterRoomRate = Decimal(data, "enter_room_rate");
        var avgViewDuration = Decimal(data, "avg_view_duration");
        return new LegacyMonitorPollingResult
        {
            Success = true,
            IsLive = data["status"]?.ToString() is null or "2" or "live",
            LiveStatus = data["status"]?.ToString() ?? string.Empty,
            DurationSeconds = duration ?? 0,
            DurationFormatted = duration is null ? string.Empty : $"{duration.Value / 3600:00}:{TimeSpan.FromSeconds(duration.Value):mm\\:ss}",
            Gmv = gmv ?? 0,
            HasGmv = gmv is not null,
            ViewerCount = viewers ?? 0,
            HasViewerCount = viewers is not null,
            Impressions = impressions ?? 0,
            HasImpressions = impressions is not null,
            ProductClicks = clicks ?? 0,
            HasProductClicks = clicks is not null,
            DirectSales = sales ?? 0,
            HasDirectSales = sales is not null,
            LikeCount = likes ?? 0,
            HasLikeCount = likes is not null,
            EnterRoomRate = (double)(enterRoomRate ?? 0),
            HasEnterRoomRate = enterRoomRate is not null,
            AvgViewDuration = (double)(avgViewDuration ?? 0),
            HasAvgViewDuration = avgViewDuration is not null,
            CurrencySymbol = Text(data, "currency_symbol") is { Length: > 0 } symbol ? symbol : "$"
        };
    }

    /// <summary>
    /// A body carries only some metrics: each one it lacks keeps the task's previous value.
    /// </summary>
    private LegacyMonitorTransportDataPayload ToTransport(string taskId, string roomId, LegacyMonitorPollingResult stats, LegacyMonitorDataSource source)
    {
        var previous = _events.GetTaskPayloads().FirstOrDefault(task => string.Equals(task.TaskId, taskId, StringComparison.OrdinalIgnoreCase))?.Data ?? new LegacyMonitorTransportDataPayload();
        return new()
        {
            TaskId = taskId,
            RoomId = roomId,
            DataSource = source.ToString(),
            IsConnected = true,
            LiveStatus = string.IsNullOrEmpty(stats.LiveStatus) ? previous.LiveStatus : stats.LiveStatus,
            LiveDuration = string.IsNullOrEmpty(stats.DurationFormatted) ? previous.LiveDuration : stats.DurationFormatted,
            Gmv = stats.HasGmv ? stats.Gmv : previous.Gmv,
            ViewerCount = stats.HasViewerCount ? stats.ViewerCount : previous.ViewerCount,
            Impressions = stats.HasImpressions ? stats.Impressions : previous.Impressions,
            AvgViewDuration = stats.HasAvgViewDuration ? stats.AvgViewDuration : previous.AvgViewDuration,
            ProductClicks = stats.HasProductClicks ? stats.ProductClicks : previous.ProductClicks,
            DirectSales = stats.HasDirectSales ? stats.DirectSales : previous.DirectSales,
            EnterRoomRate = stats.HasEnterRoomRate ? stats.EnterRoomRate : previous.EnterRoomRate,
            LikeCount = stats.HasLikeCount ? stats.LikeCount : previous.LikeCount,
            CurrencySymbol = stats.CurrencySymbol,
            LastUpdateTime = DateTimeOffset.Now
        };
    }

    private static string QueryValue(string url, string key)
    {
        var query = url.Contains('?') ? url[(url.IndexOf('?') + 1)..] : string.Empty;
        return query.Split('&').Select(pair => pair.Split('=', 2)).FirstOrDefault(pair => pair.Length == 2 && pair[0] == key)?[1] ?? string.Empty;
    }

    private static string Text(JsonObject item, params string[] names) => names.Select(name => item[name]?.ToString()).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;

    private static int? Int(JsonObject item, params string[] names) => Decimal(item, names) is { } value ? (int)value : null;

    private static decimal? Decimal(JsonObject item, params string[] names)
    {
        foreach (var name in names)
        {
            if (decimal.TryParse(item[name]?.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value))
            {
                return value;
            }
        }

        return null;
    }
}

/// <summary>
/// Runs the board's commands: pin a product, send a comment.
/// </summary>
public sealed class LegacyMonitorControlService
{
    private readonly LegacyMonitorSessionManager _manager;
    private readonly IAppLogger _logger;

    public LegacyMonitorControlService(LegacyMonitorEventService events, LegacyMonitorSessionManager manager, IAppLogger logger, LegacyTaskManagerService taskManager, AccountRepository accounts, TikTokLiveEventSidecarService liveEvents)
    {
        _manager = manager;
        _logger = logger;
    }

    /// <summary>
    /// A board command {type, taskId, data}: pinProduct {productId, productIndex} or sendComment
    /// {message}. Anything else fails with a message.
    /// </summary>
    public async Task<LegacyMonitorControlActionResult> HandleAsync(string type, string taskId, JsonObject? data, CancellationToken cancellationToken)
    {
        _logger.Info($"Board command. Type={type} TaskId={taskId}");
        return type switch
        {
            "pinProduct" => await _manager.PinProductAsync(taskId, data?["productId"]?.ToString() ?? string.Empty, int.TryParse(data?["productIndex"]?.ToString(), out var index) ? index : 0, cancellationToken).ConfigureAwait(false),
            "sendComment" when !string.IsNullOrWhiteSpace(data?["message"]?.ToString()) => await _manager.SendCommentAsync(taskId, data!["message"]!.ToString().Trim(), cancellationToken).ConfigureAwait(false),
            _ => new LegacyMonitorControlActionResult { Operation = type, ErrorMessage = "无法识别的看板指令或缺少内容。", ResponseCode = "bad-command" }
        };
    }
}

/// <summary>
/// Ends the monitor for shutdown without the UI thread: drops the sessions and stops the board
/// servers.
/// </summary>
public sealed class LegacyMonitorSessionService
{
    private readonly LegacyMonitorSessionManager _manager;
    private readonly IAppLogger _logger;

    public LegacyMonitorSessionService(LegacyMonitorSessionManager manager, LegacyMonitorEventService events, IAppLogger logger)
    {
        _manager = manager;
        _logger = logger;
    }

    public async Task ForceCloseForShutdownAsync()
    {
        _logger.Info($"Monitor lifecycle {LegacyMonitorLifecyclePhases.ForceClosingForShutdown}");
        _manager.StopAll();
        await LegacyMonitorServer.StopAllAsync().ConfigureAwait(false);
        _logger.Info($"Monitor lifecycle {LegacyMonitorLifecyclePhases.Stopped}");
    }
}

/// <summary>
/// Composed at start-up; shop requests go through the page, not through it.
/// </summary>
public sealed class LegacyMonitorRequestService
{
    public LegacyMonitorRequestService(IAppLogger logger, LegacySignerReauthBridge signerReauthBridge)
    {
    }
}

/// <summary>
/// Composed at start-up and not called.
/// </summary>
public sealed class LegacyMonitorSessionCompatService
{
    public LegacyMonitorSessionCompatService(IAppLogger logger, LegacyMonitorEventService events, LegacyMonitorRequestService requests)
    {
    }
}

/// <summary>
/// Composed at start-up and not called.
/// </summary>
public sealed class LegacyProductSessionManager
{
    public LegacyProductSessionManager(LegacyMonitorEventService events, LegacyMonitorSessionManager manager, IAppLogger logger)
    {
    }
}

/// <summary>
/// Composed at start-up and not started.
/// </summary>
public sealed class LegacyLiveEventServerCompat
{
    public LegacyLiveEventServerCompat(IAppLogger logger)
    {
    }
}

/// <summary>
/// Composed at start-up and not started: no live-event program ships with the client.
/// </summary>
public sealed class TikTokLiveEventSidecarService
{
    public TikTokLiveEventSidecarService(IAppLogger logger, LegacyMonitorEventService events)
    {
    }
}

/// <summary>
/// Composed at start-up; no comment endpoint is configured, so comments go through the browser.
/// </summary>
public sealed class TikTokLiveDirectCommentSender
{
    public TikTokLiveDirectCommentSender(IAppLogger logger, AiSettingsService aiSettings, AppSettingsService settings, Func<LegacySignerCredentials> credentials)
    {
    }
}
