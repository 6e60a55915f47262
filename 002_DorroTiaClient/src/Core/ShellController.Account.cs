using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DorroTia.Client.Contracts;
using DorroTia.Client.Product;
using DorroTia.Client.Product.Services;

namespace DorroTia.Client.Core
{
    // The product's single controller. Owns the local connection workflow, the
    // current product's catalog, and the small local product files. Every operation runs behind the
    // single Business Operation gate (RunAsync): exactly one blocking gate operation at a time, a
    // failed step keeps the gate until its compensation has run, account/session
    // operations that could overwrite each other wait behind one account/session gate, and
    // exclusive controls bind to the exact object. Methods return a Task; completion callbacks
    // execute on the owner so a shell only has to marshal repaint.
    public sealed partial class ShellController : IUserSessionCredentialSource
    {
        private CancellationTokenSource? routeSelectionCancellation;
        public bool SigningIn { get; private set; }

        public async Task InitializeAsync() => await Enter(async () =>
        {
            // The flag is set before the first await, so a repeated call returns at once instead
            // of running startup twice.
            if (initialized) return;
            initialized = true;
            await presentation.InitializeArtworkAsync();
            await Resume;
            // If reading fails, the manual list keeps its previous value and only a notice is
            // published.
            try { manualApplications = env.ManualApplications.Load().ToList(); }
            catch (Exception ex) when (IsLocalStoreFailure(ex))
            { Publish("library", "MANUAL_LIST_NOT_READ", new(NoticeTone.Attention, "手工列表读取失败", "原文件已保留，下次编辑时会重新读取。", false)); }
            // The saved sign-in is read before the service probe, so it is shown even when the
            // service is unreachable.
            remembered = Describe(LoadSavedSignIn());
            await ProbeServiceAsync();
            if (service.Reachable)
            {
                await BeginRuleSynchronizationAsync(true);
                await LoadCatalogCoreAsync(true, default, true);
            }
            else
            {
                // With no service, the next rule synchronization is set one hour out. Starting at
                // 10:00 gives 11:00.
                nextRuleSynchronization = env.Clock().AddHours(1);
                RequestImageSynchronization(true, true);
            }
            await InitializeSelectedRecognitionAsync();
            // This is recorded after all startup steps, so the phase they produced counts as
            // already published.
            lastPublishedPhase = GetSession().Phase;
            // These run without waiting and with publishing off, so startup shows no notices from
            // them.
            if (records.Preferences.GameOptimizationEnabled) SendOptimizationAsync();
            SendMonitoringAsync();
            // The previous launch may have stopped with a machine-wide power profile applied:
            // its recovery file is checked once, here, at startup.
            startupPowerRecovery = File.Exists(AssistantRecoveryPath);
            if (startupPowerRecovery || records.Preferences.GamePowerOptimizationEnabled)
                _ = RefreshAutomaticGamePowerAsync();
            RaiseChanged();
        });

        private async Task ProbeServiceAsync()
        {
            // A probe that is already in flight makes this call return at once, leaving the
            // previous snapshot in place.
            if (probing) return;
            probing = true;
            try
            {
                var status = (await env.Local.GetServiceStatusAsync()).ServiceStatus;
                service = new ServiceSnapshot(
                    Reachable: true, Checked: status is not null,
                    Version: status?.ServiceVersion,
                    ManagedNetworkingSupported: status?.ManagedNetworkingSupported == true,
                    State: status?.ServiceState);
            }
            catch (Exception ex) when (ex is ClientServiceUnavailableException
                or LocalIpcProtocolException or LocalIpcRequestFailedException)
            {
                await Resume;
                // Only an unavailable service is unreachable; the others answered the pipe.
                service = new ServiceSnapshot(
                    Reachable: ex is not ClientServiceUnavailableException, Checked: false, Version: null,
                    ManagedNetworkingSupported: false,
                    State: ex is LocalIpcRequestFailedException { Message: "SERVICE_STOPPING" } ? "SERVICE_STOPPING" : null);
            }
            finally { probing = false; }
        }

