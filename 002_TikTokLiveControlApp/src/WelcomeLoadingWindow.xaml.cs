/*
 * A startup loading window whose status text, step badges and progress bar are updated by callers
 * through public methods. Nothing here enforces the call order, but the progress values assume the
 * data step is marked before the console step.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace TikTokLiveControl.App;

public partial class WelcomeLoadingWindow : Window
{
    public WelcomeLoadingWindow()
    {
        InitializeComponent();
    }

    public void SetStatus(string status)
    {
        StatusText.Text = status;
    }

    public void SetDetail(string detail)
    {
        DetailText.Text = detail;
    }

    public void MarkDataReady()
    {
        StepDataBadge.Background = new SolidColorBrush(Color.FromRgb(234, 248, 240));
        StepDataBadge.BorderBrush = new SolidColorBrush(Color.FromRgb(183, 228, 199));
        StepDataText.Text = "已加载";
        // Math.Max keeps the bar from moving backwards. For example, if MarkConsoleReady already
        // set it to 100, this call leaves it at 100.
        StartupProgress.Value = Math.Max(StartupProgress.Value, 68);
        ProgressText.Text = "68%";
    }

    public void MarkConsoleReady()
    {
        StepConsoleBadge.Background = new SolidColorBrush(Color.FromRgb(234, 248, 240));
        StepConsoleBadge.BorderBrush = new SolidColorBrush(Color.FromRgb(183, 228, 199));
        StepConsoleText.Text = "正在打开";
        StartupProgress.Value = 100;
        ProgressText.Text = "100%";
    }
}
