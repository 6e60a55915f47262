using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace DorroTia.Client.Service.Runtime;

/// <summary>The native <c>wireguard_result</c>: what to do with the destination buffer.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct BoringTunResult
{
    internal BoringTunResultType Operation;
    internal nuint Size;

    internal BoringTunResult(BoringTunResultType operation, nuint size)
    {
        Operation = operation;
        Size = size;
    }
}

/// <summary>
/// What the access extension saw in one call: the key the packet used (its 32-byte tag as four
/// words) and the packet counter, the plaintext length on a read, and the outcome flags.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct BoringTunAccessObservation
{
    internal BoringTunAccessFlags Flags;
    internal uint PlaintextLength;
    internal ulong KeyTag0, KeyTag1, KeyTag2, KeyTag3;
    internal ulong Counter;

    internal readonly bool Authenticated => (Flags & BoringTunAccessFlags.Authenticated) != 0;
    internal readonly bool UniqueAccepted => (Flags & BoringTunAccessFlags.UniqueAccepted) != 0;
    internal readonly bool ReplayRejected => (Flags & BoringTunAccessFlags.ReplayRejected) != 0;
}

/// <summary>One live session key of a tunnel, named by its 32-byte tag.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct BoringTunAccessKey
{
    internal ulong KeyTag0, KeyTag1, KeyTag2, KeyTag3;

    internal BoringTunAccessKey(ulong keyTag0, ulong keyTag1, ulong keyTag2, ulong keyTag3)
    {
        KeyTag0 = keyTag0; KeyTag1 = keyTag1; KeyTag2 = keyTag2; KeyTag3 = keyTag3;
    }

    /// <summary>The tag bytes in the native memory order (four little-endian words).</summary>
    internal readonly byte[] KeyTag
    {
        get
        {
            var tag = new byte[32];
            BinaryPrimitives.WriteUInt64LittleEndian(tag, KeyTag0);
            BinaryPrimitives.WriteUInt64LittleEndian(tag.AsSpan(8), KeyTag1);
            BinaryPrimitives.WriteUInt64LittleEndian(tag.AsSpan(16), KeyTag2);
            BinaryPrimitives.WriteUInt64LittleEndian(tag.AsSpan(24), KeyTag3);
            return tag;
        }
    }
}

/// <summary>BoringTun rejected a datagram (an Error result); the code is the native error size.</summary>
internal sealed class BoringTunProtocolErrorException(ulong errorCode, string operation, long generation)
    : Exception($"BoringTun{operation}Error: {errorCode} generation={generation}")
{
    internal ulong ErrorCode { get; } = errorCode;
    internal string Operation { get; } = operation;
    internal long Generation { get; } = generation;
}

/// <summary>
/// The native BoringTun calls. The library takes keys as NUL-terminated base64 text and writes its
/// output into the destination buffer.
/// </summary>
internal interface IBoringTunNative
{
    nint NewTunnel(byte[] privateKeyBase64, string peerPublicKeyBase64, ushort keepaliveSeconds, uint index);
    void FreeTunnel(nint tunnel);
    BoringTunResult Write(nint tunnel, ReadOnlySpan<byte> source, Span<byte> destination);
    BoringTunResult Read(nint tunnel, ReadOnlySpan<byte> source, Span<byte> destination);
    BoringTunResult Tick(nint tunnel, Span<byte> destination);
    BoringTunResult ForceHandshake(nint tunnel, Span<byte> destination);
    /// <summary>One operation through the access extension, which also reports key and counter.</summary>
    BoringTunResult Access(nint tunnel, BoringTunAccessOperation operation, ReadOnlySpan<byte> source,
        Span<byte> destination, out BoringTunAccessObservation observation);
    /// <summary>Fills keys with the live session keys and returns how many there are.</summary>
    int AccessKeys(nint tunnel, Span<BoringTunAccessKey> keys);
}

/// <summary>The BoringTun library (boringtun.dll beside the service) with its access extension.</summary>
internal sealed unsafe class BoringTunNative : IBoringTunNative
{
    internal static readonly BoringTunNative Instance = new();
    private const string Library = "boringtun";

