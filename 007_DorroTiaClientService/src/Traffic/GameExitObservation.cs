/*
 * Collects traffic statistics for each destination within a scope and, when finished, serializes
 * them as a UTF-8 JSON report. Observe reads the IPv4 and TCP or UDP header lengths to find the
 * payload size. Under a lock, it then updates the target keyed by remote address, port and
 * protocol, which keeps separate uplink and downlink counters. Finish marks the observation ended,
 * so later Observe calls are ignored and a second Finish returns null. All reported times are
 * milliseconds since construction.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Linq;
using System.Threading.Channels;

namespace DorroTia.Client.Service.Traffic;

internal sealed class GameExitObservation
{
    private sealed class Direction
    {
        internal long Bytes, Packets, PayloadPackets, LastAt;
        internal long FirstLength, Gaps;
        internal double GapMean, GapM2;
        internal bool VariableLength;
        /// <summary>
        /// Every packet adds to bytes and packets. Only packets with a payload update the gap
        /// statistics and LastAt, using a running mean and sum of squared deviations. For gaps of
        /// 10 then 20, the mean goes 10 then 15, and M2 goes 0 then 10*(20-15) = 50.
        /// </summary>
        internal void Add(int bytes, int payload, long now)
        {
            Bytes += bytes;
            Packets++;
            if (payload <= 0)
                return;
            if (PayloadPackets++ == 0)
                FirstLength = payload;
            else
            {
                // Once any payload length differs from the first, this stays true.
                VariableLength |= FirstLength != payload;
                double gap = now - LastAt;
                var delta = gap - GapMean;
                GapMean += delta / ++Gaps;
                GapM2 += delta * (gap - GapMean);
            }
            LastAt = now;
        }
        /// <summary>
        /// The gap variance (M2/Gaps) exceeds the squared mean, and at least two gaps are needed.
        /// For gaps 10 and 20, 25 is not above 225, so not bursty.
        /// </summary>
        internal bool Bursty => Gaps > 1 && GapM2 / Gaps > GapMean * GapMean;
        /// <summary>
        /// Only exactly equal, positive gaps give M2 of zero.
        /// </summary>
        internal bool Periodic => Gaps > 1 && GapMean > 0 && GapM2 == 0;
    }

    private sealed class Target(long now, SelectionAuthority attribution)
    {
        internal readonly SelectionAuthority Attribution = attribution;
        internal bool MixedAttribution;
        internal readonly Direction Up = new(), Down = new();
        internal readonly long First = now;
        internal long Last = now;

        /// <summary>
        /// Reports "mixed" once any packet's authority differed from the authority seen first.
        /// </summary>
        internal string AttributionName => MixedAttribution ? "mixed" : Attribution switch
        {
            SelectionAuthority.Process => "process",
            SelectionAuthority.Destination => "destination",
            SelectionAuthority.SharedUdp => "shared",
            _ => "unknown"
        };
        /// <summary>
        /// Only process-attributed targets without mixed attribution and with at least one packet
        /// count as related.
        /// </summary>
        internal bool IsRelated =>
            !MixedAttribution && Attribution == SelectionAuthority.Process && (Up.Packets != 0 || Down.Packets != 0);
        /// <summary>
        /// "interactive_candidate" needs payload both ways, varying lengths both ways and at least
        /// one bursty direction. "periodic" needs fixed lengths, each direction with payload
        /// periodic, and at least one periodic direction. Mixed or non-process targets are always
        /// "unknown".
        /// </summary>
        internal string Shape => MixedAttribution || Attribution != SelectionAuthority.Process ? "unknown" :
            Up.PayloadPackets > 0 && Down.PayloadPackets > 0 && Up.VariableLength &&
            Down.VariableLength && (Up.Bursty || Down.Bursty) ? "interactive_candidate" :
            !Up.VariableLength && !Down.VariableLength && ((Up.PayloadPackets == 0 || Up.Periodic) &&
            (Down.PayloadPackets == 0 || Down.Periodic) && (Up.Periodic || Down.Periodic))
            ? "periodic" : "unknown";
    }

    private readonly string scopeId;
    private readonly object gate = new();
    private readonly long started = Stopwatch.GetTimestamp();
    private readonly Dictionary<(uint Remote, ushort Port, TransportProtocol Protocol), Target> targets = new();
    private bool ended;
    internal bool HasRelatedTraffic
    {
        get
        {
            lock (gate)
                return targets.Values.Any(static target => target.IsRelated);
        }
    }
    public GameExitObservation(string scopeId) => this.scopeId = scopeId;

    internal void Observe(
        ConnectionIdentity identity,
        ReadOnlySpan<byte> packet,
        bool outbound)
    {
        // A malformed or short packet that throws while its headers are read is dropped without
        // recording anything.
        try
        {
            var now = Stopwatch.GetTimestamp();
            // The IPv4 header length nibble counts 32-bit words; 5 gives 20 bytes. The TCP data
            // offset is read the same way from byte 12 of the TCP header, while UDP always uses 8.
            var ipLength = (packet[0] & 0x0F) * 4;
            var transportLength = identity.Protocol == TransportProtocol.Udp ? 8 :
                (packet[ipLength + 12] >> 4) * 4;
            var payload = packet.Length - ipLength - transportLength;
            lock (gate)
            {
                if (ended)
                    return;
                var key = (identity.RemoteAddressNbo, identity.RemotePort, identity.Protocol);
                if (!targets.TryGetValue(key, out var target))
                    targets[key] = target = new(now, identity.SelectionAuthority);
                // Attribution is fixed by the first packet, and any later disagreement marks the
                // target as mixed for good.
                target.MixedAttribution |= target.Attribution != identity.SelectionAuthority;
                target.Last = now;
                (outbound ? target.Up : target.Down).Add(packet.Length, payload, now);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException) { }
    }

    /// <summary>
    /// Ends the observation and returns its report: one row per destination (address, port,
    /// protocol, attribution, shape, bytes and packets each way, first and last seen in ms from
    /// the start). Null once already finished.
    /// </summary>
    internal byte[]? Finish(string sessionId, string routeId, string pathId)
    {
        List<object[]> rows;
        long duration;
        lock (gate)
        {
            if (ended) return null;
            ended = true;
            duration = Milliseconds(Stopwatch.GetTimestamp());
            // Rows are built under the lock so no Observe call can change the targets
            // mid-snapshot. The stored address is byte-swapped before conversion to text.
            rows = targets.Select(pair => new object[]
            {
                new System.Net.IPAddress(System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(pair.Key.Remote)).ToString(),
                pair.Key.Port, pair.Key.Protocol.ToString().ToLowerInvariant(), pair.Value.AttributionName, pair.Value.Shape,
                pair.Value.Up.Bytes, pair.Value.Up.Packets, pair.Value.Down.Bytes, pair.Value.Down.Packets,
                Milliseconds(pair.Value.First), Milliseconds(pair.Value.Last)
            }).ToList();
        }
        // Serialization happens outside the lock.
        return Finish((this, sessionId, routeId, pathId), (duration, rows));
    }

    /// <summary>
    /// The elapsed time from construction to the given timestamp, truncated to whole milliseconds.
    /// </summary>
    private long Milliseconds(long timestamp) => (long)Stopwatch.GetElapsedTime(started, timestamp).TotalMilliseconds;

    private byte[] Finish(
        (GameExitObservation Observation, string sessionId, string routeId, string pathId) state,
        (long duration, List<object[]> rows) result) => JsonSerializer.SerializeToUtf8Bytes(
            new
            {
                version = 1,
                scopeId,
                sessionId = state.sessionId,
                routeId = state.routeId,
                pathId = state.pathId,
                durationMs = result.duration,
                destinations = result.rows
            });
}
