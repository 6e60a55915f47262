using DorroTia.Client.Contracts;
using DorroTia.Client.Product.Discovery;
using DorroTia.Client.Product.Recognition;
using DorroTia.Client.Product.Services;

namespace DorroTia.Client.Core;

public sealed partial class ShellController : IUserSessionCredentialSource
{
    /// <summary>
    /// Reads the game session state for one recognition id, one read at a time per id. A read that
    /// is superseded, or that fails in a way the filter accepts, returns the last known state.
    /// </summary>
    private async Task<GameSessionSnapshot> ReadGameSessionCoreAsync(
        GameSessionQuery query,
        long? expectedGeneration)
    {
        long expected = expectedGeneration ?? SessionGeneration(query.RecognitionId);
        // A newer generation already exists, so this returns the cached snapshot, or an empty one
        // marked superseded.
        if (!CurrentSessionRequest(query.RecognitionId, expected))
            return GameSessions(query.RecognitionId) ?? new GameSessionSnapshot(query.RecognitionId, false, [], [], ["OBSERVATION_SUPERSEDED"])
            {
                IdentityKind = query.SpecifiedApplicationPath is null
                    ? "CatalogProduct" : "UserSpecifiedApplication"
            };
        sessionQueries[query.RecognitionId] = query;
        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(2));
        SemaphoreSlim lane = SessionLane(query.RecognitionId);
        // Release the lane only after WaitAsync succeeded; a timed-out wait never acquired it.
        bool held = false;
        try
        {
            await lane.WaitAsync(timeout.Token);
            held = true;
            await Resume;
            // The generation may have moved while this read waited for the lane.
            if (!CurrentSessionRequest(query.RecognitionId, expected)) return GameSessions(query.RecognitionId);
            GameSessionSnapshot? sample = GameSessions(query.RecognitionId);
            PendingGameLaunch? current = null;
            if (pendingGameLaunches.TryGetValue(
                query.RecognitionId,
                out Dictionary<Guid, PendingGameLaunch>? pending))
            {
                // Iterate over a copy, because expired entries are removed from the same
                // dictionary.
                foreach (PendingGameLaunch observed in pending.Values.ToArray())
                {
                    long age = env.Clock().UtcTicks - observed.Observation.RequestedAtUtcTicks;
                    bool association = query.InstallationRoots.Contains(
                            observed.Root,
                            StringComparer.OrdinalIgnoreCase)
                        && query.AssociationComplete == observed.AssociationComplete;
                    // A launch pending over two minutes, or whose root or association no longer
                    // matches the query, is recorded as Unconfirmed with the reason.
                    if (age > TimeSpan.FromMinutes(2).Ticks || !association)
                    {
                        Guid expiredId = observed.Observation.RequestId;
                        pending.Remove(expiredId);
                        localGameLaunches[query.RecognitionId][expiredId] = new(
                            expiredId,
                            "Unconfirmed",
                            association
                                ? "LAUNCH_OBSERVATION_EXPIRED_UNCONFIRMED"
                                : "LAUNCH_INSTALLATION_ASSOCIATION_CHANGED");
                    }
                }
                // Only the oldest remaining launch by Sequence goes with this request.
                current = pending.Values.OrderBy(p => p.Sequence).FirstOrDefault();
            }
            // With a pending launch, the query narrows to that launch's root and drops catalog
            // evidence tagged with that launch's request id.
            GameSessionQuery bounded = query with
            {
                SeenRevision = sample?.Revision ?? 0,
                ObservationId = sample?.ObservationId ?? Guid.Empty,
                Launch = current?.Observation,
                InstallationRoots = current is null ? query.InstallationRoots : [current.Root],
#if ABSENT_API
                CatalogInstallations = current is null ? query.CatalogInstallations : query.CatalogInstallations?.Where(
                        evidence => !evidence.LaunchRequestId.HasValue
                            || evidence.LaunchRequestId != current.Observation.RequestId)
                    .ToArray()
#else
                CatalogInstallations = query.CatalogInstallations
#endif
            };
            GameSessionSnapshot snapshot = await env.Local
                .GetGameSessionsAsync(bounded, timeout.Token)
                .WaitAsync(timeout.Token);
            await Resume;
            if (snapshot.RecognitionId != query.RecognitionId)
                throw new LocalIpcProtocolException("GAME_SESSION_RESPONSE_INVALID");
            if (!CurrentSessionRequest(query.RecognitionId, expected)) return GameSessions(query.RecognitionId);
            GameSessionSnapshot? fresh = GameSessions(query.RecognitionId);
            // The same observation with a higher cached revision means this response is older, so
            // the cache wins.
            if (fresh is not null
                && fresh.ObservationId == snapshot.ObservationId
                && snapshot.Revision < fresh.Revision) return fresh;
            // A launch stops pending once the response reports its request id.
            if (current is not null && snapshot.Launches.Any(
                report => report.RequestId == current.Observation.RequestId))
                pendingGameLaunches[query.RecognitionId].Remove(current.Observation.RequestId);
            // Clear the one-shot refresh only while a stored query still exists.
            if (query.RefreshCatalogInstallations && (current is null
                || query.InstallationRoots.Count is 1)
                && sessionQueries.ContainsKey(query.RecognitionId))
                sessionQueries[query.RecognitionId] = query with
                {
                    RefreshCatalogInstallations = false,
                    Launch = null
                };
            return gameSessions[query.RecognitionId] = MergeLocalLaunches(snapshot, true);
        }
        catch (Exception error) when (SessionObservationFailure(error))
        {
            await Resume;
            GameSessionSnapshot? existing = GameSessions(query.RecognitionId);
            if (!CurrentSessionRequest(query.RecognitionId, expected)) return existing ?? new GameSessionSnapshot(query.RecognitionId, false,
                [], [], ["OBSERVATION_SUPERSEDED"])
            {
                IdentityKind = query.SpecifiedApplicationPath is null
                    ? "CatalogProduct" : "UserSpecifiedApplication"
            };
            bool observationComplete = false;
            // Ended sessions stay Ended; every other session becomes Unknown, because its state
            // can no longer be confirmed.
            GameSessionStateReport[] sourceReports = (existing?.Sessions
                .Select(session => session.State == "Ended"
                    ? session
                    : session with
                    {
                        State = "Unknown",
                        ObservationComplete = false
                    })
                .ToArray() ?? []);
            GameSessionSnapshot unavailable = new(
                query.RecognitionId,
                observationComplete,
                sourceReports,
                existing?.Launches ?? [],
                ["GAME_SESSION_OBSERVATION_UNAVAILABLE"])
            {
                Revision = existing?.Revision ?? 0,
                ObservationId = existing?.ObservationId ?? Guid.Empty,
                IdentityKind = existing?.IdentityKind ?? (
                    query.SpecifiedApplicationPath is null
                        ? "CatalogProduct" : "UserSpecifiedApplication")
            };
            return gameSessions[query.RecognitionId] =
                MergeLocalLaunches(unavailable, false);
        }
        finally { if (held) lane.Release(); }
    }

    private async Task<GameSessionSnapshot?> ReadGameSessionsAsync(
        string recognitionId,
        DiscoveryReport report,
        long? expectedGeneration)
    {
        // No reads start once the shell is closing or closed.
        if (closing || closed) return null;
        GameIdentityDefinition? definition = recognition.ProductDefinition(recognitionId);
        bool catalogProduct = recognition.Catalog.Products
            .Any(product => product.RecognitionId == recognitionId);
        GameSessionQuery query = installedProducts.GetValueOrDefault(recognitionId)
            ?? new GameSessionQuery(recognitionId, [])
            {
                AssociationComplete = recognition.InstallationDiscoveryComplete(recognitionId, report)
            };
        // An id outside the catalog with no definition gets an empty stored query and no local
        // call.
        if (!catalogProduct && definition is null)
        {
            sessionQueries[recognitionId] = query with { InstallationRoots = [], CatalogInstallations = [],
                AssociationComplete = true };
            return GameSessions(recognitionId);
        }
        return await ReadGameSessionCoreAsync(query, expectedGeneration ?? SessionGeneration(recognitionId));
    }
}
