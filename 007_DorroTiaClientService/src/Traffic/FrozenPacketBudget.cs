/*
 * Holds fixed inner and outer IPv4 packet sizes for each direction of a session, and converts
 * between inner and outer sizes for two tunnel framings. One framing adds a fixed overhead plus
 * replication bytes. The other also rounds the inner size up to the padding alignment, capped at
 * the carrier size.
 */
using DorroTia.Client.Contracts;
namespace DorroTia.Client.Service.Traffic;

internal sealed record FrozenPacketBudget(
    int UplinkInnerIpv4,
    int DownlinkInnerIpv4,
    int UplinkOuterIpv4,
    int DownlinkOuterIpv4,
    string BudgetId,
    int ReplicationBytes = FrozenPacketBudget.ReservedReplicationBytes)
{
    internal const int OriginalIpv4Capacity = 65_535;
    internal const int WireGuardDataOverhead = 32;
    internal const int ReservedReplicationBytes = 0;
    /// <summary>
    /// Checked arithmetic raises OverflowException instead of wrapping when the sum exceeds int
    /// range.
    /// </summary>
    internal static int BoringTunOuterBytes(
        int inner,
        int replicationBytes = ReservedReplicationBytes) =>
        checked(inner + PathMtuController.OuterFixedOverhead + replicationBytes);
    /// <summary>
    /// The inner size is rounded up to the next alignment multiple, then capped at the carrier.
    /// With an alignment of 16, inner 100 becomes (100+15)/16*16 = 112.
    /// </summary>
    internal static int GoOuterBytes(
        int inner,
        int carrier,
        int replicationBytes = ReservedReplicationBytes) =>
        checked(PathMtuController.OuterFixedOverhead + replicationBytes + Math.Min((inner + 15) / PathMtuController.WireGuardPaddingAlignment * PathMtuController.WireGuardPaddingAlignment, carrier));
    /// <summary>
    /// Outer size minus fixed overhead and replication bytes, capped at the carrier and floored at
    /// 0 when the outer size is too small.
    /// </summary>
    internal static int BoringTunInnerLimit(
        int outer,
        int carrier = PathMtuController.FrozenInnerMtu,
        int replicationBytes = ReservedReplicationBytes) =>
        Math.Max(0, Math.Min(
            carrier,
            outer - PathMtuController.OuterFixedOverhead - replicationBytes));
    internal static int GoInnerLimit(
        int outer,
        int carrier = PathMtuController.FrozenInnerMtu,
        int replicationBytes = ReservedReplicationBytes)
    {
        var remaining = outer - PathMtuController.OuterFixedOverhead - replicationBytes;
        // Below the carrier, the room left is rounded down to an alignment multiple, so rounding
        // the inner size back up cannot exceed the outer size. Negative room gives 0.
        return remaining >= carrier ? carrier : Math.Max(0, remaining / PathMtuController.WireGuardPaddingAlignment * PathMtuController.WireGuardPaddingAlignment);
    }
    internal static FrozenPacketBudget FromSealed(
        SessionPacketBudget budget,
        string sessionId,
        int upOuter,
        int downOuter,
        SessionAccessMtuProbe probe)
    {
        // A budget sealed for another session is rejected. Null inner sizes throw when read
        // through Value.
        if (budget.SessionId != sessionId) throw new InvalidOperationException("MTU_BUDGET_SESSION_MISMATCH");
        return new(
            budget.UplinkInnerIpv4!.Value,
            budget.DownlinkInnerIpv4!.Value,
            upOuter,
            downOuter,
            budget.BudgetId,
            budget.ReservedReplicationBytes);
    }
}
