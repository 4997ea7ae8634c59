/*
 * Lists the configured stream-key HTTP endpoints and a note. It also includes an example entry
 * showing the shape of URL, body and header templates.
 */
namespace TikTokLiveControl.Core.Models;

public sealed class StreamKeyEndpointCatalog
{
    public List<StreamKeyEndpoint> Endpoints { get; set; } = [];

    public string Notes { get; set; } = "未确认真实推流码 endpoint 前不要写死。可在确认后添加。";

    /// <summary>
    /// Each catalog instance builds its own Example. Its {{...}} tokens mark values to substitute.
    /// The header dictionary ignores case, so "Content-Type" matches "content-type".
    /// </summary>
    public StreamKeyEndpoint Example { get; set; } = new()
    {
        Name = "Example only",
        Url = "https://example.com/api?room_id={{roomId}}",
        Method = "POST",
        RequiresRoomId = true,
        RequiresCsrf = true,
        Source = "Example placeholder only; do not call as a real endpoint.",
        Body = "{\"room_id\":\"{{roomId}}\"}",
        Headers = new(StringComparer.OrdinalIgnoreCase)
        {
            ["x-csrftoken"] = "{{csrf}}",
            ["content-type"] = "application/json",
            ["user-agent"] = "{{userAgent}}",
            ["referer"] = "{{referer}}"
        }
    };
}
