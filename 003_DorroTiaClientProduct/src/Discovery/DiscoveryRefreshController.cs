/*
 * Runs the injected scan on a thread-pool task and keeps the last report it accepts. RefreshAsync
 * joins a scan that is still running, or returns the cached report unless forced; otherwise it
 * starts a new scan tagged with an incremented generation. Cancel raises the generation and
 * signals the token. A finishing scan takes the lock again and stores its result only if its
 * generation is still current and its token was not canceled. Every shared field is read and
 * written under gate.
 */
namespace DorroTia.Client.Product.Discovery;

/// <summary>One cancellable background scan; a stale result cannot replace a newer one.</summary>
public sealed class DiscoveryRefreshController
{
    private readonly Func<CancellationToken, DiscoveryReport> scan;
    private readonly object gate = new();
    private CancellationTokenSource? cancellation;
    private Task<DiscoveryReport>? pending;
    private DiscoveryReport? cache;
    /// <summary>
    /// Incremented by each new scan and by Cancel; a finishing scan compares it with the value it
    /// captured.
    /// </summary>
    private long generation;
    public DiscoveryRefreshController(Func<CancellationToken, DiscoveryReport> scan) => this.scan = scan;
    public bool IsRunning { get { lock (gate) return pending is { IsCompleted: false }; } }
    public DiscoveryReport? Cached { get { lock (gate) return cache; } }
    public Task<DiscoveryReport> RefreshAsync(bool force = false)
    {
        lock (gate)
        {
            // A running scan is shared rather than started twice, even when force is true.
            if (pending is { IsCompleted: false }) return pending;
            if (!force && cache is not null) return Task.FromResult(cache);
            cancellation?.Dispose();
            cancellation = new();
            long request = ++generation; CancellationToken token = cancellation.Token;
            return pending = Task.Run(() =>
            {
                DiscoveryReport result;
                try { result = scan.Invoke(token); }
                catch (OperationCanceledException) { result = Empty("CANCELED", true); }
                catch (Exception ex) when (InstalledGameDiscovery.Recoverable(ex) || ex is PlatformNotSupportedException)
                { result = Empty("DISCOVERY_UNAVAILABLE", false); }
                lock (gate)
                {
                    // Example: a scan captured request 3, then Cancel raised generation to 4;
                    // since 3 != 4 the report is discarded and the cache keeps its older value.
                    if (generation != request || token.IsCancellationRequested) return result.Canceled ? result : Empty("CANCELED", true);
                    cache = result; return result;
                }
            });
        }
    }
    public void Cancel()
    {
        lock (gate) { generation++; cancellation?.Cancel(); }
    }
    /// <summary>
    /// Canceled and unavailable reports carry no games, are marked partial, hold the code as their
    /// only diagnostic and have zero counters.
    /// </summary>
    private static DiscoveryReport Empty(string code, bool canceled) => new([], true, canceled, [code], 0, 0, 0, TimeSpan.Zero);
}
