/*
 * Pairs a 64-bit endpoint value with its source, which defaults to NativeEndpoint.
 */
namespace DorroTia.Client.Service.Traffic;

internal readonly record struct FlowEndpoint(
    ulong Value, ProtocolEpochSource Source = ProtocolEpochSource.NativeEndpoint)
{
    internal bool IsSnapshot => Source == ProtocolEpochSource.TcpOwnerSnapshot;
}
