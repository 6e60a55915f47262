/*
 * Splits whole IPv4 datagrams to fit an MTU, builds ICMP "fragmentation needed" replies for
 * oversized datagrams that may not be split, and reassembles UDP fragments back into one datagram.
 * Ipv4Identification supplies the 16-bit identification values stamped on outgoing packets.
 * Ipv4UdpReassembler keeps pending assemblies keyed by source, destination, protocol and
 * identification, along with the start time of the oldest one. Each Accept call first drops
 * assemblies older than Lifetime, then merges the new fragment. Header and transport checksums
 * come from TunnelPacketPreparer helpers.
 */
using System.Buffers.Binary;
using System.Net.Sockets;

namespace DorroTia.Client.Service.Traffic;

internal static class Ipv4Fragmentation
{
    /// <summary>
    /// Mask 0x3fff covers the MF flag and the 13-bit offset, so a nonzero result marks a fragment
    /// whatever DF says; packets under 20 bytes report false.
    /// </summary>
    internal static bool IsFragment(ReadOnlySpan<byte> packet)
    {
        return packet.Length >= 20 &&
            (BinaryPrimitives.ReadUInt16BigEndian(packet[6..]) & 0x3fff) != 0;
    }

    /// <summary>
    /// Takes only an unfragmented, well-formed datagram. If it already fits, one copy comes back,
    /// and it gets the new identification and checksum only when DF is clear. An oversized datagram
    /// with DF set throws.
    /// </summary>
    internal static IReadOnlyList<byte[]> Split(
        ReadOnlySpan<byte> packet,
        int mtu,
        ushort identification)
    {
        var headerLength = ValidateComplete(packet);
        var flagsOffset = BinaryPrimitives.ReadUInt16BigEndian(packet[6..]);
        if (packet.Length <= mtu)
        {
            var copy = packet.ToArray();
            if ((flagsOffset & 0x4000) == 0)
            {
                BinaryPrimitives.WriteUInt16BigEndian(copy.AsSpan(4), identification);
                copy[10] = copy[11] = 0;
                BinaryPrimitives.WriteUInt16BigEndian(copy.AsSpan(10),
                    TunnelPacketPreparer.ComputeIpChecksum(copy.AsSpan(0, headerLength)));
            }
            return [copy];
        }

        if ((flagsOffset & 0x4000) != 0) throw new InvalidOperationException("IPV4_DF_SET");
        // Later fragments carry only options whose copied bit is set, padded to a 4-byte multiple.
        var options = CopiedOptions(packet.Slice(20, headerLength - 20));
        var fragments = new List<byte[]>();
        // offset counts payload bytes. Example with a 20-byte header, 1500-byte packet and MTU
        // 576: counts are 552, 552 and 376, with offset fields 0, 69 and 138, and MF is set on the
        // first two.
        for (var offset = 0; offset < packet.Length - headerLength;)
        {
            var fragmentHeaderLength = offset == 0 ? headerLength : 20 + options.Length;
            var count = Math.Min(
                mtu - fragmentHeaderLength,
                packet.Length - headerLength - offset);
            var notLast = count < packet.Length - headerLength - offset;
            // Every fragment but the last must carry a multiple of 8 bytes, because the offset
            // field counts 8-byte units.
            if (notLast) count &= ~7;
            // This happens when the MTU leaves fewer than 8 payload bytes after the header.
            if (count <= 0) throw new ArgumentOutOfRangeException(nameof(mtu), "MTU cannot carry IPv4 fragment payload.");
            var datagram = new byte[fragmentHeaderLength + count];
            packet[..20].CopyTo(datagram);
            if (offset == 0) packet.Slice(20, headerLength - 20).CopyTo(datagram.AsSpan(20));
            else options.CopyTo(datagram, 20);
            // IHL is rewritten because non-first fragments may carry a shorter header than the
            // original.
            datagram[0] = (byte)(0x40 | (fragmentHeaderLength / 4));
            BinaryPrimitives.WriteUInt16BigEndian(datagram.AsSpan(2), checked((ushort)datagram.Length));
            BinaryPrimitives.WriteUInt16BigEndian(datagram.AsSpan(4), identification);
            BinaryPrimitives.WriteUInt16BigEndian(
                datagram.AsSpan(6),
                checked((ushort)((notLast ? 0x2000 : 0) | (offset / 8))));
            packet.Slice(headerLength + offset, count).CopyTo(datagram.AsSpan(fragmentHeaderLength));
            // The checksum field is zeroed so the recomputed sum does not include the old value.
            datagram[10] = datagram[11] = 0;
            BinaryPrimitives.WriteUInt16BigEndian(
                datagram.AsSpan(10),
                TunnelPacketPreparer.ComputeIpChecksum(datagram.AsSpan(0, fragmentHeaderLength)));
            fragments.Add(datagram);
            offset += count;
        }
        return fragments;
    }

