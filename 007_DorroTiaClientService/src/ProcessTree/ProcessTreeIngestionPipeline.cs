/*
 * Feeds process start and stop observations from producers through a queue into
 * ProcessTreeManager, and rebuilds the tree from a rundown of running processes when events are
 * lost or the manager asks for one. Producers call TryEnqueue, which stamps a generation and wakes
 * the writer; the writer awaits WaitForItemsAsync and calls ProcessPending, which drops
 * stale-generation items, applies the rest and may start a rebuild on the same thread. A rebuild
 * gates the queue so new observations wait in a side buffer, enumerates the next generation's
 * processes, then queues them between rundown markers, followed by the deferred observations, and
 * drains them. Queue state and rebuild state use separate locks; _isRebuilding allows one rebuild
 * at a time, and requests arriving meanwhile only set _hasPendingRebuild.
 */
using System.Threading;
using System.Runtime.Versioning;

namespace DorroTia.Client.Service.ProcessTree;

[SupportedOSPlatform("windows")]
public sealed class ProcessTreeIngestionPipeline
{
    /// <summary>
    /// Binary wake signal with a maximum count of 1, so many enqueues before the writer wakes
    /// collapse into a single permit.
    /// </summary>
    private readonly SemaphoreSlim _drainSignal = new(0, 1);
    /// <summary>
    /// Guards _queue, _rebuildSideBuffer and _isRebuildGated together, so gating and clearing can
    /// happen without an enqueue slipping in between.
    /// </summary>
    private readonly object _queueLock = new();
    private readonly ProcessTreeManager _manager;
    private readonly IProcessRundownProvider? _rundownProvider;
    private readonly IProcessIdentityResolver? _identityResolver;
    private readonly IEtwEventSource? _eventSource;
    private readonly Queue<ProcessObservation> _queue = new();
    /// <summary>
    /// Holds observations that arrive while a rebuild is gated; they are appended after the rundown
    /// instead of being lost when the queue is cleared.
    /// </summary>
    private readonly List<ProcessObservation> _rebuildSideBuffer = new();
    private bool _isRebuildGated;
    /// <summary>
    /// Guards _isRebuilding, _hasPendingRebuild and _lastManagerRecoveryFault.
    /// </summary>
    private readonly object _rebuildLock = new();
    private bool _isRebuilding;
    private bool _hasPendingRebuild;
    /// <summary>
    /// Manager FaultVersion recorded after the last rebuild that ProcessPending started, so a fault
    /// the manager keeps reporting does not trigger a rebuild on every drain.
    /// </summary>
    private long _lastManagerRecoveryFault;
    /// <summary>
    /// Set between the RundownBegin and RundownEnd markers while draining, and passed inverted to
    /// HandleStart so rundown starts are treated differently from live ones.
    /// </summary>
    private bool _processingRundown;
    private long _staleGenerationDrops;

    public ProcessTreeManager Manager => _manager;
    public IProcessRundownProvider? RundownProvider => _rundownProvider;
    public IProcessIdentityResolver? IdentityResolver => _identityResolver;

    public event Action<uint>? RebuildStarting;

    public bool IsRebuilding
    {
        get { lock (_rebuildLock) return _isRebuilding; }
    }

    public bool HasPendingRebuild
    {
        get { lock (_rebuildLock) return _hasPendingRebuild; }
    }

    public long StaleGenerationDrops => Interlocked.Read(ref _staleGenerationDrops);

    /// <summary>
    /// Searches the queue and then the side buffer, keeping the last matching Start for the
    /// generation and process id, so a side-buffer match wins over a queued one; returns null when
    /// none match.
    /// </summary>
    internal ProcessObservation? PendingStart(uint generation, uint processId)
    {
        lock (_queueLock)
        {
            ProcessObservation? result = null;
            foreach (var item in _queue.Concat(_rebuildSideBuffer))
            {
                if (item.Generation != generation
                    || item.Kind != ProcessObservationKind.Start
                    || item.Key is not { } key
                    || key.ProcessId != processId)
                {
                    continue;
                }

                result = item;
            }

            return result;
        }
    }

