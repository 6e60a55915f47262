/*
 * Turns a resolver selection in JSON into a target made of one IPv4 resolver and a set of game
 * domains, and keeps one DNS worker process in line with it. A background loop asks the tunnel
 * coordinator for the published session on each timer tick. It fetches or re-reads the selection
 * only when the session snapshot or its generation changes. It then starts, replaces or retires
 * the worker, checks the worker's progress, and reacts to its exit code. That code can force a
 * fresh selection, allow one restart, or leave the worker stopped.
 */
using System.Net;
using System.Text.Json;
using DorroTia.Client.Service.Traffic;
using Microsoft.Extensions.Hosting;

namespace DorroTia.Client.Service.DirectedDns;

/// <summary>The bounded target of one resolver selection.</summary>
internal sealed record DirectedDnsConfiguration(long Generation, string SessionId,
    string Resolver, DnsDomain[] Domains, double? RouteRttMs)
{
    /// <summary>
    /// Domains are compared element by element in order, so the same set in a different order
    /// counts as a new target, and RouteRttMs is ignored, so a change in RTT alone never restarts
    /// the worker.
    /// </summary>
    internal bool SameTarget(DirectedDnsConfiguration other) => other is not null &&
        Generation == other.Generation && SessionId == other.SessionId &&
        Resolver == other.Resolver && Domains.SequenceEqual(other.Domains);

    /// <summary>
    /// Returns null when any expected property is missing, of the wrong kind, or not an IPv4
    /// resolver, and the caller treats null as having no target.
    /// </summary>
    internal static DirectedDnsConfiguration? Read(long generation, string sessionId,
        JsonElement selection, double? rtt)
    {
        if (selection.ValueKind != JsonValueKind.Object ||
            !selection.TryGetProperty("status", out var status) ||
            status.GetString() != "AVAILABLE" ||
            !selection.TryGetProperty("attachment", out var attachment) ||
            attachment.ValueKind != JsonValueKind.Object ||
            !attachment.TryGetProperty("session", out var session) ||
            session.ValueKind != JsonValueKind.Object ||
            !session.TryGetProperty("resolver_ipv4", out var resolverElement) ||
            resolverElement.ValueKind != JsonValueKind.String ||
            !IPAddress.TryParse(resolverElement.GetString(), out var resolver) ||
            resolver.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork ||
            !attachment.TryGetProperty("policy", out var policy) ||
            policy.ValueKind != JsonValueKind.Object ||
            !policy.TryGetProperty("scopes", out var scopes) ||
            scopes.ValueKind != JsonValueKind.Array)
            return null;
        // Names are normalised before filtering, so "Play.Example.COM." becomes
        // "play.example.com"; scopes failing IsGameName or with a match other than EXACT or SUFFIX
        // are dropped, and duplicates are removed using DnsDomain's equality.
        var domains = scopes.EnumerateArray()
            .Where(s => s.ValueKind == JsonValueKind.Object &&
                s.TryGetProperty("name", out var n) &&
                n.ValueKind == JsonValueKind.String &&
                s.TryGetProperty("match", out var m) &&
                m.ValueKind == JsonValueKind.String)
            .Select(s => new DnsDomain(s.GetProperty("name").GetString()!.TrimEnd('.').ToLowerInvariant(),
                s.GetProperty("match").GetString()!))
            .Where(s => DnsMessage.IsGameName(s.Name) &&
                s.Match is "EXACT" or "SUFFIX")
            .Distinct()
            .ToArray();
        // A selection whose scopes are all rejected yields null, the same as an unusable
        // selection.
        return domains.Length > 0
            ? new DirectedDnsConfiguration(generation, sessionId, resolver.ToString(),
                domains, rtt)
            : null;
    }
}

/// <summary>Process-scoped worker; every tunnel state can replace or retire it.</summary>
internal sealed class DirectedDnsHost : BackgroundService
{
    private readonly ManagedTunnelCoordinator coordinator;
    /// <summary>
    /// The single child process owned by this host; StopAsync reads it from another thread through
    /// Volatile.Read.
    /// </summary>
    private DnsWorkerProcess? worker;

