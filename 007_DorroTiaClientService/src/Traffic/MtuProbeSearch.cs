
/*
 * Measures, for each direction of a probe channel, the largest outer IPv4 packet size that is
 * confirmed, and returns both results as an MtuMeasurement. MeasureAsync runs uplink (1) and
 * downlink (2) at the same time. Each direction first reads an optional cache and otherwise runs
 * DirectionAsync. DirectionAsync checks a 256-byte baseline, then a start size and its neighbours,
 * and then narrows the range by search, with each probe waiting as long as a per-direction
 * ResponseTiming allows. Sizes of at least 1000 that were not rejected are saved back to the cache
 * with the clock's time.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace DorroTia.Client.Service.Traffic;

internal readonly record struct MtuMeasurement(
    int? UplinkOuterIpv4,
    int? DownlinkOuterIpv4,
    bool SizeRejectedBelowMinimum = false,
    bool UplinkCached = false,
    bool DownlinkCached = false)
{
    internal bool HasBothDirections =>
        UplinkOuterIpv4 is not null && DownlinkOuterIpv4 is not null;
    /// <summary>
    /// An explicit size rejection takes precedence; otherwise both directions must reach 1000, so a
    /// null direction, or uplink 1400 with downlink 900, gives the incomplete code.
    /// </summary>
    internal string? StartupFailure =>
        SizeRejectedBelowMinimum ? "MTU_ACCESS_UNSUPPORTED" :
        UplinkOuterIpv4 is >= 1000 &&
        DownlinkOuterIpv4 is >= 1000 ? null :
        "MTU_MEASUREMENT_INCOMPLETE";

    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("MtuMeasurement");
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("UplinkOuterIpv4 = ");
        builder.Append(UplinkOuterIpv4.ToString());
        builder.Append(", DownlinkOuterIpv4 = ");
        builder.Append(DownlinkOuterIpv4.ToString());
        builder.Append(", SizeRejectedBelowMinimum = ");
        builder.Append(SizeRejectedBelowMinimum.ToString());
        builder.Append(", UplinkCached = ");
        builder.Append(UplinkCached.ToString());
        builder.Append(", DownlinkCached = ");
        builder.Append(DownlinkCached.ToString());
        return true;
    }
}

internal sealed record MtuCachedDirection(int Outer, DateTimeOffset At);

/// <summary>
/// Keeps a smoothed round-trip time and its mean deviation under a lock, so concurrent probes can
/// read Wait and call Observe; a smoothed value of zero means no sample yet.
/// </summary>
internal sealed class ResponseTiming(
    double? routeRttMs = null, TimeSpan? maximum = null)
{
    private readonly TimeSpan? _maximum = maximum;
    private readonly object _gate = new();
    private double _srtt = routeRttMs is > 0 ? routeRttMs.Value : 0;
    private double _variance = routeRttMs is > 0
        ? routeRttMs.Value / 2 : 0;

    internal TimeSpan Wait
    {
        get
        {
            lock (_gate)
            {
                // With no sample the wait is one second. After a sample it is srtt plus four
                // deviations, but never below 200 ms, and then capped by the optional maximum:
                // srtt 45 with deviation 25 gives 145, which is raised to 200 ms.
                var wait = _srtt == 0
                    ? MtuProbeSearch.InitialResponseWait.TotalMilliseconds
                    : Math.Max(
                        MtuProbeSearch.MinimumResponseWait.TotalMilliseconds,
                        _srtt + (4 * _variance));
                return TimeSpan.FromMilliseconds(_maximum is { } maximum
                    ? Math.Min(maximum.TotalMilliseconds, wait)
                    : wait);
            }
        }
    }

    internal void Observe(TimeSpan elapsed)
    {
        lock (_gate)
        {
            var sample = elapsed.TotalMilliseconds;
            if (_srtt == 0)
            {
                _srtt = sample;
                _variance = sample / 2;
                return;
            }
            // Deviation moves a quarter of the way and srtt an eighth toward each sample, with
            // deviation updated first so it uses the old srtt: from 40/20, an 80 ms sample gives
            // deviation (60+40)/4 = 25 and srtt (280+80)/8 = 45.
            _variance = ((3 * _variance) + Math.Abs(_srtt - sample)) / 4;
            _srtt = ((7 * _srtt) + sample) / 8;
        }
    }
}

internal static class MtuProbeSearch
{
    internal static readonly TimeSpan InitialResponseWait =
        TimeSpan.FromSeconds(1);
    internal static readonly TimeSpan MinimumResponseWait =
        TimeSpan.FromMilliseconds(200);
    internal const int MinimumStartOuterIpv4 = 1000;
    internal static async Task<MtuMeasurement> MeasureAsync(
        IMtuProbeChannel channel, int maximum,
        CancellationToken token, IMtuCacheLease? cache = null,
        TimeProvider? clock = null)
    {
        if (maximum is < 256 or > 65535) throw
            new ArgumentOutOfRangeException(nameof(maximum));
        clock ??= TimeProvider.System;
        Task<(int? Value, bool SizeRejected, bool Cached)> Direction(byte direction)
        {
            return Core();
            async Task<(int? Value, bool SizeRejected, bool Cached)> Core()
            {
                token.ThrowIfCancellationRequested();
                var cached = cache?.Read(direction);
                // A cache hit skips probing and is clamped to the current maximum, so a cached
                // 1500 with maximum 1400 reports 1400.
                if (cached is not null)
                {
                    return (
                        Math.Min(cached.Outer, maximum),
                        false,
                        true);
                }
                var result = await DirectionAsync(
                    channel, direction, maximum,
                    cached?.Outer ?? 0, token).ConfigureAwait(false);
                // Only usable sizes are saved: at least 1000 and not rejected. Cancellation is
                // checked again here, so a run cancelled before this point saves nothing.
                if (result.Value is >= MinimumStartOuterIpv4 &&
                    !result.SizeRejected)
                {
                    token.ThrowIfCancellationRequested();
                    cache?.Save(
                        direction,
                        result.Value.Value, clock.GetUtcNow());
                }
                return (result.Value, result.SizeRejected, false);
            }
        }
        // Both directions start before either is awaited, so they probe at the same time; a size
        // rejection in either one marks the whole measurement.
        var up = Direction(1);
        var down = Direction(2);
        await Task.WhenAll(up, down).ConfigureAwait(false);
        return new MtuMeasurement(
            up.Result.Value, down.Result.Value,
            up.Result.SizeRejected || down.Result.SizeRejected,
            up.Result.Cached, down.Result.Cached);
    }

    private static async Task<(int? Value, bool SizeRejected)> DirectionAsync(
        IMtuProbeChannel channel, byte direction, int maximum, int previous,
        CancellationToken token)
    {
        var timing = new ResponseTiming();
        // Only confirmed replies with a positive RTT refine the timing, so silent probes leave
        // later waits unchanged.
        async Task<MtuTrialOutcome> Sample(int size)
        {
            token.ThrowIfCancellationRequested();
            var wait = timing.Wait;
            var trial = await channel.ProbeAsync(
                direction, size, wait, token).ConfigureAwait(false);
            var outcome = trial.Outcome;
            if (outcome is MtuTrialOutcome.Confirmed &&
                trial.Rtt > TimeSpan.Zero)
            {
                timing.Observe(trial.Rtt);
            }
            return outcome;
        }
        // Each size gets up to three attempts, and a confirmation or explicit rejection ends them
        // at once. After each inconclusive attempt above 256, the 256 baseline is observed again;
        // if it is no longer confirmed, null is returned. Three inconclusive attempts give
        // Unknown.
        async Task<MtuTrialOutcome?> Observation(int size)
        {
            const int attempts = 3;
            for (var attempt = 0; attempt < attempts; attempt++)
            {
                var outcome = await Sample(size)
                    .ConfigureAwait(false);
                if (outcome is MtuTrialOutcome.Confirmed or
                    MtuTrialOutcome.SizeRejected)
                {
                    return outcome;
                }
                if (size != 256 &&
                    await Observation(
                        256).ConfigureAwait(false) !=
                    MtuTrialOutcome.Confirmed)
                {
                    return null;
                }
            }
            return MtuTrialOutcome.Unknown;
        }
        // Without a confirmed baseline nothing is measured, and only an explicit rejection sets
        // the flag.
        var first = await Observation(256).ConfigureAwait(false);
        if (first is not MtuTrialOutcome.Confirmed)
            return (null, first == MtuTrialOutcome.SizeRejected);
        if (maximum < MinimumStartOuterIpv4) return (256, false);
        // A previous size within 1000..maximum is tried first; otherwise the search starts at
        // maximum.
        var start = previous >= MinimumStartOuterIpv4 && previous <= maximum
            ? previous : maximum;
        var startResult = await Observation(start).ConfigureAwait(false);
        if (startResult is null) return (256, false);
        var lower = MinimumStartOuterIpv4;
        var upper = maximum;
        var silentUpper = startResult == MtuTrialOutcome.Unknown;
        // On a confirmed start, start+1 and then maximum are probed, so a size that still holds
        // returns within three probes; otherwise the search runs between start+1 and maximum-1.
        if (startResult == MtuTrialOutcome.Confirmed)
        {
            lower = start;
            if (start >= maximum) return (lower, false);
            var next = await Observation(start + 1).ConfigureAwait(false);
            if (next is null) return (null, false);
            if (next != MtuTrialOutcome.Confirmed) return (start, false);
            lower = start + 1;
            if (lower >= maximum) return (lower, false);
            var maximumResult = await Observation(maximum).ConfigureAwait(false);
            if (maximumResult is null) return (null, false);
            if (maximumResult == MtuTrialOutcome.Confirmed) return (maximum, false);
            upper = maximum - 1;
            silentUpper = maximumResult == MtuTrialOutcome.Unknown;
        }
        else
        {
            // On a failed start, 1000 must be confirmed to serve as the lower bound; the search
            // then runs from 1000 up to start-1.
            upper = start - 1;
            if (start == MinimumStartOuterIpv4)
                return (null, startResult == MtuTrialOutcome.SizeRejected);
            var minimum = await Observation(MinimumStartOuterIpv4)
                .ConfigureAwait(false);
            if (minimum != MtuTrialOutcome.Confirmed)
                return (null, minimum == MtuTrialOutcome.SizeRejected);
        }
        // Throughout the loop, lower is confirmed and upper+1 has failed. After a silent failure
        // the candidate steps only a fifth of the gap, rounded up: lower 1000 and upper 1499 give
        // 1100 instead of the midpoint 1250. Both formulas stay above lower and at most upper, so
        // each pass shrinks the range.
        while (lower < upper)
        {
            var candidate = silentUpper
                ? lower + (((upper - lower) + 4) / 5)
                : lower + ((upper - lower + 1) / 2);
            var outcome = await Observation(candidate).ConfigureAwait(false);
            if (outcome is null) return (null, false);
            if (outcome == MtuTrialOutcome.Confirmed) lower = candidate;
            else { upper = candidate - 1; silentUpper = outcome == MtuTrialOutcome.Unknown; }
        }
        return (lower, false);
    }

}
