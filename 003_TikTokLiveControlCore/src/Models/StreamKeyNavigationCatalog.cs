/*
 * Models for reaching the page where stream keys appear. A catalog lists candidate URL templates,
 * and a plan records whether navigation is needed, from which URL to which target, plus extra
 * detail text.
 */
namespace TikTokLiveControl.Core.Models;

public sealed class StreamKeyNavigationTarget
{
    public string Name { get; set; } = string.Empty;
    public string UrlTemplate { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
}

public sealed class StreamKeyNavigationCatalog
{
    public List<StreamKeyNavigationTarget> Candidates { get; set; } = [];
    public string Notes { get; set; } = string.Empty;
}

public sealed class StreamKeyNavigationPlan
{
    /// <summary>
    /// StreamKeyRefreshWorkflow.MarkNavigateRequired copies this flag, the target URL and the
    /// detail text.
    /// </summary>
    public bool NavigationRequired { get; set; }
    public string CurrentUrl { get; set; } = string.Empty;
    public string TargetUrl { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string MissingLegacyDetail { get; set; } = string.Empty;
}
