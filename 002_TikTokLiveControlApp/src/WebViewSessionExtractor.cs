using System.Text.Json;
using System.Linq;

using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

using TikTokLiveControl.Core.Models;
using TikTokLiveControl.App.Services;

namespace TikTokLiveControl.App;

/// <summary>
/// Reads login state from a WebView2 that has been initialized. Public methods throw when
/// CoreWebView2 is null. Lookup failures give empty values instead.
/// </summary>
public sealed class WebViewSessionExtractor
{
    /// <summary>
    /// Order matters. In GetCookieMapAsync a cookie seen under a later URL overwrites one of the
    /// same name from an earlier URL. In TryGetCsrfTokenAsync the first URL that yields a match
    /// wins.
    /// </summary>
    private static readonly string[] CookieUrls =
    [
        "https://shop.tiktok.com/",
        "https://seller.tiktokglobalshop.com/",
        "https://www.tiktok.com/",
        "https://tiktok.com/"
    ];

    private static readonly string[] CsrfCookieNames =
    [
        "csrf",
        "csrf_token",
        "tt_csrf_token",
        "csrftoken",
        "x-csrf-token"
    ];

    public async Task<WebViewSessionInfo> ExtractAsync(WebView2 browser)
    {
        if (browser.CoreWebView2 == null)
        {
            throw new InvalidOperationException("浏览器未初始化，请先点击账号打开。");
        }

        var info = new WebViewSessionInfo
        {
            CurrentUrl = browser.Source?.ToString() ?? string.Empty,
            UserAgent = await ReadScriptStringAsync(browser, "navigator.userAgent")
        };

        var cookies = await GetCookieMapAsync(browser);
        info.CookieCount = cookies.Count;
        info.CookieHeader = JoinCookies(cookies);
        info.TikTokSessionId = FirstCookie(cookies, "sessionid", "sessionid_ss", "sid_tt");
        info.TikTokTargetIdc = FirstCookie(cookies, "tt-target-idc");
        // This is a loose substring test that ignores case. A single cookie such as "ttwid" is
        // enough to make it true.
        info.HasLoginCookies = cookies.Keys.Any(k =>
            k.Contains("session", StringComparison.OrdinalIgnoreCase) ||
            k.Contains("sid", StringComparison.OrdinalIgnoreCase) ||
            k.Contains("csrf", StringComparison.OrdinalIgnoreCase) ||
            k.Contains("mstoken", StringComparison.OrdinalIgnoreCase) ||
            k.Contains("ttwid", StringComparison.OrdinalIgnoreCase) ||
            k.Contains("passport", StringComparison.OrdinalIgnoreCase));

        // The CSRF error becomes the first ErrorMessage. The session checks below may replace it.
        var csrf = await TryGetCsrfTokenAsync(browser);
        info.CsrfToken = csrf.TokenValue;
        info.CsrfSource = csrf.TokenSource;
        info.ErrorMessage = csrf.ErrorMessage;
        var profileIdentity = await TryExtractLoginProfileIdentityAsync(browser);
        info.Username = profileIdentity.Username;
        info.DisplayName = profileIdentity.DisplayName;

        // Headers are built after the token and identity lookups, so everything they rely on is
        // already filled in.
        info.Headers["user-agent"] = info.UserAgent;
        info.Headers["accept"] = "application/json, text/plain, */*";
        info.Headers["content-type"] = "application/json";
        if (!string.IsNullOrWhiteSpace(info.CurrentUrl))
        {
            info.Headers["referer"] = info.CurrentUrl;
            if (Uri.TryCreate(info.CurrentUrl, UriKind.Absolute, out var currentUri))
            {
                info.Headers["origin"] = $"{currentUri.Scheme}://{currentUri.Host}";
            }
        }

        // The same token goes under three header names. When no token is found, none of them is
        // set, so empty CSRF headers are never sent.
        if (!string.IsNullOrWhiteSpace(info.CsrfToken))
        {
            info.Headers["x-csrftoken"] = info.CsrfToken;
            info.Headers["x-tt-csrf-token"] = info.CsrfToken;
            info.Headers["x-secsdk-csrf-token"] = info.CsrfToken;
        }

        info.LoginStateHint = info.HasSession
            ? "已检测到登录态。"
            : "未检测到登录态，请先在浏览器里登录 TikTok/TikTok Shop。";
        // A missing session overrides any earlier error. The CSRF message is only added when
        // nothing else has already been reported.
        if (!info.HasSession)
        {
            info.ErrorMessage = "未检测到登录态，请先登录 TikTok/TikTok Shop。";
        }
        else if (!info.HasCsrfToken && string.IsNullOrWhiteSpace(info.ErrorMessage))
        {
            info.ErrorMessage = "未检测到 CSRF，可能尚未登录或当前页面不是 TikTok/TikTok Shop 页面。";
        }

        // The username is masked and cookie values are not logged. Only counts and flags are
        // written.
        Logger.Info($"WebView session extracted. domainsTried={CookieUrls.Length}, cookies={info.CookieCount}, hasCsrf={info.HasCsrfToken}, csrfSource={info.CsrfSource}, username={MaskUsername(info.Username)}, url={info.CurrentUrl}");
        return info;
    }

