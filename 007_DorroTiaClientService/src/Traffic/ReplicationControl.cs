/*
 * Serializes and parses SCF1 control frames and wraps them in a small IPv4 packet. Encode and
 * TryDecode share one layout: an 88-byte fixed header, a body chosen by the (role, kind,
 * direction) tuple, and, for role 1, a pressure byte plus the actual policy. WrapIpv4 encodes the
 * frame and prefixes an IPv4 header. TryConsumeIpv4 checks that header, decodes the frame and
 * passes role-1 frames to the caller's callbacks.
 */
using System.Buffers.Binary;
using DorroTia.Client.Product;

namespace DorroTia.Client.Service.Traffic;

internal static class ReplicationControl
{
    /// <summary>
    /// The header is 4 magic bytes, plus version, role, kind and direction at one byte each, plus
    /// 16 session, 8 sequence, 8 epoch, 32 key tag, 8 operation and 8 transmission bytes: 88 in
    /// all.
    /// </summary>
    internal const int HeaderBytes = 88;

    internal static bool HasMagic(ReadOnlySpan<byte> frame) =>
        frame.Length >= 4 && frame[..4].SequenceEqual("SCF1"u8);

    internal static byte[] Encode(ControlFrame f)
    {
        f.Scope.Validate();
        using var ms = new MemoryStream();
        ms.Write("SCF1"u8);
        ms.WriteByte(3); ms.WriteByte(f.Role); ms.WriteByte((byte)f.Kind); ms.WriteByte(f.Direction);
        ms.Write(f.Scope.WireSession); Big(ms, f.Scope.Sequence); Big(ms, f.Scope.TransportEpoch);
        ms.Write(f.Scope.KeyTag); Big(ms, f.Operation); Big(ms, f.Transmission);
        // Only four combinations are legal, and the body type must match. Anything else throws
        // before any bytes are returned.
        switch (f.Role, f.Kind, f.Direction)
        {
            case (0, ControlKind.Set, 1) when f.Body is ControlPolicy x:
                Policy(ms, x, false); break;
            case (0, ControlKind.ReadState, 1) when f.Body is ControlEmpty: break;
            case (1, ControlKind.Result, 1) when f.Body is ControlResult x: ms.WriteByte(x.Disposition); break;
            case (1, ControlKind.ActualState, 1) when f.Body is ControlEmpty: break;
            default: throw new FormatException("SCF1 role/kind/body");
        }
        // Role 1 frames always append pressure and the actual policy with FromCounter, so
        // DownState must be set for them.
        if (f.Role == 1) { ms.WriteByte((byte)f.DownState!.Pressure); Policy(ms, f.DownState.Actual, true); }
        return ms.ToArray();
    }

    internal static bool TryDecode(ReadOnlySpan<byte> bytes, out ControlFrame? frame)
    {
        frame = null;
        // A truncated frame raises EndOfStreamException from Reader.Take, and a bad varint raises
        // FormatException. The filter below turns both into false.
        try
        {
            var r = new Reader(bytes);
            if (!r.Take(4).SequenceEqual("SCF1"u8) || r.Byte() != 3) return false;
            byte role = r.Byte(); var kind = (ControlKind)r.Byte(); byte dir = r.Byte();
            if (role > 1 || dir != 1) return false;
            var scope = new ControlScope(r.Take(16).ToArray(), r.Big(), r.Big(), r.Take(32).ToArray());
            ulong op = r.Big(), tx = r.Big();
            ControlBody body = (role, kind, dir) switch
            {
                (0, ControlKind.Set, 1) => ReadPolicy(ref r, false),
                (0, ControlKind.ReadState, 1) => new ControlEmpty(),
                (1, ControlKind.Result, 1) => new ControlResult(r.Byte()),
                (1, ControlKind.ActualState, 1) => new ControlEmpty(),
                _ => throw new FormatException("SCF1 kind")
            };
            ControlDownState? state = null;
            if (role == 1) state = new ControlDownState((ControlPressure)r.Byte(), ReadPolicy(ref r, true));
            // Trailing bytes invalidate the frame, so a decode consumes the input exactly.
            if (!r.AtEnd) return false;
            frame = new ControlFrame(role, kind, dir, scope, op, tx, body, state);
            return true;
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or OverflowException or EndOfStreamException) { return false; }
    }

    /// <summary>
    /// The field order must match ReadPolicy: varint Revision, varint ExecutionEpoch, MeanExtra as
    /// raw big-endian IEEE 754 bits, varint SpreadUs, and FromCounter only for actual policies.
    /// </summary>
    private static void Policy(Stream s, ControlPolicy x, bool actual)
    {
        UInts(s, x.Revision, x.ExecutionEpoch);
        Big(s, unchecked((ulong)BitConverter.DoubleToInt64Bits(x.MeanExtra)));
        UInts(s, x.SpreadUs); if (actual) UInts(s, x.FromCounter);
    }

