/*
 * Builds an index of found game installations and matches executable image paths against it. Build
 * joins game identity definitions with discovery hints and manual entries, by store identity and
 * by pre-resolved roots. It yields installations keyed by a hash of game id and root, plus sorted
 * diagnostics and a partial flag. The private constructor groups each installation's executable
 * rules into lookup tables: full paths, file names that must lie under the root, and gameplay file
 * names mapped to game ids. GameRuleCatalog projects a rule catalog result into lookups, reusing
 * precomputed current rules when they refer to the same definition list.
 */
namespace DorroTia.Client.Product.Recognition;

using DorroTia.Client.Product.Discovery;

/// <summary>Independent canonical installation index.</summary>
public sealed class GameInstallationIndex
{
    /// <summary>
    /// Exact-relative-path rules keyed by full image path, case-insensitive; one path can hold
    /// several matches when installations share a root.
    /// </summary>
    private readonly Dictionary<string, GameImageMatch[]> paths;
    /// <summary>
    /// Descendant-name rules keyed by file name only; MatchImage still checks that the observed
    /// path lies under the installation root.
    /// </summary>
    private readonly Dictionary<string, GameImageMatch[]> scopedNames;
    /// <summary>
    /// Maps a file name to the distinct game ids whose Gameplay-role rules use that name.
    /// </summary>
    private readonly Dictionary<string, string[]> gameplayNames;
    /// <summary>
    /// File names from every rule, whatever its role or match mode.
    /// </summary>
    private readonly HashSet<string> names;
    public IReadOnlyList<GameInstallation> Installations { get; }
    private GameInstallationIndex(IEnumerable<GameInstallation> installations)
    {
        // Ordinal sort by InstallationId keeps the order stable whatever order the installations
        // arrive in.
        Installations = Array.AsReadOnly(installations.OrderBy(static x => x.InstallationId, StringComparer.Ordinal).ToArray());
        // One match per (installation, rule) pair, with the image path built from the root and the
        // rule's relative path; the user-specified flag is the same one Build passes to Normalize.
        var matches = Installations.SelectMany(static i => i.Executables.Select(r => new GameImageMatch(i, r, DiscoveryPath.Child(i.Root, r.RelativePath, i.IdentityKind == GameIdentityKind.UserSpecifiedApplication)))).ToArray();
        paths = matches.Where(static x => x.Rule.PathMatch == GameExecutablePathMatch.ExactRelativePath).GroupBy(static x => x.ImagePath, StringComparer.OrdinalIgnoreCase).ToDictionary(static g => g.Key, static g => g.ToArray(), StringComparer.OrdinalIgnoreCase);
        scopedNames = matches.Where(static x => x.Rule.PathMatch == GameExecutablePathMatch.InstallationDescendantName).GroupBy(static x => DiscoveryPath.Name(x.ImagePath), StringComparer.OrdinalIgnoreCase).ToDictionary(static g => g.Key, static g => g.ToArray(), StringComparer.OrdinalIgnoreCase);
        names = matches.Select(static m => DiscoveryPath.Name(m.ImagePath)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        gameplayNames = matches.Where(static m => m.Rule.Role == GameProcessRole.Gameplay).GroupBy(static m => DiscoveryPath.Name(m.ImagePath), StringComparer.OrdinalIgnoreCase).ToDictionary(static g => g.Key, static g => g.Select(static m => m.Installation.GameId).Distinct(StringComparer.Ordinal).ToArray(), StringComparer.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Case-insensitive file-name prefilter; true does not mean MatchImage will find a match.
    /// </summary>
    public bool IsCandidateName(string name) => names.Contains(name);
    /// <summary>
    /// Unknown names give an empty list rather than null.
    /// </summary>
    public IReadOnlyList<string> PossibleGameplayIds(string name) => gameplayNames.TryGetValue(name, out var ids) ? Array.AsReadOnly(ids) : Array.Empty<string>();
    public IReadOnlyList<GameImageMatch> MatchImage(string imagePath)
    {
        try
        {
            // Normalizing first makes the lookup compare like with like against the paths built in
            // the constructor; an invalid path throws InvalidDataException and yields an empty
            // result.
            var normalized = DiscoveryPath.Normalize(imagePath);
            var results = new List<GameImageMatch>();
            if (paths.TryGetValue(normalized, out var exact)) results.AddRange(exact);
            // A scoped match's stored path is root plus name, so it is replaced by the actual
            // observed path.
            if (scopedNames.TryGetValue(DiscoveryPath.Name(normalized), out var scoped)) results.AddRange(scoped.Where(m => DiscoveryPath.Within(m.Installation.Root, normalized)).Select(m => m with { ImagePath = normalized }));
            // Exact matches are added first, so when an installation matches both ways with the
            // same role and ancestor flag, the exact entry is the one kept.
            return results.DistinctBy(static m => (m.Installation.InstallationId, m.Rule.Role, m.Rule.RequiresGameplayAncestor)).ToArray();
        }
        catch (InvalidDataException) { return Array.Empty<GameImageMatch>(); }
    }
    /// <summary>
    /// Cancellation is checked per definition, per hint and per manual entry.
    /// </summary>
    public static GameInstallationBuildResult Build(IEnumerable<GameIdentityDefinition> definitions, DiscoveryReport discovery, IEnumerable<ManualGameInstallation>? manual = null, CancellationToken cancellationToken = default)
    {
        var byId = new Dictionary<string, GameIdentityDefinition>(StringComparer.Ordinal);
        var storeIds = new Dictionary<StoreGameIdentity, List<string>>();
        var resolved = new Dictionary<StoreGameIdentity, List<(GameIdentityDefinition Game, string Root)>>();
        foreach (var definition in definitions)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var executables = definition.Executables.ToArray();
            var installations = definition.ResolvedInstallations?.Select(i =>
            {
                // Resolved roots use the same normalization flag as Add, so the root equality
                // checks in Add compare equally normalized strings.
                var root = DiscoveryPath.Normalize(i.Root, definition.IdentityKind == GameIdentityKind.UserSpecifiedApplication);
                var roleRules = i.Executables.ToArray();
                return new GameResolvedInstallation(root, Array.AsReadOnly(i.Associations.ToArray()), Array.AsReadOnly(roleRules));
            }).ToArray();
            // Collections are copied into read-only arrays.
            var normalized = definition with { Stores = Array.AsReadOnly(definition.Stores.ToArray()), Executables = Array.AsReadOnly(executables), ResolvedInstallations = installations is null ? null : Array.AsReadOnly(installations) };
            // A later definition with the same GameId replaces the earlier one in this map.
            byId[normalized.GameId] = normalized;
            foreach (var install in normalized.ResolvedInstallations ?? Array.Empty<GameResolvedInstallation>())
                foreach (var association in install.Associations)
                {
                    // Maps each associated store identity to every (game, resolved root) pair that
                    // claims it.
                    if (!resolved.TryGetValue(association, out var games)) resolved[association] = games = new List<(GameIdentityDefinition, string)>();
                    games.Add((normalized, install.Root));
                }
            foreach (var identity in normalized.Stores)
            {
                // One store identity may be claimed by several games; all of them receive the
                // hint.
                if (!storeIds.TryGetValue(identity, out var ids)) storeIds[identity] = ids = new List<string>();
                ids.Add(normalized.GameId);
            }
        }
        var items = new Dictionary<string, (GameIdentityDefinition Game, string Root, HashSet<StoreGameIdentity> Stores, IReadOnlyList<GameExecutableRule> Rules)>();
        var diagnostics = discovery.Diagnostics.ToHashSet(StringComparer.Ordinal);
        foreach (var hint in discovery.Items)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var identity = new StoreGameIdentity(hint.Source, hint.SourceId, hint.StoreNamespace);
            // An invalid hint path is recorded as a diagnostic and the remaining hints are still
            // processed.
            try
            {
                // Games claiming the identity take the hint root as given; Add normalizes it.
                if (storeIds.TryGetValue(identity, out var ids)) foreach (var id in ids) Add(byId[id], hint.Root, identity);
                if (resolved.TryGetValue(identity, out var installs))
                {
                    // A resolved association counts only when the hint's root equals the resolved
                    // root, ignoring case.
                    var root = DiscoveryPath.Normalize(hint.Root);
                    foreach (var install in installs.Where(r => r.Root.Equals(root, StringComparison.OrdinalIgnoreCase))) Add(install.Game, root, identity);
                }
            }
            catch (InvalidDataException) { diagnostics.Add("INSTALLATION_PATH_INVALID"); }
        }
        foreach (var game in manual ?? Array.Empty<ManualGameInstallation>())
        {
            cancellationToken.ThrowIfCancellationRequested();
            // An unknown manual game id aborts the whole build instead of becoming a diagnostic.
            if (!byId.TryGetValue(game.GameId, out var definition)) throw new ArgumentException("MANUAL_GAME_UNKNOWN");
            Add(definition, game.Root, new StoreGameIdentity("Manual", game.GameId, null));
        }
        cancellationToken.ThrowIfCancellationRequested();
        // Stores are ordered by Source, SourceId, then StoreNamespace; the result is marked
        // partial when discovery was partial or canceled, or when any diagnostic exists, including
        // ones carried over from discovery.
        return new(new(items.Select(static i => new GameInstallation(i.Key, i.Value.Game.GameId, i.Value.Root, i.Value.Game.RuleVersion, Array.AsReadOnly(i.Value.Stores.OrderBy(static s => s.Source, StringComparer.Ordinal).ThenBy(static s => s.SourceId, StringComparer.Ordinal).ThenBy(static s => s.StoreNamespace, StringComparer.Ordinal).ToArray()), i.Value.Rules) { IdentityKind = i.Value.Game.IdentityKind })), discovery.Partial || discovery.Canceled || diagnostics.Count > 0, Array.AsReadOnly(diagnostics.Order(StringComparer.Ordinal).ToArray()));
        // Records one (game, root) installation, merging every source that leads to the same key.
        void Add(GameIdentityDefinition game, string rawRoot, StoreGameIdentity source)
        {
            var root = DiscoveryPath.Normalize(rawRoot, game.IdentityKind == GameIdentityKind.UserSpecifiedApplication);
            // SingleOrDefault throws if two resolved installations share this root, ignoring case.
            var resolvedInstallation = game.ResolvedInstallations?.SingleOrDefault(i => i.Root.Equals(root, StringComparison.OrdinalIgnoreCase));
            // A definition with resolved installations accepts only those roots; any other root is
            // skipped with a diagnostic.
            if (game.ResolvedInstallations is not null && resolvedInstallation is null) { diagnostics.Add("RESOLVED_INSTALLATION_REFRESH_REQUIRED"); return; }
            // Key hashes the game id, a NUL separator and the uppercased root: game "g1" with root
            // "c:\Games\X" hashes "g1\0C:\GAMES\X" into 64 hex characters, so root case never
            // splits an installation.
            var key = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"{game.GameId}\0{root.ToUpperInvariant()}")));
            // The first source for a key fixes the rules; later sources for that key only add
            // store identities.
            if (!items.TryGetValue(key, out var current)) items[key] = current = (game, root, new(), resolvedInstallation?.Executables ?? game.Executables);
            // All resolved associations join the stores, including ones that discovery did not
            // report.
            if (resolvedInstallation is not null) current.Stores.UnionWith(resolvedInstallation.Associations);
            current.Stores.Add(source);
        }
    }
}