    /// <summary>
    /// Builds an ICMP type 3 code 4 message from knownIngressAddress to the original source,
    /// carrying mtu as the next-hop MTU. Throws unless DF is set, the datagram exceeds mtu, and mtu
    /// lies within 68..65535.
    /// </summary>
    internal static byte[] FragmentationNeeded(
        ReadOnlySpan<byte> original,
        int mtu,
        uint knownIngressAddress)
    {
        var headerLength = ValidateComplete(original);
        if (mtu < 68 || mtu > ushort.MaxValue ||
            (BinaryPrimitives.ReadUInt16BigEndian(original[6..]) & 0x4000) == 0 ||
            original.Length <= mtu)
        {
            throw new ArgumentException("PMTU feedback requires an oversized DF datagram.");
        }
        // Quotes the original header plus at most 8 payload bytes.
        var quotedLength = Math.Min(original.Length, headerLength + 8);
        // Adds 20 bytes for the outer IP header and 8 for the ICMP header.
        var error = new byte[28 + quotedLength];
        error[0] = 0x45;
        error[8] = 64;
        error[9] = 1;
        BinaryPrimitives.WriteUInt16BigEndian(error.AsSpan(2), checked((ushort)error.Length));
        BinaryPrimitives.WriteUInt32BigEndian(error.AsSpan(12), knownIngressAddress);
        original[12..16].CopyTo(error.AsSpan(16));
        error[20] = 3;
        error[21] = 4;
        // Bytes 24-25 stay zero; bytes 26-27 carry the next-hop MTU.
        BinaryPrimitives.WriteUInt16BigEndian(error.AsSpan(26), checked((ushort)mtu));
        original[..quotedLength].CopyTo(error.AsSpan(28));
        // Bytes 38-39 are the quoted header's checksum, recomputed over the quoted header. The
        // order is quoted header, then ICMP over everything from byte 20, then the outer header,
        // because each later sum covers the earlier fields.
        error[38] = error[39] = 0;
        BinaryPrimitives.WriteUInt16BigEndian(error.AsSpan(38),
            TunnelPacketPreparer.ComputeIpChecksum(error.AsSpan(28, headerLength)));
        BinaryPrimitives.WriteUInt16BigEndian(error.AsSpan(22),
            TunnelPacketPreparer.ComputeIpChecksum(error.AsSpan(20)));
        BinaryPrimitives.WriteUInt16BigEndian(error.AsSpan(10),
            TunnelPacketPreparer.ComputeIpChecksum(error.AsSpan(0, 20)));
        return error;
    }

    /// <summary>
    /// Rejects anything that is not IPv4 or whose total-length field differs from the span length.
    /// Mask 0xbfff lets DF through but rejects MF, a nonzero offset and the reserved bit. Malformed
    /// options throw through CopiedOptions.
    /// </summary>
    private static int ValidateComplete(ReadOnlySpan<byte> packet)
    {
        if (packet.Length < 20 || (packet[0] >> 4) != 4) throw new ArgumentException("IPV4_INVALID");
        var headerLength = (packet[0] & 0x0f) * 4;
        if (headerLength < 20 || headerLength > packet.Length ||
            BinaryPrimitives.ReadUInt16BigEndian(packet[2..]) != packet.Length ||
            (BinaryPrimitives.ReadUInt16BigEndian(packet[6..]) & 0xbfff) != 0)
        {
            throw new ArgumentException("IPV4_COMPLETE_REQUIRED");
        }
        CopiedOptions(packet.Slice(20, headerLength - 20));
        return headerLength;
    }