    private static ControlPolicy ReadPolicy(ref Reader r, bool actual)
    {
        ulong revision = r.UInt(), epoch = r.UInt(), spread; double mean = BitConverter.Int64BitsToDouble(unchecked((long)r.Big())); spread = r.UInt();
        return new ControlPolicy(revision, epoch, mean, spread, actual ? r.UInt() : 0);
    }

    private static void Big(Stream s, ulong value) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteUInt64BigEndian(b, value); s.Write(b); }
    /// <summary>
    /// Base-128 varint, low 7 bits first, with the high bit set while more bytes follow. For
    /// example, 300 becomes 0xAC 0x02.
    /// </summary>
    private static void UInts(Stream s, params ulong[] values) { foreach (ulong value in values) { ulong x = value; while (x >= 128) { s.WriteByte((byte)(x | 128)); x >>= 7; } s.WriteByte((byte)x); } }

    internal static byte[] WrapIpv4(ControlFrame frame, uint clientIp, byte protocol, ControlPacketBudget budget)
    {
        // Only 253 and 254, the IPv4 experimental protocol numbers, may carry frames.
        if (protocol is not (253 or 254)) throw new ArgumentException("SCF1 carrier protocol");
        byte[] payload = Encode(frame); int length = checked(20 + payload.Length);
        if (!budget.FitsInner(length)) throw new ArgumentException("SCF1 exceeds access control budget");
        // The new array is zeroed, so the fields left untouched are zero. 0x45 means IPv4 with a
        // 20-byte header, and the TTL is 64.
        var bytes = new byte[length]; bytes[0] = 0x45; bytes[8] = 64; bytes[9] = protocol;
        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(2), checked((ushort)length));
        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(6), 0x4000); BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(12), clientIp); BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(16), clientIp);
        // The checksum is computed while its own field is still zero.
        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(10), TunnelPacketPreparer.ComputeIpChecksum(bytes.AsSpan(0, 20)));
        payload.CopyTo(bytes, 20); return bytes;
    }

    /// <summary>
    /// Returns false if the packet is not a carrier, leaving it to the caller. Returns true if it
    /// is consumed, and valid tells whether the frame was accepted.
    /// </summary>
    internal static bool TryConsumeIpv4(ReadOnlySpan<byte> inner, uint clientIp, byte protocol,
        Func<ControlScope, bool> resolveLiveOwnerAndKey, Action<ControlFrame> accept, out bool valid)
    {
        valid = false;
        if (inner.Length < 24 || inner[9] != protocol || !HasMagic(inner[20..])) return false;
        int total = BinaryPrimitives.ReadUInt16BigEndian(inner[2..]);
        // A claimed packet is dropped (true, valid false) unless all of these hold. The header is
        // 20 bytes with a total length that fits the buffer. No flag other than DF is set and the
        // fragment offset is zero. The header checksum verifies. Both addresses equal clientIp.
        // Bytes 20..total decode exactly. The role is 1. The owner callback approves the scope.
        // Bytes past total are ignored.
        if (inner[0] != 0x45 || protocol is not (253 or 254) || total < 24 || total > inner.Length ||
            (BinaryPrimitives.ReadUInt16BigEndian(inner[6..]) & 0xbfff) != 0 ||
            TunnelPacketPreparer.ComputeIpChecksum(inner[..20]) != 0 ||
            BinaryPrimitives.ReadUInt32BigEndian(inner[12..]) != clientIp ||
            BinaryPrimitives.ReadUInt32BigEndian(inner[16..]) != clientIp ||
            !TryDecode(inner[20..total], out ControlFrame? decoded) ||
            decoded!.Role != 1 || !resolveLiveOwnerAndKey(decoded.Scope)) return true;
        accept(decoded);
        valid = true;
        return true;
    }

    private ref struct Reader(ReadOnlySpan<byte> bytes)
    {
        private readonly ReadOnlySpan<byte> _bytes = bytes;
        private int _position;
        internal bool AtEnd => _position == _bytes.Length;
        internal ReadOnlySpan<byte> Take(int n) { if (n > _bytes.Length - _position) throw new EndOfStreamException(); var s = _bytes.Slice(_position, n); _position += n; return s; }
        internal byte Byte() => Take(1)[0];
        internal ulong Big() => BinaryPrimitives.ReadUInt64BigEndian(Take(8));
        /// <summary>
        /// This is the inverse of UInts. Nine bytes hold 63 bits, so a tenth byte may only be 0 or
        /// 1, and a longer run counts as overflow.
        /// </summary>
        internal ulong UInt() { ulong v=0; for (int i=0;i<10;i++){byte b=Byte(); if(i==9&&b>1) throw new FormatException("SCF1 uint overflow"); v|=(ulong)(b&127)<<(7*i); if((b&128)==0) return v;} throw new FormatException("SCF1 uint overflow"); }
    }
}
