/*
 * Serializes game-session reads against a GameSessionStore and rebuilds the store's catalog from
 * per-owner installation associations when those associations or the source catalog change. Read,
 * UpdateSource and ReleaseOwner all take sourceGate, so source, knownProducts, sourceChanged,
 * associations and diagnostics change together. A read either releases an observation, answers
 * directly for ids outside the known product set, or resolves installations through
 * RecognitionCatalogPipeline, commits the result to the store and rebuilds per-recognition
 * diagnostics. When the store rejects a known product with GAME_SESSION_QUERY_INVALID, a
 * placeholder snapshot carrying reason codes is returned instead of the exception.
 */
using DorroTia.Client.Contracts;
using DorroTia.Client.Product.Discovery;
using DorroTia.Client.Product.Recognition;
using DorroTia.Client.Service.GameRecognition;

namespace DorroTia.Client.Service;

internal sealed class ServiceFullCatalogRecognition
{
    private readonly object sourceGate = new();
    private IndependentRecognitionCatalogResult source;
    /// <summary>
    /// Set by UpdateSource so the next full-catalog read re-resolves even without a refresh
    /// request; cleared only after a resolution is committed to the store.
    /// </summary>
    private bool sourceChanged;
    private readonly IDiscoveryFileSystem files;
    private readonly IFullCatalogExecutableInspector? inspector;
    private readonly int? windowsBitness;
    /// <summary>
    /// Called with the recognition id before the lock, only for non-release queries without a
    /// specified application path.
    /// </summary>
    private readonly Action<string>? loadCurrentRule;
    private IReadOnlySet<string> knownProducts;
    /// <summary>
    /// Keyed by owner and recognition id; replaced as a whole only after a successful store commit,
    /// so a failed resolution leaves it unchanged.
    /// </summary>
    private readonly Dictionary<(string Owner, string Recognition), Association> associations = [];
    /// <summary>
    /// Ordinal keys; rebuilt after every commit and read only by the fallback snapshot in ReadCore.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<string>> diagnostics = new(StringComparer.Ordinal);

    internal ServiceFullCatalogRecognition(
        IndependentRecognitionCatalogResult source,
        IDiscoveryFileSystem files,
        IFullCatalogExecutableInspector? inspector = null,
        int? windowsBitness = null,
        Action<string>? loadCurrentRule = null)
    {
        this.source = source;
        this.files = files;
        this.inspector = inspector;
        this.windowsBitness = windowsBitness;
        knownProducts = GameRuleCatalog.KnownProductIds(source);
        this.loadCurrentRule = loadCurrentRule;
    }

    /// <summary>
    /// The store receives the new catalog before the local copy is swapped; diagnostics and
    /// associations are kept until the next eligible read re-resolves.
    /// </summary>
    internal void UpdateSource(IndependentRecognitionCatalogResult value, GameSessionStore store)
    {
        lock (sourceGate)
        {
            store.UpdateCatalog(value);
            source = value;
            knownProducts = GameRuleCatalog.KnownProductIds(value);
            sourceChanged = true;
        }
    }

    internal GameSessionSnapshot Read(
        GameSessionStore store,
        string owner,
        GameSessionQuery query,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (!query.Release && query.SpecifiedApplicationPath is null)
        {
            // This runs before sourceGate is taken, so it is not serialized with other reads or
            // updates.
            loadCurrentRule?.Invoke(query.RecognitionId);
        }
        lock (sourceGate)
        {
            return ReadCore(store, owner, query, token);
        }
    }