        public ServiceSnapshot Service => service;

        /// <summary>
        /// Only these exception types count as local file failures; anything else propagates.
        /// </summary>
        static bool IsLocalStoreFailure(Exception ex) => ex is IOException or UnauthorizedAccessException
            or InvalidDataException or System.Text.Json.JsonException or NotSupportedException;

        // ---------------------------------------------------------------- account

        public AccountSnapshot GetAccount()
        {
            var now = env.Clock();
            var view = workflow?.Account;
            var membership = MembershipState.Unknown;
            // No account view means Unknown, and a default PaidUntil means Unpaid. From 72 hours
            // before PaidUntil, inclusive, the state is Expiring. For example, 71 hours left is
            // Expiring and 73 hours left is Paid. After PaidUntil it is Grace until GraceUntil,
            // then Expired.
            if (view is not null)
                membership = view.PaidUntil == default ? MembershipState.None
                    : now < view.PaidUntil
                        ? view.PaidUntil - now <= TimeSpan.FromHours(72) ? MembershipState.ExpiringSoon : MembershipState.Active
                    : now < view.GraceUntil ? MembershipState.Grace
                    : MembershipState.Expired;
            // Only the end of the window is compared with now. When several balances end later,
            // their order in Balances decides which one is used.
            var group = view?.Balances.FirstOrDefault(balance => balance.ScheduledUntil > now);
            return new AccountSnapshot
            {
                EndpointAvailable = env.AccountApi is not null,
                EndpointUnavailableCode = env.AccountUnavailableCode,
                EndpointHost = env.AccountOrigin?.Host,
                SignedIn = workflow?.Login is not null,
                AuthenticationRequired = workflow?.AuthenticationRequired == true,
                Fresh = workflow?.AccountIsFresh == true,
                Busy = workflow?.IsBusy == true,
                Email = view?.Email,
                EmailVerified = view?.EmailVerified == true,
                Status = view?.Status,
                // Effective group: the long-window balance covering now, else the base group
                // — an expired paid group must not keep displaying as current.
                Group = group?.Group ?? view?.BaseGroup,
                PaidUntil = view?.PaidUntil ?? default,
                Balances = view?.Balances ?? Array.Empty<UserGroupBalance>(),
                GroupUntil = group?.ScheduledUntil ?? default,
                GraceUntil = view?.GraceUntil ?? default,
                Membership = membership,
                PendingLogout = workflow?.HasPendingLogout == true,
                // Distinguishes an unconfirmed "logout attempted" from "server revocation
                // verified by refresh", which may also carry a pending LogoutOperationId.
                LogoutRevocationConfirmed = workflow?.LogoutRevocationConfirmed == true,
                PendingRedemption = workflow?.HasPendingRedemption == true,
                CanStartSession = workflow?.CanStartSession == true
            };
        }

        private UserAccountWorkflow GetWorkflow()
        {
            if (workflow is not null) return workflow;
            // The workflow is created once, on first use. Without an account API and origin, the
            // configured code is thrown, or ENDPOINT_NOT_CONFIGURED if none is set.
            if (env.AccountApi is null || env.AccountOrigin is null)
                throw new ShellOperationException(env.AccountUnavailableCode ?? "ENDPOINT_NOT_CONFIGURED");
            return workflow = new UserAccountWorkflow(
                env.AccountOrigin, env.AccountApi, env.AccountStateStore, CleanupAuthorityAsync,
                // Activation aborts any account/routes read bound to the superseded authority,
                // then replaces presentation from the exact activation view.
                ActivateAccount,
                // A new login/recovery generation drops route/candidate/region selections: a
                // different account under the same host must never see the previous one's chosen
                // entry node. Same-account rebinds keep them.
                InvalidateSelections,
                InvalidateSameAccountSelections);
        }

