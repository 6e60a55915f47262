/*
 * Keeps the service host running while interactive client processes stay attached. Attach pins
 * each caller process and watches it for exit. OnExit removes that client, closes its watch and
 * pin in the background, and starts shutdown when the last client leaves. Shutdown also starts if
 * no client attaches within 30 seconds of ExecuteAsync starting. Shutdown stops the tunnel
 * coordinator, monitoring and optimization together, then stops the host. StopAsync closes the
 * clients that remain and waits for closes already in flight.
 */
using Microsoft.Extensions.Hosting;
using DorroTia.Client.Contracts;

namespace DorroTia.Client.Service;

/// <summary>
/// Service client lifecycle management.
/// </summary>
internal sealed class ServiceClientLifetime : BackgroundService
{
    private readonly IHostApplicationLifetime host;
    private readonly ManagedTunnelCoordinator coordinator;
    private readonly DorroTia.Client.Service.GameMonitoring.GameMonitoringHost monitoring;
    private readonly DorroTia.Client.Service.GameOptimization.GameOptimizationHost optimization;
    private readonly object gate = new();
    private readonly Dictionary<PipeProcessInstance, Client> clients = [];
    private readonly HashSet<Task> retiring = [];
    /// <summary>
    /// Completed by the first successful Attach. RunContinuationsAsynchronously keeps
    /// ExecuteAsync's continuation from running inline inside Attach's lock.
    /// </summary>
    private readonly TaskCompletionSource attached = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Read and set only under gate. Whichever of OnExit or the timeout path sets it first is the
    /// only one that starts StopAfterCleanupAsync, and later Attach calls answer SERVICE_STOPPING.
    /// </summary>
    private bool stopping;

