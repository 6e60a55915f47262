/*
 * Measures the path MTU through a real OuterUdpActor. The actor wraps a tunnel over the fake
 * cipher, a packet preparer and an injection sink. It runs against a local exit that answers
 * probes only up to set sizes. With the exit allowing 1400 bytes up and 1280 down, the measurement
 * must report exactly those sizes and no startup failure. The probe server is then cancelled, and
 * its task must end in cancellation.
 */
using System.Buffers.Binary;
using System.Net;
using DorroTia.Client.Contracts;
using DorroTia.Client.Service;
using DorroTia.Client.Service.Runtime;
using DorroTia.Client.Service.Traffic;

namespace DorroTia.Tests.Traffic;

public sealed class PathMtuTests
{
    private const long Generation = 4;
    private static readonly string Round = new('a', 32);

    /// <summary>
    /// The exit's side of the GRMT probe: it answers an uplink ping no larger than its uplink limit
    /// with a pong, and a downlink request no larger than its downlink limit with a padded ping;
    /// anything larger is lost.
    /// </summary>
    private static async Task ServeProbesAsync(ExitPeer peer, int uplink, int downlink, CancellationToken token)
    {
        // The 32 hex characters of the round id become 16 bytes, written into each answer at
        // offset 8.
        var round = Convert.FromHexString(Round);
        while (!token.IsCancellationRequested)
        {
            var received = await peer.Socket.ReceiveAsync(token);
            var frame = received.Buffer;
            // Anything shorter than a 32-byte probe header, or without 2 in byte 4, is not treated
            // as a probe and gets no answer.
            if (frame.Length < 32 || frame[4] != 2) continue;
            // The outer size the client assigns to the probe is read big-endian from offset 28 and
            // compared with the exit's limit for that direction.
            int kind = frame[5], direction = frame[6], outer = BinaryPrimitives.ReadUInt16BigEndian(frame.AsSpan(28));
            byte[] answer;
            // An uplink probe within the limit gets a bare 32-byte answer. A downlink request gets
            // outer - 28 bytes, so that with 28 bytes of outer headers it arrives at the requested
            // size: 1280 becomes 1252.
            if (kind == 1 && direction == 1 && outer <= uplink) answer = Frame(2, 1, frame, 32);
            else if (kind == 3 && direction == 2 && outer <= downlink) answer = Frame(1, 2, frame, outer - 28);
            else continue;
            await peer.Socket.SendAsync(answer, received.RemoteEndPoint, token);
        }

        // Starts from the request's 32-byte header and overwrites kind, direction and round id;
        // any bytes past 32 stay zero as padding.
        byte[] Frame(byte answerKind, byte answerDirection, byte[] request, int length)
        {
            var answer = new byte[length];
            request.AsSpan(0, 32).CopyTo(answer);
            answer[5] = answerKind;
            answer[6] = answerDirection;
            round.CopyTo(answer, 8);
            return answer;
        }
    }

    [Fact]
    public async Task ProbeSearchConvergesOnTheSizesTheExitAllows()
    {
        using var peer = new ExitPeer();
        using var serving = new CancellationTokenSource();
        var server = ServeProbesAsync(peer, uplink: 1400, downlink: 1280, serving.Token);
        var identities = new EphemeralConnectionIdentityStore(new CountingKeys());
        var identity = identities.Prepare();
        var preparer = new TunnelPacketPreparer(new TranslationTable(Generation), Generation, Packets.Address("10.7.0.2"),
            new PathMtuController(Generation));
        var tunnel = BoringTunTunnel.Create(identities, identity.LocalIdentityId, Convert.ToBase64String(new byte[32]), 0, 1,
            new FakeBoringTun());
        var host = new BoringTunHost(Generation, preparer, tunnel, ExitPeer.AddressNbo, peer.Port);
        var contexts = new WinDivertInjectionContextTable();
        await using var actor = new OuterUdpActor(host, new SocketOuterDatagramTransport(ExitPeer.AddressNbo, peer.Port),
            new PeriodicTickScheduler(),
            new RestoredIpv4WinDivertSink(contexts, new WinDivertNetworkHost(Generation, ExitPeer.AddressNbo, peer.Port, new FakeWinDivert())));
        actor.Start();

        var measured = await actor.MeasureMtuAsync(new SessionAccessMtuProbe
        {
            RoundId = Round, MaxOuterIpv4 = 1500, EntryBackend = "boringtun", CarrierInnerIpv4 = 1440
        }, TimeProvider.System, CancellationToken.None);

        Assert.Equal((1400, 1280), (measured.UplinkOuterIpv4, measured.DownlinkOuterIpv4));
        Assert.Null(measured.StartupFailure);
        serving.Cancel();
        // Cancelling makes the pending receive throw, and that OperationCanceledException is what
        // the awaited task must surface.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => server);
    }
}
