using DorroTia.Client.Contracts;
using DorroTia.Client.Product.Discovery;
using DorroTia.Client.Service.GameRecognition;

namespace DorroTia.Client.Service.GameOptimization;

/// <summary>
/// One client's optimization: reads the selected products' sessions from the session store, as
/// UnifiedGamePerformance does for monitoring, and hands their game processes to the resource
/// coordinator. A process counts while its session has not ended and its image lies under an
/// installation root (or is the specified application); it is optimized only while its session has
/// current running evidence. The caller serializes every call.
/// </summary>
internal sealed class UnifiedGameOptimization : IDisposable
{
    private readonly GameSessionStore sessions;
    private readonly ServiceFullCatalogRecognition? fullCatalog;
    private readonly string owner = "game-optimization:" + Guid.NewGuid();
    private readonly Dictionary<string, GameSessionQuery> queries = new(StringComparer.Ordinal);
    private readonly Dictionary<string, GameSessionSnapshot> snapshots = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ResourceProcess[]> kept = new(StringComparer.Ordinal);
    private GameResourcePolicy? policy;
    private bool disposed;

    internal GameResourceCoordinator Resources { get; }
    internal IReadOnlyList<ResourceActionReport> Reports => Resources.Reports;
    internal int PendingRecoveryCount => Resources.PendingRecoveryCount;
    internal int UnresolvedRecoveryCount => Resources.UnresolvedRecoveryCount;
    /// <summary>The latest snapshot of each selected product.</summary>
    internal IReadOnlyList<GameSessionSnapshot> Sessions => [.. snapshots.Values];

    internal UnifiedGameOptimization(GameSessionStore sessions, GameResourceCoordinator resources, ServiceFullCatalogRecognition? fullCatalog = null)
    {
        this.sessions = sessions;
        Resources = resources;
        this.fullCatalog = fullCatalog;
    }

    /// <summary>
    /// Products no longer selected, or selected with other roots, are released; their processes
    /// leave the retained set, so the next reconcile restores them.
    /// </summary>
    internal void Enable(IReadOnlyList<GameSessionQuery> selections, GameResourcePolicy policy)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        var selected = selections.ToDictionary(static q => q.RecognitionId, StringComparer.Ordinal);
        foreach (var previous in queries.Values.ToArray())
        {
            if (selected.TryGetValue(previous.RecognitionId, out var next) &&
                previous.InstallationRoots.SequenceEqual(next.InstallationRoots) && previous.SpecifiedApplicationPath == next.SpecifiedApplicationPath)
                continue;
            Release(previous);
        }
        foreach (var query in selections)
            queries.TryAdd(query.RecognitionId, query with { InstallationRoots = [.. query.InstallationRoots], SeenRevision = 0, ObservationId = Guid.Empty });
        this.policy = policy;
        Tick();
    }

    internal void Tick()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (policy is null) return;
        var retained = new HashSet<ResourceProcess>();
        var eligible = new HashSet<ResourceProcess>();
        foreach (var query in queries.Values.ToArray())
        {
            GameSessionSnapshot snapshot;
            try { snapshot = Read(query); }
            catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException)
            {
                // An unreadable product keeps the processes it had: nothing is restored or newly
                // applied until it reads again.
                retained.UnionWith(kept.GetValueOrDefault(query.RecognitionId) ?? []);
                continue;
            }
            queries[query.RecognitionId] = query with { SeenRevision = snapshot.Revision, ObservationId = snapshot.ObservationId, RefreshCatalogInstallations = false };
            snapshots[query.RecognitionId] = snapshot;
            var processes = new List<ResourceProcess>();
            foreach (var session in snapshot.Sessions.Where(static s => s.State != "Ended"))
            {
                var current = snapshot.HasCurrentRunningEvidence(session);
                foreach (var process in session.Processes)
                {
                    if (process.State != "Alive" || process.CreationTimeUtcTicks is not { } birth || !Selected(query, process.ImagePath)) continue;
                    ResourceProcess resource;
                    try { resource = ResourceProcess.From(process.ProcessId, birth, process.ImagePath); }
                    catch (Exception e) when (e is ArgumentException or InvalidDataException) { continue; }
                    processes.Add(resource);
                    if (current) eligible.Add(resource);
                }
            }
            kept[query.RecognitionId] = [.. processes];
            retained.UnionWith(processes);
        }
        Resources.Reconcile(retained, eligible, policy);
    }

    /// <summary>
    /// A specified application replaces root matching. A root gets one trailing backslash, so
    /// C:\Games\A matches C:\Games\A\a.exe but not C:\Games\AB\a.exe.
    /// </summary>
    private static bool Selected(GameSessionQuery query, string image) => query.SpecifiedApplicationPath is { } executable
        ? image.Equals(DiscoveryPath.Normalize(executable), StringComparison.OrdinalIgnoreCase)
        : query.InstallationRoots.Any(root => image.StartsWith(DiscoveryPath.Normalize(root, allowDriveRoot: true).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Restores every change and releases the selections.
    /// </summary>
    internal void Disable()
    {
        policy = null;
        try { Resources.Stop(); }
        finally { ReleaseAll(); }
    }

    internal void RetryRecovery() => Resources.Recover();

    private GameSessionSnapshot Read(GameSessionQuery query) => fullCatalog is null
        ? sessions.Read(owner, query)
        : fullCatalog.Read(sessions, owner, query, CancellationToken.None);

    private void Release(GameSessionQuery query)
    {
        queries.Remove(query.RecognitionId);
        snapshots.Remove(query.RecognitionId);
        kept.Remove(query.RecognitionId);
        var release = query with { Release = true, InstallationRoots = [], CatalogInstallations = null, Launch = null, RefreshCatalogInstallations = false, SeenRevision = 0, ObservationId = Guid.Empty };
        try { Read(release); }
        catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException) { }
    }

    private void ReleaseAll()
    {
        queries.Clear();
        snapshots.Clear();
        kept.Clear();
        sessions.ReleaseOwner(owner);
        fullCatalog?.ReleaseOwner(owner);
    }

    /// <summary>
    /// Releases the session store; changes still pending stay with the coordinator.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        ReleaseAll();
    }
}
