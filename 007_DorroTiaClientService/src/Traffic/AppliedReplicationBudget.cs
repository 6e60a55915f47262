namespace DorroTia.Client.Service.Traffic;

/// <summary>
/// A replication budget the exit node has applied: the sealed MTU budget of one session with the
/// session version the node reports as applied. Only the reserved-byte placement, which adds no
/// bytes to a datagram, is carried.
/// </summary>
internal sealed record AppliedReplicationBudget(
    string SessionId,
    string BudgetId,
    ulong SessionVersion,
    ulong? NodeAppliedSessionVersion,
    string Status,
    string NodeApplicationStatus,
    string Contract,
    string ReplicationPlacement,
    int ReservedReplicationBytes,
    int UplinkInnerIpv4,
    int DownlinkInnerIpv4,
    int UplinkOuterIpv4,
    int DownlinkOuterIpv4)
{
    internal const string ReservedBytePlacement = "wireguard_reserved_byte";

    internal void Validate(string sessionId)
    {
        if (SessionId != sessionId) throw new InvalidOperationException("REPLICATION_BUDGET_SESSION_MISMATCH");
        if (Status != "SEALED" || NodeApplicationStatus != "APPLIED" || NodeAppliedSessionVersion != SessionVersion)
            throw new InvalidOperationException("REPLICATION_BUDGET_NOT_APPLIED");
        if (ReplicationPlacement != ReservedBytePlacement || ReservedReplicationBytes != 0)
            throw new InvalidOperationException("REPLICATION_BUDGET_PLACEMENT");
        UplinkBudget.Validate();
        new FinalReplicationBudget(DownlinkInnerIpv4, 0, DownlinkOuterIpv4).Validate();
    }

    /// <summary>The uplink copy budget, after checking the budget belongs to the session.</summary>
    internal FinalReplicationBudget Uplink(string sessionId)
    {
        Validate(sessionId);
        return UplinkBudget;
    }

    private FinalReplicationBudget UplinkBudget => new(UplinkInnerIpv4, ReservedReplicationBytes, UplinkOuterIpv4);
}
