/*
 * Callback type invoked for each captured packet with its address and TCP socket authority
 * readiness.
 */
using DorroTia.Client.Service.Runtime;

namespace DorroTia.Client.Service.Traffic;

internal delegate ValueTask CapturedPacketProcessor(
    ReadOnlyMemory<byte> packet,
    WinDivertAddress address,
    bool tcpSocketAuthorityReady,
    CancellationToken cancellationToken);
