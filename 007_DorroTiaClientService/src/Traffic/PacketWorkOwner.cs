/*
 * Keeps a memory-budgeted set of packet works, grouped by original tuple into flows, and hands
 * them out to consumers. TryOwn charges estimated memory against a limit and copies the packet.
 * Queue puts each work either on one shared direct list or on its flow's own queue, then raises
 * Ready. Take pops direct work in FIFO order, or walks ready flows round-robin with optional
 * per-flow burst pacing, so at most one work per flow is in flight. Release undoes the charge,
 * clears references, and either re-readies the flow or drops it once it has no owners; one lock
 * guards all state.
 */
using System.Runtime.CompilerServices;
using DorroTia.Client.Service.Runtime;

namespace DorroTia.Client.Service.Traffic;

internal sealed class PacketWorkOwner
{
    /// <summary>
    /// Measures the managed bytes allocated on the current thread by one call of the factory. The
    /// first call is a warm-up, so one-time lazy allocations are left out of the measured second
    /// call.
    /// </summary>
    private static long AllocationSize(Func<object> create)
    {
        GC.KeepAlive(create());
        var before = GC.GetAllocatedBytesForCurrentThread();
        var value = create();
        var allocated = GC.GetAllocatedBytesForCurrentThread() - before;
        GC.KeepAlive(value);
        return allocated;
    }

    /// <summary>
    /// Rounds up to a multiple of 8, since + binds tighter than &amp;. For example, 13 becomes 20
    /// &amp; -8, which is 16.
    /// </summary>
    private static long Align(long n) => n + 7 & -8;
    private static readonly long WorkBytes = AllocationSize(static () => new PacketWork());
    private static readonly long FlowBytes = AllocationSize(static () => new PacketFlow());
    private static readonly long ResultBytes = AllocationSize(static () => AdmissionResult.Pending(default, "AwaitingAuthority"));
    /// <summary>
    /// Per-array overhead: the size of an 8-byte array minus its 8 payload bytes.
    /// </summary>
    private static readonly long ArrayHeader = AllocationSize(static () => new byte[8]) - 8;
    /// <summary>
    /// Baseline cost of an owner: an empty dictionary, the lock object (new() here is object), and
    /// the owner instance itself.
    /// </summary>
    private static readonly long FixedBytes = AllocationSize(static () => new Dictionary<OriginalPacketTuple, PacketFlow>()) +
        AllocationSize(static () => new()) + AllocationSize(static () => RuntimeHelpers.GetUninitializedObject(typeof(PacketWorkOwner)));
    private readonly long limit;
    private readonly TimeProvider clock;
    private readonly int pacingBurstBytes;
    private readonly long intervalTicks;
    private readonly object gate = new();
    private Dictionary<OriginalPacketTuple, PacketFlow> flows = new();
    private PacketFlow? readyHead, readyTail;
    private PacketWork? directHead, directTail;
    /// <summary>
    /// The running charge, which starts at FixedBytes. dictionaryBytes is the measured storage of
    /// the dictionary's current arrays and is part of bytes.
    /// </summary>
    private long bytes, dictionaryBytes;
    private int count, readyFlows;
    private bool draining;
    /// <summary>
    /// Fields laid out as hash, next index, key and value, so that its size approximates one
    /// dictionary entry slot for growth estimates.
    /// </summary>
    private struct DictionaryEntryLayout
    {
        internal uint Hash;
        internal int Next;
        internal OriginalPacketTuple Key;
        internal PacketFlow? Value;
    }

    internal PacketWorkOwner(long maxBytes, TimeProvider? timeProvider = null, int pacingBurst = 0,
        TimeSpan? interval = null)
    {
        limit = maxBytes;
        bytes = FixedBytes;
        clock = timeProvider ?? TimeProvider.System;
        pacingBurstBytes = pacingBurst;
        // Converts the interval into timestamp ticks, rounding up; the default is 1 ms. With a
        // frequency of 10,000,000 this gives 10,000 ticks.
        intervalTicks = (long)Math.Ceiling((interval ?? TimeSpan.FromMilliseconds(1)).TotalSeconds * clock.TimestampFrequency);
    }

    internal void BeginDrain()
    {
        lock (gate) draining = true;
    }

