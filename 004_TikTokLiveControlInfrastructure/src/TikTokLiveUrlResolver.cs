using System.Text.RegularExpressions;
using TikTokLiveControl.Core.Models;

namespace TikTokLiveControl.Infrastructure;

/// <summary>
/// Finds a TikTok username in profile URLs, "@name" or plain text, with the rules of the page
/// script in WebViewSessionExtractor: 2 to 64 of letters, digits, '.', '_' and '-', no reserved
/// path words and no numeric ids.
/// </summary>
public sealed partial class TikTokLiveUrlResolver
{
    private static readonly HashSet<string> ReservedWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "login", "signup", "foryou", "live", "shop", "following", "explore"
    };

    /// <summary>
    /// The first usable username among the account's own and the candidates; empty when none.
    /// </summary>
    public string ResolveUsername(AccountModel account, params string?[] candidates)
    {
        return new[] { account.Username }.Concat(candidates).Select(ExtractUsername).FirstOrDefault(IsUsableUsername) ?? string.Empty;
    }

    public string ExtractUsername(string? value)
    {
        var text = value?.Trim() ?? string.Empty;
        if (text.StartsWith("http", StringComparison.OrdinalIgnoreCase) && Uri.TryCreate(text, UriKind.Absolute, out var uri))
        {
            text = uri.AbsolutePath;
        }

        var match = ProfilePath().Match(text);
        var username = match.Success ? match.Groups[1].Value : PlainName().Match(text.TrimStart('@').Trim()) is { Success: true } plain ? plain.Groups[1].Value : string.Empty;
        return username.Length == 0 || ReservedWords.Contains(username) || NumericId().IsMatch(username) ? string.Empty : username;
    }

    public bool IsUsableUsername(string? value)
    {
        return !string.IsNullOrWhiteSpace(value) && ExtractUsername(value).Length > 0;
    }

    [GeneratedRegex(@"^/@([A-Za-z0-9._-]{2,64})(?:/|$)")]
    private static partial Regex ProfilePath();

    [GeneratedRegex(@"^([A-Za-z0-9._-]{2,64})$")]
    private static partial Regex PlainName();

    [GeneratedRegex(@"^\d{8,}(?:_\d+)*$")]
    private static partial Regex NumericId();
}
