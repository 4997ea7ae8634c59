namespace TikTokLiveControl.Core.LegacyModels;

/// <summary>
/// One product of the live room's product list, from the dashboard API or the shop socket.
/// </summary>
public sealed class LegacyMonitorProductInfo
{
    public string ProductId { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public int Index { get; set; }
    public string ImageUrl { get; set; } = string.Empty;
    public string Price { get; set; } = string.Empty;
    public bool IsPinned { get; set; }
    public int ProductClicks { get; set; }
    public int DirectSales { get; set; }
    public int AddToCartCount { get; set; }
    public string Source { get; set; } = "API";
}

public sealed class LegacyMonitorDataUpdatePayload
{
    public string TaskId { get; set; } = string.Empty;
    public string RoomId { get; set; } = string.Empty;
    public string UpdateSource { get; set; } = string.Empty;
    public DateTimeOffset? Timestamp { get; set; }
    public LegacyMonitorTransportDataPayload Data { get; set; } = new();
}

public sealed class LegacyMonitorPinStatusPayload
{
    public string TaskId { get; set; } = string.Empty;
    public string RoomId { get; set; } = string.Empty;
    public string UpdateSource { get; set; } = string.Empty;
    public DateTimeOffset? Timestamp { get; set; }
    public LegacyMonitorPinStatus PinStatus { get; set; } = new();
}

public enum LegacyMonitorLiveEventStatus
{
    Idle = 0,
    Connecting = 1,
    Connected = 2,
    Disconnected = 3,
    Error = 4
}

/// <summary>
/// The websocket section of the shop socket config response.
/// </summary>
public sealed class LegacyShopWsConfigResponseDto
{
}

public sealed class LegacyPinRotationStrategyResult
{
}

/// <summary>
/// A pin command carried from the board to the browser pin executor.
/// </summary>
public sealed class LegacyMonitorBrowserPinRequest
{
    public string TaskId { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string RoomId { get; set; } = string.Empty;
    public string ProductId { get; set; } = string.Empty;
    public string ProductTitle { get; set; } = string.Empty;
    public int ProductIndex { get; set; }
    public bool RequireExactProductMatch { get; set; }
    public LegacyMonitorRequestContext Context { get; set; } = new();
}

/// <summary>
/// A comment command carried from the board to the browser comment executor.
/// </summary>
public sealed class LegacyMonitorBrowserCommentRequest
{
    public string TaskId { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string TargetUrl { get; set; } = string.Empty;
    public string TargetUsername { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}
