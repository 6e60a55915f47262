// Stands in for the product's exit peer at the ingress endpoint the control server hands out. It
// speaks the wire of the service's BoringTun stand-in: a handshake initiation (type 1, 148 bytes) is
// answered with a handshake response (type 2, 92 bytes), and a data message (type 4) carries the clear
// packet after a 16-byte header; the session stop the service sends in one ends that session.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace DorroTia.Stubs;

sealed class ExitPeer : IDisposable
{
    const int Header = 16;
    readonly UdpClient socket;
    readonly ControlServer control;

    public ExitPeer(IPEndPoint endpoint, ControlServer control)
    {
        socket = new UdpClient(endpoint);
        this.control = control;
        _ = Task.Run(Serve);
    }

    async Task Serve()
    {
        while (true)
        {
            UdpReceiveResult received;
            try { received = await socket.ReceiveAsync(); }
            catch (SocketException) { continue; }
            catch (ObjectDisposedException) { return; }
            var datagram = received.Buffer;
            if (datagram is [1, 0, 0, 0, ..] && datagram.Length == 148)
            {
                // The response names the initiator's sender index as its receiver index.
                var response = new byte[92];
                response[0] = 2;
                RandomNumberGenerator.Fill(response.AsSpan(4, 4));
                datagram.AsSpan(4, 4).CopyTo(response.AsSpan(8));
                await socket.SendAsync(response, received.RemoteEndPoint);
                Console.WriteLine($"exit peer: handshake answered to {received.RemoteEndPoint}");
            }
            // The stop is an IPv4 packet of protocol 253 from the client address: "SCS1", then the
            // 16 bytes of the session id.
            else if (datagram is [4, 0, 0, 0, ..] && datagram.Length >= Header + 40 && datagram[Header + 9] == 253 &&
                "SCS1"u8.SequenceEqual(datagram.AsSpan(Header + 20, 4)))
                control.Stopped(Convert.ToHexString(datagram, Header + 24, 16).ToLowerInvariant(),
                    new IPAddress(datagram.AsSpan(Header + 12, 4)).ToString());
        }
    }

    public void Dispose() => socket.Dispose();
}
