/*
 * Tests the game assistant's power and display actions against in-memory machines. MemoryMachine
 * implements the assistant system interfaces itself with a dictionary of setting values, while
 * MemoryNative sits beneath the real WindowsAssistantSystem so that the adapter's own code runs.
 * Every fake write first compares the current value with the expected one and throws
 * AssistantWriteNotStartedException on a mismatch, which is how the tests stage an outside change.
 * Recovery journals go in a directory owned by each test class instance, and Dispose deletes it.
 * Display preview runs are driven by a ManualClock and a Decision control that releases its answer
 * when "preview" is published.
 */
using DorroTia.Client.Product.GameAssistant;

namespace DorroTia.Tests.Product;

/// <summary>A machine held in memory: each setting has one value, and one display with 60 and 144 Hz modes.</summary>
sealed class MemoryMachine : IAssistantSystem, IAssistantPowerSystem
{
    /// <summary>
    /// Slow and Fast differ only in Frequency (60 against 144), so value equality tells the two
    /// modes apart.
    /// </summary>
    public static readonly AssistantDisplayMode Slow = new(2560, 1440, 0, 32, 60, 0, 0, 0, 0), Fast = Slow with { Frequency = 144 };
    public static readonly AssistantDisplayState Display = new(@"\\.\DISPLAY1", "monitor-1", Slow, [Slow, Fast], "", Slow);
    /// <summary>
    /// Three keys are seeded: the AC power overlay, the display's live mode, and the same display
    /// setting with kind DisplayRegistryMode for the saved mode. Reading or writing any other
    /// setting throws KeyNotFoundException from the dictionary indexer.
    /// </summary>
    public Dictionary<AssistantSetting, AssistantValue> Values { get; } = new()
    {
        [new(AssistantSettingKind.PowerOverlay, "Windows/user/AC")] = GameAssistantActions.PowerValue(Guid.Empty),
        [DisplayPreviewWatchdog.DisplaySetting(Display)] = DisplayPreviewWatchdog.DisplayValue(Slow),
        [DisplayPreviewWatchdog.DisplaySetting(Display) with { Kind = AssistantSettingKind.DisplayRegistryMode }] = DisplayPreviewWatchdog.DisplayValue(Slow),
    };
    /// <summary>
    /// Holds, in order, each setting whose write passed the compare step, so a test can prove that
    /// a setting was never written.
    /// </summary>
    public List<AssistantSetting> Writes { get; } = [];

    /// <summary>
    /// Rebuilt from the stored AC value on every call, so a test that replaces that value changes
    /// what the next inspection reports. Guid.Parse throws if the stored raw value is not a GUID.
    /// </summary>
    public Task<AssistantPowerState> InspectPowerAsync(CancellationToken token) => Task.FromResult(new AssistantPowerState(true,
        Guid.Parse(Values[new(AssistantSettingKind.PowerOverlay, "Windows/user/AC")].RawValue), "")
    { Observation = new(true, true, false, AssistantPowerSupply.Adequate, 2) });

    /// <summary>
    /// Ignores the executable path and always reports the one fixed display.
    /// </summary>
    public async Task<AssistantMachineState> InspectAsync(string selectedExecutablePath, CancellationToken token) =>
        new(await InspectPowerAsync(token), Display) { Displays = [Display] };

    public Task<AssistantValue> ReadAsync(AssistantSetting setting, CancellationToken token = default) => Task.FromResult(Values[setting]);

    /// <summary>
    /// Compare-then-write on raw values: the write is logged and applied only when the current raw
    /// value equals expected.RawValue. Otherwise nothing changes, and the exception reports that
    /// the write never began.
    /// </summary>
    public Task WriteAsync(AssistantSetting setting, AssistantValue expected, AssistantValue value, CancellationToken token = default)
    {
        if (Values[setting].RawValue != expected.RawValue) throw new AssistantWriteNotStartedException("changed");
        // Logged before the value is stored, so Writes lists only settings that actually changed.
        Writes.Add(setting);
        Values[setting] = value;
        return Task.CompletedTask;
    }
}

