using System.Text.Json;
using TikTokLiveControl.Core.Models;
using TikTokLiveControl.Core.Services;

namespace TikTokLiveControl.Infrastructure;

/// <summary>
/// Where the browser goes to fetch an account's stream key: the pages listed in
/// config/stream-key-navigation.json, with {username} filled in.
/// </summary>
public sealed class StreamKeyNavigationService
{
    private readonly IAppLogger _logger;
    private readonly TikTokLiveUrlResolver _resolver = new();

    public StreamKeyNavigationService(IAppLogger logger)
    {
        _logger = logger;
    }

    private static string FilePath => AppPaths.Resolve(Path.Combine("config", "stream-key-navigation.json"));

    /// <summary>
    /// Writes the default catalog when the file is absent; an existing file is left as it is.
    /// </summary>
    public async Task EnsureCatalogAsync()
    {
        if (File.Exists(FilePath))
        {
            return;
        }

        var catalog = new StreamKeyNavigationCatalog
        {
            Candidates = [new StreamKeyNavigationTarget { Name = "LiveRoom", UrlTemplate = "https://www.tiktok.com/@{username}/live", Source = "default" }]
        };
        await AppPaths.WriteAllTextAtomicAsync(FilePath, JsonSerializer.Serialize(catalog, JsonOptions.Default)).ConfigureAwait(false);
        _logger.Info("Created default config/stream-key-navigation.json");
    }

    public async Task<StreamKeyNavigationCatalog> LoadCatalogAsync(CancellationToken cancellationToken = default)
    {
        await EnsureCatalogAsync().ConfigureAwait(false);
        try
        {
            var text = await File.ReadAllTextAsync(FilePath, cancellationToken).ConfigureAwait(false);
            return JsonSerializer.Deserialize<StreamKeyNavigationCatalog>(text, JsonOptions.Default) ?? new StreamKeyNavigationCatalog();
        }
        catch (JsonException ex)
        {
            _logger.Error("Stream key navigation catalog is unreadable.", ex);
            return new StreamKeyNavigationCatalog();
        }
    }

    /// <summary>
    /// The first candidate page for the account's username. Without a usable username the plan has
    /// no target and says "MissingUsername".
    /// </summary>
    public StreamKeyNavigationPlan BuildPlan(AccountModel account, string currentUrl, List<StreamKeyNavigationTarget> candidates)
    {
        var plan = new StreamKeyNavigationPlan { CurrentUrl = currentUrl ?? string.Empty };
        var username = _resolver.ResolveUsername(account);
        if (username.Length == 0)
        {
            plan.MissingLegacyDetail = "MissingUsername";
            return plan;
        }

        var target = candidates.FirstOrDefault(candidate => !string.IsNullOrWhiteSpace(candidate.UrlTemplate));
        if (target is null)
        {
            plan.MissingLegacyDetail = "MissingNavigationTarget";
            return plan;
        }

        plan.TargetUrl = target.UrlTemplate.Replace("{{username}}", Uri.EscapeDataString(username)).Replace("{username}", Uri.EscapeDataString(username));
        plan.Source = string.IsNullOrWhiteSpace(target.Source) ? target.Name : target.Source;
        plan.NavigationRequired = !plan.CurrentUrl.Split('?', '#')[0].TrimEnd('/').Equals(plan.TargetUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
        return plan;
    }

    /// <summary>
    /// Pages on the way that are not the target: blank, login, sign-up, captcha and verification.
    /// </summary>
    public bool IsBlockedIntermediateUrl(string? url)
    {
        return string.IsNullOrWhiteSpace(url)
            || url.StartsWith("about:", StringComparison.OrdinalIgnoreCase)
            || new[] { "/login", "/signup", "captcha", "verify" }.Any(part => url.Contains(part, StringComparison.OrdinalIgnoreCase));
    }
}
