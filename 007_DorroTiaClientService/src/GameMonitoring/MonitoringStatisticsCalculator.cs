/*
 * Builds average and peak statistics for CPU percent, memory percent, memory bytes, and GPU
 * utilization and temperature for each GPU, from timeline points. Calculate runs a whole list
 * through an Accumulator, and callers can also feed an Accumulator one point at a time. Each
 * metric uses a Values instance that drops invalid samples and counts only the ones it accepts.
 */
using DorroTia.Client.Contracts;

namespace DorroTia.Client.Service.GameMonitoring;

internal static class MonitoringStatisticsCalculator
{
    internal static MonitoringHardwareStatistics Calculate(IReadOnlyList<PerformanceTimelinePoint> points)
    {
        var accumulator = new Accumulator();
        foreach (var point in points)
        {
            accumulator.Add(point);
        }
        return accumulator.Result();
    }

    internal sealed class Accumulator
    {
        /// <summary>
        /// Percent metrics reject samples above 100 instead of clamping them, so such samples are
        /// not counted at all.
        /// </summary>
        private readonly Values cpu = new(100);
        private readonly Values memory = new(100);
        private readonly Values memoryBytes = new(double.MaxValue);
        /// <summary>
        /// Keys compare ordinally and are case-sensitive. A point with a blank GpuId still counts
        /// toward the CPU and memory statistics.
        /// </summary>
        private readonly Dictionary<string, (Values Utilization, Values Temperature)> gpus =
            new(StringComparer.Ordinal);

        internal void Add(PerformanceTimelinePoint point)
        {
            cpu.Add(point.CpuPercent);
            memory.Add(point.MemoryPercent);
            memoryBytes.Add(point.MemoryUsedBytes);
            if (!string.IsNullOrWhiteSpace(point.GpuId))
            {
                if (!gpus.TryGetValue(point.GpuId, out var values))
                {
                    // Temperature has no upper bound, only the non-negative and finite checks.
                    values = (new Values(100), new Values());
                    gpus[point.GpuId] = values;
                }
                values.Utilization.Add(point.GpuPercent);
                values.Temperature.Add(point.GpuTemperatureCelsius);
            }
        }

        internal MonitoringHardwareStatistics Result() =>
            new(
                cpu.Result(),
                memory.Result(),
                memoryBytes.Result(),
                gpus.Select(pair => new MonitoringGpuStatistics(
                    pair.Key,
                    pair.Value.Utilization.Result(),
                    pair.Value.Temperature.Result())).ToArray());
    }

    private sealed class Values(double maximum = double.MaxValue)
    {
        private double sum;
        private double peak;
        private int count;

        internal void Add(double? value)
        {
            // The pattern is true for null and NaN, so the check rejects null, negative, NaN,
            // infinite and over-maximum values. Because of this, peak can start at zero.
            if (value is not >= 0 || !double.IsFinite(value.Value) || value > maximum)
            {
                return;
            }
            sum += value.Value;
            peak = Math.Max(peak, value.Value);
            count++;
        }

        /// <summary>
        /// With maximum 100 and inputs 50, 70 and 150, the result is average 60, peak 70 and count
        /// 2. If no value is accepted, average and peak are null.
        /// </summary>
        internal MonitoringValueStatistics Result() =>
            new(count == 0 ? null : sum / count, count == 0 ? null : peak, count);
    }
}
