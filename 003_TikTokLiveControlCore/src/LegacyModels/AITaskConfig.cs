namespace TikTokLiveControl.Core.LegacyModels;

/// <summary>
/// The older flat AI voice and event-reply block kept in saved tasks. It is read from and written
/// back to the nested LegacyTaskConfig sections, so applying it twice changes nothing.
/// </summary>
public sealed class AITaskConfig
{
    public bool EnableAiVoice { get; set; }
    public bool EnableAiReplyVoice { get; set; }
    public bool EnableVoiceClone { get; set; }
    public bool KeepAlivePreview { get; set; }
    public string LlmModel { get; set; } = "qwen-plus";
    public string TtsModel { get; set; } = "speech-2.8-turbo";
    public string VoiceId { get; set; } = string.Empty;
    public string ReplyLanguage { get; set; } = string.Empty;
    public string VoiceLanguage { get; set; } = string.Empty;
    public double AiSpeed { get; set; } = 1.0;
    public double TtsVolume { get; set; } = 1.0;
    public double TtsPitch { get; set; }
    public string KnowledgeFile { get; set; } = string.Empty;
    public bool ReadProductInfo { get; set; }
    public string SystemPrompt { get; set; } = string.Empty;
    public bool EnableAiEventReply { get; set; }
    public bool EnableCommentReply { get; set; } = true;
    public string CommentPrompt { get; set; } = string.Empty;
    public bool EnableGiftThanks { get; set; } = true;
    public string GiftPrompt { get; set; } = string.Empty;
    public int GiftThresholdDiamond { get; set; }
    public bool EnableFollowWelcome { get; set; } = true;
    public string FollowPrompt { get; set; } = string.Empty;
    public bool EnableShareThanks { get; set; }
    public string SharePrompt { get; set; } = string.Empty;
    public bool EnableEnterWelcome { get; set; }
    public string EnterPrompt { get; set; } = string.Empty;
    public bool EnableLikeThanks { get; set; }
    public string LikePrompt { get; set; } = string.Empty;
    public bool EnableDedup { get; set; } = true;
    public int UserDedupSeconds { get; set; } = 10;

    /// <summary>
    /// A null config gives the defaults.
    /// </summary>
    public static AITaskConfig FromLegacy(LegacyTaskConfig? config)
    {
        var voice = config?.AiVoice ?? new LegacyTaskAiVoiceSettings();
        var reply = config?.EventReply ?? new LegacyTaskEventReplySettings();
        return new AITaskConfig
        {
            EnableAiVoice = voice.EnableAiVoice,
            EnableAiReplyVoice = voice.EnableAiReplyVoice,
            EnableVoiceClone = voice.EnableVoiceClone,
            KeepAlivePreview = voice.KeepAlivePreview,
            LlmModel = voice.LlmModel,
            TtsModel = voice.TtsModel,
            VoiceId = voice.VoiceId,
            ReplyLanguage = voice.ReplyLanguage,
            VoiceLanguage = voice.VoiceLanguage,
            AiSpeed = voice.AiSpeed,
            TtsVolume = voice.TtsVolume,
            TtsPitch = voice.TtsPitch,
            KnowledgeFile = voice.KnowledgeFile,
            ReadProductInfo = voice.ReadProductInfo,
            SystemPrompt = voice.SystemPrompt,
            EnableAiEventReply = reply.EnableAiEventReply,
            EnableCommentReply = reply.EnableCommentReply,
            CommentPrompt = reply.CommentPrompt,
            EnableGiftThanks = reply.EnableGiftThanks,
            GiftPrompt = reply.GiftPrompt,
            GiftThresholdDiamond = reply.GiftThresholdDiamond,
            EnableFollowWelcome = reply.EnableFollowWelcome,
            FollowPrompt = reply.FollowPrompt,
            EnableShareThanks = reply.EnableShareThanks,
            SharePrompt = reply.SharePrompt,
            EnableEnterWelcome = reply.EnableEnterWelcome,
            EnterPrompt = reply.EnterPrompt,
            EnableLikeThanks = reply.EnableLikeThanks,
            LikePrompt = reply.LikePrompt,
            EnableDedup = reply.EnableDedup,
            UserDedupSeconds = reply.UserDedupSeconds
        };
    }

    public void ApplyTo(LegacyTaskConfig config)
    {
        config.AiVoice ??= new LegacyTaskAiVoiceSettings();
        config.EventReply ??= new LegacyTaskEventReplySettings();
        var voice = config.AiVoice;
        voice.EnableAiVoice = EnableAiVoice;
        voice.EnableAiReplyVoice = EnableAiReplyVoice;
        voice.EnableVoiceClone = EnableVoiceClone;
        voice.KeepAlivePreview = KeepAlivePreview;
        voice.LlmModel = LlmModel;
        voice.TtsModel = TtsModel;
        voice.VoiceId = VoiceId;
        voice.ReplyLanguage = ReplyLanguage;
        voice.VoiceLanguage = VoiceLanguage;
        voice.AiSpeed = AiSpeed;
        voice.TtsVolume = TtsVolume;
        voice.TtsPitch = TtsPitch;
        voice.KnowledgeFile = KnowledgeFile;
        voice.ReadProductInfo = ReadProductInfo;
        voice.SystemPrompt = SystemPrompt;
        var reply = config.EventReply;
        reply.EnableAiEventReply = EnableAiEventReply;
        reply.EnableCommentReply = EnableCommentReply;
        reply.CommentPrompt = CommentPrompt;
        reply.EnableGiftThanks = EnableGiftThanks;
        reply.GiftPrompt = GiftPrompt;
        reply.GiftThresholdDiamond = GiftThresholdDiamond;
        reply.EnableFollowWelcome = EnableFollowWelcome;
        reply.FollowPrompt = FollowPrompt;
        reply.EnableShareThanks = EnableShareThanks;
        reply.SharePrompt = SharePrompt;
        reply.EnableEnterWelcome = EnableEnterWelcome;
        reply.EnterPrompt = EnterPrompt;
        reply.EnableLikeThanks = EnableLikeThanks;
        reply.LikePrompt = LikePrompt;
        reply.EnableDedup = EnableDedup;
        reply.UserDedupSeconds = UserDedupSeconds;
    }
}
