/*
 * Stores global settings for language-model, speech-recognition, object-storage, text-to-speech
 * and signer services, with their endpoints, keys, requests-per-minute limits, timeouts and model
 * lists. EnsureDefaults repairs a loaded instance. It restores default endpoints, clamps timeouts
 * to ranges, lets the general LLM key and rate limit fall back on the Ali ones and the reverse,
 * merges each model list with a built-in list, and picks each default model from its list. The Get
 * methods apply the same fallbacks when the values are read.
 */
namespace TikTokLiveControl.Core.Models;

public sealed class AiGlobalSettingsModel
{
    public bool Enabled { get; set; }

    /// <summary>
    /// Free text. IsAliProvider checks it by substring, and EnsureDefaults only trims it or
    /// restores the default.
    /// </summary>
    public string LlmProvider { get; set; } = "OpenAICompatible";

    public string LlmCompatibleBaseUrl { get; set; } = string.Empty;

    public string LlmApiKey { get; set; } = string.Empty;

    public int LlmRpm { get; set; } = 600;

    public string AliCompatibleBaseUrl { get; set; } = "https://dashscope.aliyuncs.com/compatible-mode/v1";

    public string AliAsrBaseUrl { get; set; } = "https://dashscope.aliyuncs.com/api/v1";

    public string AliApiKey { get; set; } = string.Empty;

    public string OssEndpoint { get; set; } = string.Empty;

    public string OssBucket { get; set; } = string.Empty;

    public string OssRegion { get; set; } = "cn-hongkong";

    public int AsrTaskTimeoutMinutes { get; set; } = 180;

    public int OssSignedUrlLifetimeMinutes { get; set; } = 360;

    public string AccessKeyId { get; set; } = string.Empty;

    public string AccessKeySecret { get; set; } = string.Empty;

    public string AliOssSecurityToken { get; set; } = string.Empty;

    public int AliLlmRpm { get; set; } = 600;

    public int AliAsrRpm { get; set; } = 100;

    public string MiniMaxBaseUrl { get; set; } = "https://api.minimax.chat";

    public string MiniMaxApiKey { get; set; } = string.Empty;

    public string MiniMaxDefaultVoice { get; set; } = string.Empty;

    public int MiniMaxLongTtsTaskTimeoutMinutes { get; set; } = 30;

    public int MiniMaxTtsRpm { get; set; } = 20;

    public int MiniMaxCloneRpm { get; set; } = 60;

    public string SelfHostedSignerBaseUrl { get; set; } = string.Empty;

    public string SelfHostedSignerApiKey { get; set; } = string.Empty;

    public string EulerStreamApiKey { get; set; } = string.Empty;

    public int AIEventServerPort { get; set; } = 9528;

    public List<string> AIAvailableAliLlmModels { get; set; } = new();

    public List<string> AIAvailableAliAsrModels { get; set; } = new();

    public List<string> AIAvailableMiniMaxTtsModels { get; set; } = new();

    public string AIDefaultAliLlmModel { get; set; } = string.Empty;

    public string AIDefaultAliAsrModel { get; set; } = string.Empty;

    public string AIDefaultMiniMaxTtsModel { get; set; } = string.Empty;

    public List<string> AIAvailableOpenAiCompatibleLlmModels { get; set; } = new();

    public List<string> AIAvailableTranslationLlmModels { get; set; } = new();

