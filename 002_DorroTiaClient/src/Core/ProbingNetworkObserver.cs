/*
 * Pings one entry address in the background, keeps the latest attempts in a bounded window, and
 * tracks which kind of local interface would carry traffic there. Watch swaps the target, route,
 * session and window under gate. It cancels the running loop and starts the new one only after
 * that loop's task has finished, so two loops never probe at once. Read combines the window's
 * statistics with optional backbone metrics for the current route and session.
 * CompletedProbeWindow is not synchronized itself, so every caller locks the instance.
 * MeasuredRouteCandidate pairs a route candidate with such a window.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace DorroTia.Client.Core;

public sealed class ProbingNetworkObserver : INetworkObserver, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Most attempts a window keeps; Enqueue drops the oldest first, so with 31 attempts only the
    /// newest 30 remain.
    /// </summary>
    public const int Window = 30;
    internal static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Returns a latency in milliseconds, or null for an unanswered attempt; a throw is recorded as
    /// the window's ProbeError instead of an attempt.
    /// </summary>
    private readonly Func<IPAddress, CancellationToken, Task<double?>> probe;
    private readonly Func<IPAddress, LocalLinkKind> link;
    private readonly TimeSpan interval;
    private readonly ILineMetricsSource? line;
    private readonly Func<DateTimeOffset> clock;
    private readonly object gate = new();
    /// <summary>
    /// Both are non-null only while a target is set; Watch clears them whenever the address does
    /// not parse.
    /// </summary>
    private string? route, session;
    private IPAddress? target;
    /// <summary>
    /// Replaced on every effective Watch and on dispose, so each reader must capture the reference
    /// once and lock that same instance.
    /// </summary>
    private CompletedProbeWindow results = new();
    /// <summary>
    /// Token source of the latest loop; a finishing loop nulls it only if it is still its own.
    /// </summary>
    private CancellationTokenSource? watching;
    private bool disposed;
    /// <summary>
    /// Tail of the chain of loops; each new loop awaits it first, and dispose returns it.
    /// </summary>
    private Task observation = Task.CompletedTask;
    /// <summary>
    /// Written by the loop before each probe and reset to Unknown on every effective Watch.
    /// </summary>
    private LocalLinkKind localLink = LocalLinkKind.Unknown;

    public ProbingNetworkObserver(Func<IPAddress, CancellationToken, Task<double?>>? probe = null,
        Func<IPAddress, LocalLinkKind>? link = null, TimeSpan? interval = null,
        ILineMetricsSource? line = null, Func<DateTimeOffset>? clock = null)
    {
        this.probe = probe ?? Echo;
        this.link = link ?? LinkToward;
        // The default pause between the end of one probe and the start of the next is two seconds.
        this.interval = interval ?? TimeSpan.FromSeconds(2);
        this.line = line;
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// The public overload never passes a window, so any change starts from an empty one.
    /// </summary>
    public void Watch(string? entryAddress, string? routeId, string? sessionId = null)
        => Watch(entryAddress, routeId, sessionId, null);
    void INetworkObserver.Watch(string? entryAddress, string? routeId, string? sessionId, CompletedProbeWindow? window)
        => Watch(entryAddress, routeId, sessionId, window);
    internal void Watch(string? entryAddress, string? routeId, string? sessionId, CompletedProbeWindow? window)
    {
        // Only literal IP addresses are accepted; a hostname or an empty string becomes null and
        // stops watching.
        var next = entryAddress is not null && IPAddress.TryParse(entryAddress, out var address) ? address : null;
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (Equals(next, target) && route == routeId && session == sessionId && (window is null || ReferenceEquals(window, results))) return;
            // The old loop is cancelled but not awaited here; any probe it has in flight can
            // finish later.
            watching?.Cancel(); watching = null; results = window ?? new CompletedProbeWindow(); target = next;
            route = next is null ? null : routeId; session = next is null ? null : sessionId; localLink = LocalLinkKind.Unknown;
            if (next is null) return;
            // Replacing an observation is non-blocking.
            var source = new CancellationTokenSource(); var stop = source.Token; var previous = observation; watching = source;
            observation = Task.Run(async () => {
                // Waiting for the previous loop keeps the two from running together, and the token
                // check stops a loop that was replaced while it waited.
                try { await previous.ConfigureAwait(false); previous = Task.CompletedTask; stop.ThrowIfCancellationRequested(); await RunAsync(next, stop).ConfigureAwait(false); }
                catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
                finally { lock (gate) { if (ReferenceEquals(watching, source)) watching = null; source.Dispose(); } }
            });
        }
    }

    /// <summary>
    /// Runs until the token is cancelled, probing once per pass.
    /// </summary>
    private async Task RunAsync(IPAddress address, CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            // The timestamp is taken before the probe, so it marks when the attempt started, not
            // when the reply arrived.
            var at = clock();
            // Any failure to classify the interface is reported as Unknown instead of ending the
            // loop.
            try { localLink = link(address); } catch (Exception) { localLink = LocalLinkKind.Unknown; }
            // The window is captured once, so the Add and its lock use the same instance even if
            // Watch swaps results meanwhile.
            try { var latency = await probe(address, stop).ConfigureAwait(false); var window = results; lock (window) window.Add(latency, at); }
            catch (Exception error) when (error is not OperationCanceledException || !stop.IsCancellationRequested)
            {
                // Only cancellation by this loop's own token is left out; any other exception,
                // including a cancellation from another source, is stored as the probe error.
                var window = results; lock (window) window.Failed(error);
            }
            // Cancellation during the pause ends the loop without recording anything.
            try { await Task.Delay(interval, stop).ConfigureAwait(false); } catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>
    /// Locks gate and then the window; the loop locks only the window, so the two cannot lock in
    /// opposite order.
    /// </summary>
    public NetworkReading Read()
    {
        lock (gate)
        {
            if (target is null) return NetworkReading.None;
            PathReading path;
            lock (results) path = results.Read();
            PathReading backbone;
            // The backbone reading is taken only when a route is set and the line source returns
            // metrics; otherwise it is None.
            if (route is not null && line?.Read(route, session) is { } metrics)
                backbone = new PathReading(metrics.LatencyMs, metrics.LossPercent) { ObservedAt = metrics.ObservedAt };
            else backbone = PathReading.None;
            return new NetworkReading(path, backbone, localLink);
        }
    }

    public void Dispose()
    {
        // Blocks until the last loop has finished.
        EndObservation().GetAwaiter().GetResult();
    }

    public ValueTask DisposeAsync() => new(EndObservation());

    /// <summary>
    /// Sets disposed so that later Watch calls throw, then hands back the loop chain for callers to
    /// wait on.
    /// </summary>
    private Task EndObservation()
    {
        lock (gate)
        {
            disposed = true;
            watching?.Cancel();
            watching = null;
            target = null;
            route = session = null;
            results = new CompletedProbeWindow();
            return observation;
        }
    }

    /// <summary>
    /// Success gives RoundtripTime in milliseconds and TimedOut gives null; any other status throws
    /// a PingException, which RunAsync stores as the probe error.
    /// </summary>
    internal static async Task<double?> Echo(IPAddress address, CancellationToken stop)
    {
        using var ping = new Ping();
        var reply = await ping.SendPingAsync(address, ProbeTimeout, cancellationToken: stop).ConfigureAwait(false);
        // Missing/timed-out (first probe, dead path) = gap in the window, not a value and not a failure.
        return reply.Status switch
        {
            IPStatus.Success => reply.RoundtripTime,
            IPStatus.TimedOut => null,
            _ => throw new PingException("ICMP probe did not complete: " + reply.Status),
        };
    }

    // Local-only: the kernel names the interface it would use. No remote address ever leaves this box.
    private static LocalLinkKind LinkToward(IPAddress address)
    {
        // Connecting a datagram socket sends nothing; it only makes the OS choose a local endpoint
        // for this destination.
        using var socket = new System.Net.Sockets.Socket(address.AddressFamily, System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp);
        socket.Connect(address, 9);
        if (socket.LocalEndPoint is not IPEndPoint local) return LocalLinkKind.Unknown;
        // The interface that owns the chosen local address decides the kind: the Ethernet types
        // map to Wired, 802.11 to Wireless and anything else to Other.
        foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            if (nic.GetIPProperties().UnicastAddresses.Any(item => item.Address.Equals(local.Address)))
                return nic.NetworkInterfaceType switch
                {
                    System.Net.NetworkInformation.NetworkInterfaceType.Ethernet or System.Net.NetworkInformation.NetworkInterfaceType.Ethernet3Megabit or System.Net.NetworkInformation.NetworkInterfaceType.FastEthernetT or System.Net.NetworkInformation.NetworkInterfaceType.FastEthernetFx or System.Net.NetworkInformation.NetworkInterfaceType.GigabitEthernet => LocalLinkKind.Wired,
                    System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211 => LocalLinkKind.Wireless,
                    _ => LocalLinkKind.Other,
                };
        // No interface holds the chosen address.
        return LocalLinkKind.Unknown;
    }
}

/// <summary>
/// Rolling record of probe attempts; every member assumes the caller holds a lock on the instance.
/// </summary>
internal sealed class CompletedProbeWindow
{
    private readonly Queue<(double? LatencyMs, DateTimeOffset ObservedAt, bool Answered)> results = new();
    /// <summary>
    /// Cleared by the next recorded attempt, so it shows only a failure that came after the newest
    /// attempt.
    /// </summary>
    private string? probeError;
    /// <summary>
    /// Counts every attempt ever enqueued, including ones that have since been dropped; failures
    /// are not counted.
    /// </summary>
    internal long CompletedAttempts { get; private set; }
    internal void Failed(Exception error)
    {
        // Reports the innermost exception, so wrapping exceptions do not hide the cause.
        var inner = error.GetBaseException();
        probeError = inner.GetType().Name + ": " + inner.Message;
    }
    internal void Add(double? latency, DateTimeOffset at) => Enqueue(latency, at, latency is not null);

    /// <summary>A transport probe of the entry: its time when answered, null when not.</summary>
    internal void Record(ClientEntryMeasurementStream.TransportKind transport, double? latency) =>
        Enqueue(latency, DateTimeOffset.UtcNow, latency is not null);

    private void Enqueue(double? latency, DateTimeOffset at, bool answered)
    {
        probeError = null;
        results.Enqueue((latency, at, answered));
        CompletedAttempts++;
        while (results.Count > ProbingNetworkObserver.Window) results.Dequeue();
    }

    /// <summary>
    /// Statistics of the window: average, newest, lowest and highest latency of the answered echoes,
    /// and the share of completed attempts that got no answer.
    /// </summary>
    internal PathReading Read()
    {
        // For entries 10, null, 20, 30: the average is 20, loss is 100 × 1 / 4 = 25%, the newest
        // is 30, the range is 10 to 30, and the count is 3.
        var latencies = results.Where(item => item.LatencyMs is not null).Select(item => item.LatencyMs!.Value).ToArray();
        var answered = results.Where(item => item.Answered).ToArray();
        return new PathReading(latencies.Length == 0 ? null : latencies.Average(),
            results.Count == 0 ? null : 100.0 * (results.Count - answered.Length) / results.Count, latencies.Length)
        {
            LatestLatencyMs = latencies.Length == 0 ? null : latencies[^1],
            MinimumLatencyMs = latencies.Length == 0 ? null : latencies.Min(),
            MaximumLatencyMs = latencies.Length == 0 ? null : latencies.Max(),
            LastAttemptAnswered = results.Count == 0 ? null : results.Last().Answered,
            LatestAnsweredAt = answered.Length == 0 ? null : answered[^1].ObservedAt,
            ObservedAt = results.Count == 0 ? null : results.Last().ObservedAt,
            ProbeError = probeError,
        };
    }
}

/// <summary>
/// A route candidate together with the window of probes of its entry.
/// </summary>
public sealed class MeasuredRouteCandidate
{
    private CompletedProbeWindow entry;
    public Client.Product.Services.RouteSelectionCandidate Candidate { get; }
    internal int PreferenceRank { get; }
    internal CompletedProbeWindow EntryWindow => entry;
    /// <summary>
    /// Locks the window that is current at the time of the call, then reads its statistics.
    /// </summary>
    public PathReading Entry { get { lock (entry) return entry.Read(); } }
    /// <summary>
    /// Later Entry and Total reads use the new window; this call does not copy any earlier attempts
    /// into it.
    /// </summary>
    internal void ReplaceEntryWindow(CompletedProbeWindow window) => entry = window;
    internal MeasuredRouteCandidate(Client.Product.Services.RouteSelectionCandidate candidate,
        CompletedProbeWindow entry, int preferenceRank)
    {
        Candidate = candidate;
        this.entry = entry;
        PreferenceRank = preferenceRank;
    }
    internal Client.Product.Services.RouteExitQualitySummary CurrentExitQuality => Candidate.ExitQuality;
    /// <summary>
    /// Combines the entry's probe statistics with the candidate's own estimate, with LossRate
    /// scaled to percent, so 0.02 becomes 2.
    /// </summary>
    public PathReading Total
    {
        get
        {
            var path = Candidate.Estimate is { } estimate
                ? new PathReading(estimate.RttMs, estimate.LossRate * 100)
                    { ObservedAt = estimate.ObservedAt }
                : PathReading.None;
            lock (entry) return new NetworkReading(entry.Read(), path, LocalLinkKind.Unknown).Estimate;
        }
    }
}
