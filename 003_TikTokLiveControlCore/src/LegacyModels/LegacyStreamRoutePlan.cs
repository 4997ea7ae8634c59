/*
 * Holds one immutable plan for routing a stream's video and audio, with source media details,
 * resource cost and warnings, and derives display labels for the chosen video and audio modes.
 */
using System.Collections.Generic;

namespace TikTokLiveControl.Core.LegacyModels;

public sealed record LegacyStreamRoutePlan(
    LegacyVideoRouteMode VideoRouteMode,
    LegacyAudioRouteMode AudioRouteMode,
    string PrimaryAudioPath,
    string PrimaryAudioType,
    bool UseVideoOriginalAudio,
    string BgmPath,
    bool SourceHasAudio,
    string SourceVideoCodec,
    string SourceAudioCodec,
    int SourceAudioSampleRate,
    long SourceBitrate,
    int SourceWidth,
    int SourceHeight,
    double SourceFrameRate,
    LegacyTaskResourceCost ResourceCost,
    bool CanFallbackToStatic,
    IReadOnlyList<string>? Warnings = null,
    string MissingLegacyDetail = "")
{
    /// <summary>
    /// Any audio mode outside the three named values gets the unknown-route label instead of
    /// throwing.
    /// </summary>
    public string AudioRouteLabel => AudioRouteMode switch
    {
        LegacyAudioRouteMode.Passthrough => "原音直通",
        LegacyAudioRouteMode.StaticMix => "静态混流",
        LegacyAudioRouteMode.DynamicMix => "动态混流",
        _ => "未知音频路由"
    };

    /// <summary>
    /// Every video mode other than Passthrough is labelled as transcoding.
    /// </summary>
    public string VideoRouteLabel => VideoRouteMode == LegacyVideoRouteMode.Passthrough ? "视频直通 (c:v copy)" : "视频转码";

    public string RouteLabel => VideoRouteLabel + " + " + AudioRouteLabel;
}
