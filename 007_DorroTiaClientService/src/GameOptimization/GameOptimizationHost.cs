/*
 * Runs a background service that lets one caller process per user SID and session own game
 * optimization, applying resource policies through a UnifiedGameOptimization controller and
 * keeping GameResourceCoordinator recovery journals for owners whose changes are not yet undone.
 * RequestAsync, PulseAsync and ShutdownAsync each hold a single semaphore while they touch the
 * shared owner, recovery and unreadable-journal maps. ExecuteAsync pulses once a second to tick
 * owners, retire exited ones and replay pending recoveries. Stopping runs one shared shutdown that
 * retries with backoff until every owner is retired and every journal recovered.
 */
using Microsoft.Extensions.Hosting;
using DorroTia.Client.Contracts;
using DorroTia.Client.Service.GameRecognition;
using System.Diagnostics;
using System.Text.Json;

namespace DorroTia.Client.Service.GameOptimization;

internal sealed class GameOptimizationHost : BackgroundService
{
    /// <summary>
    /// Per-key record holding the owning caller process, the retained pin that tracks its lifetime,
    /// and the controller that applies and undoes optimizations for it.
    /// </summary>
    private sealed class Owner(PipeProcessInstance process, IPipeProcessPin pin, UnifiedGameOptimization controller)
    {
        internal readonly PipeProcessInstance Process = process;
        internal readonly IPipeProcessPin Pin = pin;
        internal readonly UnifiedGameOptimization Controller = controller;
        /// <summary>
        /// Exit subscription from the pin; disposed in Retire before the pin itself is released.
        /// </summary>
        internal IAsyncDisposable? Watch;
        /// <summary>
        /// Set from the exit-watch callback outside the semaphore, so it is volatile and checked
        /// alongside the pin state.
        /// </summary>
        internal volatile bool Exited;
        internal bool Enabled;
        internal string? Error;
        /// <summary>
        /// Last report list projected into actions; compared by reference to decide whether the
        /// projection is stale.
        /// </summary>
        private IReadOnlyList<ResourceActionReport>? actionSource;
        private IReadOnlyList<GameOptimizationAction> actions = [];

        internal IReadOnlyList<GameOptimizationAction> Actions
        {
            get
            {
                // Rebuilds the cached action list only when the controller hands back a different
                // list instance, otherwise returns the previous projection.
                var source = Controller.Reports;
                if (!ReferenceEquals(source, actionSource))
                {
                    // Keeps only the text after the last backslash of the image path, so
                    // "C:\Games\x.exe" becomes "x.exe".
                    actions = Array.AsReadOnly(source.Select(r => new GameOptimizationAction(
                        r.Process.Pid,
                        r.Process.BirthUtcTicks,
                        r.Process.ImagePath.Split('\\').Last(),
                        r.Kind.ToString(),
                        r.State)).ToArray());
                    actionSource = source;
                }
                return actions;
            }
        }

        /// <summary>
        /// Stays Disabled until an enable succeeds, then holds a copy of the applied configuration
        /// for change detection.
        /// </summary>
        internal GameOptimizationConfiguration Configuration = GameOptimizationConfiguration.Disabled;
    }
    private GameSessionStore session;
    private IProcessResourceAdapter adapter;
    private IOptimizationRecoveryDirectory journals;
    private ServiceFullCatalogRecognition fullCatalog;
    /// <summary>
    /// Count of one: every method that reads or changes the maps below waits on it first.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Live owners keyed by user SID and session.
    /// </summary>
    private readonly Dictionary<OptimizationOwner, Owner> owners = [];
    /// <summary>
    /// Coordinators whose journals still hold changes to undo and that no live owner holds.
    /// </summary>
    private readonly Dictionary<OptimizationOwner, GameResourceCoordinator> recoveries = [];
    /// <summary>
    /// Keys whose journal could not be opened; each is retried on the owner's next request and
    /// during shutdown.
    /// </summary>
    private readonly HashSet<OptimizationOwner> unreadable = [];
    /// <summary>
    /// Set once by ShutdownAsync and never cleared; afterwards requests throw and pulses do
    /// nothing.
    /// </summary>
    private bool stopping;
    /// <summary>
    /// Cleared again when the journal directory scan fails, so the next call rescans.
    /// </summary>
    private bool recoveryLoaded;
    private string? recoveryError;
    private readonly object shutdownGate = new();
    /// <summary>
    /// The single shutdown task; guarded by shutdownGate so concurrent callers share it.
    /// </summary>
    private Task? cleanShutdown;

    public GameOptimizationHost(GameSessionStore sessions, IProcessResourceAdapter adapter, IOptimizationRecoveryDirectory journals, ServiceFullCatalogRecognition? fullCatalog = null)
    {
        session = sessions;
        this.adapter = adapter;
        this.journals = journals;
        this.fullCatalog = fullCatalog!;
    }