    [DllImport(Library, EntryPoint = "new_tunnel")]
    private static extern nint new_tunnel(byte* staticPrivate, byte* serverStaticPublic, byte* presharedKey, ushort keepAlive, uint index);
    [DllImport(Library, EntryPoint = "tunnel_free")]
    private static extern void tunnel_free(nint tunnel);
    [DllImport(Library, EntryPoint = "wireguard_write")]
    private static extern BoringTunResult wireguard_write(nint tunnel, byte* source, uint sourceSize, byte* destination, uint destinationSize);
    [DllImport(Library, EntryPoint = "wireguard_read")]
    private static extern BoringTunResult wireguard_read(nint tunnel, byte* source, uint sourceSize, byte* destination, uint destinationSize);
    [DllImport(Library, EntryPoint = "wireguard_tick")]
    private static extern BoringTunResult wireguard_tick(nint tunnel, byte* destination, uint destinationSize);
    [DllImport(Library, EntryPoint = "wireguard_force_handshake")]
    private static extern BoringTunResult wireguard_force_handshake(nint tunnel, byte* destination, uint destinationSize);
    [DllImport(Library, EntryPoint = "wireguard_access")]
    private static extern BoringTunResult wireguard_access(nint tunnel, BoringTunAccessOperation operation, byte* source, uint sourceSize,
        byte* destination, uint destinationSize, BoringTunAccessObservation* observation);
    [DllImport(Library, EntryPoint = "wireguard_access_keys")]
    private static extern uint wireguard_access_keys(nint tunnel, BoringTunAccessKey* keys, uint capacity);

    public nint NewTunnel(byte[] privateKeyBase64, string peerPublicKeyBase64, ushort keepaliveSeconds, uint index)
    {
        var peer = new byte[peerPublicKeyBase64.Length + 1];
        System.Text.Encoding.ASCII.GetBytes(peerPublicKeyBase64, peer);
        fixed (byte* privateKey = privateKeyBase64)
        fixed (byte* peerKey = peer)
            return new_tunnel(privateKey, peerKey, null, keepaliveSeconds, index);
    }

    public void FreeTunnel(nint tunnel) => tunnel_free(tunnel);

    public BoringTunResult Write(nint tunnel, ReadOnlySpan<byte> source, Span<byte> destination)
    {
        fixed (byte* s = source) fixed (byte* d = destination)
            return wireguard_write(tunnel, s, (uint)source.Length, d, (uint)destination.Length);
    }

    public BoringTunResult Read(nint tunnel, ReadOnlySpan<byte> source, Span<byte> destination)
    {
        fixed (byte* s = source) fixed (byte* d = destination)
            return wireguard_read(tunnel, s, (uint)source.Length, d, (uint)destination.Length);
    }

    public BoringTunResult Tick(nint tunnel, Span<byte> destination)
    {
        fixed (byte* d = destination) return wireguard_tick(tunnel, d, (uint)destination.Length);
    }

    public BoringTunResult ForceHandshake(nint tunnel, Span<byte> destination)
    {
        fixed (byte* d = destination) return wireguard_force_handshake(tunnel, d, (uint)destination.Length);
    }

    public BoringTunResult Access(nint tunnel, BoringTunAccessOperation operation, ReadOnlySpan<byte> source,
        Span<byte> destination, out BoringTunAccessObservation observation)
    {
        BoringTunAccessObservation seen = default;
        BoringTunResult result;
        fixed (byte* s = source) fixed (byte* d = destination)
            result = wireguard_access(tunnel, operation, s, (uint)source.Length, d, (uint)destination.Length, &seen);
        observation = seen;
        return result;
    }

    public int AccessKeys(nint tunnel, Span<BoringTunAccessKey> keys)
    {
        fixed (BoringTunAccessKey* k = keys) return checked((int)wireguard_access_keys(tunnel, k, (uint)keys.Length));
    }
}

/// <summary>
/// One native BoringTun tunnel to the exit peer. Every call names the generation it was created
/// with, so a host can never drive a handle that is not its own; after Dispose admission is
/// closed and every call throws.
/// </summary>
internal sealed class BoringTunTunnel : IDisposable
{
    private static long nextGeneration;
    private readonly object _gate = new();
    private readonly IBoringTunNative _native;
    private nint _handle;

    private BoringTunTunnel(IBoringTunNative native, nint handle)
    {
        _native = native;
        _handle = handle;
        Generation = Interlocked.Increment(ref nextGeneration);
    }

    internal long Generation { get; }
    internal bool IsAdmissionOpen { get { lock (_gate) return _handle != 0; } }