    /// <summary>
    /// Order matters. AliCompatibleBaseUrl is restored before LlmCompatibleBaseUrl copies it.
    /// LlmApiKey borrows AliApiKey before AliApiKey may borrow LlmApiKey. The OpenAI-compatible
    /// list is normalized before the translation list uses it as its fallback.
    /// </summary>
    public void EnsureDefaults()
    {
        AliCompatibleBaseUrl = string.IsNullOrWhiteSpace(AliCompatibleBaseUrl)
            ? "https://dashscope.aliyuncs.com/compatible-mode/v1"
            : AliCompatibleBaseUrl;
        LlmProvider = string.IsNullOrWhiteSpace(LlmProvider) ? "OpenAICompatible" : LlmProvider.Trim();
        LlmCompatibleBaseUrl = string.IsNullOrWhiteSpace(LlmCompatibleBaseUrl)
            ? AliCompatibleBaseUrl
            : LlmCompatibleBaseUrl.Trim();
        // LlmApiKey "" with AliApiKey "k" gives LlmApiKey "k".
        LlmApiKey = !string.IsNullOrWhiteSpace(LlmApiKey) ? LlmApiKey : AliApiKey ?? string.Empty;
        AliAsrBaseUrl = string.IsNullOrWhiteSpace(AliAsrBaseUrl)
            ? "https://dashscope.aliyuncs.com/api/v1"
            : AliAsrBaseUrl;
        OssEndpoint ??= string.Empty;
        OssBucket ??= string.Empty;
        OssRegion = string.IsNullOrWhiteSpace(OssRegion) ? "cn-hongkong" : OssRegion;
        AccessKeyId ??= string.Empty;
        AccessKeySecret ??= string.Empty;
        AliOssSecurityToken ??= string.Empty;
        // The reverse fallback applies only for Ali-like providers. AliApiKey "" with LlmApiKey
        // "k" gives "k" for provider "dashscope", but stays "" for "OpenAICompatible".
        AliApiKey = !string.IsNullOrWhiteSpace(AliApiKey) || !IsAliProvider(LlmProvider)
            ? AliApiKey ?? string.Empty
            : LlmApiKey;
        MiniMaxBaseUrl = string.IsNullOrWhiteSpace(MiniMaxBaseUrl)
            ? "https://api.minimax.chat"
            : MiniMaxBaseUrl;
        MiniMaxApiKey ??= string.Empty;
        MiniMaxDefaultVoice ??= string.Empty;
        SelfHostedSignerBaseUrl = NormalizeBaseUrl(SelfHostedSignerBaseUrl);
        SelfHostedSignerApiKey ??= string.Empty;
        EulerStreamApiKey ??= string.Empty;
        // Zero or negative resets to 180; other values clamp to 10–720, so 5 becomes 10 and 1000
        // becomes 720. The timeouts below follow the same pattern with their own ranges.
        AsrTaskTimeoutMinutes = AsrTaskTimeoutMinutes <= 0 ? 180 : Math.Clamp(AsrTaskTimeoutMinutes, 10, 720);
        OssSignedUrlLifetimeMinutes = OssSignedUrlLifetimeMinutes <= 0 ? 360 : Math.Clamp(OssSignedUrlLifetimeMinutes, 30, 1440);
        // Runs before AliLlmRpm is repaired, so it reads the stored Ali value. If both are zero or
        // negative, LlmRpm becomes 600.
        LlmRpm = LlmRpm <= 0 ? (AliLlmRpm > 0 ? AliLlmRpm : 600) : LlmRpm;
        AliLlmRpm = AliLlmRpm <= 0 ? 600 : AliLlmRpm;
        AliAsrRpm = AliAsrRpm <= 0 ? 100 : AliAsrRpm;
        MiniMaxLongTtsTaskTimeoutMinutes = MiniMaxLongTtsTaskTimeoutMinutes <= 0 ? 30 : Math.Clamp(MiniMaxLongTtsTaskTimeoutMinutes, 5, 180);
        MiniMaxTtsRpm = MiniMaxTtsRpm <= 0 ? 20 : MiniMaxTtsRpm;
        MiniMaxCloneRpm = MiniMaxCloneRpm <= 0 ? 60 : MiniMaxCloneRpm;
        AIEventServerPort = AIEventServerPort <= 0 ? 9528 : AIEventServerPort;
        // Each list keeps the user's entries first and then appends any missing built-in names, so
        // built-in models cannot be removed by editing the list.
        AIAvailableAliLlmModels = NormalizeModels(AIAvailableAliLlmModels, ["qwen-plus", "qwen-max", "qwen-turbo", "qwen-long"]);
        AIAvailableAliAsrModels = NormalizeModels(AIAvailableAliAsrModels, ["qwen3-asr-flash-filetrans"]);
        AIAvailableMiniMaxTtsModels = NormalizeModels(AIAvailableMiniMaxTtsModels, [
            "speech-01-hd",
            "speech-01-turbo",
            "speech-02-hd",
            "speech-02-turbo",
            "speech-2.6-hd",
            "speech-2.6-turbo",
            "speech-2.8-hd",
            "speech-2.8-turbo"
        ]);
        AIAvailableOpenAiCompatibleLlmModels = NormalizeModels(AIAvailableOpenAiCompatibleLlmModels, [
            "qwen-plus",
            "qwen-max",
            "qwen-turbo",
            "qwen-long",
            "gpt-4o-mini",
            "gpt-4o",
            "gpt-4.1-mini",
            "gpt-4.1",
            "deepseek-chat"
        ]);
        // The fallback is the already-merged OpenAI-compatible list, so every entry of that list
        // also appears here.
        AIAvailableTranslationLlmModels = NormalizeModels(
            AIAvailableTranslationLlmModels,
            AIAvailableOpenAiCompatibleLlmModels);
        // Each default is kept only if its list contains it, ignoring case; otherwise the first
        // list entry is taken.
        AIDefaultAliLlmModel = NormalizeDefault(AIDefaultAliLlmModel, AIAvailableAliLlmModels);
        AIDefaultAliAsrModel = NormalizeDefault(AIDefaultAliAsrModel, AIAvailableAliAsrModels);
        AIDefaultMiniMaxTtsModel = NormalizeDefault(AIDefaultMiniMaxTtsModel, AIAvailableMiniMaxTtsModels);
    }