/// <summary>
/// xUnit builds one instance per test, so each test gets its own temp directory for the journal
/// file.
/// </summary>
public class AssistantTests : IDisposable
{
    readonly string directory = Directory.CreateTempSubdirectory("dorrotia-assistant-").FullName;
    string Journal => Path.Combine(directory, "game-assistant-recovery.json");
    public void Dispose() => Directory.Delete(directory, true);

    /// <summary>
    /// The same key MemoryMachine seeds, so tests can overwrite the AC value directly.
    /// </summary>
    static readonly AssistantSetting Ac = new(AssistantSettingKind.PowerOverlay, "Windows/user/AC");
    static readonly AssistantPowerPolicy Windows = new(true, true, false);

    /// <summary>Through the program's Windows adapter, with only its Win32 leaf in memory.</summary>
    [Fact]
    public async Task SessionPowerIsJournaledAndRestored()
    {
        var native = new MemoryNative();
        // The real Windows adapter wraps the in-memory native leaf, so power values pass through
        // the adapter's read and compare-then-write code.
        var actions = new GameAssistantActions(new WindowsAssistantSystem(native), new AssistantJournalStore(Journal));

        // Applying should switch the AC mode to BestPerformance and record one entry in state
        // Applied. The entry is read back through a fresh store, so the assertion checks the file
        // on disk and not memory.
        var applied = await actions.ApplyAutomaticPowerAsync(Windows, new("g1", Guid.NewGuid()));
        Assert.True(applied.Actions!.Success);
        Assert.Equal(GameAssistantActions.BestPerformance, native.Mode);
        Assert.Equal("Applied", Assert.Single(new AssistantJournalStore(Journal).Load().Entries).State);
        Assert.True(actions.HasPowerRecovery);

        // Restore should put back the native's starting mode, report Restored and leave no
        // recovery pending.
        var restored = await actions.RestoreAutomaticPowerAsync();
        Assert.Equal(AssistantOutcomeStatus.Restored, Assert.Single(restored.Outcomes).Status);
        Assert.Equal(Guid.Empty, native.Mode);
        Assert.False(restored.HasRecovery);
    }

    [Fact]
    public async Task RestoreLeavesAnOutsideChangeAndKeepsTheRecord()
    {
        var machine = new MemoryMachine();
        var actions = new GameAssistantActions(machine, new AssistantJournalStore(Journal));
        await actions.ApplyAutomaticPowerAsync(Windows, new("g1", Guid.NewGuid()));
        // Replaces the AC value behind the assistant's back, so the restore's compare sees a value
        // other than the one it wrote.
        machine.Values[Ac] = GameAssistantActions.PowerValue(GameAssistantActions.BestEfficiency);

        var restored = await actions.RestoreAutomaticPowerAsync();

        // Restore reports Conflict, leaves the outside value in place and keeps the journal record
        // instead of overwriting it.
        Assert.Equal(AssistantOutcomeStatus.Conflict, Assert.Single(restored.Outcomes).Status);
        Assert.True(restored.HasRecovery);
        Assert.Equal(GameAssistantActions.PowerValue(GameAssistantActions.BestEfficiency), machine.Values[Ac]);
        // A second run sees the record of the first and stacks nothing on top of it.
        var again = await new GameAssistantActions(machine, new AssistantJournalStore(Journal)).ApplyAutomaticPowerAsync(Windows, new("g1", Guid.NewGuid()));
        // A fresh instance over the same journal path finds the retained record on disk; a null
        // Actions means no apply step ran.
        Assert.Null(again.Actions);
    }
}

/// <summary>A monotonic clock the test moves by hand.</summary>
sealed class ManualClock : TimeProvider
{
    /// <summary>
    /// Public so that tests can advance time directly. The frequency equals TimeSpan ticks per
    /// second, so adding a TimeSpan's Ticks moves elapsed time by exactly that span.
    /// </summary>
    public long Ticks;
    public override long TimestampFrequency => TimeSpan.TicksPerSecond;
    public override long GetTimestamp() => Ticks;
}

