using System.Buffers.Binary;

namespace DorroTia.Client.Service.Traffic;

/// <summary>
/// Tunnel path packet preparation using strict O(1) <c>ConnectionIdentity</c> admission
/// and <c>TranslationTable</c> mappings.
/// Produces a prepared outbound packet if and only if:
/// 1. The admission controller marked the packet as a tunnel candidate for the current generation.
/// 2. All candidate identities remain valid for the current generation.
/// 3. A translation entry is available without unsafe aliasing with direct entries.
///
/// This class is pure managed logic with no P/Invoke requirements, allowing full offline unit testing.
/// An optional path MTU controller of the same generation supplies the downlink SYN MSS and inner MTU
/// used for clamping.
/// </summary>
public sealed class TunnelPacketPreparer
{
    /// <summary>
    /// Default ceiling applied to the TCP MSS option of outbound SYN packets.
    /// </summary>
    public const ushort MaxTcpSynMss = 1400;

    private readonly TranslationTable _translationTable;
    private readonly long _dataPlaneGeneration;
    private readonly uint _clientAddressNbo;

    internal PathMtuController? PathMtu { get; }

    /// <summary>Data-plane generation this preparer is bound to.</summary>
    public long DataPlaneGeneration => _dataPlaneGeneration;

    /// <summary>Advertised ClientAddress in network byte order (required, must be non-zero).</summary>
    public uint ClientAddressNbo => _clientAddressNbo;

    internal TranslationTable DirectedDnsTranslations => _translationTable;

    /// <summary>Creates a preparer bound to a translation table generation and a concrete Product ClientAddress IPv4.</summary>
    /// <exception cref="ArgumentException">If the supplied Product ClientAddress is zero.</exception>
    public TunnelPacketPreparer(
        TranslationTable translationTable,
        long dataPlaneGeneration,
        uint clientAddressNbo,
        PathMtuController? pathMtu = null)
    {
        _translationTable = translationTable ?? throw new ArgumentNullException(nameof(translationTable));
        // A preparer never mixes generations. The table, the optional path MTU controller and
        // every identity checked later must carry this same generation.
        if (translationTable.DataPlaneGeneration != dataPlaneGeneration)
        {
            throw new ArgumentException(
                "Translation table generation must equal the supplied generation");
        }

        // Zero is refused here so TryCreate never receives a zero client address for a new
        // mapping.
        if (clientAddressNbo == 0)
        {
            throw new ArgumentException(
                "Product ClientAddress IPv4 must be non-zero", nameof(clientAddressNbo));
        }

        _dataPlaneGeneration = dataPlaneGeneration;
        _clientAddressNbo = clientAddressNbo;
        if (pathMtu is not null && pathMtu.DataPlaneGeneration != dataPlaneGeneration)
        {
            throw new ArgumentException("Path MTU generation mismatch", nameof(pathMtu));
        }

        PathMtu = pathMtu;
    }

    /// <summary>
    /// Detects active forward headers in <paramref name="packet"/> for packets rejected by the
    /// directed/broad admission predicates. This is not an admission classifier and never creates a
    /// transport binding; it only probes for an already committed forward mapping.
    /// </summary>
    public static bool TryProbeActiveOriginalTuple(
        ReadOnlySpan<byte> packet,
        out OriginalPacketTuple tuple,
        out string reason)
    {
        tuple = default;
        reason = string.Empty;

        // 20 bytes is the minimum IPv4 header, so anything shorter cannot hold the fields read
        // below.
        if (packet.Length < 20)
        {
            reason = "HeaderTooShort";
            return false;
        }

        int version = (packet[0] >> 4) & 0x0F;
        if (version != 4)
        {
            reason = "NotIPv4";
            return false;
        }

        int ihl = (packet[0] & 0x0F) * 4;
        // ihl + 4 makes sure both 16-bit ports after the IP header can be read. Example: IHL 5
        // gives 20, so at least 24 bytes are needed.
        if (ihl < 20 || packet.Length < ihl + 4)
        {
            reason = "InvalidIhlOrShortBuffer";
            return false;
        }

        ushort fragField = BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(6, 2));
        // 0x3FFF keeps More Fragments and the fragment offset but drops Don't Fragment. DF packets
        // pass, while any fragment, first or later, is refused.
        ushort frag = (ushort)(fragField & 0x3FFF);
        if (frag != 0)
        {
            reason = "FragmentedPacket";
            return false;
        }