    internal async Task<GameOptimizationStatus> RequestAsync(
        GameOptimizationConfiguration? configuration,
        PipeCallerIdentity caller,
        CancellationToken token)
    {
        // The session id is later cast to int for the owner key, so values above int.MaxValue are
        // rejected with the other scope failures.
        if (!caller.HasValidTokenScope
            || !caller.TryGetProcess(out var process)
            || process.SessionId > int.MaxValue)
        {
            throw new InvalidDataException("CALLER_SCOPE_UNAVAILABLE");
        }
        await gate.WaitAsync(token);
        try
        {
            if (stopping)
            {
                throw new InvalidOperationException("OPTIMIZATION_STOPPING");
            }
            LoadRecovery();
            var key = new OptimizationOwner(process.UserSid, (int)process.SessionId);
            // A journal that failed to open earlier is retried here; if it still fails the caller
            // gets Off with an error and nothing else runs.
            if (unreadable.Contains(key))
            {
                try { recoveries[key] = new GameResourceCoordinator(key, adapter, journals.For(key)); unreadable.Remove(key); }
                catch (Exception error) when (JournalFailure(error))
                { ServiceRuntimeLog.Error($"{nameof(GameOptimizationHost)} operation failed", error, nameof(RequestAsync)); return GameOptimizationStatus.Off with { Error = "RECOVERY_JOURNAL_UNREADABLE" }; }
            }
            // Pending undo work for this key is replayed before any new optimization; a
            // coordinator with nothing left is dropped.
            if (recoveries.TryGetValue(key, out var recovery))
            {
                recovery.Recover();
                if (recovery.PendingRecoveryCount == 0)
                {
                    recoveries.Remove(key);
                }
            }
            // Another process already owns this key: it is refused while that process is alive,
            // and retired to free the key once it has exited.
            if (owners.TryGetValue(key, out var current) && current.Process != process)
            {
                if (!current.Exited && current.Pin.ReadState() != PipeProcessState.Exited)
                {
                    return new GameOptimizationStatus(false, 0, 0, 0, [],
                        "OPTIMIZATION_OPEN_IN_ANOTHER_WINDOW");
                }
                await Retire(key, current);
                current = null;
            }
            if (current is null)
            {
                // Without an owner and without a request to enable, nothing is created; the reply
                // carries the pending recovery count and any directory scan error.
                if (configuration?.Enabled != true)
                {
                    return GameOptimizationStatus.Off with
                    {
                        PendingRecovery = recoveries.GetValueOrDefault(key)?.PendingRecoveryCount ?? 0,
                        Error = recoveryError,
                    };
                }
                // Reuses the coordinator already in recoveries, so a new owner continues the same
                // journal instead of opening it again.
                var coordinator = recoveries.GetValueOrDefault(key)
                    ?? new GameResourceCoordinator(key, adapter, journals.For(key));
                coordinator.Recover();
                // Still pending work stays in recoveries while the owner is built, so a failure in
                // pin retention or watch setup leaves it there; it is removed once the owner is
                // stored.
                if (coordinator.PendingRecoveryCount != 0)
                {
                    recoveries[key] = coordinator;
                }
                var pin = caller.ProcessPin.Retain();
                current = new Owner(process, pin,
                    new UnifiedGameOptimization(session, coordinator, fullCatalog));
                var entry = current;
                // If the exit watch cannot be registered, the pin and controller are released
                // before rethrowing so nothing leaks.
                try { entry.Watch = pin.WatchExit(() => entry.Exited = true); }
                catch { pin.Dispose(); entry.Controller.Dispose(); throw; }
                owners[key] = entry;
                recoveries.Remove(key);
            }
            // Any state other than Alive retires the owner here, and the reply reports how many
            // undo steps remain pending.
            if (current.Exited || current.Pin.ReadState() != PipeProcessState.Alive)
            {
                await Retire(key, current);
                return GameOptimizationStatus.Off with
                {
                    PendingRecovery = current.Controller.PendingRecoveryCount,
                };
            }
            if (configuration is not null)
            {
                if (configuration.Enabled)
                {
                    // Enable is only reapplied when the owner is disabled or the configuration
                    // differs, so repeated identical requests leave applied policies untouched.
                    if (!current.Enabled || !Equivalent(configuration, current.Configuration))
                    {
                        try
                        {
                            current.Controller.Enable(configuration.Selections,
                                new GameResourcePolicy(configuration.CpuPriority,
                                    configuration.ExecutionQos, configuration.CpuAffinity));
                        }
                        catch
                        {
                            current.Enabled = false;
                            current.Controller.Disable();
                            throw;
                        }
                        // Selections are copied into a new collection so later changes to the
                        // caller's list do not alter the stored configuration.
                        current.Configuration = configuration with
                        {
                            Selections = [.. configuration.Selections]
                        };
                        current.Enabled = true;
                        current.Error = null;
                    }
                }
                else
                {
                    current.Enabled = false;
                    current.Controller.Disable();
                }
            }
            // The process may exit while Enable runs; it is checked again so the key is freed now
            // rather than on the next pulse.
            if (current.Exited || current.Pin.ReadState() == PipeProcessState.Exited)
            {
                await Retire(key, current);
            }
            return Status(current);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Compares the serialized JSON byte by byte, so any field difference counts as a change.
    /// </summary>
    private static bool Equivalent(GameOptimizationConfiguration a, GameOptimizationConfiguration b) =>
        LocalIpcJson.Serialize(a).AsSpan().SequenceEqual(LocalIpcJson.Serialize(b));

    /// <summary>
    /// Selection count is reported only while enabled; running sessions are counted across all
    /// controller sessions whose state is "Running".
    /// </summary>
    private static GameOptimizationStatus Status(Owner owner) => new(owner.Enabled,
        owner.Enabled ? owner.Configuration.Selections.Count : 0,
        owner.Controller.Sessions.SelectMany(s => s.Sessions).Count(s => s.State == "Running"),
        owner.Controller.UnresolvedRecoveryCount, owner.Actions, owner.Error);

    /// <summary>
    /// Scans the journal directory once per successful load, adding coordinators for keys that have
    /// neither an owner nor a coordinator yet.
    /// </summary>
    private void LoadRecovery()
    {
        if (recoveryLoaded)
        {
            return;
        }
        recoveryLoaded = true;
        try
        {
            foreach (var (key, store) in journals.Pending())
            {
                if (!owners.ContainsKey(key) && !recoveries.ContainsKey(key))
                {
                    // A single bad journal only marks its key unreadable; the scan continues with
                    // the other keys.
                    try { recoveries[key] = new GameResourceCoordinator(key, adapter, store); }
                    catch (Exception error) when (JournalFailure(error)) { unreadable.Add(key); ServiceRuntimeLog.Error("OPTIMIZATION_RECOVERY_JOURNAL_UNREADABLE: " + error?.ToString(), null, nameof(LoadRecovery)); }
                }
            }
            recoveryError = null;
        }
        catch (Exception error) when (JournalFailure(error))
        {
            // A directory-level failure is surfaced through status replies, and the load is
            // retried on the next call.
            recoveryError = "RECOVERY_JOURNAL_UNREADABLE";
            recoveryLoaded = false;
            ServiceRuntimeLog.Error("OPTIMIZATION_RECOVERY_DIRECTORY_UNREADABLE: " + error?.ToString(), null, nameof(LoadRecovery));
        }
    }

    /// <summary>
    /// Replays pending recoveries, then for each owner retires it if exited, skips it if its
    /// identity is not yet Alive, and otherwise ticks it when enabled or retries its undo work when
    /// disabled.
    /// </summary>
    internal async Task PulseAsync(CancellationToken token = default)
    {
        await gate.WaitAsync(token);
        try
        {
            if (stopping)
            {
                return;
            }
            LoadRecovery();
            // Iterates snapshots because entries are removed from the dictionaries during the
            // loop.
            foreach (var pair in recoveries.ToArray())
            {
                pair.Value.Recover();
                if (pair.Value.PendingRecoveryCount == 0)
                {
                    recoveries.Remove(pair.Key);
                }
            }
            foreach (var pair in owners.ToArray())
            {
                var owner = pair.Value;
                try
                {
                    if (stopping || owner.Exited || owner.Pin.ReadState() == PipeProcessState.Exited)
                    {
                        await Retire(pair.Key, owner);
                        continue;
                    }
                    if (owner.Pin.ReadState() != PipeProcessState.Alive)
                    {
                        continue; // identity race; retry on the next pulse
                    }
                    if (owner.Enabled)
                    {
                        owner.Controller.Tick();
                    }
                    else
                    {
                        owner.Controller.RetryRecovery();
                    }
                    // A successful pass clears an earlier observation error; a failed one sets it
                    // and the loop moves on to the next owner.
                    owner.Error = null;
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or System.ComponentModel.Win32Exception or JsonException)
                {
                    ServiceRuntimeLog.Error($"{nameof(GameOptimizationHost)} operation failed", error, nameof(PulseAsync));
                    owner.Error = "OPTIMIZATION_OBSERVATION_UNAVAILABLE";
                }
            }
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Disables the controller, drops the exit watch, releases the pin and disposes the controller;
    /// if undo work remains, its coordinator moves to recoveries so the journal survives the owner.
    /// An exception leaves the owner in the map.
    /// </summary>
    private async Task Retire(OptimizationOwner key, Owner owner)
    {
        owner.Enabled = false;
        owner.Controller.Disable();
        if (owner.Watch is not null)
        {
            await owner.Watch.DisposeAsync();
        }
        owner.Pin.Dispose();
        owner.Controller.Dispose();
        if (owner.Controller.PendingRecoveryCount > 0)
        {
            recoveries[key] = owner.Controller.Resources;
        }
        owners.Remove(key);
    }

    /// <summary>
    /// Pulses once at start and then once a second until the stopping token is cancelled, which
    /// ends the loop quietly.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await PulseAsync(stoppingToken);
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                await PulseAsync(stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Returns true only when no owners, pending recoveries, unreadable journals or directory
    /// errors remain. Waits without a token so it always gets the semaphore.
    /// </summary>
    internal async Task<bool> ShutdownAsync()
    {
        await gate.WaitAsync();
        try
        {
            // Set first so no request or pulse can add or change work while owners are retired.
            stopping = true;
            LoadRecovery();
            foreach (var key in unreadable.ToArray())
            {
                try { recoveries[key] = new GameResourceCoordinator(key, adapter, journals.For(key)); unreadable.Remove(key); }
                catch (Exception error) when (JournalFailure(error)) { ServiceRuntimeLog.Error("OPTIMIZATION_RECOVERY_JOURNAL_UNREADABLE: " + error?.ToString(), null, nameof(ShutdownAsync)); }
            }
            foreach (var pair in owners.ToArray())
            {
                // A failed retire leaves the owner in place, marks it RECOVERY_PENDING and makes
                // this pass return false.
                try { await Retire(pair.Key, pair.Value); }
                catch (Exception error) when (OperationalFailure(error)) { pair.Value.Error = "RECOVERY_PENDING"; ServiceRuntimeLog.Error("OPTIMIZATION_OWNER_CLEANUP_PENDING: " + error?.ToString(), null, nameof(ShutdownAsync)); }
            }
            foreach (var pair in recoveries.ToArray())
            {
                pair.Value.Recover();
                if (pair.Value.PendingRecoveryCount == 0)
                {
                    recoveries.Remove(pair.Key);
                }
                else
                {
                    // Logs each remaining report as kind and state for undo work that could not be
                    // replayed in this pass.
                    ServiceRuntimeLog.Error("OPTIMIZATION_RESOURCE_RECOVERY_PENDING: " +
                        string.Join(", ", pair.Value.Reports.Select(report => report.Kind + ":" +
                            report.State)), null, nameof(ShutdownAsync));
                }
            }
            return owners.Count == 0 && recoveries.Count == 0
                && unreadable.Count == 0 && recoveryError is null;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// One observable service-exit action: clean restoration or a durable recovery
    /// journal for every accepted lease. It runs once; the service cannot exit first.
    /// </summary>
    internal Task ShutdownUntilCleanAsync()
    {
        // The lock makes sure only the first caller starts the shutdown loop; later callers get
        // the same task.
        lock (shutdownGate)
        {
            return cleanShutdown ??= ShutdownUntilCleanCoreAsync();
        }
    }

    private async Task ShutdownUntilCleanCoreAsync()
    {
        // Yields so the loop runs after the task is returned, not synchronously inside the lock.
        await Task.Yield();
        var failures = 0;
        while (true)
        {
            try { if (await ShutdownAsync().ConfigureAwait(false)) { break; } }
            catch (Exception error) when (OperationalFailure(error)) { ServiceRuntimeLog.Error("OPTIMIZATION_SHUTDOWN_FAILED", error, nameof(ShutdownUntilCleanCoreAsync)); }
            ServiceRuntimeLog.Error("SERVICE_EXIT_WAITING_FOR_OPTIMIZATION: restoration or recovery journal cleanup is pending.", null, nameof(ShutdownUntilCleanCoreAsync));
            // Backoff is 1, 2, 4, 8, 16 seconds, then stays at 32 because failures is capped at 5.
            await Task.Delay(TimeSpan.FromSeconds(1 << failures)).ConfigureAwait(false);
            failures = Math.Min(failures + 1, 5);
        }
    }

    public override async Task StopAsync(CancellationToken token)
    {
        // The finally runs the clean shutdown even if the base stop throws or its token fires, and
        // it waits with no token until shutdown is clean.
        try { await base.StopAsync(token); }
        finally { await ShutdownUntilCleanAsync(); }
    }

    /// <summary>
    /// Exceptions treated as recoverable; a failed shutdown pass is logged and retried instead of
    /// ending the loop.
    /// </summary>
    static bool OperationalFailure(Exception e) => e is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or System.ComponentModel.Win32Exception or JsonException;
    /// <summary>
    /// Exceptions that mark a journal or the journal directory unreadable, as opposed to other
    /// failures, which propagate.
    /// </summary>
    static bool JournalFailure(Exception e) => e is InvalidDataException or IOException or UnauthorizedAccessException or JsonException or ArgumentException;
}
