/*
 * Numeric codes for the primary audio choice, host command and event kinds, and audio policy
 * states; every member has an explicit value.
 */
namespace TikTokLiveControl.Core.LegacyModels.GstContracts;

/// <summary>
/// ExternalFile and TranslatedFile are the values the routing helpers treat as looped file audio.
/// </summary>
public enum LegacyGstPrimaryAudioSource
{
    VideoOriginal = 0,
    ExternalFile = 1,
    TranslatedFile = 2
}

public enum LegacyGstHostCommandType
{
    PrepareTask = 0,
    Start = 1,
    Stop = 2,
    DisposeTask = 3,
    PlayRandomClip = 4,
    BeginAISession = 5,
    PushAIPcm = 6,
    EndAISession = 7,
    UpdateAudioPolicy = 8,
    Ping = 9
}

public enum LegacyGstHostEventType
{
    HostReady = 0,
    PipelineReady = 1,
    StreamingStarted = 2,
    StreamingStopped = 3,
    RandomClipStarted = 4,
    RandomClipEnded = 5,
    AISessionStarted = 6,
    AISessionEnded = 7,
    Recovering = 8,
    Error = 9,
    Metrics = 10,
    Log = 11,
    Pong = 12
}

public enum LegacyGstAudioPolicyState
{
    Normal = 0,
    RandomExclusive = 1,
    AiActive = 2
}
