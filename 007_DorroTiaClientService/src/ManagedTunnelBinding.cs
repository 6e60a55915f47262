/*
 * Holds the fixed identity of one managed tunnel: session id, IPv4 client address, exit peer key,
 * IPv4 exit endpoint and an optional original-session record. The constructor is private, so every
 * instance comes from Create, which validates its inputs. A packet budget and a replication budget
 * can each be sealed once onto an instance; they are left out of equality and hashing.
 * WithOriginalSession returns a new instance rather than changing this one.
 */
using System.Net;
using System.Net.Sockets;
using DorroTia.Client.Service.Traffic;
namespace DorroTia.Client.Service;

internal sealed class ManagedTunnelBinding : IEquatable<ManagedTunnelBinding>
{
	/// <summary>
	/// Addresses are kept as raw bytes, and the ClientAddress and ExitEndpoint getters build a new
	/// object from them on every read.
	/// </summary>
	private readonly byte[] clientAddressBytes;
	private readonly byte[] endpointAddressBytes;
	/// <summary>
	/// Null until sealed; written only through Interlocked.CompareExchange and read through
	/// Volatile.Read, so concurrent sealers see one winning value.
	/// </summary>
	private FrozenPacketBudget? packetBudget;
	private AppliedReplicationBudget? appliedReplicationBudget;

	private ManagedTunnelBinding(
		string sessionId,
		IPAddress clientAddress,
		string exitPeerPublicKey,
		IPEndPoint exitEndpoint,
		OriginalSessionBinding? originalSession)
	{
		SessionId = sessionId;
		clientAddressBytes = clientAddress.GetAddressBytes();
		ExitPeerPublicKey = exitPeerPublicKey;
		endpointAddressBytes = exitEndpoint.Address.GetAddressBytes();
		ExitEndpointPort = exitEndpoint.Port;
		OriginalSession = originalSession;
	}

	internal FrozenPacketBudget? PacketBudget =>
		Volatile.Read(ref packetBudget);

	internal void SealPacketBudget(FrozenPacketBudget value)
	{
		// Stores value only if no budget is set yet. A repeat call with a value equal to the
		// stored one does nothing, while a different value throws and leaves the first one in
		// place.
		var existing = Interlocked.CompareExchange(
			ref packetBudget,
			value,
			null);
		if (existing is not null && existing != value)
			throw new InvalidOperationException("MTU_BUDGET_ALREADY_SEALED");
	}

	internal AppliedReplicationBudget? AppliedReplicationBudget =>
		Volatile.Read(ref appliedReplicationBudget);

	internal void SealAppliedReplicationBudget(AppliedReplicationBudget value)
	{
		// Validation runs before the store, so a budget that fails it for this session is never
		// recorded.
		value.Validate(SessionId);
		var existing = Interlocked.CompareExchange(
			ref appliedReplicationBudget,
			value,
			null);
		if (existing is not null && existing != value)
			throw new InvalidOperationException("REPLICATION_BUDGET_ALREADY_SEALED");
	}

	internal string SessionId
	{
		get;
	}

	internal IPAddress ClientAddress => new(clientAddressBytes);

	internal string ExitPeerPublicKey
	{
		get;
	}

	internal IPEndPoint ExitEndpoint => new(
		new IPAddress(endpointAddressBytes),
		ExitEndpointPort);

	internal OriginalSessionBinding? OriginalSession
	{
		get;
	}

	private int ExitEndpointPort
	{
		get;
	}

	internal static ManagedTunnelBinding Create(
		string sessionId,
		IPAddress clientAddress,
		string exitPeerPublicKey,
		IPEndPoint exitEndpoint)
	{
		return Create(
			sessionId,
			clientAddress,
			exitPeerPublicKey,
			exitEndpoint,
			originalSession: null);
	}

	internal static ManagedTunnelBinding Create(
		string sessionId,
		IPAddress clientAddress,
		string exitPeerPublicKey,
		IPEndPoint exitEndpoint,
		OriginalSessionBinding? originalSession)
	{
		ArgumentNullException.ThrowIfNull(sessionId);
		ArgumentNullException.ThrowIfNull(clientAddress);
		ArgumentNullException.ThrowIfNull(exitPeerPublicKey);
		ArgumentNullException.ThrowIfNull(exitEndpoint);
		// Both addresses must be IPv4, so each stored byte array holds four bytes.
		if (clientAddress.AddressFamily != AddressFamily.InterNetwork)
			throw new ArgumentException("The managed client address must be IPv4.", nameof(clientAddress));
		if (exitEndpoint.AddressFamily != AddressFamily.InterNetwork ||
			exitEndpoint.Port <= 0)
		{
			throw new ArgumentException(
				"The EXIT endpoint must be an IPv4 literal with a non-zero port.",
				nameof(exitEndpoint));
		}
		return new ManagedTunnelBinding(
			sessionId,
			clientAddress,
			exitPeerPublicKey,
			exitEndpoint,
			originalSession);
	}

	internal ManagedTunnelBinding WithOriginalSession(
		OriginalSessionBinding originalSession)
	{
		ArgumentNullException.ThrowIfNull(originalSession);
		// The original session can be set only once: an equal record returns this unchanged, and a
		// different one throws.
		if (OriginalSession is not null)
		{
			if (OriginalSession != originalSession)
				throw new InvalidOperationException(
					"ORIGINAL_SESSION_BINDING_FROZEN");
			return this;
		}
		// The copy is built through Create, so it is revalidated and starts with no sealed packet
		// or replication budget, even if this instance has them.
		return Create(
			SessionId,
			ClientAddress,
			ExitPeerPublicKey,
			ExitEndpoint,
			originalSession);
	}

	public bool Equals(ManagedTunnelBinding? other)
	{
		if (ReferenceEquals(this, other))
			return true;
		if (other is null ||
			!string.Equals(SessionId, other.SessionId, StringComparison.Ordinal) ||
			!string.Equals(
				ExitPeerPublicKey,
				other.ExitPeerPublicKey,
				StringComparison.Ordinal) ||
			ExitEndpointPort != other.ExitEndpointPort ||
			OriginalSession != other.OriginalSession)
		{
			return false;
		}
		return clientAddressBytes.AsSpan().SequenceEqual(other.clientAddressBytes) &&
			endpointAddressBytes.AsSpan().SequenceEqual(other.endpointAddressBytes);
	}

	public override bool Equals(object? obj)
	{
		return obj is ManagedTunnelBinding binding && Equals(binding);
	}

	public override int GetHashCode()
	{
		var hash = new HashCode();
		// Hashes the same fields that Equals compares, using ordinal string handling, so equal
		// bindings give equal hashes.
		hash.Add(SessionId, StringComparer.Ordinal);
		hash.Add(ExitPeerPublicKey, StringComparer.Ordinal);
		hash.Add(ExitEndpointPort);
		hash.Add(OriginalSession);
		foreach (var value in clientAddressBytes)
			hash.Add(value);
		foreach (var value in endpointAddressBytes)
			hash.Add(value);
		return hash.ToHashCode();
	}
}
