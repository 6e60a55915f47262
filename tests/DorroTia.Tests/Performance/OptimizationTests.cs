/*
 * Tests game resource optimization over the fake process table: raising priority, setting
 * execution QoS and moving the game onto performance CPU sets. Each write is journalled in a
 * recovery file named per user and session. Values are put back when optimization stops, or on the
 * next start after a crash. The host-level tests go through GameOptimizationHost with a
 * RunningGame; the others call GameResourceCoordinator.Reconcile directly and read its Reports.
 */
using DorroTia.Client.Contracts;
using DorroTia.Client.Service.GameOptimization;
using DorroTia.Tests.Host;

namespace DorroTia.Tests.Performance;

public sealed class OptimizationTests : IDisposable
{
    /// <summary>
    /// A user SID with Windows session 1; the recovery journal's file name is built from both.
    /// </summary>
    private static readonly OptimizationOwner Owner = new("S-1-5-21-7-1001", 1);
    private static readonly long Born = RunningGame.Born.Ticks;
    private const string Image = RunningGame.Image;
    /// <summary>
    /// Priority and QoS on, with affinity preferring performance cores.
    /// </summary>
    private static readonly GameResourcePolicy All = new(true, true, GameCpuAffinityPolicy.PreferPerformanceCores);
    private readonly string directory = Directory.CreateTempSubdirectory("dorrotia-optimization-").FullName;
    private readonly FakeWindowsResources api = new();

    public void Dispose() => Directory.Delete(directory, true);

    /// <summary>
    /// A coordinator for Owner whose journal lives in the test directory.
    /// </summary>
    private GameResourceCoordinator Coordinator() =>
        new(Owner, new WindowsProcessResources(api), new OptimizationRecoveryDirectory(directory).For(Owner));

    private static HashSet<ResourceProcess> Set(params ResourceProcess[] processes) => [.. processes];

    /// <summary>
    /// The last report of a kind is the one from the most recent reconcile.
    /// </summary>
    private static string State(GameResourceCoordinator coordinator, GameResourceKind kind) =>
        coordinator.Reports.Last(r => r.Kind == kind).State;

    /// <summary>
    /// Enables all three kinds of optimization for the given game query.
    /// </summary>
    private static GameOptimizationConfiguration Everything(GameSessionQuery query) =>
        new(true, true, true, [query]) { CpuAffinity = GameCpuAffinityPolicy.PreferPerformanceCores };

    [Fact]
    public async Task ASelectedGameIsOptimizedAndPutBackWhenOptimizationStops()
    {
        using var game = new RunningGame(900);
        // The native process shares pid, birth time, image and user SID with the running game.
        var native = api.Add(900, RunningGame.Born.Ticks, RunningGame.Image, new(game.Client.Instance.UserSid, 1));
        var host = new GameOptimizationHost(game.Sessions, new WindowsProcessResources(api), new OptimizationRecoveryDirectory(directory));
        var caller = game.Caller();

        var status = await host.RequestAsync(Everything(game.Query), caller, CancellationToken.None);

        // One product selected, one running session, and nothing left over from earlier runs.
        Assert.Equal((true, 1, 1, 0), (status.Enabled, status.SelectedProducts, status.RunningSessions, status.PendingRecovery));
        Assert.Equal(["CpuPriority:Applied", "ExecutionQos:Applied", "CpuAffinity:Applied"], status.Actions.Select(a => a.Kind + ":" + a.State));
        Assert.Equal((900u, "NOVA.EXE"), (status.Actions[0].ProcessId, status.Actions[0].ImageName));
        // AboveNormal priority and the fake's performance set 4,5 were written to the process.
        Assert.Equal((ResourcePriority.AboveNormal, 1u, "4,5"), (native.Priority, native.Qos!.ExecutionBits, string.Join(",", native.Sets!)));
        // One journal with three entries, one for each kind written.
        Assert.Equal(3, Assert.Single(new OptimizationRecoveryDirectory(directory).Pending()).Store.Load().Count);

        status = await host.RequestAsync(GameOptimizationConfiguration.Disabled, caller, CancellationToken.None);

        Assert.False(status.Enabled);
        // The values are back at the fake's defaults.
        Assert.Equal((ResourcePriority.Normal, new ExecutionQos(1, 0, 0), 0), (native.Priority, native.Qos, native.Sets!.Length));
        Assert.All(status.Actions, a => Assert.Equal("Restored", a.State));
        // The journal file remains, but it is empty once everything is restored.
        Assert.Empty(Assert.Single(new OptimizationRecoveryDirectory(directory).Pending()).Store.Load());
        Assert.True(await host.ShutdownAsync());
    }

