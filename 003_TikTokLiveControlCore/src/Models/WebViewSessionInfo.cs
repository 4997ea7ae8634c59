/*
 * Captures what an embedded browser session yields for signed-in requests: current URL, user
 * agent, user names, cookie header and count, CSRF token and where it was found, extra headers,
 * and session fields. Computed flags summarise readiness, and two masked properties give loggable
 * forms that hide secret values.
 */
namespace TikTokLiveControl.Core.Models;

public sealed class WebViewSessionInfo
{
    public string CurrentUrl { get; set; } = string.Empty;
    public string UserAgent { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string CookieHeader { get; set; } = string.Empty;
    public string CsrfToken { get; set; } = string.Empty;
    public string CsrfSource { get; set; } = "NotFound";
    public int CookieCount { get; set; }
    public Dictionary<string, string> Headers { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public string ErrorMessage { get; set; } = string.Empty;
    public bool HasLoginCookies { get; set; }
    public string LoginStateHint { get; set; } = string.Empty;
    public string TikTokSessionId { get; set; } = string.Empty;
    public string TikTokTargetIdc { get; set; } = string.Empty;

    public bool HasCookies => CookieCount > 0;
    public bool HasCsrfToken => !string.IsNullOrWhiteSpace(CsrfToken);
    /// <summary>
    /// A session needs both at least one cookie and the login-cookie flag; either alone is not
    /// enough.
    /// </summary>
    public bool HasSession => HasCookies && HasLoginCookies;
    public bool HasTikTokSendSession =>
        !string.IsNullOrWhiteSpace(TikTokSessionId) &&
        !string.IsNullOrWhiteSpace(TikTokTargetIdc);

    public string MaskedCsrfToken
    {
        get
        {
            if (string.IsNullOrWhiteSpace(CsrfToken))
                return string.Empty;

            // Tokens of eight characters or fewer are fully hidden. Longer ones keep four
            // characters at each end, so "abcdefghijkl" becomes "abcd****ijkl".
            return CsrfToken.Length <= 8
                ? "****"
                : CsrfToken[..4] + "****" + CsrfToken[^4..];
        }
    }

    /// <summary>
    /// Shows only the cookie count, never cookie names or values.
    /// </summary>
    public string MaskedCookieHeader => string.IsNullOrWhiteSpace(CookieHeader)
        ? string.Empty
        : $"cookies={CookieCount}";
}
