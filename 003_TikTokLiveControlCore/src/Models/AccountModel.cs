/*
 * Holds one account's identity, login session values, browser profile path, proxy and stream
 * settings, with alias properties that read and write the same backing value as another property.
 * EnsureDefaults, called directly or through FromModel, repairs a loaded instance: it fills
 * blanks, strips trailing username suffixes from the display name and remark, gives each account
 * id its own profile folder under the supplied root, and derives status texts from the nested
 * proxy and stream objects. DisplayLabel and FullDisplayName are computed labels built from the
 * same static normalizers and marked JsonIgnore.
 */
using System.Text.Json.Serialization;

namespace TikTokLiveControl.Core.Models;

public sealed class AccountModel
{
    /// <summary>
    /// A fresh account gets a 32-hex-digit GUID without hyphens, so it has an id before
    /// EnsureDefaults runs.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Alias of Id; setting either one changes both.
    /// </summary>
    public string AccountId
    {
        get => Id;
        set => Id = value;
    }

    /// <summary>
    /// The default placeholder here is the same text that NormalizeDisplayName substitutes for a
    /// blank name and that ShouldUseUsernameAsDisplayLabel treats as "no real name".
    /// </summary>
    public string DisplayName { get; set; } = "账号";

    public string Name
    {
        get => DisplayName;
        set => DisplayName = value;
    }

    [JsonIgnore]
    public string DisplayLabel
    {
        get
        {
            var remark = NormalizeRemark(Remark, Username);
            if (!string.IsNullOrWhiteSpace(remark))
            {
                return remark;
            }

            var displayName = NormalizeDisplayName(DisplayName, Username);
            if (!string.IsNullOrWhiteSpace(displayName))
            {
                return displayName;
            }

            return "账号";
        }
    }

    [JsonIgnore]
    public string FullDisplayName
    {
        get
        {
            var remark = NormalizeRemark(Remark, Username);
            var displayName = NormalizeDisplayName(DisplayName, Username);
            var username = NormalizeUsername(Username);
            // A username equal to the not-logged-in status text counts as no username.
            if (!string.IsNullOrWhiteSpace(username) && !username.Equals("未登录", StringComparison.OrdinalIgnoreCase))
            {
                return string.IsNullOrWhiteSpace(remark) ? username : $"{remark}（{username}）";
            }

            if (ShouldUseUsernameAsDisplayLabel(displayName, username))
            {
                return "未识别 TikTok 用户名";
            }

            return displayName;
        }
    }

    /// <summary>
    /// Compared and displayed only after StripUsernameSuffix has run against Username.
    /// </summary>
    public string Remark { get; set; } = string.Empty;

    public string Username { get; set; } = string.Empty;

    public string Status { get; set; } = "未登录";

    public string ProxyName { get; set; } = "未配置网络";

    public string StreamStatus { get; set; } = "未填写推流码";

    /// <summary>
    /// BrowserProfilePath and WebViewDataDir below both read and write this one value.
    /// </summary>
    public string WebViewProfilePath { get; set; } = string.Empty;

    public string BrowserProfilePath
    {
        get => WebViewProfilePath;
        set => WebViewProfilePath = value;
    }

    public string WebViewDataDir
    {
        get => WebViewProfilePath;
        set => WebViewProfilePath = value;
    }

    public string ShopUrl { get; set; } = "https://seller.tiktokglobalshop.com";

    /// <summary>
    /// EnsureDefaults replaces a null in any of these session strings with an empty string, so
    /// readers need no null checks.
    /// </summary>
    public string TikTokSessionId { get; set; } = string.Empty;

    public string TikTokTargetIdc { get; set; } = string.Empty;

    public string TikTokCookieHeader { get; set; } = string.Empty;

    public string TikTokCsrfToken { get; set; } = string.Empty;

    public string TikTokUserAgent { get; set; } = string.Empty;

    public DateTimeOffset? TikTokSessionSyncedAt { get; set; }

    public DateTimeOffset? TikTokCookieSyncedAt { get; set; }

    /// <summary>
    /// The LastStreamInfo alias turns an assigned null into a new instance, but this setter does
    /// not; EnsureDefaults repairs a null here.
    /// </summary>
    public RtmpInfoModel RtmpInfo { get; set; } = new();

    public RtmpInfoModel LastStreamInfo
    {
        get => RtmpInfo;
        set => RtmpInfo = value ?? new RtmpInfoModel();
    }

    public ProxyProfileModel ProxyProfile { get; set; } = new();

    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;

    public DateTimeOffset? LastLoginTime { get; set; }

    public DateTimeOffset? LastOpenedAt { get; set; }

    public DateTimeOffset? LastOpenTime
    {
        get => LastOpenedAt;
        set => LastOpenedAt = value;
    }

    /// <summary>
    /// Mutates and returns the same instance passed in.
    /// </summary>
    public static AccountModel FromModel(AccountModel model, string webViewRootPath, string defaultShopUrl)
    {
        model.EnsureDefaults(webViewRootPath, defaultShopUrl);
        return model;
    }

