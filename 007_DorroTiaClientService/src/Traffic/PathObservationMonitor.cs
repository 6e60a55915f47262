/*
 * Debounces change notifications from a network path source and, on a single background task,
 * passes the settled path snapshot to an observation callback, storing the result's text in
 * Status. The source's callback and Start both call Notify, which bumps a revision counter and
 * leaves one wake-up token in a channel. The worker waits for a token, then repeats the debounce
 * delay until the revision stops changing, reads the current path and runs the callback.
 * DisposeAsync sets the stopping flag, cancels and completes the channel, then disposes the source
 * and awaits the worker.
 */
namespace DorroTia.Client.Service.Traffic;

internal sealed record PathObservationOptions(
    INetworkPathSource Source,
    TimeSpan Debounce,
    TimeProvider? TimeProvider = null);

internal sealed class PathObservationMonitor : IAsyncDisposable
{
    private readonly PathObservationOptions _options;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Capacity one with DropOldest collapses any burst of notifications into a single pending
    /// wake-up, while the revision counter records that changes happened.
    /// </summary>
    private readonly System.Threading.Channels.Channel<byte> _signals = System.Threading.Channels.Channel.CreateBounded<byte>(
        new System.Threading.Channels.BoundedChannelOptions(capacity: 1)
        {
            SingleReader = true, SingleWriter = false,
            FullMode = System.Threading.Channels.BoundedChannelFullMode.DropOldest
        });
    private readonly object _gate = new();
    private readonly Func<NetworkPathSnapshot, CancellationToken,
        ValueTask<PathObservationResult>> _observe;
    internal string Status { get; private set; } = "NotStarted";
    private long _revision;
    private int _stopping;
    private Task? _worker;
    private Task? _stop;

    internal PathObservationMonitor(
        PathObservationOptions options,
        Func<NetworkPathSnapshot, CancellationToken,
            ValueTask<PathObservationResult>> observe)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        ArgumentNullException.ThrowIfNull(options.Source, "options.Source");
        // Debounce must lie between zero and five seconds inclusive.
        if (options.Debounce < TimeSpan.Zero || options.Debounce > TimeSpan.FromSeconds(5))
        {
            throw new ArgumentOutOfRangeException(nameof(options));
        }
        _observe = observe;
    }

    internal void Start()
    {
        lock (_gate)
        {
            if (_stopping != 0 || _worker is not null)
            {
                throw new InvalidOperationException("Monitor is not startable.");
            }
            // Done under the gate so a concurrent DisposeAsync cannot slip in between the
            // startable check and the worker being assigned.
            _options.Source.Start(Notify);
            _worker = Task.Run(RunAsync);
            // Establish a fresh snapshot after the source is running.
            Notify();
        }
    }

    private void Notify()
    {
        if (Volatile.Read(ref _stopping) != 0)
        {
            return;
        }
        Interlocked.Increment(ref _revision);
        _signals.Writer.TryWrite(0);
    }

    private async Task RunAsync()
    {
        var ct = _cts.Token;
        try
        {
            while (await _signals.Reader.WaitToReadAsync(ct).ConfigureAwait(false))
            {
                while (_signals.Reader.TryRead(out _)) { }
                long revision;
                // Repeats until no Notify lands during a whole delay; with a 1 s debounce and
                // Notify calls at 0.5 s and 1.2 s after wake-up, three delays run and the path is
                // read near 3 s.
                do
                {
                    revision = Volatile.Read(ref _revision);
                    await Task.Delay(_options.Debounce, _options.TimeProvider ?? TimeProvider.System,
                        ct).ConfigureAwait(false);
                    // Drains tokens written during the delay, so changes already covered by this
                    // settle loop do not trigger a second observation.
                    while (_signals.Reader.TryRead(out _)) { }
                } while (revision != Volatile.Read(ref _revision));
                ct.ThrowIfCancellationRequested();

                try
                {
                    var snapshot = _options.Source.ReadCurrentPath();
                    ct.ThrowIfCancellationRequested();
                    var result = await _observe(snapshot, ct).ConfigureAwait(false);
                    Status = result.ToString();
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    Status = "ObservationFailed:" + ex.GetType().Name;
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }

    public ValueTask DisposeAsync()
    {
        lock (_gate)
        {
            if (_stop is not null)
            {
                // Repeated disposal returns the same stop task.
                return new ValueTask(_stop);
            }
            Volatile.Write(ref _stopping, 1);
            _cts.Cancel();
            _signals.Writer.TryComplete();
            _stop = StopCoreAsync();
            return new ValueTask(_stop);
        }
    }

    private async Task StopCoreAsync()
    {
        try
        {
            _options.Source.Dispose();
        }
        finally
        {
            // In the finally block, so the worker is still awaited and the token source disposed
            // even if the source's Dispose throws.
            if (_worker is not null)
            {
                await _worker.ConfigureAwait(false);
            }
            _cts.Dispose();
            Status = "Stopped";
        }
    }
}
