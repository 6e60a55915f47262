using DorroTia.Client.Contracts;
using DorroTia.Client.Product.Recognition;
using DorroTia.Client.Service;
using DorroTia.Client.Service.GamePerformance;
using DorroTia.Client.Service.GameRecognition;
using DorroTia.Client.Service.ProcessTree;
using DorroTia.Client.Service.Rules;
using DorroTia.Tests.Host;
using DorroTia.Tests.Service;

namespace DorroTia.Tests.Performance;

/// <summary>
/// One game process in a process tree, which the session store recognises as the product "nova".
/// </summary>
internal sealed class RunningGame : IDisposable
{
    internal const string Root = @"C:\Games\Nova", Image = Root + @"\bin\nova.exe";
    internal static readonly DateTime Born = new(2026, 1, 5, 10, 0, 0, DateTimeKind.Utc);
    internal readonly ProcessTreeManager Tree = new();
    internal readonly GameSessionStore Sessions;
    internal readonly GameSessionQuery Query = new("nova", [Root]);
    internal readonly FakeProcess Client = FakeProcess.Any();
    internal uint Pid { get; }

    internal RunningGame(uint pid = 4242)
    {
        Pid = pid;
        Sessions = new(Tree, new IndependentRecognitionCatalogResult(
                [new GameIdentityDefinition("nova", "1", [], [new GameExecutableRule("bin/nova.exe", GameProcessRole.Gameplay)])],
                new Dictionary<string, string>(), []),
            new TreeImageVerifier(), null, () => Born.AddSeconds(20));
        Assert.True(Tree.HandleStart(Tree.Generation, ProcessInstanceKey.FromPsn(pid, pid * 10UL, Born), null, null,
            "nova.exe", Image, null, Born, parentQuerySucceeded: true));
    }

    internal ProcessInstanceIdentity Identity => new(Pid, Born.Ticks);

    /// <summary>The client process asking, with a user and session in its token.</summary>
    internal PipeCallerIdentity Caller() => Client.Caller();

    internal void Exit() => Assert.True(Tree.HandleStopEvidence(Tree.Generation, Pid, Pid * 10UL, Born));

    public void Dispose() => Sessions.Dispose();
}

/// <summary>
/// PresentMon as a child process: every capture prints the given CSV and ends, as PresentMon does
/// when its target exits. Drained completes once a capture's output has been read to the end.
/// </summary>
internal sealed class FakeCaptureRuntime(string csv) : IMonitoringCaptureRuntime
{
    internal readonly List<IReadOnlyList<string>> Started = [];
    internal readonly TaskCompletionSource Drained = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public bool IsAvailable(string executablePath) => executablePath == "PresentMon.exe";

    /// <summary>The target is there when PresentMon starts and gone when its output ends.</summary>
    public IMonitoringTargetProcess OpenTarget(ProcessInstanceIdentity identity) => new Target();

    public IMonitoringCaptureProcess Start(string executablePath, IReadOnlyList<string> arguments, string sessionName)
    {
        lock (Started) Started.Add(arguments);
        return new Capture(new Output(csv, Drained));
    }

    private sealed class Target : IMonitoringTargetProcess
    {
        private int checks;
        public bool Matches(ProcessInstanceIdentity identity) => checks++ == 0;
        public void Dispose() { }
    }

    private sealed class Output(string csv, TaskCompletionSource drained) : StringReader(csv)
    {
        public override ValueTask<string?> ReadLineAsync(CancellationToken token)
        {
            var line = ReadLine();
            if (line is null) drained.TrySetResult();
            return ValueTask.FromResult(line);
        }
    }

    private sealed class Capture(TextReader output) : IMonitoringCaptureProcess
    {
        public TextReader StandardOutput { get; } = output;
        public TextReader StandardError { get; } = new StringReader("");
        public string ReadDiagnostic() => "";
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>A PresentMon v1 CSV: one row per present of the process, at the given intervals.</summary>
    internal static string Csv(uint pid, params (double Interval, bool Dropped)[] presents)
    {
        var text = new System.Text.StringBuilder("Application,ProcessID,SwapChainAddress,Runtime,Dropped,TimeInSeconds,msBetweenPresents\n");
        var at = 10.0;
        foreach (var (interval, dropped) in presents)
        {
            at += interval / 1000;
            text.Append(System.FormattableString.Invariant($"nova.exe,{pid},0x2A,DXGI,{(dropped ? 1 : 0)},{at:0.#######},{interval}\n"));
        }
        return text.ToString();
    }
}