        // Stops acceleration and local session facts before the workflow unbinds authority.
        // A failed local stop is published; it never proves the local half is closed.
        private async Task<bool> CleanupAuthorityAsync(CancellationToken cancellation)
        {
            // The optimization gate is torn down before the authority: a running client cannot be
            // tolerated under a switched account.
            await StopAccelerationOptimizationAsync();
            // With no controller there is no local connection to stop.
            if (controller is null) return true;
            var result = await controller.StopAsync(cancellation);
            statusUnconfirmed = controller.LocalStatusUnconfirmed;
            if (result.Outcome != LocalConnectionOperationOutcome.Succeeded)
                Publish("session", "STOP_FAILED", Messages.Session("STOP_FAILED", result.FailureStage, result.ErrorCode));
            return result.Outcome == LocalConnectionOperationOutcome.Succeeded;
        }

        private void ActivateAccount(UserLoginSession login, UserAccountView account, bool sameAuthority)
        {
            // Cancel the account/routes read bound to the superseded authority: applying its
            // response after replacement would resurrect stale presentation under the new
            // controller.
            accountReadCancellation?.Cancel();
            // A pending per-application region resolution is bound to the superseded authority;
            // discard it so a late result cannot re-apply a previous account's region.
            routeSelectionCancellation?.Cancel();
            var activated = env.CreateAuthority(login, account);
            // A same-authority activation refreshes the existing object in place instead of
            // replacing it.
            if (sameAuthority && authority is not null) authority.RefreshFrom(activated);
            else authority = activated;
            EnsureController();
            ResetNickname(login, account);
        }

        private void EnsureController()
        {
            if (controller is null && authority is not null)
                controller = new LocalConnectionController(env.Local, this);
        }

        /// <summary>
        /// The controller receives this class as its credential source. Each request therefore
        /// reads whichever authority is current at that moment.
        /// </summary>
        UserSessionCredentials IUserSessionCredentialSource.GetSessionCredentials() =>
            (authority ?? throw new InvalidOperationException("ACCOUNT_NOT_READY")).GetSessionCredentials();

        private void InvalidateSelections()
        {
            // Routes read against the old account are no longer valid either.
            accountReadCancellation?.Cancel();
            routes = Array.Empty<ProductRoute>();
            routeAccessDenied = false;
            selectedRouteId = null;
            ClearRouteCandidates();
            RaiseChanged();
        }

        // Same-account recovery/merge keeps the chosen entry (and the candidate scope built on top
        // of it), which avoids silently rebinding to a different node across a routine account
        // action.
        private void InvalidateSameAccountSelections()
        {
            // These four values are read before InvalidateSelections runs. That call cancels the
            // read and clears the route candidates, and the restore below needs the values from
            // before the drop.
            string? candidateScope = routeCandidateScope;
            RouteCandidateIdentity? selectedCandidate = this.selectedCandidate;
            bool automatic = automaticRoute;
            string? exitRegion = AutomaticExitRegion;

            InvalidateSelections();

            // Re-assert the preserved selections after the drop.
            routeCandidateScope = candidateScope;
            this.selectedCandidate = selectedCandidate;
            automaticRoute = automatic;
            AutomaticExitRegion = exitRegion;
            // This second notification is needed because InvalidateSelections already raised one
            // while the selections were still cleared. Listeners must see the restored state.
            RaiseChanged();
        }