    /// <summary>
    /// Id is fixed first because the profile path, the stream info and the proxy profile all take
    /// it. The name normalizers call NormalizeUsername themselves, so the raw Username still works
    /// for them before it is stripped of "@".
    /// </summary>
    public void EnsureDefaults(string webViewRootPath, string defaultShopUrl)
    {
        if (string.IsNullOrWhiteSpace(Id))
        {
            Id = Guid.NewGuid().ToString("N");
        }

        DisplayName = NormalizeDisplayName(DisplayName, Username);
        Remark = NormalizeRemark(Remark, Username);
        Username = NormalizeUsername(Username);
        Status = string.IsNullOrWhiteSpace(Status) ? "未登录" : Status;
        ShopUrl = string.IsNullOrWhiteSpace(ShopUrl) ? defaultShopUrl : ShopUrl;
        // A blank or "default" path becomes root/Id, so each account id gets its own folder.
        WebViewProfilePath = NormalizeProfilePath(WebViewProfilePath, webViewRootPath, Id);
        TikTokSessionId ??= string.Empty;
        TikTokTargetIdc ??= string.Empty;
        TikTokCookieHeader ??= string.Empty;
        TikTokCsrfToken ??= string.Empty;
        TikTokUserAgent ??= string.Empty;
        RtmpInfo ??= new RtmpInfoModel();
        RtmpInfo.EnsureDefaults(Id);
        ProxyProfile ??= new ProxyProfileModel();
        // Fills only a null AccountId; an empty string is kept.
        ProxyProfile.AccountId ??= Id;
        ProxyName = string.IsNullOrWhiteSpace(ProxyName) ? ProxyProfile.DisplayStatus : ProxyName;
        // Derived only when blank: complete stream info is tested first, then
        // filled-but-incomplete, then nothing filled. A stored non-blank status is kept even after
        // RtmpInfo changes.
        StreamStatus = string.IsNullOrWhiteSpace(StreamStatus)
            ? RtmpInfo.IsComplete ? "推流码已获取" : RtmpInfo.IsFilled ? "推流码不完整" : "未填写推流码"
            : StreamStatus;
    }

    public override string ToString()
    {
        return FullDisplayName;
    }

    public static string NormalizeUsername(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var username = value.Trim();
        if (username.StartsWith("@", StringComparison.Ordinal))
        {
            username = username[1..];
        }

        return username.Trim();
    }

    /// <summary>
    /// A blank name becomes the placeholder before stripping. NormalizeRemark below returns "" for
    /// blank input instead.
    /// </summary>
    public static string NormalizeDisplayName(string? displayName, string? username)
    {
        var value = string.IsNullOrWhiteSpace(displayName) ? "账号" : displayName.Trim();
        return StripUsernameSuffix(value, username);
    }

    public static string NormalizeRemark(string? remark, string? username)
    {
        if (string.IsNullOrWhiteSpace(remark))
        {
            return string.Empty;
        }

        return StripUsernameSuffix(remark.Trim(), username);
    }

    private static string StripUsernameSuffix(string value, string? username)
    {
        var result = string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        var normalizedUsername = NormalizeUsername(username);
        if (string.IsNullOrWhiteSpace(normalizedUsername))
        {
            return result;
        }

        var suffixes = new[]
        {
            $"(@{normalizedUsername})",
            $"（@{normalizedUsername}）",
            $"({normalizedUsername})",
            $"（{normalizedUsername}）"
        };

        var stripped = true;
        while (stripped)
        {
            stripped = false;
            foreach (var suffix in suffixes)
            {
                if (!result.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // TrimEnd removes the space left before an earlier suffix so the next pass can
                // match it at the end.
                result = result[..^suffix.Length].TrimEnd();
                stripped = true;
                break;
            }
        }

        return result;
    }

    /// <summary>
    /// True when the name is empty, equals the normalized username, or is one of the two
    /// placeholder texts, ignoring case.
    /// </summary>
    private static bool ShouldUseUsernameAsDisplayLabel(string displayName, string? username)
    {
        if (string.IsNullOrWhiteSpace(displayName))
        {
            return true;
        }

        var trimmed = displayName.Trim();
        var normalizedUsername = NormalizeUsername(username);
        return trimmed.Equals(normalizedUsername, StringComparison.OrdinalIgnoreCase) ||
               trimmed.Equals("账号", StringComparison.OrdinalIgnoreCase) ||
               trimmed.Equals("未登录", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A blank root becomes the relative path data/webview-profiles. A path counts as default when
    /// it is blank, ends in "default" in any case (even inside a name such as "mydefault"), or has
    /// "default" as its last segment after trailing separators are trimmed, as in
    /// "profiles/Default/". Such paths become root/accountId; any other path is kept, trimmed.
    /// </summary>
    public static string NormalizeProfilePath(string? value, string webViewRootPath, string accountId)
    {
        var root = string.IsNullOrWhiteSpace(webViewRootPath)
            ? Path.Combine("data", "webview-profiles")
            : webViewRootPath;
        var current = string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        var defaultLike = string.IsNullOrWhiteSpace(current) ||
                          current.EndsWith("default", StringComparison.OrdinalIgnoreCase) ||
                          string.Equals(Path.GetFileName(current.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)),
                              "default",
                              StringComparison.OrdinalIgnoreCase);

        return defaultLike ? Path.Combine(root, accountId) : current;
    }
}
