/*
 * Immutable record of a local network path's key and its outer IPv4 MTU.
 */
namespace DorroTia.Client.Service.Traffic;

internal sealed record NetworkPathSnapshot(string Key, int? LocalOuterIpv4Mtu);
