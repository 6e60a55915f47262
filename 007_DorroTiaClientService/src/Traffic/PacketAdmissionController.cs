/*
 * Decides, for each captured IPv4 TCP or UDP packet, whether it goes direct, becomes a tunnel
 * candidate, fails closed, is dropped, or waits for a classification still in flight. It does this
 * by parsing headers and consulting a shared flow authority table. AdmitPacket runs the strict
 * parse and lookup under one lock. Packets that need ownership are registered with a
 * PacketWorkOwner budget. Pending ones are resolved later by ResolvePendingAuthority, either from
 * the table's ClassificationCompleted event or when a later UDP datagram arrives. Closing stops
 * new candidates, and whichever of the two drain methods runs first detaches all remaining pending
 * work.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using DorroTia.Client.Service.Runtime;

namespace DorroTia.Client.Service.Traffic;

/// <summary>
/// Disposition, identity and reason can change after construction: SelectSharedUdp rewrites a
/// result in place, and ResolvePendingAuthority replaces a pending result with a new one.
/// </summary>
public sealed class AdmissionResult
{
    public AdmissionDisposition Disposition { get; private set; }
    public OriginalPacketTuple Tuple { get; }
    public ConnectionIdentity? CandidateIdentity { get; private set; }
    /// <summary>
    /// During resolution this reference is moved from the pending result to its replacement and
    /// cleared on the old one, so only the replacement holds the bytes afterwards.
    /// </summary>
    public byte[]? RetainedPacket { get; internal set; }
    public string Reason { get; private set; }

    /// <summary>
    /// Set on the resolved result and cleared on the superseded pending one, so exactly one result
    /// points at the owned work.
    /// </summary>
    internal PacketWork? Work { get; set; }
    internal IReadOnlyList<byte[]> AdditionalPackets { get; set; } = Array.Empty<byte[]>();
    public bool IsTunnelCandidate => Disposition == AdmissionDisposition.TunnelCandidate;
    public bool IsDirectFinal => Disposition == AdmissionDisposition.DirectFinal;
    public bool IsFailClosedSelected => Disposition == AdmissionDisposition.FailClosedSelected;
    public bool IsPending => Disposition == AdmissionDisposition.Pending;
    public bool IsDropDuplicate => Disposition == AdmissionDisposition.DropPendingDuplicate;
    public AdmissionResult(AdmissionDisposition disposition, OriginalPacketTuple tuple,
        ConnectionIdentity? candidateIdentity, byte[]? retainedPacket, string reason)
    {
        Disposition = disposition;
        Tuple = tuple;
        CandidateIdentity = candidateIdentity;
        RetainedPacket = retainedPacket;
        Reason = reason;
    }

    /// <summary>
    /// Used by RedirectSharedUdp, so work already owned for direct submission keeps the same result
    /// object but now reports a tunnel candidate.
    /// </summary>
    internal void SelectSharedUdp(ConnectionIdentity identity)
    {
        Disposition = AdmissionDisposition.TunnelCandidate;
        CandidateIdentity = identity;
        Reason = "SharedUdpBeforeDirectSubmission";
    }

    /// <summary>
    /// Through these factories, only tunnel candidates carry an identity, and only tunnel and
    /// direct results can retain a packet.
    /// </summary>
    public static AdmissionResult TunnelCandidate(OriginalPacketTuple tuple,
        ConnectionIdentity identity, byte[]? packet = null,
        string reason = "FlowAuthorityCandidate") => new(
            AdmissionDisposition.TunnelCandidate, tuple, identity, packet, reason);
    public static AdmissionResult DirectFinal(OriginalPacketTuple tuple, byte[]? packet = null,
        string reason = "DirectFinal") => new(
            AdmissionDisposition.DirectFinal, tuple, null, packet, reason);
    public static AdmissionResult FailClosedSelected(OriginalPacketTuple tuple, string reason) =>
        new(AdmissionDisposition.FailClosedSelected, tuple, null, null, reason);
    public static AdmissionResult Pending(OriginalPacketTuple tuple,
        string reason = "AwaitingAuthority") => new(
            AdmissionDisposition.Pending, tuple, null, null, reason);
    public static AdmissionResult DropDuplicate(OriginalPacketTuple tuple,
        string reason = "DropPendingDuplicate") => new(
            AdmissionDisposition.DropPendingDuplicate, tuple, null, null, reason);
}

public sealed class PacketAdmissionController
{
    /// <summary>
    /// Largest possible IPv4 total length; captured buffers longer than this are rejected before
    /// strict parsing.
    /// </summary>
    public const int MaxPacketBytes = 65535;
    private readonly object _lock = new();
    /// <summary>
    /// Read once at construction and passed on every SubmitDirect and SubmitControl, so the table
    /// always receives the generation this controller was built against.
    /// </summary>
    private readonly long _dataPlaneGeneration;
    private readonly FlowAuthorityTable _flowAuthorityTable;
    /// <summary>
    /// _closed stops new candidates and pending work; _drained makes the pending drain run only
    /// once.
    /// </summary>
    private bool _closed;
    private bool _drained;

    /// <summary>
    /// Default budget of 524288 bytes with no clock and no pacing burst. Replacing it swaps the
    /// object that every later HasPending, TryOwn, Queue and drain call goes through.
    /// </summary>
    internal PacketWorkOwner WorkOwner { get; private set; } = new(
        524288L, null, 0, null);
    internal void ConfigureWorkBudget(OutboundQueueOptions options, TimeProvider clock) =>
        WorkOwner = new PacketWorkOwner(
            options.MaxBytes, clock, options.PacingBurstBytes, options.Interval);

    public PacketAdmissionController(FlowAuthorityTable flowAuthorityTable)
    {
        _flowAuthorityTable = flowAuthorityTable ??
            throw new ArgumentNullException(nameof(flowAuthorityTable));
        _dataPlaneGeneration = _flowAuthorityTable.DataPlaneGeneration;
        // The handler is removed again by CloseOwnedWork or CloseAndDrain.
        _flowAuthorityTable.ClassificationCompleted += CompleteClassification;
    }

    private static AdmissionResult DropUnknown(OriginalPacketTuple tuple, string reason) =>
        new(AdmissionDisposition.DropUnknown, tuple, null, null, reason);

    /// <summary>
    /// Maps a lookup without ever creating a candidate. Selected-but-unavailable fails closed,
    /// direct passes as KnownDirect, and anything else is dropped as ClassificationUnknown.
    /// </summary>
    private AdmissionResult FromLookup(OriginalPacketTuple tuple, byte[]? packet, FlowLookupResult lookup) =>
        lookup.Outcome switch
        {
            FlowLookupOutcome.SelectedPathUnavailable => AdmissionResult.FailClosedSelected(
                tuple, "SelectedPathUnavailable"),
            _ when lookup.IsDirect => AdmissionResult.DirectFinal(tuple, packet, "KnownDirect"),
            _ => DropUnknown(tuple, "ClassificationUnknown")
        };

    private AdmissionResult InitialCandidate(OriginalPacketTuple tuple, ConnectionIdentity identity,
        byte[]? packet, string reason) =>
        AdmissionResult.TunnelCandidate(tuple, identity, packet, reason);

    /// <summary>
    /// Re-reads the table, so a change made just before, such as PreserveUnstartedTcpDirect, is
    /// seen. Any selected authority, usable or not, fails the packet closed instead of sending it
    /// direct.
    /// </summary>
    private AdmissionResult DirectUnlessSelected(OriginalPacketTuple tuple, byte[]? packet, string reason)
    {
        var lookup = _flowAuthorityTable.Lookup(tuple);
        return lookup.Outcome is FlowLookupOutcome.TunnelCandidate
            or FlowLookupOutcome.SelectedPathUnavailable
            ? AdmissionResult.FailClosedSelected(tuple, reason)
            : AdmissionResult.DirectFinal(tuple, packet, reason);
    }
    /// <summary>
    /// The tuple comes from the lenient TryExtractTuple, so it is present even for packets the
    /// strict parse rejects. The flag passed as udp is true only when the strict parse succeeds and
    /// the packet is UDP or an initial TCP SYN.
    /// </summary>
    internal DirectSubmissionOutcome SubmitDirect(ReadOnlyMemory<byte> packet, Action send,
        ConnectionIdentity? expectedUdpFallback = null, object? expectedClassification = null)
    {
        bool hasTuple = TryExtractTuple(packet.Span, out var tuple);
        bool udp = TryParsePacket(packet.Span, out _, out _, out bool initialTcpSyn, out _) &&
            (tuple.Protocol == TransportProtocol.Udp | initialTcpSyn);
        return _flowAuthorityTable.SubmitDirect(
            _dataPlaneGeneration, hasTuple ? tuple : null, send, expectedUdpFallback, udp,
            expectedClassification);
    }

    internal DirectSubmissionOutcome SubmitControl(ServiceControlSockets.Lease lease, Action send) =>
        _flowAuthorityTable.SubmitControl(_dataPlaneGeneration, lease, send);

    internal void RetireDirectSubmission() => _flowAuthorityTable.RetireDirectSubmission();

    internal bool IsCommittedUdpDirectFallback(ConnectionIdentity identity) =>
        _flowAuthorityTable.IsCommittedUdpDirectFallback(identity);

    /// <summary>
    /// A flow counts as known direct only if its record never held selected authority; a record
    /// that once did is excluded even while the lookup says direct.
    /// </summary>
    internal bool HasKnownDirectAuthority(ReadOnlySpan<byte> packet)
    {
        if (!TryParsePacket(packet, out var tuple, out _, out _, out _))
            return false;
        var lookup = _flowAuthorityTable.Lookup(tuple);
        return lookup.IsDirect && (lookup.Record is null || !lookup.Record.HadSelectedAuthority);
    }

    public long DataPlaneGeneration => _dataPlaneGeneration;
    public bool IsClosed { get { lock (_lock) return _closed; } }
    /// <summary>
    /// True while a flow is selected for the tunnel, including while its selected path is
    /// unavailable.
    /// </summary>
    internal bool HasSelectedAuthority(in OriginalPacketTuple tuple)
    {
        var lookup = _flowAuthorityTable.Lookup(tuple);
        return lookup.IsTunnelCandidate ||
            lookup.Outcome == FlowLookupOutcome.SelectedPathUnavailable;
    }
    internal bool IsSelectedPathUnavailable(in OriginalPacketTuple tuple) =>
        _flowAuthorityTable.Lookup(tuple).Outcome == FlowLookupOutcome.SelectedPathUnavailable;

    /// <summary>
    /// The table-wide flag is checked first, so the header is read only when some flow is
    /// unavailable.
    /// </summary>
    internal bool IsSelectedPathUnavailableForPacket(ReadOnlySpan<byte> packet) =>
        _flowAuthorityTable.HasSelectedPathUnavailable && TryExtractTuple(packet, out var tuple) &&
        IsSelectedPathUnavailable(tuple);

    internal bool HasSelectedAuthorityForPacket(ReadOnlySpan<byte> packet) =>
        TryFindSelectedTuple(packet, out _);

    /// <summary>
    /// Uses the lenient extraction so packets rejected by TryParsePacket, such as length mismatches
    /// or port 53, can still be matched to a selected flow and failed closed.
    /// </summary>
    private bool TryFindSelectedTuple(ReadOnlySpan<byte> packet, out OriginalPacketTuple tuple) =>
        TryExtractTuple(packet, out tuple) && HasSelectedAuthority(tuple);

    /// <summary>
    /// Reads only what a tuple needs: IPv4, IHL of at least 20, four port bytes after the header,
    /// and TCP or UDP. It does not check total length, zero addresses or ports, or port 53.
    /// Example: a first byte of 0x45 gives IHL 5*4 = 20, so ports are read from bytes 20..24 and at
    /// least 24 bytes are required.
    /// </summary>
    private static bool TryExtractTuple(ReadOnlySpan<byte> packet, out OriginalPacketTuple tuple)
    {
        tuple = default;
        if (packet.Length < 24 || (packet[0] >> 4) != 4)
            return false;

        int headerLength = (packet[0] & 0x0f) * 4;
        // The 0x1fff mask tests only the fragment offset, so a first fragment with More Fragments
        // set still yields a tuple, since it carries the ports.
        if (headerLength < 20 || packet.Length < headerLength + 4 ||
            (BinaryPrimitives.ReadUInt16BigEndian(packet[6..8]) & 0x1fff) != 0)
            return false;

        byte protocol = packet[9];
        if (protocol is not (6 or 17))
            return false;

        tuple = new OriginalPacketTuple(
            (TransportProtocol)protocol,
            BinaryPrimitives.ReadUInt32BigEndian(packet[12..16]),
            BinaryPrimitives.ReadUInt16BigEndian(packet[headerLength..(headerLength + 2)]),
            BinaryPrimitives.ReadUInt32BigEndian(packet[16..20]),
            BinaryPrimitives.ReadUInt16BigEndian(packet[(headerLength + 2)..(headerLength + 4)]));
        return true;
    }

    /// <summary>
    /// Strict validation that admission relies on; returns false with a reason code at the first
    /// failed check. The tuple is filled only after the ports pass, so on most rejections it stays
    /// default.
    /// </summary>
    public static bool TryParsePacket(ReadOnlySpan<byte> packet, out OriginalPacketTuple tuple,
        out uint tcpIsn, out bool isInitialTcpSyn, out string? rejectionReason)
    {
        tuple = default;
        tcpIsn = 0;
        isInitialTcpSyn = false;
        rejectionReason = null;

        if (packet.Length < 20)
        {
            rejectionReason = "HeaderTooShort";
            return false;
        }

        byte version = (byte)((packet[0] >> 4) & 0x0f);
        if (version != 4)
        {
            rejectionReason = "NotIPv4";
            return false;
        }

        // Low nibble times four: 0x46 gives a 24-byte header.
        int ihl = (packet[0] & 0x0f) * 4;
        if (ihl < 20 || packet.Length < ihl)
        {
            rejectionReason = "InvalidIhl";
            return false;
        }

        ushort totalLength = BinaryPrimitives.ReadUInt16BigEndian(packet[2..4]);
        if (totalLength > MaxPacketBytes)
        {
            rejectionReason = "OversizePacket";
            return false;
        }
        if (totalLength < ihl)
        {
            rejectionReason = "InvalidIpTotalLength";
            return false;
        }
        // The buffer must hold exactly one datagram; trailing or missing bytes reject it.
        if (totalLength != packet.Length)
        {
            rejectionReason = "IpLengthMismatch";
            return false;
        }

        ushort fragmentField = BinaryPrimitives.ReadUInt16BigEndian(packet[6..8]);
        // 0x3fff covers More Fragments and the offset but not Don't Fragment, so DF packets pass
        // while any fragment is rejected.
        if ((fragmentField & 0x3fff) != 0)
        {
            rejectionReason = "FragmentedPacket";
            return false;
        }

        byte protocol = packet[9];
        switch (protocol)
        {
            case 6:
            case 17:
                uint source = BinaryPrimitives.ReadUInt32BigEndian(packet[12..16]);
                uint destination = BinaryPrimitives.ReadUInt32BigEndian(packet[16..20]);
                if (source == 0 || destination == 0)
                {
                    rejectionReason = "ZeroAddress";
                    return false;
                }

                if (protocol == 6)
                {
                    if (totalLength < ihl + 20)
                    {
                        rejectionReason = "TruncatedTcpHeader";
                        return false;
                    }
                    ushort sourcePort = BinaryPrimitives.ReadUInt16BigEndian(packet[ihl..(ihl + 2)]);
                    ushort destinationPort = BinaryPrimitives.ReadUInt16BigEndian(packet[(ihl + 2)..(ihl + 4)]);
                    if (sourcePort == 0 || destinationPort == 0)
                    {
                        rejectionReason = "ZeroPort";
                        return false;
                    }
                    tuple = new OriginalPacketTuple((TransportProtocol)protocol, source, sourcePort,
                        destination, destinationPort);
                    // The tuple is assigned before this check, so a port-53 rejection still
                    // reports the real tuple, which AdmitPacket puts into its DirectFinal result.
                    if (destinationPort == 53)
                    {
                        rejectionReason = "DnsPort53";
                        return false;
                    }
                    // The sequence number is read for every accepted TCP packet; the callers here
                    // discard it.
                    tcpIsn = BinaryPrimitives.ReadUInt32BigEndian(packet[(ihl + 4)..(ihl + 8)]);
                    int tcpHeaderLength = ((packet[ihl + 12] >> 4) & 0x0f) * 4;
                    // Data offset nibble times four: 0x50 at TCP byte 12 gives 20. An offset
                    // reaching past the datagram rejects the packet.
                    if (tcpHeaderLength < 20 || ihl + tcpHeaderLength > totalLength)
                    {
                        rejectionReason = "InvalidTcpDataOffset";
                        return false;
                    }
                    byte tcpFlags = packet[ihl + 13];
                    bool fin = (tcpFlags & 0x01) != 0;
                    bool syn = (tcpFlags & 0x02) != 0;
                    bool rst = (tcpFlags & 0x04) != 0;
                    bool ack = (tcpFlags & 0x10) != 0;
                    // Only a bare SYN counts as a start; SYN-ACK, or a SYN with RST or FIN set,
                    // does not.
                    isInitialTcpSyn = syn && !ack && !rst && !fin;
                    return true;
                }

                if (totalLength < ihl + 8)
                {
                    rejectionReason = "TruncatedUdpHeader";
                    return false;
                }
                ushort udpSourcePort = BinaryPrimitives.ReadUInt16BigEndian(packet[ihl..(ihl + 2)]);
                ushort udpDestinationPort = BinaryPrimitives.ReadUInt16BigEndian(packet[(ihl + 2)..(ihl + 4)]);
                if (udpSourcePort == 0 || udpDestinationPort == 0)
                {
                    rejectionReason = "ZeroPort";
                    return false;
                }
                ushort udpLength = BinaryPrimitives.ReadUInt16BigEndian(packet[(ihl + 4)..(ihl + 6)]);
                // The UDP length must cover exactly the rest of the datagram. With IHL 20 and a
                // total length of 48, it must be 28.
                if (udpLength < 8 || ihl + udpLength != totalLength)
                {
                    rejectionReason = "InvalidUdpLength";
                    return false;
                }
                tuple = new OriginalPacketTuple((TransportProtocol)protocol, source, udpSourcePort,
                    destination, udpDestinationPort);
                if (udpDestinationPort == 53)
                {
                    rejectionReason = "DnsPort53";
                    return false;
                }
                return true;
        }

        // Any protocol other than 6 or 17 ends here.
        rejectionReason = "UnsupportedProtocol";
        return false;
    }

    /// <summary>
    /// Public entry point with a default capture address and no cancellation.
    /// </summary>
    public AdmissionResult AdmitPacket(ReadOnlySpan<byte> packet, bool tcpSocketAuthorityReady) =>
        AdmitPacket(packet, tcpSocketAuthorityReady, default, CancellationToken.None);

    /// <summary>
    /// The whole decision runs under _lock, which ResolvePendingAuthority and
    /// CompleteClassification also take. C# lock is reentrant, so the nested calls below do not
    /// deadlock.
    /// </summary>
    internal AdmissionResult AdmitPacket(ReadOnlySpan<byte> packet, bool tcpSocketAuthorityReady,
        WinDivertAddress address, CancellationToken cancellation)
    {
        lock (_lock)
        {
            // Oversize buffers fail closed only if their lenient tuple belongs to a selected flow.
            // Otherwise they go direct with a default tuple.
            if (packet.Length > MaxPacketBytes)
            {
                return TryFindSelectedTuple(packet, out var selected)
                    ? AdmissionResult.FailClosedSelected(selected, "OversizePacket")
                    : AdmissionResult.DirectFinal(default, null, "OversizePacket");
            }

            // Rejected packets follow the same rule; the direct result carries the parsed tuple
            // only where the parse filled it, as for port 53.
            if (!TryParsePacket(packet, out var tuple, out _, out bool startsTcp, out var rejection))
            {
                return TryFindSelectedTuple(packet, out var selected)
                    ? AdmissionResult.FailClosedSelected(selected, rejection ?? "ClassificationFailed")
                    : AdmissionResult.DirectFinal(tuple, null, rejection ?? "ClassificationFailed");
            }
            var lookup = _flowAuthorityTable.Lookup(tuple);
            // A flow with pending owned work normally has the new packet dropped, so one packet
            // per flow waits on classification. A UDP flow with tunnel authority gets one
            // exception: its pending work is resolved now, and if that yields a tunnel candidate
            // the work is queued and this packet continues below.
            if (WorkOwner.HasPending(tuple))
            {
                bool requeued = false;
                if (tuple.Protocol == TransportProtocol.Udp && lookup.IsTunnelCandidate)
                {
                    var resolved = ResolvePendingAuthority(tuple, tcpSocketAuthorityReady);
                    if (resolved is { IsTunnelCandidate: true, Work: { } pendingWork })
                    {
                        WorkOwner.Queue(pendingWork);
                        requeued = true;
                    }
                    else if (resolved is { IsPending: false, Work: { } detachedWork })
                    {
                        if (resolved.IsDirectFinal)
                            WorkOwner.Queue(detachedWork);
                        else
                            WorkOwner.Release(detachedWork);
                    }
                }
                if (!requeued)
                    return AdmissionResult.DropDuplicate(
                        tuple, tuple.Protocol == TransportProtocol.Udp
                            ? "NewDatagramWhileClassificationPending" : "TcpStartStillPending");
            }
            // A non-initial TCP packet never creates pending work.
            if (tuple.Protocol == TransportProtocol.Tcp && !startsTcp)
            {
                if (lookup.IsTunnelCandidate)
                {
                    // Flows whose SYN was already owned as a candidate keep following the tunnel.
                    if (lookup.Record!.TcpStartCaptured)
                        return OwnCandidate(AdmissionResult.TunnelCandidate(
                            tuple, lookup.CandidateIdentity!.Value,
                            reason: "ObservedTcpFlow"), packet, address, cancellation);
                    // A mid-stream packet can reveal an unstarted stream but cannot be ordered after
                    // the SYN WFP witness. Never retain an owned candidate solely for that packet.
                    _flowAuthorityTable.PreserveUnstartedTcpDirect(lookup.CandidateIdentity!.Value);
                }
                // After preserving direct, the fresh lookup inside DirectUnlessSelected decides
                // between direct and fail closed.
                return DirectUnlessSelected(tuple, null, "NonInitialTcpPacket");
            }

            // Once closed, no candidates or pending work are created; the result comes only from
            // FromLookup.
            if (_closed)
                return FromLookup(tuple, null, lookup);
            if (lookup.IsTunnelCandidate)
            {
                var candidate = InitialCandidate(tuple, lookup.CandidateIdentity!.Value, null,
                    "FlowAuthorityCandidate");
                return OwnCandidate(candidate, packet, address, cancellation);
            }
            if (lookup.IsDirect || lookup.Outcome is FlowLookupOutcome.SelectedPathUnavailable)
                return FromLookup(tuple, null, lookup);
            // An undecided flow can wait only if a classification is in flight for its tuple.
            if (!_flowAuthorityTable.TryGetClassificationWork(tuple, out var classificationWork))
                return DropUnknown(tuple, "NoClassificationInFlight");
            var pending = AdmissionResult.Pending(tuple, "ObservedOwnerClassificationInFlight");
            // The work is owned inactive with the classification attached, so
            // CompleteClassification can find it. Budget exhaustion drops the packet here rather
            // than failing it closed, since no selection exists yet.
            if (!WorkOwner.TryOwn(pending, packet, address, cancellation, classificationWork,
                active: false))
                return DropUnknown(tuple, "OwnedWorkBudgetFull");
            // If the classification finished between TryGetClassificationWork and TryOwn, its
            // completion callback may already have run without this work, so the work is resolved
            // immediately.
            if (!_flowAuthorityTable.IsClassificationWorkCurrent(classificationWork))
                return ResolvePendingAuthority(tuple, tcpSocketAuthorityReady);
            return pending;
        }
    }

    /// <summary>
    /// Ownership must succeed before NoteCapturedTcpStart is called. A full budget fails the
    /// already-selected flow closed instead.
    /// </summary>
    private AdmissionResult OwnCandidate(AdmissionResult result, ReadOnlySpan<byte> packet,
        WinDivertAddress address, CancellationToken cancellation)
    {
        if (!result.IsTunnelCandidate)
            return result;
        if (!WorkOwner.TryOwn(result, packet, address, cancellation, null, active: false))
            return AdmissionResult.FailClosedSelected(result.Tuple, "OwnedWorkBudgetFull");
        _flowAuthorityTable.NoteCapturedTcpStart(result.CandidateIdentity!.Value);
        return result;
    }

    /// <summary>
    /// Owns a packet already judged direct, tagged with the table's direct authority object and
    /// passed pace: false. Without such an object nothing is owned.
    /// </summary>
    internal bool OwnQueuedDirect(AdmissionResult result, ReadOnlySpan<byte> packet,
        WinDivertAddress address, CancellationToken cancellation)
    {
        object? owner = _flowAuthorityTable.CaptureDirectAuthority(result.Tuple);
        return owner is not null && WorkOwner.TryOwn(result, packet, address, cancellation, owner,
            active: false, pace: false);
    }

    /// <summary>
    /// Returns null when the tuple has nothing pending, the unchanged pending result while its
    /// classification is still current, or a new final result that takes over the work and its
    /// retained packet. The caller decides whether to queue or release the detached work.
    /// </summary>
    public AdmissionResult? ResolvePendingAuthority(OriginalPacketTuple tuple, bool tcpSocketAuthorityReady)
    {
        lock (_lock)
        {
            var pendingResult = WorkOwner.GetPending(tuple);
            if (pendingResult is null)
                return null;
            // A current classification keeps the work pending, except for UDP flows that already
            // have tunnel authority, which resolve at once.
            if (!_closed && pendingResult.Classification is { } currentWork &&
                _flowAuthorityTable.IsClassificationWorkCurrent(currentWork) &&
                (tuple.Protocol != TransportProtocol.Udp || !_flowAuthorityTable.Lookup(tuple).IsTunnelCandidate))
            {
                return pendingResult.Admission;
            }
            var lookup = _flowAuthorityTable.LookupCompletedClassification(
                tuple, pendingResult.Classification);
            // For UDP, a finished classification can leave the tuple pending behind a newer one.
            // The work moves onto each next classification until one is still running or the flow
            // is decided; closing stops the loop.
            while (!_closed && tuple.Protocol == TransportProtocol.Udp &&
                lookup.Outcome == FlowLookupOutcome.ClassificationPending &&
                _flowAuthorityTable.TryGetClassificationWork(tuple, out var nextWork))
            {
                pendingResult.Classification = nextWork;
                if (_flowAuthorityTable.IsClassificationWorkCurrent(nextWork))
                    return pendingResult.Admission;
                lookup = _flowAuthorityTable.LookupCompletedClassification(tuple, nextWork);
            }
            // When closed, no candidate is made, so closed resolutions yield only fail-closed,
            // direct or drop results.
            var updated = lookup.IsTunnelCandidate && !_closed
                ? InitialCandidate(tuple, lookup.CandidateIdentity!.Value, null, "AuthorityResolvedCandidate")
                : FromLookup(tuple, null, lookup);
            if (updated.IsTunnelCandidate)
                _flowAuthorityTable.NoteCapturedTcpStart(updated.CandidateIdentity!.Value);
            updated.RetainedPacket = pendingResult.Admission.RetainedPacket;
            pendingResult.Admission.RetainedPacket = null;
            pendingResult.Admission.Work = null;
            pendingResult.Admission = updated;
            updated.Work = pendingResult;
            WorkOwner.DetachPending(pendingResult);
            return updated;
        }
    }

    /// <summary>
    /// Handler for the table's completion event. Every pending work tied to that classification is
    /// resolved; tunnel and direct results are queued, and fail-closed or drop results are
    /// released.
    /// </summary>
    private void CompleteClassification(object classification)
    {
        lock (_lock)
        {
            foreach (var work in WorkOwner.PendingForCompletion(classification))
            {
                var resolved = ResolvePendingAuthority(work.Flow.Tuple, true);
                if (resolved is { IsPending: false })
                {
                    if (resolved.IsTunnelCandidate || resolved.IsDirectFinal)
                        WorkOwner.Queue(work);
                    else
                        WorkOwner.Release(work);
                }
            }
        }
    }

    /// <summary>
    /// Uses the strict parse, so malformed or port-53 packets never match a shared UDP identity.
    /// </summary>
    internal bool HasSharedUdpAuthority(ReadOnlySpan<byte> packet) =>
        TryParsePacket(packet, out var tuple, out _, out _, out _) &&
        _flowAuthorityTable.TryGetSharedUdpIdentity(tuple, out _);

    /// <summary>
    /// Refused when closed, when no shared identity exists, or when the work's classification
    /// completed to something other than a tunnel candidate. Work with no classification attached
    /// skips that last check.
    /// </summary>
    internal bool RedirectSharedUdp(PacketWork work)
    {
        lock (_lock)
        {
            if (_closed || !_flowAuthorityTable.TryGetSharedUdpIdentity(
                work.Admission.Tuple, out var identity) ||
                (work.Classification is { } classification &&
                !_flowAuthorityTable.LookupCompletedClassification(
                    work.Admission.Tuple, classification).IsTunnelCandidate))
                return false;
            work.Admission.SelectSharedUdp(identity);
            WorkOwner.RedirectDirect(work);
            return true;
        }
    }
    internal bool CommitUdpDirectFallback(ConnectionIdentity expected) =>
        _flowAuthorityTable.CommitUdpDirectFallback(expected);

    /// <summary>
    /// Performs no expiry: it returns the caller's list unchanged, or a new empty list.
    /// </summary>
    public IReadOnlyList<AdmissionResult> ExpireDue(
        List<AdmissionResult>? results = null) => results ?? [];

    /// <summary>
    /// Blocks new candidates and pending work but leaves existing pending work and the event
    /// subscription in place for a later drain.
    /// </summary>
    internal void CloseAdmission()
    {
        lock (_lock) _closed = true;
    }

    /// <summary>
    /// Shares _drained with CloseAndDrain, so whichever runs first does the drain and the other
    /// returns immediately.
    /// </summary>
    internal void CloseOwnedWork()
    {
        lock (_lock)
        {
            if (_drained)
                return;
            _closed = true;
            _drained = true;
            _flowAuthorityTable.ClassificationCompleted -= CompleteClassification;
            // With _closed set, ResolvePendingAuthority always takes its detach path, which lets
            // each pass remove the work it was given.
            while (WorkOwner.FirstPendingFor(null) is { } work)
            {
                // Only direct results are sent on; candidates cannot arise after closing, and
                // fail-closed or drop results are released.
                if (ResolvePendingAuthority(work.Flow.Tuple, true)!.IsDirectFinal)
                    WorkOwner.Queue(work);
                else
                    WorkOwner.Release(work);
            }
        }
    }

    /// <summary>
    /// Performs the same drain as CloseOwnedWork but hands the resolved results to the caller
    /// instead of queueing or releasing the work. After an earlier drain, it returns the list
    /// without adding anything.
    /// </summary>
    public IReadOnlyList<AdmissionResult> CloseAndDrain(List<AdmissionResult>? results = null)
    {
        var drained = results ?? [];
        lock (_lock)
        {
            if (_drained)
                return drained;
            _closed = true;
            _drained = true;
            _flowAuthorityTable.ClassificationCompleted -= CompleteClassification;
            while (WorkOwner.FirstPendingFor(null) is { } work)
            {
                var resolved = ResolvePendingAuthority(work.Flow.Tuple, true);
                if (resolved is not null)
                    drained.Add(resolved);
            }
        }
        return drained;
    }
}

/// <summary>
/// One owned packet. ResolvePendingAuthority rewrites Admission and Classification in place, and
/// Flow supplies the tuple that the drains and the completion handler resolve by.
/// </summary>
internal sealed class PacketWork
{
    internal AdmissionResult Admission = null!;
    internal WinDivertAddress Address;
    internal PacketFlow Flow = null!;
    internal PacketWork? Next;
    internal object? Classification;
    internal CancellationToken Cancellation;
    internal long ChargedBytes;
    internal bool Active;
    internal bool QueuedDirect;
    internal bool PaceEligible = true;
}

/// <summary>
/// Per-flow state; its Tuple is what CompleteClassification and the drains pass back into
/// ResolvePendingAuthority.
/// </summary>
internal sealed class PacketFlow
{
    internal OriginalPacketTuple Tuple;
    internal PacketWork? Pending;
    internal PacketWork? Head;
    internal PacketWork? Tail;
    internal PacketWork? Current;
    internal PacketFlow? ReadyNext;
    internal bool Ready;
    internal bool InFlight;
    internal int Owners;
    internal int DirectOwners;
    internal int BurstBytes;
    internal long EligibleAt;
}
