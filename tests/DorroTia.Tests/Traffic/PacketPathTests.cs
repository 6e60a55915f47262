/*
 * Drives the client's packet path end to end, using a fake capture layer, a fake tunnel cipher and
 * a local UDP socket standing in for the exit. SelectedFlow marks a running game.exe as selected
 * and records the test's flow as a tunnel candidate. Rig gives that flow table to the generation
 * factory, starts the data plane and collects what reaches the exit and what is injected back. The
 * tests cover an outbound datagram and its reply, a datagram held in classification when admission
 * closes, and oversized datagrams that are fragmented or refused with path-MTU feedback.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using DorroTia.Client.Service;
using DorroTia.Client.Service.ProcessTree;
using DorroTia.Client.Service.Runtime;
using DorroTia.Client.Service.Traffic;

namespace DorroTia.Tests.Traffic;

public sealed class PacketPathTests
{
    private const long Generation = 3;
    private static readonly DateTime Born = new(2026, 3, 1, 9, 0, 0, DateTimeKind.Utc);
    private static readonly uint Local = Packets.Address("192.168.1.20");
    private static readonly uint Remote = Packets.Address("203.0.113.9");
    private static readonly uint ClientVpn = Packets.Address("10.7.0.2");
    private static readonly string PeerKey = Convert.ToBase64String(new byte[32]);

    /// <summary>The selected game's flow, classified by the router's own attribution.</summary>
    private static FlowAuthorityTable SelectedFlow(OriginalPacketTuple tuple, FlowAuthorityTable? flows = null)
    {
        var tree = new ProcessTreeManager();
        var game = ProcessInstanceKey.FromPsn(4242, 42420, Born);
        Assert.True(tree.HandleStart(tree.Generation, game, null, null, "game.exe", @"C:\Games\game.exe", null, Born,
            parentQuerySucceeded: true));
        var router = new OwnedProcessAuthorityRouter(tree);
        Assert.True(router.ReplaceSelectedApplications(["game.exe"]));
        // Passing an existing table lets a test begin classification on a tuple first and then
        // settle that tuple on the same table.
        flows ??= new FlowAuthorityTable(Generation);
        // The flow is recorded for process 4242, the game started above, so the router attributes
        // it to a selected application and the table returns TunnelCandidate.
        Assert.Equal(FlowLookupOutcome.TunnelCandidate, flows.RecordEstablished(tuple, 77, router.ResolvePidAttribution(4242)));
        return flows;
    }

    /// <summary>One data-plane generation as DataPlaneGenerationFactory builds it for a started session.</summary>
    private sealed class Rig : IAsyncDisposable
    {
        internal readonly ExitPeer Peer = new();
        internal readonly FakeWinDivert Divert = new();
        internal IDataPlaneGeneration Generation = null!;

        internal static async Task<Rig> StartAsync(OriginalPacketTuple tuple)
        {
            var rig = new Rig();
            var identities = new EphemeralConnectionIdentityStore(new CountingKeys());
            var binding = ManagedTunnelBinding.Create("session-1", IPAddress.Parse("10.7.0.2"),
                PeerKey, new IPEndPoint(IPAddress.Loopback, rig.Peer.Port));
            var factory = new DataPlaneGenerationFactory(identities, new FakeBoringTun(), rig.Divert);
            rig.Generation = await factory.CreateGenerationAsync(PacketPathTests.Generation, SelectedFlow(tuple),
                new ManagedTunnelStartContext(identities.Prepare().LocalIdentityId, binding), 1, null, CancellationToken.None);
            rig.Generation.Start(() => true);
            return rig;
        }

        /// <summary>The next data message at the exit; the entry handshakes the probe forces are passed over.</summary>
        internal async Task<UdpReceiveResult> DataAsync()
        {
            while (true)
            {
                var received = await Peer.ReceiveAsync();
                // Messages whose first byte is not 4 are read and discarded, so the loop runs
                // until a data message arrives; it has no timeout of its own.
                if (received.Buffer[0] == 4) return received;
            }
        }

        /// <summary>
        /// The ten-second limit turns a packet that is never injected into a timeout failure
        /// instead of a hung test.
        /// </summary>
        internal async Task<byte[]> InjectedAsync() =>
            (await Divert.Injected.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10))).Packet;

        public async ValueTask DisposeAsync()
        {
            await Generation.StopAsync();
            Peer.Dispose();
        }
    }

    [Fact]
    public async Task CapturedPacketOfSelectedGameCrossesTheTunnelAndItsReplyReturnsToTheGame()
    {
        await using var rig = await Rig.StartAsync(new OriginalPacketTuple(TransportProtocol.Udp, Local, 50000, Remote, 27015));
        rig.Divert.Capture(Packets.Udp(Local, 50000, Remote, 27015, "ping"u8.ToArray()));

        var outer = await rig.DataAsync();
        // The exit sees the game's datagram with its source replaced by ClientVpn while
        // destination, port and payload are kept; the source port is read back, not assumed.
        var sent = Packets.ReadUdp(FakeBoringTun.Unwrap(outer.Buffer));
        Assert.Equal((ClientVpn, Remote, (ushort)27015, "ping"),
            (sent.Source, sent.Destination, sent.DestinationPort, Encoding.ASCII.GetString(sent.Payload)));

        var reply = Packets.Udp(Remote, 27015, ClientVpn, sent.SourcePort, "pong"u8.ToArray());
        // The reply is sent to the endpoint the tunnel datagram came from, addressed to the port
        // the client actually used.
        await rig.Peer.Socket.SendAsync(FakeBoringTun.Wrap(reply), outer.RemoteEndPoint);

        var (restored, address) = await rig.Divert.Injected.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        // The injected packet must be the reply translated back to the game's own address and port
        // 50000, byte for byte.
        Assert.Equal(Packets.Udp(Remote, 27015, Local, 50000, "pong"u8.ToArray()), restored);
        // Re-injected inbound, on the interface it was captured on.
        Assert.Equal((0UL, 5u), (address.LayerEventFlags & WinDivertAddress.OutboundFlag, address.IfIdx));
        Assert.True(rig.Generation.ProcessPacketCommitted);
    }

    [Fact]
    public void DatagramHeldForClassificationIsGivenBackWhenAdmissionClosesAfterItsFlowIsSelected()
    {
        var tuple = new OriginalPacketTuple(TransportProtocol.Udp, Local, 50002, Remote, 27015);
        var flows = new FlowAuthorityTable(Generation);
        // Classification starts for process 4242 before the flow is settled, so the datagram is
        // held as pending rather than sent or dropped.
        Assert.NotNull(flows.BeginClassification(tuple, 76, 4242));
        var admission = new PacketAdmissionController(flows);
        var packet = Packets.Udp(Local, 50002, Remote, 27015, "ping"u8.ToArray());
        Assert.True(admission.AdmitPacket(packet, true).IsPending);

        SelectedFlow(tuple, flows);
        admission.CloseAdmission();
        // Once admission is closed, the same datagram counts as a duplicate and is not held a
        // second time.
        Assert.True(admission.AdmitPacket(packet, true).IsDropDuplicate);
        admission.CloseOwnedWork();
        // The held datagram is released, not left charged to the budget with no owner.
        Assert.Equal(0, admission.WorkOwner.Count);
    }

    [Fact]
    public async Task PacketsOverTheInnerMtuAreFragmentedOrRefusedLocallyWhenTheyMayNotBe()
    {
        await using var rig = await Rig.StartAsync(new OriginalPacketTuple(TransportProtocol.Udp, Local, 50001, Remote, 27015));
        // A 2000-byte payload makes a 2028-byte IPv4 datagram (20 header, 8 UDP, 2000 data), above
        // the inner MTU, so it is split into two fragments.
        var payload = Enumerable.Range(0, 2000).Select(i => (byte)i).ToArray();
        rig.Divert.Capture(Packets.Udp(Local, 50001, Remote, 27015, payload, dontFragment: false));

        var first = FakeBoringTun.Unwrap((await rig.DataAsync()).Buffer);
        var second = FakeBoringTun.Unwrap((await rig.DataAsync()).Buffer);
        Assert.True(first.Length <= PathMtuController.FrozenInnerMtu);
        // Bit 0x2000 of the flags word at offset 6 is the more-fragments flag: set on the first
        // fragment, clear on the last.
        Assert.Equal((0x2000, 0), (BinaryPrimitives.ReadUInt16BigEndian(first.AsSpan(6)) & 0x2000,
            BinaryPrimitives.ReadUInt16BigEndian(second.AsSpan(6)) & 0x2000));
        // The low 13 bits hold the fragment offset in 8-byte units, which must equal the first
        // fragment's length less its 20-byte header, so the data runs on without a gap.
        var offset = (BinaryPrimitives.ReadUInt16BigEndian(second.AsSpan(6)) & 0x1FFF) * 8;
        Assert.Equal(first.Length - 20, offset);
        // Both fragments share the identification field at offset 4, and the second also carries
        // the rewritten tunnel source address.
        Assert.Equal(BinaryPrimitives.ReadUInt16BigEndian(first.AsSpan(4)), BinaryPrimitives.ReadUInt16BigEndian(second.AsSpan(4)));
        Assert.Equal(ClientVpn, BinaryPrimitives.ReadUInt32BigEndian(second.AsSpan(12)));
        // The first fragment's data starts after the IP and UDP headers (28 bytes), the second's
        // after the IP header alone (20 bytes).
        Assert.Equal(payload, first[28..].Concat(second[20..]).ToArray());

        // With don't-fragment set, the game is told the path MTU, as if by the exit.
        var refused = Packets.Udp(Local, 50001, Remote, 27015, payload);
        rig.Divert.Capture(refused);
        var feedback = await rig.InjectedAsync();
        // The feedback is ICMP (protocol 1 at offset 9), type 3 code 4, with the next-hop MTU in
        // bytes 6 and 7 of the ICMP header, offset 26 of the packet.
        Assert.Equal((1, 3, 4, PathMtuController.FrozenInnerMtu), (feedback[9], feedback[20], feedback[21],
            (int)BinaryPrimitives.ReadUInt16BigEndian(feedback.AsSpan(26))));
        Assert.Equal((ExitPeer.AddressNbo, Local), (BinaryPrimitives.ReadUInt32BigEndian(feedback.AsSpan(12)),
            BinaryPrimitives.ReadUInt32BigEndian(feedback.AsSpan(16))));
        // The ICMP message quotes the refused packet's IP header and first 8 bytes, placed right
        // after its own 28 bytes of headers.
        Assert.Equal(refused[..28], feedback[28..]);
    }
}