        byte protocolByte = packet[9];
        TransportProtocol protocol;
        if (protocolByte == 6)
        {
            protocol = TransportProtocol.Tcp;
        }
        else if (protocolByte == 17)
        {
            protocol = TransportProtocol.Udp;
        }
        else
        {
            reason = "UnsupportedProtocol";
            return false;
        }

        uint srcAddr = BinaryPrimitives.ReadUInt32BigEndian(packet.Slice(12, 4));
        uint dstAddr = BinaryPrimitives.ReadUInt32BigEndian(packet.Slice(16, 4));
        // Only fully specified tuples come back; a zero address or port ends the probe before any
        // lookup.
        if (srcAddr == 0 || dstAddr == 0)
        {
            reason = "ZeroAddress";
            return false;
        }

        ushort srcPort = BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(ihl, 2));
        ushort dstPort = BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(ihl + 2, 2));
        if (srcPort == 0 || dstPort == 0)
        {
            reason = "ZeroPort";
            return false;
        }

        // The probe only reads fixed offsets and checks no lengths or checksums, so callers still
        // re-parse before rewriting.
        tuple = new OriginalPacketTuple(protocol, srcAddr, srcPort, dstAddr, dstPort);
        reason = "Probed";
        return true;
    }

    internal bool HasActiveEndpointPair(TransportProtocol protocol, uint localAddressNbo, uint remoteAddressNbo)
        => _translationTable.HasActiveEndpointPair(protocol, localAddressNbo, remoteAddressNbo);

    internal bool TryLookupActiveMapping(OriginalPacketTuple tuple, out TranslationEntry? entry)
        => _translationTable.TryLookupForward(tuple, out entry);

    internal bool TryLookupReverseMapping(ReverseWireTuple wireTuple, out TranslationEntry? entry)
        => _translationTable.TryLookupReverse(wireTuple, out entry);

    internal bool ObserveActiveMapping(ConnectionIdentity identity)
        => _translationTable.Observe(identity);

    /// <summary>Decide whether a retained directed/broad candidate prepares or drops.</summary>
    /// <param name="candidateResult">Candidate admission result from post-commit classification.</param>
    public PreparedPacketResult PreparePacket(AdmissionResult candidateResult)
    {
        // 1. Verify candidate admission disposition is TunnelCandidate
        if (candidateResult is null || candidateResult.Disposition != AdmissionDisposition.TunnelCandidate)
        {
            // No packet bytes are available yet at this point, so an empty array is passed on.
            return PreparedPacketResult.InvalidCandidate(Array.Empty<byte>(), "NotTunnelCandidate");
        }

        // 2. Verify candidate identity is valid for the current generation
        if (!candidateResult.CandidateIdentity.HasValue)
        {
            return PreparedPacketResult.InvalidCandidate(Array.Empty<byte>(), "MissingCandidateIdentity");
        }

        var identity = candidateResult.CandidateIdentity.Value;
        // Both checks are needed: the identity must be stamped with this generation and must still
        // be valid for acceleration in it.
        if (identity.DataPlaneGeneration != _dataPlaneGeneration ||
            !identity.IsValidForAcceleration(_dataPlaneGeneration))
        {
            return PreparedPacketResult.InvalidCandidate(Array.Empty<byte>(), "InvalidCandidateIdentity");
        }

        var packetBytes = candidateResult.RetainedPacket;
        if (packetBytes == null || packetBytes.Length == 0)
        {
            return PreparedPacketResult.InvalidCandidate(Array.Empty<byte>(), "MissingPacketBytes");
        }

        // Capture the current PMTU snapshot once per packet; rewrite clamps use this same generation.
        var pmtu = PathMtu?.Snapshot;
        // 65535 is the largest IPv4 total length. It also keeps the pseudo-header length cast to
        // ushort in ComputeTransportChecksum exact.
        if (packetBytes.Length > 65535)
        {
            return PreparedPacketResult.InvalidCandidate(Array.Empty<byte>(), "OversizePacket");
        }

        // 3. Verify identity matches the candidate packet (re-parse to ensure integrity)
        if (!PacketAdmissionController.TryParsePacket(
            packetBytes,
            out var parsedTuple,
            out uint seq,
            out bool isTcpNewSyn,
            out string? parseReason))
        {
            // Parser could not parse the candidate packet contents (should not happen for candidates)
            return PreparedPacketResult.DirectBeforeCommit(packetBytes, parseReason ?? "ClassificationFailed");
        }

        // The re-parsed tuple must match both the admission result and the identity. A packet
        // altered after classification is refused instead of mapped.
        if (!parsedTuple.Equals(candidateResult.Tuple) || !parsedTuple.Equals(identity.ToOriginalTuple()))
        {
            return PreparedPacketResult.InvalidCandidate(packetBytes, "TupleMismatch");
        }

        if (parsedTuple.Protocol != identity.Protocol)
        {
            return PreparedPacketResult.InvalidCandidate(packetBytes, "ProtocolMismatch");
        }

        // TCP that is not a new SYN is accepted only when the flow authority confirms this exact
        // identity as current. A missing authority counts as not current.
        if (parsedTuple.Protocol == TransportProtocol.Tcp &&
            !isTcpNewSyn &&
            _translationTable.FlowAuthority?.IsExactCurrent(identity) != true)
        {
            return PreparedPacketResult.InvalidCandidate(packetBytes, "NonInitialTcpSyn");
        }

        // 4. Validate TCP SYN options before the table is touched
        if (parsedTuple.Protocol == TransportProtocol.Tcp && isTcpNewSyn)
        {
            // Options are checked before TryCreate so a malformed SYN never allocates a mapping.
            // This walk also guarantees the option lengths that RewriteOutboundPacket reads
            // without bounds checks.
            int ihl = (packetBytes[0] & 0x0F) * 4;
            byte dataOffset = (byte)(((packetBytes[ihl + 12] >> 4) & 0x0F) * 4);
            int optIdx = ihl + 20;
            int optEnd = ihl + dataOffset;
            while (optIdx < optEnd)
            {
                byte kind = packetBytes[optIdx];
                if (kind == 0)
                {
                    break; // EOL
                }
                else if (kind == 1)
                {
                    optIdx++; // NOP
                }
                else
                {
                    // Any option other than EOL or NOP needs its length byte inside the TCP
                    // header.
                    if (optIdx + 1 >= optEnd)
                    {
                        return PreparedPacketResult.DirectBeforeCommit(packetBytes, "MalformedTcpOptionTruncated");
                    }
                    byte len = packetBytes[optIdx + 1];
                    // A length below 2 cannot cover its own kind and length bytes. A length
                    // running past optEnd would read payload as options.
                    if (len < 2 || optIdx + len > optEnd)
                    {
                        return PreparedPacketResult.DirectBeforeCommit(packetBytes, "MalformedTcpOptionLength");
                    }
                    // MSS must be exactly 4 bytes (kind, length, 16-bit value) so the clamp can
                    // rewrite it in place.
                    if (kind == 2 && len != 4)
                    {
                        return PreparedPacketResult.DirectBeforeCommit(packetBytes, "MalformedTcpMssLength");
                    }
                    optIdx += len;
                }
            }
        }

        // 5. Run loop-avoidance, address/port selection, well-known/reverse port checks, 
        // and translation rules via TryCreate
        if (!_translationTable.TryCreate(
            identity,
            _clientAddressNbo,
            out var entry,
            out var createOutcome))
        {
            // Table creation rejected loop avoidance, reverse collision, or exhaustion
            return PreparedPacketResult.DirectBeforeCommit(packetBytes, createOutcome.ToString());
        }

        // A new mapping records the SYN's initial sequence number. A reused mapping accepts a SYN
        // only with that same number, so a retransmitted SYN passes and a SYN opening a new
        // connection on the same tuple is refused.
        if (parsedTuple.Protocol == TransportProtocol.Tcp && isTcpNewSyn)
        {
            if (createOutcome == TranslationCreateOutcome.Created)
            {
                entry.InitialTcpSequence = seq;
            }
            else if (entry.InitialTcpSequence != seq)
            {
                return PreparedPacketResult.InvalidCandidate(packetBytes, "TcpEpochAwaitingNewAuthority");
            }
        }

        // 6. Rewrite source addressing and generate checksums via RewriteOutboundPacket
        bool isTcpSyn = parsedTuple.Protocol == TransportProtocol.Tcp && isTcpNewSyn;
        var rewrittenBytes = RewriteOutboundPacket(
            packetBytes,
            entry,
            parsedTuple.Protocol,
            isTcpSyn,
            maxTcpSynMss: pmtu?.DownlinkTcpSynMss ?? MaxTcpSynMss,
            innerMtu: pmtu?.DownlinkInnerMtu);

        return PreparedPacketResult.Prepared(identity, entry, rewrittenBytes);
    }

    /// <summary>
    /// Prepare a host-supplied ordinary active-flow packet against one immutable mapping.
    /// This seam deliberately performs no application parse; TCP SYN detection is header byte 13 bit 2.
    /// The table is still the authority for whether the tuple is exactly active.
    /// </summary>
    public PreparedActivePacketResult PrepareActivePacket(ReadOnlySpan<byte> packet)
    {
        // This path only uses an already committed forward mapping and never creates one.
        if (!TryProbeActiveOriginalTuple(packet, out var tuple, out var probeReason))
            return PreparedActivePacketResult.NotActiveMapping(probeReason);

        if (!_translationTable.TryLookupForward(tuple, out var entry) || entry is null)
        {
            return PreparedActivePacketResult.NotActiveMapping("NotActiveMapping");
        }

        var pmtu = PathMtu?.Snapshot;
        // Once a mapping is found, every failure returns ActivePacketDrop tied to that entry
        // rather than NotActiveMapping.
        if (packet.Length > 65535)
        {
            return PreparedActivePacketResult.ActivePacketDrop(
                entry.Identity,
                entry,
                "ActivePacketOversize");
        }

        var parsedTuple = PacketAdmissionController.TryParsePacket(
            packet,
            out var parsed,
            out uint seq,
            out bool isTcpNew,
            out string? parseReason);
        if (!parsedTuple)
        {
            return PreparedActivePacketResult.ActivePacketDrop(
                entry.Identity,
                entry,
                parseReason ?? "ClassificationFailed");
        }

        // The full parse must agree with the quick probe; otherwise the packet is dropped rather
        // than rewritten under this mapping.
        if (!parsed.Equals(tuple))
        {
            return PreparedActivePacketResult.ActivePacketDrop(
                entry.Identity,
                entry,
                "ParsedTupleMismatch");
        }

        // A new SYN on an active mapping must carry the sequence number recorded when the mapping
        // was created.
        if (parsed.Protocol == TransportProtocol.Tcp &&
            isTcpNew &&
            entry.InitialTcpSequence != seq)
        {
            return PreparedActivePacketResult.ActivePacketDrop(
                entry.Identity,
                entry,
                "TcpEpochAwaitingNewAuthority");
        }

        int ihl = (packet[0] & 0x0F) * 4;

        bool isTcpSyn = false;
        if (parsed.Protocol == TransportProtocol.Tcp)
        {
            byte flags = packet[ihl + 13];
            // 0x02 is the SYN flag. A SYN+ACK matches too, so its MSS is clamped as well.
            isTcpSyn = (flags & 0x02) != 0;
            if (isTcpSyn)
            {
                // Validate TCP header and options before rewrite to avoid indexing exceptions
                byte dataOffset = (byte)(((packet[ihl + 12] >> 4) & 0x0F) * 4);
                // Before options are walked, the data offset must be at least 20 and fit inside
                // the buffer.
                if (dataOffset < 20 || packet.Length < ihl + dataOffset)
                {
                    return PreparedActivePacketResult.ActivePacketDrop(
                        entry.Identity,
                        entry,
                        "InvalidTcpDataOffset");
                }

                int optIdx = ihl + 20;
                int optEnd = ihl + dataOffset;
                while (optIdx < optEnd)
                {
                    byte kind = packet[optIdx];
                    if (kind == 0)
                    {
                        break; // EOL
                    }
                    else if (kind == 1)
                    {
                        optIdx++; // NOP
                    }
                    else
                    {
                        if (optIdx + 1 >= optEnd)
                        {
                            return PreparedActivePacketResult.ActivePacketDrop(
                                entry.Identity,
                                entry,
                                "MalformedTcpOptionTruncated");
                        }
                        byte len = packet[optIdx + 1];
                        if (len < 2 || optIdx + len > optEnd)
                        {
                            return PreparedActivePacketResult.ActivePacketDrop(
                                entry.Identity,
                                entry,
                                "MalformedTcpOptionLength");
                        }
                        if (kind == 2 && len != 4)
                        {
                            return PreparedActivePacketResult.ActivePacketDrop(
                                entry.Identity,
                                entry,
                                "MalformedTcpMssLength");
                        }
                        optIdx += len;
                    }
                }
            }
        }

        var rewrittenBytes = RewriteOutboundPacket(
            packet, entry, parsed.Protocol, isTcpSyn,
            maxTcpSynMss: pmtu?.DownlinkTcpSynMss ?? MaxTcpSynMss,
            innerMtu: pmtu?.DownlinkInnerMtu);

        // Observe runs after the rewrite. If it fails, the rewritten bytes are discarded and the
        // packet is dropped.
        if (!_translationTable.Observe(entry.Identity))
        {
            return PreparedActivePacketResult.ActivePacketDrop(
                entry.Identity,
                entry,
                "MappingObserveFailed");
        }

        return PreparedActivePacketResult.Prepared(entry.Identity, entry, rewrittenBytes);
    }

    /// <summary>
    /// Rewrites source addressing and port in network byte order, clamps TCP MSS option,
    /// and computes checksums in software. Restore is deliberately not implemented here.
    /// </summary>
    internal static byte[] RewriteOutboundPacket(
        ReadOnlySpan<byte> originalPacket,
        TranslationEntry entry,
        TransportProtocol protocol,
        bool isTcpSyn,
        ushort maxTcpSynMss = MaxTcpSynMss,
        int? innerMtu = null)
    {
        // The rewrite works on a copy, so the caller's buffer is never modified.
        var rewrittenBytes = new byte[originalPacket.Length];
        originalPacket.CopyTo(rewrittenBytes);

        // Precondition: the caller has already validated header lengths and TCP options, so no
        // bounds are checked here.
        int ipHeaderLength = (rewrittenBytes[0] & 0x0F) * 4;
        // totalLength, not the buffer length, bounds the transport segment. Bytes past the IPv4
        // total length stay out of the checksum.
        ushort totalLength = BinaryPrimitives.ReadUInt16BigEndian(rewrittenBytes.AsSpan(2, 2));

        // 1. Rewrite Source Address in Network Byte Order
        BinaryPrimitives.WriteUInt32BigEndian(
            rewrittenBytes.AsSpan(12, 4), entry.ReverseTuple.TranslatedClientAddressNbo);

        // 2. Rewrite Source Port in Network Byte Order
        BinaryPrimitives.WriteUInt16BigEndian(
            rewrittenBytes.AsSpan(ipHeaderLength, 2), entry.ReverseTuple.TranslatedClientPort);

        // 3. TCP MSS Option Clamping on SYN packets
        if (protocol == TransportProtocol.Tcp && isTcpSyn)
        {
            int tcpHeaderLength = (byte)(((rewrittenBytes[ipHeaderLength + 12] >> 4) & 0x0F) * 4);
            int optIdx = ipHeaderLength + 20;
            int optEnd = ipHeaderLength + tcpHeaderLength;
            var mssCeiling = GetTcpSynMssCeiling(ipHeaderLength, tcpHeaderLength,
                maxTcpSynMss, innerMtu);

            while (optIdx < optEnd)
            {
                byte kind = rewrittenBytes[optIdx];
                if (kind == 0)
                {
                    break; // EOL
                }
                else if (kind == 1)
                {
                    optIdx++; // NOP
                }
                else
                {
                    byte len = rewrittenBytes[optIdx + 1];
                    if (kind == 2 && len == 4)
                    {
                        ushort currentMss = BinaryPrimitives.ReadUInt16BigEndian(
                            rewrittenBytes.AsSpan(optIdx + 2, 2));
                        // The MSS is only lowered, never raised.
                        if (currentMss > mssCeiling)
                        {
                            BinaryPrimitives.WriteUInt16BigEndian(
                                rewrittenBytes.AsSpan(optIdx + 2, 2), mssCeiling);
                        }
                    }
                    optIdx += len;
                }
            }
        }

        // 4. Calculate and write IPv4 header checksum
        // Clear checksum field first for correct calculation
        rewrittenBytes[10] = 0;
        rewrittenBytes[11] = 0;
        // The IPv4 checksum covers the header only, and it must be redone after the source address
        // changes.
        ushort ipChecksum = ComputeIpChecksum(rewrittenBytes.AsSpan(0, ipHeaderLength));
        BinaryPrimitives.WriteUInt16BigEndian(rewrittenBytes.AsSpan(10, 2), ipChecksum);

        // 5. Calculate and write transport layer checksum including the rewritten IPv4 pseudo header
        uint pseudoSrcIp = entry.ReverseTuple.TranslatedClientAddressNbo;
        // The pseudo header uses the translated source and the remote address. The destination
        // bytes in the packet are left unchanged.
        uint pseudoDstIp = entry.ReverseTuple.RemoteAddressNbo;

        if (protocol == TransportProtocol.Tcp)
        {
            // Clear TCP checksum field (offset 16 within TCP header)
            rewrittenBytes[ipHeaderLength + 16] = 0;
            rewrittenBytes[ipHeaderLength + 17] = 0;

            // The transport checksum covers the pseudo header, the transport header and the
            // payload, so it runs after the port and MSS rewrites.
            byte[] segment = rewrittenBytes.AsSpan(ipHeaderLength, totalLength - ipHeaderLength).ToArray();

            ushort tcpChecksum = ComputeTransportChecksum(pseudoSrcIp, pseudoDstIp, 6, segment);
            BinaryPrimitives.WriteUInt16BigEndian(
                rewrittenBytes.AsSpan(ipHeaderLength + 16, 2), tcpChecksum);
        }
        else
        {
            // Clear UDP checksum field (offset 6 within UDP header)
            rewrittenBytes[ipHeaderLength + 6] = 0;
            rewrittenBytes[ipHeaderLength + 7] = 0;

            byte[] segment = rewrittenBytes.AsSpan(ipHeaderLength, totalLength - ipHeaderLength).ToArray();

            ushort udpChecksum = ComputeTransportChecksum(pseudoSrcIp, pseudoDstIp, 17, segment);
            BinaryPrimitives.WriteUInt16BigEndian(
                rewrittenBytes.AsSpan(ipHeaderLength + 6, 2), udpChecksum);
        }

        return rewrittenBytes;
    }

    internal static ushort GetTcpSynMssCeiling(
        int ipHeaderLength,
        int tcpHeaderLength,
        ushort maxTcpSynMss = MaxTcpSynMss,
        int? innerMtu = null)
    {
        var selected = maxTcpSynMss;
        // Example: an inner MTU of 1280 gives 1280 - 40 = 1240, below the default 1400. 40 is the
        // minimum IPv4 plus TCP header, and an inner MTU below 40 yields 0.
        if (innerMtu is { } inner)
        {
            // A TCP MSS is the maximum TCP payload carried by the inner IPv4 datagram. The selected
            // inner MTU is expressed in that same IP-packet domain, so no tunnel/application overhead
            // is added/subtracted here.
            selected = (ushort)Math.Min(selected, Math.Max(0, inner - 40));
        }

        return selected;
    }

    /// <summary>
    /// Computes standard IPv4 header 1's complement checksum over the given byte span.
    /// </summary>
    internal static ushort ComputeIpChecksum(ReadOnlySpan<byte> header)
    {
        uint sum = 0;
        for (int i = 0; i < header.Length - 1; i += 2)
        {
            sum += BinaryPrimitives.ReadUInt16BigEndian(header.Slice(i, 2));
        }
        // An odd trailing byte counts as the high byte of a zero-padded word.
        if ((header.Length & 1) != 0)
        {
            sum += (uint)header[^1] << 8;
        }
        // Carries are folded back into the low 16 bits, e.g. 0x1_2345 becomes 0x2346.
        while ((sum >> 16) != 0)
        {
            sum = (sum & 0xFFFF) + (sum >> 16);
        }
        return (ushort)~sum;
    }

    /// <summary>
    /// Computes TCP or UDP transport layer checksum (including IPv4 pseudo header words)
    /// over the given byte span. Clean Path parser rejects IPv6, so V4 pseudo words are fixed.
    /// </summary>
    internal static ushort ComputeTransportChecksum(
        uint srcIpNbo,
        uint dstIpNbo,
        byte protocol,
        ReadOnlySpan<byte> transportSegment)
    {
        uint sum = 0;
        // Pseudo header
        sum += (srcIpNbo >> 16) & 0xFFFF;
        sum += srcIpNbo & 0xFFFF;
        sum += (dstIpNbo >> 16) & 0xFFFF;
        sum += dstIpNbo & 0xFFFF;
        // The protocol is a word with a zero high byte. The length fits a ushort because both
        // callers refuse packets over 65535 bytes.
        sum += protocol;
        sum += (ushort)transportSegment.Length;

        // Segment data
        int len = transportSegment.Length;
        for (int i = 0; i < len - 1; i += 2)
        {
            sum += BinaryPrimitives.ReadUInt16BigEndian(transportSegment.Slice(i, 2));
        }
        if ((len & 1) != 0)
        {
            sum += (uint)transportSegment[len - 1] << 8;
        }

        while ((sum >> 16) != 0)
        {
            sum = (sum & 0xFFFF) + (sum >> 16);
        }

        ushort checksum = (ushort)~sum;
        // A computed UDP checksum of 0 is sent as 0xFFFF, because 0 in the UDP field means no
        // checksum.
        if (protocol == 17 && checksum == 0)
        {
            checksum = 0xFFFF;
        }
        return checksum;
    }
}
