using System.Text.Json;
using System.Text.Json.Nodes;
using TikTokLiveControl.Core.LegacyModels;

namespace TikTokLiveControl.Infrastructure.LegacyApi;

/// <summary>
/// A shop dashboard endpoint the pin path reads: its address under the dashboard host and the
/// request headers worth carrying over from the captured requests.
/// </summary>
public sealed class LegacyEndpointDefinition
{
    public LegacyEndpointDefinition(string path, params string[] headerNames)
    {
        Path = path;
        HeaderNames = headerNames;
    }

    public string Path { get; }

    public IReadOnlyList<string> HeaderNames { get; }

    /// <summary>
    /// The endpoint with the captured query values (room_id among them), URL-encoded.
    /// </summary>
    public string BuildUrl(IReadOnlyDictionary<string, string>? queryValues)
    {
        var query = string.Join('&', (queryValues ?? new Dictionary<string, string>()).Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value)));
        return LegacyEndpointDefinitions.ShopHost + Path + (query.Length == 0 ? string.Empty : "?" + query);
    }
}

/// <summary>
/// The dashboard endpoints the monitor tracks (LegacyMonitorCdpBridge) that the pin path reads.
/// </summary>
public static class LegacyEndpointDefinitions
{
    public const string ShopHost = "https://shop.tiktok.com";

    public static LegacyEndpointDefinition ProductPinnedCard { get; } = new("/api/v1/streamer_desktop/live_product/pin/get", "accept", "content-type", "x-csrftoken");

    public static LegacyEndpointDefinition ProductPinnedCardList { get; } = new("/api/v1/streamer_desktop/live_product/list", "accept", "content-type", "x-csrftoken");
}

/// <summary>
/// Reads the JSON the page's XHR script returns ({status, statusText, response}) where the shop
/// answer is {code, message, data}: success is a 2xx status with code 0.
/// </summary>
public static class LegacyResponseMapper
{
    public static LegacyMonitorControlActionResult MapMonitorControlActionResult(string rawXhrJson, string productId)
    {
        var result = new LegacyMonitorControlActionResult { ProductId = productId, Operation = "pin", MethodUsed = "browser-xhr", DataSource = "WebView" };
        try
        {
            var xhr = JsonNode.Parse(rawXhrJson) as JsonObject;
            var status = xhr?["status"]?.GetValue<int>() ?? 0;
            var response = xhr?["response"] is JsonValue text && text.TryGetValue<string>(out var raw) ? (string.IsNullOrWhiteSpace(raw) ? null : JsonNode.Parse(raw)) : xhr?["response"];
            var code = response?["code"]?.ToString() ?? string.Empty;
            result.ResponseCode = code.Length == 0 ? status.ToString() : code;
            result.ResponseMessage = response?["message"]?.ToString() ?? xhr?["statusText"]?.ToString() ?? string.Empty;
            result.HeaderPreview = $"status={status}";
            result.Success = status is >= 200 and < 300 && code == "0";
            result.ErrorMessage = result.Success ? string.Empty : FirstText(xhr?["error"]?.ToString(), result.ResponseMessage, $"接口返回 status={status} code={code}");
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            result.ResponseCode = "invalid-json";
            result.ErrorMessage = "页面接口返回了无法识别的数据。";
        }

        return result;
    }

    private static string FirstText(params string?[] values) => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
}

public static class BrowserPinExecutor
{
    /// <summary>
    /// The named headers found among the captured ones, names lower-cased.
    /// </summary>
    public static Dictionary<string, string> NormalizeLegacyHeaders(IReadOnlyDictionary<string, string>? headers, IReadOnlyList<string> headerNames)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in headerNames)
        {
            var match = headers?.FirstOrDefault(pair => string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(match?.Value))
            {
                result[name.ToLowerInvariant()] = match.Value.Value;
            }
        }

        return result;
    }

    /// <summary>
    /// The header names only, for logs; values are never shown.
    /// </summary>
    public static string BuildHeaderKeyPreview(IReadOnlyDictionary<string, string> headers) => string.Join(",", headers.Keys.OrderBy(key => key, StringComparer.OrdinalIgnoreCase));
}
