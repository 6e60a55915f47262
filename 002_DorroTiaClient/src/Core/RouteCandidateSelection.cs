/*
 * Picks a route automatically from server-supplied candidates by pairing each route with a probe
 * window for its entry address, probing those entries, then ranking the routes. AttachHistory
 * builds the measured candidates from the caller's entryHistory dictionary, which it mutates and
 * which carries windows from one call to the next. MeasureAsync calls AttachHistory and then
 * probes one route per distinct in-scope entry with MeasureEntryAsync, unless a caller-supplied
 * probe function replaces it. SelectAutomatic ranks the result. Probe windows are shared between
 * routes and tasks, so each read or record of a window happens under a lock on that window.
 */
using DorroTia.Client.Product.Services;
using System.Net;
using System.Net.Sockets;

namespace DorroTia.Client.Core;

/// <summary>
/// Owns the non-visual part of automatic vantage choice. It exchanges measured
/// route candidates only.
/// </summary>
public static class RouteCandidateSelection
{
    /// <summary>
    /// Only IPv4 addresses count; an unparsable or IPv6 entry yields null, so such routes get a
    /// private empty window and are never probed.
    /// </summary>
    internal static IPAddress? EntryAddress(RouteSelectionCandidate route) =>
        IPAddress.TryParse(route.EntryAddress, out var address)
        && address.AddressFamily == AddressFamily.InterNetwork ? address : null;

    internal static IReadOnlyList<MeasuredRouteCandidate> AttachHistory(
        RouteCandidatesResult response,
        Dictionary<IPAddress, CompletedProbeWindow> entryHistory)
    {
        var routeRegionIds = response.RouteRegionIds ?? Array.Empty<string>();
        // The scope is null for the nearest_single_hop and forced_exit strategies or when no route
        // regions are listed; otherwise it is the union of the related region ids of the listed
        // route regions.
        var scoringRegions = response.DefaultRouteStrategy is "nearest_single_hop" or "forced_exit" || routeRegionIds.Count == 0
            ? null
            : response.Regions
                .Where(region => routeRegionIds.Contains(region.RegionId, StringComparer.Ordinal))
                .SelectMany(region => region.RelatedRegionIds)
                .ToHashSet(StringComparer.Ordinal);
        var currentEntries = new HashSet<IPAddress>();
        var measured = new List<MeasuredRouteCandidate>(response.Routes.Count);
        foreach (var route in response.Routes)
        {
            var address = EntryAddress(route);
            CompletedProbeWindow history;
            if (address is not null)
            {
                currentEntries.Add(address);
                // Routes with the same entry address share one window, so one probe serves them
                // all and the window's samples carry over to later calls.
                if (!entryHistory.TryGetValue(address, out history!))
                    entryHistory[address] = history = new();
            }
            else history = new();
            // A route whose exit lies outside a non-null scope gets preference rank 1, and every
            // other route gets 0; a missing exit region is looked up as an empty string.
            var outsideRegionScope = scoringRegions is not null && !scoringRegions.Contains(route.ExitRegionId ?? "");
            measured.Add(new(route, history, outsideRegionScope ? 1 : 0));
        }

        // The keys are copied with ToArray first because removing entries while enumerating the
        // dictionary's key view would throw.
        foreach (var address in entryHistory.Keys.Where(address => !currentEntries.Contains(address)).ToArray())
        {
            var history = entryHistory[address];
            lock (history)
            {
                // Only windows with no samples are dropped, so an entry absent from this response
                // keeps its window if it has ever been measured.
                if (history.Read().Samples == 0) entryHistory.Remove(address);
            }
        }
        return measured;
    }

