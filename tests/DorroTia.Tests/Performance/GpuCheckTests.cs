/*
 * Tests the GPU usage check for a running game. ServiceGameGpuCheck finds the game through
 * RunningGame's session store and samples it with WindowsGameGpuProbe over FakeGpuFactory, whose
 * readings repeat every interval and whose delay is skipped. GameGpuEvidenceAnalyzer turns three
 * identical intervals against a two-adapter inventory into a status, and its counter-name parser
 * is checked separately. The last test covers probes that must conclude Unknown: a target that
 * stops validating, an incomplete read, and conflicting identities.
 */
using DorroTia.Client.Contracts;
using DorroTia.Client.Product.GameAssistant;
using DorroTia.Client.Service.GameAssistantDiagnostics;
using DorroTia.Client.Service.GamePerformance;

namespace DorroTia.Tests.Performance;

public sealed class GpuCheckTests
{
    internal const string Integrated = "luid_0x00000000_0x0000a001", Discrete = "luid_0x00000000_0x0000b002";
    internal static readonly GameGpuInventory TwoGpus = new(
        [new GameGpuAdapter(Integrated, "iGPU", true, true), new GameGpuAdapter(Discrete, "dGPU", true, false)], true, "");
    private static readonly ProcessInstanceIdentity Game = new(700, new DateTime(2026, 1, 5, 10, 0, 0, DateTimeKind.Utc).Ticks);

    /// <summary>
    /// The engine index is 0 for 3D and 1 for every other type, so each adapter's 3D and non-3D
    /// readings stay separate records.
    /// </summary>
    internal static GameGpuEngineReading Engine(string adapter, string type, double usage, uint pid = 700) =>
        new(pid, adapter, 0, type == "3D" ? 0u : 1u, type, usage);

    /// <summary>
    /// Feeds the same readings as three complete intervals for the single target pid 700 and
    /// returns only the status.
    /// </summary>
    private static string Analyze(params GameGpuEngineReading[] readings) =>
        GameGpuEvidenceAnalyzer.Analyze([Game], TwoGpus, [.. Enumerable.Repeat(new GameGpuInterval(readings, true), 3)]).Status;

    [Fact]
    public async Task AGpuCheckSamplesTheRunningGameAndNamesTheGpuItUsed()
    {
        using var game = new RunningGame(700);
        var native = new FakeGpuFactory([Engine(Integrated, "3D", 40), Engine(Discrete, "3D", 0), Engine(Discrete, "Compute", 0)]);
        var check = new ServiceGameGpuCheck(game.Sessions, new WindowsGameGpuProbe(native, delay: (_, _) => Task.CompletedTask));

        var result = await check.CheckAsync(new GameGpuCheckRequest(game.Query), game.Caller(), CancellationToken.None);

        // All three intervals are valid. The discrete adapter reports zero on both 3D and Compute,
        // so the integrated adapter is named alone.
        Assert.Equal(("IntegratedOnly", 3), (result.Evidence.Status, result.Evidence.ValidIntervals));
        Assert.Equal([new GameGpuActivity(700, RunningGame.Born.Ticks, Integrated, "3D", 40)], result.Evidence.Activity.Where(a => a.UsagePercent > 0));
        // The native query was opened for exactly the game's pid and birth time, taken from the
        // session store.
        Assert.Equal([game.Identity], native.Targets);
        Assert.Equal(("nova", RunningGame.Image), (result.RecognitionId, result.GameExecutablePath));
        Assert.NotNull(result.SessionId);
    }

    [Fact]
    public void EvidenceNamesOneGpuOnlyWhenTheOtherIsExplicitlyIdle()
    {
        Assert.Equal("IntegratedOnly", Analyze(Engine(Integrated, "3D", 40), Engine(Discrete, "3D", 0), Engine(Discrete, "Compute", 0)));
        // Without a discrete zero record, the missing record is not taken as zero.
        Assert.Equal("Unknown", Analyze(Engine(Integrated, "3D", 40), Engine(Discrete, "3D", 0)));
        Assert.Equal("DiscreteObserved", Analyze(Engine(Discrete, "3D", 70), Engine(Integrated, "Copy", 5)));
        // Non-zero usage on both adapters yields Mixed.
        Assert.Equal("Mixed", Analyze(Engine(Integrated, "3D", 40), Engine(Discrete, "Compute", 3)));
        // A reading of an engine type the analyser does not know turns an otherwise IntegratedOnly
        // sample into Unknown.
        Assert.Equal("Unknown", Analyze(Engine(Integrated, "3D", 40), Engine(Discrete, "3D", 0), Engine(Discrete, "Compute", 0), Engine(Integrated, "Mystery", 2)));
        // A reading for a process that is not a target voids the sample.
        Assert.Equal("Unknown", Analyze(Engine(Discrete, "3D", 70), Engine(Discrete, "3D", 70, pid: 701)));
    }