    /// <summary>
    /// Creates the tunnel with the prepared identity's private key, which never leaves the store
    /// except as a buffer zeroed after the native call.
    /// </summary>
    internal static BoringTunTunnel Create(EphemeralConnectionIdentityStore identities, string localIdentityId,
        string peerPublicKey, int keepaliveSeconds, uint packetIndex, IBoringTunNative? nativeOverride = null)
    {
        ArgumentNullException.ThrowIfNull(identities);
        Span<byte> peer = stackalloc byte[32];
        if (peerPublicKey is null || !Convert.TryFromBase64String(peerPublicKey, peer, out var peerLength) || peerLength != 32)
            throw new ArgumentException("The exit peer key must be a 32-byte base64 key.", nameof(peerPublicKey));
        if (keepaliveSeconds is < 0 or > ushort.MaxValue) throw new ArgumentOutOfRangeException(nameof(keepaliveSeconds));
        if (packetIndex is 0 or > 0x00FF_FFFF) throw new ArgumentOutOfRangeException(nameof(packetIndex));
        var native = nativeOverride ?? BoringTunNative.Instance;
        var handle = identities.UsePrivateKey(localIdentityId,
            privateKey => native.NewTunnel(privateKey, peerPublicKey, (ushort)keepaliveSeconds, packetIndex));
        if (handle == 0) throw new InvalidOperationException("BoringTun rejected the tunnel keys.");
        return new BoringTunTunnel(native, handle);
    }

    internal BoringTunResult Write(long generation, ReadOnlySpan<byte> source, Span<byte> destination)
    {
        lock (_gate) return _native.Write(Open(generation), source, destination);
    }

    /// <summary>
    /// With normalize set, a replication label in the reserved byte 1 of a data message is cleared
    /// on a copy before BoringTun sees it.
    /// </summary>
    internal BoringTunResult Read(long generation, ReadOnlySpan<byte> source, Span<byte> destination,
        bool normalizeTransportDeclaration = false)
    {
        var normalized = Normalize(source, normalizeTransportDeclaration);
        lock (_gate) return _native.Read(Open(generation), normalized is null ? source : normalized, destination);
    }

    internal BoringTunResult Tick(long generation, Span<byte> destination)
    {
        lock (_gate) return _native.Tick(Open(generation), destination);
    }

    internal BoringTunResult ForceHandshake(long generation, Span<byte> destination)
    {
        lock (_gate) return _native.ForceHandshake(Open(generation), destination);
    }

    /// <summary>
    /// One operation through the access extension, returned with what it observed and the keys
    /// live after it.
    /// </summary>
    internal BoringTunAccessCallResult InvokeAccess(BoringTunAccessOperation operation, long generation,
        ReadOnlySpan<byte> source, Span<byte> destination, bool normalizeTransportDeclaration = false)
    {
        var normalized = Normalize(source, normalizeTransportDeclaration);
        lock (_gate)
        {
            var handle = Open(generation);
            var result = _native.Access(handle, operation, normalized is null ? source : normalized, destination, out var observation);
            var written = result.Operation is BoringTunResultType.WriteToNetwork or BoringTunResultType.WriteToTunnelIpv4
                or BoringTunResultType.WriteToTunnelIpv6 ? (int)Math.Min(result.Size, (nuint)destination.Length) : 0;
            return new BoringTunAccessCallResult(result, observation, ReadKeys(handle), written);
        }
    }

    internal IReadOnlyList<BoringTunAccessKey> SnapshotAccessKeys(long generation)
    {
        lock (_gate) return ReadKeys(Open(generation));
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_handle == 0) return;
            var handle = _handle;
            _handle = 0;
            _native.FreeTunnel(handle);
        }
    }

    private nint Open(long generation)
    {
        ObjectDisposedException.ThrowIf(_handle == 0, this);
        if (generation != Generation)
            throw new InvalidOperationException($"BoringTun generation {generation} does not own tunnel {Generation}.");
        return _handle;
    }

    private BoringTunAccessKey[] ReadKeys(nint handle)
    {
        var keys = new BoringTunAccessKey[4];
        while (true)
        {
            var count = _native.AccessKeys(handle, keys);
            if (count <= keys.Length) return keys[..Math.Max(0, count)];
            keys = new BoringTunAccessKey[count];
        }
    }

    private static byte[]? Normalize(ReadOnlySpan<byte> source, bool normalize)
    {
        if (!normalize || source.Length < 4 || source[0] != 4 || source[1] == 0) return null;
        var copy = source.ToArray();
        copy[1] = 0;
        return copy;
    }
}
