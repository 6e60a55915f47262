/*
 * Describes the outcome of committing one outbound packet. Each static factory fixes the
 * disposition, which fields are filled and the reason text. Null byte arrays become empty.
 * Tunnel-final outcomes may carry the connection identity and translation entry.
 * DirectBeforeCommit carries a fallback packet instead, and InvalidCandidate carries only a
 * reason.
 */
namespace DorroTia.Client.Service.Traffic;
internal sealed class CommitResult(CommitDisposition disposition, ConnectionIdentity? identity, TranslationEntry? translationEntry, byte[] networkDatagram, byte[] fallbackDirectPacket, string? reason)
{
    public CommitDisposition Disposition { get; } = disposition;
    public ConnectionIdentity? Identity { get; } = identity;
    public TranslationEntry? TranslationEntry { get; } = translationEntry;
    public byte[] NetworkDatagram { get; } = networkDatagram ?? [];
    public byte[] FallbackDirectPacket { get; } = fallbackDirectPacket ?? [];
    public string? Reason { get; } = reason;
    /// <summary>
    /// The only property that can still be set after construction.
    /// </summary>
    internal NativePacketIdentity? ReplicationNativeIdentity { get; set; }
    /// <summary>
    /// Set only by TunnelFinalIpv4Fragments, together with the fragment list.
    /// </summary>
    internal BoringTunHost? FragmentOwner { get; private init; }
    /// <summary>
    /// Filled only by TunnelFinalLocalFeedback and empty for every other outcome.
    /// </summary>
    public byte[] LocalFeedbackPacket { get; private init; } = [];
    internal IReadOnlyList<byte[]> Ipv4Fragments { get; private init; } = [];

    /// <summary>
    /// True for the six tunnel-final dispositions; InvalidCandidate and DirectBeforeCommit are
    /// excluded.
    /// </summary>
    public bool IsTunnelFinal => Disposition is CommitDisposition.TunnelFinalLocalFeedback
        or CommitDisposition.TunnelFinalNetworkDatagram or CommitDisposition.TunnelFinalNoOutput
        or CommitDisposition.TunnelFinalPoisoned or CommitDisposition.TunnelFinalPathUnavailable
        or CommitDisposition.TunnelFinalIpv4Fragments;
    /// <summary>
    /// Only a result built by DirectBeforeCommit holds a fallback packet.
    /// </summary>
    public bool CanFallbackDirect => Disposition == CommitDisposition.DirectBeforeCommit;
    public bool IsNetworkDatagram => Disposition == CommitDisposition.TunnelFinalNetworkDatagram;
    public bool IsNoOutput => Disposition == CommitDisposition.TunnelFinalNoOutput;
    public bool IsPoisoned => Disposition == CommitDisposition.TunnelFinalPoisoned;
    public bool IsPathUnavailable => Disposition == CommitDisposition.TunnelFinalPathUnavailable;
    /// <summary>
    /// The packet goes into LocalFeedbackPacket rather than NetworkDatagram, and the reason text is
    /// fixed.
    /// </summary>
    public static CommitResult TunnelFinalLocalFeedback(ConnectionIdentity identity, TranslationEntry entry, byte[] packet)
        => new(CommitDisposition.TunnelFinalLocalFeedback, identity, entry, [], [], "Ipv4FragmentationNeeded") { LocalFeedbackPacket = packet };
    internal static CommitResult TunnelFinalIpv4Fragments(BoringTunHost owner, ConnectionIdentity identity, TranslationEntry entry, IReadOnlyList<byte[]> fragments)
        => new(CommitDisposition.TunnelFinalIpv4Fragments, identity, entry, [], [], "Ipv4StandardFragments") { FragmentOwner = owner, Ipv4Fragments = fragments };
    public static CommitResult InvalidCandidate(string reason) => new(CommitDisposition.InvalidCandidate, null, null, [], [], reason);
    public static CommitResult DirectBeforeCommit(byte[] fallbackPacket, string reason) => new(CommitDisposition.DirectBeforeCommit, null, null, [], fallbackPacket, reason);
    public static CommitResult TunnelFinalNetworkDatagram(ConnectionIdentity identity, TranslationEntry translationEntry, byte[] networkDatagram) => new(CommitDisposition.TunnelFinalNetworkDatagram, identity, translationEntry, networkDatagram, [], "WriteToNetwork");
    public static CommitResult TunnelFinalNoOutput(ConnectionIdentity identity, TranslationEntry translationEntry) => new(CommitDisposition.TunnelFinalNoOutput, identity, translationEntry, [], [], "Done");
    /// <summary>
    /// Poisoned and path-unavailable results carry no output bytes; only path-unavailable can keep
    /// an identity and entry.
    /// </summary>
    public static CommitResult TunnelFinalPoisoned(string reason) => new(CommitDisposition.TunnelFinalPoisoned, null, null, [], [], reason);
    public static CommitResult TunnelFinalPathUnavailable(ConnectionIdentity? identity, TranslationEntry? translationEntry, string reason) => new(CommitDisposition.TunnelFinalPathUnavailable, identity, translationEntry, [], [], reason);
}