    public string GetLlmCompatibleBaseUrl()
    {
        return !string.IsNullOrWhiteSpace(LlmCompatibleBaseUrl) ? LlmCompatibleBaseUrl : AliCompatibleBaseUrl;
    }

    public string GetLlmApiKey()
    {
        return !string.IsNullOrWhiteSpace(LlmApiKey) ? LlmApiKey : AliApiKey;
    }

    /// <summary>
    /// Before EnsureDefaults this can return zero or a negative number when both limits are unset.
    /// </summary>
    public int GetLlmRpm()
    {
        return LlmRpm <= 0 ? AliLlmRpm : LlmRpm;
    }

    /// <summary>
    /// Case-insensitive substring match on any of three markers, so "Qwen-Custom" counts as an Ali
    /// provider.
    /// </summary>
    private static bool IsAliProvider(string? value)
    {
        return !string.IsNullOrWhiteSpace(value) &&
               (value.Contains("阿里", StringComparison.OrdinalIgnoreCase)
                || value.Contains("dashscope", StringComparison.OrdinalIgnoreCase)
                || value.Contains("qwen", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A null list uses the fallback, and the fallback is appended again. Blank entries are
    /// dropped, the rest are trimmed, and duplicates are removed ignoring case while keeping the
    /// first spelling. For example, [" QWEN-PLUS ", ""] with fallback ["qwen-plus", "qwen-max"]
    /// gives ["QWEN-PLUS", "qwen-max"]. The list is empty only when the fallback holds nothing but
    /// blanks.
    /// </summary>
    private static List<string> NormalizeModels(IEnumerable<string>? values, IEnumerable<string> fallback)
    {
        var normalized = (values ?? fallback)
            .Concat(fallback)
            .Where(static value => !string.IsNullOrWhiteSpace(value))
            .Select(static value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        return normalized.Count == 0 ? fallback.ToList() : normalized;
    }

    /// <summary>
    /// A matched value is returned with its own casing. An empty list yields "".
    /// </summary>
    private static string NormalizeDefault(string? value, IReadOnlyList<string> values)
    {
        return !string.IsNullOrWhiteSpace(value) && values.Any(item => string.Equals(item, value, StringComparison.OrdinalIgnoreCase))
            ? value
            : values.FirstOrDefault() ?? string.Empty;
    }

    private static string NormalizeBaseUrl(string? value)
    {
        value = (value ?? string.Empty).Trim();
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.TrimEnd('/');
    }
}