        // Runs an account-mutating workflow call behind the single gate. Denials are classified
        // once and keep their verbatim technical codes.
        private Task<OpResult> RunAccountActionAsync(
            string kind, Func<UserAccountWorkflow, Task<UserAccountWorkflowResult>> action, bool loadRoutes = false)
        {
            return Enter(() => RunAsync("account", async () =>
            {
                var activeWorkflow = GetWorkflow();
                // The action starts before the first await so that the workflow's IsBusy is
                // already true when RaiseChanged runs.
                var pending = action(activeWorkflow);
                // The workflow flips IsBusy synchronously when the action starts; publish it so
                // the shell can stop showing actions the gate now rejects (slow auth API).
                RaiseChanged();
                var result = await pending;
                await Resume;
                var denial = Messages.Denial(kind, result);
                if (denial is not null)
                {
                    // This counts denials in a row and is passed along with Denied. For example,
                    // the third denial without a success in between reports 3. Only a Success that
                    // is not a denial resets it; a timeout or other failure leaves the count
                    // unchanged.
                    consecutiveDenials++;
                    Publish("account", result.Code, denial);
                    Denied?.Invoke(new Denial(kind, result.Code, denial.Title, denial.Detail, consecutiveDenials));
                }
                else
                {
                    if (result.Outcome == UserAccountWorkflowOutcome.Succeeded) consecutiveDenials = 0;
                    // A transparent re-login needs no statement.
                    var backgroundRefresh = kind == "auto-login";
                    if (!backgroundRefresh || result.Outcome != UserAccountWorkflowOutcome.Succeeded)
                        Publish("account", result.Code,
                            Messages.Account(result.Code, result.Outcome == UserAccountWorkflowOutcome.Pending, kind == "login"));
                }

                // Routes are loaded only after a success on a usable account, and never while
                // closing or closed.
                if (loadRoutes && result.Outcome == UserAccountWorkflowOutcome.Succeeded
                    && activeWorkflow.CanUseAccount && !closing && !closed)
                {
                    using var cancellation = BeginAccountRead();
                    try
                    {
                        try
                        {
                            // Rebind controller credential source to the new authority BEFORE
                            // the route read.
                            if (controller is not null)
                                await controller.RefreshCredentialsAsync(cancellation.Token);
                        }
                        catch (Exception ex) when (ex is ClientServiceUnavailableException
                            or LocalIpcRequestFailedException or LocalIpcProtocolException
                            or OperationCanceledException or NotSupportedException)
                        {
                            // A cancellation reaching here is a concurrent bind's read-generation
                            // cut, which needs no statement.
                            await Resume;
                            if (!cancellation.IsCancellationRequested) Explain("session", ex);
                        }

                        await Resume;
                        // Each step re-checks the token. A newer BeginAccountRead or an account
                        // activation can cancel this read between the awaits, and a cancelled read
                        // must not apply routes or a nickname from the superseded generation.
                        if (!cancellation.IsCancellationRequested)
                            await LoadRoutesAsync(cancellation.Token);
                        // The nickname reload is started without being awaited.
                        if (!cancellation.IsCancellationRequested) _ = ReadNicknameCoreAsync();
                    }
                    finally
                    {
                        // EndAccountRead runs on the owner even after a failure or cancellation,
                        // so accountReadCancellation never keeps pointing at a disposed source of
                        // this generation.
                        await Resume;
                        EndAccountRead(cancellation);
                    }
                }

                return result.Outcome == UserAccountWorkflowOutcome.Succeeded
                    ? OpResult.Done : new OpResult(OpStatus.Failed, result.Code);
            }, "RunAccountActionAsync"));
        }

        public Task<OpResult> LoginAsync(string email, string password) =>
            LoginCoreAsync(email, password, null, false);

        // `remember` keeps the password for later logins on this machine. `autoLogin` signs in
        // at startup; it implies `remember`.
        public Task<OpResult> LoginAsync(string email, string password, bool remember, bool autoLogin) =>
            LoginCoreAsync(email, password, (remember || autoLogin, autoLogin), false);

        // Signs back in with the stored password, running exactly the interactive login above.
        public Task<OpResult> LoginRememberedAsync(bool remember, bool autoLogin)
        {
            RequireOwner();
            var saved = LoadSavedSignIn();
            // With no stored password, the call fails with NOTHING_REMEMBERED, and the remembered
            // display is refreshed from the store.
            if (saved?.Password is null)
            {
                remembered = Describe(saved);
                Publish("account", "NOTHING_REMEMBERED", Messages.Account("NOTHING_REMEMBERED", false, false));
                RaiseChanged();
                return Task.FromResult(new OpResult(OpStatus.Failed, "NOTHING_REMEMBERED"));
            }
            return LoginCoreAsync(saved.Email, saved.Password, (remember || autoLogin, autoLogin), false);
        }