    internal void WakeWriter()
    {
        lock (_queueLock)
        {
            SignalDrainAvailableLocked();
        }
    }

    /// <summary>
    /// False without an event source; otherwise the source confirms its current Initialization task
    /// and evaluates the manager's ObserverAvailable inside that confirmation.
    /// </summary>
    internal bool ObserverAvailable
        => _eventSource is not null
            && _eventSource.ConfirmInitialized(
                _eventSource.Initialization,
                () => _manager.ObserverAvailable);

    internal bool IsRecoveryCurrent(ObserverRecoveryEvidence evidence)
        => _eventSource is not null
            && _eventSource.ConfirmInitialized(
                evidence.Lifetime,
                () => _manager.IsRecoveryCurrent(
                    evidence.Generation,
                    evidence.FaultVersion));

    /// <summary>
    /// Claims the rebuild flag directly and throws if a rebuild is already running, then runs
    /// exactly one rebuild against the supplied lifetime with no follow-up loop. A pending request
    /// raised during it is not cleared on exit, so the next ProcessPending check picks it up.
    /// </summary>
    internal ObserverRecoveryEvidence RecoverSource(
        Task<bool> lifetime,
        CancellationToken token)
    {
        lock (_rebuildLock)
        {
            if (_isRebuilding)
            {
                throw new InvalidOperationException("The process writer is already rebuilding.");
            }

            _isRebuilding = true;
            _hasPendingRebuild = false;
        }

        try
        {
            ObserverRecoveryEvidence? result = null;
            ExecuteSingleRebuild(
                lifetime,
                token,
                evidence => result = evidence);
            // The callback only sets result when the source confirmed that recovery finished; an
            // abandoned or unconfirmed recovery ends here as an exception.
            return result ?? throw new InvalidOperationException("The process source recovery did not complete.");
        }
        finally
        {
            lock (_rebuildLock)
            {
                _isRebuilding = false;
            }
        }
    }

    public ProcessTreeIngestionPipeline(
        ProcessTreeManager manager,
        IProcessRundownProvider? rundownProvider = null,
        IProcessIdentityResolver? identityResolver = null,
        IEtwEventSource? eventSource = null)
    {
        _manager = manager ?? throw new ArgumentNullException(nameof(manager));
        _rundownProvider = rundownProvider;
        _identityResolver = identityResolver;
        _eventSource = eventSource;

        if (_eventSource is not null)
        {
            // Marks the continuous source unavailable only when the source has stopped or reports
            // itself degraded; lost events on a healthy source are left to the EventsLost
            // observation path.
            _eventSource.EventsLostReceived += () =>
            {
                if (!_eventSource.IsRunning
                    || ((_eventSource as WindowsKernelProcessEventSource)?.IsDegraded ?? false))
                {
                    _manager.MarkContinuousSourceUnavailable(unavailable: true);
                }
            };
        }
    }

