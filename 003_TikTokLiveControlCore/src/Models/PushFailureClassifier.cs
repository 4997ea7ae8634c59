/*
 * Maps free-text push or engine error messages to one of a fixed set of category strings, then
 * turns a category into a long or a short user-facing text. Classify tests groups of
 * case-insensitive substrings in a fixed order and returns the first group that matches. That
 * order decides which category wins when a message carries markers from several groups. The
 * category values equal their own names, and IsSpecific, BuildUserMessage and BuildShortStatusText
 * switch on them.
 */
namespace TikTokLiveControl.Core.Models;

public static class PushFailureClassifier
{
    /// <summary>
    /// Each value is its own name through nameof, so the strings stay stable and can serve as
    /// constant patterns in the switches below.
    /// </summary>
    public const string RtmpNetworkTimeout = nameof(RtmpNetworkTimeout);
    public const string RtmpRemoteClosed = nameof(RtmpRemoteClosed);
    public const string RtmpAuthOrKeyRejected = nameof(RtmpAuthOrKeyRejected);
    public const string RtmpTlsSessionInvalidated = nameof(RtmpTlsSessionInvalidated);
    public const string RtmpHeaderErrorThreshold = nameof(RtmpHeaderErrorThreshold);
    public const string RtmpFifoErrorThreshold = nameof(RtmpFifoErrorThreshold);
    public const string MediaSourceInvalid = nameof(MediaSourceInvalid);
    public const string MediaCodecOrMuxFailed = nameof(MediaCodecOrMuxFailed);
    public const string FfmpegExited = nameof(FfmpegExited);
    public const string StreamKeyMissingOrRefreshFailed = nameof(StreamKeyMissingOrRefreshFailed);
    public const string ProxyAuthOrFormatInvalid = nameof(ProxyAuthOrFormatInvalid);
    public const string HostProxyNotApplied = nameof(HostProxyNotApplied);
    public const string StreamingStopped = nameof(StreamingStopped);