        // Startup only: never overrides an explicit account, never stores anything. Fires at most
        // once, and not while a logout is still pending for the saved account.
        public Task<OpResult> AutoSignInAsync()
        {
            RequireOwner();
            // The attempt flag is set before the signed-in check. Even a call that is ignored
            // because an account is already signed in uses up the single startup attempt.
            if (startupLoginAttempted || closed || env.AccountApi is null) return Task.FromResult(OpResult.Ignored);
            startupLoginAttempted = true;
            if (workflow?.Login is not null) return Task.FromResult(OpResult.Ignored);
            var saved = LoadSavedSignIn();
            remembered = Describe(saved);
            if (saved?.Password is null || !saved.AutoLogin) return Task.FromResult(OpResult.Ignored);
            try
            {
                // The scope is the origin's scheme and server, lowercased, plus the saved email
                // trimmed and lowercased. It must match the scope the workflow used, or a pending
                // logout would not be found.
                var scope = UserAccountWorkflow.ScopeFor(env.AccountOrigin!.GetComponents(
                    UriComponents.SchemeAndServer, UriFormat.UriEscaped).ToLowerInvariant(),
                    saved.Email.Trim().ToLowerInvariant());
                // A logout that has not finished for this account blocks the automatic sign-in.
                // Otherwise startup would silently undo it.
                if (env.AccountStateStore.Load(scope).LogoutOperationId is not null) return Task.FromResult(OpResult.Ignored);
            }
            catch (Exception ex) when (IsLocalStoreFailure(ex)) { return Task.FromResult(OpResult.Ignored); }
            // A null choice leaves the saved sign-in exactly as stored.
            return LoginCoreAsync(saved.Email, saved.Password, null, true);
        }

        private async Task<OpResult> LoginCoreAsync(
            string email, string password, (bool Store, bool AutoLogin)? choice, bool automatic)
        {
            // Encrypt before the owner awaits.
            var transport = env.TransportPassword(password);
            // SigningIn is raised only if the gate was free on entry. A call that arrives while
            // busy shows no sign-in progress.
            bool shown = !busy;
            if (shown) { SigningIn = true; RaiseChanged(); }
            OpResult result;
            try
            {
                result = await RunAccountActionAsync(automatic ? "auto-login" : "login",
                    current => current.LoginAsync(email, transport), loadRoutes: true);
            }
            finally
            {
                await Resume;
                if (shown) { SigningIn = false; RaiseChanged(); }
            }
            // An Ignored result never ran, so the saved sign-in is not touched and nothing is
            // published.
            if (result.Status == OpStatus.Ignored) return result;

            var saved = LoadSavedSignIn();
            if (workflow?.Login is not null && !workflow.AuthenticationRequired && result.Succeeded)
            {
                if (choice is { } decision)
                {
                    // The entered password, not the transport form, is stored.
                    // LoginRememberedAsync passes it back through LoginCoreAsync, which transports
                    // it again.
                    if (decision.Store) StoreSignIn(new SavedSignIn(email.Trim(), password, decision.AutoLogin));
                    // An unchecked password is never kept.
                    else if (saved is not null) StoreSignIn(null);
                }
                // Transparent restore: the saved preference stays as it is — nobody made a
                // choice, so nothing is overwritten.
                if (automatic) Publish("account", "AUTO_SIGNED_IN", Messages.Account("AUTO_SIGNED_IN"));
            }
            else if (automatic && !result.Succeeded
                && result.Code is not ("CLEANUP_REQUIRED" or "RECOVERY_AUTHORITY_MISMATCH"))
                Publish("account", "AUTO_SIGN_IN_FAILED",
                    Messages.Account("AUTO_SIGN_IN_FAILED"));
            RaiseChanged();
            return result;
        }

        public RememberedSignIn? Remembered => remembered;

