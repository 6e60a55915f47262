namespace DorroTia.Client.Service.DirectedDns;

/// <summary>
/// The queries of one proxied DNS-over-TCP connection. Selected queries are answered through the
/// tunnel, the others (and selected ones the tunnel leaves unanswered) by the original resolver,
/// one at a time over its connection. Answers go back in the order the queries arrived.
/// </summary>
internal sealed class DnsTcpQueries : IDisposable
{
    readonly DnsQueryRouter router;
    readonly Func<byte[], CancellationToken, Task<byte[]>> dispatch;
    readonly Func<byte[], CancellationToken, Task> answer;
    readonly SemaphoreSlim upstream = new(1, 1);
    readonly object gate = new();
    Task previous = Task.CompletedTask;

    internal DnsTcpQueries(DnsQueryRouter router, Func<byte[], CancellationToken, Task<byte[]>> dispatch,
        Func<byte[], CancellationToken, Task> answer)
    {
        this.router = router;
        this.dispatch = dispatch;
        this.answer = answer;
    }

    internal async Task DispatchAsync(byte[] query, CancellationToken token)
    {
        var resolved = ResolveAsync(query, token);
        var turn = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Task before;
        lock (gate) { before = previous; previous = turn.Task; }
        try
        {
            var reply = await resolved.ConfigureAwait(false);
            await before.ConfigureAwait(false);
            await answer(reply, token).ConfigureAwait(false);
        }
        finally { turn.TrySetResult(); }
    }

    async Task<byte[]> ResolveAsync(byte[] query, CancellationToken token)
    {
        if (router.Selects(query) && await router.ResolveSelectedAsync(query, token).ConfigureAwait(false) is { } tunnelled)
            return tunnelled;
        await upstream.WaitAsync(token).ConfigureAwait(false);
        try { return await dispatch(query, token).ConfigureAwait(false); }
        finally { upstream.Release(); }
    }

    public void Dispose() => upstream.Dispose();
}