    public ServiceClientLifetime(
        IHostApplicationLifetime host,
        ManagedTunnelCoordinator coordinator,
        DorroTia.Client.Service.GameMonitoring.GameMonitoringHost monitoring,
        DorroTia.Client.Service.GameOptimization.GameOptimizationHost optimization)
    {
        this.host = host;
        this.coordinator = coordinator;
        this.monitoring = monitoring;
        this.optimization = optimization;
    }
    internal LocalIpcResponse Attach(PipeCallerIdentity caller)
    {
        // Callers that are not interactive, or whose process cannot be resolved, are refused
        // before the lock is taken.
        if (!caller.IsInteractive || !caller.TryGetProcess(out var process))
            return Reply(LocalIpcOperation.AttachClientLifetime, LocalIpcErrorCode.ClientProcessUnavailable, "CLIENT_PROCESS_UNAVAILABLE");
        lock (gate)
        {
            if (stopping || host.ApplicationStopping.IsCancellationRequested)
                return Reply(LocalIpcOperation.AttachClientLifetime, LocalIpcErrorCode.Cancelled, "SERVICE_STOPPING");
            // A repeat attach from the same process answers OK without creating a second pin or
            // watch.
            if (clients.ContainsKey(process)) return Reply(LocalIpcOperation.AttachClientLifetime, LocalIpcErrorCode.None, "OK");
            // Retain gives this entry its own pin reference. CloseAfterCallbackAsync releases it,
            // or the catch below does if setup fails.
            var client = new Client(caller.ProcessPin.Retain());
            try
            {
                clients.Add(process, client);
                // The exit callback captures this exact Client so OnExit can tell a stale callback
                // from the current entry. Watch is assigned under gate, matching the locked read
                // in CloseAfterCallbackAsync.
                client.Watch = client.Pin.WatchExit(() => OnExit(process, client));
                attached.TrySetResult();
                return Reply(LocalIpcOperation.AttachClientLifetime, LocalIpcErrorCode.None, "OK");
            }
            catch
            {
                // If WatchExit throws, the entry and pin are undone, so the dictionary only holds
                // clients that are being watched.
                clients.Remove(process);
                client.Pin.Dispose();
                throw;
            }
        }
    }
    private void OnExit(PipeProcessInstance process, Client expected)
    {
        lock (gate)
        {
            // Returns without action if StopAsync already cleared the entry or a different Client
            // now holds this process.
            if (!clients.TryGetValue(process, out var current) || current != expected) return;
            clients.Remove(process);
            // Task.Yield at the start of CloseAfterCallbackAsync moves the watch disposal off this
            // exit callback and out of the lock.
            var close = CloseAfterCallbackAsync(current);
            retiring.Add(close);
            // The close task stays in retiring until it finishes, so StopAsync can await it. A
            // failure is only logged.
            _ = close.ContinueWith(task =>
            {
                lock (gate) retiring.Remove(task);
                if (task.IsFaulted)
                    ServiceRuntimeLog.Error("CLIENT_PROCESS_WATCH_CLOSE_FAILED: " +
                        (task.Exception?.GetBaseException().Message ?? "unknown"));
            }, TaskScheduler.Default);
            // Only the last client's exit starts shutdown. For example, with two clients attached,
            // the first exit leaves Count at 1 and returns here.
            if (clients.Count != 0 || stopping) return;
            stopping = true;
        }
        // Started outside the lock without awaiting. StopAfterCleanupAsync catches its own errors.
        _ = StopAfterCleanupAsync();
    }
    private async Task CloseAfterCallbackAsync(Client client)
    {
        await Task.Yield();
        IAsyncDisposable? watch;
        lock (gate) watch = client.Watch;
        if (watch is not null) await watch.DisposeAsync().ConfigureAwait(false);
        client.Pin.Dispose();
    }
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Waits up to 30 seconds for a first attach. If one arrives, this method simply
            // returns, and later shutdown comes from OnExit or the host.
            await attached.Task.WaitAsync(TimeSpan.FromSeconds(30), stoppingToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            lock (gate)
            {
                // If a client attached just as the timeout fired, the service keeps running.
                if (clients.Count != 0 || stopping) return;
                stopping = true;
            }
            await StopAfterCleanupAsync().ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }
    private async Task StopAfterCleanupAsync()
    {
        try
        {
            // The three cleanups run concurrently. A failure in any of them is logged, and
            // StopApplication still runs in finally.
            await Task.WhenAll(
                coordinator.StopForHostAndReportAsync(),
                monitoring.ShutdownUntilCleanAsync(),
                optimization.ShutdownUntilCleanAsync())
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            ServiceRuntimeLog.Error("CLIENT_EXIT_CLEANUP_INCOMPLETE", ex);
        }
        finally { host.StopApplication(); }
    }
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        Client[] remaining;
        Task[] closing;
        lock (gate)
        {
            // Setting stopping first makes concurrent Attach calls refuse and makes OnExit skip
            // starting its own shutdown.
            stopping = true;
            remaining = [.. clients.Values];
            // After the clear, exit callbacks for these clients find no entry, so each one is
            // closed only by the loop below.
            clients.Clear();
            closing = [.. retiring];
        }
        // Cancels stoppingToken and waits for ExecuteAsync before the clients are closed.
        await base.StopAsync(cancellationToken).ConfigureAwait(false);
        foreach (var client in remaining) await CloseAfterCallbackAsync(client).ConfigureAwait(false);
        await Task.WhenAll(closing).ConfigureAwait(false);
    }
    /// <summary>
    /// Every reply carries protocol version 16. Success is true only when the code is None.
    /// </summary>
    private static LocalIpcResponse Reply(LocalIpcOperation operation, LocalIpcErrorCode code, string message) =>
        new()
        {
            ProtocolVersion = 16,
            Operation = operation,
            Success = code == LocalIpcErrorCode.None,
            ErrorCode = code,
            Message = message
        };

    /// <summary>
    /// Pairs a retained process pin with its exit watch. Watch is set after construction because
    /// the watch callback needs the Client itself.
    /// </summary>
    private sealed class Client(IPipeProcessPin pin)
    {
        internal IPipeProcessPin Pin { get; } = pin;
        internal IAsyncDisposable? Watch;
    }
}
