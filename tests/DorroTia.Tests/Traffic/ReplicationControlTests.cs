/*
 * Exercises the replication control exchange between ReplicationControlOwner and the exit, with
 * its framing and size budgets. The owner sends each request through the submit delegate it is
 * given, which here records the frame. It takes replies through Accept. Replies come from Reply,
 * which echoes a request's operation and transmission. The tests cover a read-then-set round trip,
 * refusal of replies that do not answer the outstanding request, retransmission timing, the
 * carrier's checks on IPv4 control packets, and the arithmetic of the control, frozen and applied
 * budgets.
 */
using System.Buffers.Binary;
using DorroTia.Client.Contracts;
using DorroTia.Client.Service.Traffic;

namespace DorroTia.Tests.Traffic;

public sealed class ReplicationControlTests
{
    private const uint Client = 0x0A070002;
    private static readonly ControlScope Scope = new(Enumerable.Range(1, 16).Select(i => (byte)i).ToArray(), 7, 9,
        Enumerable.Range(100, 32).Select(i => (byte)i).ToArray());
    /// <summary>
    /// A 1480/1480 access budget, large enough for every frame wrapped in these tests.
    /// </summary>
    private static readonly ControlPacketBudget Uplink = new AccessControlBudget(1480, 1480).Uplink;

    /// <summary>
    /// Builds an exit reply with role 1 for the request's operation and transmission, reporting
    /// clear pressure and the given actual policy.
    /// </summary>
    private static ControlFrame Reply(ControlFrame request, ControlKind kind, ControlBody body, ControlPolicy actual) =>
        new(1, kind, 1, Scope, request.Operation, request.Transmission, body, new ControlDownState(ControlPressure.Clear, actual));

    /// <summary>What the exit reads from an inner packet the client wrapped.</summary>
    private static ControlFrame Unwrap(byte[] inner)
    {
        // Skips the 20-byte IPv4 header the client put around the frame before decoding.
        Assert.True(ReplicationControl.TryDecode(inner.AsSpan(20), out var frame));
        return frame!;
    }

    [Fact]
    public void ControlOwnerReadsTheExitStateThenSetsItsPolicyOverTheCarrier()
    {
        var sent = new List<byte[]>();
        var owner = new ReplicationControlOwner(Scope, ReplicationMode.Moderate,
            frame => { sent.Add(ReplicationControl.WrapIpv4(frame, Client, 253, Uplink)); return new(SubmissionEvidence.KnownAccepted); },
            () => null, _ => null, meanExtra: 1.5, spreadUs: 5000);

        // With nothing known yet, the first due tick sends a ReadState request as role 0,
        // transmission 1.
        owner.Due(10);
        var read = Unwrap(Assert.Single(sent));
        Assert.Equal((ControlKind.ReadState, (byte)0, 1UL), (read.Kind, read.Role, read.Transmission));

        var actual = new ControlPolicy(5, 2, 0, 0, 100);
        var answer = ReplicationControl.WrapIpv4(Reply(read, ControlKind.ActualState, new ControlEmpty(), actual), Client, 253, Uplink);
        var accepted = false;
        // The scope filter passes only frames for this test's scope, and the callback hands the
        // decoded frame to the owner at time 20.
        Assert.True(ReplicationControl.TryConsumeIpv4(answer, Client, 253, scope => Scope.Matches(scope),
            frame => accepted = owner.Accept(frame, 20), out var valid));
        Assert.True(valid && accepted);
        Assert.Equal(actual, owner.CurrentDownState!.Actual);

        owner.Due(20);
        var set = Unwrap(sent[1]);
        Assert.Equal(ControlKind.Set, set.Kind);
        // The Set takes meanExtra 1.5 and spreadUs 5000 from the constructor and keeps the second
        // field, 2, from the actual policy; the first field goes from 5 to 6 and the last from 100
        // to 0.
        Assert.Equal(new ControlPolicy(6, 2, 1.5, 5000, 0), set.Body);
        // Transmission counts on from the read request, so the Set goes out as 2.
        Assert.Equal(2UL, set.Transmission);

        var applied = new ControlPolicy(6, 3, 1.5, 5000, 240);
        Assert.True(owner.Accept(Unwrap(ReplicationControl.WrapIpv4(Reply(set, ControlKind.Result, new ControlResult(3), applied),
            Client, 253, Uplink)), 30));
        // The Result's disposition, 3, is kept, and answering the Set leaves no request pending.
        Assert.Equal((byte?)3, owner.LastDisposition);
        Assert.Equal(0, owner.PendingRequests);
    }