    private GameSessionSnapshot ReadCore(
        GameSessionStore store,
        string owner,
        GameSessionQuery query,
        CancellationToken token)
    {
        if (query.Release)
        {
            // The association is dropped before the store read, even if that read throws, so a
            // later query with installations counts as a new association.
            associations.Remove((owner, query.RecognitionId));
            try
            {
                return store.Read(owner, query, token);
            }
            catch (InvalidDataException ex) when (ex.Message == "GAME_SESSION_QUERY_INVALID" &&
                knownProducts.Contains(query.RecognitionId))
            {
                // Only known products get this placeholder; for unknown ids the exception
                // propagates.
                return new GameSessionSnapshot(
                    query.RecognitionId,
                    false,
                    [],
                    [],
                    ["OBSERVATION_RELEASED_NOT_GAME_EXIT"]);
            }
        }
        // Without an application path, an unknown id is answered only if the store already holds
        // an observation for this owner.
        if (query.SpecifiedApplicationPath is null && !knownProducts.Contains(query.RecognitionId))
        {
            if (!store.HasObservation(owner, query.RecognitionId))
            {
                throw new InvalidDataException("GAME_SESSION_QUERY_INVALID");
            }
            return store.Read(owner, query, token);
        }
        // True only when installations are supplied (even an empty list), at least one root is
        // given and no association exists yet; repeating the same query yields false unless
        // RefreshCatalogInstallations is set.
        var requestedAssociationChanged = query.CatalogInstallations is not null &&
            query.InstallationRoots.Count > 0 &&
            !associations.ContainsKey((owner, query.RecognitionId));
        var refreshAssociation = query.RefreshCatalogInstallations || requestedAssociationChanged;
        if (refreshAssociation || sourceChanged)
        {
            // Without a full catalog, or with a specified path, nothing is rebuilt and
            // sourceChanged stays set.
            if (source.FullCatalog is not null && query.SpecifiedApplicationPath is null)
            {
                if (!knownProducts.Contains(query.RecognitionId))
                {
                    throw new InvalidDataException("GAME_SESSION_QUERY_INVALID");
                }
                // Roots are normalized and deduplicated case-insensitively; evidence whose
                // normalized root is not among them is dropped.
                var roots = query.InstallationRoots.Select(DiscoveryPath.Normalize).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                var evidence = (query.CatalogInstallations ?? [])
                    .Select(i => i with { Root = DiscoveryPath.Normalize(i.Root) })
                    .Where(i => roots.Contains(i.Root, StringComparer.OrdinalIgnoreCase)).ToArray();
                // Work on a copy so the live associations stay untouched if resolution throws or
                // is cancelled.
                var next = new Dictionary<(string Owner, string Recognition), Association>(associations);
                // A pass triggered only by sourceChanged keeps an existing association rather than
                // overwriting it.
                if (refreshAssociation || !next.ContainsKey((owner, query.RecognitionId)))
                {
                    next[(owner, query.RecognitionId)] = new(
                        roots,
                        evidence,
                        query.ExplicitInstallationAssociation,
                        query.AssociationComplete);
                }

                // Evidence from every owner's association is merged, so one resolution covers all
                // owners; duplicate entries are removed first.
                var hints = next.Values.SelectMany(a => a.Evidence).Distinct().Select(i =>
                    new InstalledGameHint(i.SourceId, i.Root, i.Source, i.SourceId)
                    {
                        StoreNamespace = i.StoreNamespace,
                        PackageFullName = i.PackageFullName,
                        LaunchExecutable = i.LaunchExecutable,
                        LaunchArguments = i.LaunchArguments,
                    }).ToArray();
                // Only explicit associations become manual installations, one per root.
                var manual = next.Where(p => p.Value.Explicit)
                    .SelectMany(p => p.Value.Roots.Select(root => new ManualGameInstallation(p.Key.Recognition, root))).ToArray();
                // The report is marked incomplete if any association is incomplete.
                var discoveryReport = new DiscoveryReport(hints, next.Values.Any(a => !a.Complete), false, [], hints.Length, 0, 0, TimeSpan.Zero);
                // The session authority must observe the exact resolution snapshot
                // published to callers.  A second inspection could switch between
                // 32/64-bit evidence and make a valid release disagree with the
                // observation, then fail without changing catalog or operating state.
                var resolution = RecognitionCatalogPipeline.ResolveInstallations(
                    source, discoveryReport, files, manual, executableInspector: inspector, windowsBitness: windowsBitness, cancellationToken: token);
                // Last caller cancellation has won before this point. Once the
                // catalog store is committed, the rest of this synchronous block
                // must publish every generation-derived cache coherently.
                token.ThrowIfCancellationRequested();
                store.UpdateCatalog(resolution.Catalog, token);
                sourceChanged = false;
                associations.Clear();
                // Local caches are replaced only after the store accepted the new catalog.
                foreach (var pair in next) associations.Add(pair.Key, pair.Value);
                diagnostics.Clear();
                var fullResolution = resolution.FullResolution;
                // Each recognition id gets its own missing signals plus all resolution-wide
                // diagnostics, deduplicated ordinally.
                if (fullResolution is not null)
                    foreach (var group in fullResolution.Capabilities.GroupBy(c => c.RecognitionId, StringComparer.Ordinal))
                        diagnostics[group.Key] = group.SelectMany(c => c.MissingSignals).Concat(fullResolution.Diagnostics)
                            .Distinct(StringComparer.Ordinal).ToArray();
            }
        }
        try
        {
            return store.Read(owner, query, token);
        }
        catch (InvalidDataException ex) when (ex.Message == "GAME_SESSION_QUERY_INVALID" && source.FullCatalog is not null &&
            knownProducts.Contains(query.RecognitionId))
        {
            // Falls back to RECOGNITION_RUNTIME_EVIDENCE_UNAVAILABLE when no diagnostics were
            // cached for this id.
            var unresolved = diagnostics.GetValueOrDefault(query.RecognitionId) ?? [];
            return new GameSessionSnapshot(
                query.RecognitionId,
                false,
                [],
                [],
                unresolved.Count == 0 ? ["RECOGNITION_RUNTIME_EVIDENCE_UNAVAILABLE"] : unresolved);
        }
    }

    internal void ReleaseOwner(string owner)
    {
        lock (sourceGate)
        {
            // Keys are copied first because removing while enumerating the dictionary would throw;
            // the store's catalog is not re-resolved here.
            foreach (var key in associations.Keys.Where(k => k.Owner == owner).ToArray())
            {
                associations.Remove(key);
            }
        }
    }

    /// <summary>
    /// Normalized roots, filtered evidence, whether the roots become manual installations, and
    /// whether discovery was complete.
    /// </summary>
    private sealed record Association(
        string[] Roots,
        GameSessionInstallationEvidence[] Evidence,
        bool Explicit,
        bool Complete);

}
