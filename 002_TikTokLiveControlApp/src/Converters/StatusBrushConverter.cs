/*
 * Turns a status text into one of four frozen brush sets, so a status badge colors itself from its
 * message alone. Classify sorts the text into Success, Danger, Warning or Neutral by substring
 * lists checked in that order. Convert then picks the brush for the channel named by the converter
 * parameter. The brushes are static and shared by every instance.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using System.Windows.Media;

namespace TikTokLiveControl.App.Converters;

public sealed class StatusBrushConverter : IValueConverter
{
    /// <summary>
    /// Each tone has a dark foreground, a pale background and a mid border, and the dot channel
    /// reuses the foreground.
    /// </summary>
    private static readonly SolidColorBrush SuccessForeground = Brush("#166534");
    private static readonly SolidColorBrush SuccessBackground = Brush("#EAF8F0");
    private static readonly SolidColorBrush SuccessBorder = Brush("#B7E4C7");
    private static readonly SolidColorBrush WarningForeground = Brush("#A16207");
    private static readonly SolidColorBrush WarningBackground = Brush("#FFF7E8");
    private static readonly SolidColorBrush WarningBorder = Brush("#F3D08A");
    private static readonly SolidColorBrush DangerForeground = Brush("#B42318");
    private static readonly SolidColorBrush DangerBackground = Brush("#FEF2F2");
    private static readonly SolidColorBrush DangerBorder = Brush("#F5B5B5");
    private static readonly SolidColorBrush NeutralForeground = Brush("#667085");
    private static readonly SolidColorBrush NeutralBackground = Brush("#F3F4F6");
    private static readonly SolidColorBrush NeutralBorder = Brush("#E4E7EC");

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var kind = Classify(value?.ToString());
        // A null parameter means Foreground. Channel names are matched case-sensitively, and "Dot"
        // or any unknown name yields the tone's foreground brush.
        var channel = (parameter?.ToString() ?? "Foreground");
        return kind switch
        {
            StatusKind.Success => channel switch
            {
                "Background" => SuccessBackground,
                "Border" => SuccessBorder,
                "Dot" => SuccessForeground,
                _ => SuccessForeground
            },
            StatusKind.Warning => channel switch
            {
                "Background" => WarningBackground,
                "Border" => WarningBorder,
                "Dot" => WarningForeground,
                _ => WarningForeground
            },
            StatusKind.Danger => channel switch
            {
                "Background" => DangerBackground,
                "Border" => DangerBorder,
                "Dot" => DangerForeground,
                _ => DangerForeground
            },
            _ => channel switch
            {
                "Background" => NeutralBackground,
                "Border" => NeutralBorder,
                "Dot" => NeutralForeground,
                _ => NeutralForeground
            }
        };
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();

    private static StatusKind Classify(string? raw)
    {
        // Null, empty or whitespace-only text gets the neutral look.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return StatusKind.Neutral;
        }

        var text = raw.Trim();
        // Success is tested first, so a text holding both a success phrase and a danger phrase,
        // such as one containing both "成功" and "失败", is shown as success. Moving a list changes
        // such results.
        if (ContainsAny(text,
                "推流中",
                "直播中",
                "正在直播",
                "已检测到登录态",
                "推流码已获取",
                "已填写推流码",
                "推流参数已就绪",
                "已启用",
                "SOCKS5 已启用",
                "授权成功",
                "有效",
                "成功"))
        {
            return StatusKind.Success;
        }

        // Danger is tested before Warning, so a text matching both lists turns red rather than
        // amber.
        if (ContainsAny(text,
                "未授权",
                "授权未",
                "未配置授权",
                "异常",
                "失败",
                "错误",
                "拒绝",
                "超时",
                "已过期",
                "不可用"))
        {
            return StatusKind.Danger;
        }

        if (ContainsAny(text,
                "缺",
                "不完整",
                "待",
                "启动中",
                "停止中",
                "未填写",
                "未配置网络",
                "未获取",
                "未充值",
                "即将到期",
                "已打开账号页",
                "已打开",
                "尚未发送",
                "本地已启动",
                "等待 RTMP",
                "直播间未确认",
                "重连中"))
        {
            return StatusKind.Warning;
        }

        if (ContainsAny(text, "未登录", "未绑定", "暂无", "未知", "关闭", "停止", "暂停"))
        {
            return StatusKind.Neutral;
        }

        // Any text matching none of the lists falls back to Neutral.
        return StatusKind.Neutral;
    }

    /// <summary>
    /// Matching ignores case, which matters for Latin parts such as "SOCKS5" and "RTMP".
    /// </summary>
    private static bool ContainsAny(string text, params string[] values)
        => values.Any(value => text.Contains(value, StringComparison.OrdinalIgnoreCase));

    private static SolidColorBrush Brush(string color)
    {
        // A frozen brush cannot change and, as a WPF freezable, can be read from any thread, which
        // lets these static instances be shared.
        var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(color)!;
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Neutral is the first member and so the default value.
    /// </summary>
    private enum StatusKind
    {
        Neutral,
        Success,
        Warning,
        Danger
    }
}