    internal static async Task<IReadOnlyList<MeasuredRouteCandidate>> MeasureAsync(
        RouteCandidatesResult response,
        Dictionary<IPAddress, CompletedProbeWindow> entryHistory,
        CancellationToken cancellationToken,
        Func<IPAddress, CompletedProbeWindow, CancellationToken, Task>? measureEntry = null,
        IReadOnlySet<IPAddress>? completedEntries = null,
        bool explicitRegion = false)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var measured = AttachHistory(response, entryHistory);
        // Scope matching compares the raw EntryAddress strings ordinally, not the parsed
        // addresses.
        var scope = (response.EntryAddresses ?? Array.Empty<string>()).ToHashSet(StringComparer.Ordinal);
        var measurable = measured.Where(item => scope.Contains(item.Candidate.EntryAddress ?? ""));
        if (!explicitRegion)
        {
            // With nearest_single_hop, probing narrows to hop-zero routes only when there are
            // some; with any other strategy it narrows to the best preference rank. An explicit
            // region skips both narrowings.
            if (response.DefaultRouteStrategy == "nearest_single_hop"
                && measurable.Any(item => item.Candidate.HopCount == 0))
            {
                measurable = measurable.Where(item => item.Candidate.HopCount == 0);
            }
            else if (response.DefaultRouteStrategy != "nearest_single_hop" && measurable.Any())
            {
                var rank = measurable.Min(item => item.PreferenceRank);
                measurable = measurable.Where(item => item.PreferenceRank == rank);
            }
        }
        // One current entry represents every matching route.
        await Task.WhenAll(measurable
            .Where(item => EntryAddress(item.Candidate) is not null)
            .GroupBy(item => EntryAddress(item.Candidate)!)
            .Select(group => group.First())
            .ToArray()
            .Where(item => completedEntries?.Contains(EntryAddress(item.Candidate)!) != true)
            .Select(item => (measureEntry ?? MeasureEntryAsync)(EntryAddress(item.Candidate)!, item.EntryWindow, cancellationToken))
            ).ConfigureAwait(false);
        // MeasureEntryAsync ends its loop quietly when the token fires, so cancellation is checked
        // again here; the full candidate list is returned, not just the probed subset.
        cancellationToken.ThrowIfCancellationRequested();
        return measured;
    }

    internal static IReadOnlyList<MeasuredRouteCandidate> InEntryScope(
        IReadOnlyList<MeasuredRouteCandidate> candidates,
        IReadOnlySet<string> addresses)
    {
        // When no candidate matches the address set, all candidates are returned, so this filter
        // never empties a non-empty list.
        var scoped = candidates.Where(item => addresses.Contains(item.Candidate.EntryAddress ?? "")).ToArray();
        return scoped.Length == 0 ? candidates : scoped;
    }

    public static MeasuredRouteCandidate? SelectAutomatic(
        IReadOnlyList<MeasuredRouteCandidate> candidates,
        string? strategy = null,
        bool explicitRegion = false)
    {
        if (candidates.Count == 0) return null;
        // For nearest_single_hop, the hop-zero route whose window reports the lowest latency wins
        // outright.
        if (!explicitRegion && strategy == "nearest_single_hop")
        {
            var hopZero = candidates.Where(item => item.Candidate.HopCount == 0).ToArray();
            if (hopZero.Length > 0)
            {
                // Equal measured entries keep the route identity as the tie-breaker.
                var nearby = hopZero
                    .Select(item => { lock (item.EntryWindow) return (item, latency: item.EntryWindow.Read().LatencyMs); })
                    .Where(item => item.latency is not null)
                    .OrderBy(item => item.latency)
                    .ThenBy(item => item.item.Candidate.RouteId, StringComparer.Ordinal)
                    .FirstOrDefault();
                if (nearby.item is not null) return nearby.item;
                // If no hop-zero window has a latency yet, ranking continues over the hop-zero
                // routes alone.
                candidates = hopZero;
            }
        }
        var preferredRank = candidates.Min(item => item.PreferenceRank);
        // Narrowing to the best rank is skipped for nearest_single_hop and for explicit regions,
        // so those rankings see every rank.
        if (!explicitRegion && strategy != "nearest_single_hop")
            candidates = candidates.Where(item => item.PreferenceRank == preferredRank).ToArray();
        var measuredCandidates = candidates
            .Select(route => (route, measured: route.Total, currentQuality: route.CurrentExitQuality))
            .ToArray();
        // When a current exit quality exists, the measured total is combined with that path
        // reading through NetworkReading.Estimate, and the loss fraction is scaled to a
        // percentage; candidates still lacking a latency are dropped.
        var measured = measuredCandidates
            .Select(item => (item.route, reading: item.currentQuality is null
                ? item.measured
                : new NetworkReading(item.measured, new PathReading(
                    item.currentQuality.ScoreRttMs,
                    item.currentQuality.LossRate * 100,
                    0), LocalLinkKind.Unknown).Estimate))
            .Where(item => item.reading.LatencyMs is not null)
            .ToArray();
        // With no latency anywhere, the highest PriorityScore wins, then fewer hops, then the
        // ordinal ids.
        if (measured.Length == 0)
        {
            return candidates
                .OrderByDescending(item => item.Candidate.PriorityScore)
                .ThenBy(item => item.Candidate.HopCount)
                .ThenBy(item => item.Candidate.RouteId, StringComparer.Ordinal)
                .ThenBy(item => item.Candidate.PathId, StringComparer.Ordinal)
                .ThenBy(item => item.Candidate.PathVersion, StringComparer.Ordinal)
                .FirstOrDefault();
        }
        // Score is latency plus 40 per loss percent minus priority, so lower is better; for
        // example 50 ms, 1 % loss and priority 5 give 50 + 40 − 5 = 85.
        var scored = measured
            .Select(item => (item.route, score: item.reading.LatencyMs!.Value
                + 40 * item.reading.LossPercent!.Value
                - item.route.Candidate.PriorityScore))
            .ToArray();
        // Scores within 10 of the best are treated as equal, and fewer hops then decides; with 85
        // at two hops and 93 at one hop, 93 is within 95 and wins.
        var minimumScore = scored.Min(item => item.score);
        return scored
            .Where(item => item.score <= minimumScore + 10)
            .OrderBy(item => item.route.Candidate.HopCount)
            .ThenBy(item => item.score)
            .ThenBy(item => item.route.Candidate.RouteId, StringComparer.Ordinal)
            .ThenBy(item => item.route.Candidate.PathId, StringComparer.Ordinal)
            .ThenBy(item => item.route.Candidate.PathVersion, StringComparer.Ordinal)
            .First().route;
    }

    /// <summary>
    /// Probes TCP and UDP in alternating rounds until each has succeeded once, the probe budget is
    /// spent, or stop is signalled.
    /// </summary>
    internal static async Task MeasureEntryAsync(IPAddress address, CompletedProbeWindow observations, CancellationToken stop)
    {
        var tcp = false;
        var udp = false;
        // The UDP sequence starts at a random 16-bit value and rises once per UDP probe.
        var sequence = (ushort)Random.Shared.Next(ushort.MaxValue + 1);
        for (var probeIx = 0; probeIx < RouteSelectionMeasurement.CandidateSelectionProbes
            && !(tcp && udp)
            && !stop.IsCancellationRequested; probeIx++)
        {
            if (probeIx > 0)
            {
                // Rounds after the first wait a random 25 to 149 ms; cancelling during the wait
                // ends probing without throwing.
                try { await Task.Delay(Random.Shared.Next(25, 150), stop).ConfigureAwait(false); }
                catch (OperationCanceledException) when (stop.IsCancellationRequested)
                {
                    break;
                }
            }
            if (!tcp)
            {
                var latency = await ClientEntryMeasurementStream.MeasureTcpAsync(address, RouteSelectionMeasurement.MeasureAttemptTimeout, stop).ConfigureAwait(false);
                // Every attempt is recorded, including a failure with a null latency, under the
                // window lock because other tasks may read the same window.
                lock (observations) observations.Record(ClientEntryMeasurementStream.TransportKind.Tcp, latency);
                if (latency is not null) tcp = true;
            }
            if (!udp)
            {
                var latency = await EntryUdpProbe.MeasureUdpAsync(
                    address,
                    ClientEntryMeasurementStream.TransportKind.Udp,
                    settings: new UdpMeasurementSettings(RouteSelectionMeasurement.MeasureAttemptTimeout),
                    cancellationToken: stop,
                    sequence: sequence++).ConfigureAwait(false);
                // UDP results are recorded the same way, and a successful UDP probe stops further
                // UDP attempts while TCP may continue.
                lock (observations) observations.Record(ClientEntryMeasurementStream.TransportKind.Udp, latency);
                if (latency is not null) udp = true;
            }
        }
    }
}
