/*
 * Drives one local tunnel connection at a time through a client service. ConnectAsync records a
 * fresh intent under the gate lock and starts an async sequence that reads the local identity and
 * then asks the service to start a user session. StopAsync asks the service to stop that session,
 * and RefreshStatusAsync polls the service and maps the reported session phase onto the controller
 * state. Each async continuation re-takes the lock and compares the intent it began with against
 * the current one by reference, so results for a replaced or disposed intent come back as
 * Cancelled and leave the state untouched.
 */
using DorroTia.Client.Contracts;

namespace DorroTia.Client.Product.Services;

public static class LocalConnectionFailureStages
{
    public const string Recovery = "RECOVERY";
    public const string PrepareIdentity = "PREPARE_IDENTITY";
    public const string JournalPreCreate = "JOURNAL_PRE_CREATE";
    public const string CreateSession = "CREATE_SESSION";
    public const string WaitActive = "WAIT_ACTIVE";
    public const string StartTunnel = "START_TUNNEL";
    public const string SetSelectedApplications = "SET_SELECTED_APPLICATIONS";
    public const string JournalConnected = "JOURNAL_CONNECTED";
    public const string Cleanup = "CLEANUP";
    public const string ActiveReadback = "ACTIVE_READBACK";
    public const string Connection = "CONNECTION";
    /// <summary>
    /// True only for exactly one of the eleven constants above, compared ordinally and
    /// case-sensitively; null or any other string yields false.
    /// </summary>
    public static bool IsBounded(string? value) => value is
        Recovery or PrepareIdentity or JournalPreCreate or CreateSession or WaitActive
        or StartTunnel or SetSelectedApplications or JournalConnected or Cleanup
        or ActiveReadback or Connection;
}

/// <summary>
/// Local current-user tunnel authority. It never calls Product, allocates routed resources,
/// contains a raw key, or accepts a request-scoped secret.
/// </summary>
public sealed class LocalConnectionController : IAsyncDisposable
{
    /// <summary>
    /// One connect attempt: its idempotency key, the account its credentials belonged to, the
    /// identity slot once read, and counters that order status reads. The controller compares
    /// intents by reference, so every ConnectAsync creates a new one, even for the same account.
    /// </summary>
    private sealed class Intent(string key, UserSessionCredentials login)
    {
        public string Key { get; } = key;
        /// <summary>
        /// Only origin, account and device are kept from the credentials, for SameAccount to
        /// compare with ordinal string equality.
        /// </summary>
        private readonly string origin = login.Origin, accountId = login.AccountId, deviceId = login.DeviceId;
        /// <summary>
        /// NextStatusRead numbers each status request, and AppliedStatusRead is the newest number
        /// already applied, so a late response is dropped. Example: reads 1 and 2 start, read 2
        /// applies first and sets AppliedStatusRead to 2, then read 1 finds 1 &lt; 2 and returns.
        /// </summary>
        public long NextStatusRead, AppliedStatusRead;
        public string? LocalIdentityId;
        /// <summary>
        /// Set by StopAsync; once true, late start results no longer overwrite state, and status
        /// reads keep the stop visible.
        /// </summary>
        public bool StopRequested;
        public bool SameAccount(UserSessionCredentials other) =>
            other.Origin == origin && other.AccountId == accountId && other.DeviceId == deviceId;
    }
    private readonly IClientService local;
    private readonly IUserSessionCredentialSource credentials;
    /// <summary>
    /// Guards every mutable field below; all reads and writes happen inside lock(gate), and no
    /// await happens while it is held.
    /// </summary>
    private readonly object gate = new();
    private Intent? intent;
    /// <summary>
    /// The running stop, handed back to concurrent StopAsync callers so that only one stop request
    /// per intent is in flight.
    /// </summary>
    private Task<LocalConnectionOperationResult>? stopTask;
    private LocalConnectionState state = LocalConnectionState.Idle;
    private ManagedTunnelStatus? observed;
    /// <summary>
    /// unconfirmed means the service may hold a session that the controller cannot currently
    /// verify, for example after an unanswered request or a status mismatch.
    /// </summary>
    private bool unconfirmed, disposed;
    private string? lastError, failureStage;

