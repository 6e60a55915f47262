using DorroTia.Client.Service.Traffic;

namespace DorroTia.Client.Service.DirectedDns;

/// <summary>
/// Decides which captured queries go through the tunnel (a plain query for a selected game domain
/// that is not one of this machine's own DNS suffixes) and resolves them there. The wait given to
/// the exchange follows the route RTT and the answers seen so far.
/// </summary>
internal sealed class DnsQueryRouter
{
    readonly DnsDomain[] domains;
    readonly Func<byte[], TimeSpan, CancellationToken, Task<byte[]?>> exchange;
    readonly Func<IReadOnlyList<string>> localSuffixes;
    readonly ResponseTiming timing;

    internal DnsQueryRouter(DnsDomain[] domains, double? rttMs,
        Func<byte[], TimeSpan, CancellationToken, Task<byte[]?>> exchange, Func<IReadOnlyList<string>> localSuffixes)
    {
        this.domains = domains;
        this.exchange = exchange;
        this.localSuffixes = localSuffixes;
        timing = new ResponseTiming(rttMs, MtuProbeSearch.InitialResponseWait);
    }

    internal bool Selects(ReadOnlySpan<byte> query)
    {
        if (!DnsMessage.IsIndependentQuery(query, out var name) || !domains.Any(domain => domain.Covers(name)))
            return false;
        // A name under one of the machine's own suffixes is a local name, even if a game domain
        // covers it, and stays with the local resolver.
        return !localSuffixes().Any(suffix => new DnsDomain(suffix, "SUFFIX").Covers(name));
    }

    /// <summary>Null when the tunnel gave no answer that belongs to the query.</summary>
    internal async Task<byte[]?> ResolveSelectedAsync(byte[] query, CancellationToken token)
    {
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        var answer = await exchange(query, timing.Wait, token).ConfigureAwait(false);
        if (answer is null || !DnsMessage.BelongsTo(answer, query)) return null;
        timing.Observe(System.Diagnostics.Stopwatch.GetElapsedTime(started));
        return answer;
    }
}
