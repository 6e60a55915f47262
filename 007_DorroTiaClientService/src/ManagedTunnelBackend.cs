/*
 * Runs one managed tunnel at a time. It installs the selected applications or signed policy into
 * the traffic router, starts an authority generation and builds a data-plane generation on it. It
 * registers a wake sink and starts the data plane only while the native operation still admits
 * activation. After entry is confirmed the generation is committed. Router and data-plane faults
 * go to the native operation, which may run a recovery: the faulted data plane is kept as a
 * retained capture while a replacement is built on the same authority, then it is stopped. Mutable
 * state is guarded by `_gate`; teardown and session-stop sends are serialized by `_teardownLock`;
 * a registration epoch makes power callbacks from earlier registrations inert.
 */
using System.Net;
using System.Runtime.ExceptionServices;
using DorroTia.Client.Service.Rules;
using DorroTia.Client.Service.Runtime;
using DorroTia.Client.Service.Traffic;

namespace DorroTia.Client.Service
{
    /// <summary>
    /// Holds at most one authority, one current data plane, one retained capture and one wake
    /// registration. A start is refused while any of these remain from an earlier session.
    /// </summary>
    internal sealed class ManagedTunnelBackend : IManagedTunnelBackend
    {
        /// <summary>
        /// Receives the application selection or signed policy, starts the authority, and reports
        /// generation health faults through the sink set in the constructor.
        /// </summary>
        private readonly IManagedTrafficRouter _router;
        /// <summary>
        /// Builds each data-plane generation. When the caller passes none, it defaults to a
        /// `DataPlaneGenerationFactory` over the identity store.
        /// </summary>
        private readonly IDataPlaneGenerationFactory _dataPlaneFactory;
        /// <summary>
        /// Optional; every use goes through a null check or null-conditional call, so a null source
        /// disables power handling.
        /// </summary>
        private readonly IPowerLifecycleSource _powerLifecycleSource;
        /// <summary>
        /// Shared by `TeardownActiveGenerationCoreAsync` and `SendSessionStopAsync`, so a
        /// session-stop message is never sent while generation owners are being stopped and
        /// disposed.
        /// </summary>
        private readonly SemaphoreSlim _teardownLock = new(1, 1);
        /// <summary>
        /// Guards every mutable field below. Property getters read some of the same fields with
        /// `Volatile.Read` instead of taking the lock.
        /// </summary>
        private readonly object _gate = new();
        /// <summary>
        /// Each power registration captures the value current when it was made. Rollback, stop,
        /// dispose and a failed registration increment it, so a late callback from an older
        /// registration fails the comparison in `OnPowerLifecycleEvent` and is ignored.
        /// </summary>
        private long _currentRegistrationEpoch;
        /// <summary>
        /// Set when a confirmed power transition arrives while `_isStarting` is true. It is cleared
        /// at each start and checked at commit, so that start is rolled back rather than committed.
        /// </summary>
        private bool _powerTransitionLatchedDuringStart;
        /// <summary>
        /// Authority for the current session. A replacement generation reuses it, and it is stopped
        /// only by `TeardownActiveGenerationCoreAsync`.
        /// </summary>
        private IAuthorityGeneration? _authority;
        /// <summary>
        /// Current data-plane generation. It is published under `_gate` as soon as it is
        /// constructed, so cleanup can find it even if the start later fails.
        /// </summary>
        private IDataPlaneGeneration? _dataPlaneGeneration;
        private IDisposable? _wakeRegistration;
        /// <summary>
        /// Stop task shared by concurrent callers of `StopPhysicalAsync` until it completes.
        /// </summary>
        private Task? _activeStopTask;
        // A faulted generation is captured here until an original recovery or
        // terminal stop owns its physical teardown.
        private IDataPlaneGeneration? _retainedCapture;
        /// <summary>
        /// Incremented at the start of every generation transaction. Permanent-fault callbacks
        /// compare it against the value they captured, so faults from a generation built by an
        /// earlier transaction are dropped.
        /// </summary>
        private long _dataPlaneEpoch;
        /// <summary>
        /// Context of the latest start. Fault callbacks, recovery, traffic release and session stop
        /// match their work against it.
        /// </summary>
        private ManagedTunnelStartContext? _startContext;

        /// <summary>
        /// True when no partial-construction cleanup is pending. Otherwise the holder decides, and
        /// with no holder (the generic construction-failure path sets the flag without one) the
        /// answer is false.
        /// </summary>
        public bool CanRetryCleanup
        {
            get
            {
                if (Volatile.Read(ref _hasUnresolvedPartialConstruction))
                {
                    var holder = Volatile.Read(ref _partialCleanupHolder);
                    return holder?.CanRetry ?? false;
                }
                return true;
            }
        }

        /// <summary>
        /// True from admission in `StartAsync` until the commit decision or a rollback; while set,
        /// the observation properties report false.
        /// </summary>
        private bool _isStarting;
        /// <summary>
        /// Records a caller cancellation of the initial start only. Replacement transactions ignore
        /// it through `IsActivationAbortedLocked`.
        /// </summary>
        private bool _initialStartCancellationRequested;
        /// <summary>
        /// Session ids let the cancellation callback and the `finally` block of an earlier
        /// `StartAsync` recognise that a newer start has taken over, and leave that start's state
        /// alone.
        /// </summary>
        private long _nextStartSessionId;
        private long _currentStartSessionId;
        /// <summary>
        /// While set, new starts are refused and teardown skips stopping the authority. It is
        /// cleared only by a successful `CompletePartialConstructionCleanupAsync`.
        /// </summary>
        private bool _hasUnresolvedPartialConstruction;
        private IPartialConstructionCleanupHolder? _partialCleanupHolder;


