/*
 * Holds the data for starting a legacy stream task. An immutable assessment record carries the
 * route plan, the risk level and the CPU and dynamic-task figures before and after a start, along
 * with the verdict, warnings and startup timeouts. A mutable per-task context tracks state,
 * timing, reconnects, source media details and host and FIFO observation counters. Create builds
 * the context from a task model and seeds only its identity, its stream endpoint and an empty
 * reconnect request.
 */
using System;
using System.Collections.Generic;

namespace TikTokLiveControl.Core.LegacyModels
{
    /// <summary>
    /// The eight constructor values also feed Deconstruct, so positional deconstruction yields them
    /// in constructor order. The remaining properties are set only through initializers or
    /// with-expressions. Record equality compares every property, and Warnings is compared by list
    /// reference, not by its contents.
    /// </summary>
    public sealed record LegacyStreamStartAssessment
    {
        public LegacyStreamStartAssessment(
            LegacyStreamRoutePlan RoutePlan,
            LegacyTaskStartRiskLevel RiskLevel,
            double CpuBudget,
            double CurrentCpuWeight,
            double ProjectedCpuWeight,
            int CurrentDynamicTaskCount,
            int ProjectedDynamicTaskCount,
            int DynamicTaskCap)
        {
            // The parameters share the property names, so this. is required here; without it each
            // line would assign a parameter to itself and leave the property at its default.
            this.RoutePlan = RoutePlan;
            this.RiskLevel = RiskLevel;
            this.CpuBudget = CpuBudget;
            this.CurrentCpuWeight = CurrentCpuWeight;
            this.ProjectedCpuWeight = ProjectedCpuWeight;
            this.CurrentDynamicTaskCount = CurrentDynamicTaskCount;
            this.ProjectedDynamicTaskCount = ProjectedDynamicTaskCount;
            this.DynamicTaskCap = DynamicTaskCap;
        }

        public LegacyStreamRoutePlan RoutePlan { get; init; }
        public LegacyTaskStartRiskLevel RiskLevel { get; init; }
        public double CpuBudget { get; init; }
        public double CurrentCpuWeight { get; init; }
        public double ProjectedCpuWeight { get; init; }
        public int CurrentDynamicTaskCount { get; init; }
        public int ProjectedDynamicTaskCount { get; init; }
        public int DynamicTaskCap { get; init; }
        /// <summary>
        /// This defaults to true, so an assessment built through the constructor alone reports that
        /// it can start unless an initializer sets CanStart to false.
        /// </summary>
        public bool CanStart { get; init; } = true;
        public bool RequiresStreamKeyRefresh { get; init; }
        public string ValidationError { get; init; } = string.Empty;
        /// <summary>
        /// This starts as an empty array rather than null, so readers can enumerate Warnings
        /// without a null check.
        /// </summary>
        public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
        public int StartupTotalBudgetSeconds { get; init; }
        public int HostReadyTimeoutSeconds { get; init; }
        public int PipelineReadyTimeoutSeconds { get; init; }
        public int StreamingStartTimeoutSeconds { get; init; }
        public bool LicenseQuotaCheckDeferred { get; init; } = true;
        public string MissingLegacyDetail { get; init; } = string.Empty;

        /// <summary>
        /// Any new constructor parameter needs a matching out parameter here to keep construction
        /// and deconstruction symmetric.
        /// </summary>
        public void Deconstruct(
            out LegacyStreamRoutePlan RoutePlan,
            out LegacyTaskStartRiskLevel RiskLevel,
            out double CpuBudget,
            out double CurrentCpuWeight,
            out double ProjectedCpuWeight,
            out int CurrentDynamicTaskCount,
            out int ProjectedDynamicTaskCount,
            out int DynamicTaskCap)
        {
            RoutePlan = this.RoutePlan;
            RiskLevel = this.RiskLevel;
            CpuBudget = this.CpuBudget;
            CurrentCpuWeight = this.CurrentCpuWeight;
            ProjectedCpuWeight = this.ProjectedCpuWeight;
            CurrentDynamicTaskCount = this.CurrentDynamicTaskCount;
            ProjectedDynamicTaskCount = this.ProjectedDynamicTaskCount;
            DynamicTaskCap = this.DynamicTaskCap;
        }
    }

