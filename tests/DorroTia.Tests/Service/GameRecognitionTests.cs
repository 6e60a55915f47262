/*
 * Tests game session recognition over a ProcessTreeManager fed directly with start and stop calls.
 * Store builds a GameSessionStore whose catalogue defines game nova with a gameplay executable and
 * a helper that needs a gameplay ancestor. It uses TreeImageVerifier unless given another
 * verifier, fixes the clock 20 seconds after Born and writes history into a temp folder. Start
 * registers a process, putting nova and helper under Root's bin folder and any other image under a
 * launcher folder. Tests then read snapshots for an owner and check sessions, diagnostics, launch
 * confirmation, association after a catalogue change, and paged history.
 */
using DorroTia.Client.Contracts;
using DorroTia.Client.Service;
using DorroTia.Client.Product.Recognition;
using DorroTia.Client.Service.GameRecognition;
using DorroTia.Client.Service.ProcessTree;
using DorroTia.Client.Service.Rules;
using DorroTia.Rules.Core;
using DorroTia.Tests.Product;

namespace DorroTia.Tests.Service;

public sealed class GameRecognitionTests : IDisposable
{
    private const string Owner = "S-1-5-21-7/1";
    private const string Root = @"C:\Games\Nova";
    /// <summary>
    /// All process births in these tests are offsets from this instant, and the store's clock reads
    /// 20 seconds after it.
    /// </summary>
    private static readonly DateTime Born = new(2026, 1, 5, 10, 0, 0, DateTimeKind.Utc);
    private readonly string history = Directory.CreateTempSubdirectory("dorrotia-history-").FullName;
    /// <summary>
    /// Shared by the store and the tests, which change the tree between reads.
    /// </summary>
    private readonly ProcessTreeManager tree = new();

    public void Dispose() => Directory.Delete(history, true);

    private GameSessionStore Store(IProcessObservationVerifier? verifier = null) => new(tree,
        new IndependentRecognitionCatalogResult(
            [new GameIdentityDefinition("nova", "1", [], [
                new GameExecutableRule("bin/nova.exe", GameProcessRole.Gameplay),
                new GameExecutableRule("bin/helper.exe", GameProcessRole.Gameplay, RequiresGameplayAncestor: true)])],
            new Dictionary<string, string>(), []),
        verifier ?? new TreeImageVerifier(), null, () => Born.AddSeconds(20), history);

    private ProcessInstanceKey Start(uint pid, string image, DateTime born, ProcessInstanceKey? parent = null)
    {
        // The sequence number is ten times the pid, giving each test process a distinct qualified
        // key.
        var key = ProcessInstanceKey.FromPsn(pid, pid * 10UL, born);
        // The start must be accepted; only parentless processes are marked as having a successful
        // parent query.
        Assert.True(tree.HandleStart(tree.Generation, key, parent, parent?.ProcessId, image,
            image.EndsWith("nova.exe") || image.EndsWith("helper.exe") ? Root + @"\bin\" + image : @"C:\Launcher\" + image,
            null, born, parentQuerySucceeded: parent is null));
        return key;
    }

    [Fact]
    public void RunningGameBecomesAnEndedSessionInHistory()
    {
        using var store = Store();
        var query = new GameSessionQuery("nova", [Root]);
        Start(800, "nova.exe", Born);

        var running = store.Read(Owner, query);
        var session = Assert.Single(running.Sessions);
        Assert.Equal("Running", session.State);
        Assert.Equal("FullMatch", Assert.Single(session.Processes).Confidence);
        // The snapshot itself vouches for current evidence that this session is running.
        Assert.True(running.HasCurrentRunningEvidence(session));

        // Stop evidence names pid 800 with sequence number 8000, the key Start gave it.
        Assert.True(tree.HandleStopEvidence(tree.Generation, 800, 8000, Born));
        // The follow-up read carries the first snapshot's observation id and revision.
        var ended = store.Read(Owner, query with { ObservationId = running.ObservationId, SeenRevision = running.Revision });
        Assert.Equal("Ended", Assert.Single(ended.Sessions, s => s.SessionId == session.SessionId).State);

        // Ending the session wrote a SessionEnded record for nova into history.
        var archived = store.ReadHistory(Owner, query with { ReadHistory = true });
        var entry = Assert.Single(archived.History);
        Assert.Equal(("SessionEnded", session.SessionId, "nova"), (entry.Kind, entry.Id, entry.RecognitionId));
    }

    [Fact]
    public void GameplayThatNeedsAGameplayAncestorCountsOnlyUnderIt()
    {
        using var store = Store();
        var query = new GameSessionQuery("nova", [Root]);
        var lone = Start(810, "helper.exe", Born);
        // A helper with no gameplay ancestor yields no session, a diagnostic and an incomplete
        // observation.
        var alone = store.Read(Owner, query);
        Assert.Empty(alone.Sessions);
        Assert.Contains("GAMEPLAY_ANCESTRY_UNKNOWN", alone.Diagnostics);
        Assert.False(alone.ObservationComplete);

        // The lone helper is removed first so it cannot join the next session.
        tree.HandleStop(tree.Generation, lone);
        var game = Start(811, "nova.exe", Born.AddSeconds(1));
        Start(812, "helper.exe", Born.AddSeconds(2), game);
        var session = Assert.Single(store.Read(Owner, query).Sessions);
        // The game and the helper started under it form one session.
        Assert.Equal(new uint[] { 811, 812 }, session.Processes.Select(p => p.ProcessId).Order());
    }

