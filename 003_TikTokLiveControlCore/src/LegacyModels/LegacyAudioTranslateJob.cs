/*
 * Holds the state of one audio translation job, plus the result returned for a run. FromConfig
 * seeds a job from a task configuration. Later fields hold the upload location, ASR task and
 * transcript, translated text, TTS output and final file, while Stage records how far the job got.
 * EnsureDefaults turns null strings into empty ones and repairs invalid numbers and timestamps, so
 * it can run on any instance. LegacyAudioTranslateResult reports an outcome through its two
 * factories, Fail and SuccessResult.
 */
namespace TikTokLiveControl.Core.LegacyModels;


public sealed class LegacyAudioTranslateJob
{
    /// <summary>
    /// Defaults to a new GUID in "N" format: 32 hex digits with no hyphens.
    /// </summary>
    public string JobId { get; set; } = Guid.NewGuid().ToString("N");
    public string TaskId { get; set; } = string.Empty;
    public string TaskName { get; set; } = string.Empty;
    public string SourceAudioFile { get; set; } = string.Empty;
    public string AsrModel { get; set; } = string.Empty;
    public string AsrLanguage { get; set; } = string.Empty;
    public string TargetLanguage { get; set; } = string.Empty;
    public string TranslateModel { get; set; } = string.Empty;
    public string TtsModel { get; set; } = string.Empty;
    public string TranslateVoice { get; set; } = string.Empty;
    /// <summary>
    /// Speed and volume start at 1.0. Pitch starts at 0, and EnsureDefaults never touches it, so
    /// zero and negative pitches are kept as given.
    /// </summary>
    public double TranslateSpeed { get; set; } = 1.0;
    public double TranslateVolume { get; set; } = 1.0;
    public double TranslatePitch { get; set; }
    public string ProsodyMode { get; set; } = "Balanced";
    public string OutputDirectory { get; set; } = string.Empty;
    public string OutputAudioFile { get; set; } = string.Empty;
    public string UploadedOssUrl { get; set; } = string.Empty;
    public string OssBucket { get; set; } = string.Empty;
    public string OssObjectKey { get; set; } = string.Empty;
    public string AsrTaskId { get; set; } = string.Empty;
    public string TranscriptText { get; set; } = string.Empty;
    public string TranscriptFile { get; set; } = string.Empty;
    public string AsrRawSummary { get; set; } = string.Empty;
    public string TranslatedText { get; set; } = string.Empty;
    public string TranslatedTextFile { get; set; } = string.Empty;
    public string TranslateRawSummary { get; set; } = string.Empty;
    public string SourceLanguage { get; set; } = string.Empty;
    public string TtsVoiceId { get; set; } = string.Empty;
    public string TtsAudioFile { get; set; } = string.Empty;
    public string TtsRawSummary { get; set; } = string.Empty;
    public string TtsFormat { get; set; } = string.Empty;
    public string FinalAudioFile { get; set; } = string.Empty;
    public string ErrorMessage { get; set; } = string.Empty;
    public string StatusMessage { get; set; } = string.Empty;
    /// <summary>
    /// Starts at the enum's zero value; FromConfig sets Pending explicitly instead of relying on
    /// that.
    /// </summary>
    public LegacyAudioTranslateStage Stage { get; set; }
    /// <summary>
    /// Both timestamps read the local clock at construction. EnsureDefaults replaces them only when
    /// they hold the default value.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.Now;
    public bool ResumeRequested { get; set; }

    /// <summary>
    /// Three stages count as done: OutputReady, GstPushReady and Completed. IsIncomplete is
    /// therefore true for every other stage, failed ones included.
    /// </summary>
    public bool IsCompleted => Stage is LegacyAudioTranslateStage.OutputReady or LegacyAudioTranslateStage.GstPushReady or LegacyAudioTranslateStage.Completed;
    public bool IsIncomplete => !IsCompleted;

