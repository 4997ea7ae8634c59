/*
 * Turns authentication errors and server messages into text for customers, with a generic fallback
 * for blank messages. It can optionally append the error code and request id.
 */
using System.Collections.Generic;

namespace TikTokLiveControl.App.ViewModels.Auth;

internal static class AuthUiMessage
{
    /// <summary>
    /// The message is first translated by AuthApiClient.ToChineseError, then guarded against blank
    /// text. Support details are added only when the caller asks for them.
    /// </summary>
    public static string FromException(TikTokLiveControl.Core.Services.Auth.AuthApiException ex, bool includeSupportDetails = false)
    {
        var message = ForCustomer(TikTokLiveControl.Core.Services.Auth.AuthApiClient.ToChineseError(ex.Code, ex.Message));
        if (!includeSupportDetails)
        {
            return message;
        }

        return WithSupportDetails(message, ex.Code, ex.RequestId);
    }

    public static string ForCustomer(string? message)
    {
        return string.IsNullOrWhiteSpace(message) ? "操作失败，请稍后再试。" : message;
    }

    /// <summary>
    /// Blank parts are skipped. For example, a code with no request id gives the message followed
    /// by only the error code part.
    /// </summary>
    private static string WithSupportDetails(string message, string? code, string? supportId)
    {
        var parts = new List<string> { message };

        if (!string.IsNullOrWhiteSpace(code))
        {
            parts.Add("错误码：" + code.Trim());
        }

        if (!string.IsNullOrWhiteSpace(supportId))
        {
            parts.Add("请求编号：" + supportId.Trim());
        }

        return string.Join(" ", parts);
    }
}
