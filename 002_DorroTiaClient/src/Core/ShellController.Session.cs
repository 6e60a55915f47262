using DorroTia.Client.Contracts;
using DorroTia.Client.Product;
using DorroTia.Client.Product.Services;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
namespace DorroTia.Client.Core;
public sealed partial class ShellController : IUserSessionCredentialSource
{
    private void PublishRoutes(IReadOnlyList<ProductRoute> next,bool refreshed=false)
    {
        routes=next;
        routeAccessDenied=false;
        var available=next.Where(static route=>route.Availability=="AVAILABLE").ToArray();
        var preferred=records.Preferences.RoutePreference==RoutePreferences.LastUsed?records.Preferences.LastRouteId:null;
        // The remembered route is used only under the "last-used" preference. Otherwise the first
        // available route is used, and the selection is null when nothing is available.
        selectedRouteId=(available.FirstOrDefault(route=>route.RouteId==preferred)??available.FirstOrDefault())?.RouteId;
        var unreadable=next.Where(static route=>route.ReadError!=null).ToArray();
        // Read errors take precedence over the empty and refreshed messages.
        if(unreadable.Length>0)Publish("session","ROUTES_READ_FAILED",Messages.Session("ROUTES_READ_FAILED",null,string.Join(System.Environment.NewLine,unreadable.Select(static route=>$"{route.RouteId}: {route.ReadError}"))));
        else if(next.Count==0)Publish("session","NO_ROUTES",Messages.Session("NO_ROUTES"));
        else if(refreshed)Publish("session","ROUTES_REFRESHED",Messages.Session("ROUTES_REFRESHED"));
    }
#if ABSENT_API
    public Task<OpResult> RefreshRoutesAsync()=>Enter(()=>RunAsync("session",[SupportedOSPlatform("windows")]async()=>
    {
        await LoadRoutesAsync(default);
        UserAccountWorkflow? current=workflow;
        // Availability is rechecked only when the service was checked and reachable but reported
        // as security-incompatible.
        if(current?.Login!=null && service.Checked && service.Reachable && !service.SecurityCompatible)
            await CheckAvailabilityAsync(current.Login);
        return OpResult.Done;
    }));
    private async Task LoadRoutesAsync(CancellationToken token)
    {
        env.ResetRoutes();
        int generation=env.RouteGeneration;
        bool unauthorized=false;
        // The progress callback only reaches the dispatcher while the generation read after the
        // reset is still current, so a superseded read cannot push stale updates.
        try{PublishRoutes(await env.ReadRoutesAsync(token,t=>{if(env.RouteGeneration==generation)_=raiseDispatcher(t).ConfigureAwait(false);}),true);}
        catch(OperationCanceledException) when(token.IsCancellationRequested)
        {
            // Cancellation while the shell closes propagates; otherwise it is reported as a
            // transport timeout, and only for a read that is still current.
            if(closing || closed)throw;
            if(env.RouteGeneration==generation)Publish("session","ROUTES_READ_FAILED",Messages.Session("ROUTES_READ_FAILED",null,Messages.CurrentCulture.Request.ConnectionTimedOut,phase:"Transport",reason:"DurationTimeout"));
            return;
        }
        catch(UnauthorizedAccessException)
        {
            // A changed generation means another load began during this read, so the read is
            // retried once instead of treating the denial as final.
            if(env.RouteGeneration!=generation)
                PublishRoutes(await env.ReadRoutesAsync(token,t=>{if(env.RouteGeneration==generation)_=raiseDispatcher(t).ConfigureAwait(false);}),true);
            else unauthorized=true;
        }
        if(unauthorized)
        {
            // PublishRoutes clears routeAccessDenied, so the flag has to be set after the empty
            // list is published or it would be lost straight away.
            PublishRoutes([],true);
            routeAccessDenied=true;
        }
    }
#endif
    public SessionTarget? SelectedTarget=>selectedTarget;
    public SessionSnapshot GetSession() 
    {
        var local=controller?.State;
        // Arms are tried in order and the first match wins. A Faulted controller reads as Stopping
        // while the last tunnel status still shows a non-Idle runtime or a binding, or while a
        // start that never went active has unconfirmed local status.
        SessionPhase phase=local switch
        {
            null=>preparing?SessionPhase.Preparing:startFailure!=null?SessionPhase.Failed:SessionPhase.Idle,
            LocalConnectionState.Idle=>preparing?SessionPhase.Preparing:startFailure!=null?SessionPhase.Failed:SessionPhase.Idle,
            LocalConnectionState.PreparingIdentity=>SessionPhase.Preparing,
            LocalConnectionState.AwaitingSession=>SessionPhase.AwaitingSession,
            LocalConnectionState.StartingTunnel=>SessionPhase.StartingTunnel,
            LocalConnectionState.Connected=>SessionPhase.Active,
            LocalConnectionState.Stopping=>SessionPhase.Stopping,
            LocalConnectionState.Failed when lastTunnelStatus is{RuntimeState:not "Idle"} or{Binding:not null}=>SessionPhase.Stopping,
            LocalConnectionState.Failed when !sessionReachedActive && controller!.LocalStatusUnconfirmed=>SessionPhase.Stopping,
            LocalConnectionState.Failed when dismissedFault==local=>preparing?SessionPhase.Preparing:SessionPhase.Idle,
            LocalConnectionState.Failed when controller?.LastError is "SESSION_TERMINATED" or "INITIAL_ADMISSION_EXPIRED"=>SessionPhase.ServerTerminated,
            LocalConnectionState.Failed when controller?.FailureStage=="LocalRuntime"=>SessionPhase.LocalLost,
            LocalConnectionState.Failed=>preparing?SessionPhase.Preparing:dismissedFault==local?SessionPhase.Idle:SessionPhase.Failed,
            LocalConnectionState.ServerSessionTerminated=>preparing?SessionPhase.Preparing:dismissedFault==local?SessionPhase.Idle:SessionPhase.ServerTerminated,
            LocalConnectionState.LocalSessionLost=>preparing?SessionPhase.Preparing:dismissedFault==local?SessionPhase.Idle:SessionPhase.LocalLost,
            _=>SessionPhase.Failed
        };
        // Binding details are exposed only in the Active phase.
        var fact=phase==SessionPhase.Active?lastTunnelStatus?.Binding:null;
        // An error code from the user session wins. Otherwise the source of the reason depends on
        // the phase.
        return new SessionSnapshot{Phase=phase,
            ReasonCode=LineFailureReason(lastTunnelStatus?.UserSession?.ErrorCode)??(phase is SessionPhase.LocalLost?controller?.LastDisconnectReason:phase==SessionPhase.Failed?controller?.LastError??startFailure?.Detail??startFailure?.Reason:phase==SessionPhase.Stopping?lastTunnelStatus?.LastDisconnectReason??controller?.LastError:null),
            FailureStage=phase==SessionPhase.Failed?controller?.FailureStage??startFailure?.Stage:null,
            RouteReadErrors=controller?.ObservedLocalStatus?.UserSession?.RouteReadErrors,
            LocalCleanupFailed=lastTunnelStatus?.UserSession?.FailureStage=="LocalCleanup" || lastTunnelStatus?.LastDisconnectReason=="NetworkCloseUnconfirmed",
            Target=phase==SessionPhase.Idle?null:target,RouteId=targetRouteId,RouteName=targetRouteName, SessionId=fact?.SessionId,
            Mtu=fact is not null && !statusUnconfirmed?lastTunnelStatus?.Mtu:null,ClientAddress=fact?.ClientIPv4,EntryEndpoint=fact==null?null:$"{fact.EndpointIPv4}:{fact.EndpointPort}",
            ActiveSince=phase is SessionPhase.Active or SessionPhase.Stopping?activeSince:null,StatusUnconfirmed=statusUnconfirmed,
            Interrupted=interrupted && phase==SessionPhase.Active,
            SelectedProcessPacketCommitted=phase==SessionPhase.Active && !interrupted && !statusUnconfirmed && lastTunnelStatus?.SelectedProcessPacketCommitted==true,
            SelectedProcessReturnObserved=phase==SessionPhase.Active && !interrupted && !statusUnconfirmed && lastTunnelStatus?.SelectedProcessReturnObserved==true,
            ProcessObserverAvailable=!statusUnconfirmed && lastTunnelStatus?.ProcessObserverAvailable==true,
            ProcessObservation=phase==SessionPhase.Active && !interrupted && !statusUnconfirmed?lastTunnelStatus?.ProcessObservation:null,
            AuthenticatedReturnObserved=phase==SessionPhase.Active && !interrupted && !statusUnconfirmed && lastTunnelStatus?.RuntimeState=="Active" && lastTunnelStatus.Binding!=null && lastTunnelStatus.AuthenticatedReturnObserved};
    }
    public NetworkReading? GetNetworkReading()
    {
        // A disposed network source counts as no reading, the same as a session that is not
        // active.
        if(GetSession().Phase!=SessionPhase.Active)
            return null;
        try{return env.Network.Read();}
        catch(ObjectDisposedException){return null;}
    }
    private void FollowSession()
    {
        // Each entry address keeps one probe window, reused across sessions. An unparsable
        // endpoint gets no window.
        var fact=controller?.State==LocalConnectionState.Connected?lastTunnelStatus?.Binding:null;CompletedProbeWindow? window=null;
        if(fact!=null && IPAddress.TryParse(fact.EndpointIPv4,out var entry) && !routeEntryHistory.TryGetValue(entry,out window))
            routeEntryHistory[entry]=window=new();
        // Without an active binding, Watch is called with nulls.
        try{env.Network.Watch(fact?.EndpointIPv4,fact==null?null:targetRouteId,fact?.SessionId,window);}
        catch(ObjectDisposedException){}
    }
    private void ClearSessionFacts()
    {
        applicationsEnabled=false;
        RememberApplicationBinding([]);
        acceptedApplicationGroup=null;
        // FollowSession runs last so the watcher sees the cleared binding.
        lastTunnelStatus=null;activeSince=null;statusUnconfirmed=interrupted=false;dismissedFault=null;FollowSession();
    }
    public Readiness GetReadiness(SessionTarget? requested)
    {
        var blocking=new List<string>();UserAccountWorkflow? current=workflow;
        if(service.Checked && !service.Reachable)blocking.Add("SERVICE");
        if(current?.Login==null)blocking.Add("SIGN_IN");
        else if(current.AuthenticationRequired || !current.CanUseAccount)blocking.Add("REAUTH");
        else if(current.Account?.Status!="ACTIVE")blocking.Add("ACCOUNT_STATUS");
        var phase=GetSession().Phase;
        // An active signed session does not block a signed request when either side is an
        // application group. StartAsync applies the same exception.
        if(SessionPhases.HoldsSession(phase) && !(phase==SessionPhase.Active && requested?.Mode==TargetMode.Signed && target?.Mode==TargetMode.Signed && (requested.IsApplicationGroup || target.IsApplicationGroup)))blocking.Add("SESSION");
        // The route check is skipped while active and for a signed automatic route.
        if(phase!=SessionPhase.Active && current?.Login!=null && requested!=null &&
            (requested.Mode!=TargetMode.Signed || !IsAutomaticRoute(requested.CandidateId)) &&
            GetSelectedRoute(requested.Mode,requested.CandidateId)==null)
        {
            blocking.Add("NO_ROUTE");
            if(requested.Mode==TargetMode.Manual && routeAccessDenied)blocking.Add(current.Account?.EmailVerified==false?"VERIFY_EMAIL_FOR_ROUTES":"ROUTE_ACCESS_REQUIRED");
        }
        if(requested is{Mode:TargetMode.Signed} && !SupportsNetworkAcceleration(requested.CandidateId))blocking.Add("GAME_MODE_UNAVAILABLE");
        if(requested is{Mode:TargetMode.Manual} && manualApplications.Count==0)blocking.Add("MANUAL_EMPTY");
        if(busy)blocking.Add("BUSY");
        // A null request is never ready, even with no blockers.
        return new(blocking.Count==0 && requested!=null,blocking);
    }
#if ABSENT_API
    public Task<OpResult> StartAsync(SessionTarget? requested)=>Enter(async()=>
    {
        // Only paths that still exist are considered. The pick is deterministic: by display name,
        // then by path, both ignoring case.
        ManualInstallation? manualSnapshot=manualApplications
            .Where(File.Exists).Select(static path=>new ManualInstallation(path))
            .OrderBy(static item=>item.DisplayName,StringComparer.OrdinalIgnoreCase)
            .ThenBy(static item=>item.ApplicationPath,StringComparer.OrdinalIgnoreCase).FirstOrDefault();
        SessionTarget? manual=manualSnapshot is null?null:SessionTarget.ManualFromListAsync(
                [manualSnapshot],()=>env.ResolveManualObservedBinding(manualSnapshot)??
                throw new InvalidOperationException("Manual target disappeared"));
        string? manualOperation=manual is null?null:$"START:{manual.Handoff.Identifier}";
        // A busy shell proceeds only when the controller's operation key equals this manual start
        // key. Ordinal equality also matches when both are null.
        if(busy && !string.Equals(controller?.OperationKey,manualOperation,StringComparison.Ordinal))
            throw new ShellOperationException("BUSY");
        return await RunAsync("session",[SupportedOSPlatform("windows")]async()=>
        {
            if(!service.Reachable)await CheckAvailabilityAsync();
            SessionPhase phase=GetSession().Phase;
            if(SessionPhases.HoldsSession(phase))
            {
                if(phase!=SessionPhase.Active || requested?.Mode!=TargetMode.Signed || target?.Mode!=TargetMode.Signed || (!requested.IsApplicationGroup && !target.IsApplicationGroup))throw new ShellOperationException("SESSION");
            }
            else{controller=null;lastTunnelStatus=null;}
            LibraryEntry? entry=null;string? routeId=null;bool group=false;
            if(requested?.Mode==TargetMode.Manual)
            {
                if(manual is null)throw new ShellOperationException("TARGET");
                if(manualSnapshot is null || !string.Equals(requested.CandidateId,manual.CandidateId,StringComparison.OrdinalIgnoreCase))
                    throw new ShellOperationException("TARGET");
                routeId=SelectedAvailableRoute()?.RouteId;
                // One refresh is attempted before giving up on finding a route.
                if(routeId==null)
                {
                    _=await RefreshRoutesAsync();
                    routeId=SelectedAvailableRoute()?.RouteId;
                }
                if(routeId==null)throw new ShellOperationException("NO_ROUTE");
                ClearCloseStates();
                controller=await env.CreateControllerAsync();
                // Preparation starts only after the controller exists, and the finally block
                // always clears it.
                preparing=true;
                try{
                    (selectedTarget,targetRouteId)=(manual,routeId);
                    string source=manualInteraction?.SourcePath??env.ApplicationPathByReference(manualSnapshot.ApplicationPath);
                    await env.StageManualAsync(manual.CandidateId,null,source);
                }finally{preparing=false;}
            }
            else if(requested!=null)
            {
                if(requested.Mode!=TargetMode.Signed)throw new ShellOperationException("TARGET");
                bool automatic=IsAutomaticRoute(requested.CandidateId);
                // The candidate is never read for an automatic route, because the entry is
                // resolved only when the route is not automatic.
                string candidate=automatic?null!:requested.CandidateId;
                group=!automatic && requested.IsApplicationGroup;
                Snapshot catalogSource=await catalogSourceTask;
                if(await OwnedCatalogAsync(catalogSource) is not{} catalog)throw new ShellOperationException("VERSION_MISMATCH");
                if(group)
                {
                    // A group start needs the active catalog, the owned catalog and the snapshot
                    // source to share one catalog id.
                    if(ActiveCatalog()?.CatalogId!=catalogSource.CatalogId || catalog.CatalogId!=catalogSource.CatalogId)throw new ShellOperationException("VERSION_MISMATCH");
                    if(!await assistantActions!.RequestUpdateForStartAsync(true))throw new ShellOperationException("DETECTION_PENDING");
                    if(!await assistantActions.FinishUpdateForStartAsync(catalog))throw new ShellOperationException("DETECTION_REJECTED");
                    (selectedTarget,targetRouteId)=(null,null);
                }
                entry=automatic?null:RequireImportedEntry(candidate);
                routeId=SelectedAvailableRoute()?.RouteId??throw new ShellOperationException("NO_ROUTE");
                preparing=true;
                ClearCloseStates();
                controller=await env.CreateControllerAsync();
                try{
                    if(group)
                    {
                        if(assistantActions.SelectedSources.Length==0)throw new ShellOperationException("REJECTED_SELECTION");
                        try
                        {
                            await env.StageGroupAsync(
                                await env.ResolveGroupTargetAsync(assistantActions.SelectedSources,catalog));
                            target=selectedTarget=acceptedApplicationGroup=SessionTarget.Group(SessionTarget.GroupReference);
                        }
                        catch(InvalidOperationException)
                        {
                            // The group binding is retired before reporting, so a rejected group
                            // target leaves nothing staged.
                            await RetireGroupBindingAsync();
                            throw new ShellOperationException("STALE_SELECTION");
                        }
                    }
                    else
                    {
                        target=selectedTarget=automatic?requested with{CandidateId=FreshWindowsClientSignedModeValidation.AutomaticCandidateId}:SessionTarget.Signed(entry!.GlobalAppId);
                        await env.StageAsync(automatic?FreshWindowsClientSignedModeValidation.AutomaticCandidateId:entry!.GlobalAppId);
                    }
                }
                finally{preparing=false;}
                targetRouteId=routeId;
            }
            // A controller that already runs an operation refuses a second start.
            if(controller!.OperationKey!=null)throw new ShellOperationException("BUSY");
            await ConfirmStartupPowerStateAsync();
            DorroTia.Client.Product.Services.LocalConnectionStartResult result=await controller.StartAsync(routeId);
            if(result.Outcome!=DorroTia.Client.Product.Services.LocalConnectionStartOutcome.Started)
            {
                // The tuple holds reason, stage and an optional message. The message is set only
                // for an InitialSession SESSION_UNAVAILABLE failure.
                startFailure=(result.FailureReason!,result.FailureStage!,result.FailureStage=="InitialSession" && result.FailureReason==ErrorCode.SESSION_UNAVAILABLE?Messages.Session("SESSION_UNAVAILABLE"):null);target=null;
                throw new ShellOperationException(result.FailureReason!,result.FailureStage);
            }
            target=selectedTarget;
            activeSince=env.Clock();
            if(entry!=null)
                RecordUse(entry,",game");
            routeAccessDenied=false;
            startFailure=null;
            dismissedFault=null;
            RememberStart(requested!,entry,routeId);
            if(group && env.ConfirmInitialGroupRoutes(lastTunnelStatus?.UserSession?.Routes))
                routeAccessDenied=true;
            Publish("session","START_ACCEPTED",Messages.Session("START_ACCEPTED",null,null));
            if(group && routeAccessDenied)
                Publish("session","ROUTE_ACCESS_REQUIRED",Messages.Session("ROUTE_ACCESS_REQUIRED",null,null));
            StartupStarted();
            FireSessionStart(requested);
            return OpResult.Done;
        });
    });
#endif
    public bool StartCancellable
    {
        get
        {
            if(closing || closed || cancelStop!=null)return false;
            // Preparation is cancellable only while its token exists and has not been cancelled.
            // Otherwise the controller must be running an operation in a pre-active state.
            if(preparing && startPreparationCancellation is not (null or{IsCancellationRequested:true}))return true;
            var local=controller;
            return local?.OperationKey!=null && local.State is LocalConnectionState.PreparingIdentity or LocalConnectionState.AwaitingSession or LocalConnectionState.StartingTunnel;
        }
    }
    public void CancelStart()
    {
        RequireOwner();
        if(!StartCancellable)return;
        if(preparing && startPreparationCancellation is {} current)
        {
            current.Cancel();
            if(routeSelectionForStart){routeSelectionCancelled=true;routeSelectionCancellation?.Cancel();}
            RaiseChanged();
        }else if(!busy)StopAsync();
        else{var stop=cancelStop=controller!.StopAsync();RaiseChanged();_=Enter(async()=>{await stop;await Resume;if(cancelStop==stop){cancelStop=null;RaiseChanged();}});}
    }
    public Task<OpResult> StopAsync()=>Enter<OpResult>(()=>RunAsync("session",StopGameCoreAsync));
    private async Task<OpResult> StopCoreAsync()
    {
        await StopAccelerationOptimizationAsync();
        if(controller is null){startFailure=null;target=null;return OpResult.Done;}
        // Captured before stopping; it decides whether STOPPED is published.
        bool hadSession=controller.State!=LocalConnectionState.Idle;
        RaiseChanged();
        DorroTia.Client.Product.Services.LocalConnectionOperationResult stopped=await controller.StopAsync();
        await Resume;
        if(stopped.Outcome!=DorroTia.Client.Product.Services.LocalConnectionOperationOutcome.Succeeded)
        {
            // The unconfirmed flag is recorded before throwing so the snapshot reflects the
            // uncertain teardown.
            statusUnconfirmed=controller.LocalStatusUnconfirmed;
            throw new ShellOperationException("STOP_FAILED",stopped.FailureStage,stopped.ErrorCode??stopped.State.ToString());
        }
        startFailure=null;dismissedFault=null;
        // The session is observed once more. If it is still not Idle, the stop counts as accepted
        // and session facts are kept.
        if(controller.State!=LocalConnectionState.Idle)await FollowAsync();
        if(controller.State!=LocalConnectionState.Idle)
        {
            lastPublishedPhase=SessionPhase.Stopping;
            Publish("session","STOP_ACCEPTED",Messages.Session("STOP_ACCEPTED"));
            return OpResult.Done;
        }
        startFailure=null;target=null;ClearSessionFacts();
        lastPublishedPhase=SessionPhase.Idle;
        if(hadSession)Publish("session","STOPPED",Messages.Session("STOPPED"));
        return OpResult.Done;
    }
    private bool ReturnFinishedStartToIdle()
    {
        // Only a failed start that never reached Active can be returned to Idle.
        if(GetSession().Phase!=SessionPhase.Failed || sessionReachedActive)return false;
        // Recording the Faulted state makes GetSession map it to Idle, or to Preparing, until the
        // controller leaves that state.
        dismissedFault=controller?.State==LocalConnectionState.Failed?controller.State:null;
        startFailure=null;lastPublishedPhase=SessionPhase.Idle;
        return true;
    }
    public void AcknowledgeFault()
    {
        RequireOwner();
        if(busy || !SessionPhases.IsFault(GetSession().Phase))
            return;
        dismissedFault=controller?.State is LocalConnectionState.Failed or LocalConnectionState.ServerSessionTerminated or LocalConnectionState.LocalSessionLost?controller.State:null;
        startFailure=null;target=null;lastPublishedPhase=GetSession().Phase;
        RaiseChanged();
    }
    private void RememberStart(SessionTarget requested,LibraryEntry? entry,string routeId)
    {
        var now=env.Clock();
        // For an automatic route the stored last route is left unchanged.
        var preferences=lastTunnelStatus?.UserSession?.AutomaticRoute==true?records.Preferences:records.Preferences with{LastRouteId=routeId};
        var library=records.Library;
        // An entry missing from the library is appended before its count is raised, so the first
        // start gives StartCount 1 and a later one turns 4 into 5.
        if(entry!=null){var items=library.Any(item=>item.ScopeId==entry.ScopeId)?library:library.Append(entry);library=items.Select(item=>item.ScopeId!=entry.ScopeId?item:item with{LastStartedAt=now,StartCount=item.StartCount+1}).ToArray();}
        SaveRecords(records with{Library=library,Preferences=preferences});
    }
    public Task TickAsync()=>Enter(async()=>
    {
        if(closed||!initialized)return;
        ObserveRouteNetwork();
        ticks++;
        // Work is staggered by tick count: every 10th tick releases rule bodies, and every 3rd
        // tick (3, 6, 9) refreshes power, monitoring and optimization.
        if(ticks%10==0)
            ReleaseUnusedRuleBodies();
        if(ticks%3==0 && (records.Preferences.GamePowerOptimizationEnabled || startupPowerRecovery || assistantActions?.HasPowerRecovery==true))
            RefreshAutomaticGamePowerAsync();
        if(AssistantPendingPreview!=null){ObserveAssistantPreviewDeadlineAsync();RaiseChanged();}
        if(ticks%3==0)RefreshGameMonitoringAsync();
        if(ticks%3==0 && (records.Preferences.GameOptimizationEnabled || optimizationStatus.Enabled ||
            optimizationSyncPending || optimizationStatus.PendingRecovery>0))
            RefreshGameOptimizationAsync();
        if(!ruleSynchronizationPolling)
        {
            if(env.Clock()>=nextRuleSynchronization)
                await BeginRuleSynchronizationAsync(false);
            if(service.Reachable && ruleSynchronizationPending)
                await ObserveRuleSynchronizationAsync();
        }
        if(installationIdentificationPending && !identifying && !closing)
            IdentifyInstalledAsync();
        bool changed=false;UserAccountWorkflow? activeWorkflow=workflow;
        if(activeWorkflow is not null && !activeWorkflow.AuthenticationRequired && activeWorkflow.CheckAuthentication())
        {Publish("account","LOGIN_REVOKED",Messages.Account("LOGIN_REVOKED",false,false));changed=true;}
        // The service is re-probed every 10th tick, and only when it is unreachable and not busy.
        if(!service.Reachable && !busy && ticks%10==0)
        {
            bool was=service.Reachable;await ProbeServiceAsync();
            if(service.Reachable && !was)
            {
                changed=true;
                await BeginRuleSynchronizationAsync(!catalogLoaded);
                if(!catalogLoaded)
                    await LoadCatalogCoreAsync(true,default,true);
            }
        }
        if(controller!=null)
        {
            // Values are captured before observation so this tick can tell whether anything
            // changed.
            bool was=interrupted,wasUnconfirmed=statusUnconfirmed,hadReturn=lastTunnelStatus?.AuthenticatedReturnObserved==true;
            await FollowAsync();
            if(!hadReturn && lastTunnelStatus?.AuthenticatedReturnObserved==true)
                Publish("session","RETURN_OBSERVED",Messages.Session("RETURN_OBSERVED",null,null));
            changed|=was!=interrupted || wasUnconfirmed!=statusUnconfirmed;
        }
        // The dismissal only lasts while the controller stays in the dismissed state, so a later
        // fault is shown again.
        if(dismissedFault is not null && controller?.State!=dismissedFault)dismissedFault=null;
        RefreshInstallationsWhenDue();
        if(!busy && sessionQueries.Count>0 && ticks%3==0){await PollGameSessionsCoreAsync();changed=true;}
        FollowSession();
        changed|=PublishUnattendedTransition();
        // Listeners are raised on every tick while a session is held.
        if(changed || SessionPhases.HoldsSession(GetSession().Phase))RaiseChanged();
    });
#if ABSENT_API
    private async Task ObserveLocalSessionAsync()
    {
        var observed=await controller!.ObserveAsync();
        if(observed==null)return;
        // The phase is taken before this observation updates any state.
        bool was=GetSession().Phase is SessionPhase.Active or SessionPhase.StartingTunnel or SessionPhase.Stopping;
        if(observed.UserSession?.State==LocalConnectionState.Faulted)
        {
            // A Faulted observation does not replace lastTunnelStatus, so the last good status
            // survives. GetSession relies on it to keep showing Stopping until teardown is
            // confirmed.
            if(lastTunnelStatus?.RollbackConfirmed==true)statusUnconfirmed=controller.LocalStatusUnconfirmed;
        }
        else
        {
            bool reachedActive=observed.UserSession?.State==LocalConnectionState.Active;
            lastTunnelStatus=observed;interrupted=false;statusUnconfirmed=controller.LocalStatusUnconfirmed;
            if(reachedActive)
            {
                sessionReachedActive=true;
                if(activeSince==null)activeSince=env.Clock();
            }
        }
        // Entering and leaving are the transitions into and out of the StartingTunnel, Active and
        // Stopping states.
        bool now=controller?.State is LocalConnectionState.Active or LocalConnectionState.Stopping or LocalConnectionState.StartingTunnel;
        (bool entering,bool leaving)=(now,was) switch{(true,false)=>(true,false),(false,true)=>(false,true),_=>(false,false)};
        if(entering && lastTunnelStatus?.UserSession?.Listeners is{Count:>0} listeners)RememberApplicationBinding(listeners);
        if(controller?.State==LocalConnectionState.Active)
        {
            // The route pair is awaited while active. On leaving, the update is started without
            // waiting for it.
            await UpdateRoutePairAsync(true);
            StartupSessionActive();
        }
        else if(leaving)_=UpdateRoutePairAsync(false);
        if(entering||leaving)OptimizationProcessTargetChanged();
    }
#endif
}
