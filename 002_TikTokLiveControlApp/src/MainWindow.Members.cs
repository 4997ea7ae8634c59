using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using Microsoft.Web.WebView2.Wpf;
using TikTokLiveControl.Core.LegacyModels;
using TikTokLiveControl.Core.Models;
using TikTokLiveControl.Core.Services;
using TikTokLiveControl.Infrastructure;

namespace TikTokLiveControl.App;

/// <summary>
/// Helpers the other MainWindow files call: names, logs, browser navigation, per-account browser
/// profiles and the reading of page script results.
/// </summary>
public partial class MainWindow
{
    private static AppSettingsService Settings => App.Services.Settings;

    private static IAppLogger Logger => App.Services.Logger;

    private static string FirstNonEmpty(params string?[] values) => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;

    private static string TruncateForLog(string? value, int maxLength)
    {
        var text = value ?? string.Empty;
        return text.Length <= maxLength ? text : text[..maxLength] + "...";
    }

    /// <summary>
    /// Reads what ExecuteScriptAsync returned: the JSON of the script's value. A script that
    /// returns JSON.stringify(...) gives a JSON string, which is unwrapped first. Null on failure.
    /// </summary>
    private static T? ParseScriptJson<T>(string? scriptResult)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(scriptResult) || scriptResult == "null")
            {
                return default;
            }

            var inner = scriptResult.TrimStart().StartsWith('"') ? JsonSerializer.Deserialize<string>(scriptResult) ?? string.Empty : scriptResult;
            return typeof(T) == typeof(string) ? (T)(object)inner : JsonSerializer.Deserialize<T>(inner, JsonOptions.CamelCase);
        }
        catch (JsonException)
        {
            return default;
        }
    }

    /// <summary>
    /// Runs a script whose value is a promise and returns the promise's result in the form
    /// ExecuteScriptAsync uses, which does not wait for promises itself. The result is parked on
    /// window and polled for, up to the timeout ("null" then).
    /// </summary>
    private static async Task<string> ExecuteScriptAwaitingResultAsync(Func<string, Task<string>> executeScript, string script, int timeoutMs = 20000)
    {
        var key = "__tklcScript" + Guid.NewGuid().ToString("N");
        await executeScript($"window.{key} = null; Promise.resolve({script.TrimEnd().TrimEnd(';')}).then(r => window.{key} = {{ value: r }}, e => window.{key} = {{ value: JSON.stringify({{ error: String(e && e.message || e) }}) }}); 0").ConfigureAwait(true);
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < deadline)
        {
            var raw = await executeScript($"(() => {{ const r = window.{key}; if (!r) return null; delete window.{key}; return r.value === undefined ? null : r.value; }})()").ConfigureAwait(true);
            if (raw != "null")
            {
                return raw;
            }

            await Task.Delay(100).ConfigureAwait(true);
        }

        return "null";
    }

    private static bool IsLiveProductDashboardUrl(string? url)
    {
        return !string.IsNullOrWhiteSpace(url)
            && url.Split('?', '#')[0].TrimEnd('/').Equals(LiveProductDashboardUrl, StringComparison.OrdinalIgnoreCase);
    }

    private bool IsShopDashboardPage(string? url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && uri.Host.Equals("shop.tiktok.com", StringComparison.OrdinalIgnoreCase)
            && uri.AbsolutePath.StartsWith("/streamer/live/", StringComparison.OrdinalIgnoreCase);
    }

    private string CurrentWorkModeName() => Browser?.Visibility == Visibility.Visible ? DashboardModeName : BoardModeName;

    private void LogDashboardNavigationDecision(string action, string? accountId, string? taskId, string reason, string? targetUrl)
    {
        App.Services.Logger.Info($"[dashboard-navigation] action={action}, accountId={accountId}, taskId={taskId}, reason={reason}, currentMode={CurrentWorkModeName()}, targetUrl={targetUrl}");
    }

    private static string TaskIdForRequest(LegacyMonitorBrowserPinRequest request) => request.TaskId;

    private static string TaskIdForRequest(LegacyMonitorBrowserCommentRequest request) => request.TaskId;

    /// <summary>
    /// Sends the initialized account browser to a page. The live product dashboard is opened only
    /// when the caller allows it; otherwise the navigation is refused and logged.
    /// </summary>
    private bool NavigateInitializedBrowser(string url, bool allowDashboardNavigation, string reason, string taskId)
    {
        if (Browser.CoreWebView2 is null || string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        if (IsLiveProductDashboardUrl(url) && !allowDashboardNavigation)
        {
            LogDashboardNavigationDecision("webview_navigation_blocked", _currentWebViewAccountId, taskId, reason, url);
            return false;
        }

        LogDashboardNavigationDecision("webview_navigation", _currentWebViewAccountId, taskId, reason, url);
        ShowBrowserSurface();
        _viewModel.Address = url;
        Browser.CoreWebView2.Navigate(url);
        return true;
    }

    private void NavigateBrowser(string url)
    {
        _viewModel.Address = url;
        if (Browser.CoreWebView2 is null)
        {
            Browser.Source = new Uri(url);
            return;
        }

        Browser.CoreWebView2.Navigate(url);
    }

    /// <summary>
    /// The account's profile page when its username is known, else the login page.
    /// </summary>
    private static string BuildAccountOpenUrl(AccountModel account)
    {
        var username = AccountModel.NormalizeUsername(account.Username);
        return new TikTokLiveUrlResolver().IsUsableUsername(username)
            ? "https://www.tiktok.com/@" + Uri.EscapeDataString(username)
            : "https://www.tiktok.com/login";
    }

    private static bool HasStoredLoginIdentity(AccountModel account)
    {
        return !string.IsNullOrWhiteSpace(account.Username)
            || !string.IsNullOrWhiteSpace(account.TikTokSessionId)
            || !string.IsNullOrWhiteSpace(account.TikTokCookieHeader);
    }

    /// <summary>
    /// The account's own browser profile folder, or the shared default one without an account.
    /// </summary>
    private static string ResolveUserDataPath(AccountModel? account)
    {
        var root = App.Services.Settings.Settings.WebViewUserDataPath;
        return AppPaths.Resolve(string.IsNullOrWhiteSpace(account?.WebViewProfilePath) ? Path.Combine(root, "default") : account.WebViewProfilePath);
    }

    /// <summary>
    /// A separate profile per account and background channel ("auto-comment", "pin"), so hidden
    /// browsers never share the visible browser's folder.
    /// </summary>
    private static string ResolveBackgroundUserDataPath(AccountModel account, string channelName)
    {
        return AppPaths.Resolve(Path.Combine(App.Services.Settings.Settings.WebViewUserDataPath, "background", account.Id, channelName));
    }

    private static string? ResolveBackgroundBrowserUserAgent(AccountModel account)
    {
        return string.IsNullOrWhiteSpace(account.TikTokUserAgent) ? null : account.TikTokUserAgent;
    }

    /// <summary>
    /// Copies the account's saved TikTok cookies into a hidden browser, for tiktok.com and, on the
    /// pin channel, for the shop dashboard host too.
    /// </summary>
    private static void InjectBackgroundCookies(WebView2 browser, AccountModel account, string channelName)
    {
        var manager = browser.CoreWebView2?.CookieManager;
        if (manager is null || string.IsNullOrWhiteSpace(account.TikTokCookieHeader))
        {
            return;
        }

        var domains = channelName == "pin" ? new[] { ".tiktok.com", "shop.tiktok.com" } : new[] { ".tiktok.com" };
        foreach (var pair in account.TikTokCookieHeader.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(part => part.Split('=', 2)).Where(part => part.Length == 2 && part[0].Trim().Length > 0))
        {
            foreach (var domain in domains)
            {
                var cookie = manager.CreateCookie(pair[0].Trim(), pair[1].Trim(), domain, "/");
                cookie.IsSecure = true;
                manager.AddOrUpdateCookie(cookie);
            }
        }
    }

    private static JsonObject? ParseShopResponse(string? response)
    {
        try
        {
            return string.IsNullOrWhiteSpace(response) ? null : JsonNode.Parse(response) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string ExtractShopRequestId(string? response)
    {
        var root = ParseShopResponse(response);
        return FirstNonEmpty(root?["request_id"]?.ToString(), root?["log_id"]?.ToString(), root?["extra"]?["log_id"]?.ToString());
    }

    private static string ExtractProductId(string? response) => ParseShopResponse(response)?["data"]?["product_id"]?.ToString() ?? string.Empty;

    private static bool IsShopCodeSuccess(string? response) => ParseShopResponse(response)?["code"]?.ToString() == "0";

    private static string BuildShopApiFailureMessage(BrowserXhrResult? result, string raw)
    {
        if (result is null)
        {
            return "页面接口没有返回结果：" + TruncateForLog(raw, 200);
        }

        var root = ParseShopResponse(result.Response);
        var message = FirstNonEmpty(root?["message"]?.ToString(), root?["msg"]?.ToString(), result.Error);
        return $"status={result.Status}, code={root?["code"]}, message={FirstNonEmpty(message, TruncateForLog(result.Response, 200))}";
    }
}
