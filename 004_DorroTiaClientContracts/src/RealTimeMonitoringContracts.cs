/*
 * Immutable records hold real-time monitoring data: a hardware telemetry snapshot, a performance
 * timeline point whose extra readings are optional, and an average and maximum with a sample
 * count.
 */
namespace DorroTia.Client.Contracts;

public sealed record HardwareTelemetry(
    DateTimeOffset At,
    double? CpuPercent,
    double? CpuClockMhz,
    long? MemoryUsedBytes,
    long? MemoryTotalBytes,
    IReadOnlyList<GpuTelemetry> Gpus,
    IReadOnlyList<ProcessCpuReading> Processes,
    int? ApplicationCount,
    int? BackgroundCount,
    IReadOnlyList<string> Diagnostics)
{
    /// <summary>
    /// Null unless the total is positive and the used amount is known, which avoids dividing by
    /// zero; for example, 4 GiB used of 16 GiB gives 25.
    /// </summary>
    public double? MemoryPercent => MemoryTotalBytes is > 0 && MemoryUsedBytes is { } used
        ? 100d * used / MemoryTotalBytes.Value
        : null;
}

public sealed record PerformanceTimelinePoint(
    DateTimeOffset At,
    double? Fps,
    double? CpuPercent,
    double? GpuPercent,
    double? MemoryPercent)
{
    /// <summary>
    /// These readings can only be set in an object initializer, and any that the initializer leaves
    /// out stay null.
    /// </summary>
    public string? GpuId { get; init; }
    public double? GpuTemperatureCelsius { get; init; }
    public long? MemoryUsedBytes { get; init; }

    public PerformanceStreamId? FrameStream { get; init; }
    public int? FrameSelectionId { get; init; }
    public Guid? FrameCaptureId { get; init; }

    public double? CpuClockMhz { get; init; }
    public double? GpuClockMhz { get; init; }
    public long? MemoryTotalBytes { get; init; }

    public long? GpuMemoryUsedBytes { get; init; }
    public long? GpuMemoryTotalBytes { get; init; }
}

public sealed record MonitoringValueStatistics(
    double? Average,
    double? Maximum,
    int Samples);
