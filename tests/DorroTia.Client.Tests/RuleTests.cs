/*
 * Tests the client's readiness, session phase, route scoring, probing and local record rules. Most
 * tests start their own Shell over a fake environment (Env.Api, Env.Service), sign in where a case
 * needs it, and go through shell.Read or shell.Run. Changing the fake's state between calls drives
 * each next outcome. The route tests build candidates and probe windows directly, and the store
 * tests work in a temp folder per test.
 */
using DorroTia.Client.Contracts;
using DorroTia.Client.Core;
using DorroTia.Client.Product.Services;

namespace DorroTia.Client.Tests;

public class ReadinessTests
{
    /// <summary>
    /// A property, so each use builds a new signed target for "game-a". The with-expression in the
    /// unknown-candidate case copies it.
    /// </summary>
    static SessionTarget Game => new(TargetMode.Signed, TestData.Scope, "game-a", []);

    [Fact]
    public async Task EachMissingConditionIsNamed()
    {
        await using var shell = await Shell.StartAsync();
        // With no target there is nothing to start, even before sign-in.
        Assert.False((await shell.Read(c => c.GetReadiness(null))).CanStart);
        // Before sign-in the only blocker on a known game is SIGN_IN, since the fake service
        // starts reachable.
        Assert.Equal(["SIGN_IN"], (await shell.Read(c => c.GetReadiness(Game))).Blockers);
        await shell.SignInAsync();
        Assert.True((await shell.Read(c => c.GetReadiness(Game))).CanStart);
        // An unknown candidate id is reported only as GAME_MODE_UNAVAILABLE.
        Assert.Equal(["GAME_MODE_UNAVAILABLE"], (await shell.Read(c => c.GetReadiness(Game with { CandidateId = "unknown" }))).Blockers);
        // A manual target with no entries yields just MANUAL_EMPTY, though its scope and candidate
        // are null.
        Assert.Equal(["MANUAL_EMPTY"], (await shell.Read(c => c.GetReadiness(new SessionTarget(TargetMode.Manual, null!, null!, [])))).Blockers);
    }

    [Fact]
    public async Task AnAccountTheServerHasNotActivatedCannotStart()
    {
        await using var shell = await Shell.StartAsync();
        // Set before sign-in, so the account the client signs in with carries the SUSPENDED
        // status.
        shell.Env.Api.Account = shell.Env.Api.Account with { Status = "SUSPENDED" };
        await shell.SignInAsync();
        Assert.Equal(["ACCOUNT_STATUS"], (await shell.Read(c => c.GetReadiness(Game))).Blockers);
        // StartAsync refuses with the same code as readiness, and the fake service records no
        // start.
        Assert.Equal("ACCOUNT_STATUS", (await shell.Run(c => c.StartAsync(Game))).Code);
        Assert.Null(shell.Env.Service.Started);
    }

    [Fact]
    public async Task AServiceUnreachableAtStartupIsNotSynchronized()
    {
        // The configure callback runs before startup, so the service is already unreachable when
        // the client first calls it.
        await using var shell = await Shell.StartAsync(env => env.Service.Reachable = false);
        Assert.False((await shell.Read(c => c.Service)).Reachable);
        // An unreachable service at startup gets no process-game synchronization call.
        Assert.DoesNotContain(LocalIpcOperation.SynchronizeProcessGames, shell.Env.Service.Calls);
    }

    [Fact]
    public async Task AnUnreachableServiceBlocksAndAHeldSessionRefusesAnotherStart()
    {
        await using var shell = await Shell.StartAsync();
        await shell.SignInAsync();
        await shell.Run(c => c.StartAsync(Game));
        // While a session is held, readiness names SESSION and a second start is refused with that
        // code.
        Assert.Equal(["SESSION"], (await shell.Read(c => c.GetReadiness(Game))).Blockers);
        Assert.Equal("SESSION", (await shell.Run(c => c.StartAsync(Game))).Code);
        shell.Env.Service.Reachable = false;
        // Only after a catalog refresh does the client see the now unreachable service. Contains
        // is used because SESSION may still be listed.
        await shell.Run(c => c.RefreshCatalogAsync());
        Assert.Contains("SERVICE", (await shell.Read(c => c.GetReadiness(Game))).Blockers);
    }
}