    internal void IncludePumpStorage(long allocatedBytes)
    {
        lock (gate) bytes += allocatedBytes;
    }

    internal int Count
    {
        get
        {
            lock (gate) return count;
        }
    }

    internal long Bytes
    {
        get
        {
            lock (gate) return bytes;
        }
    }

    internal int PendingCount(TransportProtocol protocol)
    {
        lock (gate)
            return flows.Values.Count(
                flow => flow.Pending != null && flow.Tuple.Protocol == protocol);
    }

    internal bool HasPending(OriginalPacketTuple tuple)
    {
        lock (gate)
            return flows.TryGetValue(tuple, out var flow) && flow.Pending != null;
    }

    internal PacketWork? GetPending(OriginalPacketTuple tuple)
    {
        lock (gate) return flows.GetValueOrDefault(tuple)?.Pending;
    }

    internal bool HasDirectWork(OriginalPacketTuple tuple)
    {
        lock (gate) return flows.TryGetValue(tuple, out var flow) && flow.DirectOwners != 0;
    }

    /// <summary>
    /// Prefers the flow's in-flight work and falls back to the head of its queue.
    /// </summary>
    internal bool TryGetQueuedIdentity(OriginalPacketTuple tuple, out ConnectionIdentity identity)
    {
        lock (gate)
        {
            var flow = flows.GetValueOrDefault(tuple);
            var candidate = flow?.Current ?? flow?.Head;
            if (candidate?.Admission.CandidateIdentity is { } found)
            {
                identity = found;
                return true;
            }
            identity = default;
            return false;
        }
    }

    /// <summary>
    /// Ensures there is room for one more flow before Add, so dictionary growth is charged to the
    /// budget. EnsureCapacity(0) only reports the current capacity. Growth reserves an estimate for
    /// two arrays at twice the requested slots, then swaps in the measured allocation. For example,
    /// with a delta of 500, a previous dictionaryBytes of 0 and an actual of 300, bytes rises by
    /// 500 and then falls by 200, for a net charge of 300.
    /// </summary>
    private bool GrowIndexLocked()
    {
        var capacity = flows.EnsureCapacity(0);
        if (flows.Count < capacity) return true;
        var next = int.Max(3, checked(capacity * 2));
        var delta = ArrayHeader * 2 + (long)(next * 2) *
            (Unsafe.SizeOf<DictionaryEntryLayout>() + 4);
        // Written as bytes > limit - delta so that bytes + delta is never computed.
        if (bytes > limit - delta) return false;
        bytes += delta;
        var allocated = GC.GetAllocatedBytesForCurrentThread();
        try
        {
            flows.EnsureCapacity(next);
            var actual = GC.GetAllocatedBytesForCurrentThread() - allocated;
            bytes -= delta + dictionaryBytes - actual;
            dictionaryBytes = actual;
            return true;
        }
        catch
        {
            // Drops the reservation if growth throws.
            bytes -= delta;
            throw;
        }
    }

    /// <summary>
    /// Returns false without side effects when the charge would exceed the limit. The charge is the
    /// work object, one admission result (two when the admission is pending), the aligned copied
    /// packet, and a new flow when this tuple has none yet.
    /// </summary>
    internal bool TryOwn(AdmissionResult admission, ReadOnlySpan<byte> payload, WinDivertAddress address,
        CancellationToken cancellation, object? classification = null, bool active = false, bool pace = true)
    {
        lock (gate)
        {
            var created = !flows.TryGetValue(admission.Tuple, out var flow);
            var chargedBytes = WorkBytes + ResultBytes * (admission.IsPending ? 2 : 1) +
                Align(ArrayHeader + payload.Length);
            if (created) chargedBytes += FlowBytes;
            if (bytes > limit - chargedBytes) return false;
            bytes += chargedBytes;
            // A new flow needs a free dictionary slot; if growth would break the limit, the
            // reservation is returned.
            if (created && !GrowIndexLocked()) { bytes -= chargedBytes; return false; }
            try
            {
                var retained = payload.ToArray();
                if (created) { flow = new() { Tuple = admission.Tuple }; flows.Add(admission.Tuple, flow); }
                var work = new PacketWork
                {
                    Admission = admission, Address = address, Flow = flow!, Classification = classification,
                    Cancellation = cancellation, Active = active, PaceEligible = pace && !IsTcpControl(payload),
                    ChargedBytes = chargedBytes - (created ? FlowBytes : 0)
                };
                admission.RetainedPacket = retained;
                admission.Work = work;
                // A work is registered as the flow's pending work only when it is pending and
                // carries a classification.
                if (admission.IsPending && classification != null) flow!.Pending = work;
                flow!.Owners++;
                count++;
                return true;
            }
            catch
            {
                bytes -= chargedBytes;
                if (created) flows.Remove(admission.Tuple);
                throw;
            }
        }
    }

