/*
 * Buffers captured packets in per-flow queues and hands them one at a time to a processor,
 * rotating between flows so one busy flow cannot starve the others. A single producer copies each
 * packet in through EnqueueAsync and waits for room when the packet or byte limit is reached. A
 * consumer loop, started by the constructor, picks the next packet and can hold a paced flow for
 * an interval after each burst. It zeroes each copy once that packet is processed. While any IPv4
 * fragment is queued, packets leave strictly in admission order and pacing is suspended; a
 * consumer failure discards and zeroes everything queued, reports the exception type and faults
 * Completion.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Security.Cryptography;
using DorroTia.Client.Service.Runtime;

namespace DorroTia.Client.Service.Traffic;

internal sealed class FairPacketDispatcher
{
    /// <summary>
    /// Sequence is the global admission order; Fragment caches IsFragment so the fragment count can
    /// be decremented without parsing the packet again.
    /// </summary>
    private sealed record Packet(
        byte[] Bytes, WinDivertAddress Address, bool Ready, bool Pace, long Sequence, bool Fragment);

    private sealed class Flow(FlowKey key)
    {
        internal readonly FlowKey Key = key;
        internal readonly Queue<Packet> Packets = [];
        /// <summary>
        /// EligibleAt is in timestamp ticks; BurstBytes counts the bytes sent in the current pacing
        /// burst.
        /// </summary>
        internal long EligibleAt;
        internal int BurstBytes;
    }

    private readonly OutboundQueueOptions options;
    private readonly CapturedPacketProcessor processor;
    private readonly Func<ReadOnlyMemory<byte>, bool> shouldPace;
    private readonly Action<string> onFault;
    private readonly long intervalTicks;
    private readonly Func<long> timestamp;
    private readonly Func<TimeSpan, Task>? delay;
    /// <summary>
    /// gate guards every mutable field below except producerActive, which is claimed with
    /// Interlocked.
    /// </summary>
    private readonly object gate = new();
    private readonly Dictionary<FlowKey, Flow> flows = [];
    private readonly Queue<Flow> rotation = [];
    /// <summary>
    /// Both semaphores have a maximum count of one, so they act as wake-up flags: changed wakes the
    /// consumer, and space wakes a producer waiting for capacity.
    /// </summary>
    private readonly SemaphoreSlim changed = new(0, 1);
    private readonly SemaphoreSlim space = new(0, 1);
    private bool complete;
    private bool draining;
    private int fragments;
    private long sequence;
    private Exception? fault;
    private int producerActive;
    private int waitingProducer;
    private int packets;
    private int bytes;
    private int peakPackets;
    private int peakBytes;

    internal FairPacketDispatcher(
        OutboundQueueOptions options,
        CapturedPacketProcessor processor,
        Func<ReadOnlyMemory<byte>, bool> shouldPace,
        Action<string> onFault,
        Func<long>? timestamp = null,
        Func<TimeSpan, Task>? delay = null)
    {
        options.Validate();
        this.options = options;
        this.processor = processor;
        this.shouldPace = shouldPace;
        this.onFault = onFault;
        this.timestamp = timestamp ?? Stopwatch.GetTimestamp;
        this.delay = delay;
        // Converts the pacing interval to Stopwatch ticks, rounding up; at a frequency of
        // 10,000,000, an interval of 1 ms becomes 10,000 ticks.
        intervalTicks = (long)Math.Ceiling(options.Interval.TotalSeconds * Stopwatch.Frequency);
        Completion = Task.Run(ConsumeAsync);
    }

    internal Task Completion { get; }

    internal OutboundQueueSnapshot Snapshot
    {
        get
        {
            lock (gate)
            {
                return new(packets, bytes, flows.Count, peakPackets, peakBytes, waitingProducer);
            }
        }
    }

    internal async ValueTask EnqueueAsync(
        ReadOnlyMemory<byte> packet, WinDivertAddress address, bool ready, CancellationToken cancellationToken = default)
    {
        if (packet.Length is < 1 or > ushort.MaxValue) throw new ArgumentOutOfRangeException(nameof(packet));
        // A second concurrent caller throws rather than waiting, so at most one producer ever
        // waits on the space semaphore.
        if (Interlocked.CompareExchange(ref producerActive, 1, 0) != 0)
            throw new InvalidOperationException("Only one capture producer may wait for queue capacity.");
        try
        {
            var key = GetFlowKey(packet.Span, address);
            // TCP control packets are never paced, and pacing is off entirely when either the
            // burst size or the interval is zero.
            var pace = options.PacingBurstBytes != 0 && intervalTicks != 0
                && !IsTcpControl(packet.Span) && shouldPace?.Invoke(packet) == true;
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                lock (gate)
                {
                    if (fault != null) throw new InvalidOperationException("Capture dispatcher faulted.", fault);
                    if (complete) throw new InvalidOperationException("Capture dispatcher admission is closed.");
                    // Admits the packet only if both limits still hold after adding it; with
                    // MaxBytes 1000 and 900 bytes queued, a 150-byte packet fails 900 <= 850 and
                    // the producer waits.
                    if (packets < options.MaxPackets && bytes <= options.MaxBytes - packet.Length)
                    {
                        // The copy leaves the caller free to reuse its buffer once this method
                        // returns.
                        var value = new Packet(
                            packet.ToArray(), address, ready, pace, sequence++, IsFragment(packet.Span));
                        if (!flows.TryGetValue(key, out var flow))
                        {
                            flow = new Flow(key);
                            flows.Add(key, flow);
                            rotation.Enqueue(flow);
                        }
                        flow.Packets.Enqueue(value);
                        packets++;
                        if (value.Fragment) fragments++;
                        bytes += packet.Length;
                        peakPackets = Math.Max(peakPackets, packets);
                        peakBytes = Math.Max(peakBytes, bytes);
                        Signal(changed);
                        return;
                    }
                    waitingProducer = 1;
                }
                // The flag is cleared even when the wait is cancelled; after a wake-up the loop
                // checks fault, completion and capacity again.
                try { await space.WaitAsync(cancellationToken).ConfigureAwait(false); }
                finally { lock (gate) waitingProducer = 0; }
            }
        }
        finally
        {
            Volatile.Write(ref producerActive, 0);
        }
    }

    internal void BeginDrain()
    {
        lock (gate)
        {
            // Draining only lifts pacing holds; admission stays open.
            draining = true;
            Signal(changed);
        }
    }

    internal Task CompleteAndDrainAsync()
    {
        lock (gate)
        {
            // Setting complete ends admission, but the consumer still processes everything already
            // queued; the space signal wakes a waiting producer so it throws instead of blocking.
            complete = true;
            draining = true;
            Signal(changed);
            Signal(space);
        }
        return Completion;
    }

    private async Task ConsumeAsync()
    {
        try
        {
            while (true)
            {
                Packet? packet = null;
                Flow? chosen = null;
                var dueTicks = long.MaxValue;
                lock (gate)
                {
                    // The loop ends only once admission is closed and the queue is empty, so a
                    // normal completion still processes every queued packet.
                    if (complete && packets == 0) return;
                    var now = timestamp();
                    var oldest = long.MaxValue;
                    // Each flow's queue is in sequence order, so the smallest head sequence is the
                    // oldest packet overall.
                    if (fragments != 0)
                        foreach (var flow in rotation)
                            if (flow.Packets.Count != 0) oldest = Math.Min(oldest, flow.Packets.Peek().Sequence);
                    // Visits each flow at most once per pass; skipped flows go back to the tail,
                    // and flows found empty leave the rotation.
                    var inspected = rotation.Count;
                    while (inspected-- > 0)
                    {
                        var flow = rotation.Dequeue();
                        if (flow.Packets.Count == 0) continue;
                        var head = flow.Packets.Peek();
                        if (fragments != 0 && head.Sequence != oldest) rotation.Enqueue(flow);
                        else if (!draining && fragments == 0 && head.Pace && flow.EligibleAt > now)
                        {
                            // Records the nearest time a held flow becomes eligible, so the wait
                            // below can end then.
                            dueTicks = Math.Min(dueTicks, flow.EligibleAt - now);
                            rotation.Enqueue(flow);
                        }
                        else
                        {
                            chosen = flow;
                            packet = flow.Packets.Dequeue();
                            // A new burst starts only after the hold has expired and the last
                            // burst reached the limit. With PacingBurstBytes 3000 and 1500-byte
                            // packets, the second packet brings the count to 3000 and holds the
                            // flow for intervalTicks. The next packet after the hold resets the
                            // count to 0 and then adds 1500.
                            if (head.Pace)
                            {
                                if (flow.EligibleAt <= now && flow.BurstBytes >= options.PacingBurstBytes)
                                    flow.BurstBytes = 0;
                                flow.BurstBytes += packet.Bytes.Length;
                                if (flow.BurstBytes >= options.PacingBurstBytes)
                                    flow.EligibleAt = now + intervalTicks;
                            }
                            break;
                        }
                    }
                }
                if (packet == null)
                {
                    // With no timed hold pending, the consumer sleeps until an enqueue or a state
                    // change signals it.
                    if (dueTicks == long.MaxValue)
                        await changed.WaitAsync().ConfigureAwait(false);
                    else
                        await WaitForPacingOrChangeAsync(
                            TimeSpan.FromSeconds(dueTicks / (double)Stopwatch.Frequency))
                        .ConfigureAwait(false);
                    continue;
                }
                try
                {
                    // Packets are processed one at a time and no cancellation token is passed, so
                    // an in-flight packet is not cut short.
                    await processor(packet.Bytes, packet.Address, packet.Ready, CancellationToken.None)
                        .ConfigureAwait(false);
                }
                finally
                {
                    // Runs whether or not processing succeeded.
                    CryptographicOperations.ZeroMemory(packet.Bytes);
                    lock (gate)
                    {
                        packets--;
                        if (packet.Fragment) fragments--;
                        bytes -= packet.Bytes.Length;
                        // The chosen flow left the rotation when it was picked, so adding it back
                        // at the tail lets other flows go before its next packet. An emptied flow
                        // is dropped, which keeps the flow count in Snapshot current.
                        if (chosen!.Packets.Count == 0) flows.Remove(chosen.Key);
                        else rotation.Enqueue(chosen);
                        Signal(space);
                    }
                }
            }
        }
        catch (Exception exception)
        {
            lock (gate)
            {
                // With fault set and complete true, any later or waiting enqueue throws with this
                // exception as its inner exception.
                fault = exception;
                complete = true;
                foreach (var flow in flows.Values)
                    foreach (var packet in flow.Packets)
                        CryptographicOperations.ZeroMemory(packet.Bytes);
                flows.Clear();
                rotation.Clear();
                packets = bytes = fragments = 0;
                Signal(space);
                Signal(changed);
            }
            // Only the exception type name is reported; a failure inside the report is swallowed,
            // so the original exception still faults Completion.
            try { onFault("PacketDispatcherException:" + exception.GetType().Name); }
            catch (Exception reportException) when (
                reportException is not OutOfMemoryException and not StackOverflowException) { }
            throw;
        }
    }

    private async Task WaitForPacingOrChangeAsync(TimeSpan duration)
    {
        // An injected delay replaces the timed wait, and new packets do not end it early.
        if (delay != null)
            await delay(duration).ConfigureAwait(false);
        else
            await changed.WaitAsync(TimeSpan.FromMilliseconds(Math.Max(1, Math.Ceiling(duration.TotalMilliseconds))))
                .ConfigureAwait(false);
    }

    private static void Signal(SemaphoreSlim semaphore)
    {
        // Releasing only at count zero keeps the count at one or less, so repeated signals merge
        // into one pending wake-up.
        if (semaphore.CurrentCount == 0) semaphore.Release();
    }

    /// <summary>
    /// The mask 0x3FFF keeps the more-fragments flag and the 13-bit fragment offset and drops
    /// don't-fragment, so both first and later IPv4 fragments count.
    /// </summary>
    private static bool IsFragment(ReadOnlySpan<byte> packet) =>
        packet.Length >= 20 && packet[0] >> 4 == 4
        && (BinaryPrimitives.ReadUInt16BigEndian(packet[6..8]) & 0x3FFF) != 0;

    /// <summary>
    /// Value equality over all fields lets this serve as the dictionary key.
    /// </summary>
    private readonly record struct FlowKey(
        uint Source, uint Destination, ushort SourcePort, ushort DestinationPort, byte Protocol,
        uint Interface, uint SubInterface);

    private static FlowKey GetFlowKey(ReadOnlySpan<byte> packet, WinDivertAddress address)
    {
        // Non-IPv4 or short packets get zero addresses and ports, so all such packets on one
        // interface pair share a single flow.
        if (packet.Length < 20 || packet[0] >> 4 != 4)
            return new FlowKey(0, 0, 0, 0, 0, address.IfIdx, address.SubIfIdx);
        // IHL is given in 32-bit words; a first byte of 0x45 gives a 20-byte header.
        var header = (packet[0] & 0x0F) * 4;
        var protocol = packet[9];
        // Ports are read only from unfragmented TCP (6) or UDP (17) packets with four bytes past
        // the IP header; otherwise they are zero.
        var transport = (BinaryPrimitives.ReadUInt16BigEndian(packet[6..8]) & 0x3FFF) == 0
            && header >= 20 && packet.Length >= header + 4 && (protocol == 6 || protocol == 17);
        return new FlowKey(
            BinaryPrimitives.ReadUInt32BigEndian(packet[12..16]),
            BinaryPrimitives.ReadUInt32BigEndian(packet[16..20]),
            transport ? BinaryPrimitives.ReadUInt16BigEndian(packet[header..(header + 2)]) : (ushort)0,
            transport ? BinaryPrimitives.ReadUInt16BigEndian(packet[(header + 2)..(header + 4)]) : (ushort)0,
            protocol, address.IfIdx, address.SubIfIdx);
    }

    private static bool IsTcpControl(ReadOnlySpan<byte> packet)
    {
        if (packet.Length < 40 || packet[0] >> 4 != 4 || packet[9] != 6) return false;
        var header = (packet[0] & 0x0F) * 4;
        if (header < 20 || packet.Length < header + 20) return false;
        var tcpHeader = (packet[header + 12] >> 4) * 4;
        // Flag bits 0x07 are FIN, SYN and RST. A segment with no payload after the TCP header also
        // counts, such as a 40-byte pure ACK with IHL 5 and data offset 5.
        return (packet[header + 13] & 0x07) != 0 || (tcpHeader >= 20 && packet.Length <= header + tcpHeader);
    }
}
