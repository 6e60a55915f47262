
/*
 * Immutable record struct compared by value on all six fields, so matching endpoints with
 * different DataPlaneGeneration values stay distinct.
 */
namespace DorroTia.Client.Service.Traffic;

public readonly record struct ReverseWireTuple(
    TransportProtocol Protocol,
    uint TranslatedClientAddressNbo,
    ushort TranslatedClientPort,
    uint RemoteAddressNbo,
    ushort RemotePort,
    long DataPlaneGeneration);