public class SessionPhaseTests
{
    [Theory]
    [InlineData(SessionPhase.Idle, false, false, false)]
    [InlineData(SessionPhase.Preparing, true, true, false)]
    [InlineData(SessionPhase.AwaitingSession, true, true, false)]
    [InlineData(SessionPhase.StartingTunnel, true, true, false)]
    [InlineData(SessionPhase.Active, false, true, false)]
    [InlineData(SessionPhase.Stopping, false, true, false)]
    [InlineData(SessionPhase.Failed, false, false, true)]
    [InlineData(SessionPhase.LocalLost, false, false, true)]
    [InlineData(SessionPhase.ServerTerminated, false, false, true)]
    public void PhasesSortIntoPreparingHoldingAndFault(SessionPhase phase, bool preparing, bool holds, bool fault)
    {
        // Each phase maps to one (preparing, holds, fault) triple from the table. Only the three
        // fault phases report a fault.
        Assert.Equal((preparing, holds, fault), (phase.IsPreparing(), phase.HoldsSession(), phase.IsFault()));
        // Replacing the environment is allowed exactly when no session is held: Idle and the three
        // fault phases.
        Assert.Equal(!holds, phase.CanReplaceEnvironment());
    }

    [Fact]
    public async Task ASessionTheServerEndsIsPublishedAndReturnsToIdle()
    {
        await using var shell = await Shell.StartAsync();
        await shell.SignInAsync();
        await shell.Run(c => c.StartAsync(new SessionTarget(TargetMode.Signed, TestData.Scope, "game-a", [])));
        // The fake service reports a Failed phase with SESSION_TERMINATED, which the next tick
        // polls.
        shell.Env.Service.Phase = "Failed";
        shell.Env.Service.ErrorCode = "SESSION_TERMINATED";
        await shell.Run(c => c.TickAsync());
        // A server-ended session goes back to Idle rather than staying Failed, and its code is
        // kept as the "session" notice.
        Assert.Equal(SessionPhase.Idle, (await shell.Read(c => c.GetSession())).Phase);
        Assert.Equal("SESSION_TERMINATED", (await shell.Read(c => c.LastNotice("session")))!.Code);
    }
}

public class RouteScoringTests
{
    /// <summary>A candidate measured at its entry, with the server's estimate of the rest of the line.</summary>
    static MeasuredRouteCandidate Measured(string id, int hops, double? entry, double line = 10, double loss = 0, int rank = 0, double priority = 0)
    {
        // A null entry leaves the window empty, so the candidate counts as unmeasured. The line
        // estimate defaults to 10 ms with no loss.
        var window = new CompletedProbeWindow();
        if (entry is not null) window.Add(entry, DateTimeOffset.UnixEpoch);
        return new MeasuredRouteCandidate(TestData.Route(id, hops, priority, "127.0.0.1") with
            { Estimate = new RouteCandidateEstimate { RttMs = line, LossRate = loss } }, window, rank);
    }

    [Fact]
    public void LatencyAndLossScoreAndFewerHopsWinWithinTen()
    {
        // With the 10 ms line added, near totals 38 and relay 30. The 8 ms gap is within ten, so
        // near's fewer hops win.
        var near = Measured("near", 0, 28);
        var relay = Measured("relay", 1, 20);
        Assert.Same(near, RouteCandidateSelection.SelectAutomatic([relay, near]));
        // Slow totals 45 against relay's 30; the 15 ms gap exceeds ten, so relay wins despite its
        // extra hop.
        Assert.Same(relay, RouteCandidateSelection.SelectAutomatic([relay, Measured("slow", 0, 35)]));
        // One percent of loss weighs 40 ms.
        Assert.Same(near, RouteCandidateSelection.SelectAutomatic([near, Measured("lossy", 0, 5, loss: 0.01)]));
    }

    [Fact]
    public void PriorityDecidesWhenNothingIsMeasured()
    {
        // With nothing measured, priority 5 beats 1 even though it has more hops.
        var low = Measured("low", 0, null, priority: 1);
        var high = Measured("high", 1, null, priority: 5);
        Assert.Same(high, RouteCandidateSelection.SelectAutomatic([low, high]));
        // An empty candidate list selects nothing.
        Assert.Null(RouteCandidateSelection.SelectAutomatic([]));
    }