    public LocalConnectionController(IClientService local, IUserSessionCredentialSource credentials)
    {
        this.local = local ?? throw new ArgumentNullException(nameof(local));
        this.credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
    }

    public LocalConnectionState State { get { lock (gate) return state; } }
    public string? OperationKey { get { lock (gate) return intent?.Key; } }
    public ManagedTunnelStatus? ObservedLocalStatus { get { lock (gate) return observed; } }
    public bool LocalStatusUnconfirmed { get { lock (gate) return unconfirmed; } }
    /// <summary>
    /// A disconnect reason reported by the service wins over the controller's own error code.
    /// </summary>
    public string? LastDisconnectReason { get { lock (gate) return observed?.LastDisconnectReason ?? lastError; } }
    public string? LastError { get { lock (gate) return lastError; } }
    public string? FailureStage { get { lock (gate) return failureStage; } }

    public Task<LocalConnectionOperationResult> ConnectAsync(
        ConnectIntent request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // Busy while an attempt is under way or connected. A Failed state also blocks when the
            // last observed status shows a runtime that is not Idle or is still bound, because the
            // service side has not settled.
            if (state is LocalConnectionState.PreparingIdentity or LocalConnectionState.AwaitingSession
                or LocalConnectionState.StartingTunnel or LocalConnectionState.Connected
                or LocalConnectionState.Stopping
                || (state == LocalConnectionState.Failed && (observed is not null and (not { RuntimeState: "Idle" } or { Binding: not null }))))
                return Task.FromResult(new LocalConnectionOperationResult(
                    LocalConnectionOperationOutcome.Busy, state));
            // Credentials are read once, here, so a later refresh does not change what this
            // attempt sends.
            var login = credentials.GetSessionCredentials();
            // A new 32-character key per connect; it is sent as OperationKey and later matched
            // against the status session's OperationKey.
            var current = new Intent(SessionCreateAttempt.GenerateIdempotencyKey(), login);
            intent = current;
            stopTask = null;
            // Per-attempt fields are reset so errors and status from a previous intent do not show
            // through this one.
            observed = null;
            unconfirmed = false;
            lastError = failureStage = null;
            state = LocalConnectionState.PreparingIdentity;
            // The state is already PreparingIdentity before any service call begins.
            return StartCoreAsync(current, request, login, cancellationToken);
        }
    }

    private async Task<LocalConnectionOperationResult> StartCoreAsync(
        Intent current,
        ConnectIntent selection,
        UserSessionCredentials login,
        CancellationToken ct)
    {
        try
        {
            var identity = await local.GetConnectionIdentityStatusAsync(ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            lock (gate)
            {
                // A stop or a new connect during the identity read abandons this attempt.
                // StopAsync has already reset to Idle, because the identity was still unknown.
                if (disposed || !ReferenceEquals(intent, current) || current.StopRequested)
                    return new(LocalConnectionOperationOutcome.Cancelled, LocalConnectionState.Idle);
                var localId = identity.LocalIdentityId;
                // The identity must be exactly 32 characters from 0-9 and lowercase a-f. Null,
                // uppercase or any other length throws a protocol exception, which the catch below
                // records as a failure at the PreparingIdentity stage.
                if (localId is not { Length: 32 }
                    || localId.Any(c => c is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))))
                    throw new LocalIpcProtocolException("Invalid original identity slot.");
                // From here on StopAsync must call the service, since a session may exist under
                // this identity.
                current.LocalIdentityId = localId;
                state = LocalConnectionState.AwaitingSession;
            }
            // The selection is copied into the request, and SelectedApplications is snapshotted
            // with ToArray.
            await local.StartUserSessionAsync(new UserSessionStartRequest
            {
                OperationKey = current.Key,
                LocalIdentityId = current.LocalIdentityId!,
                Credentials = login,
                RouteId = selection.RouteId,
                SelectedApplications = selection.SelectedApplications.ToArray(),
                AccessMode = selection.AccessMode,
                AccessProtectionVersion = selection.AccessProtectionVersion,
                ReplicationProfile = selection.ReplicationProfile,
                SelectedScopeId = selection.SelectedScopeId,
                AutomaticRoute = selection.AutomaticRoute,
                ExpectedPathId = selection.ExpectedPathId,
                ExpectedPathVersion = selection.ExpectedPathVersion,
                PolicyBindingRef = selection.PolicyBindingRef,
                ClientVersion = selection.ClientVersion
            }, ct).ConfigureAwait(false);
            // Succeeded only means the service accepted the start. The reported state is whatever
            // the lock holds now, usually AwaitingSession until RefreshStatusAsync maps a phase.
            lock (gate)
                return ReferenceEquals(intent, current) && !disposed
                    ? ResultLocked(LocalConnectionOperationOutcome.Succeeded)
                    : new LocalConnectionOperationResult(
                        LocalConnectionOperationOutcome.Cancelled, LocalConnectionState.Idle);
        }
        catch (Exception ex) when (IsRequestFailure(ex))
        {
            lock (gate)
            {
                if (disposed || !ReferenceEquals(intent, current))
                    return new LocalConnectionOperationResult(
                        LocalConnectionOperationOutcome.Cancelled, LocalConnectionState.Idle);
                if (ReferenceEquals(intent, current) && !current.StopRequested)
                {
                    // Once the identity is known, the start may have reached the service. The
                    // outcome therefore counts as unconfirmed unless the service is unsupported or
                    // refused the request at admission, and unconfirmed keeps the state at
                    // AwaitingSession instead of Failed. Example: a cancellation after the
                    // identity read gives unconfirmed true and lastError IPC_RESPONSE_UNKNOWN.
                    unconfirmed = current.LocalIdentityId is not null
                        && ex is not NotSupportedException && !IsAdmissionRejection(ex);
                    state = unconfirmed ? LocalConnectionState.AwaitingSession : LocalConnectionState.Failed;
                    lastError = Code(ex);
                    // Stage names here come from the LocalConnectionState enum, not from
                    // LocalConnectionFailureStages.
                    failureStage = current.LocalIdentityId is null
                        ? nameof(LocalConnectionState.PreparingIdentity) : nameof(LocalConnectionState.AwaitingSession);
                }
                // When a stop was requested, the fields keep what StopAsync set; only the outcome
                // reflects the exception.
                return ResultLocked(ex is OperationCanceledException
                    ? LocalConnectionOperationOutcome.Cancelled
                    : LocalConnectionOperationOutcome.Failed);
            }
        }
    }

    public Task<LocalConnectionOperationResult> StopAsync(CancellationToken cancellationToken = default)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // Nothing was started, or a rejected start was already cleared, so stopping succeeds
            // at once.
            if (intent is null)
                return Task.FromResult(ResultLocked(LocalConnectionOperationOutcome.Succeeded));
            // Only an unfinished stop is shared; a completed one is not reused, so a failed stop
            // can be retried.
            if (stopTask is { IsCompleted: false })
                return stopTask;
            intent.StopRequested = true;
            // Without an identity no session request has been sent, so the reset is purely local.
            // The pending StartCoreAsync sees StopRequested and returns Cancelled.
            if (intent.LocalIdentityId is null)
            {
                state = LocalConnectionState.Idle;
                lastError = failureStage = null;
                unconfirmed = false;
                return Task.FromResult(ResultLocked(LocalConnectionOperationOutcome.Succeeded));
            }
            // Failed, confirmed and never observed means the service refused the start. In that
            // case a clean stop, or an admission rejection of the stop, clears the intent
            // entirely.
            var startRejected = state == LocalConnectionState.Failed && !unconfirmed && observed is null;
            state = LocalConnectionState.Stopping;
            observed = null;
            return stopTask = StopCoreAsync(intent, startRejected, cancellationToken);
        }
    }

    private async Task<LocalConnectionOperationResult> StopCoreAsync(
        Intent current,
        bool startRejected,
        CancellationToken ct)
    {
        try
        {
            await local.StopUserSessionAsync(
                current.Key, current.LocalIdentityId!, ct).ConfigureAwait(false);
            lock (gate)
            {
                // A newer connect or a dispose replaced this intent, so the result is not applied.
                if (!ReferenceEquals(intent, current) || disposed)
                    return new LocalConnectionOperationResult(
                        LocalConnectionOperationOutcome.Cancelled, LocalConnectionState.Idle);
                state = LocalConnectionState.Idle;
                unconfirmed = false;
                lastError = failureStage = null;
                // Other stops keep the intent, so RefreshStatusAsync can go on checking that the
                // service reports Idle with no binding.
                if (startRejected)
                    intent = null;
                return ResultLocked(LocalConnectionOperationOutcome.Succeeded);
            }
        }
        catch (Exception ex) when (IsRequestFailure(ex))
        {
            lock (gate)
            {
                if (disposed || !ReferenceEquals(intent, current))
                    return new LocalConnectionOperationResult(
                        LocalConnectionOperationOutcome.Cancelled, LocalConnectionState.Idle);
                // The service refused both the start and the stop, so there is nothing to tear
                // down and the stop counts as done.
                if (startRejected && IsAdmissionRejection(ex))
                {
                    intent = null;
                    state = LocalConnectionState.Idle;
                    unconfirmed = false;
                    lastError = failureStage = null;
                    return ResultLocked(LocalConnectionOperationOutcome.Succeeded);
                }
                // The state stays Stopping with unconfirmed set; because stopTask has completed, a
                // later StopAsync sends the stop again.
                unconfirmed = true;
                lastError = Code(ex);
                failureStage = nameof(LocalConnectionState.Stopping);
                return ResultLocked(LocalConnectionOperationOutcome.Failed);
            }
        }
    }

    /// <summary>
    /// Forwards fresh credentials only for the live intent that is not stopping, has a known
    /// identity, and matches in origin, account and device. For another account it silently does
    /// nothing. Service exceptions are not caught here.
    /// </summary>
    public async Task RefreshCredentialsAsync(CancellationToken ct = default)
    {
        var login = credentials.GetSessionCredentials();
        string key;
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (intent is null || intent.StopRequested || intent.LocalIdentityId is null || !intent.SameAccount(login))
                return;
            key = intent.Key;
        }
        await local.RefreshUserSessionCredentialsAsync(key, login, ct).ConfigureAwait(false);
    }

    public async Task RefreshStatusAsync(CancellationToken ct = default)
    {
        Intent? current;
        long read;
        lock (gate)
        {
            if (disposed || intent is null)
                return;
            current = intent;
            // The read number is taken under the lock before awaiting, so concurrent refreshes get
            // increasing numbers.
            read = ++current.NextStatusRead;
        }
        // With no identity yet no session can exist, so the service is not queried.
        if (current?.LocalIdentityId is null)
            return;
        try
        {
            var status = await local.GetManagedTunnelStatusAsync(ct).ConfigureAwait(false);
            lock (gate)
            {
                // Results for a replaced intent, or older than the last applied read, are ignored.
                if (disposed || !ReferenceEquals(current, intent) || read < current.AppliedStatusRead)
                    return;
                current.AppliedStatusRead = read;
                var session = status.UserSession;
                // No session, or a session from another operation. A confirmed start rejection and
                // a completed local stop are left as they are; otherwise the controller can no
                // longer vouch for its session.
                if (session is null || session.OperationKey != current.Key)
                {
                    if (state == LocalConnectionState.Failed && !unconfirmed && observed is null)
                        return;
                    if (current.StopRequested && state == LocalConnectionState.Idle)
                        return;
                    unconfirmed = true;
                    return;
                }
                // After a successful stop, the status is recorded only once the runtime reports
                // Idle and unbound, which clears unconfirmed.
                if (current.StopRequested && state == LocalConnectionState.Idle)
                {
                    if (status is { RuntimeState: "Idle", Binding: null })
                    {
                        observed = status;
                        unconfirmed = false;
                    }
                    return;
                }
                // Connected counts only when the binding's session id matches, the operation
                // identity is this intent's identity, and the runtime is Active, Recovering or
                // Unavailable. Otherwise the previous state is kept and the mismatch is flagged.
                if (session.Phase is "Connected")
                {
                    var bound = status.Binding is { } activeBinding
                        && activeBinding.SessionId == session.SessionId
                        && status.OperationLocalIdentityId == current.LocalIdentityId;
                    if (!bound || status.RuntimeState is not ("Active" or "Recovering" or "Unavailable"))
                    {
                        unconfirmed = true;
                        lastError = "IPC_SESSION_BINDING_MISMATCH";
                        return;
                    }
                }
                observed = status;
                unconfirmed = false;
                lastError = session.ErrorCode;
                failureStage = session.FailureStage;
                // Phase strings not listed, including PreparingIdentity, leave the state
                // unchanged.
                state = session.Phase switch
                {
                    "AwaitingSession" => LocalConnectionState.AwaitingSession,
                    "StartingTunnel" => LocalConnectionState.StartingTunnel,
                    "Connected" => LocalConnectionState.Connected,
                    "Stopping" => LocalConnectionState.Stopping,
                    "Failed" => LocalConnectionState.Failed,
                    "Idle" => LocalConnectionState.Idle,
                    _ => state
                };
                // A requested stop stays visible as Stopping until the service reports Idle or
                // Failed.
                if (current.StopRequested && state is not LocalConnectionState.Idle and not LocalConnectionState.Failed)
                    state = LocalConnectionState.Stopping;
                // The session says Idle but the runtime still runs or holds a binding, so the
                // controller reports Stopping and unconfirmed.
                if (state == LocalConnectionState.Idle && (status.RuntimeState != "Idle" || status.Binding is not null))
                {
                    state = LocalConnectionState.Stopping;
                    unconfirmed = true;
                }
            }
        }
        catch (Exception ex) when (IsRequestFailure(ex))
        {
            // A failed read marks the state unconfirmed with its error code, under the same guards
            // as a mismatching status. It is skipped for a stale read, after a completed stop, or
            // after a confirmed start rejection.
            lock (gate)
                if (!disposed && ReferenceEquals(current, intent) && read >= current!.AppliedStatusRead
                    && (!current.StopRequested || state != LocalConnectionState.Idle)
                    && (state != LocalConnectionState.Failed || unconfirmed || observed is not null))
                {
                    current.AppliedStatusRead = read;
                    unconfirmed = true;
                    lastError = Code(ex);
                }
        }
    }

    public async ValueTask DisposeAsync()
    {
        lock (gate)
            if (disposed)
                return;
        // An active intent is stopped before disposal. The finally block marks the controller
        // disposed even if the stop throws; a stop that only fails still returns normally.
        try { await StopAsync().ConfigureAwait(false); }
        finally
        {
            lock (gate)
            {
                disposed = true;
                observed = null;
                intent = null;
            }
        }
    }

    /// <summary>
    /// Must be called while holding gate, because it reads state, lastError and failureStage.
    /// </summary>
    private LocalConnectionOperationResult ResultLocked(LocalConnectionOperationOutcome outcome) =>
        new(outcome, state, lastError, failureStage);

    /// <summary>
    /// These exception types are handled as service request failures; any other exception
    /// propagates to the caller of the async method.
    /// </summary>
    private static bool IsRequestFailure(Exception ex) =>
        ex is ClientServiceUnavailableException or LocalIpcProtocolException
            or LocalIpcRequestFailedException or OperationCanceledException or NotSupportedException;

    /// <summary>
    /// Codes taken as the service refusing the request, which makes the outcome confirmed rather
    /// than unknown.
    /// </summary>
    private static bool IsAdmissionRejection(Exception ex) =>
        ex is LocalIpcRequestFailedException { ErrorCode:
            LocalIpcErrorCode.InvalidRequest or LocalIpcErrorCode.StaleIdempotencyKey
                or LocalIpcErrorCode.ShortLivedCredentialRequired or LocalIpcErrorCode.MutationInProgress
                or LocalIpcErrorCode.LocalidentityConflict
                or LocalIpcErrorCode.UserSessionAlreadyExists };

    /// <summary>
    /// A cancellation maps to IPC_RESPONSE_UNKNOWN because the request may or may not have taken
    /// effect. A failed request whose message is SERVICE_STOPPING keeps that text instead of its
    /// enum name.
    /// </summary>
    private static string Code(Exception ex) => ex switch
    {
        NotSupportedException => "USER_SESSION_SERVICE_UNSUPPORTED",
        ClientServiceUnavailableException => "SERVICE_UNREACHABLE",
        OperationCanceledException => "IPC_RESPONSE_UNKNOWN",
        LocalIpcRequestFailedException { Message: "SERVICE_STOPPING" } => "SERVICE_STOPPING",
        LocalIpcRequestFailedException f => f.ErrorCode.ToString(),
        _ => "IPC_PROTOCOL_ERROR"
    };
}
