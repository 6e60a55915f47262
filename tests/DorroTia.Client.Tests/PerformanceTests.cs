/*
 * Tests the shell controller's performance features. These cover game recording and optimization
 * settings sent to the service, the per-game optimization switch, and the game assistant's
 * inspect, apply and restore cycle. WithInstalledGameAsync gives each test a shell where Game A is
 * already identified at C:\Games\GameA, so selections carry that folder as their installation
 * root. TestMachine keeps settings in one dictionary that InspectAsync, ReadAsync and WriteAsync
 * share, so a test can see what the assistant wrote.
 */
using DorroTia.Client.Contracts;
using DorroTia.Client.Core;
using DorroTia.Client.Product.Discovery;
using DorroTia.Client.Product.GameAssistant;

namespace DorroTia.Client.Tests;

/// <summary>The machine the assistant inspects and changes: AC power mode and one display.</summary>
sealed class TestMachine : IAssistantSystem
{
    /// <summary>
    /// Slow is a 2560x1440 mode; the display lists it and a copy of it with Frequency 144.
    /// </summary>
    static readonly AssistantDisplayMode Slow = new(2560, 1440, 0, 32, 60, 0, 0, 0, 0);
    static readonly AssistantDisplayState Display = new(@"\\.\DISPLAY1", "monitor-1", Slow, [Slow, Slow with { Frequency = 144 }], "", Slow);
    static readonly AssistantSetting Ac = new(AssistantSettingKind.PowerOverlay, "Windows/user/AC");
    /// <summary>
    /// Starts with the AC power overlay at Guid.Empty and both display settings at Slow. ReadAsync
    /// indexes the dictionary directly, so reading any other setting throws KeyNotFoundException.
    /// </summary>
    public Dictionary<AssistantSetting, AssistantValue> Values { get; } = new()
    {
        [Ac] = GameAssistantActions.PowerValue(Guid.Empty),
        [DisplayPreviewWatchdog.DisplaySetting(Display)] = DisplayPreviewWatchdog.DisplayValue(Slow),
        [DisplayPreviewWatchdog.DisplaySetting(Display) with { Kind = AssistantSettingKind.DisplayRegistryMode }] = DisplayPreviewWatchdog.DisplayValue(Slow),
    };

    /// <summary>
    /// The reported AC scheme is parsed from Values[Ac], so after a write a new inspection shows
    /// the written scheme.
    /// </summary>
    public Task<AssistantMachineState> InspectAsync(string selectedExecutablePath, CancellationToken token) =>
        Task.FromResult(new AssistantMachineState(new AssistantPowerState(true, Guid.Parse(Values[Ac].RawValue), "")
            { Observation = new(true, true, false, AssistantPowerSupply.Adequate, 2) }, Display) { Displays = [Display] });

    public Task<AssistantValue> ReadAsync(AssistantSetting setting, CancellationToken token = default) => Task.FromResult(Values[setting]);

    /// <summary>
    /// The expected value is not compared; the stored value is simply replaced.
    /// </summary>
    public Task WriteAsync(AssistantSetting setting, AssistantValue expected, AssistantValue value, CancellationToken token = default)
    {
        Values[setting] = value;
        return Task.CompletedTask;
    }
}

public class PerformanceTests
{
    static async Task<Shell> WithInstalledGameAsync()
    {
        var shell = await Shell.StartAsync(env => env.Discovery = new DiscoveryReport(
            [new InstalledGameHint("Game A", @"C:\Games\GameA", "Steam", "100")], false, false, [], 1, 0, 0, TimeSpan.Zero));
        await shell.ShowTitlesAsync("game-a");
        await shell.Run(c => c.IdentifyInstalledAsync());
        return shell;
    }

    [Fact]
    public async Task RecordingConfiguresMonitoringForInstalledGames()
    {
        await using var shell = await WithInstalledGameAsync();
        Assert.Equal("Game A", (await shell.Read(c => c.RecordingSelections)).Single().Label);
        await shell.Run(c => c.SetGameRecordingAsync(true, true, 0, 100, null));
        // A warning threshold of 0 is refused with this message. The later call with 5, 100 and
        // gpu-1 is the one whose values the service is checked for.
        Assert.Equal("提醒数量要大于 0。", await shell.Read(c => c.MonitoringMessage));
        await shell.Run(c => c.SetGameRecordingAsync(true, true, 5, 100, "gpu-1"));
        var sent = shell.Env.Service.Monitoring!;
        Assert.True(sent.Enabled);
        Assert.Equal([@"C:\Games\GameA"], sent.Selections.Single().InstallationRoots);
        Assert.Equal((5, 100, "gpu-1"), (sent.ApplicationWarningThreshold, sent.BackgroundWarningThreshold, sent.SelectedGpuId));
        Assert.NotNull(await shell.Run(c => c.ReadGameMonitoringHistoryAsync()));
    }

