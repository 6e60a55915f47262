/*
 * Runs one managed tunnel operation at a time and drives it through Idle, Starting, Active and
 * Stopping, with all shared fields and TunnelOperation flags guarded by the single `gate` lock. A
 * start, either StartUserSession handing off to RunUserStartAsync or RunStartAsync, checks the
 * session pairing and policy under the lock, starts the backend and polls for entry confirmation.
 * Backend faults reach OnBackendRuntimeFault and CheckConnectionDeadline: while Active the session
 * is kept inside a 30 s recovery window, and during Starting the candidate fails. Every stop path
 * shares one stopTask; RunStopCoreAsync joins the running producers, stops the backend and
 * observer, releases the user session and pipe pin, then retires the operation, or retries with
 * backoff if cleanup fails. Pipe authorization pins each operation to its caller process, and that
 * process's exit stops the tunnel and destroys its identity.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using DorroTia.Client.Contracts;
using DorroTia.Client.Product.Services;
using DorroTia.Client.Service.ProcessTree;
using DorroTia.Client.Service.DirectedDns;
using DorroTia.Client.Service.Rules;
using DorroTia.Client.Service.Traffic;

namespace DorroTia.Client.Service
{
    public sealed partial class ManagedTunnelCoordinator
    {
        /// <summary>
        /// One limit used in three places: how long the entry connection may stay unconfirmed after
        /// NotifyEntryConnectionStarted, how long the recovery window after the first fault may
        /// last, and how old an unanswered probe may get while Active.
        /// </summary>
        internal static readonly TimeSpan LineFailureTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// State for one start/stop cycle. Nearly every check first confirms that it is still
        /// owner.operation and not stop-requested, so callbacks from an operation that has been
        /// replaced do nothing.
        /// </summary>
        internal sealed class TunnelOperation
        {
            /// <summary>
            /// StartToken is read from StartCancellation once here, so it stays usable after
            /// TryCancelStart cancels the source. It is never read again after ReleaseOperation
            /// disposes the source.
            /// </summary>
            internal TunnelOperation(ManagedTunnelCoordinator owner, string identityId)
            {
                this.owner = owner;
                IdentityId = identityId;
                StartToken = StartCancellation.Token;
            }
            /// <summary>
            /// This overload binds the context when the operation is built. BindContext serves
            /// operations created without one, such as user sessions.
            /// </summary>
            internal TunnelOperation(ManagedTunnelCoordinator owner,
                ManagedTunnelStartContext context) : this(owner, context.LocalIdentityId)
            {
                Context = context.ForOperation(this);
            }

            readonly ManagedTunnelCoordinator owner;
            ManagedTunnelStartContext context;
            /// <summary>
            /// Every stop path cancels this source through TryCancelStart. Only a clean stop
            /// disposes it, in ReleaseOperation.
            /// </summary>
            public CancellationTokenSource StartCancellation { get; } = new();
            /// <summary>
            /// RunStartAsync completes this inside the lock after it has settled
            /// BackendStartSucceeded. RunStopCoreAsync awaits it so backend.StopAsync never
            /// overlaps an unfinished backend start.
            /// </summary>
            public TaskCompletionSource<bool> BackendStartCompleted { get; } =
                new(TaskCreationOptions.RunContinuationsAsynchronously);
            public CancellationTokenRegistration CancellationRegistration;
            /// <summary>
            /// Used only when no UserOperation is attached; StartResult prefers the user
            /// operation's own completion source.
            /// </summary>
            internal TaskCompletionSource<ManagedTunnelOperationResult> LocalStartResult { get; } =
                new(TaskCreationOptions.RunContinuationsAsynchronously);
            /// <summary>
            /// Reported end reason. It stays USER_STOP for a plain stop and is overwritten with
            /// CANDIDATE_FAILED, INSTANCE_ENDED, INSTANCE_CRASHED, ROUTE_UNAVAILABLE or a remote
            /// reason by the paths that stop for those causes.
            /// </summary>
            internal string EndReason = "USER_STOP";
            /// <summary>
            /// Start of the 30 s entry-confirmation window that CheckConnectionDeadline measures.
            /// While it is null the entry timeout cannot fire.
            /// </summary>
            internal long? EntryConnectionStartedTimestamp;
            /// <summary>
            /// Set under the lock just before backend.StartAsync. Cleanup therefore calls
            /// backend.StopAsync even when StartAsync threw partway through.
            /// </summary>
            public bool BackendStartInvoked;
            /// <summary>
            /// Written once in RunStartAsync. When false, cleanup sends no session stop intent and
            /// may cancel the create attempt instead.
            /// </summary>
            public bool BackendStartSucceeded;
            public bool StopRequested;
            internal UserOperation User;
            /// <summary>
            /// Throws LOCAL_CONTEXT_NOT_BOUND until a context is bound, so any code that reads the
            /// context too early fails loudly instead of seeing null.
            /// </summary>
            public ManagedTunnelStartContext Context
            {
                get => context ?? throw new InvalidOperationException("LOCAL_CONTEXT_NOT_BOUND");
                private set => context = value;
            }
            /// <summary>
            /// Binding is one-shot. A second call throws LOCAL_CONTEXT_FROZEN, and the stored value
            /// is the ForOperation copy tied to this operation, not the caller's instance.
            /// </summary>
            internal void BindContext(ManagedTunnelStartContext value)
            {
                if (context != null) throw new InvalidOperationException("LOCAL_CONTEXT_FROZEN");
                Context = value.ForOperation(this);
            }
            public string IdentityId { get; }
            public CancellationToken StartToken { get; }
            public TaskCompletionSource<ManagedTunnelOperationResult> StartResult =>
                User?.StartResult ?? LocalStartResult;
            /// <summary>
            /// Keeps only the first timestamp (??=) and ignores the call once the operation is
            /// stale, stopping or cancelled. Later entry attempts therefore do not extend the 30 s
            /// window.
            /// </summary>
            internal void NotifyEntryConnectionStarted()
            {
                lock (owner.gate)
                {
                    if (!ReferenceEquals(owner.operation, this) || StopRequested || StartToken.IsCancellationRequested)
                        return;
                    EntryConnectionStartedTimestamp ??= owner.clock.GetTimestamp();
                }
            }
            public Task ConnectionMonitorTask { get; set; }
            /// <summary>
            /// Polls every FrozenTickCadence until the backend reports confirmation. Each round
            /// checks cancellation, runs the deadline check (which may start a stop and cancel
            /// StartToken, making the next check throw), and gives up when a replacement data plane
            /// faulted while Active.
            /// </summary>
            internal async Task WaitForEntryConfirmationAsync(Func<bool> confirmed)
            {
                while (!confirmed())
                {
                    StartToken.ThrowIfCancellationRequested();
                    owner.CheckConnectionDeadline(this);
                    lock (owner.gate)
                        if (owner.state == ManagedTunnelRuntimeState.Active &&
                            ActivationFaultReason != null)
                            throw new InvalidOperationException(
                                "Replacement data plane failed before peer confirmation.");
                    // The delay runs on the coordinator's TimeProvider, so a fake clock in tests
                    // controls the polling pace.
                    await Task.Delay(BoringTunHost.FrozenTickCadence, owner.clock,
                        StartToken).ConfigureAwait(false);
                }
                // Confirmation may arrive while a stop is starting. Cancellation is checked on
                // both sides of the final deadline check because CheckConnectionDeadline can
                // cancel StartCancellation synchronously.
                StartToken.ThrowIfCancellationRequested();
                owner.CheckConnectionDeadline(this);
                StartToken.ThrowIfCancellationRequested();
            }
            /// <summary>
            /// Written under the lock by SignalFault and RetryRecovery. JoinRecoveryAsync clears it
            /// only if it still holds the task that was joined.
            /// </summary>
            public Task RecoveryTask { get; private set; }
            /// <summary>
            /// Start of the recovery window. Its presence also tells CanActivateLocked that only a
            /// replacement activation is allowed, and GetStatus reports Recovering while it is set.
            /// </summary>
            public long? FirstFaultTimestamp { get; private set; }
            /// <summary>
            /// Raw fault reason kept for the final error code if the recovery window expires;
            /// CompleteReplacement clears it.
            /// </summary>
            internal string RecoveryFaultReason { get; private set; }
            /// <summary>
            /// Classified fault code that blocks TryPublishActive and activation until
            /// BeginGeneration clears it for the next generation.
            /// </summary>
            public string ActivationFaultReason { get; private set; }
            internal ManagedTunnelCoordinator Owner => owner;
            /// <summary>
            /// Moves Starting to Active only for the current operation with no pending activation
            /// fault. RunStartAsync calls it while already holding gate, which works because
            /// Monitor locks are re-entrant.
            /// </summary>
            internal bool TryPublishActive()
            {
                lock (owner.gate)
                {
                    if (!IsCurrentLocked || owner.state != ManagedTunnelRuntimeState.Starting ||
                        ActivationFaultReason != null)
                        return false;
                    owner.state = ManagedTunnelRuntimeState.Active;
                    ServiceRuntimeLog.Info(
                        $"TUNNEL_ACTIVE generation={owner.backend.OwnedGenerationId}",
                        nameof(TryPublishActive));
                    return true;
                }
            }
            /// <summary>
            /// Callers must hold owner.gate; all three conditions can change under another thread
            /// otherwise.
            /// </summary>
            bool IsCurrentLocked => ReferenceEquals(owner.operation, this) &&
                !StopRequested && !StartToken.IsCancellationRequested;
            /// <summary>
            /// Ties an operation to the backend generation it currently owns, so callbacks carrying
            /// an older generation number are ignored.
            /// </summary>
            bool OwnsGenerationLocked(long generation) =>
                IsCurrentLocked && owner.backend.OwnedGenerationId == generation;
            /// <summary>
            /// Opens a new generation by clearing any activation fault left by the previous one.
            /// Only the first, non-replacement generation logs TUNNEL_ACTIVATING.
            /// </summary>
            internal bool BeginGeneration(long generation, bool replacement)
            {
                lock (owner.gate)
                {
                    if (!OwnsGenerationLocked(generation)) return false;
                    ActivationFaultReason = null;
                    if (!replacement)
                        ServiceRuntimeLog.Info(
                            $"TUNNEL_ACTIVATING generation={generation}",
                            nameof(BeginGeneration));
                    return true;
                }
            }
            internal bool CanActivateGeneration(long generation, bool replacement)
            {
                lock (owner.gate)
                    return CanActivateLocked(generation, replacement);
            }
            /// <summary>
            /// The initial activation requires Starting, no recorded fault and, for user sessions,
            /// an admission deadline still in the future (a null admission compares false). A
            /// replacement requires Active, a recorded first fault, and less than 30 s since it.
            /// Example: fault at t=0, replacement ready at t=12 s is allowed; at t=31 s it is
            /// refused.
            /// </summary>
            bool CanActivateLocked(long generation, bool replacement)
            {
                if (OwnsGenerationLocked(generation) && ActivationFaultReason == null &&
                    owner.state == (replacement
                        ? ManagedTunnelRuntimeState.Active
                        : ManagedTunnelRuntimeState.Starting) &&
                    (replacement || !UsesUserSession ||
                     owner.sessionAdmission?.InitialAdmissionDeadline >
                     owner.Now()) &&
                    replacement == FirstFaultTimestamp.HasValue)
                    return !replacement ||
                        owner.clock.GetElapsedTime(FirstFaultTimestamp.Value) <
                        LineFailureTimeout;
                return false;
            }
            /// <summary>
            /// Successful replacement ends the recovery window. Clearing FirstFaultTimestamp and
            /// the unavailable markers makes GetStatus report Active again and lets a later fault
            /// open a fresh 30 s window.
            /// </summary>
            internal bool CompleteReplacement(long generation)
            {
                lock (owner.gate)
                {
                    if (!CanActivateLocked(generation, replacement: true)) return false;
                    FirstFaultTimestamp = null;
                    RecoveryFaultReason = null;
                    recoveryUnavailableAt = null;
                    RecoveryUnavailable = false;
                    ServiceRuntimeLog.Info(
                        $"TUNNEL_RECOVERED generation={generation}", nameof(CompleteReplacement));
                    return true;
                }
            }
            /// <summary>
            /// Accepts a fault only for the owned generation, while Starting or Active, and when no
            /// fault is already pending. During Starting, or when a recovery window is already
            /// open, it only records the classified reason. The first fault while Active opens the
            /// window and schedules recovery.
            /// </summary>
            internal bool SignalFault(long generation, string reason, Func<Task> recovery)
            {
                Task preceding;
                lock (owner.gate)
                {
                    if (!OwnsGenerationLocked(generation) || ActivationFaultReason != null ||
                        owner.state is not (ManagedTunnelRuntimeState.Starting or
                        ManagedTunnelRuntimeState.Active)) return false;
                    ActivationFaultReason = ManagedTunnelCoordinator.ClassifyFaultCode(reason);
                    if (owner.state == ManagedTunnelRuntimeState.Starting ||
                        FirstFaultTimestamp.HasValue) return true;
                    FirstFaultTimestamp = owner.clock.GetTimestamp();
                    RecoveryFaultReason = ActivationFaultReason;
                    // Each new recovery awaits the previous recovery task first, so two recovery
                    // delegates never run at the same time.
                    preceding = RecoveryTask;
                    RecoveryTask = Task.Run(async () =>
                    {
                        try
                        {
                            if (preceding != null)
                                await preceding.ConfigureAwait(false);
                        }
                        finally { preceding = null; }
                        ServiceRuntimeLog.Info(
                            $"TUNNEL_RECOVERING generation={generation}", nameof(SignalFault));
                        await recovery().ConfigureAwait(false);
                    });
                    return true;
                }
            }
            /// <summary>
            /// Restarts recovery after MarkRecoveryUnavailable, but only while Active, inside the
            /// 30 s window, with no recovery running, and at least RecoveryRetryInterval after the
            /// unavailable mark. Example: marked at t=3.0 s, a call at t=3.5 s returns false and a
            /// call at t=4.2 s starts recovery.
            /// </summary>
            internal bool RetryRecovery(Func<Task> recovery)
            {
                lock (owner.gate)
                {
                    if (!IsCurrentLocked || owner.state != ManagedTunnelRuntimeState.Active ||
                        !RecoveryUnavailable || FirstFaultTimestamp == null ||
                        RecoveryTask?.IsCompleted == false ||
                        owner.clock.GetElapsedTime(FirstFaultTimestamp.Value) >= LineFailureTimeout ||
                        recoveryUnavailableAt is not { } unavailableAt ||
                        owner.clock.GetElapsedTime(unavailableAt) < RecoveryRetryInterval)
                        return false;
                    RecoveryUnavailable = false;
                    RecoveryTask = Task.Run(recovery);
                    return true;
                }
            }
            /// <summary>
            /// True only while a recovery window is open and younger than LineFailureTimeout, which
            /// bounds how long rebuilding a generation may be tried.
            /// </summary>
            internal bool CanRebuildGeneration()
            {
                lock (owner.gate)
                    return IsCurrentLocked && owner.state == ManagedTunnelRuntimeState.Active &&
                        FirstFaultTimestamp != null &&
                        owner.clock.GetElapsedTime(FirstFaultTimestamp.Value) <
                        LineFailureTimeout;
            }
            /// <summary>
            /// Set by MarkRecoveryUnavailable, cleared by RetryRecovery and CompleteReplacement,
            /// and read by GetStatus to show Unavailable instead of Recovering.
            /// </summary>
            internal bool RecoveryUnavailable { get; set; }
            static readonly TimeSpan RecoveryRetryInterval = TimeSpan.FromSeconds(1);
            long? recoveryUnavailableAt;
            /// <summary>
            /// Keeps the session open but marks recovery as stalled. ??= keeps the window anchored
            /// at the earliest fault, so repeated marks do not extend the 30 s limit. The
            /// classified code goes to ActivationFaultReason and the raw reason to
            /// RecoveryFaultReason.
            /// </summary>
            internal void MarkRecoveryUnavailable(string reason)
            {
                lock (owner.gate)
                {
                    if (!IsCurrentLocked ||
                        owner.state != ManagedTunnelRuntimeState.Active)
                        return;
                    RecoveryUnavailable = true;
                    recoveryUnavailableAt = owner.clock.GetTimestamp();
                    FirstFaultTimestamp ??= owner.clock.GetTimestamp();
                    ActivationFaultReason = ManagedTunnelCoordinator.ClassifyFaultCode(reason);
                    RecoveryFaultReason = reason;
                    if (User != null)
                    {
                        User.Phase = "Unavailable";
                        User.ErrorCode = reason;
                    }
                    ServiceRuntimeLog.Info(
                        "TUNNEL_UNAVAILABLE session_retained=true reason=" + reason,
                        nameof(MarkRecoveryUnavailable));
                }
            }
            internal void NotifyRuntimeFault(string reason,
                long? generation = null) => owner.OnBackendRuntimeFault(this, reason, generation);
            /// <summary>
            /// Ends the current operation for a power transition and always installs a new stop
            /// completion as stopTask. The stop runs on the thread pool, so this returns without
            /// waiting for cleanup.
            /// </summary>
            internal void StopForPowerTransition()
            {
                TaskCompletionSource<ManagedTunnelOperationResult> completion;
                lock (owner.gate)
                {
                    if (!IsCurrentLocked) return;
                    EndReason = "INSTANCE_ENDED";
                    StopRequested = true;
                    owner.lastDisconnectReason = "SystemPowerTransition";
                    owner.state = ManagedTunnelRuntimeState.Stopping;
                    completion = new TaskCompletionSource<ManagedTunnelOperationResult>(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                    owner.stopTask = completion.Task;
                }
                TryCancelStart(StartCancellation);
                _ = Task.Run(() => owner.RunStopAsync(this, completion));
            }
            /// <summary>
            /// Puts the operation in Stopping and cancels its start token without creating a
            /// stopTask. The loops bound to StartToken end, but running cleanup is left to other
            /// paths.
            /// </summary>
            internal void CloseRecoveryAdmission()
            {
                lock (owner.gate)
                {
                    if (!ReferenceEquals(owner.operation, this)) return;
                    StopRequested = true;
                    owner.state = ManagedTunnelRuntimeState.Stopping;
                }
                TryCancelStart(StartCancellation);
            }
            /// <summary>
            /// Waits for any recovery through JoinStopProducerAsync, so a failed recovery is logged
            /// instead of aborting cleanup. RecoveryTask is cleared only if no newer task replaced
            /// it meanwhile.
            /// </summary>
            internal async Task JoinRecoveryAsync()
            {
                var joining = RecoveryTask;
                try
                {
                    if (joining != null)
                        await JoinStopProducerAsync(joining, "Recovery")
                            .ConfigureAwait(false);
                }
                finally
                {
                    lock (owner.gate)
                        if (ReferenceEquals(RecoveryTask, joining))
                            RecoveryTask = null;
                }
            }
            internal bool UsesUserSession => User != null;
            internal AccountTrafficAdmission CurrentTrafficAdmission =>
                ReadCurrentTraffic().Admission;
            internal string CurrentTrafficStatus => User?.Current?.CurrentTrafficStatus;
            /// <summary>
            /// Reads User.Current once with Volatile.Read, so the status and the admission both
            /// come from the same view even if another thread swaps in a new one.
            /// </summary>
            internal (string Status, AccountTrafficAdmission Admission) ReadCurrentTraffic()
            {
                var view = User is { } user ? Volatile.Read(ref user.Current) : null;
                return (view?.CurrentTrafficStatus, view?.CurrentTrafficAdmission);
            }
        }

        /// <summary>
        /// The single lock for all mutable coordinator state and for TunnelOperation flags. Methods
        /// named ...Locked expect the caller to hold it.
        /// </summary>
        readonly object gate = new();
        readonly EphemeralConnectionIdentityStore identities;
        readonly IManagedTunnelBackend backend;
        /// <summary>
        /// The operation that owns the tunnel. Once RetireOperationLocked sets it to null, every
        /// late callback from the old operation fails its ReferenceEquals check.
        /// </summary>
        TunnelOperation operation;
        /// <summary>
        /// While non-null, bound policy selection, user session starts and unowned pipe requests
        /// are refused. DestroyConnectionIdentity clears it.
        /// </summary>
        ManagedTunnelBinding binding;
        ManagedTunnelRuntimeState state;
        string lastDisconnectReason;
        /// <summary>
        /// Shared by all stop requests for the same operation, so they await one cleanup. It is
        /// cleared after completion or failure, so a later stop starts a fresh attempt.
        /// </summary>
        Task<ManagedTunnelOperationResult> stopTask;
        /// <summary>
        /// The operation whose failed cleanup the background retry loop is repeating.
        /// StopOwnedAsync accepts retries only from this owner.
        /// </summary>
        TunnelOperation localCleanupOwner;
        /// <summary>
        /// Once set by StopForHostAsync, it blocks cleanup retries, directed DNS, new user sessions
        /// and non-privileged pipe requests.
        /// </summary>
        bool hostStopping;
        IReadOnlyList<string> selectedApplications = Array.Empty<string>();
        ActivePolicyBinding boundPolicy;
        /// <summary>
        /// Holds one retry loop per operation whose cleanup failed. FinishUserHostStopAsync waits
        /// for all of them.
        /// </summary>
        readonly Dictionary<TunnelOperation, Task> localStopContinuations = new();
        /// <summary>
        /// Cancelled at host stop so the retry loops' backoff delays end early.
        /// </summary>
        readonly CancellationTokenSource localShutdown = new();
        UserSessionAdmission sessionAdmission;
        AccessProtectionLease accessProtection;
        readonly TimeProvider clock;
        readonly ProcessTreeHostedService processObserver;
        /// <summary>
        /// Wall time and a monotonic timestamp captured together in the constructor. Now() uses
        /// them to keep time from moving backwards.
        /// </summary>
        readonly DateTimeOffset timeAnchor;
        readonly long timestampAnchor;
        /// <summary>
        /// Highest time Now() has returned. Later results never go below it.
        /// </summary>
        DateTimeOffset timeFloor;
        Task cleanHostStop;

        /// <summary>
        /// Stable fault codes that ClassifyFaultCode maps free-text reasons to; they end up in
        /// ActivationFaultReason and user error codes.
        /// </summary>
        internal const string FaultRouterProducer = "TUNNEL_FAULT_ROUTER_PRODUCER";
        internal const string FaultAuthorityDegraded = "TUNNEL_FAULT_AUTHORITY_DEGRADED";
        internal const string FaultNetworkHostPoisoned = "TUNNEL_FAULT_NETWORK_HOST_POISONED";
        internal const string FaultBoringTunHostPoisoned = "TUNNEL_FAULT_BORING_TUN_HOST_POISONED";
        internal const string FaultGeneral = "TUNNEL_FAULT_GENERAL";
        internal const string ReasonEntryConnectionTimeout = "ENTRY_CONNECTION_TIMEOUT";
        internal const string ReasonRouteUnavailable = "ROUTE_UNAVAILABLE";

        /// <summary>
        /// Requires the identity store and backend. The clock defaults to TimeProvider.System, and
        /// the time anchors are taken from whichever clock is in use.
        /// </summary>
        internal ManagedTunnelCoordinator(EphemeralConnectionIdentityStore identities,
            IManagedTunnelBackend backend, TimeProvider clock = null,
            IUserSessionConnectionFactory userSessionFactory = null,
            ProcessTreeHostedService processObserver = null)
        {
            this.identities = identities ?? throw new ArgumentNullException(nameof(identities));
            this.backend = backend ?? throw new ArgumentNullException(nameof(backend));
            this.userSessionFactory = userSessionFactory;
            this.processObserver = processObserver;
            this.clock = clock ?? TimeProvider.System;
            timeAnchor = this.clock.GetUtcNow();
            timeFloor = timeAnchor;
            timestampAnchor = this.clock.GetTimestamp();
        }

        /// <summary>
        /// Returns a wall time that never moves backwards: the larger of the measured UTC time and
        /// the anchor plus monotonic elapsed time, raised to the previous result. Example: anchor
        /// 10:00:00 with 60 s elapsed and the system clock set back to 09:59:00 gives 10:01:00.
        /// </summary>
        DateTimeOffset Now()
        {
            lock (gate)
            {
                var measured = clock.GetUtcNow();
                var derived = timeAnchor + clock.GetElapsedTime(timestampAnchor);
                if (derived > measured) measured = derived;
                if (measured > timeFloor) timeFloor = measured;
                return timeFloor;
            }
        }

        public bool IsSupported => backend.IsSupported;

        public ManagedTunnelRuntimeState State
        {
            get
            {
                lock (gate)
                    return state;
            }
        }

        /// <summary>
        /// Preparing under gate serializes it with starts, destroys and pipe-owner checks that read
        /// the identity status.
        /// </summary>
        public ConnectionIdentityPreparation PrepareConnectionIdentity()
        {
            lock (gate)
                return identities.Prepare();
        }

        public ConnectionIdentityPreparation PrepareConnectionIdentity(string localIdentityId)
        {
            lock (gate)
                return identities.Prepare(localIdentityId);
        }

        /// <summary>
        /// A session pairs with a binding only if the admission is valid and for the same session
        /// id. For non-user operations carrying access protection, the grant must also be valid and
        /// its client IPv4 must equal the binding address. Finally the tunnel must be Active
        /// already or the admission deadline must still lie ahead.
        /// </summary>
        bool ValidSessionPairing(ManagedTunnelBinding candidate, UserSessionAdmission initialAdmission)
        {
            if (initialAdmission?.IsValid() != true || initialAdmission.SessionId != candidate.SessionId)
                return false;
            var now = Now();
            if (operation?.UsesUserSession != true && initialAdmission.AccessProtection is { } access &&
                (!access.IsValid() || access.Grant == null ||
                 access.Grant.ClientIPv4 != candidate.ClientAddress.ToString()))
                return false;
            return state == ManagedTunnelRuntimeState.Active ||
                initialAdmission.InitialAdmissionDeadline > now;
        }

        /// <summary>
        /// Destroy is refused outside Idle: IdentityInUse for the operation's own identity,
        /// IdentityMismatch otherwise. Bound resources are cleared when the identity was destroyed,
        /// or when it was already absent but had been the unprepared local identity.
        /// </summary>
        public IdentityDestroyResult DestroyConnectionIdentity(string localIdentityId)
        {
            ArgumentNullException.ThrowIfNull(localIdentityId);
            lock (gate)
            {
                if (state != ManagedTunnelRuntimeState.Idle)
                    return operation != null &&
                        string.Equals(operation.IdentityId, localIdentityId, StringComparison.Ordinal)
                        ? IdentityDestroyResult.IdentityInUse
                        : IdentityDestroyResult.IdentityMismatch;
                var status = identities.GetStatus();
                // Captured before Destroy changes the store, so an AlreadyAbsent result can still
                // be told apart as the known-but-unprepared identity.
                var wasUnprepared = !status.HasPreparedIdentity && status.LocalIdentityId == localIdentityId;
                var result = identities.Destroy(localIdentityId);
                if (result == IdentityDestroyResult.Destroyed ||
                    result == IdentityDestroyResult.AlreadyAbsent && wasUnprepared)
                {
                    binding = null;
                    boundPolicy = null;
                    sessionAdmission = null;
                    accessProtection?.Stop();
                    accessProtection = null;
                    selectedApplications = Array.Empty<string>();
                }
                return result;
            }
        }

        public ConnectionIdentityStatus GetConnectionIdentityStatus()
        {
            lock (gate)
                return identities.GetStatus();
        }

        /// <summary>
        /// Builds the whole status snapshot under one lock so its fields agree. Active is shown as
        /// Recovering or Unavailable when a recovery window is open, control is unavailable, or a
        /// probe has been unanswered for at least ProtocolProbeCadence.
        /// </summary>
        public ManagedTunnelStatus GetStatus()
        {
            lock (gate)
            {
                var budget = operation?.User?.Current?.MtuBudget;
                var degraded = state == ManagedTunnelRuntimeState.Active &&
                    (operation?.FirstFaultTimestamp != null ||
                     (operation?.User?.ControlUnavailable ?? false) ||
                     backend.UnansweredProbeAge >= BoringTunHost.ProtocolProbeCadence);
                var status = new ManagedTunnelStatus
                {
                    UserSession = operation?.User?.Status(state) ?? lastUserSession,
                    Mtu = state == ManagedTunnelRuntimeState.Active
                        ? new SessionMtuReading(budget?.Status, budget?.UplinkInnerIpv4,
                            budget?.DownlinkInnerIpv4, binding?.PacketBudget?.UplinkInnerIpv4,
                            binding?.PacketBudget?.DownlinkInnerIpv4)
                        : null,
                    ProcessObserverAvailable = processObserver?.ObserverAvailable ?? false,
                    RuntimeState = degraded
                        ? (operation?.RecoveryUnavailable ?? false) ? "Unavailable" : "Recovering"
                        : state.ToString(),
                    AccessProtectionMode = accessProtection?.Mode,
                    AccessProtectionState = accessProtection?.TryReadState(),
                    OperationLocalIdentityId = operation?.IdentityId,
                    Binding = binding == null ? null : BindingSnapshot(binding),
                    SelectedApplications = selectedApplications.ToArray(),
                    LastDisconnectReason = lastDisconnectReason,
                    SelectionMode = boundPolicy == null ? "Manual"
                        : boundPolicy.IsRoute ? "DestinationRoute" : "SignedProcess",
                    PolicyBindingRef = boundPolicy?.Reference,
                    ProcessObservation =
                        state == ManagedTunnelRuntimeState.Active && boundPolicy?.IsRoute != true
                            ? boundPolicy?.ProcessObservation
                            : null,
                    SelectedProcessPacketCommitted = boundPolicy?.ProcessSelection == null
                        ? null
                        : state == ManagedTunnelRuntimeState.Active && backend.ProcessPacketCommitted,
                    SelectedProcessReturnObserved = boundPolicy?.ProcessSelection == null
                        ? null
                        : state == ManagedTunnelRuntimeState.Active && backend.ProcessReturnObserved,
                    AuthenticatedReturnObserved =
                        state == ManagedTunnelRuntimeState.Active && backend.AuthenticatedReturnObserved,
                };
                return status;
            }
        }

        /// <summary>
        /// Flattens the binding into strings and a port for the status contract, so status readers
        /// cannot reach the live binding objects.
        /// </summary>
        static ManagedTunnelBindingSnapshot BindingSnapshot(ManagedTunnelBinding value) =>
            new ManagedTunnelBindingSnapshot
            {
                SessionId = value.SessionId,
                ClientIPv4 = value.ClientAddress.ToString(),
                PeerPublicKey = value.ExitPeerPublicKey,
                EndpointIPv4 = value.ExitEndpoint.Address.ToString(),
                EndpointPort = value.ExitEndpoint.Port,
            };

        /// <summary>
        /// Manual application selection, only while Idle. It conflicts with a bound policy because
        /// the two selection modes exclude each other. Normalizing happens before the lock, so
        /// invalid input never holds gate.
        /// </summary>
        public ManagedTunnelOperationResult SetSelectedApplications(IEnumerable<string> values)
        {
            ArgumentNullException.ThrowIfNull(values);
            if (!SelectedApplicationPolicy.TryNormalize(values, out var normalized))
                return new ManagedTunnelOperationResult(false, LocalIpcErrorCode.InvalidRequest,
                    "The selected application policy was invalid.");
            lock (gate)
            {
                if (state != ManagedTunnelRuntimeState.Idle)
                    return new ManagedTunnelOperationResult(false, LocalIpcErrorCode.Busy,
                        "The tunnel authority is busy.");
                if (boundPolicy != null)
                    return new ManagedTunnelOperationResult(false, LocalIpcErrorCode.InvalidRequest,
                        "SELECTION_AUTHORITY_CONFLICT");
                selectedApplications = normalized;
                return new ManagedTunnelOperationResult(true, LocalIpcErrorCode.None, "OK");
            }
        }

        /// <summary>
        /// While Active with a bound policy, the selections are replaced live and the observer is
        /// asked to observe again. Otherwise it needs Idle and at least one selection: the first
        /// becomes the primary bound policy and receives the whole list. An empty list while Idle
        /// returns Busy.
        /// </summary>
        internal ManagedTunnelOperationResult SetBoundSelections(IReadOnlyList<ActivePolicyBinding> selections)
        {
            lock (gate)
            {
                if (state == ManagedTunnelRuntimeState.Active && boundPolicy != null)
                {
                    boundPolicy.ReplaceSelections(selections);
                    processObserver?.EnableObservation();
                    processObserver?.RequestObservation();
                    return new ManagedTunnelOperationResult(true, LocalIpcErrorCode.None, "OK");
                }
                if (state != ManagedTunnelRuntimeState.Idle || selections.Count == 0)
                    return new ManagedTunnelOperationResult(false, LocalIpcErrorCode.Busy,
                        "The tunnel authority is busy.");
                var primary = selections[0];
                var result = SetBoundPolicy(primary);
                if (result.Success)
                    primary.ReplaceSelections(selections);
                return result;
            }
        }

        internal bool IsRouteSelected
        {
            get
            {
                lock (gate)
                    return boundPolicy?.IsRoute ?? false;
            }
        }

        /// <summary>
        /// Succeeds only when a policy is bound and accepts the new installation roots for that
        /// scope; otherwise the caller gets PROCESS_INSTALLATION_SELECTION_MISMATCH.
        /// </summary>
        internal ManagedTunnelOperationResult RefreshSelectedInstallations(string scopeId,
            ApplicationRecognitionScope scope)
        {
            lock (gate)
            {
                var policy = boundPolicy;
                if (policy == null || !policy.UpdateSelectedInstallations(scopeId, scope.ProductId,
                        scope.Installations.Select(i => i.Root).ToArray()))
                    return new ManagedTunnelOperationResult(false, LocalIpcErrorCode.InvalidRequest,
                        "PROCESS_INSTALLATION_SELECTION_MISMATCH");
                return new ManagedTunnelOperationResult(true, LocalIpcErrorCode.None, "OK");
            }
        }

        /// <summary>
        /// Checks run in a fixed order, so the first failing rule decides the message: Idle, no
        /// manual applications, the candidate can admit new flows, and no binding yet
        /// (SELECTION_FROZEN). Binding also turns on process observation.
        /// </summary>
        internal ManagedTunnelOperationResult SetBoundPolicy(ActivePolicyBinding candidate)
        {
            lock (gate)
            {
                if (state != ManagedTunnelRuntimeState.Idle)
                    return new ManagedTunnelOperationResult(false, LocalIpcErrorCode.Busy,
                        "The tunnel authority is busy.");
                if (selectedApplications.Count != 0)
                    return new ManagedTunnelOperationResult(false, LocalIpcErrorCode.InvalidRequest,
                        "SELECTION_AUTHORITY_CONFLICT");
                if (!candidate.CanAdmitNewFlow)
                    return new ManagedTunnelOperationResult(false, LocalIpcErrorCode.InvalidRequest,
                        "POLICY_UNAVAILABLE");
                if (binding != null)
                    return new ManagedTunnelOperationResult(false, LocalIpcErrorCode.InvalidRequest,
                        "SELECTION_FROZEN");
                boundPolicy = candidate;
                processObserver?.EnableObservation();
                return new ManagedTunnelOperationResult(true, LocalIpcErrorCode.None, "OK");
            }
        }

        public Task<ManagedTunnelOperationResult> StopAsync(string localIdentityId,
            CancellationToken cancellationToken) =>
            StopOwnedAsync(localIdentityId, cancellationToken, null);

        /// <summary>
        /// Stops the named operation, or continues a failed cleanup when `continuation` is set. A
        /// continuation only runs while the host is not stopping, it is still the cleanup owner,
        /// and no other operation has replaced it. Callers join an existing stopTask; only the
        /// caller that created the completion runs RunStopAsync.
        /// </summary>
        Task<ManagedTunnelOperationResult> StopOwnedAsync(string localIdentityId,
            CancellationToken cancellationToken, TunnelOperation continuation)
        {
            ArgumentNullException.ThrowIfNull(localIdentityId);
            TunnelOperation current;
            Task<ManagedTunnelOperationResult> pending;
            TaskCompletionSource<ManagedTunnelOperationResult> completion = null;
            lock (gate)
            {
                if (continuation != null &&
                    (hostStopping || !ReferenceEquals(localCleanupOwner, continuation) ||
                     operation != null && !ReferenceEquals(operation, continuation)))
                    return Completed(LocalIpcErrorCode.IdentityMismatch,
                        "The original cleanup owner is no longer current.");
                // While Idle there is nothing to stop, but process observation may still be held,
                // so it is released before reporting Already stopped.
                if (state == ManagedTunnelRuntimeState.Idle)
                    return FinishIdleObservationStopAsync(
                        processObserver?.ReleaseObservationAsync(CancellationToken.None, false) ??
                        Task.CompletedTask,
                        Completed(LocalIpcErrorCode.None, "Already stopped."));
                if (!IsOwner(localIdentityId))
                    return Completed(LocalIpcErrorCode.IdentityMismatch, "The identity did not match.");
                current = operation;
                current.StopRequested = true;
                // A Failed phase is kept so the user still sees why the start failed and not just
                // that it is stopping.
                if (current.User is { } user && user.Phase != "Failed")
                    user.Phase = "Stopping";
                state = ManagedTunnelRuntimeState.Stopping;
                if (stopTask == null)
                {
                    completion = new TaskCompletionSource<ManagedTunnelOperationResult>(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                    stopTask = completion.Task;
                }
                pending = stopTask;
            }
            // Cancellation runs outside the lock because cancellation callbacks may try to take
            // gate.
            TryCancelStart(current.StartCancellation);
            if (completion != null)
                RunStopAsync(current, completion);
            return pending;
        }

        /// <summary>
        /// A failed observer release turns the Already-stopped reply into CleanupIncomplete;
        /// otherwise the prepared result is passed through.
        /// </summary>
        static async Task<ManagedTunnelOperationResult> FinishIdleObservationStopAsync(
            Task observationStop, Task<ManagedTunnelOperationResult> cleanup)
        {
            try
            {
                await observationStop.ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
            {
                ServiceRuntimeLog.Error("PROCESS_OBSERVER_CLEANUP_FAILED", ex,
                    nameof(FinishIdleObservationStopAsync));
                return new ManagedTunnelOperationResult(false, LocalIpcErrorCode.CleanupIncomplete,
                    "PROCESS_OBSERVER_CLEANUP_INCOMPLETE");
            }
            return await cleanup.ConfigureAwait(false);
        }

        /// <summary>
        /// Memoizes the host stop. Because the core throws when cleanup is incomplete, a faulted
        /// task lets the next call start another attempt, while a running or clean one is shared.
        /// </summary>
        internal Task StopForHostAndReportAsync()
        {
            lock (gate)
            {
                if (cleanHostStop == null || cleanHostStop.IsFaulted)
                    cleanHostStop = StopForHostAndReportCoreAsync();
                return cleanHostStop;
            }
        }

        async Task StopForHostAndReportCoreAsync()
        {
            // Yields so the task is stored in cleanHostStop before any stop work runs on the
            // caller's thread.
            await Task.Yield();
            var result = await StopForHostAsync().ConfigureAwait(false);
            if (result.Success) return;
            var failure = new InvalidOperationException(
                "Service shutdown cleanup incomplete: " + result.Message);
            ServiceRuntimeLog.Error("SERVICE_EXIT_CLEANUP_INCOMPLETE", failure,
                nameof(StopForHostAndReportCoreAsync));
            throw failure;
        }

        /// <summary>
        /// Marks the host as stopping, which blocks new work and retries, and labels a running
        /// operation INSTANCE_ENDED unless a stop already set its reason. With no operation the
        /// empty id reaches StopOwnedAsync, which returns Already stopped while Idle.
        /// </summary>
        internal Task<ManagedTunnelOperationResult> StopForHostAsync()
        {
            string identityId;
            lock (gate)
            {
                hostStopping = true;
                if (operation is { StopRequested: false } current)
                    current.EndReason = "INSTANCE_ENDED";
                identityId = operation?.IdentityId;
            }
            return FinishUserHostStopAsync(StopAsync(identityId ?? string.Empty, CancellationToken.None));
        }

        /// <summary>
        /// Starts the backend for an operation that is already Starting. Validation and
        /// BackendStartInvoked happen under the lock, backend start and entry confirmation outside
        /// it, then success is decided again under the lock. A failed start that nobody asked to
        /// stop runs its own cleanup and reports it.
        /// </summary>
        async Task RunStartAsync(TunnelOperation current, ObserverRecoveryEvidence observerRecovery = null)
        {
            var succeeded = false;
            ManagedTunnelOperationResult validationFailure = null;
            Exception startFailure = null;
            await Task.Yield();
            try
            {
                var policy = current.Context.BoundPolicy;
                processObserver?.EnableObservation();
                processObserver?.RequestObservation();
                // With recovery evidence, the observer must confirm that this recovery is still
                // current; otherwise the start fails with PROCESS_OBSERVER_UNAVAILABLE.
                if (observerRecovery != null && processObserver?.IsRecoveryCurrent(observerRecovery) != true)
                    validationFailure = new ManagedTunnelOperationResult(false, LocalIpcErrorCode.ManagedTunnelStartFailed,
                        "PROCESS_OBSERVER_UNAVAILABLE");
                if (validationFailure == null)
                {
                    lock (gate)
                    {
                        // The operation must still be current and not cancelled, a bound policy
                        // must still be the coordinator's and admit flows, and the session pairing
                        // must still hold. Any failure is reported as POLICY_UNAVAILABLE.
                        if (!ReferenceEquals(operation, current) || current.StopRequested ||
                            current.StartCancellation.IsCancellationRequested ||
                            policy != null && (!ReferenceEquals(boundPolicy, policy) || !policy.CanAdmitNewFlow) ||
                            !ValidSessionPairing(current.Context.Binding, sessionAdmission))
                            validationFailure = new ManagedTunnelOperationResult(false,
                                LocalIpcErrorCode.InvalidRequest, "POLICY_UNAVAILABLE");
                        else
                        {
                            current.BackendStartInvoked = true;
                            StartConnectionMonitorLocked(current);
                        }
                    }
                }
                if (validationFailure == null)
                {
                    // The fault sink captures this operation. Faults raised after it has been
                    // replaced fail OnBackendRuntimeFault's identity check.
                    if (backend is IManagedTunnelRuntimeFaultSource faults)
                        faults.SetRuntimeFaultSink(reason => OnBackendRuntimeFault(current, reason));
                    await backend.StartAsync(current.Context, current.StartToken).ConfigureAwait(false);
                    await current.WaitForEntryConfirmationAsync(() => backend.EntryConnectionConfirmed)
                        .ConfigureAwait(false);
                    // Entry confirmation alone is not enough when an MTU startup exists; it must
                    // have completed too.
                    if (current.Context.MtuStartup is { IsComplete: false })
                        throw new InvalidOperationException("MTU_START_NOT_COMPLETED");
                    succeeded = true;
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
            {
                startFailure = ex;
                if (ex is not OperationCanceledException)
                    ServiceRuntimeLog.Error(
                        "USER_SESSION_LOCAL_START_FAILED while creating local capture and tunnel resources",
                        ex, nameof(RunStartAsync));
            }
            var preparationFailure = current.Context.MtuStartup?.PreparationFailure;
            TaskCompletionSource<ManagedTunnelOperationResult> completion = null;
            bool stopRequested, stopping;
            lock (gate)
            {
                // The admission deadline may pass during the slow backend start, so pairing is
                // checked again before the operation is allowed to become Active.
                if (succeeded && !ValidSessionPairing(current.Context.Binding, sessionAdmission))
                {
                    succeeded = false;
                    validationFailure = new ManagedTunnelOperationResult(false, LocalIpcErrorCode.InvalidRequest,
                        "ACCOUNT_SESSION_PAIRING_INVALID");
                }
                // A fault signalled during start forces failure even if StartAsync and
                // confirmation returned normally.
                if (current.ActivationFaultReason != null)
                    succeeded = false;
                current.BackendStartSucceeded = succeeded;
                stopRequested = current.StopRequested;
                stopping = stopRequested || !succeeded;
                if (!succeeded && !stopRequested && ReferenceEquals(operation, current) &&
                    current.User is { } user)
                {
                    user.Phase = "Failed";
                    // ??= keeps an error code already set, such as ENTRY_CONNECTION_TIMEOUT from
                    // OnBackendRuntimeFault. Otherwise the preparation failure decides it, then
                    // the validation message, then the activation fault. Example: no preparation
                    // failure and validation POLICY_UNAVAILABLE gives ErrorCode POLICY_UNAVAILABLE
                    // with FailureStage LocalStart.
                    user.ErrorCode ??= preparationFailure switch
                    {
                        UserApiException api => api.Error.Code,
                        { Message: "MTU_MEASUREMENT_INCOMPLETE" or "MTU_ACCESS_UNSUPPORTED" } =>
                            preparationFailure.Message,
                        OperationCanceledException => "CANCELLED",
                        null => validationFailure?.Message ?? current.ActivationFaultReason ??
                            (startFailure is OperationCanceledException ? "CANCELLED" : "USER_SESSION_START_FAILED"),
                        _ => "USER_SESSION_START_FAILED",
                    };
                    user.FailureStage ??= preparationFailure == null ? "LocalStart" : "ProductSession";
                }
                if (!succeeded && !stopRequested)
                    current.EndReason = "CANDIDATE_FAILED";
                if (stopping)
                {
                    state = ManagedTunnelRuntimeState.Stopping;
                    // If another path already created stopTask, completion stays null and that
                    // path's RunStopAsync does the cleanup.
                    if (stopTask == null)
                    {
                        completion = new TaskCompletionSource<ManagedTunnelOperationResult>(
                            TaskCreationOptions.RunContinuationsAsynchronously);
                        stopTask = completion.Task;
                    }
                }
                else if (succeeded)
                    current.TryPublishActive();
                // Completed inside the lock after BackendStartSucceeded is written, so
                // RunStopCoreAsync, which awaits this, sees the final value.
                current.BackendStartCompleted.TrySetResult(true);
            }
            current.User?.Diagnostic.Record(ServiceRuntimeLog.Stage.LocalStart,
                succeeded ? ServiceRuntimeLog.Result.Confirmed
                    : stopRequested ? ServiceRuntimeLog.Result.Cancelled : ServiceRuntimeLog.Result.Failed,
                current.User?.ErrorCode, null, null);
            if (stopping)
            {
                // A start that failed on its own runs cleanup and waits for it, so the caller gets
                // CleanupIncomplete if cleanup fails and the start failure otherwise.
                if (!stopRequested && completion != null)
                {
                    _ = RunStopAsync(current, completion);
                    var stopped = await completion.Task.ConfigureAwait(false);
                    current.LocalStartResult.TrySetResult(!stopped.Success
                        ? stopped
                        : validationFailure ?? new ManagedTunnelOperationResult(false,
                            LocalIpcErrorCode.ManagedTunnelStartFailed, "Managed tunnel start failed."));
                }
                else
                {
                    // Another path asked for the stop, so the start only reports it was
                    // superseded. It runs cleanup itself only when no stopTask existed, as after
                    // CloseRecoveryAdmission.
                    current.LocalStartResult.TrySetResult(new ManagedTunnelOperationResult(false,
                        LocalIpcErrorCode.CleanupIncomplete,
                        "The tunnel start was superseded and is being cleaned up."));
                    if (completion != null)
                        _ = RunStopAsync(current, completion);
                }
                return;
            }
            current.LocalStartResult.TrySetResult(succeeded
                ? new ManagedTunnelOperationResult(true, LocalIpcErrorCode.None, "OK")
                : new ManagedTunnelOperationResult(false, LocalIpcErrorCode.ManagedTunnelStartFailed,
                    "Managed tunnel start failed."));
        }

        /// <summary>
        /// Wraps the cleanup sequence. An unexpected exception keeps the operation in Stopping,
        /// releases stopTask so a later stop can try again, answers CLEANUP_INCOMPLETE and, if
        /// still current, schedules the background retry loop.
        /// </summary>
        async Task RunStopAsync(TunnelOperation current,
            TaskCompletionSource<ManagedTunnelOperationResult> completion)
        {
            await Task.Yield();
            current.User?.Diagnostic.Record(ServiceRuntimeLog.Stage.Cleanup,
                ServiceRuntimeLog.Result.Begun, null, null, null);
            try
            {
                await RunStopCoreAsync(current, completion).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
            {
                current.User?.Diagnostic.Record(ServiceRuntimeLog.Stage.Cleanup,
                    ServiceRuntimeLog.Result.Failed, null, null, null);
                ServiceRuntimeLog.Error("MANAGED_TUNNEL_STOP_FAILED: " + ex.Message, ex, nameof(RunStopAsync));
                lock (gate)
                {
                    if (ReferenceEquals(stopTask, completion.Task))
                        stopTask = null;
                    if (ReferenceEquals(operation, current))
                    {
                        state = ManagedTunnelRuntimeState.Stopping;
                        if (current.User is { } user)
                            user.FailureStage ??= "LocalCleanup";
                    }
                    completion.TrySetResult(new ManagedTunnelOperationResult(false,
                        LocalIpcErrorCode.CleanupIncomplete, "CLEANUP_INCOMPLETE"));
                    if (ReferenceEquals(operation, current))
                        ContinueLocalStopLocked(current);
                }
            }
        }

        /// <summary>
        /// Waits for a task whose failure must not abort cleanup: the exception is logged with its
        /// stage and swallowed, so later cleanup steps still run.
        /// </summary>
        static async Task JoinStopProducerAsync(Task producer, string stage)
        {
            try
            {
                await producer.ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
            {
                ServiceRuntimeLog.Error(
                    $"MANAGED_TUNNEL_STOP_PRODUCER_FAILED stage={stage} type={ex.GetType().Name}: {ex.Message}",
                    ex, nameof(JoinStopProducerAsync));
            }
        }

        /// <summary>
        /// Cleanup order: cancel the start, begin traffic release, join the start, monitor, refresh
        /// and recovery tasks, send the session stop intent, stop the backend, release observation,
        /// release the user session, retire the pipe pin. Joining first means no producer can
        /// recreate resources after they are torn down.
        /// </summary>
        async Task RunStopCoreAsync(TunnelOperation current,
            TaskCompletionSource<ManagedTunnelOperationResult> completion)
        {
            TryCancelStart(current.StartCancellation);
            try
            {
                backend.BeginTrafficRelease(current.IdentityId);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
            {
                ServiceRuntimeLog.Error("MANAGED_TUNNEL_TRAFFIC_RELEASE_FAILED", ex, nameof(RunStopCoreAsync));
            }
            await JoinStopProducerAsync(current.BackendStartCompleted.Task, "BackendStart").ConfigureAwait(false);
            if (current.ConnectionMonitorTask is { } monitor)
                await JoinStopProducerAsync(monitor, "ConnectionMonitor").ConfigureAwait(false);
            if (current.User?.RefreshTask is { } refresh)
                await JoinStopProducerAsync(refresh, "SessionRefresh").ConfigureAwait(false);
            // Fixed before the recovery join and stop intent, so the end reason shown to users no
            // longer changes once cleanup is under way.
            FreezeUserEnd(current);
            await current.JoinRecoveryAsync().ConfigureAwait(false);
            await SendUserStopIntentOnceAsync(current).ConfigureAwait(false);
            var clean = true;
            NetworkCloseUnconfirmedException unconfirmed = null;
            // When the backend start was never invoked there is nothing for backend.StopAsync to
            // undo, so it is skipped.
            if (current.BackendStartInvoked)
            {
                try
                {
                    await backend.StopAsync(CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
                {
                    clean = false;
                    // An AggregateException is flattened so each inner failure gets its own log
                    // line with its real type.
                    var failures = ex is AggregateException aggregate
                        ? aggregate.Flatten().InnerExceptions.ToArray()
                        : new[] { ex };
                    foreach (var failure in failures)
                        ServiceRuntimeLog.Error(
                            $"MANAGED_TUNNEL_STOP_FAILED stage=Backend type={failure.GetType().Name} local_identity={current.IdentityId}: {failure.Message}",
                            failure, nameof(RunStopCoreAsync));
                    // A network close that could not be confirmed is looked for both as the direct
                    // exception and inside an aggregate. It later sets NetworkCloseUnconfirmed and
                    // its own result message.
                    unconfirmed = ex as NetworkCloseUnconfirmedException ??
                        (ex as AggregateException)?.Flatten().InnerExceptions
                            .OfType<NetworkCloseUnconfirmedException>().FirstOrDefault();
                    if (unconfirmed != null)
                        ServiceRuntimeLog.Error(
                            $"TUNNEL_CLEANUP_UNCONFIRMED local_identity={current.IdentityId} generation={unconfirmed.Generation} code={unconfirmed.NativeErrorCode} next_action=CONFIRM_ORIGINAL_PROCESS_EXIT permission=OWNER_APPROVAL_REQUIRED",
                            null, nameof(RunStopCoreAsync));
                }
            }
            // Observation is released only after the backend stopped cleanly, so a failed cleanup
            // keeps observing for the retry.
            if (clean && processObserver != null)
            {
                try
                {
                    await processObserver.ReleaseObservationAsync(CancellationToken.None, false)
                        .ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
                {
                    clean = false;
                    ServiceRuntimeLog.Error("PROCESS_OBSERVER_STOP_FAILED: " + ex.Message, ex,
                        nameof(RunStopCoreAsync));
                }
            }
            // Runs even when cleanup failed. The connection is detached here, so a later retry
            // does not report or dispose it again.
            ReleaseUserSession(current);
            // The caller's pipe pin is given up only after the rest of cleanup succeeded.
            if (clean && !await RetirePipeOwnerForStopAsync(current).ConfigureAwait(false))
                clean = false;
            current.User?.Diagnostic.Record(ServiceRuntimeLog.Stage.Cleanup,
                clean ? ServiceRuntimeLog.Result.Confirmed : ServiceRuntimeLog.Result.Failed, null, null, null);
            lock (gate)
            {
                // Incomplete cleanup keeps the operation as owner in Stopping, frees stopTask and
                // hands the operation to the backoff retry loop.
                if (!clean)
                {
                    state = ManagedTunnelRuntimeState.Stopping;
                    if (current.User is { } user)
                        user.FailureStage ??= "LocalCleanup";
                    if (unconfirmed != null)
                        lastDisconnectReason = "NetworkCloseUnconfirmed";
                    if (ReferenceEquals(stopTask, completion.Task))
                        stopTask = null;
                    completion.TrySetResult(new ManagedTunnelOperationResult(false,
                        LocalIpcErrorCode.CleanupIncomplete,
                        unconfirmed != null ? "NETWORK_CLEANUP_UNCONFIRMED" : "CLEANUP_INCOMPLETE"));
                    ContinueLocalStopLocked(current);
                    return;
                }
                // Retiring first makes the state Idle, which DestroyConnectionIdentity below
                // requires.
                RetireOperationLocked(current);
                if (current.User is { } ended)
                {
                    if (ended.Phase != "Failed")
                        ended.Phase = "Idle";
                    // A cleanup failure stage that came after a recorded runtime fault is reported
                    // as LocalRuntime, pointing at the fault that caused the stop.
                    if (ended.FailureStage == "LocalCleanup" && current.RecoveryFaultReason != null)
                        ended.FailureStage = "LocalRuntime";
                    // The final user status is kept so GetStatus can still report the session
                    // after the operation is gone.
                    lastUserSession = ended.Status(ManagedTunnelRuntimeState.Idle);
                    DestroyConnectionIdentity(current.IdentityId);
                    // A retired pipe owner for this identity with no pending requests is dropped
                    // here so a new caller can become owner.
                    if (pipeOwner is { IsRetired: true, PendingRequests: 0 } retired &&
                        retired.LocalIdentityId == current.IdentityId)
                        pipeOwner = null;
                }
                if (ReferenceEquals(stopTask, completion.Task))
                    stopTask = null;
            }
            // Cancellation sources are disposed outside the lock and only after retirement, so no
            // checked path still uses StartToken afterwards.
            ReleaseOperation(current);
            completion.TrySetResult(new ManagedTunnelOperationResult(true, LocalIpcErrorCode.None, "OK"));
        }

        /// <summary>
        /// Caller holds gate. No retries start during host shutdown or when the backend cannot
        /// retry. The operation becomes the cleanup owner either way, but only one retry loop per
        /// operation is created.
        /// </summary>
        void ContinueLocalStopLocked(TunnelOperation current)
        {
            if (hostStopping || !backend.CanRetryCleanup) return;
            localCleanupOwner = current;
            if (localStopContinuations.ContainsKey(current)) return;
            var completed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            localStopContinuations.Add(current, completed.Task);
            ContinueLocalStopAsync(current, completed);
        }

        /// <summary>
        /// Retries cleanup with exponential backoff: the delay is 1 &lt;&lt; failures seconds with
        /// failures capped at 5, giving 1, 2, 4, 8, 16, 32, 32… s. The loop ends on success, on
        /// IdentityMismatch (the owner changed), when the backend stops allowing retries, or at
        /// host shutdown.
        /// </summary>
        async Task ContinueLocalStopAsync(TunnelOperation current, TaskCompletionSource completed)
        {
            await Task.Yield();
            var failures = 0;
            try
            {
                while (!localShutdown.IsCancellationRequested)
                {
                    await Task.Delay(TimeSpan.FromSeconds(1 << failures), clock, localShutdown.Token)
                        .ConfigureAwait(false);
                    failures = Math.Min(failures + 1, 5);
                    var result = await StopOwnedAsync(current.IdentityId, CancellationToken.None, current)
                        .ConfigureAwait(false);
                    if (result.ErrorCode == LocalIpcErrorCode.IdentityMismatch)
                        return;
                    if (result.Success || !backend.CanRetryCleanup)
                    {
                        lock (gate)
                            if (ReferenceEquals(localCleanupOwner, current))
                                localCleanupOwner = null;
                        return;
                    }
                }
            }
            catch (OperationCanceledException) when (localShutdown.IsCancellationRequested)
            {
            }
            finally
            {
                // The entry is removed and the completion signalled on every exit, so
                // FinishUserHostStopAsync does not wait on a finished loop.
                lock (gate)
                    localStopContinuations.Remove(current);
                completed.TrySetResult();
            }
        }

        /// <summary>
        /// Only acts while the operation is Starting. A default USER_STOP reason becomes
        /// CANDIDATE_FAILED, and the stop runs right away with a new completion.
        /// </summary>
        void RequestCancellation(TunnelOperation current)
        {
            TaskCompletionSource<ManagedTunnelOperationResult> completion;
            lock (gate)
            {
                if (!ReferenceEquals(operation, current) || state != ManagedTunnelRuntimeState.Starting)
                    return;
                if (current.EndReason == "USER_STOP")
                    current.EndReason = "CANDIDATE_FAILED";
                current.StopRequested = true;
                state = ManagedTunnelRuntimeState.Stopping;
                completion = new TaskCompletionSource<ManagedTunnelOperationResult>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                stopTask = completion.Task;
            }
            TryCancelStart(current.StartCancellation);
            RunStopAsync(current, completion);
        }

        /// <summary>
        /// Ignores faults from an operation or generation that is no longer current. While Active
        /// the session is kept and marked unavailable. During Starting the candidate fails and
        /// cleanup starts. In any other state the fault is dropped.
        /// </summary>
        void OnBackendRuntimeFault(TunnelOperation current, string reason, long? generation = null)
        {
            TaskCompletionSource<ManagedTunnelOperationResult> completion = null;
            lock (gate)
            {
                if (!ReferenceEquals(operation, current) ||
                    generation.HasValue && backend.OwnedGenerationId != generation.Value)
                    return;
                if (state == ManagedTunnelRuntimeState.Active && !current.StopRequested)
                {
                    current.MarkRecoveryUnavailable(reason);
                    if (current.User is { } user)
                    {
                        user.Phase = "Unavailable";
                        user.ErrorCode = reason;
                    }
                    ServiceRuntimeLog.Error("[COORDINATOR] runtime unavailable; session retained: " + reason,
                        null, nameof(OnBackendRuntimeFault));
                    return;
                }
                if (current.StopRequested || state != ManagedTunnelRuntimeState.Starting)
                    return;
                // Only the entry timeout leaves a disconnect reason; other start faults appear
                // through the user error code.
                if (reason == ReasonEntryConnectionTimeout)
                    lastDisconnectReason = "EntryConnectionTimeout";
                if (current.User is { } failed)
                {
                    failed.ErrorCode = reason;
                    failed.FailureStage = "LocalStart";
                    failed.Phase = "Failed";
                }
                current.EndReason = "CANDIDATE_FAILED";
                current.StopRequested = true;
                state = ManagedTunnelRuntimeState.Stopping;
                if (stopTask == null)
                {
                    completion = new TaskCompletionSource<ManagedTunnelOperationResult>(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                    stopTask = completion.Task;
                }
            }
            ServiceRuntimeLog.Error("[COORDINATOR] initial candidate failed: " + reason, null,
                nameof(OnBackendRuntimeFault));
            TryCancelStart(current.StartCancellation);
            if (completion != null)
                RunStopAsync(current, completion);
        }

        bool IsOwner(string localIdentityId) =>
            operation != null && string.Equals(operation.IdentityId, localIdentityId, StringComparison.Ordinal);

        static Task<ManagedTunnelOperationResult> Completed(LocalIpcErrorCode errorCode, string message) =>
            Task.FromResult(new ManagedTunnelOperationResult(errorCode == LocalIpcErrorCode.None, errorCode, message));

        /// <summary>
        /// Cancellation errors are swallowed, such as callback exceptions collected by
        /// Cancel(false) or a source already disposed by ReleaseOperation, so stop paths never fail
        /// while cancelling.
        /// </summary>
        static void TryCancelStart(CancellationTokenSource cancellation)
        {
            try
            {
                cancellation.Cancel(false);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
            {
            }
        }

        /// <summary>
        /// Takes gate itself, although the name suggests the caller holds it; re-entrancy makes
        /// both work. Throws OPERATION_BUSY unless Idle, and clears the previous disconnect reason
        /// and cleanup owner.
        /// </summary>
        TunnelOperation BeginOperationLocked(ManagedTunnelStartContext context)
        {
            lock (gate)
            {
                if (state != ManagedTunnelRuntimeState.Idle)
                    throw new InvalidOperationException("OPERATION_BUSY");
                var current = new TunnelOperation(this, context);
                lastDisconnectReason = null;
                operation = current;
                localCleanupOwner = null;
                state = ManagedTunnelRuntimeState.Starting;
                return current;
            }
        }

        /// <summary>
        /// Retires only the given operation. It returns false if another operation has already
        /// taken its place.
        /// </summary>
        bool RetireOperationLocked(TunnelOperation current)
        {
            if (!ReferenceEquals(operation, current)) return false;
            state = ManagedTunnelRuntimeState.Idle;
            operation = null;
            return true;
        }

        void ReleaseOperation(TunnelOperation current)
        {
            current.CancellationRegistration.Dispose();
            current.StartCancellation.Dispose();
        }

        /// <summary>
        /// The monitor only exists when the backend requires entry confirmation; otherwise the
        /// entry and probe deadlines do not apply.
        /// </summary>
        void StartConnectionMonitorLocked(TunnelOperation current)
        {
            if (backend.RequiresConnectionConfirmation)
                current.ConnectionMonitorTask = MonitorConnectionAsync(current);
        }

        /// <summary>
        /// Checks the deadlines every FrozenTickCadence for as long as the start token is alive,
        /// which includes the Active phase. Cancelling the token is how it normally ends.
        /// </summary>
        async Task MonitorConnectionAsync(TunnelOperation current)
        {
            await Task.Yield();
            try
            {
                while (!current.StartToken.IsCancellationRequested)
                {
                    CheckConnectionDeadline(current);
                    await Task.Delay(BoringTunHost.FrozenTickCadence, clock, current.StartToken)
                        .ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (current.StartToken.IsCancellationRequested)
            {
            }
        }

        /// <summary>
        /// Three outcomes. During Starting, 30 s without entry confirmation sends
        /// ENTRY_CONNECTION_TIMEOUT to OnBackendRuntimeFault. While Active, an expired recovery
        /// window or 30 s of unanswered probes stops the operation. Otherwise the backend gets a
        /// chance to retry recovery. Example: first fault at t=0 and a check at t=30.1 s stops with
        /// the recovery reason.
        /// </summary>
        internal void CheckConnectionDeadline(TunnelOperation current)
        {
            string reason = null;
            TaskCompletionSource<ManagedTunnelOperationResult> completion = null;
            lock (gate)
            {
                if (!ReferenceEquals(operation, current) || current.StopRequested)
                    return;
                if (backend.RequiresConnectionConfirmation && state == ManagedTunnelRuntimeState.Starting &&
                    !backend.EntryConnectionConfirmed &&
                    current.EntryConnectionStartedTimestamp is { } started &&
                    clock.GetElapsedTime(started) >= LineFailureTimeout)
                    reason = ReasonEntryConnectionTimeout;
                var recoveryExpired = current.FirstFaultTimestamp is { } firstFault &&
                    clock.GetElapsedTime(firstFault) >= LineFailureTimeout;
                if (state == ManagedTunnelRuntimeState.Active &&
                    (recoveryExpired ||
                     backend.RequiresConnectionConfirmation && backend.EntryConnectionConfirmed &&
                     backend.UnansweredProbeAge >= LineFailureTimeout))
                {
                    current.EndReason = ReasonRouteUnavailable;
                    // An expired recovery reports its original fault and falls back to the
                    // classified code, then FaultGeneral. A probe timeout reports
                    // ROUTE_UNAVAILABLE.
                    reason = recoveryExpired
                        ? current.RecoveryFaultReason ?? current.ActivationFaultReason ?? FaultGeneral
                        : ReasonRouteUnavailable;
                    // Only the probe timeout leaves a disconnect reason; an expired recovery is
                    // explained by the user error code instead.
                    lastDisconnectReason = recoveryExpired ? null : "RouteUnavailable";
                    current.StopRequested = true;
                    if (current.User is { } user)
                    {
                        user.ErrorCode = reason;
                        if (recoveryExpired)
                            user.FailureStage = "LocalRuntime";
                        user.Phase = "Failed";
                    }
                    state = ManagedTunnelRuntimeState.Stopping;
                    completion = new TaskCompletionSource<ManagedTunnelOperationResult>(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                    stopTask = completion.Task;
                }
            }
            if (completion != null)
            {
                ServiceRuntimeLog.Warning(
                    "[COORDINATOR] connection deadline reason=" + reason + "; releasing current route.",
                    nameof(CheckConnectionDeadline));
                TryCancelStart(current.StartCancellation);
                RunStopAsync(current, completion);
                return;
            }
            // A reason without a completion can only be the Starting entry timeout, which goes
            // through the normal candidate-failure path.
            if (reason != null)
            {
                OnBackendRuntimeFault(current, reason);
                return;
            }
            backend.RetryRecovery();
        }

        /// <summary>
        /// First match wins, so the order matters. Example: "Router degraded" gives
        /// FaultAuthorityDegraded because "degraded" is checked first. An empty or whitespace
        /// reason gives FaultGeneral.
        /// </summary>
        internal static string ClassifyFaultCode(string reason)
        {
            if (string.IsNullOrWhiteSpace(reason))
                return FaultGeneral;
            if (reason.Contains("degraded", StringComparison.OrdinalIgnoreCase))
                return FaultAuthorityDegraded;
            if (reason.StartsWith("Router", StringComparison.OrdinalIgnoreCase) ||
                reason.Contains("readiness component", StringComparison.OrdinalIgnoreCase))
                return FaultRouterProducer;
            if (reason.Contains("NetworkHost", StringComparison.OrdinalIgnoreCase))
                return FaultNetworkHostPoisoned;
            if (reason.Contains("BoringTunHost", StringComparison.OrdinalIgnoreCase) ||
                reason.Contains("OuterTransport", StringComparison.OrdinalIgnoreCase))
                return FaultBoringTunHostPoisoned;
            return FaultGeneral;
        }

        /// <summary>
        /// Last directed DNS session handed out, with the connection it was built for; the pair
        /// lets callers reuse the same object while nothing has changed.
        /// </summary>
        DirectedDnsSession directedDnsSession;
        UserSessionConnection directedDnsConnection;

        /// <summary>
        /// Returns null and clears the cache unless the tunnel is Active with a live user view and
        /// connection, a bound policy and a managed backend with a positive DNS generation. An
        /// unchanged view returns the cached object. A change within the same generation, session,
        /// mode and connection keeps the old selector and builds a new session around it.
        /// </summary>
        internal DirectedDnsSession ObserveDirectedDnsSession()
        {
            lock (gate)
            {
                if (hostStopping || state != ManagedTunnelRuntimeState.Active ||
                    operation is not { StopRequested: false, User: { Current: { } view, Connection: { } connection } } ||
                    boundPolicy == null ||
                    backend is not ManagedTunnelBackend managed || managed.DirectedDnsGeneration <= 0)
                {
                    directedDnsSession = null;
                    directedDnsConnection = null;
                    return null;
                }
                var mode = boundPolicy.IsRoute ? "ROUTE" : "PROCESS";
                var rttMs = view.LineMetrics?.Estimate?.RttMs;
                var previous = directedDnsSession;
                var sameSession = previous != null &&
                    previous.Generation == managed.DirectedDnsGeneration &&
                    previous.SessionId == view.SessionId && previous.Mode == mode &&
                    ReferenceEquals(directedDnsConnection, connection);
                if (sameSession && ReferenceEquals(previous.Observation, view) && previous.RttMs == rttMs &&
                    Nullable.Equals(previous.CurrentSelection, view.DirectedDnsSelection))
                    return previous;
                var sessionId = view.SessionId;
                var select = sameSession ? previous.Select : CreateDirectedDnsSelector(connection, sessionId, mode);
                directedDnsConnection = connection;
                return directedDnsSession = new DirectedDnsSession(managed.DirectedDnsGeneration, sessionId,
                    mode, rttMs, view, view.DirectedDnsSelection, select);
            }
        }

        /// <summary>
        /// The selector captures connection, session id and mode, so later calls still reach the
        /// session it was created for.
        /// </summary>
        static Func<CancellationToken, Task<JsonElement>> CreateDirectedDnsSelector(
            UserSessionConnection connection, string sessionId, string mode) =>
            ct => connection.Sessions.SelectDirectedDnsAsync(sessionId, mode, ct);

        /// <summary>
        /// The configuration must still match the current session and DNS generation; otherwise it
        /// throws IOException("DNS session changed"). The exchange itself runs outside the lock.
        /// </summary>
        internal Task<byte[]> ExchangeDirectedDnsAsync(DirectedDnsConfiguration configuration, byte[] query,
            CancellationToken token)
        {
            ManagedTunnelBackend managed;
            lock (gate)
            {
                if (state != ManagedTunnelRuntimeState.Active || (operation?.StopRequested ?? true) ||
                    operation.User?.Current?.SessionId != configuration.SessionId ||
                    backend is not ManagedTunnelBackend candidate ||
                    candidate.DirectedDnsGeneration != configuration.Generation)
                    throw new IOException("DNS session changed");
                managed = candidate;
            }
            return managed.ExchangeDirectedDnsAsync(configuration.Generation,
                IPAddress.Parse(configuration.Resolver), query, token);
        }

        /// <summary>
        /// Transport errors, cancellation and product errors marked retryable count as temporary,
        /// so the MTU loop tries again instead of failing.
        /// </summary>
        static bool IsTemporaryMtuRequest(Exception ex) =>
            ex is OperationCanceledException or HttpRequestException or IOException ||
            ex is ProductSessionException { Error: { } error } && error.Retryable;

        /// <summary>
        /// Drives the session from a measured MTU to a sealed, node-applied budget. Each round
        /// finalizes until SEALED, checks that the view is still the same live session and budget,
        /// and polls until applied. Every step gives up at the initial admission deadline.
        /// Afterwards the admission is rebuilt from the applied view and any replication budget is
        /// sealed.
        /// </summary>
        async Task<FrozenPacketBudget> CompleteMtuStartupAsync(TunnelOperation current,
            UserSessionService sessions, ManagedTunnelBinding candidate, SessionCreateAttempt attempt,
            ManagedSessionDescriptor descriptor, SessionPacketBudget ready, MtuMeasurement measurement,
            CancellationToken token)
        {
            var user = current.User;
            var view = user.Current;
            var probe = ready.AccessProbe;
            if (measurement.StartupFailure is { } startupFailure)
                throw new ProductProtocolException(startupFailure, null);
            while (true)
            {
                token.ThrowIfCancellationRequested();
                lock (gate)
                    CheckUserCurrent(current);
                if (InitialAdmissionDeadline(view) <= Now())
                    throw new ProductProtocolException("INITIAL_ADMISSION_EXPIRED", null);
                if (view.MtuBudget?.Status != "SEALED")
                {
                    try
                    {
                        // A temporary finalize failure leaves `view` unchanged, so the checks
                        // below run on the last view and the next round tries again.
                        view = await sessions.FinalizeMtuAsync(candidate.SessionId, ready.BudgetId,
                            probe.RoundId, measurement.UplinkOuterIpv4.Value,
                            measurement.DownlinkOuterIpv4.Value, token, measurement.UplinkCached,
                            measurement.DownlinkCached).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (IsTemporaryMtuRequest(ex) && !token.IsCancellationRequested)
                    {
                    }
                }
                lock (gate)
                {
                    CheckUserCurrent(current);
                    // Any sign that the session was replaced, closed or its budget changed ends
                    // startup with MTU_SESSION_CHANGED instead of waiting on a different session.
                    if (view.SessionId != candidate.SessionId ||
                        view.MtuBudget?.BudgetId != ready.BudgetId ||
                        view.DesiredState != "ACTIVE" || view.TerminationReason != "NONE" ||
                        view.LifecycleState is "CLOSED" or "ERROR" or "DEPROVISIONING")
                        throw new ProductProtocolException("MTU_SESSION_CHANGED", null);
                    user.Current = view;
                }
                if (IsAppliedActive(view))
                    break;
                // The poll interval is at most 250 ms and the read timeout at most 5 s, both cut
                // to the time left. Example: 3 s before the deadline, it waits 250 ms and allows a
                // 3 s read.
                await Task.Delay(Earlier(TimeSpan.FromMilliseconds(250), InitialAdmissionDeadline(view) - Now()),
                    clock, token).ConfigureAwait(false);
                using var deadline = new CancellationTokenSource(
                    Earlier(TimeSpan.FromSeconds(5), InitialAdmissionDeadline(view) - Now()), clock);
                using var read = CancellationTokenSource.CreateLinkedTokenSource(token, deadline.Token);
                try
                {
                    view = await sessions.GetSessionAsync(candidate.SessionId, read.Token,
                        SessionStartupWait.Applied).ConfigureAwait(false);
                }
                catch (Exception ex) when (IsTemporarySessionRead(ex) && !token.IsCancellationRequested)
                {
                }
            }
            // The active session must still describe the connection chosen at start; otherwise the
            // budget would belong to a different path.
            if (ManagedSessionDescriptor.FromActiveSession(view) != descriptor)
                throw new ProductProtocolException("MTU_CONNECTION_CHANGED", null);
            var budget = FrozenPacketBudget.FromSealed(view.MtuBudget, candidate.SessionId,
                measurement.UplinkOuterIpv4.Value, measurement.DownlinkOuterIpv4.Value, probe);
            lock (gate)
            {
                CheckUserCurrent(current);
                // The admission is rebuilt from the applied view, so the pairing check in
                // RunStartAsync uses the applied deadline and access grant.
                sessionAdmission = Admission(view, user.Intent.AccessMode);
                if (view.CurrentAccessAdmission is { Status: "ADMITTED" } admitted)
                    accessProtection?.RefreshAuthenticatedObservation(admitted);
                if (view.CurrentAccessStatus == "OFF")
                    accessProtection?.Stop();
            }
            lock (gate)
            {
                CheckUserCurrent(current);
                if (!IsAppliedActive(view))
                    throw new ProductProtocolException("MTU_APPLIED_AUTHORITY_REQUIRED", null);
                user.Current = view;
                sessionAdmission = Admission(view, user.Intent.AccessMode);
                if (view.CurrentAccessAdmission is { Status: "ADMITTED" } refreshed)
                    accessProtection?.RefreshAuthenticatedObservation(refreshed);
                SealAppliedReplication(candidate, view, budget);
            }
            return budget;
        }

        /// <summary>
        /// Seals the applied replication budget when the sealed MTU budget places replication in
        /// WireGuard's reserved bytes.
        /// </summary>
        static void SealAppliedReplication(ManagedTunnelBinding candidate, ProductSessionView view, FrozenPacketBudget budget)
        {
            var sealedBudget = view.MtuBudget;
            if (sealedBudget.ReplicationPlacement == "wireguard_reserved_byte")
                candidate.SealAppliedReplicationBudget(new AppliedReplicationBudget(candidate.SessionId,
                    sealedBudget.BudgetId, view.SessionVersion, view.NodeAppliedSessionVersion,
                    sealedBudget.Status, view.NodeApplicationStatus, sealedBudget.Contract,
                    sealedBudget.ReplicationPlacement, sealedBudget.ReservedReplicationBytes,
                    budget.UplinkInnerIpv4, budget.DownlinkInnerIpv4, budget.UplinkOuterIpv4,
                    budget.DownlinkOuterIpv4));
        }

        /// <summary>
        /// Records the caller process that owns the current identity: its pin, the exit watch,
        /// retire and exit tasks, and a count of its requests still in flight.
        /// </summary>
        sealed class PipeSessionOwner
        {
            internal IAsyncDisposable Watch;
            /// <summary>
            /// RetireTask finishing with true means the watch and pin were released. ExitTask is
            /// set once the owner's process exit is being handled.
            /// </summary>
            internal Task<bool> RetireTask; internal Task ExitTask;
            internal int PendingRequests;
            /// <summary>
            /// Completed whenever PendingRequests is zero; a new incomplete source is created when
            /// the count rises from zero.
            /// </summary>
            internal TaskCompletionSource<bool> RequestsDrained;
            public PipeSessionOwner(
                PipeProcessInstance instance, string localIdentityId, IPipeProcessPin pin)
            {
                Instance = instance;
                LocalIdentityId = localIdentityId;
                Pin = pin;
                RequestsDrained = Drained();
            }
            internal PipeProcessInstance Instance { get; }
            internal string LocalIdentityId { get; }
            internal IPipeProcessPin Pin { get; }
            internal bool IsRetired =>
                RetireTask is { IsCompletedSuccessfully: true, Result: true };
            internal bool IsRetiring => RetireTask is { IsCompleted: false };
            static TaskCompletionSource<bool> Drained()
            {
                var value = new TaskCompletionSource<bool>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                value.SetResult(true);
                return value;
            }
        }

        PipeSessionOwner pipeOwner;
        readonly IUserSessionConnectionFactory userSessionFactory;
        DorroTia.Client.Contracts.UserSessionStatus lastUserSession;

        /// <summary>
        /// The seven operations that create, use or tear down the identity owned by a pipe caller.
        /// </summary>
        internal static bool IsPipeOwnerControl(LocalIpcOperation request) => request is
            LocalIpcOperation.PrepareConnectionIdentity or
            LocalIpcOperation.DestroyConnectionIdentity or
            LocalIpcOperation.StopManagedTunnel or
            LocalIpcOperation.SetSelectedApplications or
            LocalIpcOperation.StartUserSession or
            LocalIpcOperation.StopUserSession or
            LocalIpcOperation.BindProcessGame;

        /// <summary>
        /// Checks that a pipe caller may run a request. Cleanup operations from LocalSystem or
        /// administrators bypass ownership; everyone else must be interactive. With no owner, a
        /// start-type request on an idle, unprepared, unbound coordinator pins the caller as owner.
        /// Afterwards only the same live process may act, a retired owner is renewed for new work,
        /// and identities must match.
        /// </summary>
        internal Task<LocalIpcResponse> AuthorizeOperation(PipeCallerIdentity caller, LocalIpcOperation request,
            string localIdentityId, Func<Task<LocalIpcResponse>> execute)
        {
            if (!caller.TryGetProcess(out var instance))
                return PipeDenied(request);
            var cleanup = request is LocalIpcOperation.DestroyConnectionIdentity or
                LocalIpcOperation.StopManagedTunnel or LocalIpcOperation.StopUserSession;
            var stop = request is LocalIpcOperation.StopManagedTunnel or LocalIpcOperation.StopUserSession;
            var privileged = cleanup && (caller.IsLocalSystem || caller.IsAdministrator);
            if (!privileged && !caller.IsInteractive)
                return PipeDenied(request);
            // Binding a process game with nothing owned needs no owner, so it runs without a pin.
            if (request == LocalIpcOperation.BindProcessGame)
            {
                bool unowned;
                lock (gate)
                    unowned = !hostStopping && operation == null && state == ManagedTunnelRuntimeState.Idle;
                if (unowned)
                    return execute();
            }
            PipeSessionOwner counted = null;
            Task<LocalIpcResponse> submitted = null;
            lock (gate)
            {
                var owner = pipeOwner;
                if (hostStopping && !privileged)
                    return PipeDenied(request);
                if (owner == null && !privileged)
                {
                    var status = identities.GetStatus();
                    if (state != ManagedTunnelRuntimeState.Idle || status.HasPreparedIdentity || binding != null)
                        return PipeDenied(request);
                    if (request is LocalIpcOperation.PrepareConnectionIdentity or
                        LocalIpcOperation.SetSelectedApplications or
                        LocalIpcOperation.StartUserSession or LocalIpcOperation.BindProcessGame)
                    {
                        // A request naming a different identity than the stored one is rejected
                        // before any pin is taken.
                        if (localIdentityId != null && localIdentityId != status.LocalIdentityId)
                            return Task.FromResult(PipeFailure(request, LocalIpcErrorCode.IdentityMismatch,
                                "The identity did not match."));
                        try
                        {
                            pipeOwner = owner = CreatePipeOwner(caller, instance, status.LocalIdentityId);
                        }
                        catch
                        {
                            return PipeDenied(request);
                        }
                    }
                    else if (!cleanup)
                        return PipeDenied(request);
                }
                if (owner != null)
                {
                    if (!privileged)
                    {
                        if (owner.Instance != instance || owner.ExitTask != null)
                            return PipeDenied(request);
                        // A retired owner can be renewed for the same process and identity, but
                        // only after its earlier requests have finished. Cleanup requests run
                        // against the retired owner as it is.
                        if (owner.IsRetired)
                        {
                            if (!cleanup)
                            {
                                if (owner.PendingRequests != 0)
                                    return Task.FromResult(PipeFailure(request, LocalIpcErrorCode.Busy,
                                        "The original caller request is still completing."));
                                try
                                {
                                    pipeOwner = owner = CreatePipeOwner(caller, instance, owner.LocalIdentityId);
                                }
                                catch
                                {
                                    return PipeDenied(request);
                                }
                            }
                        }
                        else if (!stop &&
                            (owner.IsRetiring || ReadPipePinState(owner.Pin) != PipeProcessState.Alive))
                            return PipeDenied(request);
                    }
                    if (localIdentityId != null && localIdentityId != owner.LocalIdentityId)
                        return Task.FromResult(PipeFailure(request, LocalIpcErrorCode.IdentityMismatch,
                            "The identity did not match."));
                    if (request == LocalIpcOperation.DestroyConnectionIdentity)
                        return DestroyForPipeOwnerAsync(owner, request, execute);
                    // Every request is counted except a stop while Idle, so retiring the pin waits
                    // for work that may still touch the tunnel.
                    if (!stop || state != ManagedTunnelRuntimeState.Idle)
                    {
                        counted = owner;
                        if (owner.PendingRequests++ == 0)
                            owner.RequestsDrained = new TaskCompletionSource<bool>(
                                TaskCreationOptions.RunContinuationsAsynchronously);
                    }
                }
                // Most requests start inside the lock so their first synchronous step sees the
                // state just checked. BindProcessGame and stops of a running tunnel start after
                // the lock is released.
                if (request != LocalIpcOperation.BindProcessGame &&
                    (!stop || state == ManagedTunnelRuntimeState.Idle))
                {
                    try
                    {
                        submitted = execute();
                    }
                    catch
                    {
                        // If execute throws synchronously, the count taken above is returned
                        // before rethrowing so RequestsDrained can still complete.
                        ReleasePipeRequestLocked(counted);
                        throw;
                    }
                }
            }
            if (submitted == null)
            {
                try
                {
                    submitted = execute();
                }
                catch
                {
                    lock (gate)
                        ReleasePipeRequestLocked(counted);
                    throw;
                }
            }
            return CompletePipeRequestAsync(counted, submitted);
        }

        /// <summary>
        /// Retains the caller's pin, checks it is the same process instance and alive, and
        /// registers an exit callback. The pin is disposed on every failure so nothing leaks.
        /// </summary>
        PipeSessionOwner CreatePipeOwner(PipeCallerIdentity caller, PipeProcessInstance instance,
            string localIdentityId)
        {
            var pin = caller.ProcessPin.Retain();
            if (pin.Instance != instance || pin.ReadState() != PipeProcessState.Alive)
            {
                pin.Dispose();
                throw new InvalidOperationException("PIPE_OWNER_PIN_UNKNOWN");
            }
            var current = new PipeSessionOwner(instance, localIdentityId, pin);
            try
            {
                current.Watch = pin.WatchExit(() => OnPipeOwnerExit(current));
            }
            catch
            {
                pin.Dispose();
                throw;
            }
            return current;
        }

        /// <summary>
        /// The request count is released when the request finishes, whether it returns or throws.
        /// </summary>
        async Task<LocalIpcResponse> CompletePipeRequestAsync(PipeSessionOwner current,
            Task<LocalIpcResponse> submitted)
        {
            try
            {
                return await submitted.ConfigureAwait(false);
            }
            finally
            {
                lock (gate)
                    ReleasePipeRequestLocked(current);
            }
        }

        /// <summary>
        /// Caller holds gate. When the last request finishes, waiters on RequestsDrained wake up. A
        /// retired owner is also dropped once the tunnel is Idle and the stored identity is no
        /// longer its own.
        /// </summary>
        void ReleasePipeRequestLocked(PipeSessionOwner current)
        {
            if (current == null || --current.PendingRequests != 0) return;
            current.RequestsDrained.TrySetResult(true);
            if (ReferenceEquals(pipeOwner, current) && current.IsRetired &&
                state == ManagedTunnelRuntimeState.Idle &&
                identities.GetStatus().LocalIdentityId != current.LocalIdentityId)
                pipeOwner = null;
        }

        /// <summary>
        /// An exception reading the pin becomes Unknown, which AuthorizeOperation treats as not
        /// alive.
        /// </summary>
        static PipeProcessState ReadPipePinState(IPipeProcessPin pin)
        {
            try
            {
                return pin.ReadState();
            }
            catch
            {
                return PipeProcessState.Unknown;
            }
        }

        /// <summary>
        /// Destroying the identity first needs the owner to be current, not handling an exit, with
        /// no pending requests and Idle. The pin is retired, the conditions are checked again after
        /// that await, then the destroy runs. The owner is dropped once the identity has changed.
        /// </summary>
        async Task<LocalIpcResponse> DestroyForPipeOwnerAsync(PipeSessionOwner current, LocalIpcOperation request,
            Func<Task<LocalIpcResponse>> execute)
        {
            await Task.Yield();
            lock (gate)
                if (!ReferenceEquals(pipeOwner, current) || current.ExitTask is { IsCompleted: false } ||
                    current.PendingRequests != 0 || state != ManagedTunnelRuntimeState.Idle)
                    return PipeFailure(request, LocalIpcErrorCode.IdentityInUse, "The identity is in use.");
            if (!await RetirePipePinAsync(current).ConfigureAwait(false))
                return PipeFailure(request, LocalIpcErrorCode.CleanupIncomplete,
                    "Caller process wait cleanup is incomplete.");
            Task<LocalIpcResponse> submitted;
            lock (gate)
            {
                if (!ReferenceEquals(pipeOwner, current) || current.PendingRequests != 0 ||
                    state != ManagedTunnelRuntimeState.Idle)
                    return PipeFailure(request, LocalIpcErrorCode.IdentityInUse, "The identity is in use.");
                submitted = execute();
            }
            var response = await submitted.ConfigureAwait(false);
            lock (gate)
                if (response.Success && ReferenceEquals(pipeOwner, current) &&
                    identities.GetStatus().LocalIdentityId != current.LocalIdentityId)
                    pipeOwner = null;
            return response;
        }

        /// <summary>
        /// Starts at most one exit handler at a time, and none for a retired or replaced owner.
        /// </summary>
        void OnPipeOwnerExit(PipeSessionOwner current)
        {
            lock (gate)
            {
                if (!ReferenceEquals(pipeOwner, current) || current.IsRetired ||
                    current.ExitTask is { IsCompleted: false })
                    return;
                current.ExitTask = StopExitedPipeOwnerAsync(current);
            }
        }

        /// <summary>
        /// Handles the owner's process exit. After confirming the exit and that the identity and
        /// operation are still this owner's, it marks a running operation INSTANCE_CRASHED, stops
        /// it, waits for in-flight requests, retires the pin and destroys the identity. Any step
        /// that fails ends quietly and leaves the owner in place.
        /// </summary>
        async Task StopExitedPipeOwnerAsync(PipeSessionOwner current)
        {
            await Task.Yield();
            try
            {
                lock (gate)
                {
                    if (!ReferenceEquals(pipeOwner, current) || current.IsRetired ||
                        current.Pin.ReadState() != PipeProcessState.Exited ||
                        identities.GetStatus().LocalIdentityId != current.LocalIdentityId ||
                        operation != null && operation.IdentityId != current.LocalIdentityId)
                        return;
                    if (operation is { StopRequested: false } crashed)
                        crashed.EndReason = "INSTANCE_CRASHED";
                }
                // An incomplete stop leaves the identity and pin as they are, so nothing is
                // destroyed while resources may still be held.
                if (!(await StopAsync(current.LocalIdentityId, CancellationToken.None).ConfigureAwait(false)).Success)
                    return;
                Task drained;
                lock (gate)
                    drained = current.RequestsDrained.Task;
                await drained.ConfigureAwait(false);
                if (!await RetirePipePinAsync(current).ConfigureAwait(false))
                    return;
                lock (gate)
                {
                    if (!ReferenceEquals(pipeOwner, current) || operation != null ||
                        state != ManagedTunnelRuntimeState.Idle ||
                        identities.GetStatus().LocalIdentityId != current.LocalIdentityId)
                        return;
                    var destroyed = DestroyConnectionIdentity(current.LocalIdentityId);
                    if ((destroyed is IdentityDestroyResult.Destroyed or IdentityDestroyResult.AlreadyAbsent) &&
                        identities.GetStatus().LocalIdentityId != current.LocalIdentityId)
                        pipeOwner = null;
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
            {
            }
        }

        /// <summary>
        /// Returns true when there is nothing to retire: the stopped operation is no longer
        /// current, or no owner holds its identity.
        /// </summary>
        internal async Task<bool> RetirePipeOwnerForStopAsync(TunnelOperation stopped)
        {
            PipeSessionOwner current;
            lock (gate)
            {
                current = pipeOwner;
                if (!ReferenceEquals(operation, stopped) || current == null ||
                    current.LocalIdentityId != stopped.IdentityId)
                    return true;
            }
            return await RetirePipePinAsync(current).ConfigureAwait(false);
        }

        /// <summary>
        /// After a successful host stop, waits until the idle owner's requests have drained and
        /// releases its pin. A failed pin release turns the result into CleanupIncomplete.
        /// </summary>
        internal async Task<ManagedTunnelOperationResult> FinishHostStopWithPipeOwnerAsync(
            Task<ManagedTunnelOperationResult> submitted)
        {
            var result = await submitted.ConfigureAwait(false);
            if (!result.Success)
                return result;
            PipeSessionOwner current;
            Task drained;
            lock (gate)
            {
                current = pipeOwner;
                if (current == null || state != ManagedTunnelRuntimeState.Idle || operation != null)
                    return result;
                drained = current.RequestsDrained.Task;
            }
            await drained.ConfigureAwait(false);
            return await RetirePipePinAsync(current).ConfigureAwait(false)
                ? result
                : new ManagedTunnelOperationResult(false, LocalIpcErrorCode.CleanupIncomplete,
                    "Caller process wait cleanup is incomplete.");
        }

        /// <summary>
        /// Shares one retire attempt per owner and starts a new one only after the previous attempt
        /// completed with false.
        /// </summary>
        Task<bool> RetirePipePinAsync(PipeSessionOwner current)
        {
            lock (gate)
            {
                if (current.RetireTask == null ||
                    current.RetireTask is { IsCompletedSuccessfully: true, Result: false })
                    current.RetireTask = JoinPipePinAsync(current);
                return current.RetireTask;
            }
        }

        /// <summary>
        /// Releases the exit watch before the pin. Any failure returns false instead of throwing,
        /// so callers can report incomplete cleanup.
        /// </summary>
        static async Task<bool> JoinPipePinAsync(PipeSessionOwner current)
        {
            await Task.Yield();
            try
            {
                await current.Watch.DisposeAsync().ConfigureAwait(false);
                current.Pin.Dispose();
                return true;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
            {
                return false;
            }
        }

        static Task<LocalIpcResponse> PipeDenied(LocalIpcOperation request) =>
            Task.FromResult(PipeFailure(request, LocalIpcErrorCode.Unauthorized,
                "Caller does not own the current operation."));

        /// <summary>
        /// Builds a failure reply with a fixed protocol version and the request's operation.
        /// </summary>
        static LocalIpcResponse PipeFailure(LocalIpcOperation request, LocalIpcErrorCode error, string message) =>
            new LocalIpcResponse
            {
                ProtocolVersion = 16,
                Operation = request,
                Success = false,
                ErrorCode = error,
                Message = message,
            };

        /// <summary>
        /// Accepts a user session start and returns at once; the start runs in the background. The
        /// request, identity and application list are checked before the lock. A repeat of the same
        /// intent is accepted again, any other request is refused while owned, and the policy
        /// reference and selection must agree with the bound policy.
        /// </summary>
        internal ManagedTunnelOperationResult StartUserSession(
            DorroTia.Client.Contracts.UserSessionStartRequest request, PipeCallerIdentity caller)
        {
            if (userSessionFactory == null || !caller.TryGetProcess(out var instance))
                return new ManagedTunnelOperationResult(false, LocalIpcErrorCode.Unauthorized,
                    "USER_SESSION_AUTHORITY_UNAVAILABLE");
            if (identities.GetStatus().LocalIdentityId != request.LocalIdentityId ||
                !UserSessionRequestValidation.IsAccessProtectionRequest(request.AccessMode,
                    request.AccessProtectionVersion, request.ReplicationProfile) ||
                !SelectedApplicationPolicy.TryNormalize(request.SelectedApplications, out var applications))
                return new ManagedTunnelOperationResult(false, LocalIpcErrorCode.InvalidRequest,
                    "USER_SESSION_INTENT_INVALID");
            TunnelOperation current;
            bool recoverObserver;
            lock (gate)
            {
                if (operation?.User is { } existing)
                    return existing.SameIntent(request)
                        ? new ManagedTunnelOperationResult(true, LocalIpcErrorCode.None, "Already accepted.")
                        : new ManagedTunnelOperationResult(false, LocalIpcErrorCode.Busy,
                            "The current operation is still owned.");
                if (hostStopping || state != ManagedTunnelRuntimeState.Idle || binding != null)
                    return new ManagedTunnelOperationResult(false, LocalIpcErrorCode.Busy,
                        "The current local resource is still owned.");
                if (request.ClientVersion?.IsRetired ?? false)
                    return new ManagedTunnelOperationResult(false, LocalIpcErrorCode.InvalidRequest,
                        "CLIENT_VERSION_RETIRED");
                if (!backend.IsSupported)
                    return new ManagedTunnelOperationResult(false, LocalIpcErrorCode.ManagedNetworkingUnavailable,
                        "Managed networking is unavailable.");
                // A policy-bound start needs the same admitting policy, no manual applications,
                // and a matching scope when one is given. Without a reference, no policy or scope
                // may be present, and applications are required if the backend needs them.
                if (request.PolicyBindingRef is { } reference)
                {
                    if (boundPolicy == null || boundPolicy.Reference != reference || !boundPolicy.CanAdmitNewFlow ||
                        applications.Count != 0 ||
                        !string.IsNullOrEmpty(request.SelectedScopeId) && boundPolicy.ScopeId != request.SelectedScopeId)
                        return new ManagedTunnelOperationResult(false, LocalIpcErrorCode.InvalidRequest,
                            "POLICY_UNAVAILABLE");
                }
                else if (boundPolicy != null || !string.IsNullOrEmpty(request.SelectedScopeId) ||
                    backend.RequiresSelectedApplications && applications.Count == 0)
                    return new ManagedTunnelOperationResult(false, LocalIpcErrorCode.InvalidRequest,
                        "SELECTION_AUTHORITY_CONFLICT");
                // Prepare returns null for an identity that does not match the store, which
                // becomes IdentityMismatch.
                var prepared = identities.Prepare(request.LocalIdentityId);
                if (prepared == null)
                    return new ManagedTunnelOperationResult(false, LocalIpcErrorCode.IdentityMismatch,
                        "The identity did not match.");
                selectedApplications = applications;
                current = new TunnelOperation(this, prepared.LocalIdentityId)
                {
                    User = new UserOperation(request, instance.UserSid, boundPolicy?.DisplayKind != "app"),
                };
                operation = current;
                localCleanupOwner = null;
                state = ManagedTunnelRuntimeState.Starting;
                lastDisconnectReason = null;
                lastUserSession = null;
                // Observer recovery is needed when the observer asks for it and the start is
                // process-based, which includes starts without a bound policy.
                recoverObserver = (boundPolicy?.HasProcessPolicies ?? true) &&
                    (processObserver?.RecoveryRequired ?? false);
            }
            current.User.Diagnostic.Record(ServiceRuntimeLog.Stage.Start, ServiceRuntimeLog.Result.Begun,
                null, null, null);
            RunUserStartAsync(current, recoverObserver);
            return new ManagedTunnelOperationResult(true, LocalIpcErrorCode.None, "Accepted.");
        }

        /// <summary>
        /// Stops the matching user session. With no match and nothing running, it destroys the
        /// identity and records an Idle status if one was destroyed. The final StopAsync call then
        /// reports Already stopped.
        /// </summary>
        internal Task<ManagedTunnelOperationResult> StopUserSessionAsync(string key, string localIdentityId)
        {
            string identityId;
            lock (gate)
            {
                identityId = operation?.User?.Intent.OperationKey == key &&
                    operation.IdentityId == localIdentityId
                    ? operation.IdentityId
                    : null;
                if (identityId == null)
                {
                    if (operation != null || state != ManagedTunnelRuntimeState.Idle || binding != null)
                        return Completed(LocalIpcErrorCode.IdentityMismatch, "The current operation did not match.");
                    var destroyed = DestroyConnectionIdentity(localIdentityId);
                    if (destroyed is not (IdentityDestroyResult.Destroyed or IdentityDestroyResult.AlreadyAbsent))
                        return Completed(LocalIpcErrorCode.IdentityMismatch, "The identity did not match.");
                    if (destroyed == IdentityDestroyResult.Destroyed)
                        lastUserSession = new DorroTia.Client.Contracts.UserSessionStatus
                        {
                            OperationKey = key,
                            Phase = "Idle",
                        };
                    identityId = localIdentityId;
                }
                else if (operation.User.Phase != "Failed")
                    operation.User.Phase = "Stopping";
            }
            return StopAsync(identityId, CancellationToken.None);
        }

        /// <summary>
        /// Refreshes login on the live connection. The read is linked to StartToken so a stop
        /// cancels it, and the result is applied only after checking under the lock that the
        /// operation, user and connection are still the same. With no connection it succeeds as a
        /// no-op.
        /// </summary>
        internal async Task<ManagedTunnelOperationResult> RefreshUserCredentialsAsync(string key,
            DorroTia.Client.Contracts.UserSessionCredentials credentials, PipeCallerIdentity caller,
            CancellationToken token)
        {
            TunnelOperation current;
            UserOperation user;
            UserSessionConnection connection;
            lock (gate)
            {
                current = operation?.User?.Intent.OperationKey == key ? operation : null;
                user = current?.User;
                connection = user?.Connection;
            }
            if (connection == null)
                return new ManagedTunnelOperationResult(true, LocalIpcErrorCode.None, "No active session.");
            using var refresh = CancellationTokenSource.CreateLinkedTokenSource(token, current.StartToken);
            var refreshed = await connection.ReadRefreshAsync(credentials, refresh.Token).ConfigureAwait(false);
            lock (gate)
            {
                ThrowIfRefreshStale();
                connection.Sessions.RefreshLogin(refreshed);
                user.Credentials = credentials;
            }
            return new ManagedTunnelOperationResult(true, LocalIpcErrorCode.None, "OK");

            void ThrowIfRefreshStale()
            {
                token.ThrowIfCancellationRequested();
                refresh.Token.ThrowIfCancellationRequested();
                CheckUserCurrent(current);
                if (!ReferenceEquals(current.User, user) || !ReferenceEquals(user.Connection, connection))
                    throw new OperationCanceledException(refresh.Token);
            }
        }

        /// <summary>
        /// Keeps the session but records the refresh failure; GetStatus then reports the tunnel as
        /// degraded.
        /// </summary>
        void MarkUserControlUnavailable(TunnelOperation current, string reason)
        {
            lock (gate)
            {
                if (!ReferenceEquals(operation, current) || current.StopRequested || current.User is not { } user)
                    return;
                user.ControlUnavailable = true;
                user.ErrorCode = reason ?? "SESSION_PROOF_UNAVAILABLE";
                user.FailureStage = "SessionRefresh";
            }
        }

        /// <summary>
        /// The stop's state changes run inside backend.CommitSessionEnd's callback, where
        /// CheckUserCurrent throws for a stale operation. The completion is created there and used
        /// by RunStopAsync after the callback returns.
        /// </summary>
        void StopForRemoteEnd(TunnelOperation current, ProductSessionView ended, string reason)
        {
            TaskCompletionSource<ManagedTunnelOperationResult> completion = null;
            backend.CommitSessionEnd(() =>
            {
                lock (gate)
                {
                    CheckUserCurrent(current);
                    var user = current.User;
                    user.RemoteEnded = true;
                    if (ended != null)
                        user.Current = ended;
                    current.EndReason = reason;
                    current.StopRequested = true;
                    if (user.Phase != "Failed")
                        user.Phase = "Stopping";
                    state = ManagedTunnelRuntimeState.Stopping;
                    if (stopTask == null)
                    {
                        completion = new TaskCompletionSource<ManagedTunnelOperationResult>(
                            TaskCreationOptions.RunContinuationsAsynchronously);
                        stopTask = completion.Task;
                    }
                }
            });
            TryCancelStart(current.StartCancellation);
            if (completion != null)
                RunStopAsync(current, completion);
        }

        /// <summary>
        /// Throws SESSION_APPLIED_AUTHORITY_REQUIRED when no admission has been recorded yet.
        /// </summary>
        DateTimeOffset InitialDeadline(TunnelOperation current)
        {
            lock (gate)
            {
                CheckUserCurrent(current);
                return (sessionAdmission ??
                    throw new ProductProtocolException("SESSION_APPLIED_AUTHORITY_REQUIRED", null))
                    .InitialAdmissionDeadline;
            }
        }

        /// <summary>
        /// Entry is ready when the session is wanted active, not terminated, pending or active, and
        /// its budget is ready for entry or measuring with an access probe.
        /// </summary>
        static bool IsMtuEntryReady(ProductSessionView view) =>
            view.DesiredState == "ACTIVE" && view.TerminationReason == "NONE" &&
            view.LifecycleState is "PENDING" or "ACTIVE" &&
            view.MtuBudget is { Status: "ENTRY_READY" or "MEASURING", AccessProbe: not null };

        /// <summary>
        /// Applied means the session is usable, its budget is sealed, and the node reports APPLIED.
        /// </summary>
        static bool IsAppliedActive(ProductSessionView view) =>
            ManagedSessionDescriptor.IsUsableActive(view) && view.MtuBudget?.Status == "SEALED" &&
            view.NodeApplicationStatus == "APPLIED";

        /// <summary>
        /// Transport errors and most product errors count as temporary; the four listed product
        /// codes are treated as final.
        /// </summary>
        static bool IsTemporarySessionRead(Exception ex) =>
            ex is OperationCanceledException or HttpRequestException or IOException ||
            ex is ProductSessionException { Error.Code: not ("UNAUTHENTICATED" or "FORBIDDEN" or "HOLD" or "CONFLICT") };

        /// <summary>
        /// Builds an admission only from an applied view. The access admission is kept only when
        /// access mode is not "off" and the admission is current by the coordinator's clock.
        /// </summary>
        UserSessionAdmission Admission(ProductSessionView view, string accessMode)
        {
            if (!IsAppliedActive(view))
                throw new ProductProtocolException("SESSION_APPLIED_AUTHORITY_REQUIRED", null);
            var access = accessMode != "off" && (view.CurrentAccessAdmission?.IsCurrent(clock) ?? false)
                ? view.CurrentAccessAdmission
                : null;
            return new UserSessionAdmission
            {
                SessionId = view.SessionId,
                InitialAdmissionDeadline = InitialAdmissionDeadline(view),
                AccessProtection = access,
                TrafficAdmission = view.CurrentTrafficAdmission,
            };
        }

        /// <summary>
        /// Throws OperationCanceledException when the operation is stale, stopping or cancelled, so
        /// the calling startup loops exit through the normal cancellation path.
        /// </summary>
        void CheckUserCurrent(TunnelOperation current)
        {
            if (!ReferenceEquals(operation, current) || current.StopRequested)
                throw new OperationCanceledException(current.StartToken);
            current.StartToken.ThrowIfCancellationRequested();
        }

        static DateTimeOffset InitialAdmissionDeadline(ProductSessionView view) =>
            ProductSessionValidation.ParseTimestamp(view.InitialAdmissionDeadline);

        static TimeSpan Earlier(TimeSpan first, TimeSpan second) => first < second ? first : second;

        /// <summary>
        /// The attempted flag is set before the early returns, so a cleanup retry never sends a
        /// second intent. The intent is skipped after a remote end or a start that never succeeded.
        /// It gets 1 s, and failures are only logged.
        /// </summary>
        async Task SendUserStopIntentOnceAsync(TunnelOperation current)
        {
            var user = current.User;
            if (user == null || user.StopIntentAttempted) return;
            user.StopIntentAttempted = true;
            if (user.RemoteEnded || !current.BackendStartSucceeded || user.Current is not { } view) return;
            try
            {
                using var submission = new CancellationTokenSource(TimeSpan.FromSeconds(1), clock);
                await backend.SendSessionStopAsync(current.IdentityId, view.SessionId, submission.Token)
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
            {
                ServiceRuntimeLog.Warning("SESSION_STOP_SEND_UNAVAILABLE category=" + ex.GetType().Name,
                    nameof(SendUserStopIntentOnceAsync));
            }
        }

        /// <summary>
        /// When a create attempt may have been applied by a start that never succeeded, cancelling
        /// that attempt runs in the background and disposes the connection itself. Otherwise the
        /// connection is disposed here.
        /// </summary>
        void ReleaseUserSession(TunnelOperation current)
        {
            if (current.User is not { Connection: { } connection } user) return;
            user.Connection = null;
            if (user.GameExit is { } gameExit && user.Current is { } view)
                connection.QueueGameExitReport(gameExit, view.SessionId,
                    user.SelectedRouteId ?? user.Intent.RouteId, user.Intent.ExpectedPathId, user.Credentials);
            if (!user.RemoteEnded && !current.BackendStartSucceeded &&
                user.Attempt is { OutcomeMayBeApplied: true } attempt)
            {
                CancelFailedStartOnceAsync(connection, attempt, current.EndReason);
                return;
            }
            connection.Dispose();
        }

        /// <summary>
        /// Gives cancellation 5 s and always disposes the connection, even when cancellation fails.
        /// </summary>
        static async Task CancelFailedStartOnceAsync(UserSessionConnection connection, SessionCreateAttempt attempt,
            string reason)
        {
            try
            {
                using var budget = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                await connection.Sessions.CancelCreateAttemptAsync(attempt, budget.Token, reason)
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
            {
                ServiceRuntimeLog.Warning("FAILED_START_CANCEL_UNAVAILABLE category=" + ex.GetType().Name,
                    nameof(CancelFailedStartOnceAsync));
            }
            finally
            {
                connection.Dispose();
            }
        }

        /// <summary>
        /// REMOTE_END_CONFIRMED is stored as null, so Status falls back to the server's termination
        /// reason instead of a local one.
        /// </summary>
        void FreezeUserEnd(TunnelOperation current)
        {
            lock (gate)
            {
                if (current.User is { } user)
                    user.OperationEndReason = current.EndReason == "REMOTE_END_CONFIRMED" ? null : current.EndReason;
            }
        }

        /// <summary>
        /// Cancels the retry loops first, so their backoff delays end, then waits for the host stop
        /// and pin release, then for all loops to finish.
        /// </summary>
        async Task<ManagedTunnelOperationResult> FinishUserHostStopAsync(Task<ManagedTunnelOperationResult> localStop)
        {
            localShutdown.Cancel();
            var result = await FinishHostStopWithPipeOwnerAsync(localStop).ConfigureAwait(false);
            Task[] continuations;
            lock (gate)
                continuations = localStopContinuations.Values.ToArray();
            await Task.WhenAll(continuations).ConfigureAwait(false);
            return result;
        }

        /// <summary>
        /// State of one user session operation. Intent keeps the request with its credential token
        /// emptied; the full credentials live only in Credentials, which a refresh replaces.
        /// </summary>
        internal sealed class UserOperation
        {
            internal readonly DorroTia.Client.Contracts.UserSessionStartRequest Intent;
            internal DorroTia.Client.Contracts.UserSessionCredentials Credentials;
            internal readonly string OwnerSid;
            internal bool ControlUnavailable;
            internal bool RemoteEnded;
            internal bool CreateSubmitted;
            internal bool StopIntentAttempted;
            internal string Phase = "PreparingIdentity";
            internal string ErrorCode;
            internal string FailureStage;
            internal string SelectedRouteId;
            internal string OperationEndReason;
            internal IReadOnlyDictionary<string, string> RouteReadErrors;
            internal UserSessionConnection Connection;
            internal SessionCreateAttempt Attempt;
            internal readonly DorroTia.Client.Service.Traffic.GameExitObservation GameExit;
            internal ProductSessionView Current;
            internal Task RefreshTask;
            internal readonly ServiceRuntimeLog.Attempt Diagnostic = new();
            internal readonly TaskCompletionSource<ManagedTunnelOperationResult> StartResult =
                new(TaskCreationOptions.RunContinuationsAsynchronously);
            internal UserOperation(DorroTia.Client.Contracts.UserSessionStartRequest intent,
                string sid, bool observeGameExit = true)
            {
                Intent = intent with
                {
                    Credentials = intent.Credentials with { Token = "" },
                };
                Credentials = intent.Credentials;
                OwnerSid = sid;
                // Game exit is observed only when asked for and a scope is selected.
                if (observeGameExit && !string.IsNullOrEmpty(intent.SelectedScopeId))
                    GameExit = new(intent.SelectedScopeId);
            }
            /// <summary>
            /// Compares every intent field except the credential token, so a retried start with a
            /// new token counts as the same intent. A null scope equals an empty one, and
            /// applications must appear in the same order.
            /// </summary>
            internal bool SameIntent(DorroTia.Client.Contracts.UserSessionStartRequest other) =>
                Intent.OperationKey == other.OperationKey &&
                Intent.LocalIdentityId == other.LocalIdentityId &&
                Intent.Credentials.Origin == other.Credentials.Origin &&
                Intent.Credentials.AccountId == other.Credentials.AccountId &&
                Intent.Credentials.DeviceId == other.Credentials.DeviceId &&
                (Intent.SelectedScopeId ?? "") == (other.SelectedScopeId ?? "") &&
                Intent.RouteId == other.RouteId &&
                Intent.ExpectedPathId == other.ExpectedPathId &&
                Intent.ExpectedPathVersion == other.ExpectedPathVersion &&
                Intent.AccessMode == other.AccessMode &&
                Intent.AccessProtectionVersion == other.AccessProtectionVersion &&
                Intent.ReplicationProfile == other.ReplicationProfile &&
                Intent.AutomaticRoute == other.AutomaticRoute &&
                Intent.PolicyBindingRef == other.PolicyBindingRef &&
                Intent.SelectedApplications.SequenceEqual(other.SelectedApplications);
            /// <summary>
            /// The runtime state decides the phase: Active is Connected, Idle with an error code is
            /// Failed, and only Starting uses Phase. A closed session's termination reason wins
            /// over the local end reason unless it is NONE or empty.
            /// </summary>
            internal DorroTia.Client.Contracts.UserSessionStatus Status(
                ManagedTunnelRuntimeState runtime)
            {
                var phase = runtime switch
                {
                    ManagedTunnelRuntimeState.Active => "Connected",
                    ManagedTunnelRuntimeState.Stopping => "Stopping",
                    ManagedTunnelRuntimeState.Idle => ErrorCode == null ? "Idle" : "Failed",
                    _ => Phase,
                };
                var view = Current;
                return new DorroTia.Client.Contracts.UserSessionStatus
                {
                    OperationKey = Intent.OperationKey,
                    Phase = phase,
                    SessionId = Current?.SessionId,
                    ErrorCode = ErrorCode,
                    FailureStage = FailureStage,
                    TerminationReason = view?.DesiredState == "CLOSED" &&
                        view.TerminationReason is not ("NONE" or "")
                        ? view.TerminationReason
                        : OperationEndReason,
                    RouteId = Intent.AutomaticRoute ? SelectedRouteId : null,
                    AutomaticRoute = Intent.AutomaticRoute,
                    RouteReadErrors = RouteReadErrors,
                    LineMetrics = runtime == ManagedTunnelRuntimeState.Active
                        ? Current?.LineMetrics
                        : null,
                    NodeApplicationStatus = Current?.NodeApplicationStatus,
                    NodeAppliedSessionVersion = Current?.NodeAppliedSessionVersion,
                };
            }
        }
    }
}