    /// <summary>
    /// Strings default to empty, while optional times, error details and nested objects default to
    /// null until set.
    /// </summary>
    public sealed class LegacyTaskRuntimeContext
    {
        public string TaskId { get; set; } = string.Empty;
        public string TaskName { get; set; } = string.Empty;
        public LegacyStreamState State { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? LastActiveTime { get; set; }
        public TimeSpan TotalStreamDuration { get; set; }
        public TimeSpan CurrentSessionDuration { get; set; }
        public int ReconnectCount { get; set; }
        public DateTime? LastReconnectTime { get; set; }
        public LegacyStreamInfo? ActiveStreamInfo { get; set; }
        public TimeSpan ResumeBasePosition { get; set; }
        public TimeSpan LastPlaybackPosition { get; set; }
        public TimeSpan MaterialDuration { get; set; }
        public string StatusMessage { get; set; } = string.Empty;
        public string? LastErrorType { get; set; }
        public string? LastErrorMessage { get; set; }
        public string LastStatsSummary { get; set; } = string.Empty;
        public string HealthStatus { get; set; } = string.Empty;
        public string? SourceVideoCodec { get; set; }
        public string? SourceAudioCodec { get; set; }
        public int SourceAudioSampleRate { get; set; }
        public long SourceBitrate { get; set; }
        public int SourceWidth { get; set; }
        public int SourceHeight { get; set; }
        public double SourceFrameRate { get; set; }
        /// <summary>
        /// The source is treated as having audio until it is explicitly set to false.
        /// </summary>
        public bool SourceHasAudio { get; set; } = true;
        public LegacyReconnectRequest? PendingReconnectRequest { get; set; }
        public TikTokLiveControl.Core.LegacyModels.GstContracts.LegacyGstHostMetrics? HostMetrics { get; set; }
        public bool HostStreamingStarted { get; set; }
        public bool ExpectedHostStop { get; set; }
        public int? HealthMonitoredProcessId { get; set; }
        public int FifoObservationAttempts { get; set; }
        public int FifoObservationSuccesses { get; set; }
        public int FifoObservationFailures { get; set; }
        public int LastFifoObservationAttemptNo { get; set; }
        public DateTime? FifoObservationLastUpdateUtc { get; set; }
        public string HostStateMessage { get; set; } = string.Empty;
        public string MissingLegacyDetail { get; set; } = string.Empty;
        public LegacyStreamRoutePlan? RoutePlan { get; set; }
        public LegacyTaskResourceCost? ResourceCost { get; set; }
        public LegacyTaskStartRiskLevel StartRiskLevel { get; set; }
        public bool UserAcceptedRisk { get; set; }
        public bool DynamicDegradedToStatic { get; set; }

        /// <summary>
        /// Passing a null task throws NullReferenceException, because EnsureDefaults is called on
        /// it first. Both normalization calls run on the caller's task object before any field is
        /// read. As a result, Id, Name and the endpoint values are copied after defaults and the
        /// legacy config have been applied.
        /// </summary>
        public static LegacyTaskRuntimeContext Create(TikTokLiveControl.Core.Models.LiveTaskModel task)
        {
            task.EnsureDefaults();
            task.ApplyLegacyConfig();
            // CaptureTime is local time from DateTime.Now. PendingReconnectRequest is non-null
            // right after creation, while State, RoutePlan, ResourceCost and all counters stay at
            // their defaults.
            return new LegacyTaskRuntimeContext
            {
                TaskId = task.Id,
                TaskName = task.Name,
                ActiveStreamInfo = new LegacyStreamInfo
                {
                    RtmpUrl = task.RtmpUrl,
                    StreamKey = task.StreamKey,
                    RoomId = task.RoomId,
                    CaptureTime = DateTime.Now
                },
                PendingReconnectRequest = new LegacyReconnectRequest()
            };
        }
    }
}
