/*
 * Watches a DNS worker for stalls. DnsWorkerProgress tracks each in-flight request, keyed by id,
 * and one probe at a time. Check calls the terminate callback when a request or the probe runs
 * past its limit. Callers pair Start with Complete for each request, take probe ids from TryProbe,
 * clear them with Acknowledge, and call Check from time to time. LocalDnsNames gathers the
 * machine's DNS suffixes.
 */
using System.Collections.Concurrent;
using System.Net.NetworkInformation;

namespace DorroTia.Client.Service.DirectedDns;

internal sealed record DnsWorkerMessage(
    string Kind,
    long Id = 0,
    byte[]? Packet = null,
    double TimeoutMs = 0,
    DirectedDnsConfiguration? Config = null);

internal sealed class DnsWorkerProgress
{
    private readonly Action _terminate;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Maps a request id to its start timestamp and allowed duration, so a repeated Start for the
    /// same id restarts its clock.
    /// </summary>
    private readonly ConcurrentDictionary<long, (long Started, TimeSpan Allowed)> _requests;
    /// <summary>
    /// _outstanding holds the unanswered probe id, or 0 when there is none. _next is the earliest
    /// timestamp for another probe and starts at 0.
    /// </summary>
    private long _sequence, _outstanding, _sent, _next;
    private bool _terminated;

    public DnsWorkerProgress(Action terminate, TimeProvider? time = null)
    {
        _terminate = terminate; _clock = time ?? TimeProvider.System; _requests = new();
    }

    internal void Start(long id, double timeoutMs) => _requests[id] = (_clock.GetTimestamp(), TimeSpan.FromMilliseconds(timeoutMs));
    internal void Complete(long id) => _requests.TryRemove(id, out _);
    internal void Acknowledge(long id) { if (Interlocked.Read(in _outstanding) == id) Interlocked.Exchange(ref _outstanding, 0); }
    internal bool TryProbe(out long id)
    {
        id = 0;
        long now = _clock.GetTimestamp();
        if (Interlocked.Read(in _outstanding) != 0 || now < _next) return false;
        // _sequence is pre-incremented, so the first id is 1 and 0 keeps meaning "no probe".
        _sent = now; id = ++_sequence; Interlocked.Exchange(ref _outstanding, id);
        // Converts the wait into timestamp ticks. With a frequency of 10,000,000 and a 2 s wait,
        // the next probe is allowed 20,000,000 ticks later.
        _next = now + (long)(Traffic.MtuProbeSearch.InitialResponseWait.TotalSeconds * _clock.TimestampFrequency);
        return true;
    }

    internal void Check()
    {
        long now = _clock.GetTimestamp();
        // After termination, later calls throw here and do not invoke terminate again.
        if (_terminated) throw new IOException("DNS child already terminated");
        if ((Interlocked.Read(in _outstanding) != 0 &&
            _clock.GetElapsedTime(_sent, now) > Traffic.MtuProbeSearch.InitialResponseWait) ||
            _requests.Values.Any(request => _clock.GetElapsedTime(request.Started, now) > request.Allowed))
        {
            _terminated = true;
            _terminate();
            throw new TimeoutException("DNS capture or request processing stopped progressing");
        }
    }
}

internal static class LocalDnsNames
{
    internal static IReadOnlyList<string> ReadSuffixes()
    {
        var results = new List<string> { IPGlobalProperties.GetIPGlobalProperties().DomainName };
        results.AddRange(NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up)
            .Select(n => n.GetIPProperties().DnsSuffix));
        foreach (var key in new[]
        {
            @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters",
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Windows NT\DNSClient",
        })
            if (Microsoft.Win32.Registry.GetValue(key, "SearchList", null) is string value)
                results.AddRange(value.Split(','));
        // " Lab.Local. " becomes "lab.local". Empty entries are dropped and duplicates collapsed.
        return results.Select(s => s.Trim().TrimEnd('.').ToLowerInvariant())
            .Where(s => s.Length > 0).Distinct().ToArray();
    }
}