    /// <summary>
    /// Returns an empty string when nothing matches. When emptyAsStreamingStopped is true, both
    /// blank input and unmatched text yield StreamingStopped instead.
    /// </summary>
    public static string Classify(string? message, bool emptyAsStreamingStopped = false)
    {
        if (string.IsNullOrWhiteSpace(message))
            return emptyAsStreamingStopped ? StreamingStopped : string.Empty;

        // Proxy-not-applied markers are checked first, so a log reporting a missing host proxy is
        // classified that way even if it also mentions a timeout or a rejection.
        if (ContainsAny(message,
            "HostProxyEnabled=False",
            "TKTL_HOST_PROXY=absent",
            "GST_RTMP_SOCKS_PROXY=absent",
            "SocksProxy=none"))
            return HostProxyNotApplied;

        if (ContainsAny(message, "Upstream SOCKS5 proxy rejected authentication methods"))
            return ProxyAuthOrFormatInvalid;

        if (ContainsAny(message,
            "SOCKS5 proxy rejected authentication methods",
            "username/password authentication failed",
            "SOCKS5 proxy authentication failed",
            "SOCKS credentials exceed",
            "SOCKS5 代理地址格式不正确",
            "HTTP 代理地址格式不正确",
            "代理用户名与密码为必填",
            "代理可能不可用或过慢"))
            return ProxyAuthOrFormatInvalid;

        // Stream key problems are checked before the RTMP groups, so a missing key is not reported
        // as a connection failure.
        if (ContainsAny(message,
            "获取推流码失败",
            "推流码为空",
            "StreamKey missing",
            "StreamKey empty",
            "PushUrl missing",
            "RtmpUrl missing"))
            return StreamKeyMissingOrRefreshFailed;

        if (ContainsAny(message,
            "Header异常次数达到阈值",
            "Header error threshold"))
            return RtmpHeaderErrorThreshold;

        if (ContainsAny(message,
            "FIFO异常次数达到阈值",
            "FIFO error threshold"))
            return RtmpFifoErrorThreshold;

        if (ContainsAny(message,
            "FFmpeg 进程意外退出",
            "FFmpeg process exited",
            "ffmpeg exited"))
            return FfmpegExited;

        if (ContainsAny(message,
            "Conversion failed",
            "FFmpeg转换失败",
            "视频合成失败",
            "GstPipelineLinkError",
            "Delayed linking failed",
            "failed delayed linking",
            "could not mux",
            "muxing failed",
            "not-negotiated"))
            return MediaCodecOrMuxFailed;

        if (ContainsAny(message,
            "The specified session has been invalidated",
            "Error number -138",
            "Error in the pull function"))
            return RtmpTlsSessionInvalidated;

        // These markers are broad and are tested before the remote-closed and network groups. For
        // example, "Connection reset, server replied 401" yields RtmpAuthOrKeyRejected, not
        // RtmpNetworkTimeout.
        if (ContainsAny(message,
            "Forbidden stream pushing",
            "Operation not permitted",
            "not_allowed",
            "tiktok_stop",
            "not permitted",
            "forbidden",
            "unauthorized",
            "reject",
            "403",
            "401"))
            return RtmpAuthOrKeyRejected;

        // This group is checked before the network group, so "Error receiving data ... timed out"
        // yields RtmpRemoteClosed.
        if (ContainsAny(message,
            "远程主机",
            "remote host",
            "remote closed",
            "Error receiving data",
            "g-io-error-quark, code 44",
            "End of file",
            "Could not write to resource",
            "Failed to write data",
            "IO error",
            "broken pipe"))
            return RtmpRemoteClosed;

        // Besides timeout and socket errors, this group matches sink element names, so any message
        // that names the RTMP sink and got past the earlier groups counts as a network failure.
        // "Could not open resource for writing" lands here, before the generic "could not open" of
        // the media group.
        if (ContainsAny(message,
            "Could not open resource for writing",
            "Could not connect to RTMP stream",
            "GstRTMPSink",
            "rtmpsink0:",
            "Socket I/O timed out",
            "Could not connect",
            "connect timed out",
            "timed out",
            "connection timeout",
            "Connection reset",
            "connection reset by peer",
            "forcibly closed",
            "connection aborted",
            "connection refused",
            "Network is unreachable",
            "No route to host",
            "Host is down",
            "ECONNRESET",
            "ECONNABORTED",
            "ECONNREFUSED",
            "ENETUNREACH",
            "EHOSTUNREACH",
            "RtmpConnectionTimeout",
            "rtmp2sink"))
            return RtmpNetworkTimeout;

        // Media source checks run last, so they apply only when no earlier marker is present. For
        // example, "could not open input.mp4" yields MediaSourceInvalid.
        if (ContainsAny(message,
            "未找到可用音频源",
            "No such file or directory",
            "Invalid data found when processing input",
            "moov atom not found",
            "could not open",
            "Error opening input",
            "cannot find the file"))
            return MediaSourceInvalid;

        return emptyAsStreamingStopped ? StreamingStopped : string.Empty;
    }

    /// <summary>
    /// True for every category except StreamingStopped, and false for any other value, including
    /// blank or unknown strings.
    /// </summary>
    public static bool IsSpecific(string? failureCategory)
    {
        return failureCategory is RtmpNetworkTimeout or MediaSourceInvalid or RtmpRemoteClosed or
                              RtmpAuthOrKeyRejected or MediaCodecOrMuxFailed or RtmpTlsSessionInvalidated or
                              RtmpHeaderErrorThreshold or ProxyAuthOrFormatInvalid or RtmpFifoErrorThreshold or
                              FfmpegExited or StreamKeyMissingOrRefreshFailed or HostProxyNotApplied;
    }

