/*
 * Builds and checks fixed 24-byte probe packets for plain UDP round-trip measurement, and declares
 * records for probe samples, counters and a failure ratio. A packet holds four magic bytes, a kind
 * byte, three zero bytes, then a big-endian nonce at offset 8 and a sequence at offset 16.
 */
using System.Buffers.Binary;

namespace DorroTia.Client.Service.Traffic;

internal static class PlainUdpProbeCodec
{
    internal const int Size = 24;
    internal const byte Request = 1;
    internal const byte Reply = 2;
    internal static bool HasMagic(ReadOnlySpan<byte> packet) => packet.StartsWith("GRP1"u8);

    internal static byte[] Encode(byte kind, ulong nonce, ulong sequence)
    {
        var packet = new byte[Size];
        "GRP1"u8.CopyTo(packet);
        // Encode writes any kind byte, but only Request or Reply will pass TryDecode; bytes 5 to 7
        // stay zero from the new array.
        packet[4] = kind;
        BinaryPrimitives.WriteUInt64BigEndian(packet.AsSpan(8), nonce);
        BinaryPrimitives.WriteUInt64BigEndian(packet.AsSpan(16), sequence);
        return packet;
    }

    internal static bool TryDecode(ReadOnlySpan<byte> packet,
        out byte kind, out ulong nonce, out ulong sequence)
    {
        // Outputs are zeroed first, so a rejected packet leaves no partial values.
        kind = 0;
        nonce = 0;
        sequence = 0;
        // Rejects any length other than 24, a wrong magic prefix, an unknown kind or nonzero
        // padding.
        if (packet.Length != Size || !HasMagic(packet) ||
            packet[4] is not (Request or Reply) ||
            packet[5] != 0 || packet[6] != 0 || packet[7] != 0)
        {
            return false;
        }
        kind = packet[4];
        nonce = BinaryPrimitives.ReadUInt64BigEndian(packet[8..]);
        sequence = BinaryPrimitives.ReadUInt64BigEndian(packet[16..]);
        return true;
    }
}

internal readonly record struct PlainProbeSample(
    ulong Sequence,
    PlainProbeOutcome Outcome,
    long EventUs,
    long AvailableUs,
    TimeSpan? RoundTripTime = null);

internal readonly record struct PlainProbeSnapshot(
    bool Active,
    int PendingRequests,
    long AdmittedRequests,
    long Replies,
    long TimedOutRequests,
    long RejectedRequests,
    long UnknownSubmissions,
    long UnknownSubmissionReplies,
    long UnknownSubmissionTimeouts,
    long LateReplies,
    long DuplicateReplies,
    long UnmatchedReplies,
    long StoppedPendingRequests,
    PlainProbeSample? Latest);

internal readonly record struct PlainProbeQuality(
    int Completed,
    int Failed,
    ulong LatestFailureSequence,
    long LatestFailureUs)
{
    /// <summary>
    /// Failed divided by Completed, or null when nothing completed; 3 failed of 12 completed gives
    /// 0.25.
    /// </summary>
    internal double? JointFailure => Completed is 0 ? null : (double)Failed / Completed;
}
