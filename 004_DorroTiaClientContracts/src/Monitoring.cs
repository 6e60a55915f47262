/*
 * Immutable records that carry game monitoring results: per-GPU and overall hardware statistics,
 * alerts, a live session's frame statistics and chosen performance stream, and a finished report.
 * The report holds the performance summary, time span, timeline and alerts, with optional hardware
 * details.
 */
using System;
using System.Collections.Generic;

namespace DorroTia.Client.Contracts;

public sealed record MonitoringGpuStatistics(
    string Id,
    MonitoringValueStatistics UsagePercent,
    MonitoringValueStatistics TemperatureCelsius);

/// <summary>
/// One entry per GPU in Gpus; an empty list is allowed.
/// </summary>
public sealed record MonitoringHardwareStatistics(
    MonitoringValueStatistics CpuPercent,
    MonitoringValueStatistics MemoryPercent,
    MonitoringValueStatistics MemoryUsedBytes,
    IReadOnlyList<MonitoringGpuStatistics> Gpus);

public sealed record GameMonitorAlert(
    string Id,
    string Title,
    string Detail,
    DateTimeOffset At);

public sealed record GameMonitoringSession(
    Guid RecordingId,
    Guid SessionId,
    string RecognitionId,
    FrameStatistics Statistics,
    IReadOnlyList<PerformanceStreamId> Streams,
    PerformanceStreamId SelectedStream)
{
    /// <summary>
    /// Optional members stay null unless set in an object initializer.
    /// </summary>
    public string? SelectionReason { get; init; }

    public int? SelectionId { get; init; }

    public Guid? CaptureId { get; init; }
}

public sealed record GameMonitoringReport(
    GamePerformanceReport Performance,
    DateTimeOffset StartedAt,
    DateTimeOffset EndedAt,
    IReadOnlyList<PerformanceTimelinePoint> Timeline,
    IReadOnlyList<GameMonitorAlert> Alerts)
{
    /// <summary>
    /// Each optional member is null unless the producer supplies it.
    /// </summary>
    public MonitoringHardwareStatistics? HardwareStatistics { get; init; }

    public HardwareTelemetry? LastHardware { get; init; }

    public string? LastGpuId { get; init; }

    public long? TimelineBytes { get; init; }
}
