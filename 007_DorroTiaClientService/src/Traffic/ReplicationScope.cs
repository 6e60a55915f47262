/*
 * Identifies a replication context by generation, incarnation, direction and peer.
 */
namespace DorroTia.Client.Service.Traffic;

internal readonly record struct ReplicationScope(long Generation,long TransportIncarnation,byte Direction,string PeerIdentity);
