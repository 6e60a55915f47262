/*
 * Runs the account lifecycle against one HTTPS origin: registration, email verification, password
 * reset, login, account refresh, code redemption and logout. Every public operation goes through
 * ExecuteAsync, which makes it the single current workflow, cancels the one it replaces and turns
 * API exceptions into a UserAccountWorkflowResult outcome and code. Per-account local state is
 * saved through the store under a scope hashed from origin and email, so retried requests reuse
 * the same idempotency keys. A generation counter guarded by gate lets EnsureCurrent and
 * CommitCurrent drop results of superseded runs, and CommitCurrent applies in-memory Login and
 * Account changes under that lock.
 */
namespace DorroTia.Client.Product.Services;

/// <summary>
/// The cleanup delegate reports false when cleanup did not finish, which login and logout turn into
/// Pending results. The activate delegate gets the new session, the account and whether it is the
/// same account and device. When invalidateSameAccountSelections is omitted, invalidateSelections
/// serves both cases.
/// </summary>
public sealed class UserAccountWorkflow(
    Uri origin,
    IUserAccountWorkflowApi api,
    IUserAccountStateStore store,
    Func<CancellationToken, Task<bool>> cleanup,
    Action<UserLoginSession, UserAccountView, bool> activate,
    Action invalidateSelections,
    Action? invalidateSameAccountSelections = null)
{
    private readonly string origin = origin.IsAbsoluteUri && origin.Scheme == "https" && origin.UserInfo.Length == 0 && origin.AbsolutePath == "/" && origin.Query.Length == 0 && origin.Fragment.Length == 0
        ? origin.GetComponents(UriComponents.SchemeAndServer, UriFormat.UriEscaped).ToLowerInvariant()
        : throw new ArgumentException("Invalid account origin.", nameof(origin));
    /// <summary>
    /// Guards current and generation, and serializes commits against Cancel.
    /// </summary>
    private readonly object gate = new();
    private readonly Action invalidateSameAccountSelections = invalidateSameAccountSelections ?? invalidateSelections;
    /// <summary>
    /// The linked source of the running workflow, or null when idle; IsBusy reads it.
    /// </summary>
    private CancellationTokenSource? current;
    /// <summary>
    /// Raised by each new workflow and each cancel; a run whose captured value no longer matches
    /// may not commit.
    /// </summary>
    private long generation;
    /// <summary>
    /// In-memory copy of the saved state for the signed-in account: set at login, replaced by Save,
    /// cleared at logout.
    /// </summary>
    private UserAccountLocalState? local;

    public UserLoginSession? Login { get; private set; }
    public UserAccountView? Account { get; private set; }
    public bool AuthenticationRequired { get; private set; }
    public bool IsBusy { get { lock (gate) return current != null; } }
    public bool HasPendingLogout => local?.LogoutOperationId != null;
    public bool LogoutRevocationConfirmed => local?.LogoutRevocationConfirmed == true;
    public bool HasPendingRedemption => local?.Redemption is { Confirmed: false };
    /// <summary>
    /// False while a logout is pending, once the session was rejected, or while reauthentication is
    /// required.
    /// </summary>
    public bool CanUseAccount => local?.LogoutOperationId == null && Login is { AuthenticationRejected: false } && !AuthenticationRequired;
    public bool AccountIsFresh { get; private set; }
    public bool CanStartSession => CanUseAccount && Account?.Status == "ACTIVE";

    public void Cancel()
    {
        lock (gate)
        {
            // Raising generation as well as cancelling makes a run that ignores its token still
            // fail at EnsureCurrent or CommitCurrent.
            generation++;
            current?.Cancel();
        }
    }

    public Action? CaptureCancellation()
    {
        lock (gate)
        {
            var original = current;
            // Returns null when idle. The returned action is tied to the workflow running now: if
            // a newer workflow has taken its place by the time it runs, the action does nothing,
            // so a late cancel cannot stop the newer run.
            return original == null
                ? null
                : () =>
                {
                    lock (gate)
                        if (ReferenceEquals(current, original))
                        {
                            generation++;
                            original.Cancel();
                        }
                };
        }
    }

    public void MarkAuthenticationRejected()
    {
        // Login and Account stay set; only the flags change and all selections are invalidated.
        AuthenticationRequired = true;
        AccountIsFresh = false;
        invalidateSelections();
    }

    public bool CheckAuthentication()
    {
        // Turns a rejection recorded on the session into AuthenticationRequired once, so
        // invalidateSelections runs only on the first change.
        if (Login is { AuthenticationRejected: true } && !AuthenticationRequired) MarkAuthenticationRejected();
        return AuthenticationRequired;
    }

    private async Task<UserAccountWorkflowResult> ExecuteAsync(Func<long, CancellationToken, Task<UserAccountWorkflowResult>> action, CancellationToken ct,
        bool usesCurrentLogin = true, string cancellationCode = "CANCELLED_OUTCOME_MAY_BE_UNKNOWN")
    {
        // Returns before taking the gate, so a refused call does not cancel a workflow already
        // running.
        if (usesCurrentLogin && CheckAuthentication()) return Result(UserAccountWorkflowOutcome.Pending, "APPLICATION_RESTART_REAUTHENTICATION_REQUIRED");
        CancellationTokenSource? replaced;
        // Linked so that either the caller's token or a Cancel stops the action; the using
        // disposes it after the finally below.
        using var workflowCancellation = CancellationTokenSource.CreateLinkedTokenSource(ct);
        lock (gate)
        {
            generation++;
            replaced = current;
            current = workflowCancellation;
        }
        // Cancelled outside the lock, so callbacks registered on the old token do not run while
        // gate is held.
        replaced?.Cancel();
        // The action receives the generation set just above. Any later Cancel, captured
        // cancellation or newer workflow raises it, and EnsureCurrent or CommitCurrent then drop
        // this run's result. In the handlers below, UNAUTHENTICATED is checked first whatever its
        // outcome. NOT_APPLIED errors (a definite refusal) fail with a code filtered by SafeCode;
        // ACCOUNT_EMAIL_VERIFICATION_REQUIRED keeps its code below. UNKNOWN, missing errors,
        // HTTP failures and timeouts report Pending, since the request may have applied. A plain
        // OperationCanceledException from EnsureCurrent is not caught and reaches the caller.
        try { return await action(workflowCancellation.Token != ct ? Interlocked.Read(ref generation) : Interlocked.Read(ref generation), workflowCancellation.Token); }
        catch (ProductSessionException ex) when (ex.Error?.Code == "UNAUTHENTICATED")
        { MarkAuthenticationRejected(); return Result(UserAccountWorkflowOutcome.Pending, "SESSION_TERMINATED_AND_RESTART_REQUIRED"); }
        catch (ProductSessionException ex) when (ex.Error is { Outcome: "NOT_APPLIED", Code: not "ACCOUNT_EMAIL_VERIFICATION_REQUIRED" }) { return Result(UserAccountWorkflowOutcome.Failed, SafeCode(ex.Error.Code)); }
        catch (ProductSessionException ex) when (ex.Error?.Outcome == "UNKNOWN" || ex.Error == null) { return Result(UserAccountWorkflowOutcome.Pending, cancellationCode); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return Result(UserAccountWorkflowOutcome.Pending, cancellationCode); }
        catch (Exception ex) when (ex is ArgumentException or UserApiException or InvalidDataException or IOException or TimeoutException)
        { return Result(UserAccountWorkflowOutcome.Failed, ex is UserApiException { Error.Code: "ACCOUNT_EMAIL_VERIFICATION_REQUIRED" } ? "ACCOUNT_EMAIL_VERIFICATION_REQUIRED" : "ACCOUNT_REQUEST_FAILED"); }
        finally
        {
            // Clears the slot only if it is still ours; a newer workflow that replaced this one
            // keeps its own.
            lock (gate)
                if (ReferenceEquals(current, workflowCancellation)) current = null;
        }
    }

    /// <summary>
    /// Needs no current login. The saved state holds only the scope and AccountId, which LoginAsync
    /// later checks against the server's account ID.
    /// </summary>
    public Task<UserAccountWorkflowResult> RegisterAsync(string email, string password, CancellationToken ct = default) => ExecuteAsync(async (version, token) =>
    {
        email = UserWire.NormalizeEmail(email); UserWire.RequireNewPassword(password);
        var account = await api.RegisterAsync(email, password, token);
        store.Save(new UserAccountLocalState { Scope = ScopeFor(origin, email), AccountId = account.ID });
        EnsureCurrent(version, token);
        return Result(UserAccountWorkflowOutcome.Succeeded, "REGISTERED_LOGIN_REQUIRED");
    }, ct, false);

    public Task<UserAccountWorkflowResult> SendAccountEmailAsync(CancellationToken ct = default) => ExecuteAsync(async (version, token) =>
    {
        RequireLogin();
        // RequireLogin has already thrown if Login is null. UNKNOWN gets its own Pending code;
        // other errors fall through to ExecuteAsync.
        try { await api.SendAccountEmailAsync(Login!, token); }
        catch (ProductSessionException ex) when (ex.Error?.Outcome == "UNKNOWN") { return Result(UserAccountWorkflowOutcome.Pending, "EMAIL_ACCOUNT_OUTCOME_UNKNOWN"); }
        EnsureCurrent(version, token);
        return Result(UserAccountWorkflowOutcome.Succeeded, "ACCOUNT_EMAIL_REQUESTED");
    }, ct, true, "EMAIL_ACCOUNT_OUTCOME_UNKNOWN");

    public Task<UserAccountWorkflowResult> VerifyAccountEmailAsync(string emailToken, CancellationToken ct = default) => ExecuteAsync(async (version, token) =>
    {
        // Marked stale before the call, so any failure leaves the account shown as not fresh.
        RequireLogin(); AccountIsFresh = false;
        UserAccountView account;
        try { account = await api.VerifyAccountEmailAsync(Login!, emailToken.Trim(), token); }
        catch (ProductSessionException ex) when (ex.Error?.Outcome == "UNKNOWN") { return Result(UserAccountWorkflowOutcome.Pending, "EMAIL_VERIFICATION_OUTCOME_UNKNOWN"); }
        // invalidateSelections runs only after ApplyAccount has checked identity and committed.
        ApplyAccount(account, version, token); invalidateSelections();
        return Result(UserAccountWorkflowOutcome.Succeeded, "ACCOUNT_EMAIL_VERIFIED");
    }, ct, true, "EMAIL_VERIFICATION_OUTCOME_UNKNOWN");

    public Task<UserAccountWorkflowResult> SendPasswordResetEmailAsync(string email, CancellationToken ct = default) => ExecuteAsync(async (version, token) =>
    {
        // Needs no login, and the address is only trimmed, not normalized.
        await api.SendPasswordResetEmailAsync(email.Trim(), token); EnsureCurrent(version, token);
        return Result(UserAccountWorkflowOutcome.Succeeded, "PASSWORD_RESET_EMAIL_REQUESTED");
    }, ct, false, "EMAIL_ACCOUNT_OUTCOME_UNKNOWN");

    public Task<UserAccountWorkflowResult> ResetPasswordAsync(string email, string emailToken, string password, CancellationToken ct = default) => ExecuteAsync(async (version, token) =>
    {
        await api.ResetPasswordAsync(email.Trim(), emailToken.Trim(), password, token); EnsureCurrent(version, token);
        return Result(UserAccountWorkflowOutcome.Succeeded, "PASSWORD_RESET_LOGIN_REQUIRED");
    }, ct, false, "EMAIL_ACCOUNT_OUTCOME_UNKNOWN");

    public Task<UserAccountWorkflowResult> LoginAsync(string email, string password, CancellationToken ct = default) => ExecuteAsync(async (version, token) =>
    {
        email = UserWire.NormalizeEmail(email);
        var scope = ScopeFor(origin, email);
        var saved = store.Load(scope);
        var firstLoginPending = saved.FirstLoginPending;
        if (saved.DeviceId == null)
        {
            // The first-login operation id is made once and saved before the request, so a retry
            // after a lost response sends the same key.
            saved = saved with { FirstLoginPending = true, FirstLoginOperationId = saved.FirstLoginOperationId ?? SessionCreateAttempt.GenerateIdempotencyKey() };
            store.Save(saved);
        }
        UserLoginSession next;
        try { next = await api.LoginAttemptAsync(email, password, saved.DeviceId, saved.FirstLoginOperationId, saved.LogoutOperationId, token); }
        catch (ProductSessionException ex) when (ex.Error?.Outcome == "NOT_APPLIED")
        {
            // Undoes only the pending flag this call set and keeps the operation id. For example,
            // with DeviceId null and FirstLoginPending false on entry, it was saved as true above
            // and is saved back as false.
            if (saved.DeviceId == null && !firstLoginPending) store.Save(saved with { FirstLoginPending = false });
            // A refused email or password is this sign-in's own answer, not a lost login.
            if (ex.Error.Code == "UNAUTHENTICATED") return Result(UserAccountWorkflowOutcome.AuthenticationRequired, "UNAUTHENTICATED");
            throw;
        }
        // A device already bound to this scope must come back unchanged.
        if (saved.DeviceId != null && saved.DeviceId != next.DeviceId) throw new InvalidDataException("DEVICE_IDENTITY_CHANGED");
        // Success clears the first-login and logout markers. A confirmed redemption is dropped and
        // an unconfirmed one is kept for RedeemAsync. These saves happen before the currency
        // check, so they persist even if this run is superseded.
        saved = saved with { DeviceId = next.DeviceId, FirstLoginPending = false, FirstLoginOperationId = null, LogoutOperationId = null, LogoutRevocationConfirmed = false };
        saved = saved with { Redemption = saved.Redemption is { Confirmed: true } ? null : saved.Redemption };
        store.Save(saved);
        EnsureCurrent(version, token);
        var account = await api.AccountAsync(next, token);
        EnsureCurrent(version, token);
        // The server's email must equal the normalized one typed in, and the ID must match any ID
        // stored by registration or an earlier login.
        if (account.Email != email || (saved.AccountId != null && saved.AccountId != account.ID)) throw new InvalidDataException("ACCOUNT_IDENTITY_CHANGED");
        saved = saved with { AccountId = account.ID };
        store.Save(saved);
        // Same account ID and device as the current session means reauthentication: only
        // same-account selections are dropped and cleanup is skipped. Otherwise everything is
        // invalidated, and a failed cleanup returns CLEANUP_REQUIRED with state saved but Login
        // unchanged.
        var sameAuthority = Account?.ID == account.ID && Login?.DeviceId == next.DeviceId;
        if (sameAuthority) invalidateSameAccountSelections(); else invalidateSelections();
        if (!sameAuthority && !await cleanup(token)) return Result(UserAccountWorkflowOutcome.Pending, "CLEANUP_REQUIRED");
        EnsureCurrent(version, token);
        // activate runs inside the gate, before the properties change.
        CommitCurrent(version, token, () =>
        {
            activate(next, account, sameAuthority);
            Login = next;
            Account = account;
            local = saved;
            AuthenticationRequired = false;
            AccountIsFresh = true;
        });
        return Result(UserAccountWorkflowOutcome.Succeeded, sameAuthority ? "REAUTHENTICATED" : "SIGNED_IN");
    }, ct, false);

    public Task<UserAccountWorkflowResult> RefreshAccountAsync(CancellationToken ct = default) => ExecuteAsync(async (version, token) =>
    {
        await ReadAccountAsync(version, token);
        return Result(UserAccountWorkflowOutcome.Succeeded, "ACCOUNT_REFRESHED");
    }, ct);

    /// <summary>
    /// Shared by RefreshAccountAsync and RedeemAsync. It marks the account stale and invalidates
    /// same-account selections before the request, so nothing keeps using the old view if the
    /// request fails.
    /// </summary>
    private async Task ReadAccountAsync(long version, CancellationToken token)
    {
        RequireLogin();
        AccountIsFresh = false;
        invalidateSameAccountSelections();
        ApplyAccount(await api.AccountAsync(Login!, token), version, token);
    }

    private void ApplyAccount(UserAccountView account, long version, CancellationToken token)
    {
        EnsureCurrent(version, token);
        // RequireLogin ensured Account is set; a different ID or email is treated as a changed
        // identity, not an update.
        if (account.ID != Account!.ID || account.Email != Account.Email) throw new InvalidDataException("ACCOUNT_IDENTITY_CHANGED");
        CommitCurrent(version, token, () =>
        {
            Account = account; AccountIsFresh = true;
        });
    }

    public Task<UserAccountWorkflowResult> RedeemAsync(string code, CancellationToken ct = default) => ExecuteAsync(async (version, token) =>
    {
        RequireLogin(); UserWire.RequireCode(code);
        // An unconfirmed earlier redemption must be re-entered with the same code. Its hash,
        // salted with the operation id, is compared in fixed time, and a mismatch returns Pending
        // without any request.
        var pending = local!.Redemption is { Confirmed: false } redemption ? redemption : null;
        if (pending != null && !FixedEquals(pending.CodeSHA256, CodeHash(pending.OperationId, code)))
            return Result(UserAccountWorkflowOutcome.Pending, "REENTER_PENDING_CODE");
        var newAttempt = pending == null;
        // A new attempt saves its operation id and the code hash before sending, so a retry after
        // a lost response reuses the same operation id.
        if (pending == null)
        {
            var operationId = SessionCreateAttempt.GenerateIdempotencyKey();
            pending = new UserRedemptionAttempt(operationId, CodeHash(operationId, code), false);
            Save(local with { Redemption = pending });
        }
        try
        {
            await api.RedeemAsync(Login!, pending.OperationId, code, token);
        }
        catch (ProductSessionException ex) when (newAttempt && ex.Error?.Outcome == "NOT_APPLIED")
        {
            Save(local with { Redemption = null });
            if (ex.Error?.Code == "UNAVAILABLE" && ex.ResponseStatus is { } status)
                return new UserAccountWorkflowResult(UserAccountWorkflowOutcome.Failed, "UNAVAILABLE") { NotAppliedRedemptionStatus = status };
            throw;
        }
        // Cleared before the currency check, so a superseded run still leaves no pending
        // redemption.
        Save(local with { Redemption = null }); EnsureCurrent(version, token);
        // The redemption has applied, so a failed refresh still reports Succeeded, with a code
        // saying what the caller must do next.
        try { await ReadAccountAsync(version, token); }
        catch (ProductSessionException ex) when (ex.Error?.Code == "UNAUTHENTICATED")
        { MarkAuthenticationRejected(); return Result(UserAccountWorkflowOutcome.Succeeded, "REDEEMED_LOGIN_REQUIRED"); }
        catch (ProductSessionException)
        {
            AccountIsFresh = false; return Result(UserAccountWorkflowOutcome.Succeeded, "REDEEMED_ACCOUNT_REFRESH_REQUIRED");
        }
        return Result(UserAccountWorkflowOutcome.Succeeded, "REDEEMED");
    }, ct);

    public Task<UserAccountWorkflowResult> LogoutAsync(CancellationToken ct = default, Task<bool>? originalStop = null) => ExecuteAsync(async (version, token) =>
    {
        // Selections are dropped before anything else, even when there is no session.
        invalidateSelections(); AccountIsFresh = false;
        if (Login is null || local is null)
            return Result(UserAccountWorkflowOutcome.Succeeded, "SIGNED_OUT");
        // Reuses a pending logout id so retries stay idempotent; it is also put on the session and
        // sent by LoginAsync.
        var operationId = local.LogoutOperationId ?? SessionCreateAttempt.GenerateIdempotencyKey();
        Save(local with { LogoutOperationId = operationId }); Login.LogoutOperationId = operationId;
        UserLogoutReceipt? receipt = null;
        // A ProductSessionException leaves receipt null, so the result is
        // LOGOUT_REVOCATION_PENDING and the id stays saved for a retry.
        try { receipt = await api.LogoutAsync(Login, operationId, token); }
        catch (ProductSessionException) { }
        EnsureCurrent(version, token);
        // Saved before cleanup, so confirmed revocation survives a cleanup that fails.
        if (receipt?.TokenState == "REVOKED") Save(local with { LogoutRevocationConfirmed = true });
        // A supplied originalStop is awaited instead of starting cleanup here.
        var stopped = await (originalStop ?? cleanup(token));
        EnsureCurrent(version, token);
        if (receipt?.TokenState != "REVOKED") return Result(UserAccountWorkflowOutcome.Pending, "LOGOUT_REVOCATION_PENDING");
        if (!stopped) return Result(UserAccountWorkflowOutcome.Pending, "LOGOUT_CLEANUP_REQUIRED");
        // The markers are cleared in the store only once the token is revoked and cleanup has
        // finished; the commit then drops the in-memory session.
        Save(local with { LogoutOperationId = null, LogoutRevocationConfirmed = false });
        CommitCurrent(version, token, () =>
        {
            Login = null; Account = null; local = null; AuthenticationRequired = false; AccountIsFresh = false;
        });
        return Result(UserAccountWorkflowOutcome.Succeeded, "SIGNED_OUT");
    }, ct);

    private void RequireLogin()
    {
        CheckAuthentication();
        // Throws before any request is sent.
        if (!CanUseAccount || Account == null || local == null) throw new UserApiException("UNAUTHENTICATED", false, false, null);
    }
    /// <summary>
    /// Writes the store first, then the in-memory copy.
    /// </summary>
    private void Save(UserAccountLocalState state) { store.Save(state); local = state; }

    private void EnsureCurrent(long version, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // The generation check is the one that catches a run replaced by a newer workflow or by
        // Cancel.
        lock (gate) if (generation != version) throw new OperationCanceledException(token);
    }

    private void CommitCurrent(long version, CancellationToken token, Action commit)
    {
        // The check and the commit share one lock, so a Cancel cannot land between them.
        lock (gate)
        {
            token.ThrowIfCancellationRequested();
            if (generation != version) throw new OperationCanceledException(token);
            commit();
        }
    }

    /// <summary>
    /// Lowercase hex SHA-256 of origin, a newline and the normalized email: 64 characters, one
    /// scope per origin and account.
    /// </summary>
    public static string ScopeFor(string origin, string normalizedEmail) => Convert.ToHexString(
        System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(origin + "\n" + normalizedEmail))).ToLowerInvariant();
    /// <summary>
    /// Salting with the operation id makes the same code under another operation hash differently.
    /// </summary>
    private static string CodeHash(string operation, string code) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(operation + "\n" + code))).ToLowerInvariant();
    /// <summary>
    /// Returns false when lengths differ; both hex hashes here are 64 characters.
    /// </summary>
    private static bool FixedEquals(string a, string b) => System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(System.Text.Encoding.ASCII.GetBytes(a), System.Text.Encoding.ASCII.GetBytes(b));
    private static UserAccountWorkflowResult Result(UserAccountWorkflowOutcome outcome, string code) => new(outcome, code);
    /// <summary>
    /// Only these listed codes pass through; anything else, such as an unlisted new code, becomes
    /// ACCOUNT_REQUEST_FAILED.
    /// </summary>
    private static string SafeCode(string code) => code is "UNAUTHENTICATED" or "INVALID_REQUEST" or "FORBIDDEN" or "NOT_FOUND" or "OPERATION_UNAVAILABLE" or "CONTROL_IPV4_REQUIRED"
        or "UNAVAILABLE" or "HOLD" or "BUSY" or "COMMIT_UNKNOWN" or "CONFLICT" or "TERMINATION_PENDING" or "EMAIL_SEND_COOLDOWN" or "EMAIL_TOKEN_INVALID"
        or "CONTROL_IPV4_UNAVAILABLE" or "REGISTRATION_DEVICE_USED" or "RECOVERY_AUTHORITY_MISMATCH" or "REGISTRATION_IP_DAILY_LIMIT" or "REGISTRATION_NOT_CONFIGURED"
        or "REGISTRATION_DEVICE_UNAVAILABLE" or "EMAIL_IP_DAILY_LIMIT" or "EMAIL_SIMULATION_UNAVAILABLE" ? code : "ACCOUNT_REQUEST_FAILED";
}