    public async Task<string> GetAllCookiesStringAsync(WebView2 browser)
    {
        if (browser.CoreWebView2 == null)
        {
            throw new InvalidOperationException("浏览器未初始化，请先点击账号打开。");
        }

        var cookies = await GetCookieMapAsync(browser);
        var cookieHeader = JoinCookies(cookies);
        Logger.Info($"WebView cookie header prepared. domainsTried={CookieUrls.Length}, cookies={cookies.Count}, empty={string.IsNullOrWhiteSpace(cookieHeader)}");
        return cookieHeader;
    }

    /// <summary>
    /// Sources are tried in a fixed order: the cookie manager per URL, then document.cookie, then
    /// the csrf-token meta tag, then localStorage, then sessionStorage. The first non-blank hit is
    /// returned with its source name.
    /// </summary>
    public async Task<(string TokenValue, string TokenSource, string ErrorMessage)> TryGetCsrfTokenAsync(WebView2 browser)
    {
        if (browser.CoreWebView2 == null)
        {
            throw new InvalidOperationException("浏览器未初始化，请先点击账号打开。");
        }

        try
        {
            foreach (var url in CookieUrls)
            {
                IReadOnlyList<CoreWebView2Cookie> cookies;
                try
                {
                    cookies = await browser.CoreWebView2.CookieManager.GetCookiesAsync(url);
                }
                catch
                {
                    // A failure for one URL skips only that URL. The remaining URLs and sources
                    // are still tried.
                    continue;
                }

                foreach (var cookie in cookies)
                {
                    var name = cookie.Name?.ToLowerInvariant() ?? string.Empty;
                    if (CsrfCookieNames.Any(tokenName => name.Contains(tokenName, StringComparison.OrdinalIgnoreCase)) ||
                        name.Contains("csrf", StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.Info($"WebView csrf token detected. source=Cookie, url={browser.Source}");
                        return (cookie.Value ?? string.Empty, "Cookie", string.Empty);
                    }
                }
            }

            var tokenFromDocumentCookie = await ReadTokenFromDocumentCookieAsync(browser);
            if (!string.IsNullOrWhiteSpace(tokenFromDocumentCookie))
            {
                Logger.Info($"WebView csrf token detected. source=DocumentCookie, url={browser.Source}");
                return (tokenFromDocumentCookie, "DocumentCookie", string.Empty);
            }

            var tokenFromMeta = await ReadScriptStringAsync(browser, "document.querySelector('meta[name=\"csrf-token\"]')?.content || ''");
            if (!string.IsNullOrWhiteSpace(tokenFromMeta))
            {
                Logger.Info($"WebView csrf token detected. source=Meta, url={browser.Source}");
                return (tokenFromMeta, "Meta", string.Empty);
            }

            var tokenFromLocalStorage = await ReadStorageTokenAsync(browser, "localStorage");
            if (!string.IsNullOrWhiteSpace(tokenFromLocalStorage))
            {
                Logger.Info($"WebView csrf token detected. source=LocalStorage, url={browser.Source}");
                return (tokenFromLocalStorage, "LocalStorage", string.Empty);
            }

            var tokenFromSessionStorage = await ReadStorageTokenAsync(browser, "sessionStorage");
            if (!string.IsNullOrWhiteSpace(tokenFromSessionStorage))
            {
                Logger.Info($"WebView csrf token detected. source=SessionStorage, url={browser.Source}");
                return (tokenFromSessionStorage, "SessionStorage", string.Empty);
            }
        }
        catch
        {
            // Token extraction must never break the UI flow.
        }

        // This is reached both when every source came up empty and when any exception was
        // swallowed above.
        Logger.Info($"WebView csrf token not found. source=NotFound, url={browser.Source}");
        return (
            string.Empty,
            "NotFound",
            "未检测到 CSRF，可能尚未登录或当前页面不是 TikTok/TikTok Shop 页面。");
    }

    public async Task<string> CapturePageSnapshotAsync(WebView2 browser)
    {
        if (browser.CoreWebView2 == null)
        {
            throw new InvalidOperationException("浏览器未初始化，请先点击账号打开。");
        }

        // Output is capped at 20000 characters of body text, 50000 of HTML and 80 entries per
        // storage area. Each section has its own try, so one failure does not lose the others.
        const string script = """
(() => {
  const out = {
    href: location.href,
    title: document.title,
    bodyText: (document.body && document.body.innerText || '').slice(0, 20000),
    html: (document.documentElement && document.documentElement.outerHTML || '').slice(0, 50000),
    globals: {}
  };
  for (const key of ['SIGI_STATE','__INITIAL_STATE__','__UNIVERSAL_DATA_FOR_REHYDRATION__','__NEXT_DATA__']) {
    try { if (window[key]) out.globals[key] = window[key]; } catch {}
  }
  try {
    out.localStorage = {};
    for (let i = 0; i < localStorage.length && i < 80; i++) {
      const k = localStorage.key(i);
      out.localStorage[k] = localStorage.getItem(k);
    }
  } catch {}
  try {
    out.sessionStorage = {};
    for (let i = 0; i < sessionStorage.length && i < 80; i++) {
      const k = sessionStorage.key(i);
      out.sessionStorage[k] = sessionStorage.getItem(k);
    }
  } catch {}
  return JSON.stringify(out);
})();
""";

        var json = await browser.ExecuteScriptAsync(script);
        try
        {
            // ExecuteScriptAsync returns the script result as JSON. Because the script returns a
            // string, deserializing unwraps one layer of quoting. If that fails, the raw result is
            // returned.
            return JsonSerializer.Deserialize<string>(json) ?? json;
        }
        catch
        {
            return json;
        }
    }

    private static async Task<Dictionary<string, string>> GetCookieMapAsync(WebView2 browser)
    {
        // Names are compared ignoring case, so "SessionId" and "sessionid" collapse into one
        // entry. The last one read wins.
        var cookies = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var url in CookieUrls)
        {
            IReadOnlyList<CoreWebView2Cookie> cookieList;
            try
            {
                cookieList = await browser.CoreWebView2.CookieManager.GetCookiesAsync(url);
            }
            catch
            {
                continue;
            }

            foreach (var cookie in cookieList)
            {
                // Cookies with a blank name or value are dropped, so they count toward neither
                // CookieCount nor the header.
                if (!string.IsNullOrWhiteSpace(cookie.Name) && !string.IsNullOrWhiteSpace(cookie.Value))
                {
                    cookies[cookie.Name] = cookie.Value;
                }
            }
        }

        // document.cookie is read only when the cookie manager returned nothing for every URL. It
        // holds only the current page's script-visible cookies.
        if (cookies.Count == 0)
        {
            MergeCookieString(cookies, await ReadScriptStringAsync(browser, "document.cookie || ''"));
        }

        return cookies;
    }