        public int ConsecutiveDenials => consecutiveDenials;

        // May disable the stored copy without deleting it; new credentials replace it wholly.
        public void UpdateRemembered(bool remember, bool autoLogin)
        {
            RequireOwner();
            var saved = LoadSavedSignIn();
            if (saved is null) return;
            // Turning off remember keeps the email but drops the password and the automatic login.
            // Automatic login is only kept when a password remains.
            if (!remember) StoreSignIn(saved with { Password = null, AutoLogin = false });
            else StoreSignIn(saved with { AutoLogin = autoLogin && saved.Password is not null });
            RaiseChanged();
        }

        /// <summary>
        /// Automatic login is reported only when a password is stored, because without one it
        /// cannot run.
        /// </summary>
        static RememberedSignIn? Describe(SavedSignIn? saved) =>
            saved is null ? null : new(saved.Email, saved.Password is not null, saved.AutoLogin && saved.Password is not null);

        // Only failures of the local user-protection store are expected here. Programming bugs
        // still propagate.
        private SavedSignIn? LoadSavedSignIn()
        {
            try { return env.SignIns.Load(); }
            catch (Exception ex) when (IsLocalStoreFailure(ex) || ex is System.Security.Cryptography.CryptographicException)
            { return null; }
        }

        private bool StoreSignIn(SavedSignIn? value)
        {
            try
            {
                if (value is null) env.SignIns.Clear(); else env.SignIns.Save(value);
                remembered = Describe(value);
                return true;
            }
            catch (Exception ex) when (IsLocalStoreFailure(ex) || ex is System.Security.Cryptography.CryptographicException)
            {
                // After a failed write, the display is re-read from the store so it shows what is
                // actually kept, not what was requested.
                remembered = Describe(LoadSavedSignIn());
                Publish("account", "SIGN_IN_NOT_REMEMBERED", Messages.Account("SIGN_IN_NOT_REMEMBERED"));
                return false;
            }
        }

        public Task<OpResult> RegisterAsync(string email, string password)
        {
            // Same snapshot rule as login: the create request goes out with the encrypted
            // transport envelope only.
            var transport = env.TransportPassword(password);
            return RunAccountActionAsync("register", current => current.RegisterAsync(email, transport));
        }

        public Task<OpResult> SendAccountEmailAsync() =>
            RunAccountActionAsync("account-email", current => current.SendAccountEmailAsync());

        public Task<OpResult> VerifyAccountEmailAsync(string emailToken) =>
            RunAccountActionAsync("account-email-verify",
                current => current.VerifyAccountEmailAsync(emailToken), loadRoutes: true);

        public Task<OpResult> SendPasswordResetEmailAsync(string email) =>
            RunAccountActionAsync("password-email",
                current => current.SendPasswordResetEmailAsync(email));

        public Task<OpResult> ResetPasswordAsync(string email, string emailToken, string password)
        {
            var transport = env.TransportPassword(password);
            return RunAccountActionAsync("password-reset",
                current => current.ResetPasswordAsync(email, emailToken, transport));
        }

        public Task<OpResult> RedeemAsync(string code)
        {
            return RunAccountActionAsync("redeem", current => current.RedeemAsync(code), loadRoutes: true);
        }

        public Task<OpResult> RefreshAccountAsync()
        {
            return RunAccountActionAsync("refresh", current => current.RefreshAccountAsync(), loadRoutes: true);
        }

