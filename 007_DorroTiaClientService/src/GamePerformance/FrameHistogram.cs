/*
 * Summarizes frame intervals in a compact log-linear histogram instead of keeping each sample. Add
 * maps each interval to a page and a bin: page 0 with linear bins for values under 1/128 ms,
 * otherwise a page keyed by the IEEE-754 exponent and a bin from the top 13 mantissa bits. It
 * updates per-bin, per-64-bin-block, per-page and overall counts and sums. Calculate reads
 * quantiles by walking pages in ascending key order and slow-tail FPS by walking them in
 * descending order, using bin midpoints except where whole bins are summed exactly.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using DorroTia.Client.Contracts;

namespace DorroTia.Client.Service.GamePerformance;

internal sealed class FrameHistogram
{
    // Values below 1/128 ms use fixed resolution. Above that, 13 mantissa bits give
    // floating-point buckets with at most 1/16384 relative midpoint error.
    private const int Bits = 13;
    private const int Bins = 1 << Bits, BlockSize = 64;
    /// <summary>
    /// Bin width of the fixed-resolution region, 2^-20 ms; values are replaced by bin midpoints, so
    /// the reported absolute error is half of it.
    /// </summary>
    internal const double QuantumMs = 1D / (1 << 20);
    /// <summary>Maximum relative midpoint error of bins above the fixed-resolution region.</summary>
    internal const double RelativeError = 0.5D / Bins;
    /// <summary>
    /// 8192 quanta of 2^-20 ms gives exactly 1/128 ms, where the linear bins hand over to the
    /// exponent pages.
    /// </summary>
    private const double LinearLimitMs = QuantumMs * Bins;
    private sealed class Page(int exponent)
    {
        internal readonly long[] Counts = new long[Bins], BlockCounts = new long[Bins / BlockSize];
        internal readonly double[] Sums = new double[Bins], BlockSums = new double[Bins / BlockSize];
        internal long Count;
        internal double Sum;
        /// <summary>
        /// For page 0 the midpoint is the linear bin centre. Otherwise the exponent and bin are
        /// rebuilt into the double at the bin's lower edge, and half the bin width,
        /// 2^(exponent-1023-13), is added on top.
        /// </summary>
        internal double Midpoint(int bin) => exponent == 0
            ? (bin + .5D) * QuantumMs
            : BitConverter.Int64BitsToDouble((long)exponent << 52 | (long)bin << 52 - Bits) + Math.ScaleB(1D, exponent - 1023 - Bits - 1);
        internal void Add(int bin, double value)
        {
            Counts[bin]++;
            Sums[bin] += value;
            BlockCounts[bin / BlockSize]++;
            BlockSums[bin / BlockSize] += value;
            Count++;
            Sum += value;
        }
        /// <summary>
        /// Returns the midpoint of the value with zero-based rank inside this page, so rank must be
        /// below Count. Skipping whole 64-bin blocks first bounds the search to at most 128 block
        /// steps and 64 bin steps.
        /// </summary>
        internal double At(long rank)
        {
            int block = 0;
            while (rank >= BlockCounts[block]) rank -= BlockCounts[block++];
            int bin = block * BlockSize;
            while (rank >= Counts[bin]) rank -= Counts[bin++];
            return Midpoint(bin);
        }
        /// <summary>
        /// Sums the largest count values in this page by scanning from the top. Whole blocks and
        /// whole bins add their exact sums, and only a partly taken bin falls back to take times
        /// its midpoint.
        /// </summary>
        internal double Tail(long count)
        {
            double sum = 0;
            for (int block = BlockCounts.Length - 1; block >= 0 && count > 0; block--)
                if (count >= BlockCounts[block])
                {
                    count -= BlockCounts[block];
                    sum += BlockSums[block];
                }
                else
                    for (int bin = (block + 1) * BlockSize - 1; bin >= block * BlockSize && count > 0; bin--)
                    {
                        long take = Math.Min(count, Counts[bin]);
                        sum += take == Counts[bin] ? Sums[bin] : take * Midpoint(bin);
                        count -= take;
                    }
            return sum;
        }
    }
    private readonly SortedDictionary<int, Page> pages = new();
    private long count, dropped;
    private bool unknownDrops;
    private double sum, minimum = double.PositiveInfinity, maximum;
    /// <summary>
    /// For positive doubles the raw exponent bits exceed 0 and grow with the value, so page keys
    /// sort in value order.
    /// </summary>
    internal void Add(RecordedFrame frame)
    {
        double value = frame.IntervalMs;
        int exponent, bin;
        if (value < LinearLimitMs)
        {
            exponent = 0;
            bin = (int)(value / QuantumMs);
        }
        else
        {
            long bits = BitConverter.DoubleToInt64Bits(value);
            exponent = (int)(bits >> 52);
            bin = (int)(bits >> 52 - Bits & Bins - 1);
        }
        // Pages are created on first use, so memory grows with the number of distinct exponents
        // seen rather than with the frame count.
        if (!pages.TryGetValue(exponent, out var page)) pages[exponent] = page = new(exponent);
        page.Add(bin, value);
        count++;
        sum += value;
        minimum = Math.Min(minimum, value);
        maximum = Math.Max(maximum, value);
        // A single frame with unknown drop state makes the reported dropped count null instead of
        // an undercount.
        if (frame.Dropped == null) unknownDrops = true;
        else if (frame.Dropped == true) dropped++;
    }
    /// <summary>
    /// Walks pages in SortedDictionary order, which matches value order, subtracting each page's
    /// count until the rank falls inside one. Throws when rank is not below the total count.
    /// </summary>
    private double At(long rank)
    {
        foreach (var page in pages.Values)
        {
            if (rank < page.Count) return page.At(rank);
            rank -= page.Count;
        }
        throw new InvalidOperationException("HISTOGRAM_RANK_UNAVAILABLE");
    }
    /// <summary>
    /// Interpolates between neighbouring ranks. For example, with 1000 frames and q = .99, rank
    /// 989.01 gives At(989) plus 0.01 of the gap to At(990).
    /// </summary>
    private double Quantile(double q)
    {
        double rank = (count - 1) * q;
        long lower = (long)Math.Floor(rank), upper = (long)Math.Ceiling(rank);
        double a = At(lower), b = At(upper);
        return a + (b - a) * (rank - lower);
    }
    /// <summary>
    /// Average FPS of the slowest ceil(count*fraction) frames, computed as 1000 times that frame
    /// count over their total duration. For example, 150 frames at .01 take the 2 longest; whole
    /// top pages add exact sums and the first partial page defers to Page.Tail.
    /// </summary>
    private double Tail(double fraction)
    {
        long requested = (long)Math.Ceiling(count * fraction), needed = requested;
        double duration = 0;
        foreach (var page in pages.Values.Reverse())
        {
            if (needed >= page.Count)
            {
                needed -= page.Count;
                duration += page.Sum;
            }
            else
            {
                duration += page.Tail(needed);
                break;
            }
            if (needed == 0) break;
        }
        return 1000D * requested / duration;
    }
    internal FrameStatistics Calculate()
    {
        // The 100 and 1000 frame minimums ensure the 1% or 0.1% tail holds at least one frame.
        // Minimum FPS comes from the longest interval.
        double? p99 = count < 100 ? null : Quantile(.99), p999 = count < 1000 ? null : Quantile(.999);
        return new(count, sum, count == 0 ? null : 1000D * count / sum,
            count == 0 ? null : sum / count, p99, p999, p99 is > 0 ? 1000 / p99 : null, p999 is > 0 ? 1000 / p999 : null,
            count < 100 ? null : Tail(.01), count < 1000 ? null : Tail(.001), count == 0 || unknownDrops ? null : dropped)
        { MinimumFps = count == 0 ? null : 1000D / maximum, MaximumFps = count == 0 ? null : 1000D / minimum, DistributionRelativeError = RelativeError, DistributionAbsoluteErrorMs = QuantumMs / 2 };
    }
}