    /// <summary>
    /// Checks an IPv4 packet carrying TCP (protocol 6) for FIN, SYN or RST in the flags byte, found
    /// at offset 13 of the TCP header. With IHL 5 the header is 20 bytes, so the flags are at byte
    /// 33 and the packet must be longer than 33 bytes. Such control packets are never paced.
    /// </summary>
    private static bool IsTcpControl(ReadOnlySpan<byte> packet)
    {
        if (packet.Length < 20 || packet[9] != 6) return false;
        var headerLength = (packet[0] & 0x0F) * 4;
        return headerLength >= 20 && packet.Length > headerLength + 13 && (packet[headerLength + 13] & 7) != 0;
    }

    internal void DetachPending(PacketWork work)
    {
        lock (gate) if (ReferenceEquals(work.Flow.Pending, work)) work.Flow.Pending = null;
    }

    /// <summary>
    /// Queuing ends the work's pending state. Direct-final work goes on the shared direct list and
    /// is counted in DirectOwners. Other work loses its classification, joins its flow's queue, and
    /// may make the flow ready. Ready is raised outside the lock.
    /// </summary>
    internal void Queue(PacketWork work)
    {
        var direct = work.Admission.IsDirectFinal;
        lock (gate)
        {
            var flow = work.Flow;
            if (ReferenceEquals(flow.Pending, work)) flow.Pending = null;
            if (!direct) work.Classification = null;
            if (direct)
            {
                work.QueuedDirect = true;
                flow.DirectOwners++;
                if (directTail == null) directHead = work; else directTail.Next = work;
                directTail = work;
            }
            else
            {
                if (flow.Tail == null) flow.Head = work; else flow.Tail.Next = work;
                flow.Tail = work;
                MarkReadyLocked(flow);
            }
        }
        Ready?.Invoke(direct);
    }

    /// <summary>
    /// Reverses the direct bookkeeping and makes the work pace-eligible. Queue then chooses the
    /// list again from the admission's IsDirectFinal.
    /// </summary>
    internal void RedirectDirect(PacketWork work)
    {
        lock (gate)
        {
            work.QueuedDirect = false;
            work.Flow.DirectOwners--;
            work.PaceEligible = true;
        }
        Queue(work);
    }

    internal event Action<bool>? Ready;

    /// <summary>
    /// A flow joins the ready list only if it is not already listed, has no work in flight, and has
    /// queued work. This serializes each flow's work.
    /// </summary>
    private void MarkReadyLocked(PacketFlow flow)
    {
        if (flow.Ready || flow.InFlight || flow.Head == null) return;
        flow.Ready = true;
        readyFlows++;
        if (readyTail == null) readyHead = flow; else readyTail.ReadyNext = flow;
        readyTail = flow;
    }

