/*
 * Owns one numbered data-plane generation and drives its start, its authority wake-ups and its
 * ordered teardown. The constructor rejects any component whose generation number differs from its
 * own, and wires the flow and translation retirement events. Start re-checks the socket-authority
 * predicate, launches the wake and watchdog workers, starts the outer UDP actor and then the
 * network receive loop, and rolls all of it back if any step fails. Authority wake-ups are
 * deduplicated into a queue and resolved one at a time by a background worker. StopAsync runs a
 * single teardown shared by every caller, runs every stage even after one fails, and reports the
 * failures together at the end.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using System.Threading;

namespace DorroTia.Client.Service.Traffic;

/// <summary>
/// Coordinates the individual components of one generation.
/// <para><b>Authority-gated receive ordering.</b> The NETWORK receive loop
/// starts only after the wake and watchdog workers and the outer UDP actor are
/// running AND the caller's <c>tcpSocketAuthorityReady</c> predicate returns
/// <c>true</c>.</para>
/// </summary>
internal sealed class DataPlaneGeneration : IDataPlaneGeneration, IAuthorityWakeSink, IDisposable, IAsyncDisposable {
    /// <summary>
    /// Start is accepted only from Created. A failed Start leaves Faulted. StopAsync moves any
    /// state to Stopping, and only a teardown with no failed stage reaches Stopped.
    /// </summary>
    private enum LifecycleState {
        Created = 0,
        Started = 1,
        Stopping = 2,
        Stopped = 3,
        Faulted = 4
    }

    private readonly long _dataPlaneGeneration;
    private readonly FlowAuthorityTable _flowAuthorityTable;
    private readonly PacketAdmissionController _admissionController;
    private readonly TranslationTable _translationTable;
    private readonly WinDivertInjectionContextTable _contextTable;
    private readonly BoringTunHost _boringTunHost;
    private readonly OuterUdpActor _actor;
    private readonly WinDivertNetworkAdapter _adapter;
    private readonly WinDivertNetworkHost _networkHost;
    private readonly DorroTia.Client.Service.Runtime.BoringTunTunnel _tunnel;
    private readonly IWatchdogScheduler _watchdogScheduler;
    /// <summary>
    /// When true, Start skips _actor.Start() but still logs the actor as started. Rollback and
    /// teardown still stop the actor either way.
    /// </summary>
    private readonly bool _actorAlreadyStarted;

    private readonly object _lifecycleLock = new();
    private readonly object _wakeLock = new();
    /// <summary>
    /// The set and the queue below are changed only under _wakeLock. The set deduplicates and the
    /// queue keeps arrival order. A tuple leaves the set only after the worker has finished
    /// resolving it, so a notification during resolution is absorbed rather than queued again.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<OriginalPacketTuple> _queuedWakeTuples = new();
    private readonly System.Collections.Generic.Queue<OriginalPacketTuple> _wakeOrder = new();
    /// <summary>
    /// Released once per enqueued tuple, so its count tracks the queue length for the worker.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim _wakeSignal = new(0);
    private readonly System.Threading.CancellationTokenSource _wakeCts = new();
    private readonly System.Threading.CancellationTokenSource _watchdogCts = new();

    private LifecycleState _state = LifecycleState.Created;
    private System.Threading.Tasks.Task? _stopTask;
    private System.Func<bool>? _tcpSocketAuthorityReady;
    private System.Threading.Tasks.Task? _wakeProcessorTask;
    /// <summary>
    /// A flag that is 0 while wake-ups are admitted and 1 once closed. Nothing in this class resets
    /// it to 0.
    /// </summary>
    private int _wakeAdmissionClosed;
    private System.Threading.Tasks.Task? _watchdogTask;
    /// <summary>
    /// This flag and _tunnelDisposed are claimed with Interlocked.Exchange, so the scheduler and
    /// the tunnel are each disposed at most once, even though both RollbackStart and
    /// StopDataPlaneAsync reach for the scheduler.
    /// </summary>
    private int _watchdogDisposed;
    private int _tunnelDisposed;

    long IAuthorityWakeSink.DataPlaneGeneration => _dataPlaneGeneration;

    public FlowAuthorityTable FlowAuthorityTable => _flowAuthorityTable;

    public WinDivertNetworkAdapter NetworkAdapter => _adapter;

    public DorroTia.Client.Service.Runtime.BoringTunTunnel Tunnel => _tunnel;
    public bool AuthenticatedReturnObserved => _actor.AuthenticatedReturnObserved;
    public bool EntryConnectionConfirmed => _boringTunHost.EntryConnectionConfirmed;
    /// <summary>Age of the outstanding handshake probe, or <c>null</c>
    /// when no probe is unanswered.</summary>
    public TimeSpan? UnansweredProbeAge => _boringTunHost.UnansweredProbeAge;

    internal System.Threading.Tasks.Task<byte[]> ExchangeDirectedDnsAsync(
        System.Net.IPAddress resolver,
        byte[] query,
        System.Threading.CancellationToken token)
        => _actor.ExchangeDirectedDnsAsync(resolver, query, token);

    internal System.Threading.Tasks.Task SendSessionStopAsync(string sessionId, System.Threading.CancellationToken token)
        => _actor.SendSessionStopAsync(sessionId, token);
    public bool ProcessPacketCommitted => _actor.Host.ProcessPacketCommitted;
    public bool ProcessReturnObserved => _actor.ProcessReturnObserved;

    public bool IsStarted {
        get { lock (_lifecycleLock) { return _state == LifecycleState.Started; } }
    }
    public bool IsStopped {
        get { lock (_lifecycleLock) { return _state == LifecycleState.Stopped; } }
    }

    public DataPlaneGeneration(
        long dataPlaneGeneration,
        FlowAuthorityTable flowAuthorityTable,
        PacketAdmissionController admissionController,
        TranslationTable translationTable,
        WinDivertInjectionContextTable contextTable,
        BoringTunHost boringTunHost,
        OuterUdpActor actor,
        WinDivertNetworkAdapter adapter,
        WinDivertNetworkHost networkHost,
        DorroTia.Client.Service.Runtime.BoringTunTunnel tunnel,
        IWatchdogScheduler? watchdogScheduler = null,
        bool actorAlreadyStarted = false) {
        // Zero and negative numbers are rejected, for example a generation of 0.
        if (dataPlaneGeneration <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(dataPlaneGeneration), "Data plane generation must be positive.");
        }

        _dataPlaneGeneration = dataPlaneGeneration;
        _flowAuthorityTable = flowAuthorityTable ?? throw new ArgumentNullException(nameof(flowAuthorityTable));
        _admissionController = admissionController ?? throw new ArgumentNullException(nameof(admissionController));
        _translationTable = translationTable ?? throw new ArgumentNullException(nameof(translationTable));
        _contextTable = contextTable ?? throw new ArgumentNullException(nameof(contextTable));
        _boringTunHost = boringTunHost ?? throw new ArgumentNullException(nameof(boringTunHost));
        _actor = actor ?? throw new ArgumentNullException(nameof(actor));
        _adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
        _networkHost = networkHost ?? throw new ArgumentNullException(nameof(networkHost));
        _tunnel = tunnel ?? throw new ArgumentNullException(nameof(tunnel));
        _watchdogScheduler = watchdogScheduler ?? new PeriodicWatchdogScheduler();
        _actorAlreadyStarted = actorAlreadyStarted;

        // Validate generation consistency across all owned objects.
        if (_flowAuthorityTable.DataPlaneGeneration != dataPlaneGeneration ||
            _admissionController.DataPlaneGeneration != dataPlaneGeneration ||
            _translationTable.DataPlaneGeneration != dataPlaneGeneration ||
            _boringTunHost.DataPlaneGeneration != dataPlaneGeneration ||
            _actor.Host.DataPlaneGeneration != dataPlaneGeneration ||
            _adapter.DataPlaneGeneration != dataPlaneGeneration ||
            _networkHost.DataPlaneGeneration != dataPlaneGeneration) {
            throw new InvalidOperationException($"Generation mismatch in DataPlaneGeneration: expected {dataPlaneGeneration}.");
        }

        // These handlers are detached only at the end of a teardown in which no stage failed.
        _translationTable.FlowAuthority = _flowAuthorityTable;
        _flowAuthorityTable.FlowRetired += RetireFlow;
        _translationTable.MappingRetired += RetireInjectionContext;
    }

    private void RetireFlow(ConnectionIdentity identity)
        => _translationTable.ReleaseFlowOwner(identity);

    private void RetireInjectionContext(ConnectionIdentity identity)
        => _contextTable.Retire(identity);

    /// <summary>
    /// Everything runs under _lifecycleLock. A failed readiness check leaves nothing running, so it
    /// only faults the state. A failure after the workers are launched goes through RollbackStart.
    /// </summary>
    public void Start(Func<bool> tcpSocketAuthorityReady) {
        ArgumentNullException.ThrowIfNull(tcpSocketAuthorityReady);

        lock (_lifecycleLock) {
            if (_state != LifecycleState.Created) {
                throw new InvalidOperationException($"Cannot start generation in state {_state}. Duplicate or post-stop start is rejected.");
            }

            _tcpSocketAuthorityReady = tcpSocketAuthorityReady;

            bool ready;
            try {
                ready = tcpSocketAuthorityReady.Invoke();
            } catch (Exception ex) {
                ServiceRuntimeLog.Error($"TUNNEL_DATA_PLANE_START_FAILED generation={_dataPlaneGeneration} stage=SOCKET_AUTHORITY_RECHECK code=THREW", ex);
                // Closing wake admission here means a Faulted generation accepts no wake-ups even
                // though no worker was started.
                Volatile.Write(ref _wakeAdmissionClosed, 1);
                _state = LifecycleState.Faulted;
                throw;
            }

            if (ready != true) {
                ServiceRuntimeLog.Info($"TUNNEL_DATA_PLANE_START_FAILED generation={_dataPlaneGeneration} stage=SOCKET_AUTHORITY_RECHECK code=NOT_READY");
                Volatile.Write(ref _wakeAdmissionClosed, 1);
                _state = LifecycleState.Faulted;
                throw new InvalidOperationException("TCP socket authority is not ready. data plane NETWORK receive admission rejected.");
            }

            ServiceRuntimeLog.Info($"TUNNEL_DATA_PLANE_SOCKET_AUTHORITY_READY generation={_dataPlaneGeneration}");

            try {
                // The workers run before the actor and the receive loop, which matches the class
                // rule that NETWORK receive starts only after the workers and the actor are
                // running.
                _wakeProcessorTask = Task.Run(ProcessAuthorityWakesAsync);
                _watchdogTask = Task.Run(WatchdogLoopAsync);

                try {
                    if (!_actorAlreadyStarted) {
                        _actor.Start();
                    }
                    ServiceRuntimeLog.Info($"TUNNEL_OUTER_UDP_ACTOR_STARTED generation={_dataPlaneGeneration}");
                } catch (Exception ex) {
                    ServiceRuntimeLog.Error($"TUNNEL_DATA_PLANE_START_FAILED generation={_dataPlaneGeneration} stage=OUTER_UDP_ACTOR_START code=FAILED", ex);
                    throw;
                }

                try {
                    // The receive loop gets the same readiness predicate that was just checked,
                    // the actor's stop token, and a callback into the flow authority table for
                    // capture start.
                    _networkHost.StartReceiving(
                        _adapter.ProcessCapturedPacketAsync,
                        tcpSocketAuthorityReady,
                        _actor.StopToken,
                        () => _flowAuthorityTable.BeginPacketCapture());
                } catch (Exception ex) {
                    ServiceRuntimeLog.Error($"TUNNEL_DATA_PLANE_START_FAILED generation={_dataPlaneGeneration} stage=NETWORK_HOST_START code=FAILED", ex);
                    throw;
                }
                ServiceRuntimeLog.Info($"TUNNEL_NETWORK_OPEN generation={_dataPlaneGeneration}");

                // Started is set only after the workers, the actor and the receive loop have all
                // started without throwing.
                _state = LifecycleState.Started;
            } catch {
                // The original exception is rethrown after the rollback. Errors raised during the
                // rollback itself are swallowed there.
                _state = LifecycleState.Faulted;
                RollbackStart();
                throw;
            }
        }
    }

    /// <summary>
    /// Blocks synchronously because it runs inside Start under _lifecycleLock. Each wait swallows
    /// its own error so that later steps still run. The wake worker and the watchdog are awaited
    /// before the scheduler is disposed, and the actor is stopped before the network handle is
    /// closed. The tunnel and the tables are left untouched.
    /// </summary>
    private void RollbackStart() {
        Volatile.Write(ref _wakeAdmissionClosed, 1);
        _actor.BeginStop();
        _wakeCts.Cancel();
        _watchdogCts.Cancel();
        if (_wakeProcessorTask != null) {
            try {
                _wakeProcessorTask.GetAwaiter().GetResult();
            } catch {
            }
        }
        if (_watchdogTask != null) {
            try {
                _watchdogTask.GetAwaiter().GetResult();
            } catch {
            }
        }
        if (Interlocked.Exchange(ref _watchdogDisposed, 1) == 0) {
            try {
                _watchdogScheduler.DisposeAsync().AsTask().GetAwaiter().GetResult();
            } catch {
            }
        }
        try {
            _actor.StopAsync().AsTask().GetAwaiter().GetResult();
        } catch {
        }
        try {
            _networkHost.CloseHandleAsync().GetAwaiter().GetResult();
        } catch {
        }
    }

    /// <summary>
    /// Returns false only when admission is closed. It returns true both when the tuple is newly
    /// queued and when it is already pending.
    /// </summary>
    public bool TryNotifyAuthorityChanged(in OriginalPacketTuple tuple) {
        // Once teardown has begun, no new wake-up is admitted.
        if (Volatile.Read(in _wakeAdmissionClosed) != 0) {
            return false;
        }

        // Dispatcher thread: remember the tuple and return immediately.
        // Deduplicate so a retry burst is one pending wake per tuple.
        lock (_wakeLock) {
            // Re-check under the same lock the drain takes, so no enqueue can
            // interleave with the drain once admission is closed.
            if (Volatile.Read(in _wakeAdmissionClosed) != 0) {
                return false;
            }
            // The tuple is still queued or still being resolved, so a second wake for it would be
            // redundant.
            if (_queuedWakeTuples.Contains(tuple)) {
                return true;
            }
            _queuedWakeTuples.Add(tuple);
            _wakeOrder.Enqueue(tuple);
            _wakeSignal.Release();
            return true;
        }
    }

    /// <summary>
    /// Resolves queued tuples one at a time until _wakeCts is cancelled or a failure poisons the
    /// host. Returning on a failure ends the worker for good, and any later tuples wait for
    /// DrainRemainingWakesAsync.
    /// </summary>
    private async Task ProcessAuthorityWakesAsync() {
        try {
            while (true) {
                await _wakeSignal.WaitAsync(_wakeCts.Token).ConfigureAwait(false);

                OriginalPacketTuple tuple;
                lock (_wakeLock) {
                    // Guards against a signal that finds no queued tuple, without ending the loop.
                    if (_wakeOrder.Count == 0) {
                        continue;
                    }
                    tuple = _wakeOrder.Dequeue();
                }

                try {
                    bool ready = false;
                    try {
                        // Readiness is sampled again for each wake, and the result is passed to
                        // the adapter. A throwing predicate poisons the host instead of resolving
                        // the wake.
                        ready = _tcpSocketAuthorityReady != null && _tcpSocketAuthorityReady();
                    } catch (Exception ex) {
                        _boringTunHost.PoisonFromOuterTransport("SocketReadinessException:" + ex.GetType().Name);
                        return;
                    }

                    try {
                        await _adapter.ResolvePendingAuthorityAsync(tuple, ready, _wakeCts.Token).ConfigureAwait(false);
                    } catch (OperationCanceledException) when (_wakeCts.IsCancellationRequested) {
                        return;
                    } catch (Exception ex) {
                        _boringTunHost.PoisonFromOuterTransport("WakeWorkerException:" + ex.GetType().Name);
                        return;
                    }
                } finally {
                    // Runs even on early return, so a later notification for the same tuple can be
                    // queued again.
                    lock (_wakeLock) {
                        _queuedWakeTuples.Remove(tuple);
                    }
                }
            }
        } catch (OperationCanceledException) {
            // Normal shutdown.
        } catch (Exception ex) {
            _boringTunHost.PoisonFromOuterTransport("WakeWorkerFatalException:" + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Runs during teardown after the worker has stopped. It resolves the leftover tuples without a
    /// cancellation token. The first failure poisons the host and stops the drain, and
    /// StopDataPlaneAsync then clears whatever is left.
    /// </summary>
    private async Task DrainRemainingWakesAsync() {
        while (true) {
            OriginalPacketTuple tuple;
            lock (_wakeLock) {
                if (_wakeOrder.Count == 0) break;
                tuple = _wakeOrder.Dequeue();
            }
            try {
                bool ready = false;
                try {
                    ready = _tcpSocketAuthorityReady != null && _tcpSocketAuthorityReady();
                } catch (Exception ex) {
                    _boringTunHost.PoisonFromOuterTransport("SocketReadinessException:" + ex.GetType().Name);
                    break;
                }
                try {
                    await _adapter.ResolvePendingAuthorityAsync(tuple, ready, CancellationToken.None).ConfigureAwait(false);
                } catch (Exception ex) {
                    _boringTunHost.PoisonFromOuterTransport("WakeWorkerException:" + ex.GetType().Name);
                    break;
                }
            } finally {
                lock (_wakeLock) {
                    _queuedWakeTuples.Remove(tuple);
                }
            }
        }
    }

    /// <summary>
    /// Runs two loops that share _watchdogCts. The tick loop expires due packets on each tick. The
    /// maintenance task prunes the translation and context tables whenever it is signalled. A
    /// failure in either loop poisons the host and cancels the token, which ends both loops.
    /// </summary>
    private async Task WatchdogLoopAsync() {
        // Cleanup maintenance (prune/stale) is decoupled from packet expiry so
        // expiry never waits behind a concurrent translation-table scan.
        using var maintenanceSignal = new SemaphoreSlim(0, 1);
        var maintenance = Task.Run(async () => {
            try {
                while (true) {
                    await maintenanceSignal.WaitAsync(_watchdogCts.Token).ConfigureAwait(false);
                    _translationTable.Prune();
                    _contextTable.PruneStale(_translationTable);
                }
            } catch (OperationCanceledException) when (_watchdogCts.IsCancellationRequested) {
            } catch (Exception ex) {
                _boringTunHost.PoisonFromOuterTransport("WatchdogException:" + ex.GetType().Name);
                _watchdogCts.Cancel();
            }
        });

        try {
            while (await _watchdogScheduler.WaitForNextTickAsync(_watchdogCts.Token).ConfigureAwait(false)) {
                try {
                    // Only this loop releases the semaphore. Checking the count first avoids a
                    // SemaphoreFullException when a request is already pending.
                    if (maintenanceSignal.CurrentCount == 0) {
                        maintenanceSignal.Release();
                    }
                    await _adapter.ExpireDueAsync(_watchdogCts.Token).ConfigureAwait(false);
                } catch (OperationCanceledException) when (_watchdogCts.IsCancellationRequested) {
                    break;
                } catch (Exception ex) {
                    _boringTunHost.PoisonFromOuterTransport("WatchdogException:" + ex.GetType().Name);
                    break;
                }
            }
        } catch (OperationCanceledException) {
        } catch (Exception ex) {
            _boringTunHost.PoisonFromOuterTransport("WatchdogFatalException:" + ex.GetType().Name);
        } finally {
            // The finally awaits the maintenance task before the using declaration disposes the
            // semaphore that the task waits on.
            _watchdogCts.Cancel();
            try {
                await maintenance.ConfigureAwait(false);
            } catch {
            }
        }
    }

    /// <summary>
    /// Allowed only from Started. It closes every admission point and marks the adapter to keep
    /// authority on close. It then awaits the actor stop outside the lock. _state is not changed,
    /// so the generation still reports Started.
    /// </summary>
    public async Task PauseForRecoveryAsync() {
        lock (_lifecycleLock) {
            if (_state != LifecycleState.Started) {
                throw new InvalidOperationException("Data plane is not repairable.");
            }
            _adapter.PreserveAuthorityOnClose = true;
            _admissionController.CloseAdmission();
            _boringTunHost.CloseOutboundAdmission();
            _actor.ClosePathChangeAdmission();
            _actor.BeginStop();
        }
        await _actor.StopAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Starts stopping the receive loop without awaiting the returned task.
    /// </summary>
    public void BeginTrafficRelease() => _networkHost.StopReceivingAsync();

    /// <summary>
    /// Every call closes return-fragment admission, including repeat calls. Only the first call
    /// creates the teardown task. Later calls return that same task, including its failure. Created
    /// and Faulted generations are accepted too.
    /// </summary>
    public Task StopAsync() {
        lock (_lifecycleLock) {
            _boringTunHost.CloseReturnFragmentAdmission();
            if (_stopTask != null) {
                return _stopTask;
            }
            _actor.ClosePathChangeAdmission();
            Volatile.Write(ref _wakeAdmissionClosed, 1);
            _state = LifecycleState.Stopping;
            _stopTask = DoStopAsync();
            return _stopTask;
        }
    }

    private async Task DoStopAsync() {
        // Yields so that the rest of the teardown runs after StopAsync has stored _stopTask and
        // released _lifecycleLock, rather than inline while the lock is held.
        await Task.Yield();
        _actor.BeginStop();

        await StopDataPlaneAsync().ConfigureAwait(false);

        // Not reached when a teardown stage throws, so IsStopped then stays false.
        lock (_lifecycleLock) {
            _state = LifecycleState.Stopped;
        }
    }

    /// <summary>
    /// Each stage is in its own try block, and exceptions are collected so that later stages still
    /// run. The order is: stop path monitoring and receive, stop the wake worker and drain its
    /// queue, stop the watchdog, drain the adapter, stop the actor, close the host, the tables and
    /// the tunnel, and finally close the native handle.
    /// </summary>
    private async Task StopDataPlaneAsync() {
        System.Collections.Generic.List<Exception>? teardownExceptions = null;

        // Close the wake admission so no late wake-up reaches a stopping actor.
        Volatile.Write(ref _wakeAdmissionClosed, 1);

        // Stop path monitoring first; teardown continues past a fault here and
        // the fault is reported through the aggregate at the end.
        try {
            await _actor.StopPathMonitoringAsync().ConfigureAwait(false);
        } catch (Exception ex) {
            (teardownExceptions ??= new()).Add(ex);
        }

        // Stop the NETWORK receive loop before draining or closing anything.
        try {
            await _networkHost.StopReceivingAsync().ConfigureAwait(false);
        } catch (Exception ex) {
            (teardownExceptions ??= new()).Add(ex);
            _boringTunHost.PoisonFromOuterTransport("TeardownStopReceivingException:" + ex.GetType().Name);
        }

        // Stop the authority-wake processor before the adapter's processing drain.
        try {
            // The worker handles its own cancellation, so awaiting it normally completes without
            // throwing.
            _wakeCts.Cancel();
            if (_wakeProcessorTask != null) {
                await _wakeProcessorTask.ConfigureAwait(false);
            }
        } catch (Exception ex) when (ex is not OperationCanceledException) {
            (teardownExceptions ??= new()).Add(ex);
        }

        // Wake-ups queued but not yet processed are still resolved before the
        // adapter is closed.
        try {
            await DrainRemainingWakesAsync().ConfigureAwait(false);
        } catch (Exception ex) {
            (teardownExceptions ??= new()).Add(ex);
        } finally {
            // Clearing after the drain discards tuples left behind when a failed drain stopped
            // early.
            lock (_wakeLock) {
                _wakeOrder.Clear();
                _queuedWakeTuples.Clear();
            }
        }

        try {
            _watchdogCts.Cancel();
            if (_watchdogTask != null) {
                await _watchdogTask.ConfigureAwait(false);
            }
        } catch (Exception ex) when (ex is not OperationCanceledException) {
            (teardownExceptions ??= new()).Add(ex);
        }

        if (Interlocked.Exchange(ref _watchdogDisposed, 1) == 0) {
            try {
                await _watchdogScheduler.DisposeAsync().ConfigureAwait(false);
            } catch (Exception ex) {
                (teardownExceptions ??= new()).Add(ex);
            }
        }

        // Close the adapter gate and drain admitted processing before native
        // handles are freed.
        try {
            // Uses CancellationToken.None so that admitted processing is fully drained rather than
            // abandoned.
            await _adapter.CloseAndDrainAsync(CancellationToken.None).ConfigureAwait(false);
        } catch (Exception ex) {
            (teardownExceptions ??= new()).Add(ex);
            _boringTunHost.PoisonFromOuterTransport("TeardownAdapterDrainException:" + ex.GetType().Name);
        }

        try {
            await _actor.StopAsync().ConfigureAwait(false);
        } catch (Exception ex) {
            (teardownExceptions ??= new()).Add(ex);
            _boringTunHost.PoisonFromOuterTransport("TeardownActorStopException:" + ex.GetType().Name);
        }

        try {
            _boringTunHost.Close();
        } catch (Exception ex) {
            (teardownExceptions ??= new()).Add(ex);
        }

        try {
            _translationTable.Close();
        } catch (Exception ex) {
            (teardownExceptions ??= new()).Add(ex);
        }

        // Drop every injection context once translations are gone.
        try {
            _contextTable.Clear();
        } catch (Exception ex) {
            (teardownExceptions ??= new()).Add(ex);
        }

        if (Interlocked.Exchange(ref _tunnelDisposed, 1) == 0) {
            try {
                _tunnel.Dispose();
            } catch (Exception ex) {
                (teardownExceptions ??= new()).Add(ex);
            }
        }

        try {
            await _networkHost.CloseHandleAsync().ConfigureAwait(false);
            ServiceRuntimeLog.Info($"TUNNEL_NETWORK_CLOSED generation={_dataPlaneGeneration}");
            // A close counts as a failed stage unless the host confirms it and reports no
            // unconfirmed handle.
            if (!_networkHost.IsCloseConfirmed || _networkHost.HasUnconfirmedHandle) {
                throw new InvalidOperationException("Original NETWORK handle closure remains unconfirmed.");
            }
        } catch (Exception ex) {
            (teardownExceptions ??= new()).Add(ex);
            _boringTunHost.PoisonFromOuterTransport("TeardownCloseHandleException:" + ex.GetType().Name);
        }

        // Logged before the aggregate check, so the final queue figures appear even when a stage
        // failed.
        var finalQueue = _networkHost.OutboundQueueSnapshot;
        if (finalQueue.HasValue) {
            OutboundQueueSnapshot snapshot = finalQueue.GetValueOrDefault();
            ServiceRuntimeLog.Info($"ACCELERATION_QUEUE_STOPPED: generation={_dataPlaneGeneration} packets={snapshot.Packets} bytes={snapshot.Bytes} peak_packets={snapshot.PeakPackets} peak_bytes={snapshot.PeakBytes}");
        }

        if (teardownExceptions != null) {
            throw new AggregateException("One or more teardown stages failed.", teardownExceptions);
        }

        _flowAuthorityTable.FlowRetired -= RetireFlow;
        _translationTable.MappingRetired -= RetireInjectionContext;
    }

    /// <summary>
    /// Swallows any teardown failure. Dispose blocks on this same path.
    /// </summary>
    public async ValueTask DisposeAsync() {
        try {
            await StopAsync().ConfigureAwait(false);
        } catch {
        }
    }

    public void Dispose() {
        DisposeAsync().AsTask().GetAwaiter().GetResult();
    }
}
