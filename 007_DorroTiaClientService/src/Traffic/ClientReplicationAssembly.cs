/*
 * Checks and assembles outer replication for a data-plane generation. IsRequested tests for an
 * access-protection lease, ValidateApplied checks the node-applied budget and the grant, IsReady
 * reads the lease's currency, and Create builds the ReplicationBinding. ValidateApplied and Create
 * both run the same Read checks, so a grant that changes between the two calls is checked again.
 * Create's availability check keeps comparing the lease's current grant with the one captured at
 * creation.
 */
using System.Buffers.Binary;
using System.Net;
using DorroTia.Client.Contracts;

namespace DorroTia.Client.Service.Traffic;

/// <summary>
/// Builds the replication binding of a data-plane generation from its start context: the applied
/// budget, and the current access grant naming the wire session, peer, client address and
/// control carrier.
/// </summary>
internal static class ClientReplicationAssembly
{
    /// <summary>
    /// This only tests that a lease exists; whether it is current is IsReady's question.
    /// </summary>
    internal static bool IsRequested(ManagedTunnelStartContext context) => context.AccessProtection is not null;

    /// <summary>Throws unless the node applied a budget and the grant is for this binding.</summary>
    internal static void ValidateApplied(ManagedTunnelStartContext context)
    {
        var applied = context.AppliedReplicationBudget ?? throw new InvalidOperationException("REPLICATION_BUDGET_NOT_APPLIED");
        applied.Validate(context.Binding.SessionId);
        // The tuple is discarded; Read is called so that a mismatched grant throws here.
        Read(context);
    }

    internal static bool IsReady(ManagedTunnelStartContext context) => context.AccessProtection?.IsCurrent == true;

    internal static ReplicationBinding Create(ManagedTunnelStartContext context, BoringTunHost host,
        Func<ControlFrame, CopySubmission> send, ICopyDeadlineTimer? copyTimer, Func<bool> pathAvailable)
    {
        ArgumentNullException.ThrowIfNull(pathAvailable);
        var applied = context.AppliedReplicationBudget ?? throw new InvalidOperationException("REPLICATION_BUDGET_NOT_APPLIED");
        var (grant, wireSession, sequence, epoch, clientIp) = Read(context);
        // The null-forgiving operator holds because Read has already thrown when the lease or its
        // grant is null.
        var lease = context.AccessProtection!;
        // The availability lambda is evaluated on each call, so the binding stops being available
        // once the path is down, the lease lapses, or the current grant no longer has the captured
        // grant's runtime policy. A replacement grant with the same policy keeps the binding
        // usable.
        return new ReplicationBinding(host, grant.ReplicationProfile!, applied.Uplink(context.Binding.SessionId),
            new AccessControlBudget(applied.UplinkOuterIpv4, applied.DownlinkOuterIpv4), wireSession, sequence, epoch,
            grant.PeerPublicKey, clientIp, grant.CarrierProtocol, send,
            () => pathAvailable() && lease.IsCurrent && lease.CurrentGrant?.HasSameRuntimePolicy(grant) == true,
            copyTimer: copyTimer);
    }

    private static (AccessProtectionGrant Grant, byte[] WireSession, ulong Sequence, ulong Epoch, uint ClientIp) Read(
        ManagedTunnelStartContext context)
    {
        var grant = context.AccessProtection?.CurrentGrant;
        // Every mismatch raises the same code, so callers cannot tell which check failed.
        if (grant is null || !grant.IsOuterReplication || grant.ReplicationProfile?.IsValid() != true ||
            grant.SessionId != context.Binding.SessionId || grant.PeerPublicKey != context.Binding.ExitPeerPublicKey ||
            !IPAddress.TryParse(grant.ClientIPv4, out var client) || !client.Equals(context.Binding.ClientAddress) ||
            !AccessProtectionGrant.UInt(grant.Sequence, out var sequence) ||
            !AccessProtectionGrant.UInt(grant.TransportEpoch, out var epoch))
            throw new InvalidOperationException("REPLICATION_GRANT_MISMATCH");
        byte[] wireSession;
        // Odd-length or non-hex text raises FormatException, which is turned into the same
        // mismatch code.
        try { wireSession = Convert.FromHexString(grant.WireSessionId); }
        catch (FormatException) { throw new InvalidOperationException("REPLICATION_GRANT_MISMATCH"); }
        // A 16-byte wire session needs exactly 32 hex characters.
        if (wireSession.Length != ControlScope.WireSessionBytes) throw new InvalidOperationException("REPLICATION_GRANT_MISMATCH");
        return (grant, wireSession, sequence, epoch, BinaryPrimitives.ReadUInt32BigEndian(client.GetAddressBytes()));
    }
}
