/*
 * Holds state for classifying traffic, per packet and per socket. ClassificationWork carries a
 * captured tuple with its endpoint and process id, plus mutable completion and retirement fields.
 * UdpBinding describes one UDP socket with its attribution state and decides which packets belong
 * to it.
 */
using DorroTia.Rules.Core;

using System.Buffers.Binary;
using System.Threading.Channels;

namespace DorroTia.Client.Service.Traffic;

/// <summary>
/// Stable packet tuple captured before classification.
/// </summary>
internal sealed class ClassificationWork(OriginalPacketTuple tuple, ulong endpoint, uint pid)
{
    internal readonly OriginalPacketTuple Tuple = tuple;
    internal readonly ulong Endpoint = endpoint;
    internal readonly uint ProcessId = pid;
    internal FlowRecord? CompletedRecord;
    internal bool Retired;
}

/// <summary>
/// One UDP datagram socket.
/// </summary>
internal sealed class UdpBinding
{
    internal readonly uint Address;
    internal readonly uint ProcessId;
    internal readonly ushort Port;
    internal readonly ulong Endpoint;
    internal readonly ulong Created;
    internal DorroTia.Client.Service.ProcessTree.AttributionDecision Decision;
    internal bool Classifying = true;
    internal bool Retired;
    internal uint EvidenceGeneration;
    internal long EvidenceVersion;
    internal OriginalPacketTuple? ConnectedTuple;
    public UdpBinding(uint address, ushort port, uint pid, ulong endpoint, ulong created)
    {
        Address = address;
        ProcessId = pid;
        Port = port;
        Endpoint = endpoint;
        Created = created;
    }

    /// <summary>
    /// A packet matches on UDP and the local port. Address 0 accepts any local address, and once
    /// ConnectedTuple is set, only that exact tuple matches.
    /// </summary>
    internal bool Matches(OriginalPacketTuple tuple) =>
        tuple.Protocol is TransportProtocol.Udp &&
        Port == tuple.OriginalLocalPort &&
        (Address == 0 || Address == tuple.OriginalLocalAddressNbo) &&
        (ConnectedTuple is { } bound
            ? bound == tuple
            : true);
}
