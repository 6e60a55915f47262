/*
 * Holds a pending classification for one process instance, optionally linked to a TCP snapshot,
 * with mutable generation and version.
 */
using DorroTia.Client.Service.ProcessTree;

namespace DorroTia.Client.Service.Traffic;

internal sealed record PendingClassification(
    ProcessInstanceKey Key,
    uint Generation,
    uint ProcessId,
    ulong? TcpSnapshotEpoch = null,
    PendingClassification? ObservedTcpSnapshot = null,
    long Version = 0,
    TcpSnapshotMember? ObservedFrozenMember = null)
{
    /// <summary>
    /// Settable, unlike other positional members, so changing it alters record equality and hash
    /// code.
    /// </summary>
    public uint Generation { get; set; } = Generation;

    public long Version { get; set; } = Version;
}
