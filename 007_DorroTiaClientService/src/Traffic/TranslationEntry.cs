
/*
 * Holds one translated connection: identity, reverse tuple and creation time fixed at
 * construction, plus a settable last-seen time and internal owner-closed and TCP snapshot state.
 */
namespace DorroTia.Client.Service.Traffic;

public sealed class TranslationEntry
{
    public ConnectionIdentity Identity { get; }

    public ReverseWireTuple ReverseTuple { get; }

    public long CreatedAtTicks { get; }

    public long LastSeenTicks { get; internal set; }

    internal bool OwnerClosed { get; set; }

    internal TcpSnapshotMember? TcpSnapshotMember { get; set; }

    /// <summary>
    /// Derived, not stored: true only while a TcpSnapshotMember is attached.
    /// </summary>
    internal bool TcpSnapshotOwner => TcpSnapshotMember is not null;

    internal uint? InitialTcpSequence { get; set; }

    public TranslationEntry(ConnectionIdentity identity, ReverseWireTuple reverseTuple, long createdAtTicks)
    {
        Identity = identity;
        ReverseTuple = reverseTuple;
        CreatedAtTicks = createdAtTicks;
        // Starts equal to the creation time, so a new entry counts as just seen.
        LastSeenTicks = createdAtTicks;
    }
}
