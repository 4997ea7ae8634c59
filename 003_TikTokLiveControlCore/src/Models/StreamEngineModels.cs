/*
 * Data carriers for running an external streaming engine process. They cover options for what to
 * launch, where to work and log and where to send output; timestamped log entries tagged with a
 * state and a task id; process details; and a result type. StreamEngineResult's Ok and Fail
 * factories set Success to match, and only Ok can attach process details.
 */
namespace TikTokLiveControl.Core.Models;

public sealed class StreamEngineOptions
{
    public string EngineName { get; set; } = "ffmpeg";
    public string ExecutablePath { get; set; } = string.Empty;
    public string WorkingDirectory { get; set; } = string.Empty;
    public string Arguments { get; set; } = string.Empty;
    public string TaskLogPath { get; set; } = string.Empty;
    public string OutputUrl { get; set; } = string.Empty;
}

public sealed class StreamEngineLogEntry
{
    public StreamEngineState State { get; set; }
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.Now;
    public string TaskId { get; set; } = string.Empty;
    public string Level { get; set; } = "INFO";
    public string Message { get; set; } = string.Empty;
}

public sealed class StreamEngineProcessInfo
{
    public int ProcessId { get; set; }
    public string TaskId { get; set; } = string.Empty;
    public string EngineName { get; set; } = string.Empty;
    public string ExecutablePath { get; set; } = string.Empty;
    public DateTimeOffset StartedAt { get; set; } = DateTimeOffset.Now;
}

public sealed class StreamEngineResult
{
    public bool Success { get; set; }
    public StreamEngineState State { get; set; }
    public string Message { get; set; } = string.Empty;
    public StreamEngineProcessInfo? Process { get; set; }

    /// <summary>
    /// Marks success with the given state and message. Process details are optional and stay null
    /// when they are not passed.
    /// </summary>
    public static StreamEngineResult Ok(StreamEngineState state, string message, StreamEngineProcessInfo? process = null)
    {
        return new StreamEngineResult
        {
            Success = true,
            State = state,
            Message = message,
            Process = process
        };
    }

    /// <summary>
    /// Fail never sets Process, so a failed result always carries a null Process.
    /// </summary>
    public static StreamEngineResult Fail(StreamEngineState state, string message)
    {
        return new StreamEngineResult
        {
            Success = false,
            State = state,
            Message = message
        };
    }
}
