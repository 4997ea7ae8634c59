/*
 * Holds part of the main window's startup and browser support logic. Two switches decide whether
 * the legacy licence gate and its entry are active, using settings and environment variables.
 * WebView2 startup exceptions are sorted into a user-facing BrowserInitResult and logged with an
 * error code taken from the exception chain. The nested classes hold results read from JSON and
 * the state of one auto-comment browser, including its optional SOCKS5 relay.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using TikTokLiveControl.Core;
using TikTokLiveControl.Core.Models;
using TikTokLiveControl.Core.LegacyModels;
using WebViewBrowser = Microsoft.Web.WebView2.Wpf.WebView2;
using WebMessageReceivedEventArgs = Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs;
using EnvironmentOptions = Microsoft.Web.WebView2.Core.CoreWebView2EnvironmentOptions;
using CreationProperties = Microsoft.Web.WebView2.Wpf.CoreWebView2CreationProperties;
using Path = System.IO.Path;
using GeoPoint = System.Drawing.Point;

namespace TikTokLiveControl.App;

/// <summary>运行时界面：左侧任务控制台，右侧同一账号「监控台 / 账号页」二选一内嵌；顶区为账号与新增入口。</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// The gate is on when the setting is true or the variable is "1" or "true", ignoring case. Any
    /// other value, including an unset variable, leaves the decision to the setting alone.
    /// </summary>
    private static bool IsLegacyLicenseGateEnabled()
    {
        var env = Environment.GetEnvironmentVariable("TKLC_AUTH_V2_USE_LEGACY_LICENSE");
        return Settings.Settings.UseLegacyLicenseGate
               || string.Equals(env, "1", StringComparison.OrdinalIgnoreCase)
               || string.Equals(env, "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Enabling the legacy gate always shows the entry. The entry can also be shown on its own
    /// through its setting or its separate variable, without enabling the gate.
    /// </summary>
    private static bool ShouldShowLegacyAuthorizationEntry()
    {
        var env = Environment.GetEnvironmentVariable("TKLC_AUTH_V2_SHOW_LEGACY_LICENSE");
        return IsLegacyLicenseGateEnabled()
               || Settings.Settings.ShowLegacyLicenseEntry
               || string.Equals(env, "1", StringComparison.OrdinalIgnoreCase)
               || string.Equals(env, "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The recoverable-state check runs first, so an exception chain carrying the invalid-state
    /// code gets the reset message even if its text also names WebView2. The later text checks only
    /// look at the outermost exception's type name and message, not at inner exceptions.
    /// </summary>
    private static BrowserInitResult ClassifyBrowserException(Exception ex, string userDataPath)
    {
        var text = $"{ex.GetType().Name}: {ex.Message}";
        if (IsRecoverableBrowserStateException(ex))
        {
            return BrowserInitResult.Fail(BrowserEnvironmentResetMessage);
        }

        // The runtime-missing flag needs "WebView2" plus one of the three follow-up fragments. For
        // example, "COMException: WebView2 runtime not found" sets runtimeMissing to true, while a
        // message naming only Edge falls through to the next checks.
        if (text.Contains("WebView2", StringComparison.OrdinalIgnoreCase))
        {
            if (text.Contains("runtime", StringComparison.OrdinalIgnoreCase)
                || text.Contains("Edge", StringComparison.OrdinalIgnoreCase)
                || text.Contains("HRESULT: 0x80040154", StringComparison.OrdinalIgnoreCase))
            {
                return BrowserInitResult.Fail("未检测到 WebView2 Runtime，请安装后重试。", runtimeMissing: true);
            }
        }

        // Data-folder and permission failures get the same reset message as the invalid-state and
        // disposed cases.
        if (text.Contains("user data", StringComparison.OrdinalIgnoreCase)
            || text.Contains("access is denied", StringComparison.OrdinalIgnoreCase))
        {
            return BrowserInitResult.Fail(BrowserEnvironmentResetMessage);
        }

        if (text.Contains("disposed", StringComparison.OrdinalIgnoreCase))
        {
            return BrowserInitResult.Fail(BrowserEnvironmentResetMessage);
        }

        // Anything not matched above is reported as a generic startup failure, with RuntimeMissing
        // false.
        return BrowserInitResult.Fail(BrowserStartupFailedMessage);
    }

    /// <summary>
    /// Writes one error line. Stage and retry are only copied into the text; the error code comes
    /// from ResolveBrowserErrorCode.
    /// </summary>
    private static void LogBrowserInitializationFailure(
        string accountId,
        string stage,
        Exception exception,
        BrowserInitResult result,
        bool retry)
    {
        var errorCode = ResolveBrowserErrorCode(exception);
        Logger.Error($"WebView2 initialization failed. accountId={accountId}, stage={stage}, errorCode={errorCode}, retry={retry}, runtimeMissing={result.RuntimeMissing}", exception);
    }

    /// <summary>
    /// Walks from the outer exception down through each InnerException. It returns true at the
    /// first link whose HResult equals the invalid-state constant, or whose message contains the
    /// hex code or the localized message fragment.
    /// </summary>
    private static bool IsRecoverableBrowserStateException(Exception exception)
    {
        for (var current = exception; current is not null; current = current.InnerException!)
        {
            var message = current.Message ?? string.Empty;
            if (current.HResult == WebViewInvalidStateHResult
                || message.Contains("0x8007139F", StringComparison.OrdinalIgnoreCase)
                || message.Contains("组或资源的状态", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Uses the same chain walk as IsRecoverableBrowserStateException but without the
    /// localized-text match. If no link matches, it formats the outer HResult as eight uppercase
    /// hex digits, so an HResult of -1 gives "0xFFFFFFFF". A null exception skips the loop and
    /// returns an empty string.
    /// </summary>
    private static string ResolveBrowserErrorCode(Exception exception)
    {
        for (var current = exception; current is not null; current = current.InnerException!)
        {
            var message = current.Message ?? string.Empty;
            if (current.HResult == WebViewInvalidStateHResult
                || message.Contains("0x8007139F", StringComparison.OrdinalIgnoreCase))
            {
                return "0x8007139F";
            }
        }

        return exception is null ? string.Empty : $"0x{exception.HResult:X8}";
    }

    /// <summary>
    /// Status, response body and error text read from JSON. The strings default to empty, so
    /// missing keys do not leave nulls.
    /// </summary>
    private sealed class BrowserXhrResult
    {
        [JsonPropertyName("status")]
        public int Status { get; set; }

        [JsonPropertyName("response")]
        public string Response { get; set; } = string.Empty;

        [JsonPropertyName("error")]
        public string Error { get; set; } = string.Empty;
    }

    /// <summary>
    /// Outcome of a product-pin attempt, reporting how far the search for the row and its buttons
    /// got.
    /// </summary>
    private sealed class BrowserDomPinResult
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("shopPage")]
        public bool ShopPage { get; set; }

        [JsonPropertyName("frameCount")]
        public int FrameCount { get; set; }

        [JsonPropertyName("rowCount")]
        public int RowCount { get; set; }

        [JsonPropertyName("productRowFound")]
        public bool ProductRowFound { get; set; }

        [JsonPropertyName("moreButtonFound")]
        public bool MoreButtonFound { get; set; }

        [JsonPropertyName("pinButtonFound")]
        public bool PinButtonFound { get; set; }

        [JsonPropertyName("foundBy")]
        public string FoundBy { get; set; } = string.Empty;

        [JsonPropertyName("error")]
        public string Error { get; set; } = string.Empty;

        [JsonPropertyName("detail")]
        public string Detail { get; set; } = string.Empty;

        [JsonPropertyName("stage")]
        public string Stage { get; set; } = string.Empty;

        [JsonPropertyName("url")]
        public string Url { get; set; } = string.Empty;

        [JsonPropertyName("productIdTail")]
        public string ProductIdTail { get; set; } = string.Empty;

        /// <summary>
        /// -1 marks that no product index was supplied.
        /// </summary>
        [JsonPropertyName("productIndex")]
        public int ProductIndex { get; set; } = -1;

        /// <summary>
        /// FrameName has no JsonPropertyName attribute, unlike the other properties here.
        /// </summary>
        public string FrameName { get; set; } = string.Empty;
    }

    /// <summary>
    /// Outcome of one auto-comment attempt. SentBy records how it was sent, and Debug carries extra
    /// diagnostics.
    /// </summary>
    private sealed class BrowserAutoCommentResult
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("sentBy")]
        public string SentBy { get; set; } = string.Empty;

        [JsonPropertyName("error")]
        public string Error { get; set; } = string.Empty;

        [JsonPropertyName("detail")]
        public string Detail { get; set; } = string.Empty;

        [JsonPropertyName("debug")]
        public string Debug { get; set; } = string.Empty;
    }

    /// <summary>
    /// Pairs an init result with an optional session, which is null unless one is passed.
    /// </summary>
    private sealed class AutoCommentBrowserInitResult
    {
        public AutoCommentBrowserInitResult(BrowserInitResult result, AutoCommentBrowserSession? session = null)
        {
            Result = result;
            Session = session;
        }

        public BrowserInitResult Result { get; }

        public AutoCommentBrowserSession? Session { get; }
    }

    /// <summary>
    /// Identity, data path, proxy fingerprint, browser and relay are fixed at construction. Only
    /// the last navigation time and URL change afterwards.
    /// </summary>
    private sealed class AutoCommentBrowserSession
    {
        public AutoCommentBrowserSession(
            string accountId,
            string userDataPath,
            string proxyFingerprint,
            WebViewBrowser browser,
            WebViewSocks5Relay? proxyRelay)
        {
            AccountId = accountId;
            UserDataPath = userDataPath;
            ProxyFingerprint = proxyFingerprint;
            Browser = browser;
            ProxyRelay = proxyRelay;
            // A new session has an empty last URL, and LastNavigatedAt stays null until it is set.
            LastUrl = string.Empty;
        }

        public string AccountId { get; }

        public string UserDataPath { get; }

        public string ProxyFingerprint { get; }

        public WebViewBrowser Browser { get; }

        public WebViewSocks5Relay? ProxyRelay { get; }

        public DateTimeOffset? LastNavigatedAt { get; set; }

        public string LastUrl { get; set; }
    }

    /// <summary>
    /// Private init setters mean instances come only from Ok or Fail. Ok leaves Message empty and
    /// RuntimeMissing false.
    /// </summary>
    private sealed class BrowserInitResult
    {
        public bool Success { get; private init; }

        public bool RuntimeMissing { get; private init; }

        public string Message { get; private init; } = string.Empty;

        public static BrowserInitResult Ok() => new() { Success = true };

        public static BrowserInitResult Fail(string message, bool runtimeMissing = false) =>
            new() { Success = false, RuntimeMissing = runtimeMissing, Message = message };
    }
}
