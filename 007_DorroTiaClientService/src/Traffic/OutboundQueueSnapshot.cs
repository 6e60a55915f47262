/*
 * Point-in-time counts and peaks for an outbound packet queue.
 */
using DorroTia.Client.Product;

namespace DorroTia.Client.Service.Traffic;

internal readonly record struct OutboundQueueSnapshot(int Packets, int Bytes, int Flows, int PeakPackets, int PeakBytes, int WaitingProducers);
