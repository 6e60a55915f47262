using System.Buffers.Binary;
using System.Text;

namespace DorroTia.Client.Service.DirectedDns;

/// <summary>One domain of a directed DNS selection; Match is "EXACT" or "SUFFIX".</summary>
internal sealed record DnsDomain(string Name, string Match)
{
    /// <summary>EXACT takes the name itself; SUFFIX also takes every name below it.</summary>
    internal bool Covers(string name) => name == Name ||
        Match == "SUFFIX" && name.Length > Name.Length && name.EndsWith(Name, StringComparison.Ordinal) &&
        name[name.Length - Name.Length - 1] == '.';
}

/// <summary>
/// The few DNS wire facts (RFC 1035, EDNS per RFC 6891) the directed resolver needs: a plain
/// one-question query, its name, the UDP size the asker accepts, and whether a reply answers it.
/// </summary>
internal static class DnsMessage
{
    internal const int HeaderSize = 12;
    const int ClassicUdpLimit = 512;
    const ushort TypeOpt = 41, TypeIxfr = 251, TypeAxfr = 252, ClassInternet = 1;

    internal static ushort U16(byte[] bytes, int offset) => BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(offset));

    /// <summary>
    /// A standard query (QR and opcode zero) of one Internet-class question, no answer or
    /// authority records and at most one EDNS OPT record, which can be answered on its own. Zone
    /// transfers and anything else are not.
    /// </summary>
    internal static bool IsIndependentQuery(ReadOnlySpan<byte> message, out string name)
    {
        name = "";
        if (message.Length < HeaderSize || (message[2] & 0xf8) != 0 ||
            BinaryPrimitives.ReadUInt16BigEndian(message[4..]) != 1 ||
            BinaryPrimitives.ReadUInt16BigEndian(message[6..]) != 0 ||
            BinaryPrimitives.ReadUInt16BigEndian(message[8..]) != 0 ||
            BinaryPrimitives.ReadUInt16BigEndian(message[10..]) > 1 ||
            !ReadQuestion(message, out var question, out var end))
            return false;
        var type = BinaryPrimitives.ReadUInt16BigEndian(message[(end - 4)..]);
        if (type is TypeAxfr or TypeIxfr || BinaryPrimitives.ReadUInt16BigEndian(message[(end - 2)..]) != ClassInternet)
            return false;
        if (BinaryPrimitives.ReadUInt16BigEndian(message[10..]) == 1)
        {
            // The OPT record has the root name, then type, class (the UDP size), TTL and data.
            if (end + 11 > message.Length || message[end] != 0 ||
                BinaryPrimitives.ReadUInt16BigEndian(message[(end + 1)..]) != TypeOpt)
                return false;
            end += 11 + BinaryPrimitives.ReadUInt16BigEndian(message[(end + 9)..]);
        }
        if (end != message.Length) return false;
        name = question;
        return true;
    }

    /// <summary>
    /// A host name of at least two labels, each 1 to 63 lowercase letters, digits or inner hyphens,
    /// at most 253 characters in all.
    /// </summary>
    internal static bool IsGameName(string name)
    {
        if (string.IsNullOrEmpty(name) || name.Length > 253) return false;
        var labels = name.Split('.');
        return labels.Length >= 2 && labels.All(label => label.Length is > 0 and <= 63 &&
            label[0] != '-' && label[^1] != '-' &&
            label.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-'));
    }

    /// <summary>
    /// The largest UDP answer the asker accepts: 512 bytes, or the EDNS size it advertised when
    /// that is larger.
    /// </summary>
    internal static int UdpLimit(byte[] query)
    {
        if (!IsIndependentQuery(query, out _) || U16(query, 10) == 0 ||
            !ReadQuestion(query, out _, out var end))
            return ClassicUdpLimit;
        return Math.Max(ClassicUdpLimit, (int)U16(query, end + 3));
    }

    /// <summary>
    /// A reply belongs to a query when it is a response with the query's id and opcode and repeats
    /// its question (names compared without case).
    /// </summary>
    internal static bool BelongsTo(ReadOnlySpan<byte> reply, byte[] query)
    {
        if (reply.Length < HeaderSize || query.Length < HeaderSize || (reply[2] & 0x80) == 0 ||
            !reply[..2].SequenceEqual(query.AsSpan(0, 2)) || (reply[2] & 0x78) != (query[2] & 0x78) ||
            BinaryPrimitives.ReadUInt16BigEndian(reply[4..]) != 1 || U16(query, 4) != 1 ||
            !ReadQuestion(reply, out var replyName, out var replyEnd) ||
            !ReadQuestion(query, out var queryName, out var queryEnd))
            return false;
        return replyName == queryName &&
            reply[(replyEnd - 4)..replyEnd].SequenceEqual(query.AsSpan(queryEnd - 4, 4));
    }

    /// <summary>
    /// Reads the first question's name (lowercase, no trailing dot, uncompressed labels only) and
    /// returns the offset after its type and class.
    /// </summary>
    static bool ReadQuestion(ReadOnlySpan<byte> message, out string name, out int end)
    {
        name = "";
        end = HeaderSize;
        var text = new StringBuilder();
        while (true)
        {
            if (end >= message.Length) return false;
            int length = message[end++];
            if (length == 0) break;
            if (length > 63 || end + length > message.Length || text.Length + length >= 254) return false;
            if (text.Length > 0) text.Append('.');
            foreach (var c in message.Slice(end, length)) text.Append(char.ToLowerInvariant((char)c));
            end += length;
        }
        end += 4;
        if (end > message.Length) return false;
        name = text.ToString();
        return true;
    }
}
