// Stands in for BoringTun (boringtun.dll with its wireguard_access extension, BoringTunNative), which no package
// serves. It frames like WireGuard but without cryptography (keys are taken and not used), and this wire is
// what the UDP exit peer of the stand-in control server (stubs/ControlServer) speaks:
//   handshake initiation  148 bytes, byte 0 = 1, the rest zero; ForceHandshake writes it.
//   handshake response     92 bytes, byte 0 = 2; read, it is answered with a keepalive, as BoringTun answers.
//   data                   byte 0 = 4, bytes 1..8 zero, bytes 8..16 the sender's little-endian counter, then
//                          the IP packet in clear; 16 bytes alone are a keepalive.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using DorroTia.Client.Service.Runtime;

namespace DorroTia.Stubs.ServiceHost;

internal class FramingBoringTun : IBoringTunNative
{
    internal const int Header = 16, Initiation = 148, Response = 92;
    readonly ConcurrentDictionary<nint, StrongBox<ulong>> counters = new();
    long lastTunnel;

    public virtual nint NewTunnel(byte[] privateKeyBase64, string peerPublicKeyBase64, ushort keepaliveSeconds, uint index)
    {
        var tunnel = (nint)Interlocked.Increment(ref lastTunnel);
        counters[tunnel] = new(0);
        return tunnel;
    }

    public virtual void FreeTunnel(nint tunnel) => counters.TryRemove(tunnel, out _);

    public BoringTunResult Write(nint tunnel, ReadOnlySpan<byte> source, Span<byte> destination)
    {
        destination[..Header].Clear();
        destination[0] = 4;
        BinaryPrimitives.WriteUInt64LittleEndian(destination[8..], Interlocked.Increment(ref counters[tunnel].Value) - 1);
        source.CopyTo(destination[Header..]);
        return new(BoringTunResultType.WriteToNetwork, (nuint)(Header + source.Length));
    }

    public BoringTunResult Read(nint tunnel, ReadOnlySpan<byte> source, Span<byte> destination)
    {
        if (source.IsEmpty) return new(BoringTunResultType.Done, 0);
        if (source.Length == Response && source[0] == 2) return Write(tunnel, [], destination);
        if (source.Length < Header || source[0] != 4 || source[1] != 0) return new(BoringTunResultType.Error, 3);
        if (source.Length == Header) return new(BoringTunResultType.Done, 0);
        source[Header..].CopyTo(destination);
        return new(source[Header] >> 4 == 6 ? BoringTunResultType.WriteToTunnelIpv6 : BoringTunResultType.WriteToTunnelIpv4,
            (nuint)(source.Length - Header));
    }

    public BoringTunResult Tick(nint tunnel, Span<byte> destination) => new(BoringTunResultType.Done, 0);

    public BoringTunResult ForceHandshake(nint tunnel, Span<byte> destination)
    {
        destination[..Initiation].Clear();
        destination[0] = 1;
        return new(BoringTunResultType.WriteToNetwork, Initiation);
    }

    public BoringTunResult Access(nint tunnel, BoringTunAccessOperation operation, ReadOnlySpan<byte> source,
        Span<byte> destination, out BoringTunAccessObservation observation)
    {
        observation = default;
        return operation switch
        {
            BoringTunAccessOperation.Read => Read(tunnel, source, destination),
            BoringTunAccessOperation.Tick => Tick(tunnel, destination),
            BoringTunAccessOperation.ForceHandshake => ForceHandshake(tunnel, destination),
            _ => Write(tunnel, source, destination),
        };
    }

    public int AccessKeys(nint tunnel, Span<BoringTunAccessKey> keys) => 0;
}