    [Fact]
    public void NearestSingleHopTakesTheFastestDirectEntryAndRanksHoldOtherwise()
    {
        var direct = Measured("direct", 0, 60);
        var relay = Measured("relay", 1, 10);
        // In nearest_single_hop mode the direct entry at 60 ms beats a relay at 10 ms.
        Assert.Same(direct, RouteCandidateSelection.SelectAutomatic([relay, direct], "nearest_single_hop"));
        var outside = Measured("outside", 1, 1, rank: 1);
        // A rank-1 candidate loses to rank 0 even at 1 ms, unless the region was chosen
        // explicitly.
        Assert.Same(relay, RouteCandidateSelection.SelectAutomatic([outside, relay]));
        Assert.Same(outside, RouteCandidateSelection.SelectAutomatic([outside, relay], explicitRegion: true));
    }

    [Fact]
    public void AProbeWindowCountsUnansweredAttemptsAsLoss()
    {
        var window = new CompletedProbeWindow();
        Assert.False(window.Read().Measured);
        // A null result records an unanswered attempt. Four attempts with one unanswered give 25
        // percent loss.
        window.Record(ClientEntryMeasurementStream.TransportKind.Udp, null);
        window.Record(ClientEntryMeasurementStream.TransportKind.Tcp, 30);
        window.Add(20, DateTimeOffset.UnixEpoch);
        window.Add(40, DateTimeOffset.UnixEpoch.AddSeconds(1));
        var reading = window.Read();
        // Latency averages the answered samples 30, 20 and 40 to 30. Latest, minimum and maximum
        // come from those same three.
        Assert.Equal((30d, 25d, 3, 40d, 20d, 40d), (reading.LatencyMs, reading.LossPercent, reading.Samples, reading.LatestLatencyMs,
            reading.MinimumLatencyMs, reading.MaximumLatencyMs));
        Assert.Equal((true, DateTimeOffset.UnixEpoch.AddSeconds(1)), (reading.LastAttemptAnswered, reading.LatestAnsweredAt));
    }

    [Fact]
    public async Task AFailingLinkLookupLeavesTheLinkUnknownAndProbingGoesOn()
    {
        // The probe always answers 5 ms while the link lookup throws, with a 10 ms probing
        // interval.
        var observer = new ProbingNetworkObserver((_, _) => Task.FromResult<double?>(5),
            _ => throw new System.Net.Sockets.SocketException(101), TimeSpan.FromMilliseconds(10));
        observer.Watch("127.0.0.1", "r1");
        // Waits at most about two seconds (100 × 20 ms) for the first entry reading.
        for (var i = 0; i < 100 && observer.Read().Entry.LatencyMs is null; i++) await Task.Delay(20);
        // The latency is still reported while the link kind stays Unknown.
        Assert.Equal((5d, LocalLinkKind.Unknown), (observer.Read().Entry.LatencyMs, observer.Read().LocalLink));
        await observer.DisposeAsync();
    }
}

public class LocalStoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own temp folder.
    /// </summary>
    readonly string directory = Directory.CreateTempSubdirectory("dorrotia-records-").FullName;
    /// <summary>
    /// Deletes recursively, removing whatever the store wrote.
    /// </summary>
    public void Dispose() => Directory.Delete(directory, true);

    [Fact]
    public void RecordsRoundTripAndAnOversizedWriteIsRefused()
    {
        var store = new FileLocalRecordStore(directory);
        // An empty folder loads as empty records rather than failing.
        Assert.Empty(store.Load().Library);
        var records = new LocalRecords
        {
            Library = [new LibraryEntry { ScopeId = "s", GameId = "g", Pinned = true }],
            Preferences = new UiPreferences { LastRouteId = "r1", OptimizeWithAcceleration = new Dictionary<string, bool> { ["g"] = false } },
        };
        store.Save(records);
        var read = store.Load();
        Assert.Equal(records.Library, read.Library);
        Assert.Equal(("r1", false), (read.Preferences.LastRouteId, read.Preferences.OptimizeWithAcceleration["g"]));
        // A ScopeId of MaxBytes characters alone pushes the serialized records over the limit, so
        // Save throws.
        Assert.Throws<InvalidDataException>(() => store.Save(records with
            { Library = [new LibraryEntry { ScopeId = new string('x', FileLocalRecordStore.MaxBytes) }] }));
        // The refused write leaves the earlier saved records readable.
        Assert.Equal(records.Library, store.Load().Library);
    }
}