    /// <summary>
    /// Idempotent: a second call changes nothing, because every field it touches is already
    /// non-null, positive or non-default after the first call.
    /// </summary>
    public void EnsureDefaults()
    {
        // A blank or whitespace JobId is replaced with a fresh GUID, so every job ends up with a
        // usable id.
        JobId = string.IsNullOrWhiteSpace(JobId) ? Guid.NewGuid().ToString("N") : JobId;
        TaskId ??= string.Empty;
        TaskName ??= string.Empty;
        SourceAudioFile ??= string.Empty;
        AsrModel ??= string.Empty;
        AsrLanguage ??= string.Empty;
        TargetLanguage ??= string.Empty;
        TranslateModel ??= string.Empty;
        TtsModel ??= string.Empty;
        TranslateVoice ??= string.Empty;
        // Zero or negative values fall back to 1.0. For example, 0 and -0.5 both become 1.0, while
        // 1.2 is kept.
        TranslateSpeed = TranslateSpeed <= 0 ? 1.0 : TranslateSpeed;
        TranslateVolume = TranslateVolume <= 0 ? 1.0 : TranslateVolume;
        // Unlike the other strings, which are only fixed when null, ProsodyMode is also reset when
        // it is empty or whitespace.
        ProsodyMode = string.IsNullOrWhiteSpace(ProsodyMode) ? "Balanced" : ProsodyMode;
        OutputDirectory ??= string.Empty;
        OutputAudioFile ??= string.Empty;
        UploadedOssUrl ??= string.Empty;
        OssBucket ??= string.Empty;
        OssObjectKey ??= string.Empty;
        AsrTaskId ??= string.Empty;
        TranscriptText ??= string.Empty;
        TranscriptFile ??= string.Empty;
        AsrRawSummary ??= string.Empty;
        TranslatedText ??= string.Empty;
        TranslatedTextFile ??= string.Empty;
        TranslateRawSummary ??= string.Empty;
        SourceLanguage ??= string.Empty;
        TtsVoiceId ??= string.Empty;
        TtsAudioFile ??= string.Empty;
        TtsRawSummary ??= string.Empty;
        TtsFormat ??= string.Empty;
        FinalAudioFile ??= string.Empty;
        ErrorMessage ??= string.Empty;
        StatusMessage ??= string.Empty;
        if (CreatedAt == default)
        {
            CreatedAt = DateTimeOffset.Now;
        }
        // CreatedAt is settled first, so a missing UpdatedAt copies a real creation time rather
        // than the default.
        if (UpdatedAt == default)
        {
            UpdatedAt = CreatedAt;
        }
    }

    /// <summary>
    /// Copies the audio settings of a task configuration into a new Pending job. A null or
    /// whitespace taskId falls back to config.AccountId.
    /// </summary>
    public static LegacyAudioTranslateJob FromConfig(LegacyTaskConfig config, string? taskId = null)
    {
        // Normalizes the caller's config object in place before any of its Audio values are read.
        config.EnsureDefaults();
        var job = new LegacyAudioTranslateJob
        {
            TaskId = string.IsNullOrWhiteSpace(taskId) ? config.AccountId : taskId!,
            TaskName = config.TaskName,
            SourceAudioFile = config.Audio.MaterialAudioFile,
            AsrModel = config.Audio.AsrModel,
            AsrLanguage = config.Audio.AsrLanguage,
            TargetLanguage = config.Audio.TargetLanguage,
            TranslateModel = config.Audio.TranslateModel,
            TtsModel = config.Audio.TtsModel,
            TranslateVoice = config.Audio.TranslateVoice,
            TranslateSpeed = config.Audio.TranslateSpeed,
            TranslateVolume = config.Audio.TranslateVolume,
            TranslatePitch = config.Audio.TranslatePitch,
            ProsodyMode = config.Audio.TranslationProsodyMode,
            OutputDirectory = Path.Combine("data", "translated-audio"),
            Stage = LegacyAudioTranslateStage.Pending
        };
        // Runs again because the initializer may have copied nulls or non-positive speed and
        // volume from the config.
        job.EnsureDefaults();
        return job;
    }
}

public sealed class LegacyAudioTranslateResult
{
    public bool Success { get; init; }
    public LegacyAudioTranslateStage Stage { get; init; }
    public string Message { get; init; } = string.Empty;
    public string JobPath { get; init; } = string.Empty;
    public string OutputAudioFile { get; init; } = string.Empty;
    public string TranscriptFile { get; init; } = string.Empty;
    public string TranscriptText { get; init; } = string.Empty;
    public string TranslatedTextFile { get; init; } = string.Empty;
    public string TranslatedText { get; init; } = string.Empty;
    public string FinalAudioFile { get; init; } = string.Empty;
    public bool CanResume { get; init; }
    public LegacyAudioTranslateJob? Job { get; init; }

    /// <summary>
    /// Builds a failed result. Output, transcript and translation fields stay empty; CanResume is
    /// false unless the caller passes true.
    /// </summary>
    public static LegacyAudioTranslateResult Fail(LegacyAudioTranslateStage stage, string message, string jobPath = "", LegacyAudioTranslateJob? job = null, bool canResume = false)
        => new()
        {
            Success = false,
            Stage = stage,
            Message = message,
            JobPath = jobPath,
            Job = job,
            CanResume = canResume
        };

    /// <summary>
    /// Builds a successful result. CanResume is never set here, so it is always false on a success.
    /// </summary>
    public static LegacyAudioTranslateResult SuccessResult(LegacyAudioTranslateStage stage, string message, string jobPath, string outputAudioFile, LegacyAudioTranslateJob job, string transcriptFile = "", string transcriptText = "", string translatedTextFile = "", string translatedText = "", string finalAudioFile = "")
        => new()
        {
            Success = true,
            Stage = stage,
            Message = message,
            JobPath = jobPath,
            OutputAudioFile = outputAudioFile,
            TranscriptFile = transcriptFile,
            TranscriptText = transcriptText,
            TranslatedTextFile = translatedTextFile,
            TranslatedText = translatedText,
            FinalAudioFile = finalAudioFile,
            Job = job
        };
}
