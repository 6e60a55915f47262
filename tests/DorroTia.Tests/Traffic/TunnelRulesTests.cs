using DorroTia.Client.Service;
using DorroTia.Client.Service.Runtime;
using DorroTia.Client.Service.Traffic;
using Microsoft.Extensions.Configuration;

namespace DorroTia.Tests.Traffic;

public sealed class TunnelRulesTests
{
    /// <summary>
    /// The same generation is given to the host, its translation table and its packet preparer.
    /// </summary>
    private const long Generation = 6;
    private const ushort ExitPort = 4500;
    /// <summary>
    /// Inbound datagrams are accepted only from this address and ExitPort; the same address with
    /// ExitPort + 1 is the wrong-endpoint case below.
    /// </summary>
    private static readonly uint Exit = Packets.Address("198.51.100.7");
    /// <summary>
    /// A 32-byte key in Base64; Create rejects a string such as "short" with ArgumentException, as
    /// the first test checks.
    /// </summary>
    private static readonly string PeerKey = Convert.ToBase64String(new byte[32]);

    /// <summary>
    /// Each call builds its own store and native fake, so two tunnels get distinct generations; the
    /// fake is returned so a test can read its Freed count.
    /// </summary>
    private static (BoringTunTunnel Tunnel, FakeBoringTun Native) Tunnel()
    {
        var store = new EphemeralConnectionIdentityStore(new CountingKeys());
        var native = new FakeBoringTun();
        return (BoringTunTunnel.Create(store, store.Prepare().LocalIdentityId, PeerKey, 0, 1, native), native);
    }

    private static BoringTunHost Host(BoringTunTunnel tunnel, TimeProvider? clock = null, bool probe = false) =>
        new(Generation, new TunnelPacketPreparer(new TranslationTable(Generation), Generation, Packets.Address("10.7.0.2"), null),
            tunnel, Exit, ExitPort, null, probe, clock);

    [Fact]
    public void TunnelIsDrivenOnlyByItsOwnGenerationAndOnlyUntilDisposed()
    {
        var (first, native) = Tunnel();
        var (second, _) = Tunnel();
        var output = new byte[256];
        Assert.NotEqual(first.Generation, second.Generation);
        // Writing under another tunnel's generation throws, so one tunnel cannot be driven with
        // another's generation.
        Assert.Throws<InvalidOperationException>(() => first.Write(second.Generation, new byte[20], output));

        // A replication label in the reserved byte is cleared only when asked.
        var labelled = FakeBoringTun.Wrap(new byte[20]);
        // Wrap leaves every byte after the first at zero, so byte 1 now carries a label: a plain
        // read fails, a read asked to clear it succeeds, and the caller's array still holds the
        // label afterwards.
        labelled[1] = 1;
        Assert.Equal(BoringTunResultType.Error, first.Read(first.Generation, labelled, output).Operation);
        Assert.Equal(BoringTunResultType.WriteToTunnelIpv4, first.Read(first.Generation, labelled, output, true).Operation);
        Assert.Equal(1, labelled[1]);

        // Disposing twice frees the native tunnel once, Freed stays 1, and admission is closed
        // from the first call.
        first.Dispose();
        first.Dispose();
        Assert.Equal(1, native.Freed);
        Assert.False(first.IsAdmissionOpen);
        Assert.Throws<ObjectDisposedException>(() => first.Tick(first.Generation, output));
        // The fifth argument at 0x0100_0000 is out of range, while 1 is accepted in Tunnel.
        Assert.Throws<ArgumentException>(() => BoringTunTunnel.Create(new EphemeralConnectionIdentityStore(new CountingKeys()), "x", "short", 0, 1, native));
        Assert.Throws<ArgumentOutOfRangeException>(() => BoringTunTunnel.Create(new EphemeralConnectionIdentityStore(new CountingKeys()), "x", PeerKey, 0, 0x0100_0000, native));
    }

