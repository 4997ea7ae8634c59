/*
 * Shows the tail of one task's log file. The path comes from the stream engine by task id when the
 * window is built, and the file is read on load and on each refresh. Buttons copy the shown text
 * or open the containing folder.
 */
using System.IO;
using System.Text;
using System.Windows;
using TikTokLiveControl.Core.Models;

namespace TikTokLiveControl.App;

public partial class TaskLogWindow : Window
{
    private readonly LiveTaskModel _task;
    private readonly string _path;

    public TaskLogWindow(LiveTaskModel task)
    {
        _task = task;
        _path = App.Services.StreamEngine.GetTaskLogPath(task.Id);
        InitializeComponent();
        Loaded += (_, _) => LoadLog();
    }

    private void LoadLog()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        if (!File.Exists(_path))
        {
            File.WriteAllText(_path, string.Empty, Encoding.UTF8);
        }

        TitleText.Text = "任务日志：" + _task.Name;
        PathText.Text = _path;
        const int maxChars = 30_000;
        var text = File.ReadAllText(_path, Encoding.UTF8);
        // Keeps only the last 30,000 characters, so a 50,000-character log shows characters 20,000
        // onward. An empty file, created just above if missing, shows nothing.
        LogBox.Text = text.Length <= maxChars ? text : text[^maxChars..];
        LogBox.ScrollToEnd();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        LoadLog();
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(LogBox.Text);
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.GetDirectoryName(_path)!)
        {
            UseShellExecute = true
        });
    }
}
