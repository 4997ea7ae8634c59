/*
 * Carries the outcome of a WebView SOCKS5 relay test: a success flag plus a message.
 */
namespace TikTokLiveControl.App;

internal sealed record WebViewSocks5RelayTestResult(bool Ok, string Message);
