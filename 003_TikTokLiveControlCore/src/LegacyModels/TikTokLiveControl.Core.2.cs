/*
 * Holds the configuration classes for a streaming task, plus the helpers that normalize them and
 * resolve where its video comes from. LegacyTaskConfig is the root object: its EnsureDefaults
 * first replaces any null settings group with a new one, then calls each group's own
 * EnsureDefaults. Each group applies three repair rules: null strings become empty, blank names
 * become a default name, and zero or negative numbers become a default. Many properties are
 * aliases that read and write another property, so both names share one value. LegacyVideoSource
 * checks the chosen video file or folder on disk and builds a playlist, and the GstContracts
 * classes are plain data holders with defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

#region TikTokLiveControl.Core/LegacyModels/LegacyTaskAiVoiceSettings.cs

namespace TikTokLiveControl.Core.LegacyModels
{
    /// <summary>
    /// AI reply and voice settings. Several properties here are aliases over other properties in
    /// this class, so writing either name changes the same stored value.
    /// </summary>
    public sealed class LegacyTaskAiVoiceSettings
    {
        public bool Enabled { get; set; }
        public bool EnableAiReplyVoice { get; set; }
        /// <summary>
        /// Alias of Enabled: setting EnableAiVoice to false also turns Enabled off.
        /// </summary>
        public bool EnableAiVoice
        {
            get => Enabled;
            set => Enabled = value;
        }

        public bool CloneVoice { get; set; }
        /// <summary>
        /// Alias of CloneVoice, with no separate storage.
        /// </summary>
        public bool EnableVoiceClone
        {
            get => CloneVoice;
            set => CloneVoice = value;
        }
        public bool KeepAlivePreview { get; set; }
        /// <summary>
        /// TtsPitch has no initializer, and EnsureDefaults never touches it, so zero and negative
        /// values are kept exactly as set.
        /// </summary>
        public double TtsPitch { get; set; }
        public bool UseProductContext { get; set; }

        /// <summary>
        /// AiSpeed is another name for TtsSpeed, which is declared further down, so the TtsSpeed
        /// repair in EnsureDefaults also covers AiSpeed.
        /// </summary>
        public double AiSpeed
        {
            get => TtsSpeed;
            set => TtsSpeed = value;
        }

        /// <summary>
        /// Alias of KnowledgeBaseFilePath; after EnsureDefaults it is never null.
        /// </summary>
        public string KnowledgeFile
        {
            get => KnowledgeBaseFilePath;
            set => KnowledgeBaseFilePath = value;
        }

        /// <summary>
        /// Alias of UseProductContext.
        /// </summary>
        public bool ReadProductInfo
        {
            get => UseProductContext;
            set => UseProductContext = value;
        }

        /// <summary>
        /// Repairs values in place rather than rejecting them. For example, a TtsSpeed of 0 or -0.5
        /// becomes 1.0, 0.8 stays 0.8, and a LlmModel of "   " becomes the default model name. A
        /// Temperature of exactly 0 is also replaced with 0.7, so zero cannot survive this call.
        /// The boolean flags and TtsPitch are left as they are.
        /// </summary>
        public void EnsureDefaults()
        {
            LlmModel = string.IsNullOrWhiteSpace(LlmModel) ? "qwen-plus" : LlmModel;
            TtsModel = string.IsNullOrWhiteSpace(TtsModel) ? "speech-2.8-turbo" : TtsModel;
            // The ??= operator replaces only null, so a whitespace-only VoiceId or language string
            // stays unchanged.
            VoiceId ??= string.Empty;
            ReplyLanguage ??= string.Empty;
            VoiceLanguage ??= string.Empty;
            TtsSpeed = TtsSpeed <= 0 ? 1.0 : TtsSpeed;
            TtsVolume = TtsVolume <= 0 ? 1.0 : TtsVolume;
            KnowledgeBaseFilePath ??= string.Empty;
            KnowledgeBaseMaxChars = KnowledgeBaseMaxChars <= 0 ? 6000 : KnowledgeBaseMaxChars;
            SystemPrompt ??= string.Empty;
            Temperature = Temperature <= 0 ? 0.7 : Temperature;
            MaxTokens = MaxTokens <= 0 ? 1024 : MaxTokens;
            // Timeouts are in milliseconds; a timeout of 0 or less becomes 10000 for TTS and 15000
            // for the LLM.
            TtsTimeoutMs = TtsTimeoutMs <= 0 ? 10000 : TtsTimeoutMs;
            LlmTimeoutMs = LlmTimeoutMs <= 0 ? 15000 : LlmTimeoutMs;
            WsProxy ??= string.Empty;
        }

        /// <summary>
        /// These initializers match the fallbacks in EnsureDefaults, so a freshly constructed
        /// instance is already in normalized form.
        /// </summary>
        public string LlmModel { get; set; } = "qwen-plus";
        public string TtsModel { get; set; } = "speech-2.8-turbo";
        public string VoiceId { get; set; } = string.Empty;
        public string ReplyLanguage { get; set; } = string.Empty;
        public string VoiceLanguage { get; set; } = string.Empty;
        public double TtsSpeed { get; set; } = 1.0;
        public double TtsVolume { get; set; } = 1.0;
        public string KnowledgeBaseFilePath { get; set; } = string.Empty;
        public int KnowledgeBaseMaxChars { get; set; } = 6000;
        public string SystemPrompt { get; set; } = string.Empty;
        public double Temperature { get; set; } = 0.7;
        public int MaxTokens { get; set; } = 1024;
        public int TtsTimeoutMs { get; set; } = 10000;
        public int LlmTimeoutMs { get; set; } = 15000;
        public string WsProxy { get; set; } = string.Empty;
    }
}
#endregion

#region TikTokLiveControl.Core/LegacyModels/LegacyTaskAudioSettings.cs

namespace TikTokLiveControl.Core.LegacyModels
{
    /// <summary>
    /// Audio source and translation settings. The Translation* properties are the stored values,
    /// and the shorter names further down are aliases over them.
    /// </summary>
    public sealed class LegacyTaskAudioSettings
    {
        /// <summary>
        /// AudioSourceMode is plain text and is not kept in step with UseTranslationPreset. The two
        /// are linked only when EnsureDefaults finds this property blank.
        /// </summary>
        public string AudioSourceMode { get; set; } = "OriginalAudio";
        public bool UseTranslationPreset { get; set; }
        public string TranslationInputMode { get; set; } = "Audio";
        public string TranslationPresetName { get; set; } = string.Empty;

        public string AudioPath { get; set; } = string.Empty;
        public string TranslatedAudioPath { get; set; } = string.Empty;
        public string TranslationAsrModel { get; set; } = "qwen3-asr-flash-filetrans";
        public string TranslationAsrLanguage { get; set; } = string.Empty;
        public string TranslationTargetLanguage { get; set; } = string.Empty;
        public string TranslationLlmModel { get; set; } = "qwen-plus";
        public string TranslationTtsModel { get; set; } = "speech-2.8-turbo";
        public string TranslationVoiceId { get; set; } = string.Empty;
        public double TranslationTtsSpeed { get; set; } = 1.0;
        public double TranslationTtsVolume { get; set; } = 1.0;
        public double TranslationTtsPitch { get; set; }
        public string TranslationProsodyMode { get; set; } = "Balanced";

        /// <summary>
        /// Inverted alias: setting UseOriginalAudio to true stores UseTranslationPreset = false,
        /// and the reverse. AudioSourceMode does not change.
        /// </summary>
        public bool UseOriginalAudio
        {
            get => !UseTranslationPreset;
            set => UseTranslationPreset = !value;
        }

        public string SourceMode
        {
            get => AudioSourceMode;
            set => AudioSourceMode = value;
        }

        public string MaterialAudioFile
        {
            get => AudioPath;
            set => AudioPath = value;
        }

        /// <summary>
        /// AsrModel through TranslatePitch forward to the matching Translation* property, so both
        /// names see the same value and the same EnsureDefaults repair.
        /// </summary>
        public string AsrModel
        {
            get => TranslationAsrModel;
            set => TranslationAsrModel = value;
        }

        public string AsrLanguage
        {
            get => TranslationAsrLanguage;
            set => TranslationAsrLanguage = value;
        }

        public string TargetLanguage
        {
            get => TranslationTargetLanguage;
            set => TranslationTargetLanguage = value;
        }

        public string TranslateModel
        {
            get => TranslationLlmModel;
            set => TranslationLlmModel = value;
        }

        public string TtsModel
        {
            get => TranslationTtsModel;
            set => TranslationTtsModel = value;
        }

        public string TranslateVoice
        {
            get => TranslationVoiceId;
            set => TranslationVoiceId = value;
        }

        public double TranslateSpeed
        {
            get => TranslationTtsSpeed;
            set => TranslationTtsSpeed = value;
        }

        public double TranslateVolume
        {
            get => TranslationTtsVolume;
            set => TranslationTtsVolume = value;
        }

        public double TranslatePitch
        {
            get => TranslationTtsPitch;
            set => TranslationTtsPitch = value;
        }

        /// <summary>
        /// Normalizes in place. When AudioSourceMode is blank, its value comes from the flag: with
        /// UseTranslationPreset true it becomes "TranslationPreset", otherwise "OriginalAudio". A
        /// non-blank mode is kept even if it contradicts the flag.
        /// </summary>
        public void EnsureDefaults()
        {
            AudioSourceMode = string.IsNullOrWhiteSpace(AudioSourceMode)
                ? (UseTranslationPreset ? "TranslationPreset" : "OriginalAudio")
                : AudioSourceMode;
            TranslationInputMode = string.IsNullOrWhiteSpace(TranslationInputMode) ? "Audio" : TranslationInputMode;
            TranslationPresetName ??= string.Empty;
            AudioPath ??= string.Empty;
            TranslatedAudioPath ??= string.Empty;
            TranslationAsrModel = string.IsNullOrWhiteSpace(TranslationAsrModel) ? "qwen3-asr-flash-filetrans" : TranslationAsrModel;
            TranslationAsrLanguage ??= string.Empty;
            TranslationTargetLanguage ??= string.Empty;
            TranslationLlmModel = string.IsNullOrWhiteSpace(TranslationLlmModel) ? "qwen-plus" : TranslationLlmModel;
            TranslationTtsModel = string.IsNullOrWhiteSpace(TranslationTtsModel) ? "speech-2.8-turbo" : TranslationTtsModel;
            TranslationVoiceId ??= string.Empty;
            TranslationTtsSpeed = TranslationTtsSpeed <= 0 ? 1.0 : TranslationTtsSpeed;
            TranslationTtsVolume = TranslationTtsVolume <= 0 ? 1.0 : TranslationTtsVolume;
            // TranslationTtsPitch and UseTranslationPreset are not repaired here; only strings and
            // the positive-only speed and volume values are.
            TranslationProsodyMode = string.IsNullOrWhiteSpace(TranslationProsodyMode) ? "Balanced" : TranslationProsodyMode;
        }
    }
}
#endregion

#region TikTokLiveControl.Core/LegacyModels/LegacyTaskConfig.cs

namespace TikTokLiveControl.Core.LegacyModels
{
    /// <summary>
    /// Root task configuration that groups the five settings objects. Call EnsureDefaults after
    /// loading or building an instance, so that no group is null and every group is normalized.
    /// </summary>
    public sealed class LegacyTaskConfig
    {
        public string TaskName { get; set; } = string.Empty;
        public string AccountId { get; set; } = string.Empty;
        public string AccountName { get; set; } = string.Empty;
        public string TaskRemark { get; set; } = string.Empty;
        /// <summary>
        /// RtmpUrl and StreamKey are only guarded against null; their format is not checked here.
        /// </summary>
        public string RtmpUrl { get; set; } = string.Empty;
        public string StreamKey { get; set; } = string.Empty;
        public string RoomId { get; set; } = string.Empty;
        public LegacyTaskAudioSettings Audio { get; set; } = new();
        public LegacyTaskVideoSettings Video { get; set; } = new();
        public LegacyTaskMonitorSettings Monitor { get; set; } = new();
        public LegacyTaskAiVoiceSettings AiVoice { get; set; } = new();
        public LegacyTaskEventReplySettings EventReply { get; set; } = new();

        /// <summary>
        /// Returns a new config that has already been through EnsureDefaults, so callers never see
        /// null groups or unrepaired values.
        /// </summary>
        public static LegacyTaskConfig CreateDefault()
        {
            var config = new LegacyTaskConfig();
            config.EnsureDefaults();
            return config;
        }

        /// <summary>
        /// Null groups are replaced before the per-group EnsureDefaults calls. Without that
        /// ordering, a group set to null by the caller or a loader would cause a
        /// NullReferenceException below.
        /// </summary>
        public void EnsureDefaults()
        {
            TaskName ??= string.Empty;
            AccountId ??= string.Empty;
            AccountName ??= string.Empty;
            TaskRemark ??= string.Empty;
            RtmpUrl ??= string.Empty;
            StreamKey ??= string.Empty;
            RoomId ??= string.Empty;
            Audio ??= new LegacyTaskAudioSettings();
            Video ??= new LegacyTaskVideoSettings();
            Monitor ??= new LegacyTaskMonitorSettings();
            AiVoice ??= new LegacyTaskAiVoiceSettings();
            EventReply ??= new LegacyTaskEventReplySettings();
            Audio.EnsureDefaults();
            Video.EnsureDefaults();
            Monitor.EnsureDefaults();
            AiVoice.EnsureDefaults();
            EventReply.EnsureDefaults();
        }
    }
}
#endregion

#region TikTokLiveControl.Core/LegacyModels/LegacyTaskEventReplySettings.cs

namespace TikTokLiveControl.Core.LegacyModels
{
    /// <summary>
    /// Settings for replying to live events (comments, gifts, follows, shares, joins, likes). Most
    /// options have a second alias name that reads and writes the same stored property.
    /// </summary>
    public sealed class LegacyTaskEventReplySettings
    {
        /// <summary>
        /// The reply length cap and the queue size must be positive; EnsureDefaults turns 0 or less
        /// into 50 and 10.
        /// </summary>
        public int MaxReplyChars { get; set; } = 50;
        public int MaxQueueSize { get; set; } = 10;
        public bool EnableAiEventReply { get; set; }
        public bool Enabled
        {
            get => EnableAiEventReply;
            set => EnableAiEventReply = value;
        }

        public bool ReplyComments { get; set; } = true;
        public bool EnableCommentReply
        {
            get => ReplyComments;
            set => ReplyComments = value;
        }

        public string CommentHint { get; set; } = string.Empty;
        public string CommentPrompt
        {
            get => CommentHint;
            set => CommentHint = value;
        }

        /// <summary>
        /// Every per-event cooldown is in seconds. EnsureDefaults raises 0 or a negative value to
        /// 30, so a zero cooldown cannot be kept.
        /// </summary>
        public int CommentCooldownSec { get; set; } = 30;
        public bool ReplyGifts { get; set; } = true;
        public bool EnableGiftThanks
        {
            get => ReplyGifts;
            set => ReplyGifts = value;
        }

        public string GiftHint { get; set; } = string.Empty;
        public string GiftPrompt
        {
            get => GiftHint;
            set => GiftHint = value;
        }

        public int GiftCooldownSec { get; set; } = 30;
        /// <summary>
        /// MinGiftDiamonds defaults to 0 and is not repaired by EnsureDefaults, so 0 or a negative
        /// value stays as set. GiftThresholdDiamond below is its alias.
        /// </summary>
        public int MinGiftDiamonds { get; set; }
        public int GiftThresholdDiamond
        {
            get => MinGiftDiamonds;
            set => MinGiftDiamonds = value;
        }

        public bool ReplyFollows { get; set; } = true;
        public bool EnableFollowWelcome
        {
            get => ReplyFollows;
            set => ReplyFollows = value;
        }

        public string FollowHint { get; set; } = string.Empty;
        public string FollowPrompt
        {
            get => FollowHint;
            set => FollowHint = value;
        }

        public int FollowCooldownSec { get; set; } = 30;
        public bool ReplyShares { get; set; }
        public bool EnableShareThanks
        {
            get => ReplyShares;
            set => ReplyShares = value;
        }

        public string ShareHint { get; set; } = string.Empty;
        public string SharePrompt
        {
            get => ShareHint;
            set => ShareHint = value;
        }

        public int ShareCooldownSec { get; set; } = 30;
        public bool ReplyJoins { get; set; }
        public bool EnableEnterWelcome
        {
            get => ReplyJoins;
            set => ReplyJoins = value;
        }

        /// <summary>
        /// JoinMode and LikeMode are plain integers with no defaults or range checks here.
        /// </summary>
        public int JoinMode { get; set; }
        public string JoinHint { get; set; } = string.Empty;
        public string EnterPrompt
        {
            get => JoinHint;
            set => JoinHint = value;
        }

        public int JoinCooldownSec { get; set; } = 30;
        /// <summary>
        /// The join batch size and window must be positive; EnsureDefaults replaces 0 with 5 and
        /// 15.
        /// </summary>
        public int JoinBatchSize { get; set; } = 5;
        public int JoinBatchWindowSec { get; set; } = 15;
        public bool ReplyLikes { get; set; }
        public bool EnableLikeThanks
        {
            get => ReplyLikes;
            set => ReplyLikes = value;
        }

        public int LikeMode { get; set; }
        public string LikeHint { get; set; } = string.Empty;
        public string LikePrompt
        {
            get => LikeHint;
            set => LikeHint = value;
        }

        public int LikeCooldownSec { get; set; } = 30;
        /// <summary>
        /// Unlike MinGiftDiamonds, MinLikeCount is repaired: 0 or -1 becomes 50.
        /// </summary>
        public int MinLikeCount { get; set; } = 50;
        public bool EnableUserDedup { get; set; } = true;
        public bool EnableDedup
        {
            get => EnableUserDedup;
            set => EnableUserDedup = value;
        }

        /// <summary>
        /// UserDedupWindowSec is in seconds, and UserDedupSeconds is its alias. EnsureDefaults
        /// turns a value of 0 or less into 10.
        /// </summary>
        public int UserDedupWindowSec { get; set; } = 10;
        public int UserDedupSeconds
        {
            get => UserDedupWindowSec;
            set => UserDedupWindowSec = value;
        }

        public string ReplyStrategyLabel { get; set; } = "LegacyEventReplyStrategy";

        public void EnsureDefaults()
        {
            MaxReplyChars = MaxReplyChars <= 0 ? 50 : MaxReplyChars;
            MaxQueueSize = MaxQueueSize <= 0 ? 10 : MaxQueueSize;
            CommentHint ??= string.Empty;
            CommentCooldownSec = CommentCooldownSec <= 0 ? 30 : CommentCooldownSec;
            GiftHint ??= string.Empty;
            GiftCooldownSec = GiftCooldownSec <= 0 ? 30 : GiftCooldownSec;
            FollowHint ??= string.Empty;
            FollowCooldownSec = FollowCooldownSec <= 0 ? 30 : FollowCooldownSec;
            ShareHint ??= string.Empty;
            ShareCooldownSec = ShareCooldownSec <= 0 ? 30 : ShareCooldownSec;
            JoinHint ??= string.Empty;
            JoinCooldownSec = JoinCooldownSec <= 0 ? 30 : JoinCooldownSec;
            JoinBatchSize = JoinBatchSize <= 0 ? 5 : JoinBatchSize;
            JoinBatchWindowSec = JoinBatchWindowSec <= 0 ? 15 : JoinBatchWindowSec;
            LikeHint ??= string.Empty;
            LikeCooldownSec = LikeCooldownSec <= 0 ? 30 : LikeCooldownSec;
            MinLikeCount = MinLikeCount <= 0 ? 50 : MinLikeCount;
            UserDedupWindowSec = UserDedupWindowSec <= 0 ? 10 : UserDedupWindowSec;
            ReplyStrategyLabel = string.IsNullOrWhiteSpace(ReplyStrategyLabel) ? "LegacyEventReplyStrategy" : ReplyStrategyLabel;
        }
    }
}
#endregion

#region TikTokLiveControl.Core/LegacyModels/LegacyTaskMonitorSettings.cs

namespace TikTokLiveControl.Core.LegacyModels
{
    /// <summary>
    /// Settings for the realtime monitor connection.
    /// </summary>
    public sealed class LegacyTaskMonitorSettings
    {
        public bool EnableRealtimeWebSocket { get; set; } = true;
        /// <summary>
        /// WebSocketUrl, MonitorHost and MonitorPort are stored separately. Changing the port does
        /// not update the URL, and EnsureDefaults repairs each value on its own.
        /// </summary>
        public string WebSocketUrl { get; set; } = "ws://localhost:9527";
        public string MonitorHost { get; set; } = "localhost";
        public int MonitorPort { get; set; } = 9527;
        public string PreviewRoomId { get; set; } = string.Empty;

        /// <summary>
        /// A blank URL or host, or a port of 0 or less, falls back to the initializer values. A
        /// PreviewRoomId of null becomes empty.
        /// </summary>
        public void EnsureDefaults()
        {
            WebSocketUrl = string.IsNullOrWhiteSpace(WebSocketUrl) ? "ws://localhost:9527" : WebSocketUrl;
            MonitorHost = string.IsNullOrWhiteSpace(MonitorHost) ? "localhost" : MonitorHost;
            MonitorPort = MonitorPort <= 0 ? 9527 : MonitorPort;
            PreviewRoomId ??= string.Empty;
        }
    }
}
#endregion

#region TikTokLiveControl.Core/LegacyModels/LegacyTaskVideoCopyPolicy.cs

namespace TikTokLiveControl.Core.LegacyModels
{
    /// <summary>
    /// Forces a fixed set of output values onto a task's video settings.
    /// </summary>
    public static class LegacyTaskVideoCopyPolicy
    {
        public const int FixedOutputWidth = 0;
        public const int FixedOutputHeight = 0;
        public const double FixedPlaybackSpeed = 1.0;
        public const bool FixedEnableDeduplication = false;
        public const int FixedDeduplicationStrength = 3;
        public const bool FixedEnableVideoCopy = true;

        /// <summary>
        /// Normalizes the whole config first, so config.Video is guaranteed non-null before the
        /// overload that takes the settings runs.
        /// </summary>
        public static void Apply(LegacyTaskConfig config)
        {
            ArgumentNullException.ThrowIfNull(config);
            config.EnsureDefaults();
            Apply(config.Video);
        }

        /// <summary>
        /// Overwrites these six values and ResolutionLabel whatever they were before, and leaves
        /// bitrates, looping, BGM and random audio alone. EnsureDefaults does not change any of the
        /// written values, so they survive a later EnsureDefaults call.
        /// </summary>
        public static void Apply(LegacyTaskVideoSettings settings)
        {
            ArgumentNullException.ThrowIfNull(settings);
            settings.OutputWidth = FixedOutputWidth;
            settings.OutputHeight = FixedOutputHeight;
            settings.PlaybackSpeed = FixedPlaybackSpeed;
            settings.EnableDeduplication = FixedEnableDeduplication;
            settings.DeduplicationStrength = FixedDeduplicationStrength;
            settings.EnableVideoCopy = FixedEnableVideoCopy;
            settings.ResolutionLabel = "SourceCopy";
        }
    }
}
#endregion

#region TikTokLiveControl.Core/LegacyModels/LegacyTaskVideoSettings.cs

namespace TikTokLiveControl.Core.LegacyModels
{
    /// <summary>
    /// Video input and output settings for a task.
    /// </summary>
    public sealed class LegacyTaskVideoSettings
    {
        public string VideoPath { get; set; } = string.Empty;
        /// <summary>
        /// The source mode is stored as text. EnsureDefaults runs it through
        /// LegacyVideoSourceModes.Normalize, so after that call it is always one of the three known
        /// constants.
        /// </summary>
        public string VideoSourceMode { get; set; } = LegacyVideoSourceModes.File;
        public string ResolutionLabel { get; set; } = "SourceCopy";
        public int RetryCount { get; set; } = 3;
        public int VideoBitrateKbps { get; set; } = 2500;
        public int AudioBitrateKbps { get; set; } = 128;
        /// <summary>
        /// OutputWidth and OutputHeight have no initializer and are not repaired by EnsureDefaults.
        /// </summary>
        public int OutputWidth { get; set; }
        public int OutputHeight { get; set; }
        public double PlaybackSpeed { get; set; } = 1.0;
        public bool LoopPlayback { get; set; } = true;
        public bool EnableDeduplication { get; set; }
        public int DeduplicationStrength { get; set; } = 3;
        public bool EnableVideoCopy { get; set; } = true;
        /// <summary>
        /// Alias of EnableVideoCopy.
        /// </summary>
        public bool SourceCopy
        {
            get => EnableVideoCopy;
            set => EnableVideoCopy = value;
        }

        public bool EnableBgm { get; set; }
        public string BgmFilePath { get; set; } = string.Empty;
        public string BackgroundMusicFile
        {
            get => BgmFilePath;
            set => BgmFilePath = value;
        }

        public double BgmVolume { get; set; } = 0.3;
        public bool EnableRandomAudio { get; set; }
        public string RandomAudioDirectory { get; set; } = string.Empty;
        public int RandomAudioIntervalSeconds { get; set; } = 180;

        /// <summary>
        /// Normalizes in place. A VideoSourceMode of "folderloop" becomes "FolderLoop", and
        /// "Folder" or null becomes "File". A RetryCount of 0 becomes 3 and a BgmVolume of 0
        /// becomes 0.3. LoopPlayback, the Enable* flags and the output size are not changed.
        /// </summary>
        public void EnsureDefaults()
        {
            VideoPath ??= string.Empty;
            VideoSourceMode = LegacyVideoSourceModes.Normalize(VideoSourceMode);
            ResolutionLabel = string.IsNullOrWhiteSpace(ResolutionLabel) ? "SourceCopy" : ResolutionLabel;
            RetryCount = RetryCount <= 0 ? 3 : RetryCount;
            VideoBitrateKbps = VideoBitrateKbps <= 0 ? 2500 : VideoBitrateKbps;
            AudioBitrateKbps = AudioBitrateKbps <= 0 ? 128 : AudioBitrateKbps;
            PlaybackSpeed = PlaybackSpeed <= 0 ? 1.0 : PlaybackSpeed;
            DeduplicationStrength = DeduplicationStrength <= 0 ? 3 : DeduplicationStrength;
            BgmFilePath ??= string.Empty;
            BgmVolume = BgmVolume <= 0 ? 0.3 : BgmVolume;
            RandomAudioDirectory ??= string.Empty;
            RandomAudioIntervalSeconds = RandomAudioIntervalSeconds <= 0 ? 180 : RandomAudioIntervalSeconds;
        }
    }
}
#endregion

#region TikTokLiveControl.Core/LegacyModels/LegacyVideoSource.cs

namespace TikTokLiveControl.Core.LegacyModels
{
    /// <summary>
    /// The three accepted video source modes, plus helpers that compare text against them without
    /// regard to case.
    /// </summary>
    public static class LegacyVideoSourceModes
    {
        public const string File = "File";
        public const string FolderLoop = "FolderLoop";
        public const string FolderRandom = "FolderRandom";

        /// <summary>
        /// Matching ignores case, and anything that is not a folder mode, including null and empty
        /// text, maps to File. For example, "FOLDERRANDOM" returns "FolderRandom" and "abc" returns
        /// "File".
        /// </summary>
        public static string Normalize(string value)
        {
            if (string.Equals(value, FolderLoop, StringComparison.OrdinalIgnoreCase))
            {
                return FolderLoop;
            }

            if (string.Equals(value, FolderRandom, StringComparison.OrdinalIgnoreCase))
            {
                return FolderRandom;
            }

            return File;
        }

        /// <summary>
        /// Normalizes first, so "folderloop" counts as a folder mode, and null or unknown text does
        /// not.
        /// </summary>
        public static bool IsFolderMode(string value)
        {
            var mode = Normalize(value);
            return string.Equals(mode, FolderLoop, StringComparison.Ordinal)
                || string.Equals(mode, FolderRandom, StringComparison.Ordinal);
        }

        public static bool IsRandomMode(string value)
        {
            return string.Equals(Normalize(value), FolderRandom, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Result of Resolve. When Success is false, ActiveVideoPath stays empty and Playlist is an
    /// empty array, and only Mode, SourcePath and ErrorMessage are set.
    /// </summary>
    public sealed class LegacyVideoSourceResolution
    {
        public bool Success { get; init; }
        public string Mode { get; init; } = LegacyVideoSourceModes.File;
        public string SourcePath { get; init; } = string.Empty;
        public string ActiveVideoPath { get; init; } = string.Empty;
        public IReadOnlyList<string> Playlist { get; init; } = Array.Empty<string>();
        public string ErrorMessage { get; init; } = string.Empty;
        /// <summary>
        /// Worked out from Mode each time it is read, not stored.
        /// </summary>
        public bool IsFolder => LegacyVideoSourceModes.IsFolderMode(Mode);
    }

    public static class LegacyVideoSource
    {
        /// <summary>
        /// The lookup ignores case, and Path.GetExtension includes the leading dot, so "clip.MP4"
        /// matches ".mp4".
        /// </summary>
        private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".mp4",
            ".mov",
            ".m4v",
            ".mkv",
            ".avi",
            ".flv",
            ".webm",
            ".ts",
            ".m2ts",
            ".mts",
            ".mpeg",
            ".mpg",
            ".3gp",
            ".wmv"
        };

        /// <summary>
        /// This dialog filter lists the same extensions in a separate literal, so changing the set
        /// above does not update it. The format alternates label and pattern, separated by "|".
        /// </summary>
        public static string OpenFileDialogFilter =>
            "视频文件|*.mp4;*.mov;*.m4v;*.mkv;*.avi;*.flv;*.webm;*.ts;*.m2ts;*.mts;*.mpeg;*.mpg;*.3gp;*.wmv|所有文件|*.*";

        /// <summary>
        /// Sorted, comma-separated list of extensions, used in the error message for an empty
        /// folder.
        /// </summary>
        public static string SupportedExtensionsText =>
            string.Join(", ", SupportedExtensions.OrderBy(x => x, StringComparer.OrdinalIgnoreCase));

        /// <summary>
        /// Checks only the extension, not whether the file exists. A path with no extension yields
        /// "" and so is rejected.
        /// </summary>
        public static bool IsSupportedVideoFile(string path)
        {
            return !string.IsNullOrWhiteSpace(path)
                && SupportedExtensions.Contains(Path.GetExtension(path));
        }

        /// <summary>
        /// Scans only the top level of the folder, not subfolders. It returns an empty list when
        /// the folder is blank or missing, rather than throwing. Files are sorted by file name
        /// ignoring case, and the full path breaks ties, such as "a.mp4" and "A.mp4" on a
        /// case-sensitive file system, so the order is stable.
        /// </summary>
        public static IReadOnlyList<string> GetSupportedVideoFiles(string directory)
        {
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
            {
                return Array.Empty<string>();
            }

            return Directory.EnumerateFiles(directory, "*", SearchOption.TopDirectoryOnly)
                .Where(IsSupportedVideoFile)
                .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Resolves a path and mode into a playable source. Steps: normalize the mode, trim the
        /// path (null becomes empty), then reject an empty path. Folder modes need an existing
        /// folder with at least one supported file, and the first file in sorted order becomes
        /// ActiveVideoPath. File mode needs an existing file.
        /// </summary>
        public static LegacyVideoSourceResolution Resolve(string path, string mode)
        {
            var normalizedMode = LegacyVideoSourceModes.Normalize(mode);
            var sourcePath = (path ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(sourcePath))
            {
                return Fail(normalizedMode, sourcePath, "视频素材不能为空。");
            }

            // The mode decides how the path is read, so a file path given with a folder mode fails
            // the Directory.Exists check.
            if (LegacyVideoSourceModes.IsFolderMode(normalizedMode))
            {
                if (!Directory.Exists(sourcePath))
                {
                    return Fail(normalizedMode, sourcePath, $"视频文件夹不存在：{sourcePath}");
                }

                var playlist = GetSupportedVideoFiles(sourcePath);
                if (playlist.Count == 0)
                {
                    return Fail(normalizedMode, sourcePath, $"视频文件夹里没有支持的视频文件。支持格式：{SupportedExtensionsText}");
                }

                // Success in a folder mode: Playlist is the whole sorted list, and ActiveVideoPath
                // is its first entry.
                return new LegacyVideoSourceResolution
                {
                    Mode = normalizedMode,
                    SourcePath = sourcePath,
                    ActiveVideoPath = playlist[0],
                    Playlist = playlist,
                    Success = true
                };
            }

            // File mode checks only that the file exists, not its extension, so an existing file
            // of any type succeeds here.
            if (!File.Exists(sourcePath))
            {
                return Fail(normalizedMode, sourcePath, $"视频文件不存在：{sourcePath}");
            }

            // Success in File mode always gives a one-entry playlist that contains the trimmed
            // path itself.
            return new LegacyVideoSourceResolution
            {
                Mode = LegacyVideoSourceModes.File,
                SourcePath = sourcePath,
                ActiveVideoPath = sourcePath,
                Playlist = new[] { sourcePath },
                Success = true
            };
        }

        /// <summary>
        /// Builds a failed result that keeps the normalized mode and trimmed path, so callers can
        /// show them next to ErrorMessage.
        /// </summary>
        private static LegacyVideoSourceResolution Fail(string mode, string sourcePath, string error)
        {
            return new LegacyVideoSourceResolution
            {
                Mode = mode,
                SourcePath = sourcePath,
                ErrorMessage = error,
                Success = false
            };
        }
    }
}
#endregion

#region TikTokLiveControl.Core/LegacyModels/GstContracts.cs

namespace TikTokLiveControl.Core.LegacyModels.GstContracts
{
    /// <summary>
    /// AI settings as a plain data holder. Unlike LegacyTaskAiVoiceSettings, its model and voice
    /// strings default to empty, and nothing here normalizes them. SampleRate, Channels and
    /// BitsPerSample default to 44100, 2 and 16.
    /// </summary>
    public sealed class LegacyGstAiSpec
    {
        public bool Enabled { get; set; }
        public bool EnableReplyVoice { get; set; }
        public bool UseProductContext { get; set; }
        public int SampleRate { get; set; } = 44100;
        public int Channels { get; set; } = 2;
        public int BitsPerSample { get; set; } = 16;
        public string LlmModel { get; set; } = string.Empty;
        public string TtsModel { get; set; } = string.Empty;
        public string VoiceId { get; set; } = string.Empty;
        public string ReplyLanguage { get; set; } = string.Empty;
        public string VoiceLanguage { get; set; } = string.Empty;
        public string KnowledgeFile { get; set; } = string.Empty;
        public int KnowledgeBaseMaxChars { get; set; } = 6000;
        public string SystemPrompt { get; set; } = string.Empty;
        public double Temperature { get; set; } = 0.7;
        public int MaxTokens { get; set; } = 1024;
        public int TtsTimeoutMs { get; set; } = 10000;
        public int LlmTimeoutMs { get; set; } = 15000;
    }

    /// <summary>
    /// Background music settings as a plain data holder, with Volume defaulting to 0.3.
    /// </summary>
    public sealed class LegacyGstBgmSpec
    {
        public bool Enabled { get; set; }
        public string FilePath { get; set; } = string.Empty;
        public double Volume { get; set; } = 0.3;
    }

    /// <summary>
    /// Random audio settings as a plain data holder. IntervalSeconds defaults to 180, and
    /// ClearQueueOnPlay defaults to false.
    /// </summary>
    public sealed class LegacyGstRandomAudioSpec
    {
        public bool Enabled { get; set; }
        public string Directory { get; set; } = string.Empty;
        public int IntervalSeconds { get; set; } = 180;
        public bool ClearQueueOnPlay { get; set; }
    }

    /// <summary>
    /// Snapshot of host process and output statistics. The byte and frame counters are long, so
    /// large running totals do not overflow an int.
    /// </summary>
    public sealed class LegacyGstHostMetrics
    {
        public string OutputState { get; set; } = string.Empty;
        public int ProcessId { get; set; }
        public double CpuUsagePercent { get; set; }
        public long WorkingSetBytes { get; set; }
        public long PrivateMemoryBytes { get; set; }
        public int ThreadCount { get; set; }
        public int HandleCount { get; set; }
        public long BytesSent { get; set; }
        public double OutputBitrateKbps { get; set; }
        public int ReconnectCount { get; set; }
        public long FramesRendered { get; set; }
        public long FramesDropped { get; set; }
        public long PlaybackPositionMs { get; set; }
        public string LastError { get; set; } = string.Empty;
        /// <summary>
        /// Set to the current UTC time when the object is constructed, not when its other fields
        /// are filled in, unless a caller assigns it again.
        /// </summary>
        public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;
    }
}
#endregion
