using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace DorroTia.Client.Service.DirectedDns;

internal sealed partial class DirectedDnsWorker
{
    /// <summary>
    /// Accepts the reflected DNS-over-TCP connections. A reflected client segment arrives from the
    /// resolver's address with the client's port, so the accepted connection's two ends name the
    /// flow its SYN opened. Connections no flow claims are closed.
    /// </summary>
    async Task AcceptAsync()
    {
        while (true)
        {
            var client = await listener.AcceptSocketAsync(lifetime.Token).ConfigureAwait(false);
            var local = ((IPEndPoint)client.LocalEndPoint!).Address.MapToIPv4();
            var remote = (IPEndPoint)client.RemoteEndPoint!;
            var resolver = remote.Address.MapToIPv4();
            var key = new TcpKey(BinaryPrimitives.ReadUInt32BigEndian(local.GetAddressBytes()),
                BinaryPrimitives.ReadUInt32BigEndian(resolver.GetAddressBytes()), (ushort)remote.Port);
            if (draining || !tcp.TryGetValue(key, out var flow) || flow.Bypass || flow.Socket is not null)
            {
                client.Dispose();
                continue;
            }
            flow.Socket = client;
            // The handshake is complete once the proxy holds the connection.
            await SendAsync(new("done", flow.HandshakeId, null, 0, null)).ConfigureAwait(false);
            Track(flow.HandshakeId, () => RelayTcpAsync(flow.HandshakeId, key, flow, client, local, resolver));
        }
    }
}
