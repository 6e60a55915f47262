/*
 * Holds the current path MTU snapshot for one data-plane generation behind a lock and replaces it
 * as a whole, so readers always see a consistent record. It starts from frozen defaults with no
 * path known. Seal installs a packet budget once, and ObserveLocalPath bumps the path generation
 * when the local path key or outer MTU changes.
 */
using DorroTia.Client.Service.Runtime;

namespace DorroTia.Client.Service.Traffic;

internal sealed record PathMtuSnapshot(long DataPlaneGeneration,
    long PathGeneration, string PathKey, int InnerMtu, ushort TcpSynMss,
    int? LocalOuterIpv4Mtu, PathMtuProbeStatus ProbeStatus)
{
    /// <summary>
    /// Defaults to InnerMtu at construction. A with expression copies it unchanged, so changing
    /// InnerMtu alone does not update it.
    /// </summary>
    internal int DownlinkInnerMtu { get; init; } = InnerMtu;

    /// <summary>
    /// Subtracts 40 for the 20-byte IPv4 and 20-byte TCP headers; 1440 gives 1400.
    /// </summary>
    internal ushort DownlinkTcpSynMss => checked((ushort)(DownlinkInnerMtu - 40));
    internal int? ConfirmedUplinkOuterIpv4 { get; init; }
    internal int? ConfirmedDownlinkOuterIpv4 { get; init; }
}

public sealed class PathMtuController
{
    public const int FrozenInnerMtu = 1440;
    public const ushort FrozenTcpSynMss = 1400;
    internal const int OuterFixedOverhead = 60;
    internal const int WireGuardPaddingAlignment = 16;
    internal const int MaxWireGuardDatagramBytes = 1472;
    internal const int MaxOuterIpv4Bytes = 1500;

    private readonly object _gate = new();
    private readonly long _generation;
    private PathMtuSnapshot _snapshot;
    private FrozenPacketBudget? _frozenBudget;

    public PathMtuController(long dataPlaneGeneration)
        : this(dataPlaneGeneration, FrozenInnerMtu, FrozenInnerMtu)
    { }

    internal PathMtuController(long dataPlaneGeneration,
        int frozenInnerMtu, int frozenDownlinkInnerMtu)
    {
        // Both MTUs must lie between 68, the smallest IPv4 MTU, and 1440.
        if (frozenInnerMtu is < 68 or > FrozenInnerMtu ||
            frozenDownlinkInnerMtu is < 68 or > FrozenInnerMtu)
            throw new ArgumentException("Invalid frozen packet budget.");
        if (dataPlaneGeneration <= 0) throw new ArgumentOutOfRangeException(nameof(dataPlaneGeneration));
        _generation = dataPlaneGeneration;
        _snapshot = new(_generation, 0, "unknown", frozenInnerMtu,
            checked((ushort)(frozenInnerMtu - 40)), null,
            PathMtuProbeStatus.UnsupportedPeerAcknowledgement) {
            DownlinkInnerMtu = frozenDownlinkInnerMtu
        };
    }

    /// <summary>
    /// Can only be applied once. Sealing again with a budget that compares equal does nothing, and
    /// a different budget throws. The budget sets both directions, the confirmed outer sizes and
    /// the ConfirmedFrozen status.
    /// </summary>
    internal void Seal(FrozenPacketBudget budget)
    {
        ArgumentNullException.ThrowIfNull(budget);
        if (budget.UplinkInnerIpv4 is < 68 or > FrozenInnerMtu ||
            budget.DownlinkInnerIpv4 is < 68 or > FrozenInnerMtu)
            throw new ArgumentOutOfRangeException(nameof(budget));
        lock (_gate)
        {
            if (_frozenBudget != null)
            {
                if (_frozenBudget != budget)
                    throw new InvalidOperationException("MTU_BUDGET_ALREADY_SEALED");
                return;
            }
            _frozenBudget = budget;
            _snapshot = _snapshot with {
                InnerMtu = budget.UplinkInnerIpv4,
                TcpSynMss = checked((ushort)(budget.UplinkInnerIpv4 - 40)),
                DownlinkInnerMtu = budget.DownlinkInnerIpv4,
                ConfirmedUplinkOuterIpv4 = budget.UplinkOuterIpv4,
                ConfirmedDownlinkOuterIpv4 = budget.DownlinkOuterIpv4,
                ProbeStatus = PathMtuProbeStatus.ConfirmedFrozen
            };
        }
    }

    public long DataPlaneGeneration => _generation;

    internal PathMtuSnapshot Snapshot
    {
        get
        {
            lock (_gate)
                return _snapshot;
        }
    }

    /// <summary>
    /// Stale generations and unchanged paths return false. Otherwise the path generation increments
    /// (checked) and the method returns true.
    /// </summary>
    internal bool ObserveLocalPath(long generation, NetworkPathSnapshot path)
    {
        ArgumentNullException.ThrowIfNull(path);
        lock (_gate)
        {
            if (generation != _generation) return false;
            if (_snapshot.PathKey == path.Key &&
                _snapshot.LocalOuterIpv4Mtu == path.LocalOuterIpv4Mtu) return false;
            _snapshot = _snapshot with {
                PathGeneration = checked(_snapshot.PathGeneration + 1),
                PathKey = path.Key,
                LocalOuterIpv4Mtu = path.LocalOuterIpv4Mtu
            };
            return true;
        }
    }
}
