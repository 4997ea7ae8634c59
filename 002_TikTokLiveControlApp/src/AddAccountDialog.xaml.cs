/*
 * A dialog that collects a non-empty, trimmed account remark, with its title, subtitle, button
 * text and footer supplied by the caller. On load the name box is filled with the suggested name,
 * focused, and its text selected. Confirming a blank entry shows a message and keeps the dialog
 * open; otherwise it closes with a true result.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace TikTokLiveControl.App;

public partial class AddAccountDialog : Window
{
    /// <summary>
    /// The text is trimmed on every read, so "  a " yields "a"; AccountName returns the same value.
    /// </summary>
    public string AccountRemark => NameBox.Text.Trim();

    public string AccountName => AccountRemark;

    public AddAccountDialog(
        string? suggestedName = null,
        string title = "新增账号",
        string subtitle = "先填写运营备注，创建后会打开 TikTok 登录页。登录成功后账号中心会显示“备注（TikTok用户名）”。",
        string confirmText = "创建账号",
        string footerHint = "创建后立即进入账号登录流程。")
    {
        InitializeComponent();

        Title = title;
        TitleText.Text = title;
        SubtitleText.Text = subtitle;
        ConfirmButton.Content = confirmText;
        FooterHintText.Text = footerHint;

        Loaded += (_, _) =>
        {
            // A null suggestion leaves the box empty.
            NameBox.Text = suggestedName ?? string.Empty;
            FocusNameBox();
        };
    }

    private void FocusNameBox()
    {
        // ApplicationIdle defers focus and selection until the dispatcher's higher-priority work
        // has been processed.
        Dispatcher.BeginInvoke(() =>
        {
            NameBox.Focus();
            Keyboard.Focus(NameBox);
            NameBox.SelectAll();
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        // Whitespace-only input counts as empty, which matches the trimmed value.
        if (string.IsNullOrWhiteSpace(AccountRemark))
        {
            MessageBox.Show(
                "请填写账号备注，方便多个账号长期运营时快速识别。",
                Title,
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            FocusNameBox();
            return;
        }

        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void NameBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!NameBox.IsKeyboardFocusWithin)
        {
            // The first click on an unfocused box is swallowed and replaced by focus with
            // select-all, so the click does not collapse the selection.
            e.Handled = true;
            FocusNameBox();
        }
    }
}