        public bool IsSupported => true;
        public bool RequiresSelectedApplications => true;
        public bool RequiresConnectionConfirmation => true;
        /// <summary>
        /// Also true while the MTU startup admission on the start context reports entry confirmed,
        /// even before a live generation passes `ObserveGeneration`.
        /// </summary>
        public bool EntryConnectionConfirmed => ObserveGeneration(g => g.EntryConnectionConfirmed) ||
                (Volatile.Read(ref _startContext)?.MtuStartup?.EntryConnectionConfirmed ?? false);
        /// <summary>
        /// Read straight from the current generation, without the start/stop gating the other
        /// observations use.
        /// </summary>
        public TimeSpan? UnansweredProbeAge => Volatile.Read(ref _dataPlaneGeneration)?.UnansweredProbeAge;
        public bool AuthenticatedReturnObserved
        {
            get
            {
                // Same pattern as `ObserveGeneration`: the generation is read before and after the
                // check, so a value from a generation replaced mid-read is not reported.
                var generation = Volatile.Read(ref _dataPlaneGeneration);
                return !Volatile.Read(ref _isStarting) && !IsStopRequested && generation != null &&
                    generation.AuthenticatedReturnObserved &&
                    ReferenceEquals(generation, Volatile.Read(ref _dataPlaneGeneration));
            }
        }
        public bool ProcessPacketCommitted => ObserveGeneration(g => g.ProcessPacketCommitted);
        public bool ProcessReturnObserved => ObserveGeneration(g => g.ProcessReturnObserved);

        /// <summary>
        /// Reports false during a start, after a stop request, with no generation, or when
        /// `_dataPlaneGeneration` changed between the two reads. An observation is therefore
        /// credited only to a generation that stayed current.
        /// </summary>
        private bool ObserveGeneration(Func<IDataPlaneGeneration, bool> observation)
        {
            var generation = Volatile.Read(ref _dataPlaneGeneration);
            return !Volatile.Read(ref _isStarting) && !IsStopRequested && generation != null &&
                observation(generation) && ReferenceEquals(generation, Volatile.Read(ref _dataPlaneGeneration));
        }
        /// <summary>
        /// Prefers the authority's id, falls back to the data plane's, and gives 0 when neither
        /// exists.
        /// </summary>
        public long OwnedGenerationId => Volatile.Read(ref _authority)?.GenerationId ??
            Volatile.Read(ref _dataPlaneGeneration)?.DataPlaneGeneration ?? 0L;

        internal ManagedTunnelCoordinator.TunnelOperation? NativeOperation =>
            Volatile.Read(ref _startContext)?.NativeOperation;
        /// <summary>
        /// Counts a missing start context or native operation as a stop request, so observers
        /// report false and activation aborts when no operation exists.
        /// </summary>
        private bool IsStopRequested =>
            NativeOperation is not { } operation || Volatile.Read(ref operation.StopRequested);

        /// <summary>
        /// The router fault sink registered here reads `_startContext` when a fault arrives, not at
        /// construction, so router faults always go to the session current at that time.
        /// </summary>
        internal ManagedTunnelBackend(IManagedTrafficRouter router, EphemeralConnectionIdentityStore identityStore,
            IDataPlaneGenerationFactory? dataPlaneFactory = null, IPowerLifecycleSource? powerLifecycleSource = null)
        {
            _router = router ?? throw new ArgumentNullException(nameof(router));
            // Required even when a factory is supplied, although only the default factory uses it.
            ArgumentNullException.ThrowIfNull(identityStore);
            _dataPlaneFactory = dataPlaneFactory ?? new DataPlaneGenerationFactory(identityStore);
            _powerLifecycleSource = powerLifecycleSource;
            _router.SetGenerationHealthFaultSink((generation, reason) =>
            {
                var startContext = Volatile.Read(ref _startContext);
                ReportHealthFault(startContext, generation, "RouterFault:" + reason);
            });
        }

