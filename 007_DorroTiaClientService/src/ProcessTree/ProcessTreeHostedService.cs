/*
 * Runs an ETW process consumer and an ingestion pipeline as a hosted background worker, turning
 * observation on and off according to three demand flags (explicit observation, recognition,
 * monitoring) that callers change under one lock. After each change a caller calls the pipeline's
 * WakeWriter, so the worker loop, which blocks in WaitForItemsAsync, reads the flags again. While
 * any flag is set, the worker starts the consumer and waits for the source to initialize. It then
 * either recovers the source or requests a rebuild, and after that it processes pending items and
 * at most one queued recovery request. When every flag is clear, it stops the consumer and
 * releases any pause waiter.
 */
using System.Threading.Channels;
using Microsoft.Extensions.Hosting;
using DorroTia.Client.Contracts;

namespace DorroTia.Client.Service.ProcessTree;

/// <summary>
/// Connects the ETW producer and the deterministic graph pipeline to the service lifetime.
/// </summary>
public sealed class ProcessTreeHostedService : BackgroundService
{
    private readonly ProcessTreeIngestionPipeline _pipeline;
    private readonly EtwProcessConsumer _consumer;
    private readonly object _requestsLock = new();
    /// <summary>
    /// Token for the current observation cycle. Releasing demand cancels it and replaces it with a
    /// fresh source, which aborts the worker's initialization wait. A source found already
    /// cancelled is swapped out before demand is raised again.
    /// </summary>
    private CancellationTokenSource _observationLifetime = new();
    /// <summary>
    /// At most one recovery request at a time, handed from RecoverForExplicitStartAsync to the
    /// worker loop.
    /// </summary>
    private RecoveryRequest? _request;
    /// <summary>
    /// True from StartAsync until the worker exits or StopAsync runs; new recovery requests and
    /// pause waits are only accepted while it is set.
    /// </summary>
    private bool _accepting;
    private bool _stopped;
    private readonly bool _onDemand;
    private bool _observationWanted;
    /// <summary>
    /// While set, RequestObservation does nothing. PauseObservationAsync and StopAsync set it, and
    /// only EnableObservation clears it.
    /// </summary>
    private bool _routeMode;
    private bool _recognitionWanted;
    private bool _monitoringWanted;
    /// <summary>
    /// Pending pause waiter. The worker completes it once the consumer has stopped, and raising any
    /// demand completes it early. Shutdown cancels it.
    /// </summary>
    private TaskCompletionSource? _paused;

    internal void SetRecognitionDemand(bool wanted)
    {
        // The replaced lifetime is cancelled only after the lock is released, so callbacks
        // registered on its token never run while the lock is held.
        CancellationTokenSource? toCancel = null;
        lock (_requestsLock)
        {
            if (_stopped)
            {
                return;
            }
            // Unlike SetMonitoringDemand, this does not return early when the value is unchanged,
            // so clearing it again still cancels the cycle if no other demand remains.
            _recognitionWanted = wanted;
            if (wanted && _observationLifetime.IsCancellationRequested)
            {
                _observationLifetime.Dispose();
                _observationLifetime = new CancellationTokenSource();
            }
            if (wanted)
            {
                _paused?.TrySetResult();
                _paused = null;
            }
            else if (!_observationWanted && !_monitoringWanted)
            {
                toCancel = _observationLifetime;
                _observationLifetime = new CancellationTokenSource();
            }
        }
        if (toCancel is not null)
        {
            toCancel.Cancel();
            toCancel.Dispose();
        }
        // Wakes the worker so it reads the new demand on its next pass instead of waiting for the
        // next item.
        _pipeline.WakeWriter();
    }

    internal void SetMonitoringDemand(bool wanted)
    {
        CancellationTokenSource? toCancel = null;
        lock (_requestsLock)
        {
            // Setting the same value twice is a no-op, so the current lifetime is not cancelled
            // again.
            if (_stopped || _monitoringWanted == wanted)
            {
                return;
            }
            _monitoringWanted = wanted;
            if (wanted && _observationLifetime.IsCancellationRequested)
            {
                _observationLifetime.Dispose();
                _observationLifetime = new CancellationTokenSource();
            }
            if (wanted)
            {
                _paused?.TrySetResult();
                _paused = null;
            }
            else if (!_observationWanted && !_recognitionWanted)
            {
                toCancel = _observationLifetime;
                _observationLifetime = new CancellationTokenSource();
            }
        }
        if (toCancel is not null)
        {
            toCancel.Cancel();
            toCancel.Dispose();
        }
        _pipeline.WakeWriter();
    }