    /// <summary>
    /// Walks the option list: type 0 ends it, type 1 is a single byte, and any other type needs a
    /// length byte of at least 2 that stays in bounds, or the method throws. Options with bit 0x80
    /// set are copied whole.
    /// </summary>
    private static byte[] CopiedOptions(ReadOnlySpan<byte> options)
    {
        var output = new List<byte>();
        for (var offset = 0; offset < options.Length;)
        {
            var type = options[offset];
            if (type == 0) break;
            if (type == 1) offset++;
            else
            {
                if (offset + 1 >= options.Length || options[offset + 1] < 2 ||
                    offset + options[offset + 1] > options.Length)
                {
                    throw new ArgumentException("IPV4_OPTIONS_INVALID");
                }
                var length = options[offset + 1];
                if ((type & 0x80) != 0)
                    for (var index = 0; index < length; index++) output.Add(options[offset + index]);
                offset += length;
            }
        }
        while (output.Count % 4 != 0) output.Add(0);
        return output.ToArray();
    }
}

/// <summary>
/// next starts one below first, so the first call returns first. Interlocked gives concurrent
/// callers distinct values, and the cast wraps after 65535.
/// </summary>
internal sealed class Ipv4Identification(ushort first)
{
    private int next = first - 1;
    internal static Ipv4Identification Shared { get; } =
        new(unchecked((ushort)System.Security.Cryptography.RandomNumberGenerator.GetInt32(65536)));
    internal ushort Next() => unchecked((ushort)Interlocked.Increment(ref next));
}

internal sealed class Ipv4UdpReassembler(TimeProvider clock)
{
    internal static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(60);
    private readonly Dictionary<Key, Assembly> _pending = [];
    /// <summary>
    /// Start timestamp of the oldest pending assembly, or null when none is pending. It lets Expire
    /// return early until that assembly reaches Lifetime.
    /// </summary>
    private long? _oldestStarted;

    internal void Clear()
    {
        _pending.Clear();
        _oldestStarted = null;
    }

    internal void Expire()
    {
        var now = clock.GetTimestamp();
        if (_oldestStarted is not long oldest || clock.GetElapsedTime(oldest, now) < Lifetime) return;
        _oldestStarted = null;
        // Iterates over a snapshot so entries can be removed, and recomputes the oldest start
        // among the survivors.
        foreach (var item in _pending.ToArray())
        {
            if (clock.GetElapsedTime(item.Value.Started, now) >= Lifetime) _pending.Remove(item.Key);
            else if (_oldestStarted is not long current || item.Value.Started < current) _oldestStarted = item.Value.Started;
        }
    }

