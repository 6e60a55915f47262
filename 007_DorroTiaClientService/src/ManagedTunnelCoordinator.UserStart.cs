using System.Net;
using DorroTia.Client.Contracts;
using DorroTia.Client.Product.Services;
using DorroTia.Client.Service.ProcessTree;
using DorroTia.Client.Service.Traffic;

namespace DorroTia.Client.Service
{
    public sealed partial class ManagedTunnelCoordinator
    {
        /// <summary>How often an active user session is read back from the product service.</summary>
        static readonly TimeSpan UserSessionRefreshInterval = TimeSpan.FromSeconds(5);

        /// <summary>
        /// The background part of StartUserSession: open the account connection, create the
        /// product session, wait until its entry is ready, bind the tunnel to it and run the local
        /// start (with the MTU startup when the session still has to measure), then follow the
        /// session until it ends. A failure before the local start fails the operation and cleans
        /// it up like any failed candidate.
        /// </summary>
        async Task RunUserStartAsync(TunnelOperation current, bool recoverObserver)
        {
            // The yield hands the Task back to the caller before any connection work starts, so
            // everything below runs in the background.
            await Task.Yield();
            var user = current.User;
            var token = current.StartToken;
            // Advanced as each step passes, so FailUserStart records the step that was running
            // when the failure happened.
            var stage = "ControlConnect";
            UserSessionService sessions;
            ProductSessionView view;
            ObserverRecoveryEvidence observerRecovery = null;
            try
            {
                var connection = await userSessionFactory.OpenAsync(user.Credentials, clock, token).ConfigureAwait(false);
                lock (gate)
                {
                    try
                    {
                        CheckUserCurrent(current);
                    }
                    catch
                    {
                        // Nothing else owns the new connection yet, so it must be disposed here
                        // when the operation stopped being current during the open.
                        connection.Dispose();
                        throw;
                    }
                    user.Connection = connection;
                    user.Phase = "AwaitingSession";
                }
                user.Diagnostic.Record(ServiceRuntimeLog.Stage.ControlConnect, ServiceRuntimeLog.Result.Confirmed);
                sessions = connection.Sessions;
                stage = "ProductSession";
                var routeId = user.Intent.AutomaticRoute
                    ? await SelectRouteAsync(current, sessions, token).ConfigureAwait(false)
                    : user.Intent.RouteId;
                string publicKey;
                lock (gate)
                    publicKey = identities.GetStatus().PublicKey;
                var attempt = new SessionCreateAttempt(publicKey, user.Intent.OperationKey, routeId)
                {
                    AccessMode = user.Intent.AccessMode,
                    AccessProtectionVersion = user.Intent.AccessProtectionVersion,
                    ReplicationProfile = user.Intent.ReplicationProfile,
                    SelectedScopeId = user.Intent.SelectedScopeId,
                    ExpectedPathId = user.Intent.ExpectedPathId,
                    ExpectedPathVersion = user.Intent.ExpectedPathVersion,
                };
                // The attempt is stored on the operation before the create request goes out, so it
                // is already recorded if that call fails or is cancelled.
                await sessions.PrepareCreateAttemptAsync(attempt, token).ConfigureAwait(false);
                lock (gate)
                {
                    CheckUserCurrent(current);
                    user.Attempt = attempt;
                    user.CreateSubmitted = true;
                }
                user.Diagnostic.Record(ServiceRuntimeLog.Stage.ControlCreate, ServiceRuntimeLog.Result.Begun);
                view = await sessions.CreateSessionAsync(attempt, token).ConfigureAwait(false);
                user.Diagnostic.Record(ServiceRuntimeLog.Stage.ControlCreate, ServiceRuntimeLog.Result.Confirmed);
                lock (gate)
                {
                    // Re-checked after every await, because the operation can be replaced or
                    // stopped while a call is pending.
                    CheckUserCurrent(current);
                    user.Current = view;
                }
                user.Diagnostic.Record(ServiceRuntimeLog.Stage.EntryPreparation, ServiceRuntimeLog.Result.Begun);
                view = await WaitForEntryAsync(current, sessions, view, token).ConfigureAwait(false);
                // WaitForEntryAsync only returns an entry-ready or an applied view. An applied
                // view already carries a sealed budget, and the other needs the MTU measurement.
                var applied = IsAppliedActive(view);
                var descriptor = applied
                    ? ManagedSessionDescriptor.FromActiveSession(view)
                    : ManagedSessionDescriptor.FromPreparedSession(view);
                var candidate = ManagedTunnelBinding.Create(descriptor.SessionId, descriptor.ClientIPv4,
                    descriptor.ExitPeerPublicKey, new IPEndPoint(descriptor.ExitEndpointIPv4, descriptor.ExitEndpointPort));
                var ready = view.MtuBudget;
                if (applied)
                    SealAppliedBudget(candidate, view);
                ManagedTunnelStartContext context;
                lock (gate)
                {
                    CheckUserCurrent(current);
                    user.Current = view;
                    // The previous lease is stopped before the new one replaces it, so two leases
                    // are never live at once.
                    binding = candidate;
                    accessProtection?.Stop();
                    // A lease is only taken for an admitted replication grant that is still
                    // current by the clock. Otherwise access protection is off for this start.
                    accessProtection = view.CurrentAccessAdmission is { Status: "ADMITTED", Grant.Mode: "replication" } admitted &&
                        admitted.IsCurrent(clock)
                        ? new AccessProtectionLease(admitted, clock)
                        : null;
                    // Before the MTU is sealed the session is not yet applied, so the pairing that
                    // the local start checks is taken from the entry view itself.
                    sessionAdmission = applied
                        ? Admission(view, user.Intent.AccessMode)
                        : new UserSessionAdmission
                        {
                            SessionId = view.SessionId,
                            InitialAdmissionDeadline = InitialAdmissionDeadline(view),
                            AccessProtection = accessProtection == null ? null : view.CurrentAccessAdmission,
                            TrafficAdmission = view.CurrentTrafficAdmission,
                        };
                    // The MTU startup only exists for a session that is not yet applied. Its cache
                    // entry is keyed by owner SID and by product API origin, exit address, port
                    // and peer key.
                    var mtuStartup = applied ? null : new SessionMtuStartup(ready.AccessProbe,
                        (measurement, mtuToken) => CompleteMtuStartupAsync(current, sessions, candidate, attempt,
                            descriptor, ready, measurement, mtuToken),
                        clock, InitialDeadline(current),
                        MtuCache.Shared.Begin(user.OwnerSid, MtuCache.NetworkKey(sessions.ProductApiOrigin,
                            candidate.ExitEndpoint.Address, candidate.ExitEndpoint.Port, candidate.ExitPeerPublicKey)),
                        user.Diagnostic);
                    context = new ManagedTunnelStartContext(current.IdentityId, candidate, selectedApplications,
                        boundPolicy, null, accessProtection, null, null, mtuStartup);
                    user.Phase = "StartingTunnel";
                }
                current.BindContext(context);
                user.Diagnostic.Record(ServiceRuntimeLog.Stage.EntryPreparation, ServiceRuntimeLog.Result.Confirmed);
                stage = "LocalStart";
                // A recovery failure other than cancellation becomes the code
                // PROCESS_OBSERVER_UNAVAILABLE, which FailUserStart keeps because the message is
                // all capitals and underscores.
                if (recoverObserver)
                {
                    try
                    {
                        observerRecovery = await processObserver.RecoverForExplicitStartAsync(token).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
                    {
                        throw new InvalidOperationException("PROCESS_OBSERVER_UNAVAILABLE", ex);
                    }
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
            {
                // Returning here means RunStartAsync never runs for a candidate that failed before
                // the local start.
                FailUserStart(current, stage, ex);
                return;
            }
            // From here on failures belong to the local start, and the user result mirrors
            // LocalStartResult.
            await RunStartAsync(current, observerRecovery).ConfigureAwait(false);
            var result = await current.LocalStartResult.Task.ConfigureAwait(false);
            user.StartResult.TrySetResult(result);
            user.Diagnostic.Record(ServiceRuntimeLog.Stage.Start,
                result.Success ? ServiceRuntimeLog.Result.Confirmed : ServiceRuntimeLog.Result.Failed, user.ErrorCode);
            if (!result.Success) return;
            lock (gate)
            {
                // The refresh loop is only started while this operation is current and no stop is
                // pending.
                if (ReferenceEquals(operation, current) && !current.StopRequested)
                    user.RefreshTask = FollowUserSessionAsync(current, sessions, view.SessionId);
            }
        }

        /// <summary>
        /// Records the failure on the user operation (unless a stop already owns it), releases the
        /// stop path's wait for a backend start that will not come, and cleans the candidate up.
        /// </summary>
        void FailUserStart(TunnelOperation current, string stage, Exception failure)
        {
            // A message made only of A–Z, 0–9 and '_' is taken as the code, for example
            // "SESSION_TERMINATED". A message such as "Timed out." or an empty one falls back to
            // USER_SESSION_START_FAILED.
            var code = failure switch
            {
                OperationCanceledException => "CANCELLED",
                ProductSessionException { Error: { } error } => error.Code,
                _ when failure.Message.Length > 0 && failure.Message.All(c => c is >= 'A' and <= 'Z' or >= '0' and <= '9' or '_') =>
                    failure.Message,
                _ => "USER_SESSION_START_FAILED",
            };
            var user = current.User;
            lock (gate)
            {
                if (ReferenceEquals(operation, current) && !current.StopRequested)
                {
                    user.Phase = "Failed";
                    // ??= keeps the first code and stage recorded, so a later failure does not
                    // overwrite the original cause.
                    user.ErrorCode ??= code;
                    user.FailureStage ??= stage;
                }
            }
            // A cancellation is an expected end, so it is recorded as Cancelled but not logged as
            // an error.
            if (failure is not OperationCanceledException)
                ServiceRuntimeLog.Error("USER_SESSION_START_FAILED stage=" + stage + " code=" + code, failure,
                    nameof(RunUserStartAsync));
            user.Diagnostic.Record(ServiceRuntimeLog.Stage.Start,
                failure is OperationCanceledException ? ServiceRuntimeLog.Result.Cancelled : ServiceRuntimeLog.Result.Failed, code);
            current.BackendStartCompleted.TrySetResult(true);
            // TrySetResult leaves an earlier result in place. The user result then takes whatever
            // LocalStartResult holds, which is always complete at this point, so .Result does not
            // block.
            current.LocalStartResult.TrySetResult(new ManagedTunnelOperationResult(false,
                LocalIpcErrorCode.ManagedTunnelStartFailed, code));
            user.StartResult.TrySetResult(current.LocalStartResult.Task.Result);
            RequestCancellation(current);
        }

        /// <summary>
        /// For an automatic route, the first readable route the account offers; the routes that
        /// could not be read are kept for the status.
        /// </summary>
        async Task<string> SelectRouteAsync(TunnelOperation current, UserSessionService sessions, CancellationToken token)
        {
            var routes = await sessions.GetRoutesAsync(token).ConfigureAwait(false);
            // ToDictionary throws on a repeated RouteId, so the route list must not repeat ids.
            var errors = routes.Where(route => route.ReadError != null)
                .ToDictionary(route => route.RouteId, route => route.ReadError);
            // Routes keep the order the service returned them in. The first AVAILABLE one wins.
            var chosen = routes.FirstOrDefault(route => route.Availability == "AVAILABLE")?.RouteId;
            lock (gate)
            {
                CheckUserCurrent(current);
                current.User.RouteReadErrors = errors.Count == 0 ? null : errors;
                current.User.SelectedRouteId = chosen;
            }
            // The read errors and the selection are stored before throwing, so the status shows
            // why no route was found.
            return chosen ?? throw new ProductProtocolException(ReasonRouteUnavailable, null);
        }

        /// <summary>
        /// Reads the new session until its entry is ready for the MTU measurement or it is already
        /// applied with a sealed budget. A closed session or a passed admission deadline ends the
        /// wait; temporary read failures are retried.
        /// </summary>
        async Task<ProductSessionView> WaitForEntryAsync(TunnelOperation current, UserSessionService sessions,
            ProductSessionView view, CancellationToken token)
        {
            while (!IsMtuEntryReady(view) && !IsAppliedActive(view))
            {
                if (view.DesiredState != "ACTIVE" || view.TerminationReason != "NONE" ||
                    view.LifecycleState is "CLOSED" or "ERROR" or "DEPROVISIONING")
                    throw new ProductProtocolException("SESSION_TERMINATED", null);
                if (InitialAdmissionDeadline(view) <= Now())
                    throw new ProductProtocolException("INITIAL_ADMISSION_EXPIRED", null);
                // Each read waits at most 5 s, or less if the admission deadline is closer. For
                // example, with 2 s left the read is cut off after 2 s.
                using var deadline = new CancellationTokenSource(
                    Earlier(TimeSpan.FromSeconds(5), InitialAdmissionDeadline(view) - Now()), clock);
                using var read = CancellationTokenSource.CreateLinkedTokenSource(token, deadline.Token);
                try
                {
                    view = await sessions.GetSessionAsync(view.SessionId, read.Token, SessionStartupWait.Entry)
                        .ConfigureAwait(false);
                }
                catch (Exception ex) when (IsTemporarySessionRead(ex) && !token.IsCancellationRequested)
                {
                    // A temporary failure is retried after 250 ms, or after the time remaining if
                    // that is shorter. Cancellation of the outer token is not retried.
                    await Task.Delay(Earlier(TimeSpan.FromMilliseconds(250), InitialAdmissionDeadline(view) - Now()),
                        clock, token).ConfigureAwait(false);
                }
                lock (gate)
                {
                    CheckUserCurrent(current);
                    current.User.Current = view;
                }
            }
            return view;
        }

        /// <summary>
        /// A session the service reports applied already carries its sealed budget; the binding
        /// takes it as is and no measurement runs.
        /// </summary>
        static void SealAppliedBudget(ManagedTunnelBinding candidate, ProductSessionView view)
        {
            var sealedBudget = view.MtuBudget;
            // .Value throws if the applied budget lacks either outer IPv4 value. The caller's
            // catch then fails the start.
            var budget = FrozenPacketBudget.FromSealed(sealedBudget, candidate.SessionId,
                sealedBudget.AccessUplinkOuterIpv4.Value, sealedBudget.AccessDownlinkOuterIpv4.Value,
                sealedBudget.AccessProbe);
            candidate.SealPacketBudget(budget);
            SealAppliedReplication(candidate, view, budget);
        }

        /// <summary>
        /// Follows an active user session: each read refreshes the view the status, the traffic
        /// budget and the directed DNS selection come from, and the admissions. A session the
        /// server has ended stops the tunnel; a refused read marks the control channel unavailable
        /// until a read succeeds again.
        /// </summary>
        async Task FollowUserSessionAsync(TunnelOperation current, UserSessionService sessions, string sessionId)
        {
            var token = current.StartToken;
            try
            {
                while (true)
                {
                    // The delay comes first, so the first read happens one interval after the
                    // start.
                    await Task.Delay(UserSessionRefreshInterval, clock, token).ConfigureAwait(false);
                    ProductSessionView view;
                    using (var read = CancellationTokenSource.CreateLinkedTokenSource(token))
                    {
                        read.CancelAfter(TimeSpan.FromSeconds(5));
                        try
                        {
                            view = await sessions.GetSessionAsync(sessionId, read.Token).ConfigureAwait(false);
                        }
                        catch (Exception ex) when (IsTemporarySessionRead(ex) && !token.IsCancellationRequested)
                        {
                            continue;
                        }
                        catch (ProductSessionException ex)
                        {
                            MarkUserControlUnavailable(current, ex.Error?.Code);
                            continue;
                        }
                    }
                    if (view.DesiredState != "ACTIVE" || view.TerminationReason != "NONE")
                    {
                        StopForRemoteEnd(current, view, "REMOTE_END_CONFIRMED");
                        return;
                    }
                    lock (gate)
                    {
                        CheckUserCurrent(current);
                        var user = current.User;
                        user.Current = view;
                        // Only an error set by a failed refresh is cleared. Errors from other
                        // stages remain.
                        if (user.ControlUnavailable && user.FailureStage == "SessionRefresh")
                        {
                            user.ErrorCode = null;
                            user.FailureStage = null;
                        }
                        user.ControlUnavailable = false;
                        // The admission is only recomputed once the session is applied. Before
                        // that, the entry-view admission stays.
                        if (IsAppliedActive(view))
                            sessionAdmission = Admission(view, user.Intent.AccessMode);
                        if (view.CurrentAccessAdmission is { Status: "ADMITTED" } admitted)
                            accessProtection?.Refresh(admitted);
                        // A status of OFF stops the lease even when an admission was refreshed
                        // just above.
                        if (view.CurrentAccessStatus == "OFF")
                            accessProtection?.Stop();
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }
    }
}
