using System.Text.RegularExpressions;
using TikTokLiveControl.Core.Models;
using TikTokLiveControl.Core.Services;

namespace TikTokLiveControl.Infrastructure;

/// <summary>
/// Finds an account's push URL, stream key and room id in a snapshot of the go-live page and saves
/// them on the account.
/// </summary>
public sealed partial class StreamKeyService
{
    private readonly IAppDataRepository _repository;
    private readonly IAppLogger _logger;

    public StreamKeyService(IAppDataRepository repository, TikTokApiProxyClient apiProxy, IAppLogger logger)
    {
        _repository = repository;
        _logger = logger;
    }

    public async Task<StreamKeyResult> RefreshByWebViewAsync(AccountModel account, WebViewSessionInfo? session, string pageSnapshot, string currentUrl)
    {
        var (parsed, roomId) = ParsePageText(pageSnapshot, "PageSnapshot");
        if (!parsed.Success)
        {
            _logger.Info($"Stream key not found in page snapshot. AccountId={account.Id} Url={currentUrl}");
            return StreamKeyResult.Fail(parsed.ErrorMessage);
        }

        var info = new RtmpInfoModel
        {
            AccountId = account.Id,
            RtmpUrl = parsed.RtmpUrl,
            StreamKey = parsed.StreamKey,
            RoomId = roomId,
            FullPushUrl = parsed.FullPushUrl,
            SourceMethod = StreamKeyMethod.WebViewCapture.ToString(),
            SourceDetail = currentUrl,
            ParseWarnings = parsed.ParseWarnings,
            RawJsonSummary = $"source=page-snapshot room_id={roomId} key={parsed.StreamKeyMasked}"
        };
        AccountModel? saved = null;
        await _repository.UpdateAsync(store => saved = RtmpService.ApplyToAccount(store, info)).ConfigureAwait(false);
        if (saved is not null)
        {
            account.RtmpInfo = info;
            account.StreamStatus = saved.StreamStatus;
        }

        _logger.Info($"Stream key saved from page snapshot. AccountId={account.Id} Key={parsed.StreamKeyMasked} RoomId={roomId}");
        return new StreamKeyResult { Success = true, Message = "已从当前页面获取推流参数。", Info = info, RawJsonSummary = info.RawJsonSummary, Warnings = parsed.ParseWarnings };
    }

    /// <summary>
    /// Finds a push URL with its key, or a server URL and a key field, and a room id in page text
    /// or a response body.
    /// </summary>
    public static (PushUrlParseResult Push, string RoomId) ParsePageText(string? text, string source)
    {
        var plain = Unescape(text ?? string.Empty);
        // A push-named field wins over any other URL on the page, such as a pull URL before it.
        var push = PushFields().Matches(plain).Select(match => match.Groups[1].Value)
            .Concat(PushUrls().Matches(plain).Select(match => match.Value))
            .Select(url => ParsePushUrl(url, source)).FirstOrDefault(result => result.Success)
            ?? ParseSeparateFields(plain);
        return (push, RoomIds().Match(plain) is { Success: true } room ? room.Groups[1].Value : string.Empty);
    }

    /// <summary>
    /// Splits "rtmp://host/app/key?query" into the server part and the key (with its query).
    /// </summary>
    public static PushUrlParseResult ParsePushUrl(string? pushUrl, string source)
    {
        var url = pushUrl?.Trim() ?? string.Empty;
        var result = new PushUrlParseResult { Source = source, FullPushUrl = url };
        if (!url.StartsWith("rtmp", StringComparison.OrdinalIgnoreCase) || !Uri.TryCreate(url, UriKind.Absolute, out _))
        {
            result.ErrorMessage = "缺少 RTMP 推流地址";
            result.ParseWarnings.Add(result.ErrorMessage);
            return result;
        }

        var path = url.Split('?')[0];
        var hostEnd = path.IndexOf('/', path.IndexOf("//", StringComparison.Ordinal) + 2);
        var cut = path.TrimEnd('/').LastIndexOf('/');
        if (hostEnd < 0 || cut <= hostEnd)
        {
            result.RtmpUrl = path.TrimEnd('/');
            result.ErrorMessage = "缺少直播密钥";
            result.ParseWarnings.Add(result.ErrorMessage);
            return result;
        }

        result.RtmpUrl = url[..cut];
        result.StreamKey = url[(cut + 1)..];
        result.Success = result.StreamKey.Length > 0;
        return result;
    }

    /// <summary>
    /// Page data is JSON inside JSON, so the escapes of a JSON-escaped URL and its quotes are undone
    /// until the text stops changing; any other backslash is left as it is.
    /// </summary>
    private static string Unescape(string text)
    {
        for (var i = 0; i < 3; i++)
        {
            var next = text.Replace("\\\"", "\"").Replace("\\/", "/").Replace("\\u002F", "/", StringComparison.OrdinalIgnoreCase).Replace("\\u0026", "&", StringComparison.OrdinalIgnoreCase);
            if (next == text)
            {
                break;
            }

            text = next;
        }

        return text;
    }

    private static PushUrlParseResult ParseSeparateFields(string text)
    {
        var server = ServerFields().Match(text);
        var key = KeyFields().Match(text);
        if (!server.Success || !key.Success)
        {
            return new PushUrlParseResult { ErrorMessage = "页面中没有找到推流地址和直播密钥", Source = "PageSnapshot" };
        }

        return ParsePushUrl(server.Groups[1].Value.TrimEnd('/') + "/" + key.Groups[1].Value, "PageSnapshot");
    }

    [GeneratedRegex(@"rtmps?://[^\s""'<>\\]+", RegexOptions.IgnoreCase)]
    private static partial Regex PushUrls();

    [GeneratedRegex(@"""\w*push_?url\w*""\s*:\s*""(rtmps?://[^\s""'<>\\]+)""", RegexOptions.IgnoreCase)]
    private static partial Regex PushFields();

    [GeneratedRegex(@"""(?:server_url|rtmp_url|stream_url|push_server|serverUrl|rtmpUrl)""\s*:\s*""(rtmps?://[^""]+)""", RegexOptions.IgnoreCase)]
    private static partial Regex ServerFields();

    [GeneratedRegex(@"""(?:stream_key|streamKey|stream_name|push_key)""\s*:\s*""([^""]+)""", RegexOptions.IgnoreCase)]
    private static partial Regex KeyFields();

    [GeneratedRegex(@"""?(?:room_id|roomId|room_id_str)""?\s*[:=]\s*""?(\d{6,})", RegexOptions.IgnoreCase)]
    private static partial Regex RoomIds();
}

/// <summary>
/// Composed at start-up; no caller sends requests through it.
/// </summary>
public sealed class TikTokApiProxyClient
{
    public TikTokApiProxyClient(IAppLogger logger)
    {
    }
}