    /// <summary>
    /// complete is filled only when the result is Complete; reason always names the outcome.
    /// </summary>
    internal Ipv4ReassemblyDisposition Accept(
        ReadOnlySpan<byte> packet,
        out byte[] complete,
        out string reason)
    {
        complete = [];
        reason = "Ipv4UdpFragmentPending";
        Expire();
        // Only protocol 17 (UDP) is accepted.
        if (packet.Length < 20 || packet[0] >> 4 != 4 || packet[9] != 17)
        {
            reason = "InvalidIpv4UdpFragment";
            return Ipv4ReassemblyDisposition.Invalid;
        }
        var key = new Key(
            BinaryPrimitives.ReadUInt32BigEndian(packet[12..]),
            BinaryPrimitives.ReadUInt32BigEndian(packet[16..]),
            packet[9],
            BinaryPrimitives.ReadUInt16BigEndian(packet[4..]));
        var headerLength = (packet[0] & 0x0f) * 4;
        var flagsOffset = BinaryPrimitives.ReadUInt16BigEndian(packet[6..]);
        var offset = (flagsOffset & 0x1fff) * 8;
        var moreFragments = (flagsOffset & 0x2000) != 0;
        var payloadLength = packet.Length - headerLength;
        var end = offset + payloadLength;
        // Rejects DF or reserved bits, unfragmented packets, non-final payloads that are not
        // multiples of 8, a header that does not checksum to zero, and bad options. Reject also
        // discards any partial assembly for this key.
        if (headerLength < 20 || headerLength > packet.Length ||
            BinaryPrimitives.ReadUInt16BigEndian(packet[2..]) != packet.Length ||
            (flagsOffset & 0xc000) != 0 ||
            (!moreFragments && offset == 0) ||
            payloadLength <= 0 ||
            (moreFragments && payloadLength % 8 != 0) ||
            end > 65535 - 20 ||
            TunnelPacketPreparer.ComputeIpChecksum(packet[..headerLength]) != 0 ||
            !OptionsValid(packet.Slice(20, headerLength - 20)))
        {
            return Reject(key, "InvalidIpv4UdpFragment", out reason);
        }

        if (!_pending.TryGetValue(key, out var assembly))
        {
            assembly = new Assembly(clock.GetTimestamp());
            _pending.Add(key, assembly);
            _oldestStarted ??= assembly.Started;
        }
        // Once the final length is known, no fragment may end past it, and a non-final one may not
        // reach it.
        if (assembly.PayloadLength is int known &&
            (end > known || (moreFragments && end >= known) ||
                (!moreFragments && end != known)))
        {
            return Reject(key, "ConflictingIpv4FragmentLength", out reason);
        }
        // A final fragment may not end before bytes already received, or at or before the end of a
        // non-final fragment.
        if (!moreFragments && (end < assembly.MaximumEnd || end <= assembly.MaximumNonFinalEnd))
            return Reject(key, "ConflictingIpv4FragmentLength", out reason);

        // The header comes only from the offset-0 fragment. A repeated first fragment must match
        // in header length and option bytes.
        if (offset == 0)
        {
            if (assembly.Header is { } existingHeader &&
                (existingHeader.Length != headerLength ||
                    !existingHeader.AsSpan(20).SequenceEqual(packet.Slice(20, headerLength - 20))))
            {
                return Reject(key, "ConflictingIpv4FragmentHeader", out reason);
            }
            assembly.Header ??= packet[..headerLength].ToArray();
        }

        if (assembly.Header is { } templateHeader &&
            Math.Max(end, assembly.MaximumEnd) + templateHeader.Length > 65535)
        {
            return Reject(key, "InvalidIpv4ReassembledLength", out reason);
        }
        var payload = packet[headerLength..];
        // Overlapping bytes must be identical to stored data; a changed overlap discards the whole
        // assembly.
        foreach (var piece in assembly.Pieces)
        {
            var start = Math.Max(offset, piece.Key);
            var finish = Math.Min(end, piece.Key + piece.Value.Length);
            if (finish > start && !payload.Slice(start - offset, finish - start).SequenceEqual(
                    piece.Value.AsSpan(start - piece.Key, finish - start)))
            {
                return Reject(key, "ConflictingIpv4FragmentOverlap", out reason);
            }
        }

        // Only gaps are stored, so Received counts each byte once. Example: with pieces [0,8) and
        // [16,24) held, a fragment [0,32) adds [8,16) and [24,32).
        var appended = new List<KeyValuePair<int, byte[]>>();
        var cursor = offset;
        foreach (var piece in assembly.Pieces)
        {
            if (piece.Key + piece.Value.Length <= cursor) continue;
            if (piece.Key >= end) break;
            if (piece.Key > cursor)
                appended.Add(new(cursor, payload.Slice(cursor - offset, piece.Key - cursor).ToArray()));
            cursor = Math.Max(cursor, piece.Key + piece.Value.Length);
            if (cursor >= end) break;
        }
        if (cursor < end) appended.Add(new(cursor, payload[(cursor - offset)..].ToArray()));
        foreach (var piece in appended)
        {
            assembly.Pieces.Add(piece.Key, piece.Value);
            assembly.Received += piece.Value.Length;
        }
        assembly.MaximumEnd = Math.Max(assembly.MaximumEnd, end);
        if (moreFragments) assembly.MaximumNonFinalEnd = Math.Max(assembly.MaximumNonFinalEnd, end);
        else assembly.PayloadLength = end;
        // EcnSeen sets one bit per ECN codepoint. Not-ECT (bit 1) mixed with any other codepoint
        // is rejected.
        assembly.EcnSeen |= 1 << (packet[1] & 0x03);
        if ((assembly.EcnSeen & 1) != 0 && assembly.EcnSeen != 1)
            return Reject(key, "ConflictingIpv4FragmentEcn", out reason);
        // Pieces never overlap, so Received equal to the final length means no gaps remain.
        if (assembly.Header is null || assembly.PayloadLength is null ||
            assembly.Received != assembly.PayloadLength.Value)
        {
            return Ipv4ReassemblyDisposition.Pending;
        }

        _pending.Remove(key);
        if (_pending.Count == 0) _oldestStarted = null;
        var udpLength = assembly.PayloadLength.Value;
        complete = new byte[assembly.Header.Length + udpLength];
        assembly.Header.CopyTo(complete, 0);
        foreach (var piece in assembly.Pieces)
            piece.Value.CopyTo(complete, assembly.Header.Length + piece.Key);
        var completeHeader = assembly.Header.Length;
        // The UDP length field must equal the reassembled payload length. A nonzero checksum must
        // verify to 0xffff; zero skips the check.
        if (udpLength < 8 ||
            BinaryPrimitives.ReadUInt16BigEndian(complete.AsSpan(completeHeader + 4)) != udpLength ||
            (BinaryPrimitives.ReadUInt16BigEndian(complete.AsSpan(completeHeader + 6)) != 0 &&
             TunnelPacketPreparer.ComputeTransportChecksum(
                key.Source, key.Destination, 17, complete.AsSpan(completeHeader)) != 0xffff))
        {
            complete = [];
            reason = "InvalidReassembledUdpLengthOrChecksum";
            return Ipv4ReassemblyDisposition.Invalid;
        }
        // If any fragment carried CE (codepoint 3), the result is marked CE.
        if ((assembly.EcnSeen & 0x08) != 0) complete[1] |= 0x03;
        // The first fragment's header is reused with a new total length, cleared flags and offset,
        // and a fresh checksum.
        BinaryPrimitives.WriteUInt16BigEndian(complete.AsSpan(2), (ushort)complete.Length);
        BinaryPrimitives.WriteUInt16BigEndian(complete.AsSpan(6), 0);
        complete[10] = complete[11] = 0;
        BinaryPrimitives.WriteUInt16BigEndian(complete.AsSpan(10),
            TunnelPacketPreparer.ComputeIpChecksum(complete.AsSpan(0, completeHeader)));
        reason = "Ipv4UdpReassembled";
        return Ipv4ReassemblyDisposition.Complete;
    }

