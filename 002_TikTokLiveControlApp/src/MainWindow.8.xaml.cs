/*
 * Pins a live-room product by replaying a captured shop "pin" request from inside the WebView2
 * page and then, when a captured "pin/get" URL exists, reads back the currently pinned product to
 * confirm the change. PinMonitorProductViaBrowserAsync validates its inputs, posts the pin request
 * and only reports success once VerifyBrowserPinnedProductAsync has matched the target product.
 * Both methods share the request context's captured URLs and headers and the csrf token, and every
 * outcome becomes a LegacyMonitorControlActionResult whose BrowserFallbackRecommended flag is set
 * on each failure it builds.
 */
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using Microsoft.Web.WebView2.Wpf;
using TikTokLiveControl.Core.LegacyModels;
using TikTokLiveControl.Core.Models;
using TikTokLiveControl.Infrastructure.LegacyCompat;

namespace TikTokLiveControl.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns a failed result instead of throwing for missing inputs or a rejected response; only
    /// cancellation escapes as an exception.
    /// </summary>
    private async Task<LegacyMonitorControlActionResult> PinMonitorProductViaBrowserAsync(WebView2 browser, LegacyMonitorBrowserPinRequest request, LegacyMonitorRequestContext context, string? csrf, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The guards run in a fixed order, so when several inputs are missing only the first one's
        // reason code (room id, then product id, then pin URL, then csrf) is reported.
        if (string.IsNullOrWhiteSpace(request.RoomId))
            return BrowserPinFail(request, "缺少 room_id，商品置顶请求未发送。", "missing-room-id");
        if (string.IsNullOrWhiteSpace(request.ProductId))
            return BrowserPinFail(request, "缺少商品 ID，商品置顶请求未发送。", "missing-product-id");
        if (string.IsNullOrWhiteSpace(context.CapturedProductPinUrl))
            return BrowserPinFail(request, "商品置顶接口未配置或未从当前 TikTok 页面捕获，请先打开官方直播商品列表并手动置顶一次商品。", "missing-pin-url");
        if (string.IsNullOrWhiteSpace(csrf))
            return BrowserPinFail(request, "缺少 csrf，商品置顶请求未发送。请重新同步 TikTok 登录态。", "missing-csrf");

        // The body is built from the captured post-data template with the product id, room id and
        // 1 substituted.
        var body = BuildBrowserPinPostData(context.CapturedProductPinPostDataTemplate, request.ProductId, request.RoomId, 1);
        var headers = NormalizeBrowserApiHeaders(context.CapturedProductPinHeaders, hasBody: true);
        if (!string.IsNullOrWhiteSpace(csrf))
        {
            // Both csrf header names get the same token, overwriting any value that came with the
            // captured headers.
            headers["x-tt-csrf-token"] = csrf;
            headers["x-secsdk-csrf-token"] = csrf;
        }
        // ConfigureAwait(true) keeps the continuation on the UI thread, which WebView2's
        // CoreWebView2 requires for the later verification call.
        var resultJson = await ExecuteScriptAwaitingResultAsync(browser.CoreWebView2.ExecuteScriptAsync, BuildBrowserXhrScript(context.CapturedProductPinUrl, "POST", body, headers)).ConfigureAwait(true);
        var parsed = ParseScriptJson<BrowserXhrResult>(resultJson);
        var pinMessage = BuildShopApiFailureMessage(parsed, resultJson);
        // A null parse fails the status pattern, so unparseable script output counts as failure; a
        // 200 response whose shop code is not successful also fails.
        if (parsed?.Status is not (>= 200 and < 300) || !IsShopCodeSuccess(parsed.Response))
        {
            return new LegacyMonitorControlActionResult
            {
                Success = false,
                ProductId = request.ProductId,
                Operation = "pin",
                MethodUsed = "browser-xhr",
                RequestPreview = LegacyShopApiClient.StripLegacySignatureQuery(context.CapturedProductPinUrl),
                HeaderPreview = $"browser-xhr headers={headers.Count()}, csrf={!string.IsNullOrWhiteSpace(csrf)}",
                BodyPreview = body,
                ResponseCode = parsed?.Status.ToString() ?? "-1",
                ResponseStatusCode = parsed?.Status.ToString() ?? string.Empty,
                RequestId = ExtractShopRequestId(parsed?.Response),
                ResponseMessage = pinMessage,
                ErrorMessage = pinMessage,
                DataSource = "WebView",
                BrowserFallbackRecommended = true,
                MissingLegacyDetail = "BrowserPinExecutor: captured live_product/pin URL was executed inside WebView, but response did not confirm code=0."
            };
        }

        // Verification is only attempted when a pin/get URL was captured; otherwise the pin is
        // reported as unconfirmed below.
        if (!string.IsNullOrWhiteSpace(context.CapturedPinGetUrl))
        {
            // Waits 1.2 seconds before reading back; cancelling during the wait throws rather than
            // returning a result.
            await Task.Delay(1200, cancellationToken).ConfigureAwait(true);
            var verify = await VerifyBrowserPinnedProductAsync(browser, request, context, csrf, cancellationToken).ConfigureAwait(true);
            // A failed verification is returned as-is, so the caller sees Operation "pin-verify"
            // and the pin/get details rather than the pin request.
            if (!verify.Success)
                return verify;

            // ResponseCode is fixed to "0" here because success has been confirmed by both the
            // shop code and the read-back.
            return new LegacyMonitorControlActionResult
            {
                Success = true,
                ProductId = request.ProductId,
                Operation = "pin",
                MethodUsed = "browser-xhr",
                RequestPreview = LegacyShopApiClient.StripLegacySignatureQuery(context.CapturedProductPinUrl),
                HeaderPreview = $"browser-xhr headers={headers.Count()}, csrf={!string.IsNullOrWhiteSpace(csrf)}",
                BodyPreview = body,
                ResponseCode = "0",
                ResponseStatusCode = parsed?.Status.ToString() ?? string.Empty,
                RequestId = ExtractShopRequestId(parsed?.Response),
                ResponseMessage = "pin verified",
                DataSource = "WebView",
                MissingLegacyDetail = "BrowserPinExecutor: live_product/pin executed in WebView same-origin context and verified by pin/get."
            };
        }

        // A pin the server accepted but could not be read back is still reported as a failure,
        // with browser fallback recommended.
        return new LegacyMonitorControlActionResult
        {
            Success = false,
            ProductId = request.ProductId,
            Operation = "pin",
            MethodUsed = "browser-xhr",
            RequestPreview = LegacyShopApiClient.StripLegacySignatureQuery(context.CapturedProductPinUrl),
            HeaderPreview = $"browser-xhr headers={headers.Count()}, csrf={!string.IsNullOrWhiteSpace(csrf)}",
            BodyPreview = body,
            ResponseCode = "missing-pin-get-url",
            ResponseStatusCode = parsed?.Status.ToString() ?? string.Empty,
            RequestId = ExtractShopRequestId(parsed?.Response),
            ResponseMessage = "pin accepted but not verified",
            ErrorMessage = "置顶请求已返回成功，但没有捕获 pin/get 验证接口，已按未确认处理并继续尝试页面按钮置顶。",
            DataSource = "WebView",
            BrowserFallbackRecommended = true,
            MissingLegacyDetail = "BrowserPinExecutor: live_product/pin returned success but pin/get was not captured; request accepted is not treated as real pin success."
        };
    }

    /// <summary>
    /// Replays the captured pin/get request in the page and succeeds only if the product id it
    /// returns equals the requested one.
    /// </summary>
    private async Task<LegacyMonitorControlActionResult> VerifyBrowserPinnedProductAsync(WebView2 browser, LegacyMonitorBrowserPinRequest request, LegacyMonitorRequestContext context, string? csrf, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Repeats the URL check so the method is safe to call on its own, not just after the pin
        // path has checked it.
        if (string.IsNullOrWhiteSpace(context.CapturedPinGetUrl))
            return BrowserPinFail(request, "置顶请求已发送，但暂未获得平台确认。请在看板刷新商品后再次置顶。", "missing-pin-get-url");

        // hasBody is false because this is a GET with an empty body.
        var headers = NormalizeBrowserApiHeaders(context.CapturedPinGetHeaders, hasBody: false);
        if (!string.IsNullOrWhiteSpace(csrf))
        {
            headers["x-tt-csrf-token"] = csrf;
            headers["x-secsdk-csrf-token"] = csrf;
        }
        var result = ParseScriptJson<BrowserXhrResult>(await ExecuteScriptAwaitingResultAsync(browser.CoreWebView2.ExecuteScriptAsync, BuildBrowserXhrScript(context.CapturedPinGetUrl, "GET", string.Empty, headers)).ConfigureAwait(true));
        var pinnedProductId = ExtractProductId(result?.Response);
        // Example: pin/get returns product "123" for target "123" and the result succeeds; a
        // different id, or none, fails and its id appears in ResponseMessage as "pin/get
        // current=…".
        var success = string.Equals(pinnedProductId, request.ProductId, StringComparison.OrdinalIgnoreCase);
        return new LegacyMonitorControlActionResult
        {
            Success = success,
            ProductId = request.ProductId,
            Operation = "pin-verify",
            MethodUsed = "browser-xhr",
            RequestPreview = LegacyShopApiClient.StripLegacySignatureQuery(context.CapturedPinGetUrl),
            HeaderPreview = $"browser-xhr verify headers={headers.Count()}, csrf={!string.IsNullOrWhiteSpace(csrf)}",
            ResponseCode = result?.Status.ToString() ?? "-1",
            ResponseStatusCode = result?.Status.ToString() ?? string.Empty,
            RequestId = ExtractShopRequestId(result?.Response),
            ResponseMessage = success ? "pin/get verified" : $"pin/get current={pinnedProductId}",
            ErrorMessage = success ? string.Empty : "置顶未生效，pin/get 没有返回目标商品。",
            DataSource = "WebView",
            BrowserFallbackRecommended = !success,
            MissingLegacyDetail = "BrowserPinExecutor: pin/get verification compares response data.product_id with target product id."
        };
    }
}