    [Fact]
    public void RepliesThatDoNotAnswerTheOutstandingRequestAreRefused()
    {
        var sent = new List<ControlFrame>();
        var owner = new ReplicationControlOwner(Scope, ReplicationMode.Light,
            frame => { sent.Add(frame); return new(SubmissionEvidence.KnownAccepted); }, () => null, _ => null, 1, 0);
        // A reply that arrives before any request has gone out is refused.
        Assert.False(owner.Accept(Reply(new ControlFrame(0, ControlKind.ReadState, 1, Scope, 1, 1, new ControlEmpty(), null),
            ControlKind.ActualState, new ControlEmpty(), new(1, 1, 0, 0, 0)), 0));
        owner.Due(0);
        var read = sent[0];
        var fine = new ControlPolicy(1, 1, 0, 0, 0);
        // A Result where ActualState is due, a later operation, an unsent transmission, another key,
        // and an actual policy beyond the mode's cap (Light allows one extra copy).
        Assert.False(owner.Accept(Reply(read, ControlKind.Result, new ControlResult(3), fine), 1));
        Assert.False(owner.Accept(Reply(read, ControlKind.ActualState, new ControlEmpty(), fine) with { Operation = read.Operation + 1 }, 1));
        Assert.False(owner.Accept(Reply(read, ControlKind.ActualState, new ControlEmpty(), fine) with { Transmission = 2 }, 1));
        Assert.False(owner.Accept(Reply(read, ControlKind.ActualState, new ControlEmpty(), fine) with
            { Scope = Scope with { KeyTag = new byte[32] } }, 1));
        Assert.False(owner.Accept(Reply(read, ControlKind.ActualState, new ControlEmpty(), fine with { MeanExtra = 2 }), 1));
        // NaN is refused like an out-of-range value, and unknown pressure in the down state is
        // refused too; only the exact answer at the end is accepted.
        Assert.False(owner.Accept(Reply(read, ControlKind.ActualState, new ControlEmpty(), fine with { MeanExtra = double.NaN }), 1));
        Assert.False(owner.Accept(Reply(read, ControlKind.ActualState, new ControlEmpty(), fine) with
            { DownState = new ControlDownState(ControlPressure.Unknown, fine) }, 1));
        Assert.True(owner.Accept(Reply(read, ControlKind.ActualState, new ControlEmpty(), fine), 1));
    }

    [Fact]
    public void UnansweredRequestIsRetransmittedAfterTheRetryInterval()
    {
        var sent = new List<ControlFrame>();
        var owner = new ReplicationControlOwner(Scope, ReplicationMode.Light,
            frame => { sent.Add(frame); return new(SubmissionEvidence.KnownAccepted); }, () => null, _ => null, 1, 0);
        owner.Due(0);
        // One microsecond before the retry interval nothing is resent; at exactly ControlRtoUs the
        // same operation goes out again as transmission 2.
        owner.Due(ReplicationControlOwner.ControlRtoUs - 1);
        Assert.Single(sent);
        owner.Due(ReplicationControlOwner.ControlRtoUs);
        Assert.Equal((sent[0].Operation, 2UL), (sent[1].Operation, sent[1].Transmission));
        // After Retire nothing is retransmitted, however long the owner keeps being ticked.
        owner.Retire();
        owner.Due(10 * ReplicationControlOwner.ControlRtoUs);
        Assert.Equal(2, sent.Count);
    }

    [Fact]
    public void CarrierRefusesFramesItCannotTrust()
    {
        var frame = Reply(new ControlFrame(0, ControlKind.ReadState, 1, Scope, 4, 1, new ControlEmpty(), null),
            ControlKind.ActualState, new ControlEmpty(), new(1, 1, 0, 0, 0));
        var packet = ReplicationControl.WrapIpv4(frame, Client, 254, Uplink);
        bool Consume(byte[] inner, byte protocol, bool live, out bool valid) =>
            ReplicationControl.TryConsumeIpv4(inner, Client, protocol, _ => live, _ => { }, out valid);

        // Another carrier protocol is not a control frame at all, so the packet goes on.
        Assert.False(Consume(packet, 253, true, out _));
        Assert.True(Consume(packet, 254, true, out var valid) && valid);
        // A frame for a key that is not live, a corrupted header and a request are swallowed unaccepted.
        Assert.True(Consume(packet, 254, false, out valid) && !valid);
        var corrupted = packet.ToArray();
        // Altering a single byte of the IPv4 header is enough for the packet to be swallowed as
        // invalid.
        corrupted[8]--;
        Assert.True(Consume(corrupted, 254, true, out valid) && !valid);
        // A role 0 frame is a request, which the client does not accept from the carrier.
        var request = ReplicationControl.WrapIpv4(frame with { Role = 0, Kind = ControlKind.ReadState, DownState = null }, Client, 254, Uplink);
        Assert.True(Consume(request, 254, true, out valid) && !valid);
        // Decoding is exact: trailing bytes, a truncated frame and an unknown version fail.
        var encoded = ReplicationControl.Encode(frame);
        Assert.False(ReplicationControl.TryDecode([.. encoded, 0], out _));
        Assert.False(ReplicationControl.TryDecode(encoded.AsSpan(0, encoded.Length - 1), out _));
        // Byte 4 of the encoded frame holds the version, and 2 is refused.
        encoded[4] = 2;
        Assert.False(ReplicationControl.TryDecode(encoded, out _));
        // Encode rejects a body that does not fit the frame's kind, here a Result body on an
        // ActualState frame.
        Assert.Throws<FormatException>(() => ReplicationControl.Encode(frame with { Body = new ControlResult(3) }));
    }

