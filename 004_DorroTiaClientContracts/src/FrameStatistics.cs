namespace DorroTia.Client.Contracts;

/// <summary>
/// Holds semantic frame-time metrics.
/// </summary>
/// <param name="ValidIntervals">Number of valid non-overlapping present intervals.</param>
/// <param name="CoveredMilliseconds">Exact milliseconds covered by valid intervals.</param>
/// <param name="AverageFps">Average frames per second value.</param>
/// <param name="MeanFrameTimeMs">Mean frame time in milliseconds.</param>
/// <param name="P99FrameTimeMs">P99 frame time in milliseconds.</param>
/// <param name="P999FrameTimeMs">P999 frame time in milliseconds.</param>
/// <param name="Percentile1Fps">1 percent performance percentile in FPS.</param>
/// <param name="Percentile01Fps">0.1 percent performance percentile in FPS.</param>
/// <param name="Low1AverageFps">1 percent low average in FPS.</param>
/// <param name="Low01AverageFps">0.1 percent low average in FPS.</param>
/// <param name="DroppedPresentCount">Number of dropped presents.</param>
public sealed record FrameStatistics(
    long ValidIntervals,
    double CoveredMilliseconds,
    double? AverageFps,
    double? MeanFrameTimeMs,
    double? P99FrameTimeMs,
    double? P999FrameTimeMs,
    double? Percentile1Fps,
    double? Percentile01Fps,
    double? Low1AverageFps,
    double? Low01AverageFps,
    long? DroppedPresentCount)
{
    /// <summary>
    /// Definition of FrameStatistics that shows calculation formats
    /// </summary>
    public const string Definition = "present-intervals-v1-linear-n-minus-1-top-ceiling-tail";

    /// <summary>
    /// Gets the minimum frames per second in measurement.
    /// </summary>
    public double? MinimumFps { get; init; }

    /// <summary>
    /// Gets the maximum frames per second in measurement.
    /// </summary>
    public double? MaximumFps { get; init; }

    /// <summary>
    /// Gets the relative error of the distribution histogram.
    /// </summary>
    public double? DistributionRelativeError { get; init; }

    /// <summary>
    /// Gets the absolute error of the distribution histogram in milliseconds.
    /// </summary>
    public double? DistributionAbsoluteErrorMs { get; init; }

    /// <summary>
    /// Gets the calculation definition version; the histogram version when a
    /// distribution relative error is set, otherwise <see cref="Definition"/>.
    /// </summary>
    public string DefinitionVersion =>
        DistributionRelativeError != null
            ? "present-intervals-v2-binary-histogram-13"
            : Definition;

    /// <summary>
    /// Gets the metric being used for determining results.
    /// </summary>
    public string Metric => "Presented";

    /// <summary>
    /// Checks whether there are enough intervals for a 1 percent sample.
    /// </summary>
    public bool Has1PercentSample => ValidIntervals >= 100;

    /// <summary>
    /// Checks whether there are enough intervals for a 0.1 percent sample.
    /// </summary>
    public bool Has01PercentSample => ValidIntervals >= 1000;
}
