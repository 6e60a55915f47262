/*
 * Tests ProcessTreeManager and its ingestion path. Kernel events from FakeKernelEventSource pass
 * through EtwProcessConsumer into ProcessTreeIngestionPipeline, which applies them to the manager,
 * and a FakeHost rundown rebuilds the tree when it is degraded. Some tests drive the manager
 * directly with HandleStart and stop evidence to check identity upgrades, pid reuse and parent
 * contradictions. Others call ProcessPending to drain queued work synchronously, and the first
 * runs the whole hosted service and polls with Until. Snapshots read through CurrentSnapshot are
 * checked for entries, parents, ancestry, degradation and generation.
 */
using DorroTia.Client.Service.ProcessTree;

namespace DorroTia.Tests.Service;

public class ProcessTreeTests
{
    private static readonly DateTime Born = new(2026, 1, 5, 10, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Polls every 10 ms and fails once ten seconds pass without the condition holding.
    /// </summary>
    internal static async Task Until(Func<bool> condition)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(10); !condition(); await Task.Delay(10))
            if (DateTime.UtcNow > deadline) Assert.Fail("condition not reached");
    }

    [Fact]
    public async Task KernelEventsBuildTheTreeTheHostedServiceObserves()
    {
        var host = new FakeHost();
        var launcher = host.Run(100, 10, Born, "launcher.exe");
        var source = new FakeKernelEventSource();
        var manager = new ProcessTreeManager();
        var pipeline = new ProcessTreeIngestionPipeline(manager, host, host, source);
        // The hosted service owns the consumer and pipeline; StopAsync in the finally block shuts
        // them down.
        var service = new ProcessTreeHostedService(pipeline, new EtwProcessConsumer(source, pipeline, host), onDemand: true);
        await service.StartAsync(CancellationToken.None);
        try
        {
            service.SetRecognitionDemand(true);
            // The first demand starts the source and rebuilds the tree from the rundown.
            await Until(() => manager.CurrentSnapshot is { IsDegraded: false } s && s.TryGetLiveInstance(100, out _));
            // The host learns of the game before the event, so its view agrees with what ingestion
            // receives.
            var game = host.Run(200, 20, Born.AddSeconds(5), "game.exe", parentPid: 100);
            source.Started(200, 20, Born.AddSeconds(5), "game.exe", 100, 10);
            await Until(() => manager.CurrentSnapshot.TryGetLiveInstance(200, out _));

            var snapshot = manager.CurrentSnapshot;
            snapshot.TryGetLiveInstance(200, out var entry);
            Assert.Equal(game, entry!.Key);
            Assert.Equal(@"C:\Games\game.exe", entry.ImagePath);
            // The launcher is the only ancestor and the chain is complete because it is in the
            // tree.
            Assert.Equal(new[] { launcher }, snapshot.GetAncestors(game, out var complete).Select(a => a.Key));
            Assert.True(complete);
            Assert.True(snapshot.IsDescendantOf(game, launcher));
            // A selected launcher attributes the game it started to itself.
            var attribution = new PolicyTableSnapshot(1, DateTime.UtcNow, snapshot, new ProcessRuleEngine(["launcher.exe"])).MatchPid(200);
            Assert.Equal((AttributionVerdict.Matched, (ProcessInstanceKey?)launcher), (attribution.Verdict, attribution.MatchedRootKey));

            // The host drops the game before its stop event; afterwards the game's key is gone
            // while the launcher stays live.
            host.Exit(200);
            source.Stopped(200, 20, Born.AddSeconds(5), Born.AddSeconds(60));
            await Until(() => !manager.CurrentSnapshot.Entries.ContainsKey(game));
            Assert.True(manager.CurrentSnapshot.TryGetLiveInstance(100, out _));
        }
        finally
        {
            await service.StopAsync(CancellationToken.None);
        }
    }

    [Fact]
    public void ChildSeenBeforeItsParentIsLinkedWhenTheParentStarts()
    {
        var host = new FakeHost();
        var parent = host.Run(300, 30, Born, "launcher.exe");
        var child = host.Run(301, 31, Born.AddSeconds(1), "game.exe", parentPid: 300);
        var source = new FakeKernelEventSource();
        var manager = new ProcessTreeManager();
        var pipeline = new ProcessTreeIngestionPipeline(manager, null, host);
        using var consumer = new EtwProcessConsumer(source, pipeline, host);
        consumer.Start();

        // The child's start arrives before its parent's, so its parent is not yet known when the
        // child is first seen.
        source.Started(301, 31, Born.AddSeconds(1), "game.exe", 300, 30);
        source.Started(300, 30, Born, "launcher.exe");
        // Draining applies both starts and the waiting child is then linked.
        pipeline.ProcessPending();

        Assert.True(manager.CurrentSnapshot.TryGetInstance(child, out var entry));
        Assert.Equal(parent, entry!.ParentKey);
        Assert.False(manager.CurrentSnapshot.IsDegraded);
    }

    [Fact]
    public void FallbackIdentityBecomesTheQualifiedKeyOfTheSameBirth()
    {
        var manager = new ProcessTreeManager();
        // A key from pid and creation time only, as when no sequence number is known.
        var fallback = ProcessInstanceKey.FromCreationTime(500, Born);
        Assert.True(manager.HandleStart(1, fallback, null, null, "game.exe", createTimeUtc: Born));
        // The watch is taken on the fallback key and must follow the instance through its upgrade.
        using var watch = manager.WatchInstance(fallback, Born);

        var qualified = ProcessInstanceKey.FromPsn(500, 50, Born);
        // A qualified start with the same pid and birth replaces the fallback entry rather than
        // adding a second one.
        Assert.True(manager.HandleStart(1, qualified, null, null, "game.exe", createTimeUtc: Born));
        var stored = Assert.Single(manager.CurrentSnapshot.Entries.Keys);
        Assert.Equal(ProcessIdentitySource.QualifiedPsn, stored.Source);

        // A stop naming only the birth cannot end a qualified instance; its sequence number can.
        Assert.False(manager.HandleStopEvidence(1, 500, 0, Born));
        Assert.Equal(ProcessLifetimeState.Alive, watch.Read().State);
        // The sequence number alone, with no birth, ends the instance, and the watch taken on the
        // fallback key sees the exit.
        Assert.True(manager.HandleStopEvidence(1, 500, 50, null));
        Assert.Equal(ProcessLifetimeState.Exited, watch.Read().State);

        // A fallback start landing while the same process is resolved on demand takes the qualified
        // key, in the published snapshot and with the parent it waits for.
        var host = new FakeHost();
        var game = host.Run(510, 51, Born, "game.exe");
        var launcher = ProcessInstanceKey.FromPsn(509, 49, Born.AddSeconds(-1));
        // The hook clears itself so it runs once, injects a fallback start whose parent does not
        // exist yet, and reads the snapshot mid-resolution.
        host.Resolving = () =>
        {
            host.Resolving = null;
            manager.HandleStart(1, ProcessInstanceKey.FromCreationTime(510, Born), launcher, 509, "game.exe", createTimeUtc: Born);
            _ = manager.CurrentSnapshot;
        };
        // The result is the host's qualified key, not the fallback injected meanwhile.
        Assert.Equal(game, manager.ResolveProcessNow(510, host)!.Key);
        Assert.True(manager.CurrentSnapshot.TryGetLiveInstance(510, out var resolved));
        Assert.Equal(game, resolved!.Key);
        // Starting the launcher afterwards links the waiting child to it.
        Assert.True(manager.HandleStart(1, launcher, null, null, "launcher.exe", createTimeUtc: Born.AddSeconds(-1)));
        Assert.True(manager.CurrentSnapshot.TryGetInstance(game, out var linked));
        Assert.Equal(launcher, linked!.ParentKey);
    }

    [Fact]
    public void ReusedPidReplacesTheOlderInstance()
    {
        var manager = new ProcessTreeManager();
        var old = ProcessInstanceKey.FromPsn(600, 60, Born);
        manager.HandleStart(1, old, null, null, "game.exe", createTimeUtc: Born);
        using var watch = manager.WatchInstance(old, Born);

        var reused = ProcessInstanceKey.FromPsn(600, 61, Born.AddSeconds(10));
        // Same pid with a later birth and a new sequence number: the new instance takes the pid
        // and the old watch reports Exited.
        Assert.True(manager.HandleStart(1, reused, null, null, "other.exe", createTimeUtc: Born.AddSeconds(10)));
        Assert.True(manager.CurrentSnapshot.TryGetLiveInstance(600, out var live));
        Assert.Equal(reused, live!.Key);
        Assert.Equal(ProcessLifetimeState.Exited, watch.Read().State);
        // A late start of an instance born before the live one is stale.
        Assert.False(manager.HandleStart(1, ProcessInstanceKey.FromPsn(600, 59, Born.AddSeconds(-10)), null, null, "old.exe",
            createTimeUtc: Born.AddSeconds(-10)));
    }

    [Fact]
    public void ContradictingParentDegradesUntilTheRundownRebuildsTheTree()
    {
        var host = new FakeHost();
        var parent = host.Run(100, 10, Born, "launcher.exe");
        var child = host.Run(200, 20, Born.AddSeconds(1), "game.exe", parentPid: 100);
        var manager = new ProcessTreeManager();
        var pipeline = new ProcessTreeIngestionPipeline(manager, host);
        // Unrelated to the child, and later named as its parent.
        var stranger = ProcessInstanceKey.FromPsn(900, 90, Born);
        manager.HandleStart(1, parent, null, null, "launcher.exe", createTimeUtc: Born);
        manager.HandleStart(1, stranger, null, null, "stranger.exe", createTimeUtc: Born);
        manager.HandleStart(1, child, parent, 100, "game.exe", createTimeUtc: Born.AddSeconds(1));

        // Restarting the child under a different parent is refused and leaves the tree degraded
        // and needing a rebuild.
        Assert.False(manager.HandleStart(1, child, stranger, 900, "game.exe", createTimeUtc: Born.AddSeconds(1)));
        Assert.True(manager.CurrentSnapshot is { IsDegraded: true, RebuildRequired: true });

        // Draining rebuilds from the host's rundown, which has no pid 900 and links the child to
        // pid 100.
        pipeline.ProcessPending();
        var rebuilt = manager.CurrentSnapshot;
        Assert.False(rebuilt.IsDegraded);
        // The rebuild moves from generation 1, used by the direct starts, to generation 2.
        Assert.Equal(2u, rebuilt.Generation);
        Assert.False(rebuilt.TryGetLiveInstance(900, out _));
        Assert.True(rebuilt.TryGetInstance(child, out var entry));
        Assert.Equal(parent, entry!.ParentKey);
    }

    [Fact]
    public void LostEventsRebuildTheTreeFromTheRundown()
    {
        var host = new FakeHost();
        host.Run(100, 10, Born, "launcher.exe");
        host.Run(200, 20, Born.AddSeconds(1), "game.exe", parentPid: 100);
        var source = new FakeKernelEventSource();
        var manager = new ProcessTreeManager();
        var pipeline = new ProcessTreeIngestionPipeline(manager, host, host, source);
        using var consumer = new EtwProcessConsumer(source, pipeline, host);
        consumer.Start();
        // Both starts go through the consumer and are applied once drained.
        source.Started(100, 10, Born, "launcher.exe");
        source.Started(200, 20, Born.AddSeconds(1), "game.exe", 100, 10);
        pipeline.ProcessPending();
        Assert.True(manager.CurrentSnapshot.TryGetLiveInstance(200, out _));

        // The game's stop is among the lost events.
        host.Exit(200);
        source.Lost();
        // The loss alone degrades the tree at once; the rebuild waits for the next drain.
        Assert.True(manager.CurrentSnapshot.IsDegraded);
        pipeline.ProcessPending();

        var rebuilt = manager.CurrentSnapshot;
        Assert.False(rebuilt.IsDegraded);
        Assert.True(rebuilt.TryGetLiveInstance(100, out _));
        Assert.False(rebuilt.TryGetLiveInstance(200, out _));

        // A recovery whose source has stopped cannot complete, and says so instead of handing back no evidence.
        source.Stop();
        Assert.Throws<InvalidOperationException>(() => pipeline.RecoverSource(Task.FromResult(true), CancellationToken.None));
    }
}