/// <summary>
/// Each projection reuses CurrentRules only when its definition list is the same instance as the
/// catalog's, otherwise recomputes from the catalog.
/// </summary>
public static class GameRuleCatalog
{
    /// <summary>Package families advertised by the active catalog, or a fixed empty fallback.</summary>
    public static IReadOnlyList<string> PackageFamilies(IndependentRecognitionCatalogResult catalog)
        => catalog.CurrentRules?.PackageFamilies
           ?? catalog.FullCatalog?.Products.SelectMany(static p => p.PackageFamilies).Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
           ?? Array.Empty<string>();
    /// <summary>Product vocabulary.</summary>
    public static IReadOnlySet<string> KnownProductIds(IndependentRecognitionCatalogResult catalog)
        => catalog.CurrentRules?.KnownProducts
           ?? catalog.Products.Select(static p => p.RecognitionId).Concat(catalog.Definitions.Select(static d => d.GameId)).ToHashSet(StringComparer.Ordinal);
    /// <summary>Definition lookup projection.</summary>
    public static IReadOnlyDictionary<string, GameIdentityDefinition> DefinitionsById(IndependentRecognitionCatalogResult catalog)
        => catalog.CurrentRules is { } current && ReferenceEquals(current.DefinitionList, catalog.Definitions)
            ? current.Definitions
            : new System.Collections.ObjectModel.ReadOnlyDictionary<string, GameIdentityDefinition>(catalog.Definitions.ToDictionary(static d => d.GameId, StringComparer.Ordinal));
    /// <summary>Changed current ids, or null when no exact incremental diff is available.</summary>
    public static IReadOnlyList<string>? ChangedDefinitionIds(IndependentRecognitionCatalogResult catalog, IReadOnlyDictionary<string, GameIdentityDefinition>? previous)
        => catalog.CurrentRules is { } current && ReferenceEquals(current.DefinitionList, catalog.Definitions) && ReferenceEquals(current.PreviousDefinitions, previous)
            ? current.ChangedDefinitionIds
            : null;
    /// <summary>Store identity ownership conflict of the current rules.</summary>
    public static bool HasCurrentStoreIdentityConflict(IndependentRecognitionCatalogResult catalog)
        => catalog.CurrentRules is { } current && ReferenceEquals(current.DefinitionList, catalog.Definitions) && current.HasStoreIdentityConflict;

    /// <summary>
    /// Without an available game list, projects an empty index and no documents.
    /// </summary>
    public static IndependentRecognitionCatalogResult From(DorroTia.Rules.Core.IGameRuleStore store)
        => store.GameListAvailable
            ? From(store.Index, store.LoadedDocuments)
            : From(new DorroTia.Rules.Core.GameRuleIndex(), Array.Empty<DorroTia.Rules.Core.GameRuleDocument>());
    /// <summary>
    /// The projection object is built and only its Current result is returned.
    /// </summary>
    public static IndependentRecognitionCatalogResult From(DorroTia.Rules.Core.GameRuleIndex index, IReadOnlyList<DorroTia.Rules.Core.GameRuleDocument> currentDocuments)
        => new GameRuleCatalogProjection(index, currentDocuments).Current;
}