    [Fact]
    public void EngineCounterNamesAreParsedStrictly()
    {
        // The upper-case B002 in the name parses to the lower-case Discrete id, so the adapter
        // part is normalised.
        Assert.True(GameGpuEvidenceAnalyzer.TryParse("pid_700_luid_0x00000000_0x0000B002_phys_0_eng_3_engtype_3D", 12.5, out var reading));
        Assert.Equal(new GameGpuEngineReading(700, Discrete, 0, 3, "3D", 12.5), reading);
        // Rejected inputs: pid 0, usage above 100, and a luid whose high part is not eight hex
        // digits.
        Assert.False(GameGpuEvidenceAnalyzer.TryParse("pid_0_luid_0x00000000_0x0000b002_phys_0_eng_3_engtype_3D", 1, out _));
        Assert.False(GameGpuEvidenceAnalyzer.TryParse("pid_700_luid_0x00000000_0x0000b002_phys_0_eng_3_engtype_3D", 100.5, out _));
        Assert.False(GameGpuEvidenceAnalyzer.TryParse("pid_700_luid_0x0_0x0000b002_phys_0_eng_3_engtype_3D", 1, out _));
    }

    [Fact]
    public async Task AProbeWhoseTargetChangesOrWhoseSampleIsIncompleteConcludesNothing()
    {
        // ValidateTargets holds only before the first read, so the target counts as changed and no
        // interval is valid.
        var changing = new FakeGpuFactory([Engine(Integrated, "3D", 40)]) { ValidAfterReads = 1 };
        var evidence = await new WindowsGameGpuProbe(changing, delay: (_, _) => Task.CompletedTask).ProbeAsync([Game], 1, CancellationToken.None);
        Assert.Equal(("Unknown", 0), (evidence.Status, evidence.ValidIntervals));
        Assert.Contains("身份", evidence.Detail);

        // An incomplete read must not be taken as zero usage.
        var gap = new FakeGpuFactory([]) { Complete = false };
        evidence = await new WindowsGameGpuProbe(gap, delay: (_, _) => Task.CompletedTask).ProbeAsync([Game], 1, CancellationToken.None);
        Assert.Equal("Unknown", evidence.Status);
        Assert.Contains("缺失数据不会当作零", evidence.Detail);

        // Two identities with the same pid 700 but birth ticks one apart conflict, even with no
        // readings at all.
        evidence = await new WindowsGameGpuProbe(new FakeGpuFactory([]), delay: (_, _) => Task.CompletedTask).ProbeAsync([Game, Game with { CreationTimeUtcTicks = Game.CreationTimeUtcTicks + 1 }], 1, CancellationToken.None);
        Assert.Contains("身份存在冲突", evidence.Detail);
    }
}

/// <summary>
/// A GPU query that returns the same engine readings every interval.
/// </summary>
internal sealed class FakeGpuFactory(IReadOnlyList<GameGpuEngineReading> readings) : IGameGpuNativeFactory, IGameGpuNativeQuery
{
    internal bool Complete = true;
    internal int ValidAfterReads = int.MaxValue;
    internal IReadOnlyList<ProcessInstanceIdentity>? Targets;
    private int reads;

    public IGameGpuNativeQuery Open(IReadOnlyList<ProcessInstanceIdentity> targets, int windowsSessionId)
    {
        Targets = targets;
        return this;
    }

    public GameGpuInventory Inventory => GpuCheckTests.TwoGpus;
    public bool ValidateTargets() => reads < ValidAfterReads;
    public bool IsInventoryCurrent() => true;
    public bool WarmUp() => true;
    public GameGpuInterval ReadInterval()
    {
        reads++;
        // An incomplete interval carries the reason GpuCounterReadUnavailable, while a complete
        // one has an empty reason.
        return new(readings, Complete, Complete ? "" : "GpuCounterReadUnavailable");
    }
    public void Dispose() { }
}
