/*
 * Outcome codes for committing outbound tunnel candidates, handling inbound datagrams, and
 * periodic ticks.
 */
namespace DorroTia.Client.Service.Traffic;

internal enum CommitDisposition {
    InvalidCandidate,
    DirectBeforeCommit,
    TunnelFinalNetworkDatagram,
    TunnelFinalNoOutput,
    TunnelFinalPoisoned,
    TunnelFinalPathUnavailable,
    TunnelFinalLocalFeedback,
    TunnelFinalIpv4Fragments
}

/// <summary>
/// Only the two Inbound success values deliver output. Every Drop value rejects the datagram at a
/// distinct check.
/// </summary>
internal enum InboundDisposition {
    InboundRestoredIpv4,
    InboundNetworkDatagram,
    InboundNoOutput,
    DropWrongEndpoint,
    DropInvalidOuterDatagram,
    DropUnauthenticatedOrMalformed,
    DropIpv6,
    DropInvalidInnerPacket,
    DropUnsupportedInnerProtocol,
    DropNoMapping,
    DropHostUnavailable,
    InboundPoisoned
}

internal enum TickDisposition {
    TickNetworkDatagram,
    TickNoOutput,
    TickHostUnavailable,
    TickPoisoned
}
