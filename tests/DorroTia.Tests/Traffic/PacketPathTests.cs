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
    private static FlowAuthorityTable SelectedFlow(OriginalPacketTuple tuple)
    {
        var tree = new ProcessTreeManager();
        var game = ProcessInstanceKey.FromPsn(4242, 42420, Born);
        Assert.True(tree.HandleStart(tree.Generation, game, null, null, "game.exe", @"C:\Games\game.exe", null, Born,
            parentQuerySucceeded: true));
        var router = new OwnedProcessAuthorityRouter(tree);
        Assert.True(router.ReplaceSelectedApplications(["game.exe"]));
        var flows = new FlowAuthorityTable(Generation);
        Assert.Equal(FlowLookupOutcome.TunnelCandidate, flows.RecordEstablished(tuple, 77, router.ResolveC02Attribution(4242)));
        return flows;
    }

    [Fact]
    public async Task CapturedPacketOfSelectedGameCrossesTheTunnelAndItsReplyReturnsToTheGame()
    {
        var tuple = new OriginalPacketTuple(TransportProtocol.Udp, Local, 50000, Remote, 27015);
        var flows = SelectedFlow(tuple);
        using var peer = new ExitPeer();
        var divert = new FakeWinDivert();
        var identities = new EphemeralConnectionIdentityStore(new CountingKeys());
        var identity = identities.Prepare();
        // Put together as DataPlaneGenerationFactory does.
        var translations = new TranslationTable(Generation);
        var preparer = new TunnelPacketPreparer(translations, Generation, ClientVpn, null);
        var tunnel = BoringTunTunnel.Create(identities, identity.LocalIdentityId, PeerKey, 0, 1, new FakeBoringTun());
        var host = new BoringTunHost(Generation, preparer, tunnel, ExitPeer.AddressNbo, peer.Port);
        var contexts = new WinDivertInjectionContextTable();
        var network = new WinDivertNetworkHost(Generation, ExitPeer.AddressNbo, peer.Port, divert);
        var actor = new OuterUdpActor(host, new SocketOuterDatagramTransport(ExitPeer.AddressNbo, peer.Port),
            new PeriodicTickScheduler(), new RestoredIpv4WinDivertSink(contexts, network));
        var admission = new PacketAdmissionController(flows);
        var adapter = new WinDivertNetworkAdapter(Generation, admission, actor, host, contexts, network);
        var generation = new DataPlaneGeneration(Generation, flows, admission, translations, contexts, host, actor, adapter,
            network, tunnel);
        generation.Start(() => true);
        try
        {
            divert.Capture(Packets.Udp(Local, 50000, Remote, 27015, "ping"u8.ToArray()));

            var outer = await peer.ReceiveAsync();
            var sent = Packets.ReadUdp(FakeBoringTun.Unwrap(outer.Buffer));
            Assert.Equal((ClientVpn, Remote, (ushort)27015, "ping"),
                (sent.Source, sent.Destination, sent.DestinationPort, Encoding.ASCII.GetString(sent.Payload)));

            var reply = Packets.Udp(Remote, 27015, ClientVpn, sent.SourcePort, "pong"u8.ToArray());
            await peer.Socket.SendAsync(FakeBoringTun.Wrap(reply), outer.RemoteEndPoint);

            var (restored, address) = await divert.Injected.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));
            var back = Packets.ReadUdp(restored);
            Assert.Equal((Remote, (ushort)27015, Local, (ushort)50000, "pong"),
                (back.Source, back.SourcePort, back.Destination, back.DestinationPort, Encoding.ASCII.GetString(back.Payload)));
            Assert.Equal(Packets.Udp(Remote, 27015, Local, 50000, "pong"u8.ToArray()), restored);
            // Re-injected inbound, on the interface it was captured on.
            Assert.Equal((0UL, 5u), (address.LayerEventFlags & WinDivertAddress.OutboundFlag, address.IfIdx));
            Assert.True(generation.ProcessPacketCommitted);
        }
        finally
        {
            await generation.StopAsync();
        }
    }
}