        // Captures the current login, controller and session operation on the owner. The returned
        // continuation does nothing if any of them changed, or an operation entered, meanwhile.
        public Func<Task<OpResult>> CaptureLogout()
        {
            RequireOwner();
            var capturedLogin = workflow?.Login;
            var capturedController = controller;
            // The operation key is captured only while the phase holds a session. With no session
            // it is null, so a logout captured while idle is ignored if a session has begun by the
            // time it runs.
            var capturedOperationKey = SessionPhases.HoldsSession(GetSession().Phase) ? capturedController?.OperationKey : null;
            return () =>
            {
                RequireOwner();
                // Any change since capture turns the logout into Ignored rather than acting on a
                // different login, controller or session. This includes a new login, a replaced
                // controller, a new operation key, or a gate that is busy now.
                if (busy || closing || closed || !ReferenceEquals(capturedLogin, workflow?.Login)
                    || !ReferenceEquals(capturedController, controller)
                    || (SessionPhases.HoldsSession(GetSession().Phase)
                        ? controller?.OperationKey : null) != capturedOperationKey)
                    return Task.FromResult(OpResult.Ignored);
                // logout always stops the local connection; an issue while tearing down must not
                // leave the visible product showing "connected".
                var stopped = capturedOperationKey is null
                    ? Task.FromResult(true)
                    : FinishOriginalLogoutStopAsync(
                        capturedController!, capturedOperationKey,
                        capturedController!.StopAsync());
                return LogoutWithLocalStopAsync(stopped);
            };
        }

        public Task<OpResult> LogoutAsync() => CaptureLogout()();

        private async Task<bool> FinishOriginalLogoutStopAsync(
            LocalConnectionController original, string operationKey,
            Task<LocalConnectionOperationResult> pending)
        {
            var result = await pending;
            await Resume;
            if (result.Outcome != LocalConnectionOperationOutcome.Succeeded)
            {
                Publish("session", "STOP_FAILED",
                    Messages.Session("STOP_FAILED", result.FailureStage, result.ErrorCode));
                // A failed stop is published and reported as not closed.
                return false;
            }

            // The cleanup only runs if the controller, its operation key and a Disconnected state
            // all still match. A connect that started after the stop was captured must not lose
            // its target or session facts.
            if (ReferenceEquals(controller, original) && operationKey == original.OperationKey
                && original.State == LocalConnectionState.Idle)
            {
                target = null;
                // Local session facts follow the local half, independent of the remote half.
                ClearSessionFacts();
                // The optimization client stops with the session.
                await StopAccelerationOptimizationAsync();
            }
            return true;
        }

        // Runs the logout behind the account gate, handing the workflow the local stop task.
        private Task<OpResult> LogoutWithLocalStopAsync(Task<bool> stopped)
        {
            // Leaving the account leaves the automatic login with it: an untouched login page
            // would otherwise bring the signed-out account straight back. The stored login is
            // kept, only its automatic use is turned off.
            var saved = LoadSavedSignIn();
            // Automatic login is turned off before the logout starts. If that write fails, the
            // logout is not attempted and the failure code is returned.
            if (saved is { AutoLogin: true })
            {
                if (!StoreSignIn(saved with { AutoLogin = false }))
                    return Task.FromResult(new OpResult(OpStatus.Failed, "AUTO_LOGIN_DISABLE_FAILED"));
            }
            return RunAccountActionAsync("logout", async current =>
            {
                var result = await current.LogoutAsync(default, stopped);
                if (result.Outcome == UserAccountWorkflowOutcome.Succeeded)
                {
                    // Without an authority, GetSessionCredentials throws ACCOUNT_NOT_READY until
                    // the next activation.
                    authority = null;
                    ResetNickname(null, null);
                    // UpdateRemembered does not pass through the gate, so automatic login may have
                    // been turned back on while the logout awaited. It is checked again after
                    // success.
                    var forgotten = LoadSavedSignIn();
                    if (forgotten is { AutoLogin: true }) StoreSignIn(forgotten with { AutoLogin = false });
                }
                return result;
            });
        }

