/*
 * Application-wide settings with built-in defaults for the server and license, timing intervals,
 * storage paths, shop entry, the streaming engine with its control ports and startup timings,
 * stream retries, and encoder and relay parameters. Nothing here validates or links the values;
 * consumers read them as given.
 */
namespace TikTokLiveControl.Core.Models;

public sealed class AppSettings
{
    public string ServerBaseUrl { get; set; } = string.Empty;

    public string LicenseKey { get; set; } = string.Empty;

    public int MaxAccounts { get; set; } = 10;

    public bool UseLegacyLicenseGate { get; set; } = false;

    public bool ShowLegacyLicenseEntry { get; set; } = false;

    public bool DisableTaskLeaseForDevelopment { get; set; } = false;

    public bool EnableDebugLog { get; set; } = true;

    /// <summary>
    /// Empty by default.
    /// </summary>
    public List<string> PinnedServerCertificateThumbprints { get; set; } = new();

    public int SecurityHeartbeatJitterSeconds { get; set; } = 15;

    public int LicenseVerifyIntervalSeconds { get; set; } = 300;

    public int TaskSyncIntervalSeconds { get; set; } = 30;

    /// <summary>
    /// Relative paths, resolved against whatever base directory the consumer uses.
    /// </summary>
    public string WebViewUserDataPath { get; set; } = "data/webview";

    public string DatabasePath { get; set; } = "data/app-data.json";

    public int HeartbeatIntervalSeconds { get; set; } = 60;

    public int RequestTimeoutSeconds { get; set; } = 15;

    public string VersionCheckUrl { get; set; } = "https://updates.example/download/version.json";

    public string ShopEntryUrl { get; set; } = "https://seller.tiktokglobalshop.com";

    public bool BlockAutoOpenTikTokShopDashboard { get; set; } = true;

    public string StreamEnginePath { get; set; } = string.Empty;

    public string StreamEngineType { get; set; } = "gst_engine_host";

    public string GstEngineHostPath { get; set; } = string.Empty;

    public int GstControlPortStart { get; set; } = 47000;

    public int GstHostConnectTimeoutSeconds { get; set; } = 10;

    public int GstHostReadyTimeoutSeconds { get; set; } = 10;

    public int GstPipelineReadyTimeoutSeconds { get; set; } = 10;

    public int GstStreamingStartTimeoutSeconds { get; set; } = 15;

    /// <summary>
    /// The default budget equals the sum of the four stage timeouts above: 10 + 10 + 10 + 15 = 45
    /// seconds.
    /// </summary>
    public int GstStartupTotalBudgetSeconds { get; set; } = 45;

    public int GstStartupRetryCount { get; set; } = 1;

    public int GstStartupRetryBaseDelayMs { get; set; } = 300;

    public int GstStartupRetryMaxDelayMs { get; set; } = 1500;

    public int GstStartupRetryJitterMs { get; set; } = 120;

    public int GstCommandTimeoutSeconds { get; set; } = 15;

    public int StreamRetryCount { get; set; } = 5;

    public int StreamRetryIntervalSeconds { get; set; } = 30;

    public string LegacyRetryEnvironmentPreset { get; set; } = "Standard";

    public int FFmpegFps { get; set; } = 0;

    public bool FFmpegLowLatency { get; set; } = false;

    public string FFmpegPreset { get; set; } = "veryfast";

    public int FFmpegMaxBitrate { get; set; } = 2500;

    /// <summary>
    /// By default this is twice FFmpegMaxBitrate (5000 against 2500).
    /// </summary>
    public int FFmpegBufferSize { get; set; } = 5000;

    public int FFmpegAudioBitrate { get; set; } = 128;

    public int FFmpegAudioSampleRate { get; set; } = 44100;

    public bool EnableHardwareAcceleration { get; set; } = true;

    public int RtmpBufferMs { get; set; } = 750;

    public int MaxMuxingQueueSize { get; set; } = 1024;

    public int RtmpRelayPort { get; set; } = 1935;

    public int DefaultRandomAudioIntervalSeconds { get; set; } = 180;

    /// <summary>
    /// Has the same default as AiGlobalSettingsModel.AIEventServerPort, but the two are separate
    /// values.
    /// </summary>
    public int AIEventServerPort { get; set; } = 9528;
}