/// <summary>The client's side of a preview: on "preview" it runs the step, then gives the decision.</summary>
sealed class Decision(AssistantPreviewDecision decision, Action? meanwhile = null) : IAssistantDisplayControl
{
    /// <summary>
    /// RunContinuationsAsynchronously stops the watchdog's awaiting code from running inline inside
    /// PublishAsync when the result is set.
    /// </summary>
    readonly TaskCompletionSource<AssistantPreviewDecision> made = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public List<string> Events { get; } = [];
    /// <summary>
    /// Ignores the timeout and the token, and hands back the same task; it completes only once
    /// "preview" has been published.
    /// </summary>
    public Task<AssistantPreviewDecision> WaitForDecisionAsync(TimeSpan timeout, CancellationToken token) => made.Task;
    public Task PublishAsync(AssistantDisplayReply reply, CancellationToken token)
    {
        Events.Add(reply.Event);
        // The meanwhile step runs before the decision is released, so clock moves or outside
        // writes land while the preview is live.
        if (reply.Event == "preview") { meanwhile?.Invoke(); made.TrySetResult(decision); }
        return Task.CompletedTask;
    }
}

public class DisplayPreviewTests : IDisposable
{
    readonly string directory = Directory.CreateTempSubdirectory("dorrotia-preview-").FullName;
    public void Dispose() => Directory.Delete(directory, true);

    static readonly AssistantSetting Live = DisplayPreviewWatchdog.DisplaySetting(MemoryMachine.Display);
    /// <summary>
    /// Saved differs from Live only in kind, which matches the registry-mode key MemoryMachine
    /// seeds.
    /// </summary>
    static readonly AssistantSetting Saved = Live with { Kind = AssistantSettingKind.DisplayRegistryMode };

    /// <summary>
    /// Builds a fresh machine, clock and journal for one preview run between Slow and Fast. The
    /// test's step receives the machine and clock at the moment "preview" is published.
    /// </summary>
    async Task<(AssistantActionResult Result, MemoryMachine Machine, Decision Control, AssistantJournalStore Store)> Preview(
        AssistantPreviewDecision choice, Action<MemoryMachine, ManualClock>? meanwhile = null)
    {
        var machine = new MemoryMachine(); var clock = new ManualClock();
        var control = new Decision(choice, () => meanwhile?.Invoke(machine, clock));
        // The journal path is fixed inside the test's directory, so the returned store's Load
        // shows what the run left behind.
        var store = new AssistantJournalStore(Path.Combine(directory, "recovery.json"));
        var request = new AssistantDisplayRequest(Guid.NewGuid().ToString("N"), "display", null, Live,
            DisplayPreviewWatchdog.DisplayValue(MemoryMachine.Slow), DisplayPreviewWatchdog.DisplayValue(MemoryMachine.Fast), 1, 1,
            DisplayPreviewWatchdog.DisplayValue(MemoryMachine.Slow));
        // The clock stays at zero unless the meanwhile step moves it, so the decision normally
        // arrives well inside the timeout.
        var result = await new DisplayPreviewWatchdog(machine, store, control, clock).RunAsync(request);
        return (result, machine, control, store);
    }

    [Fact]
    public async Task ConfirmedPreviewIsSavedAndLeavesNoRecord()
    {
        var (result, machine, control, store) = await Preview(AssistantPreviewDecision.Confirmed);

        Assert.Equal(AssistantOutcomeStatus.Confirmed, Assert.Single(result.Outcomes).Status);
        // Confirming writes Fast to the saved registry mode and removes the journal entry. The
        // events published are exactly armed, preview and finished, in that order.
        Assert.Equal(DisplayPreviewWatchdog.DisplayValue(MemoryMachine.Fast), machine.Values[Saved]);
        Assert.Empty(store.Load().Entries);
        Assert.Equal(["armed", "preview", "finished"], control.Events);
    }

    [Fact]
    public async Task ExpiredPreviewRestoresTheMode()
    {
        var (result, machine, _, _) = await Preview(AssistantPreviewDecision.Expired);

        Assert.Equal(AssistantOutcomeStatus.Restored, Assert.Single(result.Outcomes).Status);
        // On expiry the live mode is back at Slow, and Writes shows that the saved mode was never
        // written.
        Assert.Equal(DisplayPreviewWatchdog.DisplayValue(MemoryMachine.Slow), machine.Values[Live]);
        Assert.DoesNotContain(Saved, machine.Writes);
    }