    internal void EnableObservation()
    {
        lock (_requestsLock)
        {
            _routeMode = false;
        }
    }

    internal void RequestObservation()
    {
        lock (_requestsLock)
        {
            if (_stopped || _routeMode)
            {
                return;
            }
            // A lifetime cancelled by an earlier release is replaced, so the next initialization
            // wait is not aborted at once.
            if (_observationLifetime.IsCancellationRequested)
            {
                _observationLifetime.Dispose();
                _observationLifetime = new CancellationTokenSource();
            }
            _observationWanted = true;
            _paused?.TrySetResult();
            _paused = null;
        }
        _pipeline.WakeWriter();
    }

    /// <summary>
    /// Route mode blocks later RequestObservation calls until EnableObservation clears it.
    /// </summary>
    internal Task PauseObservationAsync(CancellationToken token) => ReleaseObservationAsync(token, routeMode: true);
    /// <summary>
    /// Clears explicit observation and, if no other demand remains, cancels the cycle and returns a
    /// task that completes once the worker has stopped the consumer. The token only limits how long
    /// the caller waits.
    /// </summary>
    internal Task ReleaseObservationAsync(CancellationToken token, bool routeMode = false)
    {
        Task wait;
        CancellationTokenSource toCancel;
        lock (_requestsLock)
        {
            if (_stopped)
            {
                return Task.CompletedTask;
            }
            if (routeMode)
            {
                _routeMode = true;
            }
            _observationWanted = false;
            toCancel = _observationLifetime;
            // Recognition or monitoring still needs the source, so the lifetime is left running
            // and nothing needs to be awaited.
            if (_recognitionWanted || _monitoringWanted)
            {
                return Task.CompletedTask;
            }
            _observationLifetime = new CancellationTokenSource();
            // A waiter is created only while the worker is running, because nothing else would
            // complete it. Concurrent callers share one waiter through ??=.
            if (_accepting)
            {
                _paused ??= new(TaskCreationOptions.RunContinuationsAsynchronously);
                wait = _paused.Task;
            }
            else
            {
                wait = Task.CompletedTask;
            }
        }
        toCancel.Cancel();
        toCancel.Dispose();
        _pipeline.WakeWriter();
        return wait.WaitAsync(token);
    }

    /// <summary>
    /// Handoff record between a caller and the worker. Executing is set by the worker under the
    /// lock, and once it is set the caller's cancellation callback no longer withdraws the request.
    /// </summary>
    private sealed class RecoveryRequest(CancellationToken token)
    {
        internal readonly CancellationToken Token = token;
        internal readonly TaskCompletionSource<ObserverRecoveryEvidence> Completion =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal bool Executing;
    }

    /// <summary>
    /// Initializes a process tree hosted service instance.
    /// </summary>
    /// <param name="pipeline">The value for <paramref name="pipeline"/>.</param>
    /// <param name="consumer">The value for <paramref name="consumer"/>.</param>
    public ProcessTreeHostedService(
        ProcessTreeIngestionPipeline pipeline,
        EtwProcessConsumer consumer,
        bool onDemand = false)
    {
        _onDemand = onDemand;
        _pipeline = pipeline ?? throw new ArgumentNullException(nameof(pipeline));
        _consumer = consumer ?? throw new ArgumentNullException(nameof(consumer));
    }

    /// <summary>
    /// True once the worker has seen observation stop after running, or the pipeline has marked the
    /// continuous source unavailable.
    /// </summary>
    internal bool RecoveryRequired => _pipeline.Manager.ContinuousSourceUnavailable;
    internal bool ObserverAvailable => _pipeline.ObserverAvailable;
    internal bool IsRecoveryCurrent(ObserverRecoveryEvidence evidence) =>
        _pipeline.IsRecoveryCurrent(evidence);