    /// <summary>
    /// Direct requests pop the direct list. Otherwise each flow present at the call's start is
    /// visited at most once, because remaining is captured before flows are re-added. When nothing
    /// can be taken, wait is the time until the earliest paced flow becomes eligible.
    /// </summary>
    internal PacketWork? Take(bool direct, out TimeSpan? wait)
    {
        lock (gate)
        {
            wait = null;
            if (direct)
            {
                var work = directHead;
                if (work == null) return null;
                directHead = work.Next;
                if (directHead == null) directTail = null;
                work.Next = null;
                return work;
            }
            var now = clock.GetTimestamp();
            var eligibleAt = long.MaxValue;
            for (var remaining = readyFlows; remaining-- > 0;)
            {
                var flow = readyHead!;
                readyHead = flow.ReadyNext;
                if (readyHead == null) readyTail = null;
                flow.ReadyNext = null;
                flow.Ready = false;
                readyFlows--;
                var work = flow.Head!;
                // Pacing is off while draining, or when the burst size or interval is zero.
                var eligible = !draining && pacingBurstBytes > 0 && intervalTicks > 0 && work.PaceEligible;
                if (eligible && flow.EligibleAt > now)
                {
                    eligibleAt = long.Min(eligibleAt, flow.EligibleAt);
                    // Moves a flow that is still paced to the tail of the ready list, so other
                    // flows get a turn.
                    MarkReadyLocked(flow);
                    continue;
                }
                // InFlight keeps the flow off the ready list until Release.
                flow.InFlight = true;
                flow.Current = work;
                flow.Head = work.Next;
                if (flow.Head == null) flow.Tail = null;
                work.Next = null;
                if (eligible)
                {
                    // Counts the packet bytes sent in a burst. For example, with a burst of 3000
                    // and packets of 1500, the second packet reaches 3000 and sets EligibleAt to
                    // now plus the interval. The first take after that resets the count and starts
                    // a new burst at 1500.
                    if (flow.EligibleAt <= now && flow.BurstBytes >= pacingBurstBytes) flow.BurstBytes = 0;
                    flow.BurstBytes += work.Admission.RetainedPacket!.Length;
                    if (flow.BurstBytes >= pacingBurstBytes) flow.EligibleAt = now + intervalTicks;
                }
                return work;
            }
            if (eligibleAt != long.MaxValue) wait = clock.GetElapsedTime(now, eligibleAt);
            return null;
        }
    }

    /// <summary>
    /// Undoes everything TryOwn and Queue recorded, and clears the work's and admission's
    /// references so the copied packet can be collected. The work must not be used afterwards.
    /// </summary>
    internal void Release(PacketWork work)
    {
        lock (gate)
        {
            var flow = work.Flow;
            if (ReferenceEquals(flow.Pending, work)) flow.Pending = null;
            if (ReferenceEquals(flow.Current, work))
            {
                flow.InFlight = false;
                flow.Current = null;
            }
            bytes -= work.ChargedBytes;
            count--;
            flow.Owners--;
            if (work.QueuedDirect) flow.DirectOwners--;
            work.Admission.Work = null;
            work.Admission.RetainedPacket = null;
            work.Admission = null!;
            work.Flow = null!;
            work.Classification = null;
            work.Next = null;
            work.Cancellation = default;
            if (flow.Owners == 0)
            {
                // Removes the entry only if it is still this flow object. FlowBytes is uncharged
                // in either case.
                if (flows.TryGetValue(flow.Tuple, out var current) && ReferenceEquals(current, flow))
                    flows.Remove(flow.Tuple);
                bytes -= FlowBytes;
            }
            else MarkReadyLocked(flow);
            // An empty index is replaced by a fresh dictionary so the grown arrays are freed, and
            // their measured charge is dropped. The next new flow grows it again.
            if (flows.Count == 0)
            {
                flows = [];
                bytes -= dictionaryBytes;
                dictionaryBytes = 0;
            }
        }
    }

    internal PacketWork? FirstPendingFor(object? classification = null)
    {
        lock (gate)
        {
            foreach (var flow in flows.Values)
            {
                var work = flow.Pending;
                // Classifications are compared by reference.
                if (work != null && (classification == null || work.Classification == classification))
                    return work;
            }
            return null;
        }
    }

    /// <summary>
    /// Matches pending works with the same classification object. For UDP flows it also matches a
    /// ClassificationWork with the same tuple or a UdpBinding that matches the tuple. Returns an
    /// array copied under the lock.
    /// </summary>
    internal PacketWork[] PendingForCompletion(object classification)
    {
        lock (gate)
            return flows.Values
                .Where(flow => flow.Pending is { } work &&
                    (work.Classification == classification ||
                     flow.Tuple.Protocol == TransportProtocol.Udp &&
                     (classification is ClassificationWork binding && binding.Tuple == flow.Tuple ||
                      classification is UdpBinding udpBinding && udpBinding.Matches(flow.Tuple))))
                .Select(static flow => flow.Pending!)
                .ToArray();
    }
}
