using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;
using DorroTia.Client.Service;
using DorroTia.Client.Service.Runtime;
using DorroTia.Client.Service.Traffic;

namespace DorroTia.Tests.Traffic;

/// <summary>
/// A BoringTun stand-in without cryptography: a written packet goes out as a data message
/// (type 4, receiver index, little-endian counter, then the packet), and a data message read back
/// yields the packet inside it.
/// </summary>
internal sealed class FakeBoringTun : IBoringTunNative
{
    internal const int Header = 16;
    private ulong counter;
    internal byte[]? PrivateKeySeen, PrivateKeyLent;
    internal int Freed;

    public nint NewTunnel(byte[] privateKeyBase64, string peerPublicKeyBase64, ushort keepaliveSeconds, uint index)
    {
        PrivateKeySeen = privateKeyBase64.ToArray();
        PrivateKeyLent = privateKeyBase64;
        return 7;
    }

    public void FreeTunnel(nint tunnel) => Freed++;

    public BoringTunResult Write(nint tunnel, ReadOnlySpan<byte> source, Span<byte> destination)
    {
        destination[..Header].Clear();
        destination[0] = 4;
        BinaryPrimitives.WriteUInt64LittleEndian(destination[8..], counter++);
        source.CopyTo(destination[Header..]);
        return new(BoringTunResultType.WriteToNetwork, (nuint)(Header + source.Length));
    }

    public BoringTunResult Read(nint tunnel, ReadOnlySpan<byte> source, Span<byte> destination)
    {
        if (source.IsEmpty) return new(BoringTunResultType.Done, 0);
        if (source.Length < Header || source[0] != 4 || source[1] != 0) return new(BoringTunResultType.Error, 3);
        source[Header..].CopyTo(destination);
        return new(BoringTunResultType.WriteToTunnelIpv4, (nuint)(source.Length - Header));
    }

    public BoringTunResult Tick(nint tunnel, Span<byte> destination) => new(BoringTunResultType.Done, 0);

    public BoringTunResult ForceHandshake(nint tunnel, Span<byte> destination)
    {
        destination[..148].Clear();
        destination[0] = 1;
        return new(BoringTunResultType.WriteToNetwork, 148);
    }

    public BoringTunResult Access(nint tunnel, BoringTunAccessOperation operation, ReadOnlySpan<byte> source,
        Span<byte> destination, out BoringTunAccessObservation observation)
    {
        observation = default;
        return operation == BoringTunAccessOperation.Read ? Read(tunnel, source, destination) : Write(tunnel, source, destination);
    }

    public int AccessKeys(nint tunnel, Span<BoringTunAccessKey> keys) => 0;

    /// <summary>What the peer does: the packet inside a data message, or a packet wrapped in one.</summary>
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
/// The WinDivert NETWORK handle as the driver behaves for one outbound capture: Recv hands out the
/// packets the test captures and Send records what the service injects.
/// </summary>
internal sealed class FakeWinDivert : IWinDivertNative
{
    private readonly BlockingCollection<(byte[] Packet, WinDivertAddress Address)> captured = new();
    internal readonly Channel<(byte[] Packet, WinDivertAddress Address)> Injected = Channel.CreateUnbounded<(byte[], WinDivertAddress)>();

    internal void Capture(byte[] packet) =>
        captured.Add((packet, new WinDivertAddress { LayerEventFlags = WinDivertAddress.OutboundFlag, IfIdx = 5 }));

    public nint Open(string filter, WinDivertLayer layer, short priority, ulong flags, out int lastError)
    {
        lastError = 0;
        return 11;
    }

    public bool SetParam(nint handle, uint param, ulong value, out int lastError) { lastError = 0; return true; }

    public bool Recv(nint handle, byte[] packet, uint packetLen, ref uint readLen, ref WinDivertAddress address, out int lastError)
    {
        lastError = 232;
        if (!captured.TryTake(out var next, Timeout.Infinite)) return false;
        next.Packet.CopyTo(packet, 0);
        readLen = (uint)next.Packet.Length;
        address = next.Address;
        lastError = 0;
        return true;
    }

    public bool Send(nint handle, byte[] packet, uint packetLen, nint sendLen, ref WinDivertAddress address, out int lastError)
    {
        Injected.Writer.TryWrite((packet[..(int)packetLen], address));
        lastError = 0;
        return true;
    }

    public bool Shutdown(nint handle, WinDivertShutdownMode how, out int lastError)
    {
        captured.CompleteAdding();
        lastError = 0;
        return true;
    }

    public bool Close(nint handle, out int lastError)
    {
        captured.CompleteAdding();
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