    [Fact]
    public void InboundDatagramsAreDroppedUnlessTheyComeAuthenticatedFromTheExitForAMappedFlow()
    {
        var (tunnel, _) = Tunnel();
        var host = Host(tunnel);
        // A reply from a server to the inner address, wrapped as a data message; no flow was ever
        // mapped, so at best it reaches DropNoMapping.
        var reply = FakeBoringTun.Wrap(Packets.Udp(Packets.Address("203.0.113.9"), 27015, Packets.Address("10.7.0.2"), 50000, [1, 2, 3]));

        // Each case breaks one thing: the source port, the datagram length, the message type byte
        // (9 instead of the 4 Wrap writes), and last only the missing mapping.
        Assert.Equal(InboundDisposition.DropWrongEndpoint, host.ProcessInboundDatagram(Exit, ExitPort + 1, reply).Disposition);
        Assert.Equal(InboundDisposition.DropInvalidOuterDatagram, host.ProcessInboundDatagram(Exit, ExitPort, []).Disposition);
        var forged = reply.ToArray();
        forged[0] = 9;
        Assert.Equal(InboundDisposition.DropUnauthenticatedOrMalformed, host.ProcessInboundDatagram(Exit, ExitPort, forged).Disposition);
        Assert.Equal(InboundDisposition.DropNoMapping, host.ProcessInboundDatagram(Exit, ExitPort, reply).Disposition);
        // Twenty-four zero bytes pass the outer checks but are not a valid inner IPv4 packet.
        Assert.Equal(InboundDisposition.DropInvalidInnerPacket,
            host.ProcessInboundDatagram(Exit, ExitPort, FakeBoringTun.Wrap(new byte[24])).Disposition);
        // None of these drops makes the host unhealthy.
        Assert.True(host.IsHealthy);

        // After Close, inbound processing and ticks both report the host unavailable.
        host.Close();
        Assert.Equal(InboundDisposition.DropHostUnavailable, host.ProcessInboundDatagram(Exit, ExitPort, reply).Disposition);
        Assert.True(host.ProcessTick().IsHostUnavailable);
    }

    [Fact]
    public void TickProbesTheEntryUntilItAnswersAndAgainAfterASilentCadence()
    {
        var clock = new Product.ManualClock();
        var (tunnel, _) = Tunnel();
        var host = Host(tunnel, clock, probe: true);

        // The first tick sends a probe at once, with 1 as its first byte, and its unanswered age
        // starts at zero.
        var first = host.ProcessTick();
        Assert.Equal(1, first.NetworkDatagram[0]);
        Assert.Equal(TimeSpan.Zero, host.UnansweredProbeAge);
        // Ten seconds later, with no answer, the tick sends nothing more and the age reads exactly
        // 10 seconds.
        clock.Ticks += TimeSpan.FromSeconds(10).Ticks;
        Assert.True(host.ProcessTick().IsNoOutput);
        Assert.Equal(TimeSpan.FromSeconds(10), host.UnansweredProbeAge);
        Assert.False(host.EntryConnectionConfirmed);

        // Any authenticated data message of 32 bytes or more answers the probe.
        host.ProcessInboundDatagram(Exit, ExitPort, FakeBoringTun.Wrap(new byte[24]));
        Assert.True(host.EntryConnectionConfirmed);
        Assert.Null(host.UnansweredProbeAge);
        // One tick short of ProtocolProbeCadence after the answer nothing is sent; at exactly the
        // cadence a new probe goes out and its age restarts at zero.
        clock.Ticks += BoringTunHost.ProtocolProbeCadence.Ticks - 1;
        Assert.True(host.ProcessTick().IsNoOutput);
        clock.Ticks++;
        Assert.True(host.ProcessTick().IsNetworkDatagram);
        Assert.Equal(TimeSpan.Zero, host.UnansweredProbeAge);

        // Without the probe, ticks only drive BoringTun's timers.
        Assert.True(Host(Tunnel().Tunnel).ProcessTick().IsNoOutput);
    }

    [Fact]
    public async Task ReadinessBarrierAdmitsOnlyWhenEveryComponentIsReady()
    {
        var gate = new object();
        // Each barrier waits on two components, and both barriers share the one lock object.
        TrafficRouterReadinessBarrier Barrier() => new([TrafficRouterReadinessComponent.FlowAttribution,
            TrafficRouterReadinessComponent.SocketAuthority], gate);
        var current = true;

        var admitted = Barrier();
        // The delegate tells the barrier whether the waiter is still current; once it turns false,
        // waiting on even an admitted barrier returns not ready.
        var waiting = admitted.WaitAsync(Timeout.InfiniteTimeSpan, () => current, CancellationToken.None);
        admitted.MarkReady(TrafficRouterReadinessComponent.FlowAttribution);
        Assert.False(waiting.IsCompleted);
        admitted.MarkReady(TrafficRouterReadinessComponent.SocketAuthority);
        Assert.True((await waiting).Ready);
        // After admission a failure is a post-admission fault, and any later failure is ignored.
        Assert.Equal(ReadinessFailureOutcome.PostAdmissionFault,
            admitted.MarkFailed(TrafficRouterReadinessComponent.SocketAuthority, "recv failed"));
        Assert.Equal(ReadinessFailureOutcome.Ignored, admitted.MarkFailed(TrafficRouterReadinessComponent.FlowAttribution, "again"));
        current = false;
        Assert.False((await admitted.WaitAsync(Timeout.InfiniteTimeSpan, () => current, CancellationToken.None)).Ready);
        // With nothing marked ready, a 20 ms timeout ends the wait as not ready.
        Assert.False((await Barrier().WaitAsync(TimeSpan.FromMilliseconds(20), () => true, CancellationToken.None)).Ready);

        var failed = Barrier();
        failed.MarkReady(TrafficRouterReadinessComponent.FlowAttribution);
        // A failure before admission is final: marking the other component ready later leaves
        // PreReadyFailed, and the message carries the failure text.
        Assert.Equal(ReadinessFailureOutcome.PreAdmissionFailure, failed.MarkFailed(TrafficRouterReadinessComponent.SocketAuthority, "open failed"));
        failed.MarkReady(TrafficRouterReadinessComponent.SocketAuthority);
        var failure = await failed.WaitAsync(Timeout.InfiniteTimeSpan, () => true, CancellationToken.None);
        Assert.Equal((false, ReadinessState.PreReadyFailed), (failure.Ready, failed.State));
        Assert.Contains("open failed", failure.Message);

        var stopped = Barrier();
        var pending = stopped.WaitAsync(Timeout.InfiniteTimeSpan, () => true, CancellationToken.None);
        // Sealing completes the pending wait with the seal text, and later ready marks leave the
        // state at Pending.
        stopped.Seal("stopped");
        Assert.Equal("stopped", (await pending).Message);
        stopped.MarkReady(TrafficRouterReadinessComponent.FlowAttribution);
        stopped.MarkReady(TrafficRouterReadinessComponent.SocketAuthority);
        Assert.Equal(ReadinessState.Pending, stopped.State);
    }

