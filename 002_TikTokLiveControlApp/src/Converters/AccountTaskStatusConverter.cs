/*
 * Builds a one-line task status text for an account in a WPF multi-binding. The first value is the
 * account id, and the second is any collection whose LiveTaskModel items are matched to that id
 * ignoring case. The "Compact" parameter drops the label prefix. Converting back is not supported.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using TikTokLiveControl.Core.Models;

namespace TikTokLiveControl.App.Converters;

public sealed class AccountTaskStatusConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        var compactMode = string.Equals(parameter?.ToString(), "Compact", StringComparison.OrdinalIgnoreCase);
        var accountId = values.ElementAtOrDefault(0)?.ToString();
        // A blank id or a second value that is not enumerable gives the same unbound text as
        // having no matching tasks.
        if (string.IsNullOrWhiteSpace(accountId) ||
            values.ElementAtOrDefault(1) is not System.Collections.IEnumerable tasksSource)
        {
            return compactMode ? "未绑定" : "任务：未绑定";
        }

        var tasks = tasksSource
            .OfType<LiveTaskModel>()
            .Where(task => string.Equals(task.AccountId, accountId, StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (tasks.Count == 0)
        {
            return compactMode ? "未绑定" : "任务：未绑定";
        }

        // The first task that is running, starting, stopping or failed wins; otherwise the task
        // updated most recently wins, using its creation time if it was never updated.
        var primaryTask = tasks.FirstOrDefault(task =>
                             task.Status is LiveTaskStatus.Running
                                 or LiveTaskStatus.Starting
                                 or LiveTaskStatus.Failed
                                 or LiveTaskStatus.Stopping)
                         ?? tasks.OrderByDescending(task => task.UpdatedAt ?? task.CreatedAt).First();

        if (tasks.Count == 1)
        {
            return compactMode ? primaryTask.StatusDisplayText : $"任务：{primaryTask.StatusDisplayText}";
        }

        // With several tasks, for example three, the primary task's status is followed by the
        // total count.
        return compactMode
            ? $"{primaryTask.StatusDisplayText} / 共 {tasks.Count} 个"
            : $"任务：{primaryTask.StatusDisplayText} / 共 {tasks.Count} 个";
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