    [Fact]
    public void ControlBudgetsBoundTheEncryptedDatagram()
    {
        // Validate refuses a first value of 91 and a second of 65536, but accepts 92 for both.
        Assert.Throws<ArgumentException>(() => new AccessControlBudget(91, 1480).Validate());
        Assert.Throws<ArgumentException>(() => new AccessControlBudget(1480, 65536).Validate());
        var tight = new AccessControlBudget(92, 92);
        tight.Validate();
        // A read request is 108 bytes inside IPv4: padded to 112 plus 32 of WireGuard and 28 of
        // outer headers makes 172.
        var read = new ControlFrame(0, ControlKind.ReadState, 1, Scope, 1, 1, new ControlEmpty(), null);
        // At that smallest valid size the budget cannot carry the 172-byte encrypted read request,
        // so wrapping throws.
        Assert.Throws<ArgumentException>(() => ReplicationControl.WrapIpv4(read, Client, 253, tight.Uplink));
        Assert.True(new ControlPacketBudget(172).FitsInner(108));
        Assert.False(new ControlPacketBudget(171).FitsInner(108));
        // Fits takes the encrypted size: 144 bytes (112 padded plus 32) plus 28 of headers makes
        // 172. A 32-byte datagram is refused too, so Fits has a lower bound as well.
        Assert.True(new ControlPacketBudget(172).Fits(144));
        Assert.False(new ControlPacketBudget(172).Fits(32));
        // Protocol 17 is refused as a control carrier, while 253 and 254 are used above.
        Assert.Throws<ArgumentException>(() => ReplicationControl.WrapIpv4(read, Client, 17, Uplink));
    }

    [Fact]
    public void FrozenBudgetsFollowTheWireGuardOverhead()
    {
        // 1420 inner gives 1480 outer, 60 bytes more; GoOuterBytes(1401, 1440) gives 1468, which
        // equals 1401 rounded up to 1408 plus 60.
        Assert.Equal(1480, FrozenPacketBudget.BoringTunOuterBytes(1420));
        Assert.Equal(1468, FrozenPacketBudget.GoOuterBytes(1401, 1440));
        // GoInnerLimit gives multiples of 16: 1500 gives 1440, 1470 gives 1408 rather than 1410,
        // and 40 gives 0 instead of going negative.
        Assert.Equal((1440, 1408, 0), (FrozenPacketBudget.GoInnerLimit(1500), FrozenPacketBudget.GoInnerLimit(1470),
            FrozenPacketBudget.GoInnerLimit(40)));
        Assert.Equal((1440, 1380), (FrozenPacketBudget.BoringTunInnerLimit(1500), FrozenPacketBudget.BoringTunInnerLimit(1440)));
        // OverflowException shows the outer size is computed with checked arithmetic, so
        // int.MaxValue fails rather than wrapping.
        Assert.Throws<OverflowException>(() => FrozenPacketBudget.BoringTunOuterBytes(int.MaxValue));
        var sealedBudget = new SessionPacketBudget
        {
            Contract = "mtu", SessionId = "s1", BudgetId = "b1", Status = "SEALED", UplinkInnerIpv4 = 1400,
            DownlinkInnerIpv4 = 1380, ReservedReplicationBytes = 0, ReplicationPlacement = "wireguard_reserved_byte"
        };
        var probe = new SessionAccessMtuProbe { RoundId = new string('a', 32), MaxOuterIpv4 = 1500, EntryBackend = "b", CarrierInnerIpv4 = 1440 };
        // FromSealed takes the inner limits and budget id from the sealed budget and the outer
        // sizes from its arguments, and throws for a sealed budget of another session.
        Assert.Equal(new FrozenPacketBudget(1400, 1380, 1460, 1440, "b1"), FrozenPacketBudget.FromSealed(sealedBudget, "s1", 1460, 1440, probe));
        Assert.Throws<InvalidOperationException>(() => FrozenPacketBudget.FromSealed(sealedBudget, "s2", 1460, 1440, probe));
    }

    [Fact]
    public void AppliedReplicationBudgetMustBeTheNodesAppliedOne()
    {
        var applied = new AppliedReplicationBudget("s1", "b1", 5, 5, "SEALED", "APPLIED", "mtu", "wireguard_reserved_byte", 0,
            1400, 1380, 1460, 1440);
        // Uplink pairs the uplink inner limit 1400 with the reserved bytes 0 and the uplink outer
        // 1460.
        Assert.Equal(new FinalReplicationBudget(1400, 0, 1460), applied.Uplink("s1"));
        Assert.Throws<InvalidOperationException>(() => applied.Validate("s2"));
        // Validate also refuses differing versions (4 against 5), any placement other than
        // wireguard_reserved_byte, and an uplink outer of 1440 where 1400 inner plus 60 makes
        // 1460.
        Assert.Throws<InvalidOperationException>(() => (applied with { NodeAppliedSessionVersion = 4 }).Validate("s1"));
        Assert.Throws<InvalidOperationException>(() => (applied with { ReplicationPlacement = "prefix" }).Validate("s1"));
        Assert.Throws<ArgumentException>(() => (applied with { UplinkOuterIpv4 = 1440 }).Validate("s1"));
    }
}
