/*
 * Keeps a process-wide registry of IPv4 TCP control connections keyed by their four-tuple and
 * matches captured packets back to them. Register stores a Lease as the map value. Find parses the
 * IPv4 and TCP headers of a captured packet and returns the lease only for a packet captured after
 * registration. Lease.Submit runs a send under the shared lock only while that lease is still the
 * registered one, and Dispose removes the entry only if the lease still owns it.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
namespace DorroTia.Client.Service.Traffic;

internal sealed class ServiceControlSockets
{
    internal static readonly ServiceControlSockets Shared = new();
    private readonly object gate = new();
    private readonly Dictionary<(uint SourceIp, ushort SourcePort, uint DestinationIp, ushort DestinationPort), Lease> sockets = new();
    private readonly Func<long> timestamp;
    public ServiceControlSockets(Func<long>? timestamp = null) => this.timestamp = timestamp ?? Stopwatch.GetTimestamp;
    internal IDisposable Register(Socket socket, IPEndPoint remote)
    {
        // The socket must be a TCP stream bound to a specific local address with exclusive address
        // use.
        if (socket.SocketType != SocketType.Stream || socket.ProtocolType != ProtocolType.Tcp || socket.LocalEndPoint is not IPEndPoint local
            || local.Address.Equals(IPAddress.Any) || !socket.ExclusiveAddressUse) throw new InvalidOperationException("CONTROL_SOCKET_NOT_BOUND");
        return Register(local, remote);
    }
    internal Lease Register(IPEndPoint local, IPEndPoint remote)
    {
        if (local.AddressFamily != AddressFamily.InterNetwork || remote.AddressFamily != AddressFamily.InterNetwork || local.Port == 0) throw new ArgumentException("CONTROL_IPV4_SOCKET_REQUIRED");
        var tuple = (BinaryPrimitives.ReadUInt32BigEndian(local.Address.GetAddressBytes()), (ushort)local.Port, BinaryPrimitives.ReadUInt32BigEndian(remote.Address.GetAddressBytes()), (ushort)remote.Port);
        // Dictionary.Add throws on a duplicate, so a tuple cannot be registered twice while its
        // first lease is live.
        lock (gate) { var lease = new Lease(this, tuple, timestamp()); sockets.Add(tuple, lease); return lease; }
    }
    internal Lease? Find(ReadOnlySpan<byte> packet, long capturedAt)
    {
        // Requires at least 20 IP plus 20 TCP bytes, version 4 and protocol 6. Masking with 0x3fff
        // rejects any fragment (MF set or nonzero offset) while ignoring DF.
        if (packet.Length < 40 || packet[0] >> 4 != 4 || packet[9] != 6 || (BinaryPrimitives.ReadUInt16BigEndian(packet[6..8]) & 0x3fff) != 0) return null;
        var ihl = (packet[0] & 0xf) * 4;
        // The header length must be valid, the IP total length must equal the span exactly, and
        // the TCP data offset must be at least 20 and fit.
        if (ihl < 20 || packet.Length < ihl + 20 || BinaryPrimitives.ReadUInt16BigEndian(packet[2..4]) != packet.Length || (packet[ihl + 12] >> 4) * 4 < 20
            || ihl + (packet[ihl + 12] >> 4) * 4 > packet.Length) return null;
        // Source fields map to the registered local end, so only packets sent from that socket
        // match.
        var tuple = (BinaryPrimitives.ReadUInt32BigEndian(packet[12..16]), BinaryPrimitives.ReadUInt16BigEndian(packet[ihl..(ihl + 2)]),
            BinaryPrimitives.ReadUInt32BigEndian(packet[16..20]), BinaryPrimitives.ReadUInt16BigEndian(packet[(ihl + 2)..(ihl + 4)]));
        lock (gate) return sockets.TryGetValue(tuple, out var lease) && capturedAt > lease.RegisteredAt ? lease : null;
    }
    internal sealed class Lease(ServiceControlSockets owner, (uint, ushort, uint, ushort) tuple, long registeredAt) : IDisposable
    {
        internal long RegisteredAt => registeredAt;
        /// <summary>
        /// The send runs while holding the lock, so Dispose cannot remove the lease partway
        /// through.
        /// </summary>
        internal bool Submit(Action send) { lock (owner.gate) { if (!owner.sockets.TryGetValue(tuple, out var current) || !ReferenceEquals(current, this)) return false; send(); return true; } }
        public void Dispose() { lock (owner.gate) if (owner.sockets.TryGetValue(tuple, out var current) && ReferenceEquals(current, this)) owner.sockets.Remove(tuple); }
    }
}