    [Fact]
    public async Task OptimizationNeedsAGameAndAPolicyAndIsSentWithItsRoots()
    {
        await using var shell = await WithInstalledGameAsync();
        // With no product chosen for optimization, enabling fails. After game-a is added it
        // succeeds, and the service gets game-a's folder as the root. Turning optimization off
        // sends a setting with Enabled false.
        Assert.False(await shell.Run(c => c.SetGameOptimizationAsync(true, true, false)));
        Assert.True(await shell.Run(c => c.AddOptimizationProductAsync("game-a")));
        Assert.True(await shell.Run(c => c.SetGameOptimizationAsync(true, cpuPriority: true, executionQos: false)));
        var sent = shell.Env.Service.Optimization!;
        Assert.Equal((true, true, false), (sent.Enabled, sent.CpuPriority, sent.ExecutionQos));
        Assert.Equal([@"C:\Games\GameA"], sent.Selections.Single().InstallationRoots);
        await shell.Run(c => c.SetGameOptimizationAsync(false, true, false));
        Assert.False(shell.Env.Service.Optimization!.Enabled);
    }

    [Fact]
    public async Task ThePerGameSwitchOptimizesTheGameInItsFolderOrSaysTheFolderIsUnknown()
    {
        await using var shell = await WithInstalledGameAsync();
        // In this setup app-b has no discovered folder, so enabling it fails with the
        // unknown-location message; game-a's folder is known from the installed hint.
        Assert.False(await shell.Run(c => c.SetGameOptimizationAsync("app-b", true)));
        Assert.StartsWith("尚未发现该游戏的安装位置", await shell.Read(c => c.OptimizationMessage));
        Assert.True(await shell.Run(c => c.SetGameOptimizationAsync("game-a", true)));
        Assert.Equal([@"C:\Games\GameA"], shell.Env.Service.Optimization!.Selections.Single().InstallationRoots);
        Assert.True(await shell.Read(c => c.IsPerformanceOptimizationEnabled(TestData.Scope)));
    }

    [Fact]
    public async Task TheAssistantInspectsThenAppliesTheConfirmedAction()
    {
        var machine = new TestMachine();
        // The controller is built by hand instead of through Shell.StartAsync so it can get
        // GameAssistantActions over the TestMachine, with a journal file in the shell's folder;
        // the await using below then disposes the shell.
        var shell = new Shell();
        var journal = Path.Combine(shell.Env.Directory, "assistant.json");
        await shell.Ui.Run(() =>
        {
            shell.Controller = new ShellController(shell.Env, shell.Ui, assistantActions: new GameAssistantActions(machine, new AssistantJournalStore(journal)));
            return shell.Controller.InitializeAsync();
        });
        await using var _ = shell;
        await shell.SignInAsync();
        // Starting the session on game-a gives the GPU check an accelerated game; the check names
        // it, with evidence status Unknown.
        await shell.Run(c => c.StartAsync(new SessionTarget(TargetMode.Signed, TestData.Scope, "game-a", [])));
        // As the page asks: no game named, so the GPU check asks the service about the accelerated game.
        await shell.Run(c => c.InspectAssistantAsync());
        var checkup = await shell.Read(c => c.AssistantCheckup);
        Assert.NotNull(checkup);
        Assert.Equal(("game-a", "Unknown"), (await shell.Read(c => c.AssistantGpuCheck)) is { } gpu ? (gpu.RecognitionId, gpu.Evidence.Status) : default);
        // The power finding offers exactly one action. Applying it writes a scheme other than
        // Guid.Empty to the AC overlay, and the outcome is recorded as a saved configuration.
        var power = checkup!.Findings.Single(f => f.Id == "power").Actions.Single();
        await shell.Run(c => c.ApplyAssistantActionsAsync([power.Id]));
        Assert.True((await shell.Read(c => c.AssistantResult))!.Success);
        Assert.NotEqual(GameAssistantActions.PowerValue(Guid.Empty), machine.Values[new(AssistantSettingKind.PowerOverlay, "Windows/user/AC")]);
        Assert.Equal(AssistantOutcomeStatus.ConfigurationSaved, (await shell.Read(c => c.AssistantOutcomes)).Single().Status);
        // A saved setting is the user's now: restoring has nothing temporary to undo.
        await shell.Run(c => c.RestoreAssistantAsync());
        Assert.Equal("没有需要恢复的操作。", await shell.Read(c => c.AssistantMessage));
        // After the restore, the AC overlay still holds the BestPerformance scheme the action
        // wrote.
        Assert.Equal(GameAssistantActions.BestPerformance.ToString(), machine.Values[new(AssistantSettingKind.PowerOverlay, "Windows/user/AC")].RawValue);
    }
}
