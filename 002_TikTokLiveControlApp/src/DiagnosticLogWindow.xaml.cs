/*
 * Shows the tail of three log files kept in a logs folder beside the executable, one per tab.
 * Refresh rereads them, Copy puts the selected tab's text on the clipboard, and Open Folder
 * launches the folder through the shell.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace TikTokLiveControl.App;

public partial class DiagnosticLogWindow : Window
{
    private readonly string _logDir = Path.Combine(AppContext.BaseDirectory, "logs");

    public DiagnosticLogWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => LoadLogs();
    }

    private void LoadLogs()
    {
        Directory.CreateDirectory(_logDir);
        AppLogBox.Text = ReadTail("app.log");
        ErrorLogBox.Text = ReadTail("error.log");
        LicenseLogBox.Text = ReadTail("license.log");
    }

    private string ReadTail(string fileName)
    {
        var path = Path.Combine(_logDir, fileName);
        if (!File.Exists(path))
        {
            // A missing log is created empty and a placeholder is shown instead of its contents.
            File.WriteAllText(path, string.Empty, Encoding.UTF8);
            return "暂无日志";
        }

        var text = File.ReadAllText(path, Encoding.UTF8);
        // Keeps only the last 20000 characters; a 25000-character log shows characters 5000 to
        // 24999.
        return text.Length <= 20000 ? text : text[^20000..];
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => LoadLogs();

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        // Tab index 1 maps to the error log and 2 to the license log; any other index falls back
        // to the app log.
        var box = LogTabs.SelectedIndex switch
        {
            1 => ErrorLogBox,
            2 => LicenseLogBox,
            _ => AppLogBox
        };
        Clipboard.SetText(box.Text);
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        Directory.CreateDirectory(_logDir);
        // UseShellExecute lets the shell open the directory rather than trying to run it as a
        // program.
        Process.Start(new ProcessStartInfo(_logDir) { UseShellExecute = true });
    }
}
