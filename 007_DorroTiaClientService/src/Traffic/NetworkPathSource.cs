using System.Buffers.Binary;
using System.Net;
using System.Net.NetworkInformation;

namespace DorroTia.Client.Service.Traffic;

/// <summary>
/// Pushes a single-bit invalidation on host address or availability change.
/// </summary>
internal sealed class NetworkPathSource : INetworkPathSource
{
    private readonly IPEndPoint _peer;

    private Action? _changed;
    private bool _disposed;
    private readonly object _gate = new();

    /// <summary>
    /// The address is given in network byte order. Writing it big-endian keeps the octets in wire
    /// order.
    /// </summary>
    public NetworkPathSource(uint peerAddressNbo, ushort peerPort)
    {
        if (peerAddressNbo == 0 || peerPort == 0)
            throw new System.ArgumentException("Frozen peer is required.");
        var address = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(address, peerAddressNbo);
        _peer = new IPEndPoint(new IPAddress(address), peerPort);
    }

    public void Start(Action changed)
    {
        ArgumentNullException.ThrowIfNull(changed);
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_changed is not null)
                throw new InvalidOperationException(
                    "Source already started.");
            _changed = changed;
            // If either subscription throws, both handlers are removed and _changed is cleared, so
            // Start can be called again.
            try
            {
                NetworkChange.NetworkAddressChanged += AddressChanged;
                NetworkChange.NetworkAvailabilityChanged += AvailabilityChanged;
            }
            catch
            {
                NetworkChange.NetworkAddressChanged -= AddressChanged;
                NetworkChange.NetworkAvailabilityChanged -= AvailabilityChanged;
                _changed = null;
                throw;
            }
        }
    }

    /// <summary>
    /// The route to the peer as the host picks it: a connected UDP socket (nothing is sent) names
    /// the local address, and the interface holding it gives the key and its IPv4 MTU.
    /// "unavailable" when there is no route, "unresolved-interface/ADDRESS" when no interface
    /// holds the address.
    /// </summary>
    public NetworkPathSnapshot ReadCurrentPath()
    {
        try
        {
            var (local, nic, properties, _) = RouteTo(_peer);
            if (nic is null) return new($"unresolved-interface/{local}", null);
            int? mtu = null;
            try { mtu = properties!.GetIPv4Properties()?.Mtu; }
            catch (NetworkInformationException) { }
            return new($"interface/{nic.Id}/{local}", mtu);
        }
        catch (System.Net.Sockets.SocketException) { return new("unavailable", null); }
    }

    /// <summary>
    /// The local IPv4 address the host routes from to reach the peer (connecting a UDP socket sends
    /// nothing), with the first interface holding it, its properties and that address; the
    /// interface is null when none holds it. Throws SocketException when there is no route.
    /// </summary>
    internal static (IPAddress Local, NetworkInterface? Nic, IPInterfaceProperties? Properties,
        UnicastIPAddressInformation? Address) RouteTo(IPEndPoint peer)
    {
        using var probe = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork,
            System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp);
        probe.Connect(peer);
        var local = ((IPEndPoint)probe.LocalEndPoint!).Address;
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            var properties = nic.GetIPProperties();
            if (properties.UnicastAddresses.FirstOrDefault(unicast => unicast.Address.Equals(local)) is { } address)
                return (local, nic, properties, address);
        }
        return (local, null, null, null);
    }

    private void AddressChanged(object? sender, EventArgs args)
    { Notify(); }
    private void AvailabilityChanged(
        object? sender, NetworkAvailabilityEventArgs args)
    { Notify(); }

    private void Notify()
    {
        Action? changed;
        // The callback is copied under the lock and invoked outside it. A callback read just
        // before Dispose can still run once after it.
        lock (_gate) changed = _changed;
        changed?.Invoke();
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            // Unsubscribing happens only if Start succeeded. A second Dispose does nothing.
            if (_changed is null) return;
            NetworkChange.NetworkAddressChanged -= AddressChanged;
            NetworkChange.NetworkAvailabilityChanged -= AvailabilityChanged;
            _changed = null;
        }
    }
}