    [Fact]
    public async Task AuthorityThatCannotOpenCaptureIsNotReadyAndStillReleasesOwnership()
    {
        // No WinDivert driver here: both observers fail to open, as on a machine without it.
        var router = new OwnedProcessAuthorityRouter();
        // Without capture the readiness wait ends not ready within ten seconds, yet the router
        // stays owned, so a second start throws and selection changes are refused.
        var authority = router.StartAuthorityOnly("198.51.100.7", ExitPort);
        var readiness = await authority.WaitForReadinessAsync(TimeSpan.FromSeconds(10), CancellationToken.None);
        Assert.False(readiness.Ready);
        Assert.False(authority.IsTcpSocketAuthorityReady);
        Assert.Throws<InvalidOperationException>(() => router.StartAuthorityOnly("198.51.100.7", ExitPort));
        Assert.False(router.ReplaceSelectedApplications(["game.exe"]));

        // Stopping reports a safe release, closes the flow table and lets selections change again.
        Assert.True((await authority.StopAsync()).Safe);
        Assert.False(router.IsRunning);
        Assert.True(authority.FlowAuthorityTable.IsClosed);
        Assert.True(router.ReplaceSelectedApplications(["game.exe"]));
        // A host name instead of an IPv4 literal is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => router.StartAuthorityOnly("exit.example"));
    }

    [Fact]
    public void ExperimentsComeFromConfigurationAndPaceOnlyWithTheOutboundQueue()
    {
        Assert.False(ClientNetworkExperiments.FromConfiguration(null).AdaptiveMtu);
        var settings = new Dictionary<string, string?>
        {
            ["NetworkExperiments:AdaptiveMtu"] = "true", ["NetworkExperiments:PacingBurstBytes"] = "3000"
        };
        var experiments = ClientNetworkExperiments.FromConfiguration(new ConfigurationBuilder().AddInMemoryCollection(settings).Build());
        Assert.Equal((true, false, 3000), (experiments.AdaptiveMtu, experiments.OutboundQueue, experiments.PacingBurstBytes));
        // The burst size is read, but QueueOptions reports no pacing until OutboundQueue is on.
        Assert.Equal(0, experiments.QueueOptions().PacingBurstBytes);
        settings["NetworkExperiments:OutboundQueue"] = "true";
        var queued = ClientNetworkExperiments.FromConfiguration(new ConfigurationBuilder().AddInMemoryCollection(settings).Build());
        Assert.Equal(3000, queued.QueueOptions().PacingBurstBytes);
        // A burst of 70000 makes reading the settings or building the queue options throw out of
        // range.
        settings["NetworkExperiments:PacingBurstBytes"] = "70000";
        Assert.Throws<ArgumentOutOfRangeException>(() =>
            ClientNetworkExperiments.FromConfiguration(new ConfigurationBuilder().AddInMemoryCollection(settings).Build()).QueueOptions());
    }

    [Fact]
    public void PathToTheExitIsTheInterfaceHoldingTheRoutedAddress()
    {
        using var source = new NetworkPathSource(ExitPeer.AddressNbo, 443);
        var path = source.ReadCurrentPath();
        Assert.StartsWith("interface/", path.Key);
        Assert.EndsWith("/127.0.0.1", path.Key);
        Assert.True(path.LocalOuterIpv4Mtu > 0);
    }
}
