/*
 * Runs one end-to-end pass of the process game catalogue through the service request handler.
 * Rules served over HTTP by a local RuleServer are synchronised into a rule store under a per-test
 * temporary folder. The handler then lists, inspects and binds the game, and reports the one
 * running process that matches it. The catalogue reads processes from a snapshot function that
 * holds a single game executable. Binding goes through a ManagedTunnelCoordinator, whose status
 * afterwards shows the selection mode that the bind set.
 */
using System.Text;
using DorroTia.Client.Contracts;
using DorroTia.Client.Service;
using DorroTia.Client.Service.ProcessTree;
using DorroTia.Client.Service.Rules;
using DorroTia.Rules.Core;
using DorroTia.Tests.Rules;
using DorroTia.Tests.Service;
using DorroTia.Stubs.ServiceHost;

namespace DorroTia.Tests.Host;

public sealed class ProcessGameCatalogTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own folder and rule
    /// stores cannot collide. Dispose deletes the folder recursively.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("dorrotia-catalog-").FullName;
    public void Dispose() => Directory.Delete(folder, true);

    static ProcessTreeSnapshot Running(uint pid, string path)
    {
        var born = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var key = ProcessInstanceKey.FromPsn(pid, 9, born);
        // The file name is taken after backslashes become slashes. That way
        // D:\Games\One\bin\game.exe yields game.exe even on a platform whose Path only splits on
        // '/'.
        var entry = new ProcessSnapshotEntry(key, null, Path.GetFileName(path.Replace('\\', '/')), path, "", born, null, true);
        return new ProcessTreeSnapshot(1, 1, born, false, false,
            new Dictionary<ProcessInstanceKey, ProcessSnapshotEntry> { [key] = entry }, new Dictionary<uint, ProcessInstanceKey> { [pid] = key });
    }

    static LocalIpcRequest Request(LocalIpcOperation operation) => new() { ProtocolVersion = LocalIpcProtocol.ProtocolVersion, Operation = operation };

    /// <summary>The rule body of the rule tests, its process profile marked with its kind.</summary>
    static readonly string RuleJson = GameRuleClientTests.RuleJson.Replace("\"process\":{\"terms\"", "\"process\":{\"kind\":\"process_policy\",\"terms\"");

    [Fact]
    public async Task ASynchronisedCatalogueBindsAGameAndItsRunningProcessIsMatched()
    {
        var document = GameRuleParser.Read(Encoding.UTF8.GetBytes(RuleJson)) with { GameId = "g1" };
        using var rules = new RuleServer(new()
        {
            ["/rules/v3/games"] = (200, GameRuleParser.Serialize(new GameRuleIndex { Games = [document.ToIndex()] }), null),
            ["/rules/v3/games/g1/rules"] = (200, Encoding.UTF8.GetBytes(RuleJson), null),
        });
        // The same coordinator is handed to the catalogue and to the handler, so the bind below is
        // visible in coordinator.GetStatus().
        var coordinator = new ManagedTunnelCoordinator(new EphemeralConnectionIdentityStore(new X25519KeyPairs()), new FakeBackend());
        using var catalog = new ProcessGameCatalog(coordinator, new GameRuleStore(Path.Combine(folder, "rules")),
            new GameRuleClient(rules.Origin), new TreeImageVerifier(), () => Running(4242, @"D:\Games\One\bin\game.exe"));
        var handler = new ServiceRequestHandler(new BoundedDiagnosticBuffer(), false, tunnelCoordinator: coordinator) { ProcessGames = catalog };
        var caller = FakeProcess.Any().Caller();

        var synchronization = new ProcessGameCatalogHostedService(catalog);
        await synchronization.StartAsync(CancellationToken.None);

        await handler.HandleAsync(Request(LocalIpcOperation.SynchronizeProcessGames), caller, CancellationToken.None);
        // Synchronisation finishes in the background after the request returns. The loop polls
        // every 100 ms for at most 100 tries, about ten seconds, so a stuck sync fails the asserts
        // instead of hanging.
        for (var waited = 0; catalog.SynchronizationState != "COMPLETE" && waited < 100; waited++) await Task.Delay(100);
        var listed = await handler.HandleAsync(Request(LocalIpcOperation.GetProcessGames), caller, CancellationToken.None);
        var inspected = await handler.HandleAsync(Request(LocalIpcOperation.InspectProcessGame) with { ProcessScopeId = "g1-global" },
            caller, CancellationToken.None);
        var bound = await handler.HandleAsync(Request(LocalIpcOperation.BindProcessGame) with { ProcessGame = new("g1-global") },
            caller, CancellationToken.None);
        var instances = await handler.HandleAsync(Request(LocalIpcOperation.GetProcessGameInstances) with { ProcessScopeId = "g1-global" },
            caller, CancellationToken.None);

        Assert.Equal("COMPLETE", listed.ProcessRulesSynchronization!.RuleState);
        Assert.Equal("g1-global", Assert.Single(listed.ProcessGames!).ScopeId);
        Assert.Equal("g1", inspected.InspectedProcessGame!.GameId);
        Assert.True(bound.Success, bound.Message);
        Assert.Equal("SignedProcess", coordinator.GetStatus().SelectionMode);
        var instance = Assert.Single(instances.ProcessGameInstances!);
        // The running game.exe is matched both by the legacy rule and by the independent rule, so
        // its basis carries both flags combined.
        Assert.Equal((4242u, "game.exe", ProcessCandidateBasis.LegacyRule | ProcessCandidateBasis.IndependentRule), (instance.Instance.ProcessId, instance.ExecutableName, instance.Basis));
        await synchronization.StopAsync(CancellationToken.None);
    }
}
