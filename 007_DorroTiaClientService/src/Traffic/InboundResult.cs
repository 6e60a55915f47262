/*
 * Describes the outcome of handling one inbound datagram. The outcome is a restored IPv4 packet
 * for the tunnel, a datagram for the network, no output, a poisoned state, or one of several drop
 * reasons. Null byte arrays become empty.
 */
namespace DorroTia.Client.Service.Traffic;
internal sealed class InboundResult(InboundDisposition disposition, ConnectionIdentity? identity, TranslationEntry? translationEntry, byte[] restoredPacket, byte[] networkDatagram, string? reason)
{
    public InboundDisposition Disposition { get; } = disposition;
    public ConnectionIdentity? Identity { get; } = identity;
    public TranslationEntry? TranslationEntry { get; } = translationEntry;
    public byte[] RestoredPacket { get; } = restoredPacket ?? [];
    public byte[] NetworkDatagram { get; } = networkDatagram ?? [];
    public string? Reason { get; } = reason;
    public bool IsRestoredIpv4 => Disposition == InboundDisposition.InboundRestoredIpv4;
    public bool IsNetworkDatagram => Disposition == InboundDisposition.InboundNetworkDatagram;
    public bool IsNoOutput => Disposition == InboundDisposition.InboundNoOutput;
    public bool IsPoisoned => Disposition == InboundDisposition.InboundPoisoned;
    /// <summary>
    /// Covers the eight drop dispositions; each of the other four has its own property.
    /// </summary>
    public bool IsDrop => Disposition is InboundDisposition.DropWrongEndpoint or InboundDisposition.DropInvalidOuterDatagram
        or InboundDisposition.DropUnauthenticatedOrMalformed or InboundDisposition.DropIpv6
        or InboundDisposition.DropInvalidInnerPacket or InboundDisposition.DropUnsupportedInnerProtocol
        or InboundDisposition.DropNoMapping or InboundDisposition.DropHostUnavailable;
    /// <summary>
    /// Only this outcome carries an identity and a translation entry.
    /// </summary>
    public static InboundResult InboundRestoredIpv4(ConnectionIdentity identity, TranslationEntry translationEntry, byte[] restoredPacket) => new(InboundDisposition.InboundRestoredIpv4, identity, translationEntry, restoredPacket, [], "WriteToTunnelIpv4");
    public static InboundResult InboundNetworkDatagram(byte[] datagram) => new(InboundDisposition.InboundNetworkDatagram, null, null, [], datagram, "WriteToNetwork");
    public static InboundResult InboundNoOutput() => new(InboundDisposition.InboundNoOutput, null, null, [], [], "Done");
    /// <summary>
    /// Accepts any disposition, so IsDrop is true only if the caller passes a drop value. Identity,
    /// entry and bytes are always empty here.
    /// </summary>
    public static InboundResult Drop(InboundDisposition disposition, string reason) => new(disposition, null, null, [], [], reason);
    public static InboundResult Poisoned(string reason) => new(InboundDisposition.InboundPoisoned, null, null, [], [], reason);
}
