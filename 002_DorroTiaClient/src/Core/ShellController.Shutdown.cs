using System.Net.Http;
using DorroTia.Client.Contracts;
using DorroTia.Client.Product;
using DorroTia.Client.Product.GameAssistant;
using DorroTia.Client.Product.Services;
using DorroTia.Rules.Core;

namespace DorroTia.Client.Core;

public sealed partial class ShellController : IUserSessionCredentialSource
{
#if ABSENT_API
    private static GameGpuCheckResult GpuUnknown(string detail, ref LaunchGameResult result)
    {
        return new GameGpuCheckResult(result.Query.RecognitionId,
            null, result.RequestedAt, DorroTia.Client.Contracts.GameGpuEvidence.Unknown(detail));
    }
#endif

    private RouteChoice Choice(ProductRoute route)
    {
        return new RouteChoice(route, route.RouteId == selectedRouteId,
            route.RouteId == records.Preferences.LastRouteId);
    }

    private RouteChoice Choice(MeasuredRouteCandidate item)
    {
        return new RouteChoice(new ProductRoute
        {
            RouteId = item.Candidate.RouteId,
            DisplayName = item.Candidate.Name,
            Availability = "AVAILABLE"
        }, !automaticRoute && item.Candidate.Identity == selectedCandidate, false)
        {
            Candidate = item.Candidate, Measurement = item
        };
    }

    private bool SelectionStillCurrent(long selection, IAccountAuthority issuer,
        CancellationToken stop)
    {
        // A selection result applies only if nothing was cancelled, no session is held, no newer
        // selection was started, and the same authority is still signed in.
        return !stop.IsCancellationRequested && !closing && !closed &&
            !SessionPhases.HoldsSession(GetSession().Phase) &&
            selection == routeSelectionGeneration &&
            ReferenceEquals(issuer, authority);
    }

    private readonly struct InterfaceThread(
        SynchronizationContext context,
        Thread thread) : System.Runtime.CompilerServices.INotifyCompletion
    {
        public InterfaceThread GetAwaiter()
        {
            return this;
        }

        /// <summary>
        /// When the caller is already on the interface thread, the continuation runs inline and
        /// nothing is posted.
        /// </summary>
        public bool IsCompleted => Thread.CurrentThread == thread;

        public void OnCompleted(Action continuation)
        {
            context.Post(static state => ((Action)state!)(), continuation);
        }

        public void GetResult() { }
    }
    private sealed record PendingGameLaunch(
        GameLaunchObservation Observation, string Root,
        bool AssociationComplete, long Sequence);

    /// <summary>
    /// A second call made while shutdown is still running returns false but still cancels
    /// discovery. Once shutdown has finished, every later call returns true.
    /// </summary>
    public async Task<bool> StopAllAsync()
    {
        if (closed) return true;
        discovery.Cancel();
        if (closing) return false;
        closing = true;
        startPreparationCancellation?.Cancel();
        StopVisibleRouteProbes();
        pickerRecommendation?.Cancel();
        accountReadCancellation?.Cancel(); routeSelectionCancellation?.Cancel();
        ruleContentCancellation.Cancel();
        assistantLifetime.Cancel();
        ReportPopups.Clear();
        nicknameCancellation?.Cancel();
        workflow?.Cancel();
        imageRefreshRequested = false; imageCancellation?.Cancel();
        // Disposal starts now and runs alongside the assistant, optimization and monitoring steps.
        // It is awaited only after they finish.
        Task? disposeTask = controller?.DisposeAsync().AsTask();
        try
        {
            if (assistantActions != null &&
                AssistantPendingPreview is { } pendingAssistantPreview)
                await RevertAssistantPreviewOnCloseAsync(
                    pendingAssistantPreview.Id);
            await RestoreAssistantPowerOnCloseAsync();
            if (records.Preferences.GameOptimizationEnabled ||
                optimizationStatus.Enabled || optimizationSyncPending ||
                optimizationStatus.PendingRecovery > 0)
            {
                await SendOptimizationAsync(true);
            }
            await SendMonitoringAsync(true);
            if (disposeTask is not null)
            {
                await disposeTask;
                controller = null;
            }
            // All session releases share one two-second budget, so a slow release shortens the
            // time left for the ones after it.
            CancellationTokenSource cleanup = new(TimeSpan.FromSeconds(2));
            try
            {
                // The keys are copied first because releasing a session may change sessionQueries
                // while the loop runs.
                foreach (string sessionId in sessionQueries.Keys.ToArray())
                    await ReleaseGameSessionCoreAsync(sessionId, cleanup.Token);
            }
            finally { cleanup.Dispose(); }
            // If an earlier step throws, closed stays false and the finally below clears closing,
            // so shutdown can be called again.
            closed = true;
            await StopImageSynchronizationAsync();
            await visibleRules;
            await visibleRouteReconciliation;
            ResetNickname();
            await env.DisposeAsync();
            return true;
        }
        finally { closing = false; }
    }

    public async Task<OpResult> RefreshRoutesAsync()
    {
        if (authority is null || workflow?.CanUseAccount != true)
            throw new ShellOperationException("ACCOUNT_NOT_READY");
        if (SessionPhases.HoldsSession(GetSession().Phase))
            return OpResult.Ignored;
        InvalidateSameAccountSelections();
        IAccountAuthority issuer = authority;
        using CancellationTokenSource lifetime = BeginAccountRead();
        try
        {
            IReadOnlyList<ProductRoute> read = await issuer.GetRoutesAsync(
                lifetime.Token);
            await Resume;
            lifetime.Token.ThrowIfCancellationRequested();
            // Routes fetched for an account that has since been replaced are dropped.
            if (!ReferenceEquals(issuer, authority))
                return OpResult.Ignored;
            PublishRoutes(read, true);
            return OpResult.Done;
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            return OpResult.Ignored;
        }
        catch (ProductSessionException error)
            when (lifetime.IsCancellationRequested &&
                error.Error?.Code == "CANCELLED")
        {
            return OpResult.Ignored;
        }
        catch (ProductSessionException error)
        {
            await Resume;
            // A FORBIDDEN result is recorded only for a read that is still current.
            if (!lifetime.IsCancellationRequested &&
                ReferenceEquals(issuer, authority))
                routeAccessDenied =
                    error.Error?.Code == "FORBIDDEN";
            throw;
        }
        finally
        {
            await Resume;
            EndAccountRead(lifetime);
        }
    }
}
