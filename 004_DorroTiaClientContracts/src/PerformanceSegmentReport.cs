namespace DorroTia.Client.Contracts;

/// <summary>
/// Represents the results of a performance timing segment.
/// </summary>
/// <param name="SegmentId">Unique identifier for the segment.</param>
/// <param name="CaptureId">Unique identifier for the capture session.</param>
/// <param name="Stream">Performance stream identifier.</param>
/// <param name="FirstPresentMs">First present time in milliseconds.</param>
/// <param name="LastPresentMs">Last present time in milliseconds.</param>
/// <param name="EndReason">Reason the segment ended.</param>
/// <param name="Statistics">Frame timing statistics for the segment.</param>
public sealed record PerformanceSegmentReport(
    int SegmentId,
    Guid CaptureId,
    PerformanceStreamId Stream,
    double FirstPresentMs,
    double LastPresentMs,
    string EndReason,
    FrameStatistics Statistics)
{
    /// <summary>
    /// Optional selection identifier, set only through an initializer rather than the positional
    /// constructor; null when not set.
    /// </summary>
    public int? SelectionId { get; init; }

    /// <summary>
    /// Optional text for the selection reason; null when not set.
    /// </summary>
    public string? SelectionReason { get; init; }

    /// <summary>
    /// Set on a stream segment's summary when it is written to the segment archive: the last
    /// present before the segment ended. Null on a selection summary, which is how IncludeSegments
    /// tells the two apart.
    /// </summary>
    public double? SuppressionStart { get; init; }
}
