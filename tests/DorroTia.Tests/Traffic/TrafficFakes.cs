using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;
using DorroTia.Client.Service;
using DorroTia.Client.Service.Runtime;
using DorroTia.Client.Service.Traffic;
using DorroTia.Stubs.ServiceHost;

namespace DorroTia.Tests.Traffic;

/// <summary>The BoringTun stand-in, which also keeps the key it was lent, counts the tunnels freed and frames as the exit does.</summary>
internal sealed class FakeBoringTun : FramingBoringTun
{
    internal byte[]? PrivateKeySeen, PrivateKeyLent;
    internal int Freed;

    public override nint NewTunnel(byte[] privateKeyBase64, string peerPublicKeyBase64, ushort keepaliveSeconds, uint index)
    {
        PrivateKeySeen = privateKeyBase64.ToArray();
        PrivateKeyLent = privateKeyBase64;
        return base.NewTunnel(privateKeyBase64, peerPublicKeyBase64, keepaliveSeconds, index);
    }

    public override void FreeTunnel(nint tunnel)
    {
        Freed++;
        base.FreeTunnel(tunnel);
    }

    /// <summary>The exit's side: the packet inside a data message, or a packet wrapped in one.</summary>
    internal static byte[] Unwrap(byte[] datagram) => datagram[Header..];

    internal static byte[] Wrap(byte[] packet)
    {
        var datagram = new byte[Header + packet.Length];
        datagram[0] = 4;
        packet.CopyTo(datagram, Header);
        return datagram;
    }
}

/// <summary>
/// The WinDivert stand-in with the driver's part played by the test: Capture hands the NETWORK handle an
/// outbound packet and Injected holds what the service sends back in.
/// </summary>
internal sealed class FakeWinDivert : DriverlessWinDivert
{
    internal readonly Channel<(byte[] Packet, WinDivertAddress Address)> Injected = Channel.CreateUnbounded<(byte[], WinDivertAddress)>();

    internal void Capture(byte[] packet) =>
        Deliver(WinDivertLayer.Network, packet, new WinDivertAddress { LayerEventFlags = WinDivertAddress.OutboundFlag, IfIdx = 5 });

    public override bool Send(nint handle, byte[] packet, uint packetLen, nint sendLen, ref WinDivertAddress address, out int lastError)
    {
        Injected.Writer.TryWrite((packet[..(int)packetLen], address));
        lastError = 0;
        return true;
    }
}

/// <summary>Key pairs from fixed bytes, numbered so each generation differs.</summary>
internal sealed class CountingKeys : IWireGuardKeyPairGenerator
{
    internal int Generated;

    public WireGuardKeyPair Generate()
    {
        var n = (byte)++Generated;
        return new WireGuardKeyPair(Enumerable.Repeat(n, 32).ToArray(), Enumerable.Repeat((byte)(n + 100), 32).ToArray());
    }
}

/// <summary>The exit end of the outer UDP path, on 127.0.0.1.</summary>
internal sealed class ExitPeer : IDisposable
{
    internal readonly UdpClient Socket = new(new IPEndPoint(IPAddress.Loopback, 0));
    internal const uint AddressNbo = 0x7F000001;
    internal ushort Port => (ushort)((IPEndPoint)Socket.Client.LocalEndPoint!).Port;

    internal async Task<UdpReceiveResult> ReceiveAsync() =>
        await Socket.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(10));

    public void Dispose() => Socket.Dispose();
}

internal static class Packets
{
    internal static uint Address(string dotted) => BinaryPrimitives.ReadUInt32BigEndian(IPAddress.Parse(dotted).GetAddressBytes());

    /// <summary>An IPv4 UDP packet with valid header and UDP checksums.</summary>
    internal static byte[] Udp(uint source, ushort sourcePort, uint destination, ushort destinationPort, byte[] payload,
        bool dontFragment = true)
    {
        var packet = new byte[28 + payload.Length];
        packet[0] = 0x45;
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
        if (dontFragment) packet[6] = 0x40;
        packet[8] = 64;
        packet[9] = 17;
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(12), source);
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(16), destination);
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(20), sourcePort);
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(22), destinationPort);
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(24), (ushort)(8 + payload.Length));
        payload.CopyTo(packet, 28);
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(10), TunnelPacketPreparer.ComputeIpChecksum(packet.AsSpan(0, 20)));
        var udp = TunnelPacketPreparer.ComputeTransportChecksum(source, destination, 17, packet.AsSpan(20));
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(26), udp == 0 ? (ushort)0xFFFF : udp);
        return packet;
    }

    internal static (uint Source, ushort SourcePort, uint Destination, ushort DestinationPort, byte[] Payload) ReadUdp(byte[] packet) =>
        (BinaryPrimitives.ReadUInt32BigEndian(packet.AsSpan(12)), BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(20)),
         BinaryPrimitives.ReadUInt32BigEndian(packet.AsSpan(16)), BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(22)),
         packet[28..]);
}
