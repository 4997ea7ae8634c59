namespace TikTokLiveControl.Infrastructure.LegacyCompat;

public static class LegacyShopApiClient
{
    private static readonly HashSet<string> SignatureKeys = new(StringComparer.OrdinalIgnoreCase) { "msToken", "X-Bogus", "X-Gnarly", "_signature", "a_bogus" };

    /// <summary>
    /// The URL without its signature and token query values, for logs and previews.
    /// </summary>
    public static string StripLegacySignatureQuery(string url)
    {
        var queryStart = url?.IndexOf('?') ?? -1;
        if (queryStart < 0)
        {
            return url ?? string.Empty;
        }

        // Names are unescaped and matched ignoring case, so an encoded or differently cased key is
        // removed too. Example: "a?msToken=1&b=2" becomes "a?b=2".
        var kept = url![(queryStart + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries).Where(pair => !SignatureKeys.Contains(Uri.UnescapeDataString(pair.Split('=')[0])));
        var query = string.Join('&', kept);
        // When every pair is removed, the "?" is dropped as well.
        return url[..queryStart] + (query.Length == 0 ? string.Empty : "?" + query);
    }
}