    [Fact]
    public void LaunchIsConfirmedByAGameStartedUnderTheLauncher()
    {
        using var store = Store();
        var launcher = Start(820, "launcher.exe", Born);
        var request = Guid.NewGuid();
        // The launch request names the launcher instance by pid and birth ticks.
        var query = new GameSessionQuery("nova", [Root])
        {
            Launch = new(request, new ProcessInstanceIdentity(820, Born.Ticks), Born.AddSeconds(10).Ticks)
        };
        // Before any game appears, the launch stays Pending.
        Assert.Equal("Pending", Assert.Single(store.Read(Owner, query).Launches).State);

        // The game starts as the launcher's child, which confirms the launch with installation,
        // birth and exact ancestry evidence.
        Start(821, "nova.exe", Born.AddSeconds(12), launcher);
        var launch = Assert.Single(store.Read(Owner, query).Launches);
        Assert.Equal((request, "Confirmed", "INSTALLATION_BIRTH_AND_EXACT_ANCESTRY"), (launch.RequestId, launch.State, launch.Evidence));
    }

    [Fact]
    public void ImageTheHostReportsDifferentlyIsNotRecognized()
    {
        // The verifier reports an executable name other than the one the tree recorded, so the
        // candidate is dropped.
        using var store = Store(new TreeImageVerifier("other.exe"));
        Start(830, "nova.exe", Born);
        var snapshot = store.Read(Owner, new GameSessionQuery("nova", [Root]));
        Assert.Empty(snapshot.Sessions);
        Assert.Contains("CANDIDATE_IMAGE_UNAVAILABLE", snapshot.Diagnostics);
        Assert.False(snapshot.ObservationComplete);
    }

    [Fact]
    public void CatalogChangeKeepsTheInstallationTheOwnerAssociated()
    {
        const string Two = @"F:\GOG\Two";
        // In-memory files hold the executable and a GOG info file whose primary play task names
        // it.
        var files = new MemoryFiles().Add(Two + @"\bin\two.exe").Add(Two + @"\goggame-1207.info", """
            {"gameId":"1207","rootGameId":"1207","version":1,"playTasks":[{"category":"game","isPrimary":true,"type":"FileTask","path":"bin\\two.exe"}]}
            """);
        // The rule recognises the game only by its GOG store id, with no process list.
        var rule = new GameRuleDocument { GameId = "g2", DisplayName = "g2", RulesUpdatedAt = "2026-01-02T03:04:05Z",
            Recognition = new() { Stores = [new("GOG", "1207")] } };
        var catalog = GameRuleCatalog.From(new GameRuleIndex { Games = [rule.ToIndex()] }, [rule]);
        using var store = new GameSessionStore(tree, catalog, new TreeImageVerifier(), null, () => Born.AddSeconds(20), history);
        var recognition = new ServiceFullCatalogRecognition(catalog, files);
        Assert.True(tree.HandleStart(tree.Generation, ProcessInstanceKey.FromPsn(840, 8400, Born), null, null, "two.exe",
            Two + @"\bin\two.exe", null, Born, parentQuerySucceeded: true));
        // This read names the installation with its store and id, which makes the owner's
        // association.
        var query = new GameSessionQuery("g2", [Two]) { CatalogInstallations = [new(Two, "GOG", "1207")] };
        Assert.Equal("Running", Assert.Single(recognition.Read(store, Owner, query, default).Sessions).State);

        // After a catalog change, a read naming only the root reuses the stored association and its evidence.
        recognition.UpdateSource(catalog, store);
        Assert.Equal("Running", Assert.Single(recognition.Read(store, Owner, new GameSessionQuery("g2", [Two]), default).Sessions).State);
    }

    [Fact]
    public void HistoryPagesThroughDayFilesForTheOwnerScopeOnly()
    {
        // The history store is used directly on the same folder, with no session store.
        var store = new GameSessionHistoryStore(history);
        var at = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);
        // An empty, older day file that the appends below remove.
        File.WriteAllText(Path.Combine(history, "20251101.jsonl"), "");
        GameSessionHistoryEntry Ended(Guid id) => new("SessionEnded", id, "Ended");
        var ids = new[] { Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid() };
        // Entries for S-1-5-21-7 under either suffix reach Owner while the S-1-5-21-8 entry does
        // not, so ids come back as ids[0], ids[1], ids[2], oldest first.
        Assert.True(store.Append("nova", Guid.NewGuid(), 1, at.AddDays(-1), [("S-1-5-21-7/1", Ended(ids[0])), ("S-1-5-21-8/1", Ended(Guid.NewGuid()))]));
        Assert.True(store.Append("nova", Guid.NewGuid(), 2, at, [("S-1-5-21-7/2", Ended(ids[1])), ("S-1-5-21-7/1", Ended(ids[2]))]));
        Assert.False(File.Exists(Path.Combine(history, "20251101.jsonl")));

        // A limit of two splits the three matching entries over two pages joined by the cursor.
        var query = new GameSessionQuery("nova", []) { HistoryLimit = 2 };
        var first = store.Read(Owner, query, at, CancellationToken.None);
        Assert.True(first.HistoryMore);
        var second = store.Read(Owner, query with { HistoryAfter = first.HistoryNextCursor }, at, CancellationToken.None);
        Assert.False(second.HistoryMore);
        Assert.Equal(ids, first.History.Concat(second.History).Select(e => e.Id));
    }
}
