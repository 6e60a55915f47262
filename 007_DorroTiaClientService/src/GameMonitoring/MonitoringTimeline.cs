/*
 * Turns a timeline into a summary: one pass counts the points, keeps the first and last, and feeds
 * the statistics accumulator. The points are then thinned to at most about 1200 for display.
 * Reduce enumerates Records again, so the sequence must be readable twice. ForDisplay applies the
 * same thinning to a list that is already in memory.
 */
using DorroTia.Client.Contracts;

namespace DorroTia.Client.Service.GameMonitoring;

internal static class MonitoringTimeline
{
    internal sealed record Summary(
        IReadOnlyList<PerformanceTimelinePoint> Display,
        MonitoringHardwareStatistics Statistics,
        PerformanceTimelinePoint? First,
        PerformanceTimelinePoint? Last);

    internal static Summary Summarize(GamePerformance.JsonlReadPrefix<PerformanceTimelinePoint> timeline)
    {
        var count = 0;
        PerformanceTimelinePoint? first = null;
        PerformanceTimelinePoint? last = null;
        var statistics = new MonitoringStatisticsCalculator.Accumulator();
        foreach (var point in timeline.Records)
        {
            count++;
            first ??= point;
            last = point;
            statistics.Add(point);
        }
        var samples = statistics.Result();
        return new Summary(Reduce(timeline.Records, count, 1200), samples, first, last);
    }

    internal static IReadOnlyList<PerformanceTimelinePoint> ForDisplay(IReadOnlyList<PerformanceTimelinePoint> points, int limit = 1200) =>
        Reduce(points, points.Count, limit);

    /// <summary>
    /// Keeps index 0, then the point at the end of each of limit buckets (the last boundary is
    /// count-1, so the final point survives), plus every point where BreaksAt detects a gap or a
    /// change of source.
    /// </summary>
    private static IReadOnlyList<PerformanceTimelinePoint> Reduce(
        IEnumerable<PerformanceTimelinePoint> points,
        int count,
        int limit)
    {
        if (count <= limit)
        {
            return points.ToArray();
        }
        var reduced = new List<PerformanceTimelinePoint>(limit);
        var bucket = 0;
        var next = 1;
        // The long cast keeps count*next from overflowing int. With count 3000 and limit 1200 the
        // boundaries fall at indices 1, 4, 6 and so on.
        var sample = (int)((long)count * next / limit);
        var previous = (PerformanceTimelinePoint?)null;
        foreach (var point in points)
        {
            if (bucket == 0)
            {
                reduced.Add(point);
            }
            if (bucket == sample - 1)
            {
                // The first boundary sits next to the point kept at index 0, so it is added only
                // on a break. When that boundary is index 0 itself, previous is null, which
                // prevents a duplicate.
                if (next > 1 || (previous is not null && BreaksAt(previous, point)))
                {
                    reduced.Add(point);
                }
                next++;
                sample = (int)((long)next * count / limit);
            }
            else if (previous is not null && BreaksAt(previous, point))
            {
                reduced.Add(point);
            }
            previous = point;
            bucket++;
        }
        return reduced;
    }

    /// <summary>
    /// Only a value that disappears counts, not one that appears. Any change of GPU or frame
    /// identity also counts, so gaps and switches stay visible after thinning.
    /// </summary>
    private static bool BreaksAt(PerformanceTimelinePoint previous, PerformanceTimelinePoint point) =>
        (previous.Fps.HasValue && !point.Fps.HasValue) ||
        (previous.CpuPercent.HasValue && !point.CpuPercent.HasValue) ||
        (previous.GpuPercent.HasValue && !point.GpuPercent.HasValue) ||
        (previous.GpuTemperatureCelsius.HasValue && !point.GpuTemperatureCelsius.HasValue) ||
        (previous.MemoryPercent.HasValue && !point.MemoryPercent.HasValue) ||
        (previous.MemoryUsedBytes.HasValue && !point.MemoryUsedBytes.HasValue) ||
        previous.GpuId != point.GpuId ||
        previous.FrameStream != point.FrameStream ||
        previous.FrameSelectionId != point.FrameSelectionId ||
        previous.FrameCaptureId != point.FrameCaptureId;
}
