/*
 * Carries the outcome of mapping settings to a LegacyGstTaskSpec: the spec on success, error
 * messages on failure, warnings in both cases, and a preview JSON string. Both factories copy the
 * given sequences with ToList, so later changes to the caller's collections do not affect the
 * result.
 */
using System.Linq;
using System.Collections.Generic;
using TikTokLiveControl.Core.LegacyModels.GstContracts;

namespace TikTokLiveControl.Core.LegacyModels;

public sealed class LegacyGstMappingResult
{
    public bool Success { get; init; }
    public LegacyGstTaskSpec? Spec { get; init; }
    public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
    public string MaskedPreviewJson { get; init; } = string.Empty;

    /// <summary>
    /// Errors keeps its empty default here.
    /// </summary>
    public static LegacyGstMappingResult Ok(LegacyGstTaskSpec spec, IEnumerable<string> warnings, string maskedPreviewJson)
        => new()
        {
            Success = true,
            Spec = spec,
            Warnings = warnings.ToList(),
            MaskedPreviewJson = maskedPreviewJson
        };

    /// <summary>
    /// A null warnings argument becomes an empty list, so Warnings is never null.
    /// </summary>
    public static LegacyGstMappingResult Fail(IEnumerable<string> errors, IEnumerable<string>? warnings = null, string maskedPreviewJson = "")
        => new()
        {
            Success = false,
            Errors = errors.ToList(),
            Warnings = warnings?.ToList() ?? new List<string>(),
            MaskedPreviewJson = maskedPreviewJson
        };
}
