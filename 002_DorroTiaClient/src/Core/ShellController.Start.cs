using DorroTia.Client.Contracts;
using DorroTia.Client.Product.Services;

namespace DorroTia.Client.Core;

public sealed partial class ShellController
{
    /// <summary>
    /// Starts acceleration: the route is resolved, the game's (and the user's applications')
    /// process selections are bound in the service, and the local connection is asked to open the
    /// session. A manual start sends the compatibility list instead of a bound game. An
    /// application group that joins or leaves an active signed session only rebinds it.
    /// </summary>
    public Task<OpResult> StartAsync(SessionTarget? requested) => Enter(() => RunAsync("session", async () =>
    {
        if (requested is null) throw new ShellOperationException("TARGET");
        if (!service.Reachable) await ProbeServiceAsync();
        var phase = GetSession().Phase;
        if (SessionPhases.HoldsSession(phase))
        {
            if (phase != SessionPhase.Active || requested.Mode != TargetMode.Signed || target?.Mode != TargetMode.Signed
                || (!requested.IsApplicationGroup && !target.IsApplicationGroup)) throw new ShellOperationException("SESSION");
            return await ExecuteRequestedTargetAsync(requested);
        }
        // A manual start refreshes the routes once before it gives up for want of one.
        if (requested.Mode == TargetMode.Manual && GetSelectedRoute(TargetMode.Manual) is null && workflow?.CanUseAccount == true)
        {
            try { await RefreshRoutesAsync(); } catch (ProductSessionException) { }
            await Resume;
        }
        // The gate is held here, so the readiness check leaves out its own BUSY.
        if (GetReadiness(requested).Blockers.FirstOrDefault(code => code != "BUSY") is { } blocker)
            throw new ShellOperationException(blocker);
        controller = null; lastTunnelStatus = null; startFailure = null; dismissedFault = null;
        sessionReachedActive = false; activeSince = null;
        using var preparation = new CancellationTokenSource();
        startPreparationCancellation = preparation;
        preparing = true;
        RaiseChanged();
        ConnectIntent intent;
        try
        {
            var clientVersion = await env.StartupClientVersion;
            await Resume;
            if (requested.Mode == TargetMode.Manual)
            {
                var route = GetSelectedRoute(TargetMode.Manual) ?? throw new ShellOperationException("NO_ROUTE");
                (targetRouteId, targetRouteName) = (route.Route.RouteId, route.Route.DisplayName);
                target = selectedTarget = requested;
                intent = new ConnectIntent
                {
                    RouteId = route.Route.RouteId, SelectedApplications = [.. manualApplications],
                    AccessMode = RequestedAccessMode, AccessProtectionVersion = AccessProtectionVersion,
                    ClientVersion = clientVersion,
                };
            }
            else
            {
                var automatic = IsAutomaticRoute(requested.CandidateId);
                RouteSelectionCandidate candidate;
                routeSelectionForStart = true; routeSelectionCancelled = false;
                try { candidate = await ResolveRouteCandidateAsync(requested.CandidateId); }
                finally { routeSelectionForStart = false; }
                preparation.Token.ThrowIfCancellationRequested();
                (targetRouteId, targetRouteName) = (candidate.RouteId, candidate.Name);
                // The bind is keyed by the target field, so the target is set before it.
                target = requested with { GameMode = GetGameMode(requested.CandidateId) };
                await ExecuteRequestedTargetAsync(requested);
                preparation.Token.ThrowIfCancellationRequested();
                // A bound game is admitted by its policy reference, never by an application list.
                var bound = await env.Local.GetManagedTunnelStatusAsync(preparation.Token);
                await Resume;
                intent = new ConnectIntent
                {
                    RouteId = candidate.RouteId, SelectedApplications = [], SelectedScopeId = requested.CandidateId,
                    AutomaticRoute = automatic, ExpectedPathId = candidate.PathId, ExpectedPathVersion = PathVersion(candidate),
                    AccessMode = RequestedAccessMode, AccessProtectionVersion = AccessProtectionVersion,
                    PolicyBindingRef = bound.PolicyBindingRef, ClientVersion = clientVersion,
                };
            }
            preparation.Token.ThrowIfCancellationRequested();
        }
        catch (Exception error)
        {
            await Resume;
            if (target is not null) await StopAccelerationOptimizationAsync();
            target = null; targetRouteId = targetRouteName = null; ClearSessionFacts();
            // A start the user cancelled ends quietly.
            if (error is OperationCanceledException && (preparation.IsCancellationRequested || routeSelectionCancelled))
                return new OpResult(OpStatus.Ignored, "START_CANCELLED");
            throw;
        }
        finally
        {
            preparing = false;
            startPreparationCancellation = null;
        }
        EnsureController();
        var started = await (controller ?? throw new ShellOperationException("ACCOUNT_NOT_READY")).ConnectAsync(intent);
        await Resume;
        try { RequireSuccess(started); }
        catch (ShellOperationException failure)
        {
            // START_FAILED is published once, by the gate; the unattended path sees it as done.
            startFailure = (failure.Code, failure.Stage, failure.Detail);
            await StopAccelerationOptimizationAsync();
            target = null;
            throw;
        }
        routeAccessDenied = false;
        Publish("session", "START_ACCEPTED", Messages.Session("START_ACCEPTED", null, null));
        await FollowAsync();
        return OpResult.Done;
    }, nameof(StartAsync)));

    /// <summary>The access protection the client asks for with every managed session.</summary>
    private const int AccessProtectionVersion = 4;

    /// <summary>
    /// Reads the account's routes for the current authority and publishes them. A read for an
    /// account that was replaced meanwhile is dropped; a FORBIDDEN answer marks route access
    /// denied.
    /// </summary>
    private async Task LoadRoutesAsync(CancellationToken token)
    {
        var issuer = authority ?? throw new ShellOperationException("ACCOUNT_NOT_READY");
        try
        {
            var read = await issuer.GetRoutesAsync(token);
            await Resume;
            token.ThrowIfCancellationRequested();
            if (ReferenceEquals(issuer, authority)) PublishRoutes(read, true);
        }
        catch (ProductSessionException error) when (error.Error?.Code == "FORBIDDEN" && !token.IsCancellationRequested)
        {
            await Resume;
            if (!ReferenceEquals(issuer, authority)) return;
            PublishRoutes([], true);
            routeAccessDenied = true;
        }
    }
}