    private Ipv4ReassemblyDisposition Reject(Key key, string why, out string reason)
    {
        _pending.Remove(key);
        if (_pending.Count == 0) _oldestStarted = null;
        reason = why;
        return Ipv4ReassemblyDisposition.Invalid;
    }

    /// <summary>
    /// Walks options like CopiedOptions but returns false instead of throwing, and copies nothing.
    /// </summary>
    private static bool OptionsValid(ReadOnlySpan<byte> options)
    {
        var offset = 0;
        while (offset < options.Length)
        {
            if (options[offset] == 0) return true;
            if (options[offset] == 1) offset++;
            else if (offset + 1 >= options.Length || options[offset + 1] < 2 ||
                offset + options[offset + 1] > options.Length) return false;
            else offset += options[offset + 1];
        }
        return true;
    }

    private readonly record struct Key(uint Source, uint Destination, byte Protocol, ushort Identification);

    /// <summary>
    /// Pieces maps payload offset to bytes. PayloadLength stays null until the final fragment
    /// arrives. MaximumEnd and MaximumNonFinalEnd track the furthest end seen overall and among MF
    /// fragments.
    /// </summary>
    private sealed class Assembly(long started)
    {
        internal readonly long Started = started;
        internal readonly SortedDictionary<int, byte[]> Pieces = [];
        internal byte[]? Header;
        internal int? PayloadLength;
        internal int Received;
        internal int MaximumEnd;
        internal int MaximumNonFinalEnd;
        internal int EcnSeen;
    }
}