    [Fact]
    public async Task ConfirmationAtTheDeadlineRestores()
    {
        var (result, machine, _, _) = await Preview(AssistantPreviewDecision.Confirmed,
            (_, clock) => clock.Ticks += DisplayPreviewWatchdog.ConfirmationTimeout.Ticks);
        Assert.Equal(AssistantOutcomeStatus.Restored, Assert.Single(result.Outcomes).Status);
        Assert.Equal(DisplayPreviewWatchdog.DisplayValue(MemoryMachine.Slow), machine.Values[Live]);
    }

    [Fact]
    public async Task OutsideChangeDuringPreviewIsKeptWithItsRecord()
    {
        // A third mode (120 Hz) is written straight into Values during the preview, bypassing
        // WriteAsync and its Writes log.
        var outside = DisplayPreviewWatchdog.DisplayValue(MemoryMachine.Slow with { Frequency = 120 });
        var (result, machine, _, store) = await Preview(AssistantPreviewDecision.Cancelled, (m, _) => m.Values[Live] = outside);

        // The restore's compare then fails, so the watchdog keeps the outside mode, reports
        // ConflictRetained and leaves one journal entry that is not marked Restored.
        Assert.Equal(AssistantOutcomeStatus.ConflictRetained, Assert.Single(result.Outcomes).Status);
        Assert.Equal(outside, machine.Values[Live]);
        Assert.True(result.HasRecovery);
        Assert.NotEqual("Restored", Assert.Single(store.Load().Entries).State);
    }
}

/// <summary>The Win32 leaf of the Windows adapter, held in memory.</summary>
sealed class MemoryNative : IAssistantWindowsNative
{
    public Guid Mode = Guid.Empty;
    /// <summary>
    /// Public fields let tests set the starting modes and inspect what the adapter wrote.
    /// </summary>
    public AssistantDisplayMode Live = MemoryMachine.Slow, Saved = MemoryMachine.Slow;
    public bool? ReadAcPower() => true;
    public Guid ReadAcMode() => Mode;
    public void SetAcMode(Guid value) => Mode = value;
    /// <summary>
    /// Each inspection copies the current Live and Saved into the fixed display, so adapter reads
    /// see the latest writes.
    /// </summary>
    public IReadOnlyList<AssistantDisplayState> InspectDisplays(CancellationToken token) => [MemoryMachine.Display with { CurrentMode = Live, PersistedMode = Saved }];
    public AssistantDisplayMode ReadDisplayMode(AssistantDisplayTarget target, bool persisted = false) => persisted ? Saved : Live;
    /// <summary>
    /// Compares the mode chosen by persistOnly (Saved, or else Live) with expected and throws
    /// before changing anything. On a match, only that one mode is replaced.
    /// </summary>
    public void SetDisplayMode(AssistantDisplayTarget target, AssistantDisplayMode expected, AssistantDisplayMode value, bool persistOnly = false)
    {
        if ((persistOnly ? Saved : Live) != expected) throw new AssistantWriteNotStartedException("changed");
        if (persistOnly) Saved = value; else Live = value;
    }
}