    [Fact]
    public async Task AfterACrashTheJournalPutsTheGameBackOnTheNextStart()
    {
        using var game = new RunningGame(900);
        var native = api.Add(900, RunningGame.Born.Ticks, RunningGame.Image, new(game.Client.Instance.UserSid, 1));
        var crashed = new GameOptimizationHost(game.Sessions, new WindowsProcessResources(api), new OptimizationRecoveryDirectory(directory));
        // This host is never shut down, as if the service had crashed.
        await crashed.RequestAsync(Everything(game.Query), game.Caller(), CancellationToken.None);
        Assert.Equal(ResourcePriority.AboveNormal, native.Priority);

        // A second host over the same directory plays the restarted service; its first pulse works
        // from the journal left behind.
        var restarted = new GameOptimizationHost(game.Sessions, new WindowsProcessResources(api), new OptimizationRecoveryDirectory(directory));
        await restarted.PulseAsync();

        Assert.Equal((ResourcePriority.Normal, new ExecutionQos(1, 0, 0), 0), (native.Priority, native.Qos, native.Sets!.Length));
        Assert.Empty(Assert.Single(new OptimizationRecoveryDirectory(directory).Pending()).Store.Load());
        Assert.True(await restarted.ShutdownAsync());
    }

    [Fact]
    public void OnlyAValueThisServiceWroteIsRestored()
    {
        var game = api.Add(900, Born, Image, Owner);
        var process = ResourceProcess.From(900, Born, Image);
        var coordinator = Coordinator();
        // The process is passed in both sets, so all three kinds are written.
        coordinator.Reconcile(Set(process), Set(process), All);
        Assert.Equal(ResourcePriority.AboveNormal, game.Priority);

        // The user changed the priority meanwhile and put the CPU sets back by hand.
        game.Priority = ResourcePriority.High;
        game.Sets = [];
        // With empty sets there is nothing to optimize, and each journalled write is undone where
        // the value is still the one written.
        coordinator.Reconcile(Set(), Set(), All);

        // High is not the value the service wrote, so it is kept. QoS was untouched and returns to
        // (1, 0, 0), and the sets already equal the original empty value.
        Assert.Equal(ResourcePriority.High, game.Priority);
        Assert.Equal(new ExecutionQos(1, 0, 0), game.Qos);
        Assert.Equal("ExternalChangePreserved", State(coordinator, GameResourceKind.CpuPriority));
        Assert.Equal("Restored", State(coordinator, GameResourceKind.ExecutionQos));
        Assert.Equal("Restored", State(coordinator, GameResourceKind.CpuAffinity));
        // The journal is named from the SID and the session, and it ends empty.
        Assert.Empty(new ResourceRecoveryStore(Path.Combine(directory, Owner.UserSid + "-session-1.json")).Load());
    }

    [Fact]
    public void ProcessesThatAreNotPlainlyTheSelectedGameAreLeftAlone()
    {
        // 901 already has High priority and the performance sets.
        var raised = api.Add(901, Born, Image, Owner);
        raised.Priority = ResourcePriority.High;
        raised.Sets = [4, 5];
        // 902 belongs to session 2, not the coordinator's session 1.
        api.Add(902, Born, Image, Owner with { WindowsSessionId = 2 });
        // 903's birth time differs from the one requested, as with a reused pid.
        var reused = api.Add(903, Born + 1, Image, Owner);
        // 904 rejects every write.
        var refusing = api.Add(904, Born, Image, Owner);
        refusing.RefuseWrites = true;
        var coordinator = Coordinator();
        // All four are requested with the same birth time and image.
        var processes = new uint[] { 901, 902, 903, 904 }.Select(pid => ResourceProcess.From(pid, Born, Image)).ToArray();

        coordinator.Reconcile(Set(processes), Set(processes), All);

        string Of(uint pid, GameResourceKind kind) => coordinator.Reports.Single(r => r.Process.Pid == pid && r.Kind == kind).State;
        Assert.Equal(("Preserved", "Preserved"), (Of(901, GameResourceKind.CpuPriority), Of(901, GameResourceKind.CpuAffinity)));
        Assert.Equal("OwnerMismatch", Of(902, GameResourceKind.CpuPriority));
        // A birth mismatch is reported as Exited, and nothing is written to that process.
        Assert.Equal("Exited", Of(903, GameResourceKind.CpuPriority));
        Assert.Equal(ResourcePriority.Normal, reused.Priority);
        // The write failed, so its effect cannot be confirmed.
        Assert.Equal("ApplyUnconfirmed", Of(904, GameResourceKind.CpuPriority));
        // Unconfirmed writes stay journalled and count as unresolved; the applied QoS of 901 does not.
        Assert.Equal((4, 3), (coordinator.PendingRecoveryCount, coordinator.UnresolvedRecoveryCount));
    }

    [Fact]
    public void OnlyJournalsNamedForAUserAndSessionAreRecovered()
    {
        // Only the first name has a SID, session 1 and the expected suffix; the others have a
        // negative session, a non-SID owner or no session at all.
        foreach (var name in new[] { "S-1-5-21-7-1001-session-1.json", "S-1-5-21-7-1001-session--1.json", "guest-session-1.json", "S-1-5-21-7-1001.json" })
            File.WriteAllText(Path.Combine(directory, name), "{}");

        var pending = new OptimizationRecoveryDirectory(directory).Pending().Select(p => p.Owner).ToArray();

        Assert.Equal([Owner], pending);
        // A missing directory yields no pending journals instead of failing.
        Assert.Empty(new OptimizationRecoveryDirectory(Path.Combine(directory, "missing")).Pending());
    }
}
