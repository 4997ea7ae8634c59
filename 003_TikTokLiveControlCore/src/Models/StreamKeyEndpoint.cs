/*
 * Describes one HTTP request to try when fetching push information: URL, method, body and headers,
 * plus flags saying whether it needs a room id or a CSRF token. Header names are matched without
 * regard to case.
 */
namespace TikTokLiveControl.Core.Models;

public sealed class StreamKeyEndpoint
{
    public string Name { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string Method { get; set; } = "GET";
    public string Body { get; set; } = string.Empty;
    public Dictionary<string, string> Headers { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public string Source { get; set; } = string.Empty;
    public bool RequiresRoomId { get; set; }
    public bool RequiresCsrf { get; set; }
}
