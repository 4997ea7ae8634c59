/*
 * Provides a modal WPF dialog that creates or edits one live-streaming task. The constructor
 * normalizes the supplied accounts and puts default values in every control. In edit mode LoadTask
 * then overwrites those values from the existing task's legacy config. Control events keep the
 * hints and summaries current through small Update helpers that read control state directly, and
 * preset, voice and model lists are read from and written to the preset services. Saving validates
 * the form, may warn about incomplete stream parameters, and converts the controls into a
 * LegacyTaskConfig through BuildTaskModel. It then checks account occupancy, hands the model to
 * the task manager, exposes the result as CreatedTask and closes with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using TikTokLiveControl.Core.LegacyModels;
using TikTokLiveControl.Core.Models;
using TikTokLiveControl.Core.Services;
using TikTokLiveControl.Infrastructure;
using TikTokLiveControl.Infrastructure.LegacyCompat;

namespace TikTokLiveControl.App;

public partial class TaskConfigWindow : Window
{
    /// <summary>
    /// Maps what a reply-language box can hold (short codes, English names and localized labels) to
    /// the short code stored in a task. The comparer ignores case, so "english" and "ENGLISH" both
    /// give "en". The empty key maps to "auto", so a blank combo reads back as automatic.
    /// NormalizeReplyLanguageCode returns any value that is not listed here trimmed but otherwise
    /// unchanged, so an unlisted code such as "pt" still reaches the saved config.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> ReplyLanguageAliases =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [""] = "auto",
            ["auto"] = "auto",
            ["自动"] = "auto",
            ["自动（跟随全局）"] = "auto",
            ["zh"] = "zh",
            ["cn"] = "zh",
            ["中文"] = "zh",
            ["Chinese"] = "zh",
            ["en"] = "en",
            ["English"] = "en",
            ["英语"] = "en",
            ["ja"] = "ja",
            ["jp"] = "ja",
            ["Japanese"] = "ja",
            ["日语"] = "ja",
            ["ko"] = "ko",
            ["Korean"] = "ko",
            ["韩语"] = "ko",
            ["ms"] = "ms",
            ["Malay"] = "ms",
            ["马来语"] = "ms",
            ["th"] = "th",
            ["Thai"] = "th",
            ["泰语"] = "th",
            ["vi"] = "vi",
            ["Vietnamese"] = "vi",
            ["越南语"] = "vi",
            ["fil"] = "fil",
            ["tl"] = "fil",
            ["Tagalog"] = "fil",
            ["Filipino"] = "fil",
            ["菲律宾语"] = "fil",
            ["id"] = "id",
            ["Indonesian"] = "id",
            ["印尼语"] = "id",
            ["de"] = "de",
            ["German"] = "de",
            ["德语"] = "de",
            ["fr"] = "fr",
            ["French"] = "fr",
            ["法语"] = "fr",
            ["es"] = "es",
            ["Spanish"] = "es",
            ["西班牙语"] = "es"
        };

    private readonly LicenseState _licenseState;
    /// <summary>
    /// Holds the task being edited, or null when creating one. BuildTaskModel reuses this same
    /// instance, so form values are written into it on every build. Settings that have no control
    /// in this window are copied from its LegacyConfig, so an edit keeps them.
    /// </summary>
    private readonly LiveTaskModel? _editingTask;
    /// <summary>
    /// True only when an existing task was passed in. It switches saving to UpdateFromModelAsync
    /// and stops UpdateAccountUi from rewriting the task name.
    /// </summary>
    private readonly bool _isEditMode;
    /// <summary>
    /// Each window builds its own service instances, all sharing the application logger. The task
    /// preset service supplies and stores audio presets. The voice preset service supplies voice
    /// presets and the model catalog.
    /// </summary>
    private readonly LegacyTaskPresetService _taskPresetService;
    private readonly LegacyVoicePresetService _voicePresetService;
    private readonly LegacyAudioRepairService _audioRepairService;
    private readonly LegacyAudioTranslateJobService _audioTranslateJobService;
    private readonly LegacyVoicePreviewService _voicePreviewService;
    private readonly LegacyVoiceCloneService _voiceCloneService;
    /// <summary>
    /// Backing field for SelectedAccount. AccountBox_SelectionChanged writes this field directly,
    /// so a change made in the combo does not run the property setter again.
    /// </summary>
    private AccountModel? _selectedAccount;
    private MediaPlayer? _previewPlayer;

    /// <summary>
    /// Account list shown by AccountBox. The constructor normalizes each entry before adding it.
    /// </summary>
    public ObservableCollection<AccountModel> Accounts { get; }
    /// <summary>
    /// Keeps the selected account and AccountBox in step. The setter pushes the value into the
    /// combo only when the combo holds a different object. The SelectionChanged event this raises
    /// writes the backing field itself, so control does not loop back into this setter. The null
    /// check covers assignments made before the combo exists.
    /// </summary>
    public AccountModel? SelectedAccount
    {
        get => _selectedAccount;
        set
        {
            _selectedAccount = value;
            if (AccountBox is not null && !ReferenceEquals(AccountBox.SelectedItem, value))
            {
                AccountBox.SelectedItem = value;
            }
        }
    }
    /// <summary>
    /// Holds the task returned by the task manager. It is set only in SaveTaskAsync, right before
    /// the window closes, so callers read it after ShowDialog returns true.
    /// GetCurrentTranslatedAudioPath also reads it as its second source.
    /// </summary>
    public LiveTaskModel? CreatedTask { get; private set; }

    /// <summary>
    /// Built-in model names for RecognitionModelBox. ApplyModelCatalog adds them after the
    /// catalog's own entries, so they appear even when the catalog is empty. Case-insensitive
    /// duplicates of catalog names are dropped, keeping the catalog's spelling.
    /// </summary>
    private static readonly string[] DefaultAsrModels =
    [
        "qwen3-asr-flash-filetrans"
    ];

    /// <summary>
    /// Fallback options for TranslationModelBox, merged after the catalog's translate models in the
    /// same way as DefaultAsrModels.
    /// </summary>
    private static readonly string[] DefaultTranslateModels =
    [
        "qwen-plus",
        "qwen-max",
        "qwen-turbo",
        "qwen-long",
        "gpt-4o-mini",
        "gpt-4o",
        "gpt-4.1-mini",
        "gpt-4.1",
        "deepseek-chat"
    ];

    /// <summary>
    /// Fallback options shared by SynthesisModelBox and TtsModelBox. Both boxes merge them after
    /// the catalog's TTS models.
    /// </summary>
    private static readonly string[] DefaultTtsModels =
    [
        "speech-01-hd",
        "speech-01-turbo",
        "speech-02-hd",
        "speech-02-turbo",
        "speech-2.6-hd",
        "speech-2.6-turbo",
        "speech-2.8-hd",
        "speech-2.8-turbo"
    ];

    /// <summary>
    /// Fallback options for LlmModelBox, merged after the catalog's LLM models.
    /// </summary>
    private static readonly string[] DefaultLlmModels =
    [
        "qwen-plus",
        "qwen-max",
        "qwen-turbo",
        "qwen-long",
        "gpt-4o-mini",
        "gpt-4o",
        "gpt-4.1-mini",
        "gpt-4.1",
        "deepseek-chat"
    ];

    /// <summary>
    /// Builds the dialog for either a new or an existing task. currentTaskCount is used only to
    /// name a new task when no account exists: with 4 existing tasks the name becomes "直播任务_5". The
    /// steps run in a fixed order. Services and the normalized account list come first, then
    /// InitializeComponent and defaults, then the task load or name choice, then every summary
    /// refresh, and the model catalog comes last.
    /// </summary>
    public TaskConfigWindow(
        IEnumerable<AccountModel> accounts,
        LicenseState licenseState,
        int currentTaskCount,
        LiveTaskModel? existingTask = null)
    {
        _licenseState = licenseState;
        _editingTask = existingTask;
        _isEditMode = existingTask is not null;
        _taskPresetService = new LegacyTaskPresetService(App.Services.Logger);
        _voicePresetService = new LegacyVoicePresetService(App.Services.Logger);
        _audioRepairService = new LegacyAudioRepairService(App.Services.Logger);
        _audioTranslateJobService = new LegacyAudioTranslateJobService(App.Services.Logger);
        _voicePreviewService = new LegacyVoicePreviewService(App.Services.Logger, App.Services.AiSettings, _audioTranslateJobService);
        _voiceCloneService = new LegacyVoiceCloneService(App.Services.Logger, App.Services.AiSettings);
        var webViewRoot = App.Services.Settings.Settings.WebViewUserDataPath;
        var shopUrl = App.Services.Settings.Settings.ShopEntryUrl;
        // Each account gets defaults for its web-view data path and shop URL, plus a non-null
        // RtmpInfo and ProxyProfile. This lets the summaries and BuildTaskModel read those objects
        // directly. A null accounts sequence gives an empty list.
        Accounts = new ObservableCollection<AccountModel>((accounts ?? Enumerable.Empty<AccountModel>()).Select(account =>
        {
            account.EnsureDefaults(webViewRoot, shopUrl);
            account.RtmpInfo ??= new RtmpInfoModel();
            account.RtmpInfo.EnsureDefaults(account.Id);
            account.ProxyProfile ??= new ProxyProfileModel { AccountId = account.Id };
            return account;
        }));
        // InitializeComponent must run before any named control is touched. Setting DataContext to
        // this window lets XAML bindings resolve against its properties, such as Accounts and
        // SelectedAccount.
        InitializeComponent();
        DataContext = this;
        AccountBox.ItemsSource = Accounts;
        AccountBox.DisplayMemberPath = nameof(AccountModel.FullDisplayName);
        // The slider handlers are attached before InitializeDefaults and LoadTask set slider
        // values, so those later assignments already refresh the value texts. The "0.0x" format
        // shows one decimal, so 1.26 displays as "1.3x".
        PlaybackSpeedSlider.ValueChanged += (_, _) => PlaybackSpeedValueText.Text = $"{PlaybackSpeedSlider.Value:0.0}x";
        AiSpeedSlider.ValueChanged += (_, _) => AiSpeedValueText.Text = $"{AiSpeedSlider.Value:0.0}x";
        TranslationSpeedSlider.ValueChanged += (_, _) => UpdateTranslationSliderValueTexts();
        TranslationVolumeSlider.ValueChanged += (_, _) => UpdateTranslationSliderValueTexts();
        TranslationPitchSlider.ValueChanged += (_, _) => UpdateTranslationSliderValueTexts();
        BgmVolumeSlider.ValueChanged += (_, _) => UpdateAdvancedAudioValueTexts();
        RandomAudioIntervalSlider.ValueChanged += (_, _) => UpdateAdvancedAudioValueTexts();
        // InitializeDefaults runs in both modes, so any control that LoadTask does not set keeps
        // its default. UpdateTranslationInputMode then applies the panel layout for the default
        // audio-input mode.
        InitializeDefaults();
        UpdateTranslationInputMode();

        // In edit mode the header, title and save button are relabelled, then the form is filled
        // from the task. Otherwise the first account is selected and the name is built from its
        // DisplayLabel. With no accounts, a numbered name is used instead.
        if (_isEditMode && existingTask is not null)
        {
            HeaderTitleText.Text = "编辑直播任务";
            Title = "编辑直播任务";
            SaveTaskButton.Content = "保存修改";
            LoadTask(existingTask);
        }
        else if (Accounts.Count > 0)
        {
            SelectedAccount = Accounts[0];
            NameBox.Text = $"{Accounts[0].DisplayLabel}_直播任务";
        }
        else
        {
            NameBox.Text = $"直播任务_{currentTaskCount + 1}";
        }

        // These refreshes run after the mode-specific setup, so every summary reflects the loaded
        // values. UpdateAccountUi also selects the first account when LoadTask left none selected,
        // for example when the stored AccountId is blank.
        UpdateAccountUi();
        UpdateAudioSourceSummary();
        UpdateVideoSourceHint();
        UpdateMonitorPreview();
        UpdateDiagnosticText();
        // The catalog loads last. SetComboItems keeps each combo's current text, so model names
        // put there by the defaults or the loaded task survive the merge.
        LoadLocalModelCatalog();

        var accountTotal = Accounts.Count;
        var comboItemsCount = AccountBox.Items.Count;
        var selectedAccountDisplay = SelectedAccount?.FullDisplayName ?? "(null)";
        // The log line records both the list count and the combo's item count, together with the
        // database path resolved through AppPaths.
        App.Services.Logger.Info(
            $"TaskConfigWindow opened. Accounts.Count={accountTotal}, ComboBox.Items.Count={comboItemsCount}, SelectedAccount={selectedAccountDisplay}, DataPath={AppPaths.Resolve(App.Services.Settings.Settings.DatabasePath)}");
    }

    /// <summary>
    /// Fills the form for a new task. The numeric text defaults here match the ParseInt fallbacks
    /// in BuildTaskModel: 3 retries, 2500 and 128 kbps, 30-second cooldowns, 50 characters, batch 5
    /// over 15 seconds, 50 likes and a 10-second dedup window. Clearing one of these boxes and
    /// saving therefore stores the same number as never touching it.
    /// </summary>
    private void InitializeDefaults()
    {
        RecognitionModelBox.Text = "qwen3-asr-flash-filetrans";
        // An empty language selects the combo item whose tag or label is empty, if there is one;
        // otherwise it leaves the text blank. TargetLanguageBox is cleared directly instead, so no
        // target language is preset.
        SetLanguageComboSelection(RecognitionLanguageBox, string.Empty);
        TargetLanguageBox.SelectedIndex = -1;
        TargetLanguageBox.Text = string.Empty;
        TranslationModelBox.Text = "qwen-plus";
        SynthesisModelBox.Text = "speech-2.8-turbo";
        TranslationSpeedSlider.Value = 1;
        TranslationVolumeSlider.Value = 1;
        TranslationPitchSlider.Value = 0;
        // "Balanced" is also what NormalizeProsodyMode returns for any value it does not
        // recognize.
        SetProsodySelection("Balanced");
        ResolutionBox.SelectedIndex = 0;
        ReconnectCountBox.Text = "3";
        VideoBitrateBox.Text = "2500";
        AudioBitrateBox.Text = "128";
        PlaybackSpeedSlider.Value = 1d;
        EnableBgmBox.IsChecked = false;
        BackgroundMusicBox.Text = string.Empty;
        // The BGM slider works in percent from 0 to 100, while the saved BgmVolume is a fraction
        // from 0 to 1. The value 30 here saves as 0.3.
        BgmVolumeSlider.Value = 30;
        RandomAudioBox.IsChecked = false;
        RandomAudioDirectoryBox.Text = string.Empty;
        // The interval is in seconds. LoadTask, BuildTaskModel and the value text all clamp it to
        // the range 30 to 600.
        RandomAudioIntervalSlider.Value = 180;
        DirectCodecCopyBox.IsChecked = true;
        VideoSourceFileRadio.IsChecked = true;
        LoopBox.IsChecked = true;
        DedupBox.IsChecked = true;
        MonitorBox.IsChecked = true;
        // Default monitor endpoint. When saving, PopulateMonitorHostFields derives host
        // "localhost" and port 9527 from it.
        MonitorWsBox.Text = "ws://localhost:9527";
        LlmModelBox.Text = "qwen-plus";
        TtsModelBox.Text = "speech-2.8-turbo";
        SetReplyLanguageSelection(string.Empty);
        AiSpeedSlider.Value = 1;
        MaxReplyCharsBox.Text = "50";
        AiEventReplyBox.IsChecked = false;
        CommentCooldownBox.Text = "30";
        GiftCooldownBox.Text = "30";
        GiftThresholdBox.Text = "0";
        FollowCooldownBox.Text = "30";
        ShareCooldownBox.Text = "30";
        JoinCooldownBox.Text = "30";
        LikeCooldownBox.Text = "30";
        JoinModeBox.SelectedIndex = 0;
        JoinBatchSizeBox.Text = "5";
        JoinBatchWindowBox.Text = "15";
        LikeModeBox.SelectedIndex = 0;
        MinLikeCountBox.Text = "50";
        DedupWindowBox.Text = "10";
        ReplyCommentsBox.IsChecked = true;
        ThankGiftsBox.IsChecked = true;
        WelcomeFollowsBox.IsChecked = true;
        DedupEventBox.IsChecked = true;
        AudioModeOriginalRadio.IsChecked = true;
        LocalTestBox.IsChecked = false;
        AudioModeHintText.Text = "原音频素材模式会保留素材原始音轨。";
        PushCompletenessText.Text = "未检测到账号推流参数";
        AudioSourceSummaryText.Text = "请先选择素材音频文件";
        TranslationStatusText.Text = "请先选择素材音频文件";
        // The value texts are refreshed directly here. ValueChanged fires only when a value
        // actually changes, so a slider already at its default would leave its text unset.
        UpdateTranslationSliderValueTexts();
        UpdateAdvancedAudioValueTexts();
        PlaybackSpeedValueText.Text = "1.0x";
        AiSpeedValueText.Text = "1.0x";
        CommentHintBox.Text = "结合商品和知识问答回复评论";
        GiftHintBox.Text = "热情感谢";
        FollowHintBox.Text = "热情欢迎";
        ShareHintBox.Text = "简短感谢";
        JoinHintBox.Text = "简短欢迎";
        LikeHintBox.Text = "简短感谢";
    }

    /// <summary>
    /// Fills the controls from an existing task. EnsureDefaults and ApplyLegacyConfig run first so
    /// that LegacyConfig and its sections are populated before anything reads them. Stored values
    /// that would make no sense in a control are adjusted on the way in; the examples below show
    /// each case.
    /// </summary>
    private void LoadTask(LiveTaskModel task)
    {
        task.EnsureDefaults();
        task.ApplyLegacyConfig();
        var config = task.LegacyConfig;
        NameBox.Text = config.TaskName;
        LocalTestBox.IsChecked = task.IsLocalTest;
        TaskRemarkBox.Text = config.TaskRemark;
        VideoFileBox.Text = config.Video.VideoPath;
        // The mode is set before UpdateVideoSourceHint because the hint resolves the path
        // according to the selected mode.
        SetVideoSourceModeSelection(config.Video.VideoSourceMode);
        UpdateVideoSourceHint();
        TranslationPresetBox.Text = config.Audio.TranslationPresetName;
        MaterialAudioFileBox.Text = config.Audio.AudioPath;
        RecognitionModelBox.Text = config.Audio.TranslationAsrModel;
        // The language combos are matched by tag or by label. A stored "auto" is mapped to the
        // empty entry, which matches InitializeDefaults.
        SetLanguageComboSelection(RecognitionLanguageBox, config.Audio.TranslationAsrLanguage);
        SetLanguageComboSelection(TargetLanguageBox, config.Audio.TranslationTargetLanguage);
        TranslationModelBox.Text = config.Audio.TranslationLlmModel;
        SynthesisModelBox.Text = config.Audio.TranslationTtsModel;
        TranslationVoiceBox.Text = config.Audio.TranslationVoiceId;
        TranslationSpeedSlider.Value = config.Audio.TranslationTtsSpeed;
        TranslationVolumeSlider.Value = config.Audio.TranslationTtsVolume;
        TranslationPitchSlider.Value = config.Audio.TranslationTtsPitch;
        SetProsodySelection(config.Audio.TranslationProsodyMode);
        // Both radios are set explicitly. UseTranslationPreset true selects preset mode; false
        // selects original-audio mode.
        AudioModeOriginalRadio.IsChecked = !config.Audio.UseTranslationPreset;
        AudioModePresetRadio.IsChecked = config.Audio.UseTranslationPreset;
        // SetTranslationInputMode only flips radios. UpdateTranslationInputMode runs right after
        // it to apply panel visibility and the summary text.
        SetTranslationInputMode(config.Audio.TranslationInputMode);
        UpdateTranslationInputMode();
        // The resolution label is matched against item content. A label that matches no item is
        // put into the combo's text.
        SetComboSelection(ResolutionBox, config.Video.ResolutionLabel);
        ReconnectCountBox.Text = config.Video.RetryCount.ToString();
        VideoBitrateBox.Text = config.Video.VideoBitrateKbps.ToString();
        AudioBitrateBox.Text = config.Video.AudioBitrateKbps.ToString();
        // A stored playback speed of 0 or less shows as 1, the same default InitializeDefaults
        // uses.
        PlaybackSpeedSlider.Value = config.Video.PlaybackSpeed <= 0 ? 1 : config.Video.PlaybackSpeed;
        BackgroundMusicBox.Text = config.Video.BgmFilePath;
        // Converts the stored fraction to a percent: 0.45 becomes 45. A value of 0 or less becomes
        // the default 30, and 1.5 becomes 150, which is clamped to 100.
        BgmVolumeSlider.Value = Math.Clamp(config.Video.BgmVolume > 0 ? config.Video.BgmVolume * 100d : 30d, 0d, 100d);
        EnableBgmBox.IsChecked = config.Video.EnableBgm;
        RandomAudioBox.IsChecked = config.Video.EnableRandomAudio;
        RandomAudioDirectoryBox.Text = config.Video.RandomAudioDirectory;
        // Examples: a stored 0 or less becomes 180, 20 is raised to 30, and 900 is lowered to 600.
        RandomAudioIntervalSlider.Value = Math.Clamp(config.Video.RandomAudioIntervalSeconds <= 0 ? 180 : config.Video.RandomAudioIntervalSeconds, 30, 600);
        // This box is checked on every load. The stored EnableVideoCopy value is not read back
        // into the form.
        DirectCodecCopyBox.IsChecked = true;
        LoopBox.IsChecked = config.Video.LoopPlayback;
        DedupBox.IsChecked = config.Video.EnableDeduplication;
        MonitorBox.IsChecked = config.Monitor.EnableRealtimeWebSocket;
        MonitorWsBox.Text = config.Monitor.WebSocketUrl;
        AiVoiceBox.IsChecked = config.AiVoice.Enabled;
        AiReplyVoiceBox.IsChecked = config.AiVoice.EnableAiReplyVoice;
        LlmModelBox.Text = config.AiVoice.LlmModel;
        TtsModelBox.Text = config.AiVoice.TtsModel;
        SetReplyLanguageSelection(config.AiVoice.ReplyLanguage);
        VoiceIdBox.Text = config.AiVoice.VoiceId;
        AiSpeedSlider.Value = config.AiVoice.TtsSpeed <= 0 ? 1 : config.AiVoice.TtsSpeed;
        KnowledgeFileBox.Text = config.AiVoice.KnowledgeBaseFilePath;
        ReadProductInfoBox.IsChecked = config.AiVoice.UseProductContext;
        SystemPromptBox.Text = config.AiVoice.SystemPrompt;
        MaxReplyCharsBox.Text = config.EventReply.MaxReplyChars.ToString();
        AiEventReplyBox.IsChecked = config.EventReply.EnableAiEventReply;
        ReplyCommentsBox.IsChecked = config.EventReply.ReplyComments;
        CommentHintBox.Text = config.EventReply.CommentHint;
        CommentCooldownBox.Text = config.EventReply.CommentCooldownSec.ToString();
        ThankGiftsBox.IsChecked = config.EventReply.ReplyGifts;
        GiftHintBox.Text = config.EventReply.GiftHint;
        GiftCooldownBox.Text = config.EventReply.GiftCooldownSec.ToString();
        GiftThresholdBox.Text = config.EventReply.MinGiftDiamonds.ToString();
        WelcomeFollowsBox.IsChecked = config.EventReply.ReplyFollows;
        FollowHintBox.Text = config.EventReply.FollowHint;
        FollowCooldownBox.Text = config.EventReply.FollowCooldownSec.ToString();
        ThankSharesBox.IsChecked = config.EventReply.ReplyShares;
        ShareHintBox.Text = config.EventReply.ShareHint;
        ShareCooldownBox.Text = config.EventReply.ShareCooldownSec.ToString();
        WelcomeEnterBox.IsChecked = config.EventReply.ReplyJoins;
        JoinHintBox.Text = config.EventReply.JoinHint;
        JoinCooldownBox.Text = config.EventReply.JoinCooldownSec.ToString();
        ThankLikesBox.IsChecked = config.EventReply.ReplyLikes;
        LikeHintBox.Text = config.EventReply.LikeHint;
        LikeCooldownBox.Text = config.EventReply.LikeCooldownSec.ToString();
        // Both modes are clamped into the combo indices 0 and 1, so a stored 3 selects index 1 and
        // a stored -1 selects index 0.
        JoinModeBox.SelectedIndex = Math.Clamp(config.EventReply.JoinMode, 0, 1);
        JoinBatchSizeBox.Text = config.EventReply.JoinBatchSize.ToString();
        JoinBatchWindowBox.Text = config.EventReply.JoinBatchWindowSec.ToString();
        LikeModeBox.SelectedIndex = Math.Clamp(config.EventReply.LikeMode, 0, 1);
        MinLikeCountBox.Text = config.EventReply.MinLikeCount.ToString();
        // Refreshes the BGM and interval texts after their sliders were set above.
        UpdateAdvancedAudioValueTexts();
        DedupEventBox.IsChecked = config.EventReply.EnableUserDedup;
        DedupWindowBox.Text = config.EventReply.UserDedupWindowSec.ToString();

        // The account is restored last. A stored ID that matches no account falls back to the
        // first account, or null when the list is empty. A blank AccountId leaves the choice to
        // UpdateAccountUi, which picks the first account.
        if (!string.IsNullOrWhiteSpace(task.AccountId))
        {
            SelectedAccount = Accounts.FirstOrDefault(a => a.Id == task.AccountId) ?? Accounts.FirstOrDefault();
        }
    }

    /// <summary>
    /// Normalizes the newly chosen account the same way the constructor does, then refreshes the
    /// account-dependent texts and logs whether stream parameters are complete. Exceptions are
    /// logged and shown in a message box instead of leaving the event handler.
    /// </summary>
    private void AccountBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        try
        {
            // Writes the field rather than the property, so the combo is not set again from inside
            // its own SelectionChanged.
            _selectedAccount = AccountBox.SelectedItem as AccountModel;
            _selectedAccount?.EnsureDefaults(App.Services.Settings.Settings.WebViewUserDataPath, App.Services.Settings.Settings.ShopEntryUrl);
            if (_selectedAccount is not null)
            {
                _selectedAccount.RtmpInfo ??= new RtmpInfoModel();
                _selectedAccount.RtmpInfo.EnsureDefaults(_selectedAccount.Id);
                _selectedAccount.ProxyProfile ??= new ProxyProfileModel { AccountId = _selectedAccount.Id };
            }
            UpdateAccountUi();
            UpdateDiagnosticText();
            var accountDisplay = SelectedAccount?.FullDisplayName ?? "(null)";
            var hasRtmpInfo = SelectedAccount?.RtmpInfo is not null;
            var isStreamReady = SelectedAccount?.RtmpInfo?.IsComplete ?? false;
            App.Services.Logger.Info(
                $"TaskConfigWindow account changed. SelectedAccount={accountDisplay}, HasRtmpInfo={hasRtmpInfo}, IsStreamReady={isStreamReady}");
        }
        catch (Exception ex)
        {
            App.Services.Logger.Error("TaskConfigWindow AccountBox_SelectionChanged failed.", ex);
            MessageBox.Show("切换关联账号时发生错误，详细信息已记录。请重新选择账号后再试。", "关联账号", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// The early return covers Checked events raised while the XAML is still loading, before the
    /// hint text and the preset radio exist.
    /// </summary>
    private void AudioModeRadio_Checked(object sender, RoutedEventArgs e)
    {
        if (!IsInitialized || AudioModeHintText is null || AudioModePresetRadio is null)
        {
            return;
        }
        AudioModeHintText.Text = AudioModePresetRadio.IsChecked == true
            ? "翻译预设模式只保存引用，不会在这里直接生成推流参数。"
            : "原音频素材模式会保留素材原始音轨。";
        UpdateAudioSourceSummary();
    }

    private void TranslationInputMode_Checked(object sender, RoutedEventArgs e)
    {
        UpdateTranslationInputMode();
    }

    /// <summary>
    /// Accepts "Text", "TextTranslation" or the localized label, trimmed and ignoring case.
    /// Anything else, including null or empty, selects audio mode. BuildTaskModel writes only
    /// "Text" or "Audio", so saved values load back to the same radio.
    /// </summary>
    private void SetTranslationInputMode(string? value)
    {
        var normalized = value?.Trim();
        if (string.Equals(normalized, "Text", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(normalized, "TextTranslation", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(normalized, "文本翻译", StringComparison.OrdinalIgnoreCase))
        {
            TranslationModeTextRadio.IsChecked = true;
        }
        else
        {
            TranslationModeAudioRadio.IsChecked = true;
        }
    }

    /// <summary>
    /// Text mode collapses the four audio-translation panels and shows the text panel; audio mode
    /// does the reverse. Each panel is null-checked, so the method can run from Checked events
    /// raised while the XAML is still loading. The summary is refreshed afterwards because text
    /// mode changes its message.
    /// </summary>
    private void UpdateTranslationInputMode()
    {
        if (!IsInitialized || TranslationModeHintText is null || TranslationModeTextRadio is null)
        {
            return;
        }
        var textMode = TranslationModeTextRadio.IsChecked == true;
        TranslationModeHintText.Text = textMode
            ? "文本翻译模式暂只保存任务配置，不会在这里立即调用外部服务。"
            : "识别、翻译、合成为直播间音频。模型、语言和音色会随任务保存。";
        if (AudioTranslationInputPanel is not null)
        {
            AudioTranslationInputPanel.Visibility = textMode ? Visibility.Collapsed : Visibility.Visible;
        }
        if (AudioTranslationRecognitionPanel is not null)
        {
            AudioTranslationRecognitionPanel.Visibility = textMode ? Visibility.Collapsed : Visibility.Visible;
        }
        if (AudioTranslationTuningPanel is not null)
        {
            AudioTranslationTuningPanel.Visibility = textMode ? Visibility.Collapsed : Visibility.Visible;
        }
        if (AudioTranslationActionPanel is not null)
        {
            AudioTranslationActionPanel.Visibility = textMode ? Visibility.Collapsed : Visibility.Visible;
        }
        if (TextTranslationPanel is not null)
        {
            TextTranslationPanel.Visibility = textMode ? Visibility.Visible : Visibility.Collapsed;
        }
        UpdateAudioSourceSummary();
    }

    private void UpdateAccountUi()
    {
        if (Accounts.Count == 0)
        {
            AccountHintText.Text = "请先新增账号";
            PushSummaryText.Text = "当前没有可用账号。";
            PushCompletenessText.Text = "未选择账号";
            return;
        }

        if (SelectedAccount is null)
        {
            // Setting the property also selects the item in AccountBox. That raises
            // SelectionChanged, whose handler runs this method again for the same account before
            // this call continues.
            SelectedAccount = Accounts[0];
        }

        var account = SelectedAccount;
        if (account is not null)
        {
            account.EnsureDefaults(App.Services.Settings.Settings.WebViewUserDataPath, App.Services.Settings.Settings.ShopEntryUrl);
            AccountHintText.Text = $"当前账号：{account.FullDisplayName}";
            if (!_isEditMode && (string.IsNullOrWhiteSpace(NameBox.Text) || NameBox.Text.Contains("直播中控任务") ||
                NameBox.Text.Contains("直播任务_") ||
                NameBox.Text.EndsWith("_直播中控") || NameBox.Text.EndsWith("_直播任务")))
            {
                NameBox.Text = $"{account.DisplayLabel}_直播任务";
            }
        }
        else
        {
            AccountHintText.Text = "请选择账号";
        }
        UpdateStreamParameterSummary();
        UpdateMonitorPreview();
    }

    private void UpdateDiagnosticText()
    {
    }

    /// <summary>
    /// Ensures the account has an RtmpInfo, then lists each blank field. The names are joined with
    /// " / ", so a missing key and room ID give "缺密钥 / 缺少房间 ID". The headline text depends on
    /// IsFilled, which is checked separately from this per-field list.
    /// </summary>
    private void UpdateStreamParameterSummary()
    {
        var account = SelectedAccount;
        if (account is null)
        {
            PushSummaryText.Text = "请选择账号。";
            PushCompletenessText.Text = "未选择账号";
            return;
        }

        account.EnsureDefaults(App.Services.Settings.Settings.WebViewUserDataPath, App.Services.Settings.Settings.ShopEntryUrl);
        account.RtmpInfo ??= new RtmpInfoModel();
        account.RtmpInfo.EnsureDefaults(account.Id);
        var rtmp = account.RtmpInfo;
        var missing = new List<string>();
        if (string.IsNullOrWhiteSpace(rtmp.RtmpUrl)) missing.Add("缺 RTMP");
        if (string.IsNullOrWhiteSpace(rtmp.StreamKey)) missing.Add("缺密钥");
        if (string.IsNullOrWhiteSpace(rtmp.RoomId)) missing.Add("缺少房间 ID");
        PushSummaryText.Text = rtmp.IsFilled
            ? $"当前账号推流参数来源：{rtmp.SourceMethod}，更新时间：{rtmp.UpdatedAt:MM-dd HH:mm:ss}"
            : "当前账号尚未获取推流参数。请先在账号卡片点击“获取推流码”。";
        PushCompletenessText.Text = missing.Count == 0 ? "推流参数已完整" : string.Join(" / ", missing);
    }
    /// <summary>
    /// Chooses the message in this order: text-input mode, then translation-preset mode, then the
    /// original audio file. In every branch the status text copies the summary. Only the file name
    /// is shown, so "D:\a\b.mp3" becomes "当前素材音频：b.mp3".
    /// </summary>
    private void UpdateAudioSourceSummary()
    {
        if (AudioSourceSummaryText is null)
        {
            return;
        }
        if (TranslationModeTextRadio?.IsChecked == true)
        {
            AudioSourceSummaryText.Text = "文本翻译模式不使用素材音频文件。";
            if (TranslationStatusText is not null)
            {
                TranslationStatusText.Text = "文本翻译模式暂只保存任务配置，不会在这里立即调用外部服务。";
            }
            return;
        }
        if (AudioModePresetRadio.IsChecked == true)
        {
            AudioSourceSummaryText.Text = string.IsNullOrWhiteSpace(TranslationPresetBox.Text)
                ? "当前使用翻译预设模式，请填写预设名称。"
                : $"当前预设：{TranslationPresetBox.Text.Trim()}";
            if (TranslationStatusText is not null)
            {
                TranslationStatusText.Text = AudioSourceSummaryText.Text;
            }
            return;
        }

        AudioSourceSummaryText.Text = string.IsNullOrWhiteSpace(MaterialAudioFileBox.Text)
            ? "请先选择素材音频文件"
            : $"当前素材音频：{Path.GetFileName(MaterialAudioFileBox.Text)}";
        if (TranslationStatusText is not null)
        {
            TranslationStatusText.Text = AudioSourceSummaryText.Text;
        }
    }

    /// <summary>
    /// Shows the normalized values that BuildTaskModel will save, not the raw slider values. A
    /// speed of 2.4 shows "2.0x" and a pitch of 3.5 shows "4".
    /// </summary>
    private void UpdateTranslationSliderValueTexts()
    {
        if (!IsInitialized)
        {
            return;
        }
        if (TranslationSpeedValueText is not null && TranslationSpeedSlider is not null)
        {
            TranslationSpeedValueText.Text = $"{NormalizeTtsSpeed(TranslationSpeedSlider.Value):0.0}x";
        }
        if (TranslationVolumeValueText is not null && TranslationVolumeSlider is not null)
        {
            TranslationVolumeValueText.Text = $"{NormalizeTtsVolume(TranslationVolumeSlider.Value):0.0}";
        }
        if (TranslationPitchValueText is not null && TranslationPitchSlider is not null)
        {
            TranslationPitchValueText.Text = $"{NormalizeTtsPitch(TranslationPitchSlider.Value):0}";
        }
    }

    /// <summary>
    /// Rounds and then clamps, the same way BuildTaskModel does. An interval of 179.6 shows "180
    /// 秒", and the BGM percent stays within 0 to 100.
    /// </summary>
    private void UpdateAdvancedAudioValueTexts()
    {
        if (!IsInitialized)
        {
            return;
        }
        if (BgmVolumeValueText is not null && BgmVolumeSlider is not null)
        {
            var bgmVolume = (int)Math.Round(BgmVolumeSlider.Value);
            BgmVolumeValueText.Text = $"{Math.Clamp(bgmVolume, 0, 100)}%";
        }
        if (RandomAudioIntervalValueText is not null && RandomAudioIntervalSlider is not null)
        {
            var interval = (int)Math.Round(RandomAudioIntervalSlider.Value);
            RandomAudioIntervalValueText.Text = $"{Math.Clamp(interval, 30, 600)} 秒";
        }
    }

    private void UpdateMonitorPreview()
    {
        SelectedAccount?.EnsureDefaults(App.Services.Settings.Settings.WebViewUserDataPath, App.Services.Settings.Settings.ShopEntryUrl);
        var roomId = SelectedAccount?.RtmpInfo?.RoomId;
        MonitorRoomPreviewBox.Text = MonitorWsBox.Text.Trim() + " / 房间 ID=" + (string.IsNullOrWhiteSpace(roomId) ? "(待获取)" : roomId);
    }

    /// <summary>
    /// Reads the radios in a fixed order, so random-folder wins over ordered-folder, and "File" is
    /// returned when neither folder radio is checked. The null-conditionals allow calls before the
    /// radios exist.
    /// </summary>
    private string GetVideoSourceMode()
    {
        if (VideoSourceFolderRandomRadio?.IsChecked == true)
        {
            return "FolderRandom";
        }
        if (VideoSourceFolderLoopRadio?.IsChecked == true)
        {
            return "FolderLoop";
        }
        return "File";
    }

    /// <summary>
    /// Normalize maps a stored mode string onto the names used here. Any result other than the two
    /// folder modes selects the single-file radio.
    /// </summary>
    private void SetVideoSourceModeSelection(string? mode)
    {
        switch (LegacyVideoSourceModes.Normalize(mode))
        {
            case "FolderRandom":
                VideoSourceFolderRandomRadio.IsChecked = true;
                break;
            case "FolderLoop":
                VideoSourceFolderLoopRadio.IsChecked = true;
                break;
            default:
                VideoSourceFileRadio.IsChecked = true;
                break;
        }
    }

    /// <summary>
    /// Chooses the hint in this order. An empty path shows the supported extensions, and a failed
    /// Resolve shows its error. A folder shows the video count, the play order and up to three
    /// names, for example "已识别 5 个视频，将按文件名顺序循环播放。 预览：a.mp4、b.mp4、c.mp4 等。". A single file shows its
    /// name.
    /// </summary>
    private void UpdateVideoSourceHint()
    {
        if (!IsInitialized || VideoSourceHintText is null)
        {
            return;
        }

        var rawPath = VideoFileBox.Text.Trim();
        var mode = GetVideoSourceMode();
        if (string.IsNullOrWhiteSpace(rawPath))
        {
            VideoSourceHintText.Text = $"支持格式：{LegacyVideoSource.SupportedExtensionsText}";
            return;
        }

        var source = LegacyVideoSource.Resolve(rawPath, mode);
        if (!source.Success)
        {
            VideoSourceHintText.Text = source.ErrorMessage;
            return;
        }

        if (source.IsFolder)
        {
            var modeText = LegacyVideoSourceModes.IsRandomMode(mode) ? "将从该文件夹随机循环播放" : "将按文件名顺序循环播放";
            VideoSourceHintText.Text = $"已识别 {source.Playlist.Count} 个视频，{modeText}。{BuildPlaylistPreview(source.Playlist)}";
            return;
        }

        VideoSourceHintText.Text = "已选择视频文件：" + Path.GetFileName(source.ActiveVideoPath) + "，将单文件循环播放。";
    }

    /// <summary>
    /// Picking a file switches to single-file mode, so the mode matches the new path.
    /// </summary>
    private void ChooseVideo_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = LegacyVideoSource.OpenFileDialogFilter
        };
        if (dialog.ShowDialog(this) == true)
        {
            VideoFileBox.Text = dialog.FileName;
            VideoSourceFileRadio.IsChecked = true;
            UpdateVideoSourceHint();
        }
    }

    /// <summary>
    /// The dialog starts in the folder currently typed, if it exists, otherwise in the user's
    /// Videos folder. Single-file mode becomes ordered-folder mode, while an already chosen
    /// random-folder mode is kept.
    /// </summary>
    private void ChooseVideoFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "选择视频文件夹",
            Multiselect = false,
            InitialDirectory = Directory.Exists(VideoFileBox.Text.Trim()) ? VideoFileBox.Text.Trim() : Environment.GetFolderPath(Environment.SpecialFolder.MyVideos)
        };
        if (dialog.ShowDialog(this) == true)
        {
            VideoFileBox.Text = dialog.FolderName;
            if (VideoSourceFileRadio.IsChecked == true)
            {
                VideoSourceFolderLoopRadio.IsChecked = true;
            }
            UpdateVideoSourceHint();
        }
    }

    /// <summary>
    /// Folder modes force the loop box on, and BuildTaskModel also stores LoopPlayback as true for
    /// folder modes. LoopBox is null-checked because Checked can fire while the XAML is still
    /// loading.
    /// </summary>
    private void VideoSourceMode_Checked(object sender, RoutedEventArgs e)
    {
        if (LegacyVideoSourceModes.IsFolderMode(GetVideoSourceMode()) && LoopBox is not null)
        {
            LoopBox.IsChecked = true;
        }
        UpdateVideoSourceHint();
    }

    /// <summary>
    /// Every text change resolves the path again, so the hint follows typing.
    /// </summary>
    private void VideoFileBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateVideoSourceHint();
    }

    private void ChooseBgm_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "音频文件|*.mp3;*.wav;*.m4a;*.aac;*.flac;*.ogg|所有文件|*.*"
        };
        if (dialog.ShowDialog(this) == true)
        {
            BackgroundMusicBox.Text = dialog.FileName;
        }
    }

    private void ClearBgm_Click(object sender, RoutedEventArgs e)
    {
        BackgroundMusicBox.Text = string.Empty;
    }

    /// <summary>
    /// The dialog starts in the current directory text, if it exists, otherwise in the user's Music
    /// folder.
    /// </summary>
    private void ChooseRandomAudioDirectory_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "选择随机音频文件目录",
            Multiselect = false,
            InitialDirectory = Directory.Exists(RandomAudioDirectoryBox.Text.Trim())
                ? RandomAudioDirectoryBox.Text.Trim()
                : Environment.GetFolderPath(Environment.SpecialFolder.MyMusic)
        };
        if (dialog.ShowDialog(this) == true)
        {
            RandomAudioDirectoryBox.Text = dialog.FolderName;
        }
    }

    private void ClearRandomAudioDirectory_Click(object sender, RoutedEventArgs e)
    {
        RandomAudioDirectoryBox.Text = string.Empty;
    }

    private void ChooseAudio_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "音频文件|*.mp3;*.wav;*.m4a;*.aac;*.flac;*.ogg|所有文件|*.*"
        };
        if (dialog.ShowDialog(this) == true)
        {
            MaterialAudioFileBox.Text = dialog.FileName;
            UpdateAudioSourceSummary();
        }
    }

    private void ClearAudio_Click(object sender, RoutedEventArgs e)
    {
        MaterialAudioFileBox.Text = string.Empty;
        UpdateAudioSourceSummary();
    }

    /// <summary>
    /// If the text is an existing file, its folder is opened; otherwise the text itself is treated
    /// as a folder path. When neither gives an existing directory, nothing happens and no message
    /// is shown. UseShellExecute lets the shell open the folder path instead of trying to run it as
    /// a program.
    /// </summary>
    private void OpenAudioFolder_Click(object sender, RoutedEventArgs e)
    {
        var path = MaterialAudioFileBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(path))
        {
            MessageBox.Show("请先选择素材音频文件。", "打开文件夹", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var folder = File.Exists(path) ? Path.GetDirectoryName(path) : path;
        if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
        {
            Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
        }
    }

    private void MonitorWsBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateMonitorPreview();
    }

    private void ChooseKnowledge_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "知识库文件|*.txt;*.md;*.json;*.csv|所有文件|*.*"
        };
        if (dialog.ShowDialog(this) == true)
        {
            KnowledgeFileBox.Text = dialog.FileName;
        }
    }

    /// <summary>
    /// Re-reads only the stream data already stored on the account. The message depends on
    /// IsFilled.
    /// </summary>
    private void LoadAccountStreamInfo_Click(object sender, RoutedEventArgs e)
    {
        UpdateStreamParameterSummary();
        if (SelectedAccount?.RtmpInfo?.IsFilled == true)
        {
            MessageBox.Show("已刷新当前账号推流参数状态。任务启动时会直接使用账号上已获取的 RTMP 入口、直播密钥和房间 ID。", "账号推流参数", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        MessageBox.Show("当前账号尚未获取推流参数。请先在主界面账号卡片点击“获取推流码”。", "账号推流参数", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// The action name comes from the sender's Tag; without a Tag a generic phrase is used.
    /// </summary>
    private void UnavailableLegacyAction_Click(object sender, RoutedEventArgs e)
    {
        var action = (sender as FrameworkElement)?.Tag?.ToString() ?? "该操作";
        MessageBox.Show($"{action} 暂未接入当前版本。相关配置会继续保留，不会影响任务保存。", "功能暂未接入", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Checks the audio-translation settings and reports the result without calling outside
    /// services. The button is disabled for the duration and re-enabled in finally, which also runs
    /// after the early returns. Values come from BuildTaskModel, so the check sees the same
    /// normalized settings a save would store. In edit mode this also writes the form into the
    /// edited task.
    /// </summary>
    private async void TranslationAudioPlaceholder_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button)
        {
            button.IsEnabled = false;
        }
        try
        {
            var previewTask = BuildTaskModel(LiveTaskStatus.Configured, false);
            var config = previewTask.LegacyConfig.Audio;
            if (string.IsNullOrWhiteSpace(config.AudioPath) || !File.Exists(config.AudioPath))
            {
                TranslationStatusText.Text = "请先选择素材音频文件";
                MessageBox.Show("请先选择素材音频文件。", "翻译音频", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Settings are loaded on each click, so changes to the global settings are seen
            // without reopening the window. Every missing model field and key is collected into
            // one list, so the user sees them all at once.
            var settings = await App.Services.AiSettings.LoadAsync();
            var missing = new List<string>();
            if (string.IsNullOrWhiteSpace(config.TranslationAsrModel)) missing.Add("识别模型");
            if (string.IsNullOrWhiteSpace(config.TranslationTargetLanguage)) missing.Add("目标语言");
            if (string.IsNullOrWhiteSpace(config.TranslationLlmModel)) missing.Add("翻译模型");
            if (string.IsNullOrWhiteSpace(config.TranslationTtsModel)) missing.Add("合成模型");
            if (string.IsNullOrWhiteSpace(config.TranslationVoiceId)) missing.Add("翻译音色");
            if (string.IsNullOrWhiteSpace(settings.GetLlmApiKey())) missing.Add("通用大模型 API Key");
            if (string.IsNullOrWhiteSpace(settings.GetLlmCompatibleBaseUrl())) missing.Add("通用大模型 BaseUrl");
            if (string.IsNullOrWhiteSpace(settings.AliApiKey)) missing.Add("阿里 ASR API Key");
            if (string.IsNullOrWhiteSpace(settings.MiniMaxApiKey)) missing.Add("MiniMax API Key");

            // The recognition language appears through its combo label, not the stored tag.
            var summary =
                $"配置检查完成，暂未调用外部 AI 服务。\n\n素材音频：{config.AudioPath}\n" +
                $"识别：{config.TranslationAsrModel} / {DisplayComboValue(RecognitionLanguageBox)}\n" +
                $"翻译：{config.TranslationTargetLanguage} / {config.TranslationLlmModel}\n" +
                $"合成：{config.TranslationTtsModel} / {config.TranslationVoiceId}\n" +
                $"口语优化：{config.TranslationProsodyMode}，语速 {config.TranslationTtsSpeed:0.0}x，音量 {config.TranslationTtsVolume:0.0}，音高 {config.TranslationTtsPitch:0}";

            if (missing.Count > 0)
            {
                TranslationStatusText.Text = "配置不完整，暂未调用外部 AI 服务。";
                MessageBox.Show(summary + "\n\n缺少：" + string.Join("、", missing), "翻译音频", MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            TranslationStatusText.Text = "音频翻译配置完整，暂未调用外部 AI 服务。";
            App.Services.Logger.Info(
                $"TaskConfigWindow audio translate DryRun. TaskId={previewTask.Id}, Audio={config.AudioPath}, ASR={config.TranslationAsrModel}, ASRLang={config.TranslationAsrLanguage}, Target={config.TranslationTargetLanguage}, LLM={config.TranslationLlmModel}, TTS={config.TranslationTtsModel}, Voice={(string.IsNullOrWhiteSpace(config.TranslationVoiceId) ? "(empty)" : "***")}");
            MessageBox.Show(summary, "翻译音频", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            App.Services.Logger.Error("TaskConfigWindow TranslationAudioPlaceholder_Click failed.", ex);
            MessageBox.Show("音频翻译配置检查失败，详细信息已记录。请稍后重试。", "翻译音频", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            if (sender is Button enabledButton)
            {
                enabledButton.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Shows an information message only. Like the other action buttons, the button is disabled
    /// while the handler runs and restored in finally.
    /// </summary>
    private async void ResumeTranslation_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button)
        {
            button.IsEnabled = false;
        }
        try
        {
            await Task.Yield();
            TranslationStatusText.Text = "继续翻译功能暂未启用，不会在这里调用外部 AI 服务。";
            MessageBox.Show("继续翻译功能暂未启用，不会在这里调用外部 AI 服务。", "继续翻译", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            App.Services.Logger.Error("TaskConfigWindow ResumeTranslation_Click failed.", ex);
            MessageBox.Show("继续翻译检查失败，详细信息已记录。请稍后重试。", "继续翻译", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            if (sender is Button enabledButton)
            {
                enabledButton.IsEnabled = true;
            }
        }
    }

    private async Task HandleAudioTranslateResultAsync(LegacyAudioTranslateResult result)
    {
        if (result.Success)
        {
            if (result.Stage == LegacyAudioTranslateStage.Complete && !string.IsNullOrWhiteSpace(result.FinalAudioFile))
            {
                if (MessageBox.Show(
                        result.Message + "\n\n译后音频：" + result.FinalAudioFile + "\n\n是否将当前素材音频切换为译后音频？",
                        "翻译音频",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    MaterialAudioFileBox.Text = result.FinalAudioFile;
                    UpdateAudioSourceSummary();
                }
                MessageBox.Show(result.Message + "\n\n译后音频：" + result.FinalAudioFile, "翻译音频", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (result.Stage == LegacyAudioTranslateStage.SynthesizingAudio && !string.IsNullOrWhiteSpace(result.TranslatedTextFile))
            {
                MessageBox.Show(result.Message + "\n\n翻译文本：" + result.TranslatedTextFile + "\n\nTTS 合成待继续执行。", "翻译音频", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (result.Stage == LegacyAudioTranslateStage.Transcribed && !string.IsNullOrWhiteSpace(result.TranscriptFile))
            {
                MessageBox.Show(result.Message + "\n\n识别文本：" + result.TranscriptFile, "翻译音频", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            MessageBox.Show(result.Message, "翻译音频", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var message = result.Message;
        if (!string.IsNullOrWhiteSpace(result.JobPath))
        {
            message += "\n\n任务记录：" + result.JobPath;
        }
        if (result.Stage == LegacyAudioTranslateStage.Failed || result.CanResume)
        {
            MessageBox.Show(message, "翻译音频", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        MessageBox.Show(message, "翻译音频", MessageBoxButton.OK, MessageBoxImage.Error);
        await Task.CompletedTask;
    }

    /// <summary>
    /// An empty name from the prompt means the user cancelled. A preset whose name matches,
    /// ignoring case, must be confirmed before it is overwritten. The current form is then captured
    /// through BuildTaskModel into a preset record and stored. The preset box takes the saved name,
    /// so the summary shows it in preset mode.
    /// </summary>
    private void SaveTranslationPreset_Click(object sender, RoutedEventArgs e)
    {
        var presetName = PromptForPresetName(TranslationPresetBox.Text.Trim());
        if (string.IsNullOrWhiteSpace(presetName))
        {
            return;
        }

        var exists = _taskPresetService.LoadAudioPresets().FirstOrDefault(item =>
            string.Equals(item.PresetName, presetName, StringComparison.OrdinalIgnoreCase));
        if (exists is not null)
        {
            var overwrite = MessageBox.Show(
                $"预设“{presetName}”已存在，是否覆盖？",
                "覆盖预设",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (overwrite != MessageBoxResult.Yes)
            {
                return;
            }
        }

        var config = BuildTaskModel(LiveTaskStatus.Configured, false).LegacyConfig;
        var record = LegacyAudioPresetRecord.FromConfig(config);
        record.PresetName = presetName;
        _taskPresetService.SaveOrUpdateAudioPreset(record);
        TranslationPresetBox.Text = presetName;
        UpdateAudioSourceSummary();
        MessageBox.Show($"翻译预设“{presetName}”已保存。", "保存成功", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Opens the folder of the current translated audio file if that file exists. Otherwise it
    /// tells the user and uses data/translated-audio, resolved by AppPaths. CreateDirectory does
    /// nothing for an existing folder and creates a missing default folder before the shell opens
    /// it.
    /// </summary>
    private void OpenSourceFolder_Click(object sender, RoutedEventArgs e)
    {
        var translatedPath = GetCurrentTranslatedAudioPath();
        var folder = !string.IsNullOrWhiteSpace(translatedPath) && File.Exists(translatedPath)
            ? Path.GetDirectoryName(translatedPath)!
            : AppPaths.Resolve("data/translated-audio");
        if (string.IsNullOrWhiteSpace(translatedPath) || !File.Exists(translatedPath))
        {
            MessageBox.Show("当前没有译后音频，先为你打开默认输出目录。", "打开文件夹", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        Directory.CreateDirectory(folder);
        Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
    }

    /// <summary>
    /// Sends the current translated audio to the repair service. On Yes, the output path is written
    /// into both the legacy config and the Audio section of the edited task. For a new task there
    /// is no edited task, so Yes only refreshes the summary. A failed result shows the service's
    /// message; exceptions are logged and the user is pointed at the repair log.
    /// </summary>
    private void RepairAudio_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var audioPath = GetCurrentTranslatedAudioPath();
            if (string.IsNullOrWhiteSpace(audioPath) || !File.Exists(audioPath))
            {
                MessageBox.Show("当前没有翻译后音频可修复。", "修复音频", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var result = _audioRepairService.Repair(audioPath);
            if (!result.Success)
            {
                MessageBox.Show(result.Message, "修复音频", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var web = MessageBox.Show(
                "修复完成：\n" + result.OutputFile + "\n\n是否把修复后的文件记录为译后音频？",
                "修复音频",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (web == MessageBoxResult.Yes)
            {
                if (_editingTask is not null)
                {
                    _editingTask.LegacyConfig.Audio.TranslatedAudioPath = result.OutputFile;
                    _editingTask.Audio.TranslatedAudioPath = result.OutputFile;
                }
                UpdateAudioSourceSummary();
            }
            else
            {
                MessageBox.Show(result.Message, "修复音频", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            App.Services.Logger.Error("TaskConfigWindow RepairAudio_Click failed.", ex);
            MessageBox.Show("修复音频失败，请查看 logs/audio/repair.log。", "修复音频", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Looks first at the edited task's legacy config, then at CreatedTask. The result is trimmed,
    /// or empty when neither holds a path.
    /// </summary>
    private string GetCurrentTranslatedAudioPath()
    {
        var taskPath = _editingTask?.LegacyConfig?.Audio?.TranslatedAudioPath;
        if (!string.IsNullOrWhiteSpace(taskPath))
        {
            return taskPath.Trim();
        }
        return CreatedTask?.LegacyConfig?.Audio?.TranslatedAudioPath?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Builds a small modal dialog in code, owned by this window and centred on it. The initial
    /// text is the current preset name or, when that is blank, the material audio file name without
    /// its extension, so "D:\a\promo.mp3" gives "promo". Enter triggers Save through IsDefault and
    /// Esc cancels through IsCancel. It returns the trimmed name, or empty on cancel. FindResource
    /// throws if the FormLabelText style cannot be found.
    /// </summary>
    private string PromptForPresetName(string? currentValue)
    {
        var dialog = new Window
        {
            Title = "保存为预设",
            Owner = this,
            Width = 360,
            Height = 160,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            Background = Background
        };

        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock { Text = "预设名称", Style = (Style)FindResource("FormLabelText") });
        var input = new TextBox
        {
            Text = string.IsNullOrWhiteSpace(currentValue) ? Path.GetFileNameWithoutExtension(MaterialAudioFileBox.Text.Trim()) : currentValue,
            Margin = new Thickness(0, 8, 0, 12)
        };
        panel.Children.Add(input);

        var buttonPanel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };
        var save = new Button { Content = "保存", MinWidth = 70, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
        var cancel = new Button { Content = "取消", MinWidth = 70, IsCancel = true };
        // Blank input keeps the dialog open with a warning. Setting DialogResult to true closes
        // the dialog and makes ShowDialog return true.
        save.Click += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(input.Text))
            {
                MessageBox.Show(dialog, "请输入预设名称。", "保存为预设", MessageBoxButton.OK, MessageBoxImage.Warning);
                input.Focus();
                return;
            }
            dialog.DialogResult = true;
        };
        buttonPanel.Children.Add(save);
        buttonPanel.Children.Add(cancel);
        panel.Children.Add(buttonPanel);

        dialog.Content = panel;
        // All text is selected, so typing replaces the suggested name.
        input.SelectAll();
        input.Focus();

        var result = dialog.ShowDialog();
        return result == true ? input.Text.Trim() : string.Empty;
    }

    /// <summary>
    /// Reloads AI settings, asks the voice preset service to rebuild the catalog from them, merges
    /// the result into the model combos and reports the count for each category.
    /// </summary>
    private async void RefreshModels_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var settings = await App.Services.AiSettings.LoadAsync();
            var catalog = _voicePresetService.RefreshModelCatalog(settings);
            ApplyModelCatalog(catalog);
            MessageBox.Show($"本地模型列表已刷新。\nASR: {catalog.AsrModels.Count}\n翻译: {catalog.TranslateModels.Count}\nTTS: {catalog.TtsModels.Count}\nLLM: {catalog.LlmModels.Count}", "刷新模型", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            App.Services.Logger.Error("TaskConfigWindow RefreshModels_Click failed.", ex);
            MessageBox.Show("刷新模型失败，详细信息已记录。请稍后重试。", "刷新模型", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Rebuilds only the two voice combos from the stored presets.
    /// </summary>
    private void RefreshTranslationVoices_Click(object sender, RoutedEventArgs e)
    {
        RefreshVoiceComboItems();
        MessageBox.Show("本地翻译音色列表已刷新。", "刷新音色", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void SaveTranslationVoicePreset_Click(object sender, RoutedEventArgs e)
    {
        // Both voice boxes share one preset store. The second argument only becomes the record's
        // Notes.
        SaveVoicePreset(TranslationVoiceBox.Text.Trim(), "翻译音色");
    }

    private void RemoveTranslationVoicePreset_Click(object sender, RoutedEventArgs e)
    {
        DeleteVoicePreset(TranslationVoiceBox.Text.Trim());
    }

    private void SaveAiVoicePreset_Click(object sender, RoutedEventArgs e)
    {
        SaveVoicePreset(VoiceIdBox.Text.Trim(), "AI语音");
    }

    private void RemoveAiVoicePreset_Click(object sender, RoutedEventArgs e)
    {
        DeleteVoicePreset(VoiceIdBox.Text.Trim());
    }

    /// <summary>
    /// Checks only that MiniMaxBaseUrl and MiniMaxApiKey are set; no sample is uploaded. The button
    /// shows a checking caption and stays disabled while settings load. finally restores both its
    /// state and its caption, including after the early return.
    /// </summary>
    private async void CloneVoice_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button)
        {
            button.IsEnabled = false;
            button.Content = "检查中...";
        }
        try
        {
            var settings = await App.Services.AiSettings.LoadAsync();
            var missing = new List<string>();
            if (string.IsNullOrWhiteSpace(settings.MiniMaxBaseUrl)) missing.Add("MiniMax BaseUrl");
            if (string.IsNullOrWhiteSpace(settings.MiniMaxApiKey)) missing.Add("MiniMax API Key");
            if (missing.Count > 0)
            {
                MessageBox.Show("音色克隆需要先配置 " + string.Join("、", missing) + "。\n\n当前只做配置检查，不上传文件，也不调用外部服务。", "克隆声音", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            MessageBox.Show("音色克隆入口可用，已读取 MiniMax 接入配置。\n\n当前不会上传声音样本，也不会调用外部服务。", "克隆声音", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            App.Services.Logger.Error("TaskConfigWindow CloneVoice_Click failed.", ex);
            MessageBox.Show("克隆声音检查失败，详细信息已记录。请稍后重试。", "克隆声音", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            if (sender is Button enabledButton)
            {
                enabledButton.IsEnabled = true;
                enabledButton.Content = "克隆声音";
            }
        }
    }

    /// <summary>
    /// Follows the CloneVoice_Click pattern and adds the voice ID from VoiceIdBox to the checks.
    /// When the ID is blank, the message asks only for the ID, even if settings are also missing.
    /// Otherwise it names the missing settings.
    /// </summary>
    private async void PreviewVoice_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button)
        {
            button.IsEnabled = false;
            button.Content = "检查中...";
        }
        try
        {
            var settings = await App.Services.AiSettings.LoadAsync();
            var missing = new List<string>();
            var voiceId = VoiceIdBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(settings.MiniMaxBaseUrl)) missing.Add("MiniMax BaseUrl");
            if (string.IsNullOrWhiteSpace(settings.MiniMaxApiKey)) missing.Add("MiniMax API Key");
            if (string.IsNullOrWhiteSpace(voiceId)) missing.Add("音色 ID");
            if (missing.Count > 0)
            {
                var message = string.IsNullOrWhiteSpace(voiceId)
                    ? "请先选择或输入音色 ID。"
                    : $"试听音色需要先配置 {string.Join("、", missing)}。";
                MessageBox.Show(message + "\n\n当前只检查配置，不生成音频，也不调用外部服务。", "试听音色", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            MessageBox.Show("试听音色配置完整。\n音色 ID：" + voiceId + "\n\n当前不会生成音频，也不会调用外部服务。", "试听音色", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            App.Services.Logger.Error("TaskConfigWindow PreviewVoice_Click failed.", ex);
            MessageBox.Show("试听音色检查失败，详细信息已记录。请稍后重试。", "试听音色", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            if (sender is Button enabledButton)
            {
                enabledButton.IsEnabled = true;
                enabledButton.Content = "试听音色";
            }
        }
    }

    private async Task RunVoicePreviewAsync()
    {
        var taskModel = BuildTaskModel(LiveTaskStatus.Configured, false);
        var result = await _voicePreviewService.GenerateAsync(taskModel.LegacyConfig, CancellationToken.None);
        if (!result.Success)
        {
            MessageBox.Show(result.Message, "试听音色", MessageBoxButton.OK, result.MissingConfig ? MessageBoxImage.Warning : MessageBoxImage.Error);
            return;
        }

        _previewPlayer?.Close();
        _previewPlayer = new MediaPlayer();
        _previewPlayer.Open(new Uri(result.PreviewFile));
        _previewPlayer.Volume = 1.0d;
        _previewPlayer.Play();
        var open = MessageBox.Show(
            "试听音频已生成：\n" + result.PreviewFile + "\n\n已尝试直接播放，是否同时用系统默认播放器打开？",
            "试听音色",
            MessageBoxButton.YesNo,
            MessageBoxImage.Information);
        if (open == MessageBoxResult.Yes)
        {
            Process.Start(new ProcessStartInfo(result.PreviewFile) { UseShellExecute = true });
        }
    }

    /// <summary>
    /// Called from the constructor; it blocks on the async settings load with
    /// GetAwaiter().GetResult(). The stored catalog is completed with defaults from the settings
    /// before being applied. Any exception is only logged, leaving the combos with their XAML items
    /// and the texts set earlier.
    /// </summary>
    private void LoadLocalModelCatalog()
    {
        try
        {
            var catalog = _voicePresetService.LoadModelCatalog();
            var settings = App.Services.AiSettings.LoadAsync().GetAwaiter().GetResult();
            catalog.EnsureDefaults(settings);
            ApplyModelCatalog(catalog);
        }
        catch (Exception ex)
        {
            App.Services.Logger.Error("TaskConfigWindow LoadLocalModelCatalog failed.", ex);
        }
    }

    /// <summary>
    /// For each model combo, the new item list is the catalog entries first, then the built-in
    /// defaults, then the combo's existing items, with case-insensitive duplicates removed. A blank
    /// combo text is then filled with the first catalog entry of its kind; TtsModelBox is not
    /// filled this way. The voice combos are rebuilt from presets.
    /// </summary>
    private void ApplyModelCatalog(LegacyModelPresetCatalog catalog)
    {
        SetComboItems(RecognitionModelBox, MergeModelOptions(catalog.AsrModels, DefaultAsrModels.Concat(ReadComboItems(RecognitionModelBox))));
        SetComboItems(TranslationModelBox, MergeModelOptions(catalog.TranslateModels, DefaultTranslateModels.Concat(ReadComboItems(TranslationModelBox))));
        SetComboItems(SynthesisModelBox, MergeModelOptions(catalog.TtsModels, DefaultTtsModels.Concat(ReadComboItems(SynthesisModelBox))));
        SetComboItems(TtsModelBox, MergeModelOptions(catalog.TtsModels, DefaultTtsModels.Concat(ReadComboItems(TtsModelBox))));
        SetComboItems(LlmModelBox, MergeModelOptions(catalog.LlmModels, DefaultLlmModels.Concat(ReadComboItems(LlmModelBox))));
        RefreshVoiceComboItems();

        if (string.IsNullOrWhiteSpace(RecognitionModelBox.Text) && catalog.AsrModels.Count > 0)
        {
            RecognitionModelBox.Text = catalog.AsrModels[0];
        }
        if (string.IsNullOrWhiteSpace(TranslationModelBox.Text) && catalog.TranslateModels.Count > 0)
        {
            TranslationModelBox.Text = catalog.TranslateModels[0];
        }
        if (string.IsNullOrWhiteSpace(SynthesisModelBox.Text) && catalog.TtsModels.Count > 0)
        {
            SynthesisModelBox.Text = catalog.TtsModels[0];
        }
        if (string.IsNullOrWhiteSpace(LlmModelBox.Text) && catalog.LlmModels.Count > 0)
        {
            LlmModelBox.Text = catalog.LlmModels[0];
        }
    }

    /// <summary>
    /// Only ComboBoxItem entries are read. Their content is turned into text and blank entries are
    /// dropped.
    /// </summary>
    private static IReadOnlyList<string> ReadComboItems(ComboBox box)
    {
        return box.Items.OfType<ComboBoxItem>()
            .Select(item => item.Content?.ToString() ?? string.Empty)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToList();
    }

    /// <summary>
    /// Trims, drops blanks and keeps the first of any case-insensitive duplicates, so the catalog's
    /// spelling wins. Catalog [" Qwen-Plus"] with defaults ["qwen-plus", "qwen-max"] gives
    /// ["Qwen-Plus", "qwen-max"].
    /// </summary>
    private static IReadOnlyList<string> MergeModelOptions(IEnumerable<string> fromCatalog, IEnumerable<string> fromViewDefaults)
    {
        return fromCatalog
            .Concat(fromViewDefaults)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Takes voice IDs from the stored presets, drops blanks and removes case-insensitive
    /// duplicates. The same list goes into both the translation voice combo and the AI voice combo.
    /// </summary>
    private void RefreshVoiceComboItems()
    {
        var records = _voicePresetService.LoadVoicePresets()
            .Select(item => item.VoiceId)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        SetComboItems(TranslationVoiceBox, records);
        SetComboItems(VoiceIdBox, records);
    }

    /// <summary>
    /// Replaces the combo's items with ComboBoxItems built from the values. The current text is
    /// read first because clearing the items can change it. If that text is not in the new list, it
    /// is inserted at the top so the user's value stays selectable, and then the text is restored.
    /// With text "my-model" and values ["a", "b"], the items become ["my-model", "a", "b"] and the
    /// text stays "my-model".
    /// </summary>
    private static void SetComboItems(ComboBox box, IEnumerable<string> values)
    {
        var current = box.Text?.Trim() ?? string.Empty;
        var items = values
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (!string.IsNullOrWhiteSpace(current) && items.All(value => !string.Equals(value, current, StringComparison.OrdinalIgnoreCase)))
        {
            items.Insert(0, current);
        }

        box.Items.Clear();
        foreach (var item in items)
        {
            box.Items.Add(new ComboBoxItem { Content = item });
        }

        if (!string.IsNullOrWhiteSpace(current))
        {
            box.Text = current;
        }
    }

    /// <summary>
    /// A blank ID is rejected. If a preset with the same ID exists, ignoring case, the user
    /// confirms the overwrite, which names the existing display name. The stored record uses the ID
    /// as its display name and the label as its notes, and both voice combos are then rebuilt.
    /// </summary>
    private void SaveVoicePreset(string voiceId, string defaultLabel)
    {
        if (string.IsNullOrWhiteSpace(voiceId))
        {
            MessageBox.Show("请先填写音色 ID。", "保存音色", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var exists = _voicePresetService.LoadVoicePresets().FirstOrDefault(item =>
            string.Equals(item.VoiceId, voiceId, StringComparison.OrdinalIgnoreCase));
        if (exists is not null)
        {
            var overwrite = MessageBox.Show(
                $"音色预设“{exists.DisplayName}”已存在，是否覆盖？",
                "覆盖音色预设",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (overwrite != MessageBoxResult.Yes)
            {
                return;
            }
        }

        _voicePresetService.SaveOrUpdateVoicePreset(new LegacyVoicePresetRecord
        {
            VoiceId = voiceId,
            DisplayName = voiceId,
            Notes = defaultLabel
        });
        RefreshVoiceComboItems();
        MessageBox.Show($"音色预设“{voiceId}”已保存。", "保存成功", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Asks for confirmation, then reports whether the service found and removed a preset for that
    /// ID.
    /// </summary>
    private void DeleteVoicePreset(string voiceId)
    {
        if (string.IsNullOrWhiteSpace(voiceId))
        {
            MessageBox.Show("请先填写或选择一个音色值。", "移除音色/预设", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var confirm = MessageBox.Show(
            $"确定移除音色预设“{voiceId}”？",
            "确认移除",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        if (_voicePresetService.DeleteVoicePreset(voiceId))
        {
            RefreshVoiceComboItems();
            MessageBox.Show($"音色预设“{voiceId}”已移除。", "移除完成", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else
        {
            MessageBox.Show("当前音色不在本地预设列表中。", "移除音色/预设", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// An async void event handler. SaveTaskAsync catches its own exceptions, so none escape the
    /// handler.
    /// </summary>
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        await SaveTaskAsync();
    }

    /// <summary>
    /// Runs these steps in order: the blocking required-field check, the incomplete-stream warning
    /// (the user may continue), the model build, the account occupancy check, then create or update
    /// through the task manager. The manager's returned model becomes CreatedTask. Setting
    /// DialogResult to true ends a ShowDialog call. Exceptions are logged and their message is
    /// shown.
    /// </summary>
    private async Task SaveTaskAsync()
    {
        try
        {
            var missing = ValidateRequiredForSave();
            if (missing.Count > 0)
            {
                MessageBox.Show("保存任务前仍缺少这些字段：\n- " + string.Join("\n- ", missing), "配置不完整", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var missingStreamInfoMessage = BuildMissingStreamInfoWarning();
            if (!string.IsNullOrWhiteSpace(missingStreamInfoMessage))
            {
                var proceed = MessageBox.Show(
                    missingStreamInfoMessage,
                    "推流参数未完整",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                if (proceed != MessageBoxResult.Yes)
                {
                    return;
                }
            }

            var model = BuildTaskModel(LiveTaskStatus.Configured, false);
            // The occupancy check runs only when an account is set, and passes the task's own ID
            // along with the account ID.
            if (!string.IsNullOrWhiteSpace(model.AccountId) && App.Services.Tasks.IsAccountOccupied(model.AccountId, model.Id))
            {
                MessageBox.Show("该账号已被其他任务占用。请更换账号或删除已有任务后再保存。", "账号已占用", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            model = _isEditMode
                ? await App.Services.TaskManager.UpdateFromModelAsync(model)
                : await App.Services.TaskManager.CreateFromModelAsync(model);
            CreatedTask = model;
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            App.Services.Logger.Error("TaskConfigWindow SaveTaskAsync failed.", ex);
            MessageBox.Show(ex.Message, "保存任务失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Blocks saving on a blank name, a missing account, a blank or unresolvable video source, and
    /// a material audio path that is filled in but does not exist. Resolve's error message is added
    /// as-is. A blank path gets the generic label instead, and Resolve's result is then ignored.
    /// </summary>
    private List<string> ValidateRequiredForSave()
    {
        var missing = new List<string>();
        if (string.IsNullOrWhiteSpace(NameBox.Text))
        {
            missing.Add("任务名称");
        }
        if (SelectedAccount is null)
        {
            missing.Add("关联账号");
        }

        var rawPath = VideoFileBox.Text.Trim();
        var source = LegacyVideoSource.Resolve(rawPath, GetVideoSourceMode());
        if (string.IsNullOrWhiteSpace(rawPath))
        {
            missing.Add("视频素材");
        }
        else if (!source.Success)
        {
            missing.Add(source.ErrorMessage);
        }

        var audioPath = MaterialAudioFileBox.Text.Trim();
        if (!string.IsNullOrWhiteSpace(audioPath) && !File.Exists(audioPath))
        {
            missing.Add("素材音频文件不存在");
        }

        return missing;
    }

    /// <summary>
    /// Converts every control into a LegacyTaskConfig and copies it onto a LiveTaskModel. RTMP URL,
    /// key and room ID come from the selected account, not from the form. status and
    /// startAfterCreate are stored unchanged; in this file the callers pass Configured and false.
    /// </summary>
    private LiveTaskModel BuildTaskModel(LiveTaskStatus status, bool startAfterCreate)
    {
        // In edit mode this is the edited instance itself, so every assignment below changes it in
        // place. Otherwise a new model is created on each call.
        var model = _editingTask ?? new LiveTaskModel();
        model.EnsureDefaults();
        var account = SelectedAccount;
        account?.EnsureDefaults(App.Services.Settings.Settings.WebViewUserDataPath, App.Services.Settings.Settings.ShopEntryUrl);
        // With no account selected, an empty RtmpInfoModel, defaulted with a null account ID,
        // supplies the RTMP fields.
        var rtmp = account?.RtmpInfo ?? new RtmpInfoModel();
        rtmp.EnsureDefaults(account?.Id);

        // Numeric boxes go through ParseInt with the same fallbacks InitializeDefaults uses, so
        // "abc" in VideoBitrateBox saves as 2500. Slider values are normalized or clamped as their
        // value texts show them, and language and prosody values go through their normalizers.
        var config = new LegacyTaskConfig
        {
            TaskName = string.IsNullOrWhiteSpace(NameBox.Text) ? "直播任务" : NameBox.Text.Trim(),
            AccountId = account?.Id ?? string.Empty,
            AccountName = account?.FullDisplayName ?? "未选择账号",
            TaskRemark = TaskRemarkBox.Text.Trim(),
            RtmpUrl = rtmp.RtmpUrl,
            StreamKey = rtmp.StreamKey,
            RoomId = rtmp.RoomId,
            Audio = new LegacyTaskAudioSettings
            {
                AudioSourceMode = AudioModePresetRadio.IsChecked == true ? "TranslationPreset" : "OriginalAudio",
                UseTranslationPreset = AudioModePresetRadio.IsChecked == true,
                TranslationInputMode = TranslationModeTextRadio.IsChecked == true ? "Text" : "Audio",
                TranslationPresetName = TranslationPresetBox.Text.Trim(),
                AudioPath = MaterialAudioFileBox.Text.Trim(),
                TranslationAsrModel = RecognitionModelBox.Text.Trim(),
                TranslationAsrLanguage = ComboTagOrText(RecognitionLanguageBox),
                TranslationTargetLanguage = ComboTagOrText(TargetLanguageBox),
                TranslationLlmModel = TranslationModelBox.Text.Trim(),
                TranslationTtsModel = SynthesisModelBox.Text.Trim(),
                TranslationVoiceId = TranslationVoiceBox.Text.Trim(),
                TranslationTtsSpeed = NormalizeTtsSpeed(TranslationSpeedSlider.Value),
                TranslationTtsVolume = NormalizeTtsVolume(TranslationVolumeSlider.Value),
                TranslationTtsPitch = NormalizeTtsPitch(TranslationPitchSlider.Value),
                TranslationProsodyMode = NormalizeProsodyMode(ComboTagOrText(ProsodyModeBox))
            },
            Video = new LegacyTaskVideoSettings
            {
                VideoPath = VideoFileBox.Text.Trim(),
                VideoSourceMode = GetVideoSourceMode(),
                ResolutionLabel = ComboText(ResolutionBox),
                RetryCount = ParseInt(ReconnectCountBox.Text, 3),
                VideoBitrateKbps = ParseInt(VideoBitrateBox.Text, 2500),
                AudioBitrateKbps = ParseInt(AudioBitrateBox.Text, 128),
                PlaybackSpeed = PlaybackSpeedSlider.Value,
                LoopPlayback = LoopBox.IsChecked == true || LegacyVideoSourceModes.IsFolderMode(GetVideoSourceMode()),
                EnableRandomAudio = RandomAudioBox.IsChecked == true,
                EnableVideoCopy = DirectCodecCopyBox.IsChecked == true,
                EnableDeduplication = DedupBox.IsChecked == true,
                BgmFilePath = BackgroundMusicBox.Text.Trim(),
                BgmVolume = Math.Clamp(BgmVolumeSlider.Value / 100d, 0d, 1d),
                EnableBgm = EnableBgmBox.IsChecked == true,
                RandomAudioDirectory = RandomAudioDirectoryBox.Text.Trim(),
                RandomAudioIntervalSeconds = Math.Clamp((int)Math.Round(RandomAudioIntervalSlider.Value), 30, 600)
            },
            Monitor = new LegacyTaskMonitorSettings
            {
                EnableRealtimeWebSocket = MonitorBox.IsChecked == true,
                WebSocketUrl = MonitorWsBox.Text.Trim(),
                PreviewRoomId = rtmp.RoomId
            },
            AiVoice = new LegacyTaskAiVoiceSettings
            {
                Enabled = AiVoiceBox.IsChecked == true,
                EnableAiReplyVoice = AiReplyVoiceBox.IsChecked == true,
                LlmModel = LlmModelBox.Text.Trim(),
                TtsModel = TtsModelBox.Text.Trim(),
                ReplyLanguage = GetReplyLanguageCode(),
                VoiceLanguage = GetReplyLanguageCode(),
                VoiceId = VoiceIdBox.Text.Trim(),
                TtsSpeed = AiSpeedSlider.Value,
                KnowledgeBaseFilePath = KnowledgeFileBox.Text.Trim(),
                UseProductContext = ReadProductInfoBox.IsChecked == true,
                SystemPrompt = SystemPromptBox.Text.Trim()
            },
            EventReply = new LegacyTaskEventReplySettings
            {
                EnableAiEventReply = AiEventReplyBox.IsChecked == true,
                MaxReplyChars = ParseInt(MaxReplyCharsBox.Text, 50),
                ReplyStrategyLabel = "直播事件回复策略",
                ReplyComments = ReplyCommentsBox.IsChecked == true,
                CommentHint = CommentHintBox.Text.Trim(),
                CommentCooldownSec = ParseInt(CommentCooldownBox.Text, 30),
                ReplyGifts = ThankGiftsBox.IsChecked == true,
                GiftHint = GiftHintBox.Text.Trim(),
                GiftCooldownSec = ParseInt(GiftCooldownBox.Text, 30),
                MinGiftDiamonds = ParseInt(GiftThresholdBox.Text, 0),
                ReplyFollows = WelcomeFollowsBox.IsChecked == true,
                FollowHint = FollowHintBox.Text.Trim(),
                FollowCooldownSec = ParseInt(FollowCooldownBox.Text, 30),
                ReplyShares = ThankSharesBox.IsChecked == true,
                ShareHint = ShareHintBox.Text.Trim(),
                ShareCooldownSec = ParseInt(ShareCooldownBox.Text, 30),
                ReplyJoins = WelcomeEnterBox.IsChecked == true,
                JoinHint = JoinHintBox.Text.Trim(),
                JoinCooldownSec = ParseInt(JoinCooldownBox.Text, 30),
                ReplyLikes = ThankLikesBox.IsChecked == true,
                LikeHint = LikeHintBox.Text.Trim(),
                LikeCooldownSec = ParseInt(LikeCooldownBox.Text, 30),
                JoinMode = Math.Clamp(JoinModeBox.SelectedIndex, 0, 1),
                JoinBatchSize = ParseInt(JoinBatchSizeBox.Text, 5),
                JoinBatchWindowSec = ParseInt(JoinBatchWindowBox.Text, 15),
                LikeMode = Math.Clamp(LikeModeBox.SelectedIndex, 0, 1),
                MinLikeCount = ParseInt(MinLikeCountBox.Text, 50),
                EnableUserDedup = DedupEventBox.IsChecked == true,
                UserDedupWindowSec = ParseInt(DedupWindowBox.Text, 10)
            }
        };
        // After EnsureDefaults, the audio source mode and preview room ID are set again from the
        // radio and the account, so the stored values follow the form.
        config.EnsureDefaults();
        config.Audio.AudioSourceMode = AudioModePresetRadio.IsChecked == true ? "TranslationPreset" : "OriginalAudio";
        config.Monitor.PreviewRoomId = rtmp.RoomId;
        // Derives host and port from the WebSocket URL. An unparsable URL leaves them at their
        // EnsureDefaults values.
        PopulateMonitorHostFields(config.Monitor);
        // The form has no translated-audio path, so the edited task's path is kept unless the new
        // config already has one. AI voice and queue settings that have no control here are copied
        // from the edited task, so an edit does not reset them. New tasks keep the EnsureDefaults
        // values.
        if (_editingTask?.LegacyConfig is not null)
        {
            config.Audio.TranslatedAudioPath = string.IsNullOrWhiteSpace(config.Audio.TranslatedAudioPath)
                ? _editingTask.LegacyConfig.Audio.TranslatedAudioPath
                : config.Audio.TranslatedAudioPath;
            config.AiVoice.TtsVolume = _editingTask.LegacyConfig.AiVoice.TtsVolume;
            config.AiVoice.TtsPitch = _editingTask.LegacyConfig.AiVoice.TtsPitch;
            config.AiVoice.CloneVoice = _editingTask.LegacyConfig.AiVoice.CloneVoice;
            config.AiVoice.KeepAlivePreview = _editingTask.LegacyConfig.AiVoice.KeepAlivePreview;
            config.AiVoice.KnowledgeBaseMaxChars = _editingTask.LegacyConfig.AiVoice.KnowledgeBaseMaxChars;
            config.AiVoice.Temperature = _editingTask.LegacyConfig.AiVoice.Temperature;
            config.AiVoice.MaxTokens = _editingTask.LegacyConfig.AiVoice.MaxTokens;
            config.AiVoice.TtsTimeoutMs = _editingTask.LegacyConfig.AiVoice.TtsTimeoutMs;
            config.AiVoice.LlmTimeoutMs = _editingTask.LegacyConfig.AiVoice.LlmTimeoutMs;
            config.AiVoice.WsProxy = _editingTask.LegacyConfig.AiVoice.WsProxy;
            config.EventReply.MaxQueueSize = _editingTask.LegacyConfig.EventReply.MaxQueueSize;
        }

        // The video copy policy runs on the finished config, and EnsureDefaults runs again on the
        // result.
        LegacyTaskVideoCopyPolicy.Apply(config);
        config.EnsureDefaults();
        // Paired properties (Name and TaskName, Remark and Note, VideoFile and VideoFilePath) get
        // the same value. A blank AccountId becomes null. CreatedAt is kept from the edited task,
        // or set to now for a new one.
        model.Name = config.TaskName;
        model.TaskName = config.TaskName;
        model.AccountId = string.IsNullOrWhiteSpace(config.AccountId) ? null : config.AccountId;
        model.AccountName = config.AccountName;
        model.Remark = config.TaskRemark;
        model.Note = config.TaskRemark;
        model.VideoFile = config.Video.VideoPath;
        model.VideoFilePath = config.Video.VideoPath;
        model.RtmpUrl = config.RtmpUrl;
        model.StreamKey = config.StreamKey;
        model.RoomId = config.RoomId;
        model.IsLocalTest = LocalTestBox.IsChecked == true;
        model.Status = status;
        model.StartAfterCreate = startAfterCreate;
        model.LegacyConfig = config;
        model.CreatedAt = _editingTask?.CreatedAt ?? DateTimeOffset.Now;
        model.UpdatedAt = DateTimeOffset.Now;
        // ApplyLegacyConfig copies the config onto the model's other sections. The input mode is
        // then written again on both afterwards, so the form's choice is what gets stored.
        model.ApplyLegacyConfig();
        model.LegacyConfig.Audio.TranslationInputMode = config.Audio.TranslationInputMode;
        model.Audio.TranslationInputMode = config.Audio.TranslationInputMode;
        return model;
    }
    private List<string> ValidateRequiredForStart()
    {
        var missing = new List<string>();
        if (string.IsNullOrWhiteSpace(NameBox.Text))
        {
            missing.Add("任务名称");
        }

        var account = SelectedAccount;
        if (account is null)
        {
            missing.Add("关联账号");
            return missing;
        }

        var source = LegacyVideoSource.Resolve(VideoFileBox.Text.Trim(), GetVideoSourceMode());
        if (string.IsNullOrWhiteSpace(VideoFileBox.Text))
        {
            missing.Add("视频素材");
        }
        else if (!source.Success)
        {
            missing.Add(source.ErrorMessage);
        }

        if (string.IsNullOrWhiteSpace(account.RtmpInfo?.RtmpUrl))
        {
            missing.Add("账号 RTMP 入口");
        }
        if (string.IsNullOrWhiteSpace(account.RtmpInfo?.StreamKey))
        {
            missing.Add("账号直播密钥");
        }

        return missing;
    }

    /// <summary>
    /// Returns empty when no account is selected, because the required-field check already reports
    /// that, or when URL, key and room ID are all present. Otherwise it returns the text of a
    /// yes/no prompt listing the missing fields. It also creates the account's RtmpInfo if it is
    /// absent.
    /// </summary>
    private string BuildMissingStreamInfoWarning()
    {
        var account = SelectedAccount;
        if (account is null)
        {
            return string.Empty;
        }

        account.EnsureDefaults(App.Services.Settings.Settings.WebViewUserDataPath, App.Services.Settings.Settings.ShopEntryUrl);
        account.RtmpInfo ??= new RtmpInfoModel();
        account.RtmpInfo.EnsureDefaults(account.Id);
        var missingFields = new List<string>();
        if (string.IsNullOrWhiteSpace(account.RtmpInfo.RtmpUrl))
        {
            missingFields.Add("RTMP 入口");
        }
        if (string.IsNullOrWhiteSpace(account.RtmpInfo.StreamKey))
        {
            missingFields.Add("直播密钥");
        }
        if (string.IsNullOrWhiteSpace(account.RtmpInfo.RoomId))
        {
            missingFields.Add("房间 ID");
        }

        if (missingFields.Count == 0)
        {
            return string.Empty;
        }

        return "当前账号推流参数还不完整：\n- " + string.Join("\n- ", missingFields) + "\n\n你仍然可以先保存任务，后续在账号中心刷新推流参数后再启动直播。是否继续保存？";
    }

    /// <summary>
    /// Returns the selected item's content, otherwise the trimmed typed text. ResolutionBox is read
    /// this way.
    /// </summary>
    private static string ComboText(ComboBox box)
    {
        return box.SelectedItem is ComboBoxItem item ? item.Content?.ToString() ?? string.Empty : box.Text.Trim();
    }

    /// <summary>
    /// Uses the same rule as ComboText; it supplies labels for the translation check summary.
    /// </summary>
    private static string DisplayComboValue(ComboBox box)
    {
        return box.SelectedItem is ComboBoxItem item ? item.Content?.ToString() ?? string.Empty : box.Text.Trim();
    }

    /// <summary>
    /// Prefers the selected item's Tag, then its Content. With nothing selected, the typed text is
    /// compared with each item's label and tag, ignoring case, and the matching item's tag is
    /// returned. Typed "english" matching label "English" with tag "en" gives "en". A matched item
    /// without a Tag gives an empty string, and unmatched text is returned trimmed.
    /// </summary>
    private static string ComboTagOrText(ComboBox box)
    {
        if (box.SelectedItem is ComboBoxItem item)
        {
            return item.Tag?.ToString() ?? item.Content?.ToString() ?? string.Empty;
        }
        var text = box.Text.Trim();
        foreach (var comboItem in box.Items.OfType<ComboBoxItem>())
        {
            var label = comboItem.Content?.ToString() ?? string.Empty;
            var value = comboItem.Tag?.ToString() ?? string.Empty;
            if (string.Equals(text, label, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(text, value, StringComparison.OrdinalIgnoreCase))
            {
                return value;
            }
        }
        return text;
    }

    /// <summary>
    /// Matches on Content only, ignoring case. Otherwise it sets the text, with null becoming
    /// empty.
    /// </summary>
    private static void SetComboSelection(ComboBox comboBox, string value)
    {
        foreach (var item in comboBox.Items)
        {
            if (item is ComboBoxItem comboItem && string.Equals(comboItem.Content?.ToString(), value, StringComparison.OrdinalIgnoreCase))
            {
                comboBox.SelectedItem = comboItem;
                return;
            }
        }
        comboBox.Text = value ?? string.Empty;
    }

    /// <summary>
    /// "auto" in any case becomes empty, so it selects the item whose tag or label is empty. Other
    /// values match a tag or label, ignoring case, and show that item's label. An unmatched value
    /// stays as typed text, so "pt" stays "pt".
    /// </summary>
    private static void SetLanguageComboSelection(ComboBox comboBox, string value)
    {
        var normalized = value?.Trim() ?? string.Empty;
        if (string.Equals(normalized, "auto", StringComparison.OrdinalIgnoreCase))
        {
            normalized = string.Empty;
        }

        foreach (var comboItem in comboBox.Items.OfType<ComboBoxItem>())
        {
            var label = comboItem.Content?.ToString() ?? string.Empty;
            var tag = comboItem.Tag?.ToString() ?? string.Empty;
            if (string.Equals(normalized, tag, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, label, StringComparison.OrdinalIgnoreCase))
            {
                comboBox.SelectedItem = comboItem;
                comboBox.Text = label;
                return;
            }
        }

        comboBox.Text = normalized;
    }

    /// <summary>
    /// Reads the tag or text, then maps it through the aliases. Typed "Japanese" with no matching
    /// item still gives "ja". BuildTaskModel uses this value for both ReplyLanguage and
    /// VoiceLanguage.
    /// </summary>
    private string GetReplyLanguageCode()
    {
        return NormalizeReplyLanguageCode(ComboTagOrText(ReplyLanguageBox));
    }

    /// <summary>
    /// Compares the normalized code with item tags only, so "jp" becomes "ja" and selects the item
    /// tagged "ja". With no match, the first item is selected.
    /// </summary>
    private void SetReplyLanguageSelection(string? value)
    {
        var normalized = NormalizeReplyLanguageCode(value);
        foreach (var comboItem in ReplyLanguageBox.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(comboItem.Tag?.ToString(), normalized, StringComparison.OrdinalIgnoreCase))
            {
                ReplyLanguageBox.SelectedItem = comboItem;
                ReplyLanguageBox.Text = comboItem.Content?.ToString() ?? string.Empty;
                return;
            }
        }

        ReplyLanguageBox.SelectedIndex = 0;
    }

    /// <summary>
    /// Trims the value, with null becoming empty, so null maps to "auto" through the empty key.
    /// Values not in the alias table come back trimmed.
    /// </summary>
    private static string NormalizeReplyLanguageCode(string? value)
    {
        var normalized = value?.Trim() ?? string.Empty;
        return ReplyLanguageAliases.TryGetValue(normalized, out var code)
            ? code
            : normalized;
    }

    /// <summary>
    /// Selects the item whose Tag matches. Otherwise the normalized name is written into the text,
    /// which is "Balanced" for input that is not recognized.
    /// </summary>
    private void SetProsodySelection(string? value)
    {
        var normalized = NormalizeProsodyMode(value);
        foreach (var comboItem in ProsodyModeBox.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(comboItem.Tag?.ToString(), normalized, StringComparison.OrdinalIgnoreCase))
            {
                ProsodyModeBox.SelectedItem = comboItem;
                return;
            }
        }
        ProsodyModeBox.Text = normalized;
    }

    /// <summary>
    /// Matching is exact and case-sensitive after trimming, so "Off" gives "Off" but "off" gives
    /// "Balanced". Null also gives "Balanced".
    /// </summary>
    private static string NormalizeProsodyMode(string? value)
    {
        return value?.Trim() switch
        {
            "Off" or "关闭优化" => "Off",
            "Expressive" or "增强口语" or "更自然" => "Expressive",
            _ => "Balanced"
        };
    }

    /// <summary>
    /// NaN or infinity gives 1. Other values are clamped to 0.5 to 2, then rounded to one decimal
    /// with halves away from zero: 0.3 becomes 0.5 and 1.25 becomes 1.3.
    /// </summary>
    private static double NormalizeTtsSpeed(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return 1d;
        }
        return Math.Round(Math.Clamp(value, 0.5d, 2d), 1, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Uses the same range, fallback and rounding as NormalizeTtsSpeed.
    /// </summary>
    private static double NormalizeTtsVolume(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return 1d;
        }
        return Math.Round(Math.Clamp(value, 0.5d, 2d), 1, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// NaN or infinity gives 0. Other values are clamped to -12 to 12 and rounded to a whole number
    /// with halves away from zero: 3.5 becomes 4, -3.5 becomes -4 and 15 becomes 12.
    /// </summary>
    private static double NormalizeTtsPitch(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return 0d;
        }
        return Math.Round(Math.Clamp(value, -12d, 12d), 0, MidpointRounding.AwayFromZero);
    }

    private static void PopulateMonitorHostFields(LegacyTaskMonitorSettings monitor)
    {
        if (Uri.TryCreate(monitor.WebSocketUrl, UriKind.Absolute, out var uri))
        {
            monitor.MonitorHost = uri.Host;
            monitor.MonitorPort = uri.Port > 0 ? uri.Port : 9527;
        }
    }

    /// <summary>
    /// Uses int.TryParse, which allows surrounding whitespace, so " 30 " gives 30. Values such as
    /// "12.5", an empty string or null give the fallback.
    /// </summary>
    private static int ParseInt(string text, int fallback)
    {
        return int.TryParse(text, out var value) ? value : fallback;
    }

    /// <summary>
    /// Shows at most the first three file names and adds " 等" when the list holds more entries than
    /// the names shown. Five videos give " 预览：a.mp4、b.mp4、c.mp4 等。". An empty list gives an empty
    /// string.
    /// </summary>
    private static string BuildPlaylistPreview(IReadOnlyList<string> playlist)
    {
        if (playlist.Count == 0)
        {
            return string.Empty;
        }

        var preview = playlist.Take(3)
            .Select(Path.GetFileName)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .ToArray();
        if (preview.Length == 0)
        {
            return string.Empty;
        }

        var suffix = playlist.Count > preview.Length ? " 等" : string.Empty;
        return " 预览：" + string.Join("、", preview) + suffix + "。";
    }

    private static bool HasRequiredAudioTranslationSettings(AiGlobalSettingsModel settings)
    {
        return !string.IsNullOrWhiteSpace(settings.GetLlmApiKey()) &&
               !string.IsNullOrWhiteSpace(settings.GetLlmCompatibleBaseUrl()) &&
               !string.IsNullOrWhiteSpace(settings.AliApiKey) &&
               !string.IsNullOrWhiteSpace(settings.OssEndpoint) &&
               !string.IsNullOrWhiteSpace(settings.OssBucket) &&
               !string.IsNullOrWhiteSpace(settings.AccessKeyId) &&
               !string.IsNullOrWhiteSpace(settings.AccessKeySecret);
    }
    /// <summary>
    /// Setting DialogResult to false closes the window and reports cancellation; CreatedTask is
    /// left as it was.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