    /// <summary>
    /// A blank category gives an empty string, and an unknown category is returned unchanged as its
    /// own text. With includeHostLog set and a non-blank message, the raw message is appended after
    /// " HostLog: ".
    /// </summary>
    public static string BuildUserMessage(string? failureCategory, string? message, bool includeHostLog = false)
    {
        if (string.IsNullOrWhiteSpace(failureCategory))
            return string.Empty;

        var text = failureCategory switch
        {
            RtmpNetworkTimeout => "推流连接失败：视频素材已成功读取，但 TikTok 推流服务器连接失败。请先确认 TUN 已开启并重新获取最新推流码；账号 SOCKS5/HostProxy 仅作为代理诊断补充。",
            RtmpRemoteClosed => "推流连接中断：视频素材已成功读取，但 TikTok 推流服务器断开了写入连接。请重新获取最新推流码，或检查账号代理稳定性。",
            RtmpAuthOrKeyRejected => "推流码可能失效或被 TikTok 拒绝：请重新获取推流码后再启动任务。",
            RtmpTlsSessionInvalidated => "RTMP 会话被服务器中断：已连上推流服务器，但 TLS/RTMP 写入阶段被关闭，请刷新推流码并检查代理稳定性。",
            RtmpHeaderErrorThreshold => "RTMP Header 异常过多：推流链路已经建立但数据头持续异常，请检查代理稳定性和视频编码参数。",
            RtmpFifoErrorThreshold => "RTMP FIFO 异常过多：编码输出或网络写入不稳定，请检查视频源、码率和代理链路。",
            MediaSourceInvalid => "视频/音频素材不可用：请检查文件是否存在、能否读取、格式是否损坏。",
            MediaCodecOrMuxFailed => "视频转码或封装失败：请检查视频源、分辨率、音频轨道和编码参数。",
            FfmpegExited => "FFmpeg 进程异常退出：请检查视频/音频源是否正常，或查看任务日志里的 FFmpeg 错误。",
            StreamKeyMissingOrRefreshFailed => "推流码获取失败或不完整：请打开账号直播间页面重新获取推流码。",
            ProxyAuthOrFormatInvalid => "账号 SOCKS5 代理认证或格式异常：请检查代理类型、IP、端口、用户名、密码和 IP 白名单。",
            HostProxyNotApplied => "HostProxy 没有生效：gst_engine_host 没有拿到账号 SOCKS5，RTMP 可能回退为直连，请检查任务绑定账号和网络配置。",
            StreamingStopped => "推流已停止：未收到更具体的底层错误，请查看任务日志。",
            _ => failureCategory
        };

        return includeHostLog && !string.IsNullOrWhiteSpace(message)
            ? text + " HostLog: " + message
            : text;
    }

    public static string BuildShortStatusText(string? failureCategory)
    {
        // Unlike BuildUserMessage, this maps StreamingStopped, unknown categories and null to an
        // empty string, since null matches none of the constant patterns.
        return failureCategory switch
        {
            RtmpNetworkTimeout => "推流连接失败：视频已读取，检查 TUN/推流码",
            RtmpRemoteClosed => "推流连接中断：视频已读取，检查推流码/代理",
            RtmpAuthOrKeyRejected => "推流码可能失效：请重新获取推流码",
            RtmpTlsSessionInvalidated => "RTMP 会话中断：刷新推流码并检查代理",
            RtmpHeaderErrorThreshold => "RTMP Header 异常：检查代理和编码参数",
            RtmpFifoErrorThreshold => "RTMP FIFO 异常：检查视频源、码率和网络",
            MediaSourceInvalid => "视频/音频素材不可用",
            MediaCodecOrMuxFailed => "视频转码或封装失败",
            FfmpegExited => "FFmpeg 进程异常退出",
            StreamKeyMissingOrRefreshFailed => "推流码获取失败或不完整",
            ProxyAuthOrFormatInvalid => "账号 SOCKS5 代理认证或格式异常",
            HostProxyNotApplied => "HostProxy 未生效：RTMP 可能未走账号 SOCKS5",
            _ => string.Empty
        };
    }

    private static bool ContainsAny(string message, params string[] needles)
    {
        // Any stops at the first needle found. The comparison is ordinal and ignores case, so
        // "BROKEN PIPE" matches "broken pipe".
        return needles.Any(needle => message.Contains(needle, StringComparison.OrdinalIgnoreCase));
    }
}
