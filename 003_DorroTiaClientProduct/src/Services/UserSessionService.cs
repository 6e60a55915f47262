/*
 * Keeps a client-side record of session-create attempts and created sessions for one account and
 * device, and talks to the account API through UserAccountClient. Create, read, finalize, query
 * and cancel calls each hold the single-permit gate across their remote call, so only one of them
 * runs at a time; the sync lock guards the attempts and sessions dictionaries, login and
 * accountVersion in short sections. Each caller attempt is frozen into a FrozenAttempt whose
 * session ID is a hash of account, device, idempotency key and expected account version, so a
 * retry of the same attempt gets the same ID and is checked for an identical payload. Responses
 * are validated against the frozen attempt and cached session, then projected into
 * ProductSessionView. When termination is confirmed, the session and its attempt entry are
 * dropped. OutcomeMayBeApplied is copied between the caller's attempt and the frozen copy, so a
 * failure with an uncertain server outcome keeps its record.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using DorroTia.Client.Contracts;

namespace DorroTia.Client.Product.Services;

public sealed class UserSessionService : IRouteCatalog
{
    private readonly UserAccountClient api;
    /// <summary>
    /// One permit, held across the awaits of the session calls that take it. GetRoutesAsync,
    /// SelectDirectedDnsAsync and RefreshAccountVersionAsync do not take it.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Guards the dictionaries, login and accountVersion. It is only held around synchronous steps,
    /// because a C# lock cannot span an await.
    /// </summary>
    private readonly object sync = new();
    /// <summary>
    /// Keyed by idempotency key plus expected account version. The same key with another version is
    /// a separate entry with a different hashed session ID.
    /// </summary>
    private readonly Dictionary<(string Key, ulong Version), FrozenAttempt> attempts =
        new();
    /// <summary>
    /// Keyed by the derived session ID with ordinal comparison. An entry is added after a create
    /// response is validated and removed once termination is confirmed.
    /// </summary>
    private readonly Dictionary<string, CachedSession> sessions =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Not readonly so RefreshLogin can swap in a newer login for the same device.
    /// </summary>
    private UserLoginSession login;
    private readonly string accountId;
    /// <summary>
    /// Only raised, through Math.Max, by RefreshLogin, RefreshAccountVersionAsync and a successful
    /// create. New attempts take it as their expected version.
    /// </summary>
    private ulong accountVersion;
    private readonly TimeProvider stopClock;
    /// <summary>
    /// Captured from the account at construction. PrepareCreateAttemptAsync refuses to restamp
    /// attempts when it is false.
    /// </summary>
    private readonly bool versionedCreate;

    public string ProductApiOrigin => api.ProductApiOrigin;

    /// <summary>
    /// Uses the system clock for the receipt-time admission calculation in ProjectSession.
    /// </summary>
    public UserSessionService(
        UserAccountClient api,
        UserLoginSession login,
        UserAccountView account)
        : this(api, login, account, TimeProvider.System)
    {
    }

    public UserSessionService(
        UserAccountClient api,
        UserLoginSession login,
        UserAccountView account,
        TimeProvider clock)
    {
        ArgumentNullException.ThrowIfNull(api);
        ArgumentNullException.ThrowIfNull(login);
        ArgumentNullException.ThrowIfNull(account);
        ArgumentNullException.ThrowIfNull(clock);
        this.api = api;
        this.login = login;
        // Account ID and device form the identity every response is checked against. RefreshLogin
        // refuses to change them.
        accountId = account.ID;
        accountVersion = account.Version;
        stopClock = clock;
        versionedCreate = account.SessionCreateVersioned;
    }

    /// <summary>
    /// Adopts the login of another instance only if API origin, account and device all match. The
    /// version takes the larger of the two, so a current 7 and an incoming 5 stays 7.
    /// </summary>
    public void RefreshLogin(UserSessionService next)
    {
        ArgumentNullException.ThrowIfNull(next);
        lock (sync)
        {
            if (next.ProductApiOrigin != ProductApiOrigin ||
                next.accountId != accountId ||
                next.login.DeviceId != login.DeviceId)
            {
                throw new InvalidOperationException("ACCOUNT_AUTHORITY_CHANGED");
            }
            login = next.login;
            accountVersion = Math.Max(accountVersion, next.accountVersion);
        }
    }

    /// <summary>
    /// Uses the route ID "default".
    /// </summary>
    public SessionCreateAttempt AllocateCreateAttempt(string clientPublicKey)
    {
        return AllocateCreateAttempt(clientPublicKey, "default");
    }

    /// <summary>
    /// Each call gets a new idempotency key and a snapshot of accountVersion as it is now.
    /// PrepareCreateAttemptAsync may later restamp the snapshot.
    /// </summary>
    public SessionCreateAttempt AllocateCreateAttempt(
        string clientPublicKey,
        string routeId)
    {
        return new SessionCreateAttempt(
            clientPublicKey,
            SessionCreateAttempt.GenerateIdempotencyKey(),
            routeId)
        {
            ExpectedAccountVersion = accountVersion
        };
    }

    /// <summary>
    /// Runs synchronously and returns a completed task. An attempt whose outcome may be applied, or
    /// that is already registered, is left untouched. Changing its ExpectedAccountVersion would
    /// change the hashed session ID and dictionary key of a request the server may already know.
    /// </summary>
    public Task PrepareCreateAttemptAsync(
        SessionCreateAttempt attempt,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        lock (sync)
        {
            if (attempt.OutcomeMayBeApplied ||
                attempts.ContainsKey((attempt.IdempotencyKey,
                    attempt.ExpectedAccountVersion)))
            {
                return Task.CompletedTask;
            }
            // Only checked for attempts that would actually be restamped.
            if (!versionedCreate)
            {
                throw new UserApiException(
                    "CREATE_VERSION_REQUIRED", false, false, null);
            }
            // Restamps with the latest known version. This happens under sync so it cannot
            // interleave with RefreshLogin or RefreshAccountVersionAsync.
            attempt.ExpectedAccountVersion = accountVersion;
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Copies login under the lock and calls the API outside it. The call fails if the account ID
    /// changed or versioned creates are no longer offered. A cached 9 and a server 8 returns 9.
    /// </summary>
    public async Task<ulong> RefreshAccountVersionAsync(CancellationToken ct)
    {
        UserLoginSession current;
        lock (sync)
        {
            current = login;
        }
        var account = await api.AccountAsync(current, ct)
            .ConfigureAwait(false);
        if (account.ID != accountId || !account.SessionCreateVersioned)
        {
            throw new InvalidOperationException("ACCOUNT_AUTHORITY_CHANGED");
        }
        lock (sync)
        {
            accountVersion = Math.Max(accountVersion, account.Version);
            return accountVersion;
        }
    }

    /// <summary>
    /// Takes neither the gate nor the lock and reads login directly.
    /// </summary>
    public Task<IReadOnlyList<ProductRoute>> GetRoutesAsync(
        CancellationToken cancellationToken = default)
    {
        return api.GetRoutesAsync(login, cancellationToken);
    }

    public async Task<ProductSessionView> CreateSessionAsync(
        SessionCreateAttempt attempt,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(attempt);
        // The gate is awaited before the try, so the finally only releases a permit that was
        // actually acquired.
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        FrozenAttempt frozen = null;
        try
        {
            // Registers the attempt or reuses the stored one. IDENTITY_MISMATCH or
            // IDEMPOTENCY_CONFLICT is thrown here before any request; frozen stays null, so the
            // filtered catches below do not handle it.
            frozen = Remember(attempt);
            var created = await CreateCoreAsync(frozen, cancellationToken)
                .ConfigureAwait(false);
            // CreateCoreAsync has just stored the entry under this ID, so the projection can use
            // its connection data.
            var cached = FindSession(frozen.SessionId);
            // Recording the resolved ID and the applied flag makes later freezes check identity
            // and stops PrepareCreateAttemptAsync from restamping.
            attempt.ResolvedSessionId = frozen.SessionId;
            attempt.OutcomeMayBeApplied = true;
            return ProjectSession(created, cached);
        }
        catch (OperationCanceledException) when (frozen is not null)
        {
            // If nothing may have been applied, ForgetUnapplied drops the registered entry and the
            // original cancellation is rethrown. Otherwise the attempt is marked applied and the
            // cancellation becomes a CANCELLED UserApiException with both flags set.
            if (ForgetUnapplied(frozen,
                    attempt.OutcomeMayBeApplied ||
                    frozen.OutcomeMayBeApplied))
            {
                throw;
            }
            attempt.OutcomeMayBeApplied = true;
            throw new UserApiException(
                "CANCELLED", true, true, null);
        }
        catch (UserApiException exception) when (frozen is not null)
        {
            lock (sync)
            {
                // An UNKNOWN outcome, an earlier applied flag or a session already in the cache
                // all mean the server may hold this create.
                if (exception.Error?.Outcome == "UNKNOWN" ||
                    attempt.OutcomeMayBeApplied ||
                    sessions.ContainsKey(frozen.SessionId))
                {
                    frozen.OutcomeMayBeApplied = true;
                }
                attempt.OutcomeMayBeApplied =
                    frozen.OutcomeMayBeApplied;
            }
            // When the outcome may be applied, the error is rethrown with the second argument
            // forced to true. The code, retryable flag and route read errors are kept.
            if (attempt.OutcomeMayBeApplied)
            {
                throw new UserApiException(
                    exception.Error.Code,
                    true,
                    exception.Error.Retryable,
                    exception.Error.RouteReadErrors);
            }
            // Only an explicit NOT_APPLIED outcome frees the key and version for a new
            // registration. Other errors keep the entry so a retry must send the same payload.
            if (exception.Error?.Outcome == "NOT_APPLIED")
            {
                ForgetUnapplied(frozen, false);
            }
            throw;
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<ProductSessionView> GetSessionAsync(
        string sessionId,
        CancellationToken cancellationToken,
        SessionStartupWait? startupWait = null)
    {
        // Only sessions this instance created and cached can be read. Projection needs the cached
        // connection, so an unknown ID raises DESCRIPTOR_RECOVERY_REQUIRED.
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var cached = FindSession(sessionId);
            if (cached == null)
            {
                throw new UserApiException(
                    "DESCRIPTOR_RECOVERY_REQUIRED", true, false, null);
            }
            var session = await ReadCurrentAsync(
                    sessionId, cached, cancellationToken, startupWait)
                .ConfigureAwait(false);
            return ProjectSession(session, cached);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Posts the measured outer IPv4 sizes for one budget round. The validator checks the usual
    /// session fields, and the response's budget ID must echo budgetId.
    /// </summary>
    public async Task<ProductSessionView> FinalizeMtuAsync(
        string sessionId,
        string budgetId,
        string roundId,
        int uplinkOuterIpv4,
        int downlinkOuterIpv4,
        CancellationToken ct,
        bool uplinkCached = false,
        bool downlinkCached = false)
    {
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var cached = FindSession(sessionId) ??
                throw new UserApiException(
                    "DESCRIPTOR_RECOVERY_REQUIRED", true, false, null);
            var session = await api.SendSessionAsync(
                    "sessions/" + Uri.EscapeDataString(sessionId) +
                    "/mtu/finalize",
                    HttpMethod.Post,
                    login,
                    new
                    {
                        budget_id = budgetId,
                        round_id = roundId,
                        uplink_outer_ipv4_bytes = uplinkOuterIpv4,
                        downlink_outer_ipv4_bytes = downlinkOuterIpv4,
                        uplink_cached = uplinkCached,
                        downlink_cached = downlinkCached
                    },
                    result =>
                    {
                        ValidateCurrent(result, sessionId, cached);
                        UserWire.Check(
                            result.MtuBudget?.BudgetId == budgetId);
                    },
                    ct)
                .ConfigureAwait(false);
            // Runs only after validation succeeded, so the cache never holds a rejected reference.
            cached.Reference = session.CurrentSession;
            return ProjectSession(session, cached);
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<SessionCreateOperationView>
        GetCreateAttemptAsync(
            SessionCreateAttempt attempt,
            CancellationToken ct)
    {
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Remember registers the attempt if it is not yet known, so querying an attempt also
            // records it for later cleanup.
            var frozen = Remember(attempt);
            var result = await ReadOperationAsync(frozen, ct)
                .ConfigureAwait(false);
            // Cleanup happens only after confirmed termination, and only when the server named a
            // session or a released ID, or when nothing is cached for the derived ID.
            if (result.TerminationConfirmed &&
                (result.Session is not null ||
                 result.ReleasedSessionId is not null ||
                 FindSession(frozen.SessionId) is null))
            {
                ForgetTerminal(frozen.SessionId);
            }
            return new SessionCreateOperationView(
                result.OperationId,
                result.State,
                result.TerminationConfirmed,
                result.Session?.ID ?? result.ReleasedSessionId);
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<SessionCreateOperationView>
        CancelCreateAttemptAsync(
            SessionCreateAttempt attempt,
            CancellationToken ct,
            string endReason = "USER_STOP")
    {
        ArgumentNullException.ThrowIfNull(attempt);
        // Same gate and registration as a query, so a cancel cannot overlap a create of the same
        // attempt.
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var frozen = Remember(attempt);
            UserSessionOperationResponse result;
            try
            {
                result = await SubmitCancelAsync(frozen, ct, endReason)
                    .ConfigureAwait(false);
            }
            catch (UserApiException exception)
            {
                // An UNKNOWN outcome from the cancel itself also marks the attempt, because the
                // server may have created the session before the cancel failed.
                if (exception.Error?.Outcome == "UNKNOWN")
                {
                    frozen.OutcomeMayBeApplied = true;
                }
                attempt.OutcomeMayBeApplied =
                    frozen.OutcomeMayBeApplied;
                throw;
            }
            // A session in the reply means the create did take effect. The attempt records its ID
            // and is marked applied, even if the session is now terminated.
            if (result.Session is not null)
            {
                attempt.ResolvedSessionId = result.Session.ID;
                frozen.OutcomeMayBeApplied = true;
                attempt.OutcomeMayBeApplied = true;
            }
            if (result.TerminationConfirmed &&
                (result.Session is not null ||
                 result.ReleasedSessionId is not null ||
                 FindSession(frozen.SessionId) is null))
            {
                ForgetTerminal(frozen.SessionId);
            }
            return new SessionCreateOperationView(
                result.OperationId,
                result.State,
                result.TerminationConfirmed,
                result.Session?.ID ?? result.ReleasedSessionId);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Posts the same body as a query to the cancel endpoint. end_reason is only added when it
    /// differs from the default "USER_STOP", so the default is sent by omission.
    /// </summary>
    private Task<UserSessionOperationResponse> SubmitCancelAsync(
        FrozenAttempt attempt,
        CancellationToken ct,
        string endReason)
    {
        var request = CreateRequest(attempt);
        if (endReason != "USER_STOP")
        {
            request.Add("end_reason", endReason);
        }
        return api.SendAsync<UserSessionOperationResponse>(
                "session-operations/" +
                    Uri.EscapeDataString(attempt.Key) + "/cancel",
                HttpMethod.Post,
                login,
                request,
                HttpStatusCode.OK,
                value => ValidateOperation(value, attempt),
                ct,
                "current-v3");
    }

    /// <summary>
    /// Posts the attempt body to the query endpoint. The same ValidateOperation check applies to
    /// the reply as for a cancel.
    /// </summary>
    private Task<UserSessionOperationResponse> ReadOperationAsync(
        FrozenAttempt attempt,
        CancellationToken ct)
    {
        return api.SendAsync<UserSessionOperationResponse>(
                "session-operations/" +
                    Uri.EscapeDataString(attempt.Key) + "/query",
                HttpMethod.Post,
                login,
                CreateRequest(attempt),
                HttpStatusCode.OK,
                value => ValidateOperation(value, attempt),
                ct,
                "current-v3");
    }

    /// <summary>
    /// Operation ID and version text must echo the frozen attempt. A FENCED reply must be
    /// terminated, carry no session and release either nothing or exactly the derived session ID.
    /// Any other state must carry a session, whose state and termination flag the reply mirrors. An
    /// UNKNOWN state cannot be confirmed terminated. If all checks pass, the cached reference is
    /// updated from inside the validator.
    /// </summary>
    private void ValidateOperation(
        UserSessionOperationResponse result,
        FrozenAttempt attempt)
    {
        UserWire.Check(
            result.OperationId == attempt.Key &&
            result.ExpectedAccountVersion == attempt.VersionText);
        if (result.State == "FENCED")
        {
            UserWire.Check(
                result.TerminationConfirmed &&
                result.Session is null &&
                (result.ReleasedSessionId is null ||
                 result.ReleasedSessionId == attempt.SessionId));
            return;
        }
        UserWire.Check(
            result.Session is not null &&
            result.ReleasedSessionId is null);
        var cached = FindSession(attempt.SessionId);
        ValidateReference(result.Session, attempt.SessionId, cached);
        UserWire.Check(
            result.State == result.Session.State &&
            result.TerminationConfirmed ==
                result.Session.TerminationConfirmed);
        UserWire.Check(result.State != "UNKNOWN" ||
            !result.TerminationConfirmed);
        if (cached is not null)
        {
            cached.Reference = result.Session;
        }
    }

    private async Task<UserCurrentSessionResponse> CreateCoreAsync(
        FrozenAttempt attempt,
        CancellationToken ct)
    {
        // Version 0 is rejected, because it means the attempt was never stamped with a real
        // account version.
        if (attempt.ExpectedAccountVersion == 0)
        {
            throw new UserApiException(
                "CREATE_VERSION_REQUIRED", false, false, null);
        }
        // The access protection mode, version and replication profile must form a request
        // UserSessionRequestValidation accepts. The error carries the attempt's current applied
        // flag.
        if (!UserSessionRequestValidation.IsAccessProtectionRequest(
                attempt.AccessMode,
                attempt.AccessProtectionVersion,
                attempt.ReplicationProfile))
        {
            throw new UserApiException(
                "ACCESS_MANAGED_UPGRADE_REQUIRED",
                attempt.OutcomeMayBeApplied,
                false,
                null);
        }
        if (!attempt.AdaptiveMtu)
        {
            throw new UserApiException("MTU_VERSION_REQUIRED", false, false, null);
        }
        // A set ExpectedPathId selects the route-selection endpoint. Otherwise the
        // access-protection endpoint is used. The body comes from the same CreateRequest either
        // way.
        var path = attempt.ExpectedPathId is null
            ? "access-protection/v1/sessions"
            : "route-selection/v1/sessions";
        UserCurrentSessionResponse created;
        try
        {
            created = await api.SendSessionAsync(
                    path, HttpMethod.Post, login,
                    CreateRequest(attempt), value => ValidateCreate(value, attempt),
                    ct)
                .ConfigureAwait(false);
        }
        catch (UserApiException exception)
        {
            // Version 4 failures are only logged. The exception is rethrown unchanged and no other
            // request is tried.
            if (attempt.AccessProtectionVersion == 4)
            {
                Logger.Warning(
                    "Replication request v" +
                    $"{attempt.AccessProtectionVersion} was not confirmed: " +
                    $"{exception.Error?.Code}; " +
                    $"outcome={exception.Error?.Outcome}; no legacy fallback.");
            }
            // The flag is set on the frozen object under sync, so CreateSessionAsync's catch sees
            // it when it decides whether to forget the attempt.
            if (exception.Error?.Outcome == "UNKNOWN")
            {
                lock (sync)
                {
                    attempt.OutcomeMayBeApplied = true;
                }
            }
            throw;
        }
        // The guard avoids overflow at ulong.MaxValue. For example, an expected version of 12
        // raises accountVersion to at least 13, so the next allocated attempt expects the newer
        // version.
        if (attempt.ExpectedAccountVersion < ulong.MaxValue)
        {
            accountVersion = Math.Max(
                accountVersion, attempt.ExpectedAccountVersion + 1);
        }
        lock (sync)
        {
            // A repeat create for a cached ID only refreshes the reference. The attempt and
            // connection stored by the first create are kept.
            if (sessions.TryGetValue(attempt.SessionId, out var existing))
            {
                existing.Reference = created.CurrentSession;
                return created;
            }
            // A packet budget is only cached once its status is SEALED. The reserved replication
            // bytes are stored whatever the status.
            sessions.Add(attempt.SessionId,
                new CachedSession(attempt, created.Connection)
                {
                    Reference = created.CurrentSession,
                    PacketBudget = created.MtuBudget?.Status == "SEALED"
                        ? created.MtuBudget
                        : null,
                    ReservedReplicationBytes =
                        created.MtuBudget?.ReservedReplicationBytes
                });
        }
        return created;
    }

    /// <summary>
    /// The version is sent as invariant-culture text, matching what ValidateOperation expects
    /// echoed. Optional fields appear only when set; an empty scope ID is skipped like null, which
    /// matches how HasSamePayload compares it.
    /// </summary>
    private static Dictionary<string, object> CreateRequest(
        FrozenAttempt attempt)
    {
        var value = new Dictionary<string, object>
        {
            ["expected_account_version"] = attempt.VersionText,
            ["operation_id"] = attempt.Key,
            ["client_public_key"] = attempt.PublicKey,
            ["route_id"] = attempt.RouteId,
            ["access_protection"] = new
            {
                v = attempt.AccessProtectionVersion,
                mode = attempt.AccessMode
            }
        };
        if (!string.IsNullOrEmpty(attempt.SelectedScopeId))
        {
            value.Add("selected_scope_id", attempt.SelectedScopeId);
        }
        if (attempt.SelectedGameMode is not null)
        {
            value.Add("selected_game_mode", attempt.SelectedGameMode);
        }
        if (attempt.ExpectedPathId is not null)
        {
            value.Add("expected_path_id", attempt.ExpectedPathId);
            value.Add("expected_path_version",
                attempt.ExpectedPathVersion.ToString(
                    CultureInfo.InvariantCulture));
        }
        return value;
    }

    /// <summary>
    /// Updates the cache as it projects: a SEALED budget and an ADMITTED admission are stored on
    /// the cached session. STOPPING counts as closed and maps to DEPROVISIONING, UNKNOWN maps to
    /// ERROR, and a closed session without an end reason gets SERVER_TERMINATED. The client prefix
    /// is the cached IPv4 address as a single-host /32.
    /// </summary>
    private ProductSessionView ProjectSession(
        UserCurrentSessionResponse wire,
        CachedSession cached)
    {
        var reference = wire.CurrentSession;
        if (wire.MtuBudget?.Status == "SEALED")
        {
            cached.PacketBudget = wire.MtuBudget;
        }
        // The admission is converted with AtReceipt, using stopClock and the response's
        // ReadDuration, before its status is checked.
        var accessAdmission = wire.AccessProtection.Admission
            ?.AtReceipt(stopClock, wire.ReadDuration);
        if (accessAdmission?.Status == "ADMITTED")
        {
            cached.AccessAdmission = accessAdmission;
        }
        var closed = reference.State is "STOPPING" or "CLOSED";
        var view = new ProductSessionView
        {
            DirectedDnsSelection = wire.DirectedDnsSelection?.Clone(),
            MtuBudget = wire.MtuBudget,
            SessionId = reference.ID,
            DesiredState = closed ? "CLOSED" : "ACTIVE",
            LifecycleState = reference.State switch
            {
                "STOPPING" => "DEPROVISIONING",
                "UNKNOWN" => "ERROR",
                _ => reference.State
            },
            TerminationReason = closed
                ? wire.EndReason ?? "SERVER_TERMINATED"
                : "NONE",
            ClientPrefix = cached.Connection.ClientIPv4 + "/32",
            InitialAdmissionDeadline = reference.InitialAdmissionDeadline,
            CreatedAt = reference.CreatedAt,
            Tunnel = new ProductTunnelDescriptor
            {
                PeerPublicKey = cached.Connection.IngressPublicKey,
                Endpoint = cached.Connection.IngressEndpoint
            },
            SessionVersion = reference.Version,
            EntitlementEpoch = reference.EntitlementEpoch,
            TerminationConfirmed = reference.TerminationConfirmed,
            AccountId = reference.UserID,
            DeviceId = reference.DeviceID,
            SelectedGamePolicy = cached.Connection.SelectedGamePolicy?.Clone(),
            LineMetrics = ProjectLineMetrics(
                wire, cached.Connection.RouteId),
            NodeApplicationStatus = wire.NodeApplication.Status,
            NodeAppliedSessionVersion = wire.NodeApplication.SessionVersion,
            CurrentAccessStatus = wire.AccessProtection.Status,
            CurrentAccessAdmission = accessAdmission,
            CurrentTrafficStatus = wire.TrafficPolicy.Status,
            CurrentTrafficAdmission =
                UserTrafficPolicyClient.CurrentAdmission(
                    wire.TrafficPolicy.Policy, api, accountId, reference.ID)
        };
        // Cleanup runs after the view is built, so the caller still gets the final state of a
        // terminated session.
        if (reference.TerminationConfirmed)
        {
            ForgetTerminal(reference.ID);
        }
        return view;
    }

    private async Task<UserCurrentSessionResponse> ReadCurrentAsync(
        string sessionId,
        CachedSession cached,
        CancellationToken ct,
        SessionStartupWait? startupWait)
    {
        // A null or unlisted wait value adds no query string.
        var query = startupWait switch
        {
            SessionStartupWait.Entry => "?startup_wait=entry",
            SessionStartupWait.Applied => "?startup_wait=applied",
            _ => ""
        };
        var current = await api.SendSessionAsync(
                "sessions/" + Uri.EscapeDataString(sessionId) + query,
                HttpMethod.Get,
                login,
                null,
                value => ValidateCurrent(value, sessionId, cached),
                ct)
            .ConfigureAwait(false);
        // Cached is non-null for the one caller shown, which has already checked it.
        if (cached is not null)
        {
            cached.Reference = current.CurrentSession;
        }
        return current;
    }

    private void ValidateReference(
        UserSessionReference value,
        string sessionId,
        CachedSession cached)
    {
        // Session, account and device must all match. A reference may claim confirmed termination
        // only in the CLOSED state.
        UserWire.Check(
            value.ID == sessionId &&
            value.UserID == accountId &&
            value.DeviceID == login.DeviceId &&
            (!value.TerminationConfirmed || value.State == "CLOSED"));
    }

    private void ValidateCurrent(
        UserCurrentSessionResponse value,
        string sessionId,
        CachedSession cached,
        FrozenAttempt attempt = null)
    {
        // Every sub-object that names a session must name this one. A null MtuBudget, admission,
        // grant or traffic policy is skipped.
        ValidateReference(value.CurrentSession, sessionId, cached);
        var budget = value.MtuBudget;
        if (budget is not null)
        {
            UserWire.Check(budget.SessionId == sessionId);
        }
        var admission = value.AccessProtection.Admission;
        if (admission is not null)
        {
            UserWire.Check(admission.SessionId == sessionId);
            var grant = admission.Grant;
            if (grant is not null)
            {
                // During create nothing is cached yet, so the grant is checked against the frozen
                // attempt's key and the response's own connection. Later reads use the cached
                // pair. If neither is available the check fails.
                var creationAttempt = cached?.Attempt ?? attempt;
                var connection = cached?.Connection ?? value.Connection;
                UserWire.Check(
                    grant.SessionId == sessionId &&
                    creationAttempt is not null &&
                    connection is not null &&
                    grant.PeerPublicKey == creationAttempt.PublicKey &&
                    grant.ClientIPv4 == connection.ClientIPv4);
            }
        }
        var trafficPolicy = value.TrafficPolicy.Policy;
        if (trafficPolicy is not null)
        {
            UserWire.Check(trafficPolicy.SessionId == sessionId);
        }
    }

    /// <summary>
    /// Looks up the cache first, so a repeat create is checked against the original attempt and
    /// connection. The new connection must also echo the session ID, public key and route ID.
    /// </summary>
    private void ValidateCreate(
        UserCurrentSessionResponse value,
        FrozenAttempt attempt)
    {
        var cached = FindSession(attempt.SessionId);
        ValidateCurrent(value, attempt.SessionId, cached, attempt);
        var connection = value.Connection;
        UserWire.Check(
            connection.SessionId == attempt.SessionId &&
            connection.ClientPublicKey == attempt.PublicKey &&
            connection.RouteId == attempt.RouteId);
    }

    private FrozenAttempt Remember(SessionCreateAttempt attempt)
    {
        return FreezeAttempt(attempt, true);
    }

    private FrozenAttempt FreezeAttempt(
        SessionCreateAttempt attempt,
        bool register)
    {
        ArgumentNullException.ThrowIfNull(attempt);
        // The session ID is the first 32 hex characters of SHA-256 over account, device, key and
        // version joined with NUL separators. The same attempt always maps to the same ID, and
        // changing the version changes the ID.
        var id = Hash(
                accountId + "\0" +
                login.DeviceId + "\0" +
                attempt.IdempotencyKey + "\0" +
                attempt.ExpectedAccountVersion.ToString(
                    CultureInfo.InvariantCulture))[..32];
        // An attempt that already resolved to a session cannot be frozen under a different
        // identity, for example after its version was altered.
        if (attempt.ResolvedSessionId is not null &&
            attempt.ResolvedSessionId != id)
        {
            throw new UserApiException(
                "IDENTITY_MISMATCH", true, false, null);
        }
        var frozen = new FrozenAttempt(
            attempt.IdempotencyKey,
            attempt.ClientPublicKey,
            attempt.RouteId,
            id,
            attempt.AccessMode,
            attempt.ExpectedAccountVersion,
            attempt.SelectedScopeId,
            attempt.SelectedGameMode,
            attempt.ExpectedPathId,
            attempt.ExpectedPathVersion,
            attempt.AccessProtectionVersion,
            attempt.ReplicationProfile,
            attempt.AdaptiveMtu);
        lock (sync)
        {
            if (attempts.TryGetValue(
                    (frozen.Key, frozen.ExpectedAccountVersion),
                    out var existing))
            {
                // The same key and version with any differing field is a conflict. The exception's
                // second argument reports whether the first request may already have been applied.
                if (!existing.HasSamePayload(frozen))
                {
                    throw new UserApiException(
                        "IDEMPOTENCY_CONFLICT",
                        attempt.OutcomeMayBeApplied ||
                            existing.OutcomeMayBeApplied ||
                            sessions.ContainsKey(id),
                        false,
                        null);
                }
                // Flags are merged both ways and the stored instance is returned, so all callers
                // for this attempt share one FrozenAttempt and see each other's updates.
                existing.OutcomeMayBeApplied |=
                    attempt.OutcomeMayBeApplied;
                attempt.OutcomeMayBeApplied =
                    existing.OutcomeMayBeApplied;
                return existing;
            }
            frozen.OutcomeMayBeApplied = attempt.OutcomeMayBeApplied;
            // Remember always passes true, so every frozen attempt in the shown paths is
            // registered.
            if (register)
            {
                attempts.Add(
                    (frozen.Key, frozen.ExpectedAccountVersion), frozen);
            }
        }
        return frozen;
    }

    private CachedSession FindSession(string id)
    {
        lock (sync)
        {
            return sessions.GetValueOrDefault(id);
        }
    }

    /// <summary>
    /// Removes the session and the attempt entry whose derived ID matches it. The matching uses the
    /// hashed ID, because the dictionary key is the idempotency key plus version.
    /// </summary>
    private void ForgetTerminal(string sessionId)
    {
        lock (sync)
        {
            sessions.Remove(sessionId);
            var attempt = attempts.Values.SingleOrDefault(
                item => item.SessionId == sessionId);
            if (attempt is null)
            {
                return;
            }
            attempts.Remove((attempt.Key, attempt.ExpectedAccountVersion));
        }
    }

    /// <summary>
    /// Returns false and keeps everything if the outcome may be applied by either flag or a session
    /// is cached. Otherwise it returns true, removing the registered entry only if it is this same
    /// instance, so a replacement registered meanwhile is kept.
    /// </summary>
    private bool ForgetUnapplied(
        FrozenAttempt frozen,
        bool outcomeMayBeApplied)
    {
        lock (sync)
        {
            if (outcomeMayBeApplied ||
                frozen.OutcomeMayBeApplied ||
                sessions.ContainsKey(frozen.SessionId))
            {
                return false;
            }
            if (attempts.TryGetValue(
                    (frozen.Key, frozen.ExpectedAccountVersion),
                    out var existing) && ReferenceEquals(existing, frozen))
            {
                attempts.Remove((frozen.Key, frozen.ExpectedAccountVersion));
            }
        }
        return true;
    }

    private static string Hash(string value)
    {
        return Hash(Encoding.UTF8.GetBytes(value));
    }

    /// <summary>
    /// Produces 64 lowercase hex characters. FreezeAttempt keeps the first 32.
    /// </summary>
    private static string Hash(byte[] value)
    {
        return Convert.ToHexString(SHA256.HashData(value)).ToLowerInvariant();
    }

    /// <summary>
    /// Takes no gate, runs no response validation and returns the raw JSON. The body always sets
    /// allow_direct_fallback to false.
    /// </summary>
    public Task<JsonElement> SelectDirectedDnsAsync(
        string sessionId, string mode, CancellationToken token)
    {
        return api.SendAsync<JsonElement>(
            "sessions/" + Uri.EscapeDataString(sessionId) +
                "/game-domain-dns-selection",
            HttpMethod.Post,
            login,
            new
            {
                schema = "game-domain-dns.selection.v1",
                mode,
                allow_direct_fallback = false
            },
            HttpStatusCode.OK,
            cancellationToken: token);
    }

    private SessionLineMetrics ProjectLineMetrics(
        UserCurrentSessionResponse wire,
        string routeId)
    {
        // Metrics are only projected for an ACTIVE session whose payload is a JSON object.
        // Anything else gives null rather than an error.
        if (wire.LineMetrics is not { ValueKind: JsonValueKind.Object } raw ||
            wire.CurrentSession.State != "ACTIVE")
        {
            return null;
        }
        try
        {
            // The element is re-read from its raw text into LineWire. Version, session and route
            // must match, or no metrics are returned.
            var value = UserWire.Deserialize<LineWire>(
                Encoding.UTF8.GetBytes(raw.GetRawText()));
            if (value.Version != "icmp-route-v1" ||
                value.SessionId != wire.CurrentSession.ID ||
                value.RouteId != routeId)
            {
                return null;
            }
            SessionLineEstimate estimate = null;
            var sourceEstimate = value.Estimate;
            // An out-of-range estimate is dropped, but the metrics are kept. A loss rate of 1.2 or
            // a negative or infinite RTT gives metrics with a null estimate, while missing values
            // are allowed.
            if (sourceEstimate is not null &&
                (!sourceEstimate.RttMs.HasValue ||
                    (double.IsFinite(sourceEstimate.RttMs.Value) &&
                     sourceEstimate.RttMs.Value >= 0d)) &&
                (!sourceEstimate.LossRate.HasValue ||
                    sourceEstimate.LossRate.Value is >= 0d and <= 1d))
            {
                estimate = new SessionLineEstimate(
                    sourceEstimate.RttMs,
                    sourceEstimate.LossRate,
                    sourceEstimate.ObservedAt);
            }
            return new SessionLineMetrics(
                value.SessionId, value.RouteId, estimate);
        }
        catch (Exception exception) when (
            exception is JsonException or ArgumentException or FormatException or
                OverflowException)
        {
            return null;
        }
    }

    /// <summary>
    /// Version, session and route are marked required. The estimate is optional.
    /// </summary>
    private sealed record LineWire
    {
        [JsonPropertyName("version")]
        public required string Version { get; init; }

        [JsonPropertyName("session_id")]
        public required string SessionId { get; init; }

        [JsonPropertyName("route_id")]
        public required string RouteId { get; init; }

        [JsonPropertyName("estimate")]
        public LineEstimateWire Estimate { get; init; }
    }

    private sealed record LineEstimateWire
    {
        [JsonPropertyName("rtt_ms")]
        public double? RttMs { get; init; }

        [JsonPropertyName("loss_rate")]
        public double? LossRate { get; init; }

        [JsonPropertyName("observed_at")]
        [JsonConverter(typeof(ObservationTimeJsonConverter))]
        public DateTimeOffset? ObservedAt { get; init; }
    }

    /// <summary>
    /// Attempt and connection are fixed at create time. Reference, budget, reserved bytes and
    /// admission are replaced as later responses arrive.
    /// </summary>
    private sealed class CachedSession
    {
        public CachedSession(
            FrozenAttempt attempt, UserSessionConnection connection)
        {
            Attempt = attempt;
            Connection = connection;
        }

        public FrozenAttempt Attempt { get; }

        public UserSessionConnection Connection { get; }

        public UserSessionReference Reference { get; set; }

        internal SessionPacketBudget PacketBudget { get; set; }

        internal int? ReservedReplicationBytes { get; set; }

        public AccessProtectionAdmission AccessAdmission
        {
            get; set;
        }
    }

    /// <summary>
    /// An immutable snapshot of the caller's attempt, except OutcomeMayBeApplied. VersionText
    /// caches the invariant-culture form sent in requests and compared with echoes.
    /// </summary>
    private sealed class FrozenAttempt
    {
        public FrozenAttempt(
            string key,
            string publicKey,
            string routeId,
            string sessionId,
            string accessMode,
            ulong expectedAccountVersion,
            string selectedScopeId,
            string selectedGameMode,
            string expectedPathId,
            ulong expectedPathVersion,
            int accessProtectionVersion,
            AccessReplicationProfile replicationProfile,
            bool adaptiveMtu)
        {
            AdaptiveMtu = adaptiveMtu;
            Key = key;
            PublicKey = publicKey;
            RouteId = routeId;
            SessionId = sessionId;
            AccessMode = accessMode;
            AccessProtectionVersion = accessProtectionVersion;
            ReplicationProfile = replicationProfile;
            SelectedScopeId = selectedScopeId;
            SelectedGameMode = selectedGameMode;
            ExpectedPathId = expectedPathId;
            ExpectedPathVersion = expectedPathVersion;
            ExpectedAccountVersion = expectedAccountVersion;
            VersionText = expectedAccountVersion.ToString(
                CultureInfo.InvariantCulture);
        }

        public bool AdaptiveMtu { get; }

        public string Key { get; }

        public string PublicKey { get; }

        public string RouteId { get; }

        public string SessionId { get; }

        public string AccessMode { get; }

        public int AccessProtectionVersion { get; }

        public AccessReplicationProfile ReplicationProfile
        { get; }

        public string SelectedScopeId { get; }

        public string SelectedGameMode { get; }

        public string ExpectedPathId { get; }

        public ulong ExpectedPathVersion { get; }

        public ulong ExpectedAccountVersion { get; }

        public string VersionText { get; }

        public bool OutcomeMayBeApplied { get; set; }

        /// <summary>
        /// Ordinal string equality throughout, except that a null and an empty SelectedScopeId
        /// count as the same.
        /// </summary>
        public bool HasSamePayload(FrozenAttempt other)
        {
            return AdaptiveMtu == other.AdaptiveMtu &&
                Key == other.Key &&
                PublicKey == other.PublicKey &&
                RouteId == other.RouteId &&
                SessionId == other.SessionId &&
                AccessMode == other.AccessMode &&
                AccessProtectionVersion == other.AccessProtectionVersion &&
                ReplicationProfile == other.ReplicationProfile &&
                ExpectedAccountVersion == other.ExpectedAccountVersion &&
                (SelectedScopeId ?? "") == (other.SelectedScopeId ?? "") &&
                SelectedGameMode == other.SelectedGameMode &&
                ExpectedPathId == other.ExpectedPathId &&
                ExpectedPathVersion == other.ExpectedPathVersion;
        }
    }
}
