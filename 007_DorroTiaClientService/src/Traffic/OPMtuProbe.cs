/*
 * Builds and checks MTU probe packets that belong to one round. Each packet has the tag "GRMT",
 * version 2, a kind, a direction, a 16-byte round id, a big-endian trial number and an outer IPv4
 * size. Kind 1 packets are sized to the outer value minus 28 bytes, and other kinds are header
 * only. Decoding rejects packets whose layout, round or length differs from what encoding
 * produces.
 */
using System.Buffers.Binary;
using DorroTia.Client.Contracts;

namespace DorroTia.Client.Service.Traffic;

internal readonly record struct MtuProbeFrame(
    byte Kind, byte Direction, uint Trial, ushort OuterIpv4);

internal sealed class MtuProbeCodec
{
    /// <summary>
    /// Layout: 0-3 tag, 4 version, 5 kind, 6 direction, 8-23 round, 24-27 trial, 28-29 outer size.
    /// Bytes 7, 30 and 31 stay zero.
    /// </summary>
    internal const int HeaderBytes = 32;
    private readonly byte[] round;

    internal MtuProbeCodec(SessionAccessMtuProbe probe)
    {
        round = Convert.FromHexString(probe.RoundId);
        // FromHexString already throws FormatException on bad hex; this adds the 16-byte length
        // rule.
        if (round.Length != 16) throw new FormatException("GRMT round is 16 bytes");
    }

    internal byte[] Encode(byte kind, byte direction, uint trial, int outerIpv4)
    {
        if (kind is < 1 or > 3 || direction is < 1 or > 2 || outerIpv4 is < 60 or > 65535)
            throw new ArgumentException("MTU_PROBE_INVALID");
        // For example, kind 1 with outer 1400 gives a 1372-byte packet. The minimum outer value of
        // 60 gives 32 bytes, which is exactly the header.
        var packet = new byte[kind == 1 ? outerIpv4 - 28 : HeaderBytes];
        "GRMT"u8.CopyTo(packet);
        packet[4] = 2;
        packet[5] = kind;
        packet[6] = direction;
        round.CopyTo(packet, 8);
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(24), trial);
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(28), checked((ushort)outerIpv4));
        return packet;
    }

    internal bool TryDecode(ReadOnlySpan<byte> packet, out MtuProbeFrame frame)
    {
        frame = default;
        if (packet.Length < HeaderBytes || !packet[..4].SequenceEqual("GRMT"u8) || packet[4] != 2
            || packet[5] is < 1 or > 3 || packet[6] is < 1 or > 2
            || !packet.Slice(8, 16).SequenceEqual(round))
            return false;
        var trial = BinaryPrimitives.ReadUInt32BigEndian(packet[24..]);
        var outer = BinaryPrimitives.ReadUInt16BigEndian(packet[28..]);
        // Length must match Encode exactly: kind 1 with outer 1400 needs 1372 bytes. Outer values
        // below 60 fail, as they do in Encode.
        if (outer < 60 || packet.Length != (packet[5] == 1 ? outer - 28 : HeaderBytes))
            return false;
        frame = new(packet[5], packet[6], trial, outer);
        return true;
    }
}

/// <summary>
/// Rtt defaults to zero when only an outcome is given.
/// </summary>
internal readonly record struct MtuTrial(
    MtuTrialOutcome Outcome, TimeSpan Rtt = default);
