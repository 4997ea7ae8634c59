/*
 * Holds the address settings for a realtime WebSocket monitor, a switch that enables it, and an
 * optional preview room id.
 */
namespace TikTokLiveControl.Core.Models;

public sealed class MonitorSettings
{
    public bool EnableRealtimeWebSocket { get; set; } = true;
    public string WebSocketUrl { get; set; } = "ws://localhost:9527";
    public string MonitorHost { get; set; } = "localhost";
    public int MonitorPort { get; set; } = 9527;
    public string PreviewRoomId { get; set; } = string.Empty;
}