public class WindowsAssistantSystemTests
{
    [Fact]
    public async Task WritesCompareFirstAndDisplaySettingsPickTheirMode()
    {
        // Starts at BestEfficiency, so a write that expects a different starting value fails the
        // compare.
        var native = new MemoryNative { Mode = GameAssistantActions.BestEfficiency };
        var system = new WindowsAssistantSystem(native);
        var ac = new AssistantSetting(AssistantSettingKind.PowerOverlay, "Windows/user/AC");

        await Assert.ThrowsAsync<AssistantWriteNotStartedException>(() => system.WriteAsync(ac,
            GameAssistantActions.PowerValue(Guid.Empty), GameAssistantActions.PowerValue(GameAssistantActions.BestPerformance)));
        // The failed write left the native mode untouched.
        Assert.Equal(GameAssistantActions.BestEfficiency, native.Mode);
        // Only the AC target is handled; reading the DC target throws NotSupportedException.
        await Assert.ThrowsAsync<NotSupportedException>(() => system.ReadAsync(ac with { Target = "Windows/user/DC" }));

        var saved = DisplayPreviewWatchdog.DisplaySetting(MemoryMachine.Display) with { Kind = AssistantSettingKind.DisplayRegistryMode };
        // A DisplayRegistryMode setting maps to a persist-only native write: Saved becomes Fast
        // while Live stays at Slow, and reading the setting back returns the saved mode.
        await system.WriteAsync(saved, DisplayPreviewWatchdog.DisplayValue(MemoryMachine.Slow), DisplayPreviewWatchdog.DisplayValue(MemoryMachine.Fast));
        Assert.Equal((MemoryMachine.Slow, MemoryMachine.Fast), (native.Live, native.Saved));
        Assert.Equal(DisplayPreviewWatchdog.DisplayValue(MemoryMachine.Fast), await system.ReadAsync(saved));
    }
}

public class DisplayPreviewHostTests : IDisposable
{
    // Beside the test binaries rather than in the temp folder, which may forbid running programs.
    readonly string directory = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "preview-host-" + Guid.NewGuid().ToString("N"))).FullName;
    public void Dispose() => Directory.Delete(directory, true);

    /// <summary>
    /// A stand-in for DorroTia.DisplayPreview.exe (a shell script, so Unix only): it keeps the request
    /// and its arguments, replies "armed" and "preview", then "finished" with the decision line.
    /// </summary>
    [Fact]
    public async Task BeginStartsTheHelperAndConfirmEndsIt()
    {
        // The helper is a shell script, so on Windows the test returns at once and checks nothing.
        if (OperatingSystem.IsWindows()) return;
        var helper = Path.Combine(directory, "preview.sh");
        // The script reads the request with one read, so the host must send it as a single
        // newline-terminated line. Each reply is one JSON line on standard output.
        File.WriteAllText(helper, """
            #!/bin/sh
            read request
            printf '%s\n%s\n' "$*" "$request" > "$0.seen"
            echo '{"Event":"armed","Result":{"Success":false,"Summary":"","Outcomes":[],"HasRecovery":true}}'
            echo '{"Event":"preview","Result":{"Success":true,"Summary":"","Outcomes":[],"HasRecovery":true,"PendingDisplayPreview":{"Id":"p1","ActionId":"a1","ExpiresAt":"2030-01-01T00:00:00Z","OldValue":"60","NewValue":"144"}}}'
            read decision
            printf '{"Event":"finished","Result":{"Success":true,"Summary":"%s","Outcomes":[],"HasRecovery":false}}\n' "$decision"
            """.ReplaceLineEndings("\n"));
        // The script must carry the execute bit to be started directly; this sets owner read,
        // write and execute.
        File.SetUnixFileMode(helper, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var journal = Path.Combine(directory, "recovery.json");
        var host = new DisplayPreviewHost(journal, helper);
        var value = new AssistantValue("{}", "60 Hz");

        // BeginAsync returns a result whose pending preview carries the id from the preview reply.
        var begun = await host.BeginAsync(new("p1", "a1", null, DisplayPreviewWatchdog.DisplaySetting(MemoryMachine.Display), value, value, 0, 0), CancellationToken.None);
        // The script echoes the decision line into the summary, so "confirm:p1" shows that the
        // host wrote "confirm:" followed by the preview id.
        var confirmed = await host.ConfirmAsync("p1", CancellationToken.None);

        Assert.Equal("p1", begun.PendingDisplayPreview!.Id);
        Assert.Equal((true, "confirm:p1"), (confirmed.Success, confirmed.Summary));
        var seen = File.ReadAllLines(helper + ".seen");
        // The first recorded line is the helper's argument list: --display-preview, then the
        // journal path.
        Assert.Equal("--display-preview " + journal, seen[0]);
        // The request JSON names this test process's id as ParentProcessId.
        Assert.Contains($"\"ParentProcessId\":{Environment.ProcessId}", seen[1]);
    }
}
