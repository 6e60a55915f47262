namespace DorroTia.Client.Contracts;

/// <summary>
/// Represents a performance stream with frame timing statistics and segments.
/// </summary>
/// <param name="Stream">Performance stream identifier.</param>
/// <param name="Statistics">Frame timing statistics for the stream.</param>
/// <param name="Segments">List of performance segments within the stream.</param>
public sealed record PerformanceStreamReport(
    PerformanceStreamId Stream,
    FrameStatistics Statistics,
    IReadOnlyList<PerformanceSegmentReport> Segments);
