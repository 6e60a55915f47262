/*
 * Turns a session view into the client address, peer key and endpoint needed to configure a
 * tunnel. FromActiveSession requires desired and lifecycle states ACTIVE and termination NONE.
 * FromPreparedSession also accepts a PENDING lifecycle while the MTU budget of the same session is
 * entry-ready or measuring and has an access probe. Both then parse addresses through
 * FromConnection, which accepts IPv4 only and throws InvalidOperationException on any mismatch.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace DorroTia.Client.Product.Services;

public sealed record ManagedSessionDescriptor
{
    public ManagedSessionDescriptor(
        string SessionId,
        IPAddress ClientIPv4,
        string ExitPeerPublicKey,
        IPAddress ExitEndpointIPv4,
        int ExitEndpointPort)
    {
        this.SessionId = SessionId;
        this.ClientIPv4 = ClientIPv4;
        this.ExitPeerPublicKey = ExitPeerPublicKey;
        this.ExitEndpointIPv4 = ExitEndpointIPv4;
        this.ExitEndpointPort = ExitEndpointPort;
    }

    public string SessionId { get; init; }
    public IPAddress ClientIPv4 { get; init; }
    public string ExitPeerPublicKey { get; init; }
    public IPAddress ExitEndpointIPv4 { get; init; }
    public int ExitEndpointPort { get; init; }

    /// <summary>
    /// All three comparisons are ordinal and case-sensitive, so lowercase state values are not
    /// usable.
    /// </summary>
    public static bool IsUsableActive(ProductSessionView view)
    {
        ArgumentNullException.ThrowIfNull(view);
        return string.Equals(view.DesiredState, "ACTIVE", StringComparison.Ordinal)
            && string.Equals(view.LifecycleState, "ACTIVE", StringComparison.Ordinal)
            && string.Equals(view.TerminationReason, "NONE", StringComparison.Ordinal);
    }

    public static ManagedSessionDescriptor FromActiveSession(ProductSessionView view)
    {
        ArgumentNullException.ThrowIfNull(view);
        if (!IsUsableActive(view))
            throw new InvalidOperationException($"Cannot project ManagedSessionDescriptor from non-usable session state: desired={view.DesiredState}, lifecycle={view.LifecycleState}, termination={view.TerminationReason}");
        return FromConnection(view);
    }

    public static ManagedSessionDescriptor FromPreparedSession(ProductSessionView view)
    {
        // A null MtuBudget fails the Status pattern, so the later AccessProbe and SessionId reads
        // only run on a non-null budget.
        if (view.DesiredState != "ACTIVE" || view.TerminationReason != "NONE"
            || (view.LifecycleState is not ("PENDING" or "ACTIVE"))
            || view.MtuBudget?.Status is not ("ENTRY_READY" or "MEASURING")
            || view.MtuBudget.AccessProbe is null
            || view.MtuBudget.SessionId != view.SessionId)
            throw new InvalidOperationException("MTU_ENTRY_NOT_READY");
        return FromConnection(view);
    }

    private static ManagedSessionDescriptor FromConnection(ProductSessionView view)
    {
        // The client prefix must be a single IPv4 host in CIDR form ending in /32; any other
        // prefix length or an IPv6 address is rejected.
        var parts = view.ClientPrefix.Split('/');
        if (parts.Length != 2 || parts[1] != "32" || !IPAddress.TryParse(parts[0], out var clientIPv4) || clientIPv4.AddressFamily != AddressFamily.InterNetwork)
            throw new InvalidOperationException("Invalid client_prefix: " + view.ClientPrefix);

        var endpoint = view.Tunnel.Endpoint;
        // The split is at the last colon, so "host:51820" yields port 51820. An empty host, an
        // empty port, or a port outside 1 to 65535 is rejected.
        var separator = endpoint.LastIndexOf(':');
        if (separator <= 0 || separator == endpoint.Length - 1 || !int.TryParse(endpoint[(separator + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var port) || port is <= 0 or > 65535)
            throw new InvalidOperationException("Invalid tunnel endpoint: " + endpoint);

        var host = endpoint[..separator];
        // The host must parse as an IPv4 address; hostnames and IPv6 addresses throw.
        if (!IPAddress.TryParse(host, out var endpointIPv4) || endpointIPv4.AddressFamily != AddressFamily.InterNetwork)
            throw new InvalidOperationException("Invalid tunnel endpoint host: " + host);

        return new ManagedSessionDescriptor(view.SessionId, clientIPv4, view.Tunnel.PeerPublicKey, endpointIPv4, port);
    }
}