    private static string JoinCookies(IReadOnlyDictionary<string, string> cookies)
    {
        // For example, {a: "1", b: "2"} joins to "a=1; b=2". Dictionary order decides the
        // sequence.
        return string.Join("; ", cookies
            .Where(pair => !string.IsNullOrWhiteSpace(pair.Key) && !string.IsNullOrWhiteSpace(pair.Value))
            .Select(pair => $"{pair.Key}={pair.Value}"));
    }

    /// <summary>
    /// Names are tried in the order given, and the first non-blank value wins. Lookup ignores case
    /// because of the map's comparer.
    /// </summary>
    private static string FirstCookie(IReadOnlyDictionary<string, string> cookies, params string[] names)
    {
        foreach (var name in names)
        {
            if (cookies.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return string.Empty;
    }

    private static async Task<string> ReadTokenFromDocumentCookieAsync(WebView2 browser)
    {
        // Only the first '=' separates name from value. For example, "csrf=a=b" yields "a=b".
        // Parts without '=' are skipped.
        var script = """
(() => {
  const names = ['csrf','csrf_token','tt_csrf_token','csrftoken','x-csrf-token'];
  try {
    const cookieParts = (document.cookie || '').split(';');
    for (const part of cookieParts) {
      const [rawKey, ...rest] = part.split('=');
      const key = (rawKey || '').trim().toLowerCase();
      if ((names.includes(key) || key.includes('csrf')) && rest.length) return rest.join('=');
    }
  } catch {}
  return '';
})();
""";
        return await ReadScriptStringAsync(browser, script);
    }

    private static async Task<string> ReadStorageTokenAsync(WebView2 browser, string storageName)
    {
        // With $$ the single braces stay literal JavaScript and {{storageName}} is substituted.
        // The argument is inserted as a script identifier, not as a quoted string. Exact names are
        // checked first, then any key containing "csrf".
        var script = $$"""
(() => {  const names = ['csrf','csrf_token','tt_csrf_token','csrftoken','x-csrf-token'];  try {    const storage = {{storageName}};    for (const name of names) {      const value = storage.getItem(name);      if (value) return value;    }    for (let i = 0; i < storage.length; i++) {      const key = storage.key(i);      if (key && key.toLowerCase().includes('csrf')) {        const value = storage.getItem(key);        if (value) return value;      }    }  } catch {}  return '';})();
""";
        return await ReadScriptStringAsync(browser, script);
    }

    private static async Task<(string Username, string DisplayName)> TryExtractLoginProfileIdentityAsync(WebView2 browser)
    {
        try
        {
            const string script = """
(() => {
  const normalize = (value) => {
    if (!value || typeof value !== 'string') return '';
    let v = value.trim();
    try {
      if (v.startsWith('http')) v = new URL(v).pathname;
    } catch {}
    const match = v.match(/^\/@([A-Za-z0-9._-]{2,64})(?:\/)?$/) ||
                  v.match(/^\/@([A-Za-z0-9._-]{2,64})(?:[?#].*)?$/);
    let username = match ? match[1] : '';
    if (!username) {
      const plain = v.replace(/^@/, '').trim().match(/^([A-Za-z0-9._-]{2,64})$/);
      username = plain ? plain[1] : '';
    }
    if (!username) return '';
    if (['login','signup','foryou','live','shop','following','explore'].includes(username.toLowerCase())) return '';
    if (/^\d{8,}$/.test(username) || /^\d{8,}(?:_\d+)+$/.test(username)) return '';
    return username;
  };
  const cleanDisplay = (value, username) => {
    let text = String(value || '').replace(/\s+/g, ' ').trim();
    if (!text) return '';
    text = text.replace(/\s*\|\s*TikTok.*$/i, '').replace(/\s*-\s*TikTok.*$/i, '').trim();
    if (!text || text.startsWith('@')) return '';
    if (username && text.toLowerCase() === username.toLowerCase()) return '';
    if (/^(log in|sign up|tiktok|for you|following)$/i.test(text)) return '';
    return text.slice(0, 80);
  };
  const profileUsernameFromLocation = () => {
    try {
      if (!/\.tiktok\.com$/i.test(location.hostname) && !/(^|\.)tiktok\.com$/i.test(location.hostname)) return '';
      const match = location.pathname.match(/^\/@([A-Za-z0-9._-]{2,64})(?:\/|$)/);
      return match ? normalize('/@' + match[1]) : '';
    } catch {
      return '';
    }
  };
  const textFromSelectors = (selectors) => {
    for (const selector of selectors) {
      try {
        const el = document.querySelector(selector);
        const text = cleanDisplay(el && (el.innerText || el.textContent || el.getAttribute('aria-label') || el.getAttribute('title')), '');
        if (text) return text;
      } catch {}
    }
    return '';
  };
  const rawTextFromSelectors = (selectors) => {
    for (const selector of selectors) {
      try {
        const el = document.querySelector(selector);
        const text = String(el && (el.innerText || el.textContent || el.getAttribute('aria-label') || el.getAttribute('title')) || '')
          .replace(/\s+/g, ' ')
          .trim();
        if (text) return text.slice(0, 240);
      } catch {}
    }
    return '';
  };
  const usernameFromAccountText = (value) => {
    const text = String(value || '').replace(/\s+/g, ' ').trim();
    if (!text) return '';
    const at = text.match(/@([A-Za-z0-9._-]{2,64})/);
    if (at) return normalize(at[1]);
    const labeled = text.match(/\b(?:username|unique\s*id|uniqueid|handle)\s*:?\s*@?([A-Za-z0-9._-]{2,64})\b/i);
    if (labeled) return normalize(labeled[1]);
    const generatedUser = text.match(/\b(user[A-Za-z0-9._-]{4,64})\b/i);
    return generatedUser ? normalize(generatedUser[1]) : '';
  };
  const isOwnProfilePage = () => {
    const navAnchor = document.querySelector('a[data-e2e="nav-profile"][href*="/@"], [data-e2e="nav-profile"] a[href*="/@"]');
    const navUsername = navAnchor ? normalize(navAnchor.getAttribute('href') || '') : '';
    return !!navUsername && navUsername.toLowerCase() === profileUsernameFromLocation().toLowerCase();
  };
  const usernameFromSelectors = (selectors) => {
    for (const selector of selectors) {
      try {
        const el = document.querySelector(selector);
        const username = normalize(el && (el.innerText || el.textContent || el.getAttribute('aria-label') || el.getAttribute('title')));
        if (username) return username;
      } catch {}
    }
    return '';
  };
  const profileUsername = isOwnProfilePage() ? (usernameFromSelectors([
    '[data-e2e="user-subtitle"]',
    '[data-e2e*="user-subtitle"]',
    '[data-e2e*="unique"]',
    '[data-testid*="unique"]',
    'main h2',
    'main [href^="/@"]'
  ]) || profileUsernameFromLocation()) : '';
  if (profileUsername) {
    const displayName = textFromSelectors([
      '[data-e2e="user-title"]',
      'h1[data-e2e*="user"]',
      'h1',
      'main h1',
      '[data-e2e*="profile"] h1',
      '[class*="Profile"] h1'
    ]) || cleanDisplay(document.title, profileUsername);
    return JSON.stringify({ username: profileUsername, displayName: cleanDisplay(displayName, profileUsername) });
  }
  const readCandidate = (selector) => {
    const el = document.querySelector(selector);
    if (!el) return null;
    const anchor = el.matches && el.matches('a') ? el : el.querySelector && el.querySelector('a[href*="/@"]');
    if (!anchor) return null;
    const explicitAccountAnchor =
      (anchor.matches && anchor.matches('[data-e2e="nav-profile"]')) ||
      (anchor.closest && anchor.closest('[data-e2e="nav-profile"]'));
    if (!explicitAccountAnchor) return null;
    const username = normalize(anchor.getAttribute('href') || anchor.href || '');
    if (!username) return null;
    return {
      username,
      displayName: cleanDisplay(anchor.getAttribute('aria-label') || anchor.textContent || '', username)
    };
  };
  const selectors = [
    'a[data-e2e="nav-profile"][href*="/@"]',
    '[data-e2e="nav-profile"] a[href*="/@"]'
  ];
  for (const selector of selectors) {
    try {
      const candidate = readCandidate(selector);
      if (candidate) return JSON.stringify(candidate);
    } catch {}
  }
  if (/shop\.tiktok\.com$/i.test(location.hostname) || /(^|\.)shop\.tiktok\.com$/i.test(location.hostname)) {
    const shopText = rawTextFromSelectors([
      '[data-e2e*="account"]',
      '[data-testid*="account"]',
      '[data-e2e*="profile"]',
      '[data-testid*="profile"]',
      '[class*="user"]',
      '[class*="User"]',
      '[class*="profile"]',
      '[class*="Profile"]',
      '[data-e2e*="shop"]',
      '[data-testid*="shop"]',
      '[class*="account"]',
      '[class*="shop"]'
    ]);
    const shopUsername = usernameFromAccountText(shopText);
    const shopName = cleanDisplay(shopUsername ? shopText.replace('@' + shopUsername, '').replace(shopUsername, '') : shopText, shopUsername) ||
      cleanDisplay(document.title, shopUsername);
    if (shopUsername || shopName) return JSON.stringify({ username: shopUsername, displayName: shopName });
  }
  return JSON.stringify({ username: '', displayName: '' });
})();
""";
            var json = await browser.ExecuteScriptAsync(script);
            // This unwraps the JSON-encoded string first, then parses the object inside. If
            // unwrapping yields null, it falls back to trimming the quotes.
            using var document = JsonDocument.Parse(JsonSerializer.Deserialize<string>(json) ?? json.Trim('"'));
            var root = document.RootElement;
            return (
                root.TryGetProperty("username", out var username) ? username.GetString() ?? string.Empty : string.Empty,
                root.TryGetProperty("displayName", out var displayName) ? displayName.GetString() ?? string.Empty : string.Empty);
        }
        catch
        {
            return (string.Empty, string.Empty);
        }
    }

    /// <summary>
    /// For example, "alice123" becomes "al****23". Values of four characters or fewer become
    /// "****", so short handles are not revealed.
    /// </summary>
    private static string MaskUsername(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return value.Length <= 4
            ? "****"
            : value[..2] + "****" + value[^2..];
    }

    private static async Task<string> ReadScriptStringAsync(WebView2 browser, string script)
    {
        var json = await browser.ExecuteScriptAsync(script);
        try
        {
            // A script result of null or undefined comes back as JSON "null", which maps to an
            // empty string here.
            return JsonSerializer.Deserialize<string>(json) ?? string.Empty;
        }
        catch
        {
            return json.Trim('"');
        }
    }

    /// <summary>
    /// Only the first '=' splits a pair, so "a=b=c" stores a → "b=c". Entries without '=' or with
    /// blank parts are skipped. A later duplicate overwrites an earlier one.
    /// </summary>
    private static void MergeCookieString(IDictionary<string, string> cookies, string rawCookieHeader)
    {
        if (string.IsNullOrWhiteSpace(rawCookieHeader))
        {
            return;
        }

        foreach (var item in rawCookieHeader.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = item.Split('=', 2);
            if (parts.Length != 2)
            {
                continue;
            }

            var key = parts[0].Trim();
            var value = parts[1].Trim();
            if (!string.IsNullOrWhiteSpace(key) && !string.IsNullOrWhiteSpace(value))
            {
                cookies[key] = value;
            }
        }
    }
}
