/*
 * Decides whether a packet's remote endpoint should be tunnelled, using a JSON policy of
 * direct_exceptions and tunnel_terms. Reserved addresses are refused first. Any matching direct
 * exception then wins over every tunnel term.
 */
using System.Text.Json;
using DorroTia.Client.Service.Traffic;
using DorroTia.Rules.Core;

namespace DorroTia.Client.Service.Rules;

internal sealed class RouteDestinationPolicy
{
    private readonly JsonElement policy;
    /// <summary>
    /// Clone keeps the element usable after the JsonDocument it came from is disposed.
    /// </summary>
    internal RouteDestinationPolicy(JsonElement policy) => this.policy = policy.Clone();

    internal bool Matches(OriginalPacketTuple tuple)
    {
        var remote = tuple.RemoteAddressNbo; var top = remote >> 24;
        // Fixed IPv4 blocks, matched on the high bits; for example 0x0A000001 has top 10 and is
        // reserved, so Matches returns false.
        var reserved = top is 0 or 10 or 127 || remote >= 0xe0000000u || (remote & 0xffc00000u) == 0x64400000u ||
            (remote & 0xffff0000u) is 0xa9fe0000u or 0xc0a80000u || (remote & 0xfff00000u) == 0xac100000u ||
            (remote & 0xffffff00u) == 0xc0000000u || (remote & 0xfffe0000u) == 0xc6120000u;
        if (reserved) return false;
        // Protocols other than TCP and UDP map to an empty string, so they never match a term
        // naming TCP or UDP.
        var protocol = tuple.Protocol == TransportProtocol.Tcp ? "TCP" : tuple.Protocol == TransportProtocol.Udp ? "UDP" : "";
        if (policy.GetProperty("direct_exceptions").EnumerateArray().Any(term => Covers(term, tuple, protocol))) return false;
        return policy.GetProperty("tunnel_terms").EnumerateArray().Any(term => Covers(term, tuple, protocol));
    }

    private static bool Covers(JsonElement term, OriginalPacketTuple tuple, string protocol)
    {
        if (term.GetProperty("protocol").GetString() != protocol ||
            !term.GetProperty("ports").EnumerateArray().Any(p => tuple.RemotePort >= p.GetProperty("start").GetInt32() && tuple.RemotePort <= p.GetProperty("end").GetInt32())) return false;
        // A term without a prefix never covers any packet, even when its protocol and port match.
        if (!term.TryGetProperty("prefix", out var prefix)) return false;
        var (network, mask) = ExecutableGamePolicy.Prefix(prefix.GetString());
        return (tuple.RemoteAddressNbo & mask) == network;
    }
}
