/*
 * Edits the RTMP address, stream key, room id and remark stored for one account. On load it shows
 * the account name and fills the form from the account's saved info. Collect turns the trimmed
 * fields back into a model, and Save_Click persists that model, exposes it in SavedInfo and closes
 * the dialog with a true result.
 */
using System.Threading.Tasks;
using System.Windows;
using TikTokLiveControl.Core.Models;

namespace TikTokLiveControl.App
{
    public partial class StreamKeyWindow : Window
    {
        private readonly AccountModel _account;
        public RtmpInfoModel SavedInfo { get; private set; } = new();

        public StreamKeyWindow(AccountModel account)
        {
            _account = account;
            InitializeComponent();
            Loaded += async (_, _) => await LoadAsync();
        }

        private async Task LoadAsync()
        {
            AccountText.Text = "当前账号：" + _account.FullDisplayName;
            var info = await App.Services.Rtmp.LoadForAccountAsync(_account.Id);
            Fill(info);
        }

        private void Fill(RtmpInfoModel info)
        {
            RtmpBox.Text = info.RtmpUrl;
            KeyBox.Text = info.StreamKey;
            RoomBox.Text = info.RoomId;
            RemarkBox.Text = info.Remark;
        }

        /// <summary>
        /// Each collected model is tagged as manual input, even when its fields were loaded from
        /// the global record.
        /// </summary>
        private RtmpInfoModel Collect() => new()
        {
            AccountId = _account.Id,
            RtmpUrl = RtmpBox.Text.Trim(),
            StreamKey = KeyBox.Text.Trim(),
            RoomId = RoomBox.Text.Trim(),
            Remark = RemarkBox.Text.Trim(),
            SourceMethod = StreamKeyMethod.ManualInput.ToString(),
            SourceDetail = "manual editor",
        };

        /// <summary>
        /// Fills the form with the global record rather than the account's own. Because Collect
        /// sets AccountId to this account, saving stores those values for this account.
        /// </summary>
        private async void LoadGlobal_Click(object sender, RoutedEventArgs e)
        {
            var info = await App.Services.Rtmp.LoadAsync();
            Fill(info);
        }

        private void CopyRtmp_Click(object sender, RoutedEventArgs e) => Clipboard.SetText(RtmpBox.Text);
        private void CopyKey_Click(object sender, RoutedEventArgs e) => Clipboard.SetText(KeyBox.Text);
        /// <summary>
        /// Copies the trimmed fields in the ToCopyText format, whereas the two handlers above copy
        /// the raw box text.
        /// </summary>
        private void CopyAll_Click(object sender, RoutedEventArgs e) => Clipboard.SetText(Collect().ToCopyText());

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            Fill(new RtmpInfoModel { AccountId = _account.Id });
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            SavedInfo = Collect();
            await App.Services.Rtmp.SaveAsync(SavedInfo);
            MessageBox.Show("账号推流码已保存。", "推流码", MessageBoxButton.OK, MessageBoxImage.Information);
            DialogResult = true;
            Close();
        }
    }
}
