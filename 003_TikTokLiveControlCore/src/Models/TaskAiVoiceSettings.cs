/*
 * Per-task settings for AI voice and AI reply voice: language and speech models, voice selection
 * with speed, volume and pitch, an optional knowledge file capped by a character limit, a system
 * prompt, sampling and token limits, request timeouts and a WebSocket proxy.
 */
namespace TikTokLiveControl.Core.Models;

public sealed class TaskAiVoiceSettings
{
    public bool EnableAiVoice { get; set; }
    public bool EnableAiReplyVoice { get; set; }
    public string LlmModel { get; set; } = "qwen-plus";
    public string TtsModel { get; set; } = "speech-2.8-turbo";
    public string ReplyLanguage { get; set; } = string.Empty;
    public string VoiceLanguage { get; set; } = string.Empty;
    public string VoiceId { get; set; } = string.Empty;
    public double SpeechSpeed { get; set; } = 1.0;
    public double SpeechVolume { get; set; } = 1.0;
    public bool CloneVoice { get; set; }
    public double SpeechPitch { get; set; }
    public string KnowledgeFile { get; set; } = string.Empty;
    /// <summary>
    /// The cap defaults to 6000 characters, and the two timeouts below default to 10000 and 15000.
    /// </summary>
    public int KnowledgeBaseMaxChars { get; set; } = 6000;
    public string SystemPrompt { get; set; } = string.Empty;
    public double Temperature { get; set; } = 0.7;
    public int MaxTokens { get; set; } = 1024;
    public int TtsTimeoutMs { get; set; } = 10000;
    public int LlmTimeoutMs { get; set; } = 15000;
    public string WsProxy { get; set; } = string.Empty;
    public bool KeepAlivePreview { get; set; }
    public bool ReadProductInfo { get; set; }
}
