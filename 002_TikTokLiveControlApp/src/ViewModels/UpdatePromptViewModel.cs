/*
 * Turns an update-check result into the state of an update prompt: whether it shows, whether it
 * blocks the app, its text and a download address. Apply is the only method that changes any of
 * these properties.
 */
using TikTokLiveControl.Core.Services;

namespace TikTokLiveControl.App.ViewModels;

public sealed class UpdatePromptViewModel : ObservableObject
{
    /// <summary>
    /// Used when there has been no check yet, or when the result's address fails
    /// ClientUpdateService.IsSafeBrowserUrl.
    /// </summary>
    private const string DefaultDownloadUrl = "https://updates.example/download";

    private bool _hasChecked;
    private bool _isVisible;
    private bool _isForceUpdate;
    /// <summary>
    /// Starts as true, so the app is not blocked before any check result arrives.
    /// </summary>
    private bool _canContinue = true;
    private string _message = string.Empty;
    private string _buttonText = "立即更新";
    private string _downloadUrl = DefaultDownloadUrl;

    public bool HasChecked
    {
        get => _hasChecked;
        private set => SetProperty(ref _hasChecked, value);
    }

    public bool IsVisible
    {
        get => _isVisible;
        private set => SetProperty(ref _isVisible, value);
    }

    public bool IsForceUpdate
    {
        get => _isForceUpdate;
        private set => SetProperty(ref _isForceUpdate, value);
    }

    public bool CanContinue
    {
        get => _canContinue;
        private set => SetProperty(ref _canContinue, value);
    }

    public string Message
    {
        get => _message;
        private set => SetProperty(ref _message, value);
    }

    public string ButtonText
    {
        get => _buttonText;
        private set => SetProperty(ref _buttonText, value);
    }

    public string DownloadUrl
    {
        get => _downloadUrl;
        private set => SetProperty(ref _downloadUrl, value);
    }

    /// <summary>
    /// Every branch sets visibility, the blocking flag, the message and the button text, so each
    /// call fully replaces the earlier prompt. A forced update shows the prompt and sets
    /// CanContinue to false. An optional update shows it but allows continuing. Any other kind
    /// hides the prompt. HasChecked never returns to false.
    /// </summary>
    public void Apply(ClientUpdateResult result)
    {
        HasChecked = true;
        DownloadUrl = ClientUpdateService.IsSafeBrowserUrl(result.DownloadUrl) ? result.DownloadUrl : DefaultDownloadUrl;

        if (result.Kind == ClientUpdateKind.ForceUpdate)
        {
            IsVisible = true;
            IsForceUpdate = true;
            CanContinue = false;
            Message = "当前版本过旧，请前往官网下载最新版后继续使用。";
            ButtonText = "前往官网下载";
            return;
        }

        if (result.Kind == ClientUpdateKind.Optional)
        {
            IsVisible = true;
            IsForceUpdate = false;
            CanContinue = true;
            Message = "发现 GalsaRex 新版本，建议前往官网下载更新。";
            ButtonText = "立即更新";
            return;
        }

        IsVisible = false;
        IsForceUpdate = false;
        CanContinue = true;
        Message = string.Empty;
        ButtonText = "立即更新";
    }
}