    public DirectedDnsHost(ManagedTunnelCoordinator coordinator) =>
        this.coordinator = coordinator;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Compared by reference against the session's Observation, so a new snapshot object
        // triggers re-evaluation even when the generation is unchanged.
        object? observation = null;
        var observedGeneration = 0L;
        DirectedDnsConfiguration? current = null;
        // Holds the target that has already used its one restart after a clean exit; reset
        // whenever the target changes.
        DirectedDnsConfiguration? retriedCleanExit = null;
        try
        {
            using (var timer = new PeriodicTimer(BoringTunHost.FrozenTickCadence))
                while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
                {
                    var session = coordinator.ObserveDirectedDnsSession();
                    // With no published session, the worker is retired and all state is cleared,
                    // so the next session to appear is always treated as new.
                    if (session is null)
                    {
                        if (worker is not null) await worker.DisposeAsync();
                        worker = null; current = null; observation = null; continue;
                    }
                    if (!ReferenceEquals(observation, session.Observation) ||
                        observedGeneration != session.Generation)
                    {
                        observation = session.Observation;
                        observedGeneration = session.Generation;
                        DirectedDnsConfiguration? next = null;
                        try
                        {
                            // With no selection this yields a default JsonElement whose kind is
                            // not Object, so it goes to the bounded Select call below.
                            var selection = session.CurrentSelection.GetValueOrDefault();
                            if (selection.ValueKind != JsonValueKind.Object ||
                                !selection.TryGetProperty("status", out var status) ||
                                status.ValueKind != JsonValueKind.String ||
                                status.GetString() is "NOT_ATTACHED" or "PENDING")
                            {
                                using var wait = CancellationTokenSource
                                    .CreateLinkedTokenSource(stoppingToken);
                                // The linked source stops the wait either on service shutdown or
                                // after InitialResponseWait.
                                wait.CancelAfter(MtuProbeSearch.InitialResponseWait);
                                selection = await session.Select(wait.Token).ConfigureAwait(false);
                            }
                            // Checks again after the await, because the coordinator may have
                            // published a different session meanwhile; on a mismatch next stays
                            // null and the worker is retired.
                            var published = coordinator.ObserveDirectedDnsSession();
                            if (published?.Generation == session.Generation &&
                                published.SessionId == session.SessionId)
                                next = DirectedDnsConfiguration.Read(
                                    session.Generation, session.SessionId,
                                    selection, session.RttMs);
                        }
                        catch (Exception failure) when (failure is not OutOfMemoryException)
                        {
                            // On failure next stays null, so the branch below tears down any
                            // running worker.
                            ServiceRuntimeLog.Error("DIRECTED_DNS_UNAVAILABLE " +
                                failure.GetType().Name);
                        }
                        // Example: next set and current null gives SameTarget(null) false, so a
                        // worker starts; next null and current set gives false, so the worker is
                        // retired; both null leaves everything as is.
                        if (!(next?.SameTarget(current!) ?? current is null))
                        {
                            if (worker is not null) await worker.DisposeAsync();
                            worker = null;
                            current = next;
                            retriedCleanExit = null;
                            if (next is not null)
                                try { worker = await DnsWorkerProcess.StartAsync(next, coordinator,
                                    stoppingToken); }
                                catch (Exception failure) when
                                    (failure is not OutOfMemoryException)
                                { ServiceRuntimeLog.Error("DIRECTED_DNS_START_FAILED " +
                                    failure.GetType().Name); }
                        }
                    }
                    // Runs on every tick, including ticks where the session is unchanged; an
                    // exception here means the worker has ended.
                    if (worker is not null)
                        try { await worker.CheckProgressAsync(stoppingToken); }
                        catch (Exception failure) when (failure is not OutOfMemoryException)
                        {
                            ServiceRuntimeLog.Error("DIRECTED_DNS_WORKER_TERMINATED " +
                                failure.GetType().Name);
                            // Read before Terminate and DisposeAsync so that the helper's own exit
                            // code drives the choice below.
                            var exit = worker.ObservedExitCode;
                            worker.Terminate();
                            await worker.DisposeAsync(); worker = null;
                            // Exit code 3 clears current and observation, so the next tick fetches
                            // a new selection and starts a fresh worker even for an unchanged
                            // session.
                            if (exit == 3)
                            { current = null; observation = null; }
                            // A helper that exits cleanly is retried once for the unchanged
                            // generation while the same session is still published.
                            else if (exit == 0 && current is not null &&
                                !ReferenceEquals(current, retriedCleanExit) &&
                                !stoppingToken.IsCancellationRequested)
                            {
                                // Other exit codes, or a second clean exit for the same target,
                                // leave worker null while current stays set, so no restart happens
                                // until the session or its generation changes.
                                var target = current;
                                var published = coordinator.ObserveDirectedDnsSession();
                                if (published is not null && ReferenceEquals(observation,
                                        published.Observation) &&
                                    published.Generation == observedGeneration &&
                                    published.SessionId == session.SessionId)
                                {
                                    // Marked before starting, so a failed or later cleanly exiting
                                    // retry is not attempted again for this target.
                                    retriedCleanExit = target;
                                    try { worker = await DnsWorkerProcess.StartAsync(target, coordinator,
                                        stoppingToken); }
                                    catch (Exception retryFailure) when
                                        (retryFailure is not OutOfMemoryException)
                                    { ServiceRuntimeLog.Error("DIRECTED_DNS_START_FAILED " +
                                        retryFailure.GetType().Name); }
                                }
                            }
                        }
                }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
        finally { if (worker is not null) await worker.DisposeAsync(); }
    }

    // Terminating the child remains a bounded fallback if the stop is aborted rather than
    // completed normally.
    public override async Task StopAsync(CancellationToken token)
    {
        // If the stop token fires before the base stop completes, the child is killed directly
        // instead of waiting for the loop's finally block to dispose it.
        using var registration = token.Register(() => Volatile.Read(ref worker)?.Terminate());
        await base.StopAsync(token).ConfigureAwait(false);
    }
}