        /// <summary>
        /// Only the confirmed-transition reason, matched case-insensitively, acts. The epoch check
        /// under `_gate` drops callbacks from stale registrations and after a stop request. The
        /// native stop runs outside the lock.
        /// </summary>
        private void OnPowerLifecycleEvent(string reason, long registrationEpoch)
        {
            if (!string.Equals(reason, "SystemPowerTransitionConfirmed",
                StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            ManagedTunnelStartContext? context;
            lock (_gate)
            {
                if (registrationEpoch != _currentRegistrationEpoch || IsStopRequested) return;
                context = _startContext;
                _powerTransitionLatchedDuringStart |= _isStarting;
            }

            ServiceRuntimeLog.Info("TUNNEL_POWER_SUSPEND session_retained=false",
                nameof(OnPowerLifecycleEvent));
            context?.NativeOperation?.StopForPowerTransition();
        }
        /// <summary>
        /// Without a native operation the fault is dropped. Otherwise the native operation gets the
        /// generation, the reason and a delegate that runs recovery for that generation; whether
        /// and when recovery runs is left to it.
        /// </summary>
        private void ReportHealthFault(ManagedTunnelStartContext? context, long generation, string reason)
        {
            if (context?.NativeOperation is not { } operation) return;
            operation.SignalFault(generation, reason, () => RunRecoveryAsync(context, generation));
        }

        private void OnDataPlaneFault(ManagedTunnelStartContext context, long generation, string reason)
        {
            ReportHealthFault(context, generation, reason);
        }

        /// <summary>
        /// Order: admission checks under `_gate`, power registration, cancellation hook, generation
        /// transaction, wait for entry confirmation, then the commit decision. Any failure after
        /// admission rolls back the physical state before the exception reaches the caller.
        /// </summary>
        public async Task StartAsync(ManagedTunnelStartContext context, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(context);
            var native = context.NativeOperation ?? throw new InvalidOperationException(
                "An original tunnel operation is required.");
            long registrationEpoch;
            long startSessionId;
            CancellationTokenRegistration? cancellationRegistration = null;
            Exception? startFailure = null;

            lock (_gate)
            {
                // Checks run in a fixed order, so the first unresolved condition decides the
                // message: partial construction, power cleanup, leftover owners, then a running
                // stop.
                if (_hasUnresolvedPartialConstruction)
                {
                    throw new InvalidOperationException("Cannot start managed tunnel backend while partial construction cleanup remains incomplete.");
                }
                var powerSource = _powerLifecycleSource;
                if (powerSource != null && powerSource.HasCleanupIncomplete)
                {
                    throw new InvalidOperationException("Cannot start managed tunnel backend while power notification cleanup remains incomplete.");
                }
                if (_isStarting || _authority != null || _dataPlaneGeneration != null || _wakeRegistration != null || _partialCleanupHolder != null)
                {
                    throw new InvalidOperationException(
                        "Cannot start managed tunnel backend while another generation or stop is unresolved.");
                }
                if (_activeStopTask != null && !_activeStopTask.IsCompleted)
                {
                    throw new InvalidOperationException(
                        "Cannot start managed tunnel backend while teardown is in progress.");
                }
                // The start context and session id are published before any await, so fault
                // callbacks, power callbacks and observers see this start as in progress.
                _isStarting = true;
                _startContext = context;
                _powerTransitionLatchedDuringStart = false;
                startSessionId = ++_nextStartSessionId;
                _currentStartSessionId = startSessionId;
                // A token that is already canceled is recorded here, before the registration below
                // exists.
                _initialStartCancellationRequested = cancellationToken.IsCancellationRequested;
                registrationEpoch = ++_currentRegistrationEpoch;
            }

            try
            {
                try
                {
                    // The lambda captures this start's epoch, so the callback turns inert once any
                    // later step increments `_currentRegistrationEpoch`.
                    _powerLifecycleSource?.Register(reason => OnPowerLifecycleEvent(reason, registrationEpoch));
                }
                catch (Exception ex)
                {
                    ServiceRuntimeLog.Error($"[POWER_LIFECYCLE] Failed to register power lifecycle source: {ex.Message}", operation: nameof(StartAsync));
                    // The epoch is bumped before unregistering, so a callback arriving between the
                    // failure and `Unregister` is ignored.
                    lock (_gate) { _currentRegistrationEpoch++; }
                    try { _powerLifecycleSource?.Unregister(); } catch { }
                    throw;
                }

                if (cancellationToken.CanBeCanceled)
                {
                    // The callback only sets the flag, and only for this session while it is still
                    // starting. The token is also passed into the transaction, where it can cancel
                    // the awaits directly.
                    cancellationRegistration = cancellationToken.Register(() =>
                    {
                        lock (_gate) { if (_isStarting && _currentStartSessionId == startSessionId) _initialStartCancellationRequested = true; }
                    });
                }

                long generationId;
                try
                {
                    generationId = await StartGenerationTransactionAsync(context, false, cancellationToken)
                        .ConfigureAwait(false);
                    // The predicate succeeds only for the generation this start built. A
                    // replacement with another id would not satisfy it.
                    await native.WaitForEntryConfirmationAsync(() =>
                    {
                        var generation = Volatile.Read(ref _dataPlaneGeneration);
                        return generation?.DataPlaneGeneration == generationId && generation.EntryConnectionConfirmed;
                    }).ConfigureAwait(false);
                }
                catch
                {
                    // Rollback failures are logged and swallowed, so the caller sees the start
                    // failure rather than the cleanup failure.
                    try { await RollbackAsync().ConfigureAwait(false); }
                    catch (Exception rollbackFailure)
                    {
                        ServiceRuntimeLog.Error(
                            $"TUNNEL_START_ROLLBACK_FAILED error={rollbackFailure.GetType().Name} message={rollbackFailure.Message}",
                            operation: nameof(StartAsync));
                    }
                    throw;
                }

                bool canCommit;
                // `_isStarting` is cleared and all three commit conditions are read under one
                // lock. A power event or cancellation landing later no longer affects this start.
                lock (_gate)
                {
                    _isStarting = false;
                    canCommit = !_initialStartCancellationRequested &&
                        !_powerTransitionLatchedDuringStart &&
                        native.CanActivateGeneration(generationId, false);
                }

                if (!canCommit)
                {
                    // Same order as registration failure: invalidate the epoch, unregister
                    // ignoring errors, then stop everything this start built.
                    lock (_gate) { _currentRegistrationEpoch++; }
                    try { _powerLifecycleSource?.Unregister(); } catch { }
                    await RollbackAsync().ConfigureAwait(false);
                    // Exception priority: caller cancellation, then power transition, then the
                    // native operation's fault reason or a generic conflict message.
                    if (_initialStartCancellationRequested)
                        throw new OperationCanceledException("Initial activation was canceled before commit.");
                    if (_powerTransitionLatchedDuringStart)
                        throw new InvalidOperationException("Initial activation aborted: a qualifying system power transition occurred during the start transaction.");
                    throw new InvalidOperationException(
                        $"Initial activation commit failed: reason={native.ActivationFaultReason ?? "stop or state conflict"}");
                }
            }
            catch (Exception ex)
            {
                // Recorded so the `finally` block knows whether a cancellation-registration
                // disposal failure should be logged (start already failing) or allowed to
                // propagate.
                startFailure = ex;
                throw;
            }
            finally
            {
                lock (_gate)
                {
                    // Cleared only if this call is still the current session with the same
                    // context, so a late `finally` cannot reset a newer start.
                    if (_currentStartSessionId == startSessionId && ReferenceEquals(_startContext, context))
                    {
                        _isStarting = false;
                        _currentStartSessionId = 0;
                    }
                }
                try
                {
                    cancellationRegistration?.Dispose();
                }
                catch (Exception ex) when (startFailure != null)
                {
                    ServiceRuntimeLog.Error(
                        $"TUNNEL_START_FINALIZATION_FAILED stage=CANCELLATION_REGISTRATION error={ex.GetType().Name} message={ex.Message}",
                        operation: nameof(StartAsync));
                }
            }
        }

        /// <summary>
        /// Stop requests abort every transaction; caller cancellation aborts only the initial one.
        /// </summary>
        private bool IsActivationAbortedLocked(bool isReplacement) =>
            IsStopRequested || (!isReplacement && _initialStartCancellationRequested);

        /// <summary>
        /// Always throws, choosing the exception by stop request first, then initial cancellation,
        /// then the native fault reason.
        /// </summary>
        private void ThrowAbortedException(bool isReplacement)
        {
            lock (_gate)
            {
                if (IsStopRequested)
                    throw new InvalidOperationException("Activation aborted: stop has already been requested.");
                if (!isReplacement && _initialStartCancellationRequested)
                    throw new OperationCanceledException("Activation canceled by caller.");
                throw new InvalidOperationException(
                    $"Activation aborted: reason={NativeOperation?.ActivationFaultReason ?? "operation no longer admits activation"}.");
            }
        }

        /// <summary>
        /// Builds one generation on a new or existing authority and returns its id once its data
        /// plane has started. Each failure after the authority is published runs
        /// `CleanupGenerationAttemptAsync`, which tears everything down for an initial start but
        /// only the new data plane for a replacement.
        /// </summary>
        private async Task<long> StartGenerationTransactionAsync(ManagedTunnelStartContext context, bool isReplacement,
            CancellationToken cancellationToken)
        {
            lock (_gate)
            {
                if (IsActivationAbortedLocked(isReplacement)) ThrowAbortedException(isReplacement);
            }
            // A bound policy can stand in for an empty application list.
            if (context.SelectedApplications.Count == 0 && context.BoundPolicy == null)
                throw new InvalidOperationException("At least one selected application is required for managed routing.");

            IAuthorityGeneration authority;
            IDataPlaneGeneration? dataPlaneGeneration = null;
            IDisposable? wakeRegistration = null;

            if (isReplacement)
            {
                authority = Volatile.Read(ref _authority) ?? throw new InvalidOperationException(
                    "Original authority is unavailable.");
            }
            else
            {
                // A bound policy takes precedence and is installed as a signed process policy;
                // otherwise the application list is installed.
                if (context.BoundPolicy is { } boundPolicy
                    ? !_router.ReplaceSignedProcessPolicy(boundPolicy)
                    : !_router.ReplaceSelectedApplications(context.SelectedApplications))
                {
                    throw new InvalidOperationException("Failed to install selected applications into traffic router.");
                }
                var selectedExitEndpoint = context.Binding.ExitEndpoint;
                authority = _router.StartAuthorityOnly(
                    selectedExitEndpoint.Address.ToString(), selectedExitEndpoint.Port);
            }
            // Advanced before the data plane exists, so a fault callback from an earlier
            // generation already compares against the new value.
            var nativeEpoch = Interlocked.Increment(ref _dataPlaneEpoch);
            var generationId = authority.GenerationId;
            // Published before `BeginGeneration` and before the id check, so cleanup of a rejected
            // id still finds and stops this authority.
            lock (_gate) _authority = authority;
            context.NativeOperation!.BeginGeneration(generationId, isReplacement);
            if (generationId <= 0)
            {
                await CleanupGenerationAttemptAsync(isReplacement).ConfigureAwait(false);
                throw new InvalidOperationException($"Authority generation {generationId} must be positive.");
            }

            // Evaluated by the data plane whenever it asks, so it reflects the authority's current
            // TCP socket readiness rather than a snapshot.
            bool TcpSocketAuthorityReady() => authority.IsTcpSocketAuthorityReady;

            void OnPermanentFault(string reason)
            {
                if (Volatile.Read(ref _dataPlaneEpoch) == nativeEpoch)
                    OnDataPlaneFault(context, generationId, reason);
            }

            // When MTU startup admission is still pending, the readiness wait is bounded by the
            // remaining admission time on the admission's clock, linked with the caller token. A
            // negative remainder is clamped to zero. Without pending admission, both sources are
            // null and the caller token is used directly.
            var admission = context.MtuStartup;
            var pendingAdmission = admission != null && !admission.IsComplete ? admission : null;
            var remainingAdmission = pendingAdmission?.RemainingInitialAdmission ?? TimeSpan.Zero;

            using (var admissionTimeout = pendingAdmission == null
                ? null
                : new CancellationTokenSource(
                    remainingAdmission > TimeSpan.Zero ? remainingAdmission : TimeSpan.Zero,
                    pendingAdmission.Clock))
            using (var startCancellation = admissionTimeout == null
                ? null
                : CancellationTokenSource.CreateLinkedTokenSource(
                    cancellationToken, admissionTimeout.Token))
            {
                try
                {
                    // The infinite timeout makes the token the only bound on this wait.
                    var readiness = await authority.WaitForReadinessAsync(Timeout.InfiniteTimeSpan,
                        startCancellation?.Token ?? cancellationToken).ConfigureAwait(false);
                    if (!readiness.Ready)
                        throw new InvalidOperationException(
                            $"Authority readiness failed: {readiness.Message}");
                    ServiceRuntimeLog.Info($"TUNNEL_AUTHORITY_READY generation={generationId}",
                        nameof(StartGenerationTransactionAsync));
                }
                catch (Exception readinessFailure)
                {
                    ServiceRuntimeLog.Error(
                        $"TUNNEL_AUTHORITY_PREPARATION_FAILED generation={generationId}",
                        readinessFailure, nameof(StartGenerationTransactionAsync));
                    // Cleanup runs before the rethrow, and `ExceptionDispatchInfo` keeps the
                    // readiness failure's stack trace.
                    await CleanupGenerationAttemptAsync(isReplacement).ConfigureAwait(false);
                    ExceptionDispatchInfo.Capture(readinessFailure).Throw();
                }

                bool aborted;
                // Rechecked after each await, because a stop or cancellation may have arrived
                // while waiting.
                lock (_gate) aborted = IsActivationAbortedLocked(isReplacement);
                if (aborted)
                {
                    await CleanupGenerationAttemptAsync(isReplacement).ConfigureAwait(false);
                    ThrowAbortedException(isReplacement);
                }

                try
                {
                    // Construction is bounded by the caller token only, not by the admission
                    // timeout.
                    dataPlaneGeneration = await _dataPlaneFactory.CreateGenerationAsync(
                        generationId,
                        authority.FlowAuthorityTable,
                        context,
                        1,
                        OnPermanentFault,
                        cancellationToken).ConfigureAwait(false);

                    lock (_gate) _dataPlaneGeneration = dataPlaneGeneration;
                    ServiceRuntimeLog.Info(
                        $"TUNNEL_DATA_PLANE_CONSTRUCTED generation={generationId}",
                        nameof(StartGenerationTransactionAsync));
                }
                catch (DataPlaneConstructionException ex)
                {
                    var failureStage = ex.FailureStage ?? "DATA_PLANE_CONSTRUCTION";
                    var failureCode = ex.FailureCode == null ? string.Empty : $" code={ex.FailureCode}";
                    ServiceRuntimeLog.Error(
                        $"TUNNEL_BACKEND_START_FAILED generation={generationId} " +
                        $"stage={failureStage}{failureCode} " +
                        $"cleanup={(ex.CleanupSafe ? "SAFE" : "INCOMPLETE")}",
                        ex, nameof(StartGenerationTransactionAsync));
                    // When the factory reports cleanup as unsafe, no cleanup runs here. The flag
                    // and holder block later starts and the authority stop until the holder
                    // completes through `CompletePartialConstructionCleanupAsync`.
                    if (!ex.CleanupSafe)
                    {
                        lock (_gate)
                        {
                            _hasUnresolvedPartialConstruction = true;
                            _partialCleanupHolder = ex.PartialCleanupHolder;
                        }
                        ExceptionDispatchInfo.Capture(ex).Throw();
                    }
                    await CleanupGenerationAttemptAsync(isReplacement).ConfigureAwait(false);
                    ExceptionDispatchInfo.Capture(ex).Throw();
                }
                catch (Exception ex)
                {
                    ServiceRuntimeLog.Error(
                        $"TUNNEL_BACKEND_START_FAILED generation={generationId} " +
                        $"stage=DATA_PLANE_CONSTRUCTION cleanup=UNKNOWN",
                        ex, nameof(StartGenerationTransactionAsync));
                    lock (_gate) _hasUnresolvedPartialConstruction = true;
                    throw;
                }

                lock (_gate) aborted = IsActivationAbortedLocked(isReplacement);
                if (aborted)
                {
                    await CleanupGenerationAttemptAsync(isReplacement).ConfigureAwait(false);
                    ThrowAbortedException(isReplacement);
                }

                try
                {
                    // The wake registration is published right away, so cleanup disposes it if a
                    // later step fails.
                    wakeRegistration = authority.RegisterWakeSink(dataPlaneGeneration);
                    lock (_gate) _wakeRegistration = wakeRegistration;
                    ServiceRuntimeLog.Info(
                        $"TUNNEL_WAKE_SINK_REGISTERED generation={generationId}",
                        nameof(StartGenerationTransactionAsync));
                }
                catch (Exception ex)
                {
                    ServiceRuntimeLog.Info(
                        $"TUNNEL_BACKEND_START_FAILED generation={generationId} stage=WAKE_SINK_REGISTRATION code=FAILED",
                        nameof(StartGenerationTransactionAsync));
                    await CleanupGenerationAttemptAsync(isReplacement).ConfigureAwait(false);
                    ExceptionDispatchInfo.Capture(ex).Throw();
                }

                Exception? dataPlaneStartFailure = null;
                bool exitReachabilityAccepted;

                // The abort check, the native admission check and `Start` all happen under one
                // lock, so a stop or power event cannot slip between the decision and the start.
                lock (_gate)
                {
                    if (IsActivationAbortedLocked(isReplacement) ||
                        !context.NativeOperation!.CanActivateGeneration(generationId, isReplacement))
                    {
                        exitReachabilityAccepted = false;
                    }
                    else
                    {
                        try
                        {
                            ServiceRuntimeLog.Info(
                                $"TUNNEL_DATA_PLANE_START_ENTER generation={generationId}",
                                nameof(StartGenerationTransactionAsync));
                            dataPlaneGeneration!.Start(TcpSocketAuthorityReady);
                            exitReachabilityAccepted = true;
                        }
                        catch (Exception ex)
                        {
                            dataPlaneStartFailure = ex;
                            exitReachabilityAccepted = false;
                        }
                    }
                }

                // A start failure is rethrown after cleanup; a refused activation goes through
                // `ThrowAbortedException` for its specific reason.
                if (dataPlaneStartFailure != null)
                {
                    await CleanupGenerationAttemptAsync(isReplacement).ConfigureAwait(false);
                    throw dataPlaneStartFailure;
                }

                if (!exitReachabilityAccepted)
                {
                    await CleanupGenerationAttemptAsync(isReplacement).ConfigureAwait(false);
                    ThrowAbortedException(isReplacement);
                }

                return generationId;
            }
        }

        /// <summary>
        /// Marks the start finished, invalidates power callbacks, unregisters ignoring errors, then
        /// joins or begins the shared physical stop.
        /// </summary>
        private async Task RollbackAsync()
        {
            lock (_gate)
            {
                _isStarting = false;
                _currentRegistrationEpoch++;
            }
            try { _powerLifecycleSource?.Unregister(); } catch { }
            await StopPhysicalAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Does nothing without a native operation or a nonzero authority id, or while partial
        /// construction is unresolved and its holder cannot retry. Otherwise the native operation
        /// decides whether to run recovery for the current authority generation.
        /// </summary>
        public void RetryRecovery()
        {
            ManagedTunnelStartContext? context;
            long generation;
            lock (_gate)
            {
                context = _startContext;
                generation = _authority?.GenerationId ?? 0L;
                if (_hasUnresolvedPartialConstruction)
                {
                    if (_partialCleanupHolder?.CanRetry != true)
                        return;
                }
            }
            var native = context?.NativeOperation;
            if (native == null || generation == 0L) return;
            native.RetryRecovery(() => RunRecoveryAsync(context!, generation));
        }

        /// <summary>
        /// Recovery keeps the faulted data plane as the retained capture while it pauses it,
        /// recovers the authority, detaches the wake sink and builds a replacement. The old plane
        /// is stopped only after the replacement exists. It returns quietly when the session
        /// changed or a rebuild is not admitted. Cancellation through the start token is swallowed;
        /// any other failure marks recovery unavailable, tagged with the exception type name.
        /// </summary>
        private async Task RunRecoveryAsync(ManagedTunnelStartContext context, long faultedGenerationId)
        {
            var native = context.NativeOperation!;
            try
            {
                IDataPlaneGeneration? staleCapture;
                lock (_gate)
                {
                    if (native.StopRequested || !ReferenceEquals(_startContext, context) ||
                        _authority?.GenerationId != faultedGenerationId) return;
                    // A retained capture that differs from the current generation was left by an
                    // earlier recovery. It is stopped and disposed first, so the retained slot can
                    // take the generation being replaced now.
                    staleCapture = _retainedCapture != null && _dataPlaneGeneration != null &&
                        !ReferenceEquals(_retainedCapture, _dataPlaneGeneration) ? _retainedCapture : null;
                }
                if (staleCapture != null)
                {
                    await staleCapture.StopAsync().ConfigureAwait(false);
                    staleCapture.Dispose();
                    lock (_gate) if (ReferenceEquals(_retainedCapture, staleCapture)) _retainedCapture = null;
                }
                IDataPlaneGeneration prior;
                lock (_gate)
                {
                    // A retained capture takes precedence over the current generation. Storing it
                    // in `_retainedCapture` keeps it reachable by teardown and traffic release
                    // after `_dataPlaneGeneration` is cleared below.
                    prior = _retainedCapture ?? _dataPlaneGeneration ?? throw new InvalidOperationException(
                        "Original capture owner is unavailable.");
                    _retainedCapture = prior;
                }
                // Throws while partial construction cannot be completed, which ends this recovery
                // as unavailable.
                await CompletePartialConstructionCleanupAsync().ConfigureAwait(false);
                if (!native.CanRebuildGeneration()) return;
                await prior.PauseForRecoveryAsync().ConfigureAwait(false);
                if (!await _authority!.RecoverAsync(native.StartToken).ConfigureAwait(false))
                    throw new InvalidOperationException("Original authority recovery is unavailable.");
                IDisposable? wake;
                // Clearing the current generation here means a failing replacement transaction
                // stops only its own data plane, never `prior`.
                lock (_gate) { wake = _wakeRegistration; _wakeRegistration = null; _dataPlaneGeneration = null; }
                wake?.Dispose();
                // Rechecked after the awaits above, since the operation may have stopped admitting
                // rebuilds meanwhile.
                if (!native.CanRebuildGeneration()) return;
                long generation =
                    await StartGenerationTransactionAsync(context, true, native.StartToken).ConfigureAwait(false);
                // `prior` is stopped only after the replacement transaction has returned, and the
                // retained slot is cleared only if it still holds `prior`.
                await prior.StopAsync().ConfigureAwait(false);
                prior.Dispose();
                lock (_gate) if (ReferenceEquals(_retainedCapture, prior)) _retainedCapture = null;
                await native.WaitForEntryConfirmationAsync(() =>
                {
                    var current = Volatile.Read(ref _dataPlaneGeneration);
                    return current != null && current.DataPlaneGeneration == generation && current.EntryConnectionConfirmed;
                }).ConfigureAwait(false);
                // The replacement is committed under `_gate`. A refused commit marks recovery
                // unavailable.
                lock (_gate) { if (native.CompleteReplacement(generation)) return; }
                native.MarkRecoveryUnavailable("TUNNEL_REPAIR_NOT_CONFIRMED");
            }
            catch (OperationCanceledException) when (native.StartToken.IsCancellationRequested) { }
            catch (Exception ex) { native.MarkRecoveryUnavailable("TUNNEL_REPAIR_UNAVAILABLE:" + ex.GetType().Name); }
        }

        /// <summary>
        /// Does nothing when no partial construction is pending. Otherwise the holder must be
        /// retryable and must report success before the flag and holder are cleared; any other
        /// outcome throws, which keeps the authority stop blocked.
        /// </summary>
        private async Task CompletePartialConstructionCleanupAsync()
        {
            IPartialConstructionCleanupHolder? holder;
            bool needsCleanup;
            lock (_gate)
            {
                needsCleanup = _hasUnresolvedPartialConstruction;
                holder = _partialCleanupHolder;
            }
            if (needsCleanup)
            {
                if (holder != null && holder.CanRetry)
                {
                    if (!await holder.TryCompleteCleanupAsync().ConfigureAwait(false))
                        throw new InvalidOperationException("Partial-construction cleanup remains incomplete; authority teardown is blocked.");
                    lock (_gate)
                    {
                        _partialCleanupHolder = null;
                        _hasUnresolvedPartialConstruction = false;
                    }
                }
                else
                {
                    throw new InvalidOperationException("Partial-construction cleanup remains permanently incomplete for this generation; authority teardown is blocked.");
                }
            }
        }

        /// <summary>
        /// For an initial start this is a full teardown, including the authority. For a replacement
        /// only the new data plane and wake registration are stopped, and the authority field is
        /// left in place.
        /// </summary>
        private async Task CleanupGenerationAttemptAsync(bool replacement)
        {
            if (!replacement)
            {
                await TeardownActiveGenerationCoreAsync().ConfigureAwait(false); return;
            }
            IDataPlaneGeneration? failed;
            IDisposable? wake;
            lock (_gate) { failed = _dataPlaneGeneration; wake = _wakeRegistration; }
            if (failed != null)
            {
                // Preserve authority for the original retained generation.
                if (failed is DataPlaneGeneration dpg) 
                {
                    // Set on the concrete type only; other implementations are stopped without
                    // this flag.
                    dpg.NetworkAdapter.PreserveAuthorityOnClose = true;
                }
                await failed.StopAsync().ConfigureAwait(false);
                failed.Dispose();
                // Cleared only if the field still holds the failed generation, so a newer
                // assignment survives.
                lock (_gate) if (ReferenceEquals(_dataPlaneGeneration, failed)) _dataPlaneGeneration = null;
            }

            wake?.Dispose();
            lock (_gate) if (ReferenceEquals(_wakeRegistration, wake)) _wakeRegistration = null;
        }

        /// <summary>
        /// Runs the caller's record under `_gate`, so it cannot interleave with start, recovery or
        /// stop state changes.
        /// </summary>
        public void CommitSessionEnd(Action recordEnd) { lock (_gate) { recordEnd(); } }
        /// <summary>
        /// Acts only when the current context belongs to the given identity and a stop was
        /// requested. Both the current and a distinct retained generation are released, even if the
        /// first one throws. A single failure is rethrown as is; two are combined in an
        /// `AggregateException`.
        /// </summary>
        public void BeginTrafficRelease(string localIdentityId)
        {
            IDataPlaneGeneration? current, retained;
            lock (_gate)
            {
                var context = _startContext;
                if (context == null || context.LocalIdentityId != localIdentityId ||
                    context.NativeOperation?.StopRequested != true) return;
                current = _dataPlaneGeneration; retained = _retainedCapture;
            }
            Exception? failure = null;
            try { current?.BeginTrafficRelease(); } catch (Exception ex) { failure = ex; }
            if (retained != null && !ReferenceEquals(retained, current))
            {
                try { retained.BeginTrafficRelease(); } catch (Exception ex) { failure = failure == null ? ex : new AggregateException(failure, ex); }
            }
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }
        /// <summary>
        /// Recovery admission is closed first, so no new recovery begins while the physical stop
        /// runs.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken = default)
        {
            NativeOperation?.CloseRecoveryAdmission();
            return StopPhysicalAsync();
        }

        /// <summary>
        /// Concurrent callers share the in-flight stop task; once it has completed, the next call
        /// starts a new one.
        /// </summary>
        private Task StopPhysicalAsync()
        {
            lock (_gate)
            {
                if (_activeStopTask != null && !_activeStopTask.IsCompleted)
                    return _activeStopTask;

                _activeStopTask = StopCoreAsync();
                return _activeStopTask;
            }
        }
        private async Task StopCoreAsync()
        {
            // Makes `StopCoreAsync` return to `StopPhysicalAsync` at once, so `_activeStopTask` is
            // assigned and `_gate` released before any stop work runs.
            await Task.Yield();
            lock (_gate)
            {
                _currentRegistrationEpoch++;
            }
            Exception? unregisterFailure = null;
            try { _powerLifecycleSource?.Unregister(); }
            catch (Exception ex)
            {
                ServiceRuntimeLog.Error($"[POWER_LIFECYCLE] Failed to unregister power lifecycle source during stop: {ex.Message}", operation: nameof(StopCoreAsync));
                unregisterFailure = ex;
            }
            var failures = new List<Exception>();
            if (unregisterFailure != null) failures.Add(unregisterFailure);
            // Partial-construction cleanup runs before teardown, because teardown does not stop
            // the authority while the flag is set. Every step is attempted; one failure is
            // rethrown as is, several are aggregated.
            try { await CompletePartialConstructionCleanupAsync().ConfigureAwait(false); }
            catch (Exception ex) { failures.Add(ex); }
            try { await TeardownActiveGenerationCoreAsync().ConfigureAwait(false); }
            catch (Exception ex) { failures.Add(ex); }
            if (failures.Count == 1)
                ExceptionDispatchInfo.Capture(failures[0]).Throw();
            if (failures.Count > 1)
                throw new AggregateException("CleanupIncomplete: original owners with unconfirmed cleanup remain recorded.", failures);
        }
        /// <summary>
        /// Stops the current data plane, a distinct retained capture, the wake registration and the
        /// authority, each in its own try. A field is cleared only after its owner stopped, so a
        /// failed owner stays recorded for the next stop.
        /// </summary>
        private async Task TeardownActiveGenerationCoreAsync()
        {
            await _teardownLock.WaitAsync().ConfigureAwait(false);
            try
            {
                IDataPlaneGeneration? dpGen;
                IDisposable? wakeReg;
                IAuthorityGeneration? auth;
                lock (_gate)
                {
                    dpGen = _dataPlaneGeneration;
                    wakeReg = _wakeRegistration;
                    auth = _authority;
                }

                List<Exception>? failures = null;
                if (dpGen != null)
                {
                    try
                    {
                        await dpGen.StopAsync().ConfigureAwait(false);
                        dpGen.Dispose();
                        lock (_gate) _dataPlaneGeneration = null;
                    }
                    catch (Exception ex) { (failures ??= []).Add(ex); }
                }

                IDataPlaneGeneration? retained;
                lock (_gate) retained = _retainedCapture;
                // A retained capture that is the same object as `dpGen` was stopped above. Its
                // field is cleared only if that stop cleared `_dataPlaneGeneration`.
                if (retained != null && !ReferenceEquals(retained, dpGen))
                {
                    try
                    {
                        await retained.StopAsync().ConfigureAwait(false);
                        retained.Dispose();
                        lock (_gate) _retainedCapture = null;
                    }
                    catch (Exception ex) { (failures ??= []).Add(ex); }
                }
                else if (retained != null && _dataPlaneGeneration == null) { lock (_gate) _retainedCapture = null; }

                if (wakeReg != null)
                {
                    try { wakeReg.Dispose(); lock (_gate) _wakeRegistration = null; }
                    catch (Exception ex) { (failures ??= []).Add(ex); }
                }

                // The authority stays alive while partial construction is unresolved.
                if (auth != null && !_hasUnresolvedPartialConstruction)
                {
                    try
                    {
                        // Direct submission is retired only when no data plane or retained capture
                        // remains.
                        if (_dataPlaneGeneration == null && _retainedCapture == null)
                            auth.FlowAuthorityTable.RetireDirectSubmission();
                        var cleanup = await auth.StopAsync().ConfigureAwait(false);
                        // Unless the cleanup result is marked safe, the authority is neither
                        // disposed nor cleared, and the failure is reported.
                        if (!cleanup.Safe)
                            throw new InvalidOperationException("Authority cleanup was not proven safe: " + cleanup.Message);
                        ServiceRuntimeLog.Info(
                            $"TUNNEL_AUTHORITY_CLOSED generation={auth.GenerationId}",
                            nameof(TeardownActiveGenerationCoreAsync));
                        auth.Dispose();
                        lock (_gate) _authority = null;
                    }
                    catch (Exception ex) { (failures ??= []).Add(ex); }
                }

                if (failures is { Count: 1 })
                    ExceptionDispatchInfo.Capture(failures[0]).Throw();
                if (failures is { Count: > 1 })
                    throw new AggregateException("CleanupIncomplete: original generation owners retained where cleanup is unconfirmed.", failures);
            }
            finally { _teardownLock.Release(); }
        }

        /// <summary>
        /// Invalidates power callbacks and unregisters; generations are not torn down here. Unlike
        /// other paths, an `Unregister` exception propagates from here.
        /// </summary>
        public void Dispose()
        {
            lock (_gate)
            {
                _currentRegistrationEpoch++;
            }
            _powerLifecycleSource?.Unregister();
        }

        /// <summary>
        /// Gives 0 while starting, after a stop request, or with no generation, which callers can
        /// pass back to `ExchangeDirectedDnsAsync`.
        /// </summary>
        internal long DirectedDnsGeneration =>
            Volatile.Read(ref _isStarting) || IsStopRequested ? 0L :
            Volatile.Read(ref _dataPlaneGeneration)?.DataPlaneGeneration ?? 0L;

        /// <summary>
        /// Throws `IOException` unless the current generation is a concrete `DataPlaneGeneration`
        /// with the requested id, entry is confirmed and no stop is requested. A caller holding an
        /// outdated generation id therefore gets an error instead of using a replacement.
        /// </summary>
        internal Task<byte[]> ExchangeDirectedDnsAsync(long generation, IPAddress resolver, byte[] query, CancellationToken token)
        {
            var generationOwner = Volatile.Read(ref _dataPlaneGeneration);
            if (IsStopRequested || generationOwner as DataPlaneGeneration is not { } owner ||
                generationOwner.DataPlaneGeneration != generation || !EntryConnectionConfirmed)
                throw new IOException("DNS session changed");
            return owner.ExchangeDirectedDnsAsync(resolver, query, token);
        }

        /// <summary>
        /// The wait on the teardown lock honours the caller token. The message is sent only if the
        /// current context matches both the identity and the session id, and only through a
        /// concrete `DataPlaneGeneration`.
        /// </summary>
        public async Task SendSessionStopAsync(string localIdentityId, string sessionId, CancellationToken cancellationToken)
        {
            await _teardownLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                DataPlaneGeneration? owner;
                lock (_gate)
                {
                    var context = _startContext;
                    if (context == null || context.LocalIdentityId != localIdentityId ||
                        context.Binding.SessionId != sessionId)
                        return;
                    owner = _dataPlaneGeneration as DataPlaneGeneration;
                }
                if (owner != null)
                    await owner.SendSessionStopAsync(sessionId, cancellationToken).ConfigureAwait(false);
            }
            finally { _teardownLock.Release(); }
        }
    }
}