    internal async Task<ObserverRecoveryEvidence> RecoverForExplicitStartAsync(
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Raises explicit demand so the worker starts observing and reaches the request. This does
        // nothing in route mode or after stop.
        RequestObservation();
        // WHY: Register before publishing so losing the activity race cannot
        // leave this request owned by a stopped worker.
        RecoveryRequest request = new(token);
        lock (_requestsLock)
        {
            if (!_accepting)
            {
                throw new InvalidOperationException("The process observer is stopping.");
            }
            if (_request is not null)
            {
                throw new InvalidOperationException("A process recovery request is already owned.");
            }
            _request = request;
        }
        // If the token is already cancelled by now, Register runs this callback at once and
        // withdraws the request. A request the worker has already claimed is left for the worker
        // to complete.
        using var registration = token.Register(() =>
        {
            lock (_requestsLock)
            {
                if (ReferenceEquals(_request, request) && !request.Executing)
                {
                    _request = null;
                    request.Completion.TrySetCanceled(token);
                }
            }
            _pipeline.WakeWriter();
        });
        _pipeline.WakeWriter();
        return await request.Completion.Task.ConfigureAwait(false);
    }

    /// <inheritdoc />
    public override Task StartAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Starts degraded, so state is not reported as current until the source has initialized.
        _pipeline.Manager.MarkDegraded();
        // On-demand group starts keep the source silent at boot. The first group
        // that needs recognition explicitly releases observation, and route mode
        // keeps the source silent while its per-link stores are first loaded.
        if (!_onDemand)
        {
            _consumer.Start();
            RequestObservation();
        }
        lock (_requestsLock)
        {
            // Set before base.StartAsync launches ExecuteAsync, so recovery requests are accepted
            // from the first worker pass.
            _accepting = true;
        }
        return base.StartAsync(cancellationToken);
    }

    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            var initialized = false;
            var observed = false;
            while (!stoppingToken.IsCancellationRequested)
            {
                bool observationWanted;
                lock (_requestsLock)
                {
                    observationWanted =
                        _observationWanted || _recognitionWanted || _monitoringWanted;
                }
                if (!observationWanted)
                {
                    // With no demand left, the consumer is stopped. If it ever ran, the source is
                    // marked unavailable so the next start recovers instead of simply rebuilding.
                    _consumer.Stop();
                    if (observed)
                    {
                        _pipeline.Manager.MarkContinuousSourceUnavailable(
                            unavailable: true);
                    }
                    initialized = false;
                    lock (_requestsLock)
                    {
                        // Completes the waiter from ReleaseObservationAsync only after the
                        // consumer has stopped.
                        _paused?.TrySetResult();
                        _paused = null;
                    }
                    // WHY: Keep the process host resident after an explicit unload.
                    // Stopping the long-running worker would make the still-running
                    // GUI/Kill path believe this host died and spawn an elevated
                    // replacement that can race system PATH resource generation.
                    await _pipeline.WaitForItemsAsync(stoppingToken).ConfigureAwait(false);
                    continue;
                }

                if (!initialized)
                {
                    CancellationToken sessionToken;
                    lock (_requestsLock)
                    {
                        // Demand is checked again under the lock together with taking the session
                        // token, so a release that happened in between is not missed.
                        if (!_observationWanted && !_recognitionWanted && !_monitoringWanted)
                        {
                            continue;
                        }
                        sessionToken = _observationLifetime.Token;
                    }
                    _consumer.Start();
                    observed = initialized = true;
                    // Linking the session token lets a demand release abort the initialization
                    // wait, not just host shutdown.
                    using var initialization =
                        CancellationTokenSource.CreateLinkedTokenSource(
                            stoppingToken,
                            sessionToken);
                    try
                    {
                        var sourceLifetime = _consumer.EventSource.Initialization;
                        if (await sourceLifetime.WaitAsync(
                            initialization.Token).ConfigureAwait(false))
                        {
                            // A source previously marked unavailable is recovered from the new
                            // initialization; otherwise a rebuild is requested.
                            if (_pipeline.Manager.ContinuousSourceUnavailable)
                            {
                                _pipeline.RecoverSource(
                                    sourceLifetime,
                                    initialization.Token);
                            }
                            else
                            {
                                _pipeline.RequestRebuild();
                            }
                        }
                        else
                        {
                            _consumer.Stop();
                        }
                    }
                    catch (OperationCanceledException)
                        when (!stoppingToken.IsCancellationRequested)
                    {
                        // A later observation cycle began. Observe its fresh lifetime.
                        initialized = false;
                        continue;
                    }
                    catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
                    {
                        // Initialization failures leave the worker running and degraded, and it
                        // goes on to process items.
                        _pipeline.Manager.MarkDegraded();
                    }
                }

                RecoveryRequest? request;
                lock (_requestsLock)
                {
                    request = _request;
                    if (request is not null)
                    {
                        // Claimed under the same lock the cancellation callback uses, so exactly
                        // one side completes the request.
                        request.Executing = true;
                    }
                }
                if (request is not null)
                {
                    await ExecuteRecoveryAsync(request, stoppingToken).ConfigureAwait(false);
                    continue;
                }

                try
                {
                    if (await _pipeline.WaitForItemsAsync(stoppingToken).ConfigureAwait(false))
                    {
                        _pipeline.ProcessPending();
                    }
                    // Re-issues a rebuild that is still pending once no rebuild is in progress.
                    if (_pipeline.HasPendingRebuild && !_pipeline.IsRebuilding)
                    {
                        _pipeline.RequestRebuild();
                    }
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
                {
                    // Keep this worker alive.
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        finally
        {
            // Fails every outstanding waiter so no caller waits on a worker that has exited.
            lock (_requestsLock)
            {
                _accepting = false;
                _request?.Completion.TrySetCanceled(stoppingToken);
                _request = null;
                _paused?.TrySetCanceled(stoppingToken);
                _paused = null;
            }
            _consumer.Stop();
        }
    }

    private async Task ExecuteRecoveryAsync(
        RecoveryRequest request,
        CancellationToken stoppingToken)
    {
        try
        {
            // The rebuild takes its own rundown, so it waits for no further item; a stopping host
            // goes through the cancellation path below.
            stoppingToken.ThrowIfCancellationRequested();
            // Recovery receives only the host stopping token, so cancelling the caller's token
            // after the claim does not interrupt it.
            var evidence = _pipeline.RecoverSource(
                _consumer.EventSource.Initialization,
                stoppingToken);
            lock (_requestsLock)
            {
                _request = null;
            }
            request.Completion.TrySetResult(evidence);
        }
        catch (OperationCanceledException ex)
        {
            lock (_requestsLock)
            {
                if (ReferenceEquals(_request, request))
                {
                    _request = null;
                }
            }
            // Cancellation is reported to the caller only when the caller's own token fired and
            // the host is still running. A cancellation with no token attached falls back to the
            // request's token, and every other case becomes a failure.
            if (request.Token.IsCancellationRequested && !stoppingToken.IsCancellationRequested)
            {
                request.Completion.TrySetCanceled(ex.CancellationToken == CancellationToken.None
                    ? request.Token : ex.CancellationToken);
            }
            else
            {
                request.Completion.TrySetException(
                    new InvalidOperationException(
                        "Process recovery did not complete; observation stopped."));
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        {
            lock (_requestsLock)
            {
                if (ReferenceEquals(_request, request))
                {
                    _request = null;
                }
            }
            // Timeout, I/O and invalid-operation errors are passed through unchanged. Any other
            // exception is wrapped with the original kept as its inner exception.
            var exception = ex is TimeoutException or IOException or InvalidOperationException
                ? ex
                : new InvalidOperationException(
                    "Process recovery did not complete; observation stopped.", ex);
            request.Completion.TrySetException(exception);
        }
    }

    /// <inheritdoc />
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        lock (_requestsLock)
        {
            _accepting = false;
            // Route mode and the stopped flag make later demand changes and observation requests
            // return early.
            _routeMode = true;
            // Graceful SCM shutdown gets the standard host timeout. Detached host
            // replacement deliberately passes an immediate token; ETW teardown is
            // then bounded by the source's own termination and final drain.
            _stopped = true;
        }
        // With CancellationToken.None, BackgroundService waits for ExecuteAsync to finish. That is
        // why the consumer and lifetime are disposed only after the worker's finally block has
        // run.
        await base.StopAsync(CancellationToken.None).ConfigureAwait(false);
        _consumer.Dispose();
        _observationLifetime.Dispose();
    }
}
