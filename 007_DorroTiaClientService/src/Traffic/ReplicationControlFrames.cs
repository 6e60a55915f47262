using System.Buffers.Binary;

namespace DorroTia.Client.Service.Traffic;

/// <summary>
/// One SCF1 replication control frame; ReplicationControl encodes and decodes it. Role 0 is a
/// request, role 1 a reply, and every reply carries the sender's down state.
/// </summary>
internal sealed record ControlFrame(
    byte Role,
    ControlKind Kind,
    byte Direction,
    ControlScope Scope,
    ulong Operation,
    ulong Transmission,
    ControlBody Body,
    ControlDownState? DownState);

internal abstract record ControlBody;

/// <summary>No body: ReadState requests and ActualState replies.</summary>
internal sealed record ControlEmpty : ControlBody;

/// <summary>The reply to a Set; disposition 3 means the set policy is in force.</summary>
internal sealed record ControlResult(byte Disposition) : ControlBody;

/// <summary>
/// A copy policy: FromCounter is the first packet counter it covers and travels only in the
/// actual-state form.
/// </summary>
internal sealed record ControlPolicy(
    ulong Revision,
    ulong ExecutionEpoch,
    double MeanExtra,
    ulong SpreadUs,
    ulong FromCounter) : ControlBody;

/// <summary>
/// The state a reply reports: the sender's pressure and the policy actually in force.
/// </summary>
internal sealed record ControlDownState(ControlPressure Pressure, ControlPolicy Actual)
{
    /// <summary>Null while the pressure is unknown or out of range.</summary>
    internal ControlPressure? PressureForRecovery =>
        Pressure is ControlPressure.Clear or ControlPressure.Active ? Pressure : null;
}

/// <summary>
/// Which session key a frame is about: the 16-byte wire session, the session sequence and
/// transport epoch, and the 32-byte key tag.
/// </summary>
internal sealed record ControlScope(byte[] WireSession, ulong Sequence, ulong TransportEpoch, byte[] KeyTag)
{
    internal const int WireSessionBytes = 16;
    internal const int KeyTagBytes = 32;

    internal void Validate()
    {
        if (WireSession is not { Length: WireSessionBytes } || KeyTag is not { Length: KeyTagBytes })
            throw new FormatException("SCF1 scope");
    }

    /// <summary>Compares the bytes of the session and key tag, not the array references.</summary>
    internal bool Matches(ControlScope? other) =>
        other is not null && Sequence == other.Sequence && TransportEpoch == other.TransportEpoch &&
        WireSession.AsSpan().SequenceEqual(other.WireSession) && KeyTag.AsSpan().SequenceEqual(other.KeyTag);
}

/// <summary>
/// The largest outer IPv4 datagram one direction may carry for control. A WireGuard data message
/// adds 32 bytes to the plaintext padded to 16, and the outer IPv4 and UDP headers 28 more.
/// </summary>
internal readonly record struct ControlPacketBudget(int OuterIpv4)
{
    internal const int OuterHeaders = 28;

    /// <summary>A WireGuard datagram of this length fits.</summary>
    internal bool Fits(int wireGuardLength) =>
        wireGuardLength > FrozenPacketBudget.WireGuardDataOverhead && wireGuardLength + OuterHeaders <= OuterIpv4;

    /// <summary>An inner IPv4 packet of this length fits once encrypted.</summary>
    internal bool FitsInner(int innerLength) =>
        innerLength > 0 && Fits(checked((innerLength + 15) / 16 * 16 + FrozenPacketBudget.WireGuardDataOverhead));
}
