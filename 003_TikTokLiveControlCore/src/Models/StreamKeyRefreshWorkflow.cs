/*
 * Records the progress of one stream-key refresh as an ordered list of stages. Each stage has a
 * user-facing message, and the workflow also keeps failure and navigation details. The Mark
 * methods are the only way the properties with private setters change, and every stage goes
 * through AddStage. Stages and Messages therefore always have the same length, and an index in one
 * matches the other. AccountLoginStateSnapshot is a separate flat record of an account's login
 * indicators.
 */
namespace TikTokLiveControl.Core.Models;

public sealed class StreamKeyRefreshWorkflow
{
    /// <summary>
    /// Duplicates are allowed. Calling a Mark method twice records its stage twice.
    /// </summary>
    public List<StreamKeyRefreshStage> Stages { get; } = [];
    public List<string> Messages { get; } = [];
    public string TargetUrl { get; private set; } = string.Empty;
    public string FailureReason { get; private set; } = string.Empty;
    public string MissingLegacyDetail { get; private set; } = string.Empty;
    public bool NavigationRequired { get; private set; }
    public bool DidAttempted { get; private set; }
    public string DidFailureReason { get; private set; } = string.Empty;

    /// <summary>
    /// A linear search over the recorded stages. It answers whether a stage ever happened, not
    /// whether it was the last one.
    /// </summary>
    public bool HasStage(StreamKeyRefreshStage stage) => Stages.Contains(stage);

    public void MarkSessionChecking()
    {
        AddStage(StreamKeyRefreshStage.SessionChecking, "正在检查账号登录状态...");
    }

    public void MarkDidDirectFetch()
    {
        DidAttempted = true;
        AddStage(StreamKeyRefreshStage.DidDirectFetch, "正在通过 DID 获取推流参数...");
    }

    /// <summary>
    /// Records the reason only; it adds no stage and leaves FailureReason alone. A null reason is
    /// stored as "".
    /// </summary>
    public void MarkDidFailure(string reason)
    {
        DidAttempted = true;
        DidFailureReason = reason ?? string.Empty;
    }

    /// <summary>
    /// Adds two stages in a fixed order, NavigateRequired then NavigatingToLiveCenter.
    /// NavigationRequired comes from the plan, so it can be false even though both stages are
    /// recorded.
    /// </summary>
    public void MarkNavigateRequired(StreamKeyNavigationPlan plan)
    {
        NavigationRequired = plan.NavigationRequired;
        TargetUrl = plan.TargetUrl;
        AppendMissingLegacyDetail(plan.MissingLegacyDetail);
        AddStage(StreamKeyRefreshStage.NavigateRequired, "检测到当前页面不是直播中心，准备自动跳转。");
        AddStage(StreamKeyRefreshStage.NavigatingToLiveCenter, "正在打开直播中心页面...");
    }

    public void MarkWaitingForPageLoad()
    {
        AddStage(StreamKeyRefreshStage.WaitingForPageLoad, "正在等待页面加载...");
    }

    public void MarkPageCapture()
    {
        AddStage(StreamKeyRefreshStage.PageCapture, "正在从当前页面获取推流码...");
    }

    /// <summary>
    /// This fallback and the one below overwrite FailureReason, so only the most recent reason
    /// survives.
    /// </summary>
    public void MarkWebViewFallback(string reason)
    {
        FailureReason = reason ?? string.Empty;
        AddStage(StreamKeyRefreshStage.WebViewFallback, "页面接口暂未命中，正在继续监听当前页面...");
    }

    public void MarkPageSnapshotFallback(string reason)
    {
        FailureReason = reason ?? string.Empty;
        AddStage(StreamKeyRefreshStage.PageSnapshotFallback, "页面接口暂未命中，正在尝试解析当前页面...");
    }

    public void MarkSuccess(string message)
    {
        AddStage(StreamKeyRefreshStage.Success, message ?? string.Empty);
    }

    public void MarkStreamInfoSaved()
    {
        AddStage(StreamKeyRefreshStage.StreamInfoSaved, "推流参数已保存到账号。");
    }

    /// <summary>
    /// Adds the Unavailable stage but, unlike MarkFailure, leaves FailureReason unchanged.
    /// </summary>
    public void MarkUnavailable(string reason)
    {
        AddStage(StreamKeyRefreshStage.Unavailable, reason ?? string.Empty);
    }

    /// <summary>
    /// A null reason becomes "" both in FailureReason and in the recorded message.
    /// </summary>
    public void MarkFailure(string reason)
    {
        FailureReason = reason ?? string.Empty;
        AddStage(StreamKeyRefreshStage.Failed, reason ?? string.Empty);
    }

    /// <summary>
    /// Blank details are ignored. Others are trimmed and joined with " | ": "a" then " b " gives "a
    /// | b".
    /// </summary>
    public void AppendMissingLegacyDetail(string detail)
    {
        if (string.IsNullOrWhiteSpace(detail))
        {
            return;
        }

        MissingLegacyDetail = string.IsNullOrWhiteSpace(MissingLegacyDetail) ? detail.Trim() : $"{MissingLegacyDetail} | {detail.Trim()}";
    }

    /// <summary>
    /// Stages and Messages are written together here, which keeps both lists the same length.
    /// </summary>
    private void AddStage(StreamKeyRefreshStage stage, string message)
    {
        Stages.Add(stage);
        Messages.Add(message);
    }
}

/// <summary>
/// Each property is a separate login indicator. Nothing here derives one from another.
/// </summary>
public sealed class AccountLoginStateSnapshot
{
    public bool HasCookies { get; set; }
    public bool HasSession { get; set; }
    public bool HasTikTokCookieHeader { get; set; }
    public bool HasTikTokCsrfToken { get; set; }
    public bool HasTikTokUserAgent { get; set; }
    public bool BrowserOpened { get; set; }
    public bool LooksLikeAccountPage { get; set; }
    public DateTimeOffset? LastLoginTime { get; set; }
    public string StatusText { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Remark { get; set; } = string.Empty;
}