        // Abandons whatever account wait is currently pending: the workflow's own wait first,
        // else the nickname read, else the account read. Owner-only.
        public Action CaptureAccountWait()
        {
            RequireOwner();
            var clearWorkflow = workflow?.CaptureCancellation();
            var pendingNickname = nicknameCancellation;
            var pendingRead = accountReadCancellation;
            return () =>
            {
                RequireOwner();
                // Only one wait is abandoned, in this order. The nickname and account reads are
                // cancelled only if they are still the current generation, so a read started after
                // the capture is left running.
                if (clearWorkflow is not null)
                {
                    clearWorkflow();
                }
                else if (pendingNickname is not null && ReferenceEquals(pendingNickname, nicknameCancellation))
                    pendingNickname.Cancel();
                else if (pendingRead is not null && ReferenceEquals(pendingRead, accountReadCancellation))
                    pendingRead.Cancel();
                RaiseChanged();
            };
        }

        public void CancelAccountWait() => CaptureAccountWait()();

        // Cancels the previous read first; ownership is generation-aware.
        private CancellationTokenSource BeginAccountRead()
        {
            // Starting a read cancels the previous one, so at most one account read is current.
            accountReadCancellation?.Cancel();
            var cancellation = new CancellationTokenSource();
            accountReadCancellation = cancellation;
            RaiseChanged();          // a shell polling account state re-reads busy and waits
            return cancellation;
        }

        private void EndAccountRead(CancellationTokenSource cancellation)
        {
            // Clear only the exact generation; cancelled is normal on export/dispose/switch.
            if (ReferenceEquals(accountReadCancellation, cancellation))
                accountReadCancellation = null;
            RaiseChanged();
        }

        // ---------------------------------------------------------------- connection flow

        public IReadOnlyList<RouteChoice> GetRoutes(TargetMode mode = TargetMode.Signed, string? scopeId = null) =>
            mode == TargetMode.Manual
                ? routes.Select(route => Choice(route)).ToArray()
                : scopeId is not null && routeCandidateScope != scopeId
                ? Array.Empty<RouteChoice>()
                : routeCandidates.Select(candidate => Choice(candidate)).ToArray();

        public RouteChoice? GetSelectedRoute(TargetMode mode, string? scopeId = null) =>
            GetRoutes(mode, scopeId).FirstOrDefault(choice => choice.Selected
                // Never Connect to a route the latest evidence marks unavailable.
                && choice.Route.Availability == "AVAILABLE");

        // Stable CURRENT-list id; the automatic marker is "@automatic". A specific selection is
        // the immutable candidate identity, which keeps Connect readiness stable even if a same-id
        // route is refreshed and sorts into another position.
        public string? SelectedRouteId => automaticRoute ? "@automatic"
            : selectedCandidate is { } candidate
                ? candidate.RouteId + "/" + candidate.PathId + "/" + candidate.PathVersion
                : selectedRouteId;

        public bool AutomaticRoute => automaticRoute;

        // The selection can change only while no session exists.
        public void SelectAutomaticRoute(TargetMode mode = TargetMode.Signed)
        {
            RequireOwner();
            // Only Signed mode has an automatic route. The call is also ignored while busy or
            // while a session is held.
            if (mode != TargetMode.Signed) return;
            if (busy || SessionPhases.HoldsSession(GetSession().Phase)) return;
            automaticRoute = true;
            // Choosing automatic drops the exit region and the specific candidate, but leaves
            // selectedRouteId as it was.
            AutomaticExitRegion = null;
            selectedCandidate = null;
            RaiseChanged();
        }

        // Routes with read errors are rejected here regardless of their declared availability.
        public void SelectRoute(string routeId)
        {
            RequireOwner();
            if (busy || SessionPhases.HoldsSession(GetSession().Phase)) return;
            // A route with a read error is reported. An unknown or unavailable id is ignored
            // silently.
            var product = routes.FirstOrDefault(route => route.RouteId == routeId && route.ReadError is not null);
            if (product is not null)
            {
                Publish("session", "ROUTES_READ_FAILED", Messages.Session("ROUTES_READ_FAILED", null, product.RouteId + ": " + product.ReadError));
                RaiseChanged();
                return;
            }
            if (routes.Any(route => route.RouteId == routeId && route.Availability == "AVAILABLE"))
            {
                automaticRoute = false;
                selectedRouteId = routeId;
                RaiseChanged();
            }
        }
    }
}
