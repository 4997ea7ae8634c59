using System.Text.Json;
using TikTokLiveControl.Core.Models;
using TikTokLiveControl.Core.Services.Auth;

namespace TikTokLiveControl.Core.Services;

public sealed class ClientUpdateResult
{
    public ClientUpdateKind Kind { get; init; }
    public string DownloadUrl { get; init; } = string.Empty;
    public bool IsForceUpdate => Kind == ClientUpdateKind.ForceUpdate;
    public bool CanContinue => !IsForceUpdate;
}

/// <summary>
/// Reads the version manifest at AppSettings.VersionCheckUrl
/// ({"latest_version","minimum_version","download_url"}) and compares it with this build. Never
/// throws: any failure is Unavailable, and the user may continue.
/// </summary>
public sealed class ClientUpdateService
{
    public const string CurrentVersion = "1.1.142";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private readonly Func<AppSettings> _settingsAccessor;
    private readonly IAppLogger _logger;

    public ClientUpdateService(Func<AppSettings> settingsAccessor, IAppLogger logger)
    {
        _settingsAccessor = settingsAccessor;
        _logger = logger;
    }

    public async Task<ClientUpdateResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var text = await Http.GetStringAsync(_settingsAccessor().VersionCheckUrl, cancellationToken).ConfigureAwait(false);
            var manifest = JsonSerializer.Deserialize<VersionManifest>(text, AuthApiClient.JsonOptions) ?? new VersionManifest();
            var current = Version.Parse(CurrentVersion);
            var kind = Version.TryParse(manifest.MinimumVersion, out var minimum) && current < minimum
                ? ClientUpdateKind.ForceUpdate
                : Version.TryParse(manifest.LatestVersion, out var latest) && current < latest
                    ? ClientUpdateKind.Optional
                    : ClientUpdateKind.None;
            return new ClientUpdateResult { Kind = kind, DownloadUrl = manifest.DownloadUrl ?? string.Empty };
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            _logger.Info($"client update check unavailable: {ex.GetType().Name} {ex.Message}");
            return new ClientUpdateResult { Kind = ClientUpdateKind.Unavailable };
        }
    }

    /// <summary>
    /// Only absolute https addresses are opened in the user's browser.
    /// </summary>
    public static bool IsSafeBrowserUrl(string? url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps;
    }

    private sealed class VersionManifest
    {
        public string? LatestVersion { get; set; }
        public string? MinimumVersion { get; set; }
        public string? DownloadUrl { get; set; }
    }
}
