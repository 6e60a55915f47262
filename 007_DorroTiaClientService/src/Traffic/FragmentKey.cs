/*
 * Defines an immutable key whose equality compares every field: IPv4 header values, data-plane
 * generation and interface indices.
 */
namespace DorroTia.Client.Service.Traffic;

/// <summary>
/// IfIdx and SubIfIdx default to zero when they are omitted.
/// </summary>
public readonly record struct FragmentKey(
    byte Protocol,
    uint SourceIpNbo,
    uint DestinationIpNbo,
    ushort Identification,
    long DataPlaneGeneration,
    uint IfIdx = 0,
    uint SubIfIdx = 0);