    public bool TryEnqueue(ProcessObservation observation)
    {
        ArgumentNullException.ThrowIfNull(observation);
        lock (_queueLock)
        {
            // An unstamped observation (generation 0) takes the manager's current generation, so
            // ProcessPending can later drop it as stale once a rebuild advances the generation.
            var generationSnapshot = observation.Generation == 0
                ? observation.WithGeneration(_manager.Generation)
                : observation;

            // While gated, items go to the side buffer, which ExecuteSingleRebuild replays after
            // the rundown rather than clearing with the queue.
            if (_isRebuildGated)
            {
                _rebuildSideBuffer.Add(generationSnapshot);
            }
            else
            {
                _queue.Enqueue(generationSnapshot);
            }

            SignalDrainAvailableLocked();
        }

        if (observation.Kind == ProcessObservationKind.EventsLost)
        {
            // Mark the manager immediately so GetSnapshot reports Degraded
            // without waiting for the async writer to process the event.
            _manager.MarkDegraded();
            // Only flags the rebuild; the rebuild itself starts later from ProcessPending on the
            // writer thread, not on the producer's thread.
            lock (_rebuildLock)
            {
                _hasPendingRebuild = true;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns false on cancellation instead of throwing, so the writer loop can exit with a plain
    /// check.
    /// </summary>
    public async Task<bool> WaitForItemsAsync(CancellationToken cancellationToken)
    {
        try
        {
            await _drainSignal.WaitAsync(cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// A negative maxCount drains until the queue is empty. Items are dequeued one at a time under
    /// the lock so producers are never blocked for the whole batch.
    /// </summary>
    public int ProcessPending(int maxCount = -1)
    {
        var processed = 0;

        _manager.BeginInputBatch();
        try
        {
            while (maxCount < 0 || processed < maxCount)
            {
                ProcessObservation? observation = null;

                lock (_queueLock)
                {
                    if (_queue.Count > 0)
                    {
                        observation = _queue.Dequeue();
                    }
                }

                if (observation is null)
                {
                    break;
                }

                var currentGeneration = _manager.Generation;
                // For example, with the manager at generation 5 an observation stamped 4 is
                // dropped and counted, while 5 or higher is applied; dropped items do not count
                // toward the returned total.
                if (observation.Generation < currentGeneration)
                {
                    Interlocked.Increment(ref _staleGenerationDrops);
                }
                else
                {
                    switch (observation.Kind)
                    {
                        case ProcessObservationKind.Start:
                            if (observation.Key is { } key)
                            {
                                _manager.HandleStart(
                                    observation.Generation,
                                    key,
                                    observation.ParentKey,
                                    observation.ParentPidHint,
                                    observation.ImageName ?? string.Empty,
                                    observation.ImagePath,
                                    observation.CommandLine,
                                    observation.CreateTimeUtc,
                                    observation.HasResolverMetadata,
                                    observation.ParentQuerySucceeded,
                                    localizeUnrelatedLiveFailure: !_processingRundown);
                            }

                            break;
                        case ProcessObservationKind.Stop:
                            // Stop evidence by process id is preferred; a key-only stop is the
                            // fallback, and a stop with neither is ignored but still counted.
                            if (observation.StopProcessId is { } stopProcessId)
                            {
                                _manager.HandleStopEvidence(
                                    observation.Generation,
                                    stopProcessId,
                                    observation.StopProcessSequenceNumber,
                                    observation.CreateTimeUtc,
                                    observation.Key);
                            }
                            else if (observation.Key is { } stopKey)
                            {
                                _manager.HandleStop(observation.Generation, stopKey);
                            }

                            break;
                        case ProcessObservationKind.EventsLost:
                            _manager.MarkDegraded();
                            // Runs synchronously; during a rebuild's own drain _isRebuilding is
                            // already set, so this only marks a pending rebuild.
                            RequestRebuild();
                            break;
                        case ProcessObservationKind.RundownBegin:
                            _processingRundown = true;
                            break;
                        case ProcessObservationKind.RundownEnd:
                            _processingRundown = false;
                            break;
                    }

                    processed++;
                }
            }
        }
        finally
        {
            lock (_queueLock)
            {
                // Checked under the queue lock so the emptiness passed to the manager cannot
                // change before the call.
                _manager.FinishInputBatch(_queue.Count == 0);
            }
        }

        // Resynchronises the signal with the queue: release when items remain, for example after
        // maxCount stopped the loop, or consume a leftover permit with Wait(0) so the writer does
        // not wake to an empty queue.
        lock (_queueLock)
        {
            if (_queue.Count > 0)
            {
                SignalDrainAvailableLocked();
            }
            else if (_drainSignal.CurrentCount > 0)
            {
                try
                {
                    _drainSignal.Wait(0);
                }
                catch
                {
                }
            }
        }

        // Skipped during a rebuild because ExecuteSingleRebuild resolves parents itself after its
        // drain.
        if (!IsRebuilding && _identityResolver is not null)
        {
            _manager.ResolveUnresolvedParents(_identityResolver);
        }

        bool needsRebuild;
        lock (_rebuildLock)
        {
            // A rebuild is needed when one was explicitly requested, or when a rundown provider
            // exists and the manager requires a rebuild for a fault version not yet acted on.
            needsRebuild = !_isRebuilding
                && (_hasPendingRebuild
                    || (_rundownProvider is not null
                        && _manager.RebuildRequired
                        && _manager.FaultVersion != _lastManagerRecoveryFault));
        }

        if (needsRebuild)
        {
            RequestRebuild();
            lock (_rebuildLock)
            {
                // Records the FaultVersion as read after the rebuild returns, which may differ
                // from the one that triggered it.
                _lastManagerRecoveryFault = _manager.FaultVersion;
            }
        }

        return processed;
    }

    /// <summary>
    /// Runs the rebuild on the caller's thread; a second caller during a rebuild only leaves a
    /// pending flag and returns at once.
    /// </summary>
    public void RequestRebuild()
    {
        var shouldStart = false;

        lock (_rebuildLock)
        {
            if (_isRebuilding)
            {
                _hasPendingRebuild = true;
                return;
            }

            _isRebuilding = true;
            _hasPendingRebuild = false;
            shouldStart = true;
        }

        if (shouldStart)
        {
            ExecuteRebuildLoop();
        }
    }

    /// <summary>
    /// Runs at most two passes. A second pass happens only when a request arrived during the first
    /// and the first did not fault; otherwise the pending flag stays set for the next
    /// ProcessPending.
    /// </summary>
    private void ExecuteRebuildLoop()
    {
        var loops = 0;
        const int MaxLoops = 2;

        while (loops < MaxLoops)
        {
            loops++;
            var faulted = ExecuteSingleRebuild();

            lock (_rebuildLock)
            {
                if (_hasPendingRebuild && !faulted && loops < MaxLoops)
                {
                    // We just ran a rebuild, so clear the pending flag and immediately loop to run one more time.
                    _hasPendingRebuild = false;
                    continue;
                }

                _isRebuilding = false;
            }

            break;
        }
    }

    /// <summary>
    /// Returns true only when an exception was caught; every other outcome, including a missing
    /// provider, an unconfirmed source or an abandoned recovery, returns false so the loop may
    /// retry.
    /// </summary>
    private bool ExecuteSingleRebuild(
        Task<bool>? recoveryLifetime = null,
        CancellationToken token = default,
        Action<ObserverRecoveryEvidence>? completed = null)
    {
        var nextGen = _manager.Generation + 1;
        RebuildStarting?.Invoke(nextGen);

        if (_rundownProvider is null)
        {
            _manager.MarkDegraded();
            return false;
        }

        // A recovery supplies its own lifetime; otherwise the event source's current
        // Initialization task is used.
        Task<bool>? lifetime = recoveryLifetime ?? _eventSource?.Initialization;
        if (_eventSource is not null
            && (lifetime is null
                || !_eventSource.ConfirmInitialized(lifetime, () => true)))
        {
            if (!_eventSource.IsRunning
                || ((_eventSource as WindowsKernelProcessEventSource)?.IsDegraded ?? false))
            {
                _manager.MarkContinuousSourceUnavailable(unavailable: true);
            }

            _manager.MarkDegraded();
            return false;
        }

        try
        {
            // Gating, clearing and BeginRebuild share one lock, so any observation enqueued
            // afterwards goes to the side buffer; cancellation is checked after gating so the
            // catch block ungates.
            lock (_queueLock)
            {
                _isRebuildGated = true;
                _rebuildSideBuffer.Clear();
                _queue.Clear();
                token.ThrowIfCancellationRequested();
                _manager.BeginRebuild(nextGen);
            }

            var faultVersion = _manager.FaultVersion;
            // The whole rundown is validated before anything is queued, so a single bad record
            // aborts the rebuild through the catch with the queue still empty.
            var runningProcesses = new List<ProcessObservation>();
            var rundown = _rundownProvider.EnumerateRunningProcesses(nextGen)
                ?? throw new InvalidDataException("RUNDOWN_MISSING");
            foreach (var observation in rundown)
            {
                token.ThrowIfCancellationRequested();
                if (observation is null
                    || observation.Generation != nextGen
                    || observation.Kind != ProcessObservationKind.Start
                    || observation.Key is not { IsValid: true })
                {
                    throw new InvalidDataException("RUNDOWN_RECORD_INVALID");
                }

                runningProcesses.Add(observation);
            }

            // Order is begin marker, rundown starts, end marker, then the deferred live
            // observations, so live events are applied on top of the snapshot; ungating in the
            // same lock places later enqueues after them.
            lock (_queueLock)
            {
                _queue.Enqueue(ProcessObservation.CreateRundownBegin(nextGen));
                foreach (var observation in runningProcesses)
                {
                    _queue.Enqueue(observation);
                }
                _queue.Enqueue(ProcessObservation.CreateRundownEnd(nextGen));

                foreach (var deferred in _rebuildSideBuffer)
                {
                    _queue.Enqueue(deferred);
                }

                _rebuildSideBuffer.Clear();
                _isRebuildGated = false;
            }

            // Drains the rundown synchronously; nested rebuild requests raised while draining only
            // set the pending flag.
            ProcessPending();

            if (_identityResolver is not null)
            {
                _manager.ResolveUnresolvedParents(_identityResolver);
            }

            token.ThrowIfCancellationRequested();
            // In recovery, completion is decided inside the source's confirmation and fails if the
            // token is cancelled; evidence is published only on success, otherwise the rebuild is
            // abandoned.
            if (recoveryLifetime is not null)
            {
                var complete = _eventSource?.ConfirmInitialized(
                    recoveryLifetime,
                    () => !token.IsCancellationRequested
                        && _manager.TryFinishSourceRecovery(
                            nextGen,
                            faultVersion)) ?? false;
                if (complete)
                {
                    completed?.Invoke(new ObserverRecoveryEvidence(
                        recoveryLifetime,
                        nextGen,
                        faultVersion));
                }

                if (!complete)
                {
                    _manager.AbandonObservationRebuild(nextGen);
                }

                return false;
            }

            if (_eventSource is null)
            {
                _manager.FinishRebuild();
            }
            else
            {
                // FinishRebuild runs only inside the source's confirmation of this lifetime; if
                // the source declines, the observation rebuild is abandoned instead.
                var finishedInSourceCallback = _eventSource.ConfirmInitialized(
                    lifetime,
                    () =>
                    {
                        _manager.FinishRebuild();
                        return true;
                    });
                if (!finishedInSourceCallback)
                {
                    _manager.AbandonObservationRebuild(nextGen);
                    return false;
                }
            }
            return false;
        }
        catch
        {
            // Ungates and discards deferred observations, abandons the generation, then rethrows
            // cancellation so RecoverSource sees it; any other failure returns true as a fault.
            lock (_queueLock)
            {
                _isRebuildGated = false;
                _rebuildSideBuffer.Clear();
            }

            _manager.AbandonObservationRebuild(nextGen);
            token.ThrowIfCancellationRequested();
            return true;
        }
    }

    /// <summary>
    /// Releases only when the count is zero, and the catch absorbs a race where another release
    /// filled the semaphore first, keeping the count at most 1.
    /// </summary>
    private void SignalDrainAvailableLocked()
    {
        if (_drainSignal.CurrentCount != 0)
        {
            return;
        }

        try
        {
            _drainSignal.Release();
        }
        catch (SemaphoreFullException)
        {
        }
    }
}

/// <summary>
/// Ties a completed recovery to its lifetime task, generation and fault version, which
/// IsRecoveryCurrent later checks against the source and manager.
/// </summary>
internal sealed record ObserverRecoveryEvidence(
    Task<bool> Lifetime,
    uint Generation,
    long FaultVersion);
