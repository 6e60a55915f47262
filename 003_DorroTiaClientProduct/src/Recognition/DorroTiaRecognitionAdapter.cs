/*
 * Wraps a recognition catalog result and answers questions about legacy game ids: which product
 * ids and definitions they resolve to, whether discovery covered them, and which installations and
 * running processes belong to them. The constructor either reuses the lookups of the CurrentRules
 * snapshot, when that snapshot describes the very same definition list and bindings, or builds its
 * own definition map and store-to-owner map. Most queries start from ProductIds and
 * DefinitionsForLegacy. They then use StoresForProduct and Owners to tell the selected product's
 * store entries and roots apart from those claimed by other products. MatchInstalled combines
 * DiscoveryRuleMatcher output with its own file probes done by FindGameplayFiles, and MatchRuntime
 * checks process images against a GameInstallationIndex. All fields are assigned only in the
 * constructor, and WithInstallations returns a new adapter instead of changing this one.
 */
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using DorroTia.Client.Contracts;
using DorroTia.Client.Product.Discovery;
using DorroTia.Rules.Core;

namespace DorroTia.Client.Product.Recognition;

/// <summary>
/// Holds no mutable state after construction, so one instance can answer any number of queries over
/// the same catalog.
/// </summary>
public sealed class DorroTiaRecognitionAdapter
{
    public IndependentRecognitionCatalogResult Catalog => catalog;
    /// <summary>
    /// Either the source unchanged (snapshot path) or a copy whose definitions and bindings are
    /// rebuilt as read-only collections.
    /// </summary>
    readonly IndependentRecognitionCatalogResult catalog;
    /// <summary>
    /// Keyed by GameId with ordinal comparison; in the rebuild path ToDictionary throws if two
    /// definitions share a GameId.
    /// </summary>
    readonly IReadOnlyDictionary<string, GameIdentityDefinition> definitions;
    readonly IReadOnlySet<string> reviewed;
    /// <summary>
    /// A store identity may map to several product ids; a store with more than one owner is what
    /// marks hints and roots as contested elsewhere.
    /// </summary>
    readonly IReadOnlyDictionary<StoreGameIdentity, ImmutableHashSet<string>> storeOwners;

    public DorroTiaRecognitionAdapter(IndependentRecognitionCatalogResult source)
    {
        // The snapshot lookups are reused only when its DefinitionList and Bindings are the same
        // object references as the source's, so they cannot describe different data.
        if (source.CurrentRules is { } snapshot
            && ReferenceEquals(snapshot.DefinitionList, source.Definitions)
            && ReferenceEquals(snapshot.Bindings, source.LegacyGameBindings))
        {
            definitions = snapshot.Definitions;
            reviewed = snapshot.ReviewedIds;
            storeOwners = snapshot.StoreOwners;
            catalog = source;
            return;
        }
        // ToArray copies each definition's store and executable lists, so the adapter's
        // definitions do not change if the source's lists are later modified.
        definitions = source.Definitions.Select(d => d with
        {
            Stores = Array.AsReadOnly(d.Stores.ToArray()),
            Executables = Array.AsReadOnly(d.Executables.ToArray())
        }).ToDictionary(d => d.GameId, StringComparer.Ordinal);
        // Each definition contributes its declared stores plus the associations of its resolved
        // installations, deduplicated per definition; two definitions listing the same store
        // identity give that key a two-element owner set.
        storeOwners = ImmutableDictionary.ToImmutableDictionary(
            definitions.Values.SelectMany(d => d.Stores
                .Concat(d.ResolvedInstallations?.SelectMany(i => i.Associations) ?? Array.Empty<StoreGameIdentity>())
                .Distinct().Select(s => (Store: s, Id: d.GameId)))
                .GroupBy(x => x.Store),
            g => g.Key,
            g => ImmutableHashSet.ToImmutableHashSet(g.Select(x => x.Id), StringComparer.Ordinal));
        // Even when the fast path was refused, reviewed ids still come from the snapshot if one
        // exists; only without a snapshot are the legacy ids copied into an ordinal set.
        reviewed = source.CurrentRules?.ReviewedIds
            ?? source.ReviewedLegacyIds.ToHashSet(StringComparer.Ordinal);
        // The stored catalog carries the rebuilt definitions and either the snapshot's bindings,
        // when they are the same reference, or an ordinal read-only copy.
        catalog = source with
        {
            Definitions = Array.AsReadOnly(definitions.Values.ToArray()),
            LegacyGameBindings = source.CurrentRules is { } rules && ReferenceEquals(rules.Bindings, source.LegacyGameBindings)
                ? rules.Bindings
                : new ReadOnlyDictionary<string, string>(source.LegacyGameBindings.ToDictionary(
                    p => p.Key,
                    p => p.Value,
                    StringComparer.Ordinal))
        };
    }

    /// <summary>
    /// A legacy id counts as reviewed if it is listed as reviewed or has any binding at all.
    /// </summary>
    public bool IsReviewed(string legacyId) => reviewed.Contains(legacyId) || catalog.LegacyGameBindings.ContainsKey(legacyId);

    /// <summary>
    /// Resolution happens in the pipeline against the current catalog; wrapping the result in a new
    /// adapter re-runs the constructor so its lookups match the resolved data.
    /// </summary>
    public DorroTiaRecognitionAdapter WithInstallations(DiscoveryReport discovery, IDiscoveryFileSystem files, IEnumerable<ManualGameInstallation>? manual = null, IReadOnlyList<FullObservedProcessImage>? observed = null, IFullCatalogExecutableInspector? executableInspector = null, int? windowsBitness = null, CancellationToken token = default)
    {
        var resolved = RecognitionCatalogPipeline.ResolveInstallations(catalog, discovery, files, manual, observed, executableInspector, windowsBitness, token);
        return new DorroTiaRecognitionAdapter(resolved.Catalog);
    }

    /// <summary>
    /// False when the id maps to no product or only to products that have no definition here.
    /// </summary>
    public bool HasDefinition(string legacyId) => DefinitionsForLegacy(legacyId).Count > 0;

    public GameIdentityDefinition? ProductDefinition(string recognitionId) =>
        definitions.GetValueOrDefault(recognitionId);

    /// <summary>
    /// Reads the binding only; an id that is itself a product id but has no binding yields null.
    /// </summary>
    public string? ProductId(string legacyId) => catalog.LegacyGameBindings.GetValueOrDefault(legacyId);

    /// <summary>
    /// Null both when the legacy id is unbound and when it is bound to an id missing from the
    /// definitions.
    /// </summary>
    public GameIdentityDefinition? Definition(string legacyId) => catalog.LegacyGameBindings.TryGetValue(legacyId, out var id)
        ? definitions.GetValueOrDefault(id) : null;

    /// <summary>
    /// Yields at most one id: a binding wins; otherwise the legacy id itself is used if it names a
    /// definition or a known snapshot product; otherwise the result is empty.
    /// </summary>
    public IReadOnlyList<string> ProductIds(string legacyId) => catalog.LegacyGameBindings.TryGetValue(legacyId, out var id)
        ? Array.AsReadOnly(new[] { id })
        : definitions.ContainsKey(legacyId) || catalog.CurrentRules?.KnownProducts.Contains(legacyId) == true
            ? Array.AsReadOnly(new[] { legacyId })
            : Array.Empty<string>();

    /// <summary>
    /// Drops product ids without a definition; a snapshot-known product with no definition gives an
    /// empty list here although ProductIds returned it.
    /// </summary>
    public IReadOnlyList<GameIdentityDefinition> DefinitionsForLegacy(string legacyId) => ProductIds(legacyId)
        .Where(definitions.ContainsKey).Select(id => definitions[id]).ToArray().AsReadOnly();

    /// <summary>
    /// With exactly one product, discovery failures are narrowed to those that concern that
    /// product's stores; otherwise the whole report decides. Canceled or still partial means
    /// incomplete.
    /// </summary>
    public bool InstallationDiscoveryComplete(string legacyId, DiscoveryReport discovery)
    {
        var ids = ProductIds(legacyId);
        var scoped = ids.Count == 1 ? StoreCompleteness(StoresForProduct(ids[0]).ToArray(), discovery) : discovery;
        return !scoped.Canceled && !scoped.Partial;
    }

    /// <summary>
    /// Returns roots for exactly one product; with zero product ids the result is empty, even when
    /// a manual root is given.
    /// </summary>
    public IReadOnlyList<ProcessRecognitionInstallation> NetworkInstallations(
        string legacyId,
        DiscoveryReport discovery,
        string? manualRoot = null)
    {
        var ids = ProductIds(legacyId);
        if (ids.Count != 1)
        {
            return [];
        }
        var hints = new List<(InstalledGameHint Hint, string Root)>();
        // Hint roots are normalized once here and reused by both the store filter and the
        // ownership check below.
        foreach (var hint in discovery.Items)
        {
            try
            {
                // Normalize throws InvalidDataException on a malformed root, which only drops that
                // hint.
                hints.Add((hint, DiscoveryPath.Normalize(hint.Root)));
            }
            catch (InvalidDataException)
            {
                // A malformed store hint must not hide the manual candidate.
            }
        }

        // The case-insensitive set folds roots that differ only in letter case into one entry.
        var roots = hints.Where(h => IsSelectedStore(legacyId, h.Hint))
            .Select(h => h.Root).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (manualRoot is not null)
        {
            // Unlike the hints, the manual root is normalized outside any try, so a malformed
            // manual root throws to the caller.
            roots.Add(DiscoveryPath.Normalize(manualRoot));
        }
        var product = ids[0];
        // A root is dropped when DiscoveryPath.Within relates it to some hint root whose store has
        // any owner other than the product, even if the product also owns that store.
        return roots.Where(root => !hints.Any(h =>
                DiscoveryPath.Within(root, h.Root)
                && Owners(new StoreGameIdentity(h.Hint.Source, h.Hint.SourceId, h.Hint.StoreNamespace))
                    .Any(id => id != product)))
            .Select(root => new ProcessRecognitionInstallation(product, root))
            .ToArray();
    }

    /// <summary>
    /// Matches a process candidate against installed games, returning verified root suggestions
    /// with merged partial, canceled, diagnostic and path-check results.
    /// </summary>
    public RuleDiscoveryReport MatchInstalled(
        ProcessGameCandidate candidate,
        DiscoveryReport discovery,
        IDiscoveryFileSystem files,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // A canceled discovery yields an empty report flagged both partial and canceled, keeping
        // the discovery diagnostics.
        if (discovery.Canceled)
        {
            return new([], true, true, discovery.Diagnostics, 0);
        }
        var selectedDefinitions = DefinitionsForLegacy(candidate.GameId);
        // Computed up front because any related product without a definition later forces the
        // result to be partial.
        var relatedIds = RelatedProductIds(candidate.GameId, discovery);
        var rules = selectedDefinitions.SelectMany(d => d.Executables).ToArray();
        var targetRoots = TargetInstallationRoots(candidate.GameId, discovery);
        // Ordinal set used by Competing to decide whether an owner lies outside the selected
        // products.
        var selectedIds = ProductIds(candidate.GameId).ToHashSet(StringComparer.Ordinal);
        // A hint competes when it is not from a selected store, its root is not a target root, and
        // its store has some owner outside the selected ids; a malformed root counts as not
        // competing and stays in the matcher's input.
        bool Competing(InstalledGameHint h)
        {
            if (IsSelectedStore(candidate.GameId, h))
            {
                return false;
            }
            try
            {
                return !targetRoots.Contains(DiscoveryPath.Normalize(h.Root)) && Owners(
                        new StoreGameIdentity(h.Source, h.SourceId, h.StoreNamespace))
                    .Any(id => !selectedIds.Contains(id));
            }
            catch (InvalidDataException)
            {
                return false;
            }
        }
        // With no selected ids, every hint goes to the matcher unfiltered.
        var uncontestedItems = selectedIds.Count == 0
            ? discovery.Items
            : discovery.Items.Where(h => !Competing(h)).ToArray();
        // A candidate without discovery hints gets an empty, complete report and the matcher is
        // not called.
        var result = candidate.DiscoveryHints is null
            ? new RuleDiscoveryReport([], false, false, [], 0)
            : DiscoveryRuleMatcher.Match(candidate, uncontestedItems, files, token, null,
                rules.Length == 0 ? null : relative =>
                {
                    var path = DiscoveryPath.Child("C:\\validation", relative);
                    bool Matches(GameExecutableRule r) => r.PathMatch == GameExecutablePathMatch.InstallationDescendantName
                        ? DiscoveryPath.Name(path).Equals(r.RelativePath, StringComparison.OrdinalIgnoreCase)
                        : path.Equals(DiscoveryPath.Child("C:\\validation", r.RelativePath), StringComparison.OrdinalIgnoreCase);
                    // A path is rejected only when it matches a non-playable rule and no playable
                    // rule; a path matching no rule at all passes.
                    return !rules.Any(r => !Playable(r) && Matches(r)) || rules.Any(r => Playable(r) && Matches(r));
                },
                h => targetRoots.Contains(DiscoveryPath.Normalize(h.Root)));
        if (result.Canceled)
        {
            return result;
        }
        // Related products lacking definitions make the result partial with
        // RECOGNITION_RELATED_PRODUCT_UNVERIFIED, but only when a snapshot exists or something was
        // selected.
        if (relatedIds.Any(id => !definitions.ContainsKey(id))
            && (catalog.CurrentRules is not null || selectedDefinitions.Count > 0))
        {
            return result with
            {
                Partial = true,
                Diagnostics = discovery.Diagnostics.Concat(result.Diagnostics)
                    .Append("RECOGNITION_RELATED_PRODUCT_UNVERIFIED").Distinct(StringComparer.Ordinal).ToArray()
            };
        }
        // Without definitions there are no executable rules to probe, so the matcher's report is
        // returned as is.
        if (selectedDefinitions.Count == 0)
        {
            return result;
        }
        // Completeness is narrowed to the selected product's stores before building, so unrelated
        // store failures need not make the index partial.
        var build = GameInstallationIndex.Build(selectedDefinitions, InstalledCompleteness(selectedDefinitions, discovery), cancellationToken: token);
        var associated = build.Index.Installations.Select(i => i.Root).ToHashSet(StringComparer.OrdinalIgnoreCase);
        bool IsAssociatedRoot(string root)
        {
            try
            {
                return associated.Contains(DiscoveryPath.Normalize(root));
            }
            catch (InvalidDataException)
            {
                return false;
            }
        }
        // A hint qualifies only if its root is indexed and its own store identity is among that
        // installation's associations.
        var hintsForKnownAssociations = discovery.Items.Where(h => IsAssociatedRoot(h.Root) &&
                build.Index.Installations.Any(i => i.Root.Equals(DiscoveryPath.Normalize(h.Root), StringComparison.OrdinalIgnoreCase)
                    && i.Associations.Contains(new StoreGameIdentity(h.Source, h.SourceId, h.StoreNamespace)))).ToArray();
        var verified = new List<InstallationRootSuggestion>();
        var partial = build.IsPartial;
        var canceled = discovery.Canceled;
        var paths = 0;
        var diagnostics = discovery.Diagnostics.Concat(build.Diagnostics).ToHashSet(StringComparer.Ordinal);
        // Several hints may share one root; each normalized root is probed once.
        foreach (var hint in hintsForKnownAssociations.DistinctBy(hint => DiscoveryPath.Normalize(hint.Root), StringComparer.OrdinalIgnoreCase))
        {
            var rootProducts = build.Index.Installations
                .Where(i => i.Root.Equals(DiscoveryPath.Normalize(hint.Root), StringComparison.OrdinalIgnoreCase))
                .Select(i => i.GameId).ToHashSet(StringComparer.Ordinal);
            // Other products that own hints at this root and have definitions are passed as
            // competing, so their executables can make a found image ambiguous.
            var hintCandidates = discovery.Items.Where(h => IsAssociatedRoot(h.Root) &&
                DiscoveryPath.Normalize(h.Root).Equals(DiscoveryPath.Normalize(hint.Root), StringComparison.OrdinalIgnoreCase))
                .SelectMany(h => Owners(new StoreGameIdentity(h.Source, h.SourceId, h.StoreNamespace)))
                .Where(id => !rootProducts.Contains(id) && definitions.ContainsKey(id))
                .Distinct(StringComparer.Ordinal)
                .Select(id => definitions[id])
                .ToArray();
            // Only selected definitions indexed at this root are searched, so each root is checked
            // against its own products.
            var locator = FindGameplayFiles(selectedDefinitions.Where(c => rootProducts.Contains(c.GameId)).ToArray(),
                hint.Root, files, token, hintCandidates);
            partial |= locator.Partial;
            canceled |= locator.Canceled;
            paths += locator.PathChecks;
            diagnostics.UnionWith(locator.Diagnostics);
            // An ambiguous image together with a store shared between a competing product and the
            // selected products is reported as a store id conflict.
            if (locator.Diagnostics.Contains("RECOGNITION_IMAGE_AMBIGUOUS")
                && hintCandidates.Any(c => StoresForProduct(c.GameId).Intersect(
                    selectedDefinitions.SelectMany(d => StoresForProduct(d.GameId))).Any()))
            {
                diagnostics.Add("GAME_STORE_ID_CONFLICT");
            }
            // A root becomes a suggestion only after at least one playable file was found in it.
            if (locator.Paths.Count > 0)
            {
                verified.Add(new InstallationRootSuggestion(hint));
            }
        }
        // Snapshot taken before matcher suggestions are appended, so the loop compares only
        // against roots verified by file probes.
        var located = verified.ToArray();
        foreach (var suggestion in result.Suggestions)
        {
            // A suggestion whose registration root, or install root, matches exactly one located
            // root is replaced by that entry; otherwise it is kept and inherits the discovery's
            // partial flag.
            var checkedRoots = located.Where(v => DiscoveryPath.Normalize(v.Installation.Root).Equals(
                DiscoveryPath.Normalize(suggestion.RegistrationRoot ?? suggestion.Installation.Root), StringComparison.OrdinalIgnoreCase)).ToArray();
            verified.Add(checkedRoots.Length == 1 ? checkedRoots[0] : suggestion);
            if (checkedRoots.Length != 1)
            {
                partial |= discovery.Partial;
            }
        }
        // The matcher's partial flag counts only when nothing was located or one of its
        // unavailable roots is a located root.
        partial |= result.Partial && (located.Length == 0 || result.UnavailableRoots.Any(root =>
            located.Any(v => v.Installation.Root.Equals(root, StringComparison.OrdinalIgnoreCase))));
        canceled |= result.Canceled;
        paths += result.PathChecks;
        // The matcher's DISCOVERY_HINTS_UNAVAILABLE code is not carried into the merged
        // diagnostics.
        diagnostics.UnionWith(result.Diagnostics.Where(x => x != "DISCOVERY_HINTS_UNAVAILABLE"));
        return new RuleDiscoveryReport(
            verified.DistinctBy(s => (s.Installation.Source, s.Installation.SourceId, s.Installation.StoreNamespace, DiscoveryPath.Normalize(s.Installation.Root))).ToArray(),
            partial, canceled, diagnostics.Order(StringComparer.Ordinal).ToArray(), paths);
    }

    /// <summary>
    /// Unions the snapshot's indexed stores, the definition's stores and full-catalog metadata
    /// stores, each normalized by StoreKey before deduplication so equal identities collapse.
    /// </summary>
    IEnumerable<StoreGameIdentity> StoresForProduct(string id)
    {
        var snapshot = catalog.CurrentRules;
        var indexed = snapshot?.IndexedStores.GetValueOrDefault(id) ?? ImmutableArray<StoreGameIdentity>.Empty;
        return indexed.Concat(definitions.GetValueOrDefault(id)?.Stores ?? [])
            .Concat(ProductMetadata(id)?.Stores ?? [])
            .Select(CurrentRuleCatalogSnapshot.StoreKey).Distinct();
    }

    /// <summary>
    /// Unknown stores yield an empty sequence; owners found in both the snapshot and the local map
    /// appear once.
    /// </summary>
    IEnumerable<string> Owners(StoreGameIdentity store) =>
        (catalog.CurrentRules?.IndexedOwners(store) ?? Array.Empty<string>())
        .Concat(storeOwners.GetValueOrDefault(store) ?? ImmutableHashSet.Create<string>())
        .Distinct(StringComparer.Ordinal);

    /// <summary>
    /// A null namespace on either side acts as a wildcard: null against "x" matches, "a" against
    /// "b" does not; Source and SourceId must always be equal.
    /// </summary>
    static bool StoreMatches(StoreGameIdentity declared, StoreGameIdentity actual) =>
        declared.Source == actual.Source
        && declared.SourceId == actual.SourceId
        && (declared.StoreNamespace is null || actual.StoreNamespace is null
            || declared.StoreNamespace == actual.StoreNamespace);

    /// <summary>
    /// The hint's identity goes through StoreKey so it compares on the same footing as the
    /// product's normalized stores.
    /// </summary>
    internal bool IsSelectedStore(string legacyId, InstalledGameHint hint) =>
        ProductIds(legacyId).SelectMany(StoresForProduct)
            .Any(s => StoreMatches(s, CurrentRuleCatalogSnapshot.StoreKey(new(hint.Source, hint.SourceId, hint.StoreNamespace))));

    /// <summary>
    /// Collects normalized roots that belong to the legacy id's products: resolved installation
    /// roots plus roots of discovery hints that match by store or by install-hint folder name.
    /// </summary>
    internal HashSet<string> TargetInstallationRoots(string legacyId, DiscoveryReport discovery,
        int? windowsBitness = null)
    {
        var ids = ProductIds(legacyId);
        var stores = ids.SelectMany(StoresForProduct).ToArray();
        // Bitness is filled in only on Windows; elsewhere it stays null unless the caller passed
        // one.
        if (OperatingSystem.IsWindows())
        {
            windowsBitness ??= Environment.Is64BitOperatingSystem ? 64 : 32;
        }
        // Install hints are used only for products without a snapshot definition. A hint
        // `\<base>\Game\` becomes "/<base>/Game/", is trimmed to "<base>/Game", loses its
        // seven-character prefix to give "Game", and survives only if that is a single path
        // segment.
        var installHints = ids.Where(id => catalog.CurrentRules?.Definitions.ContainsKey(id) != true)
            .Select(ProductMetadata).OfType<FullRecognitionProduct>()
            .SelectMany(p => p.InstallHints)
            .Select(h => (Hint: h, Expression: h.Expression.Replace('\\', '/').Trim('/')))
            .Select(h => (h.Hint, Expression: h.Expression.StartsWith("<base>/", StringComparison.Ordinal) ? h.Expression[7..] : h.Expression))
            .Where(h => DiscoveryPath.Segment(h.Expression))
            .ToArray();
        // Resolved installations count as targets without needing any discovery hint.
        var targets = ids
            .SelectMany(id => definitions.GetValueOrDefault(id)?.ResolvedInstallations?.Select(i => i.Root) ?? [])
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var hint in discovery.Items)
        {
            try
            {
                var root = DiscoveryPath.Normalize(hint.Root);
                var selectedStore = stores.Any(s =>
                    StoreMatches(s, CurrentRuleCatalogSnapshot.StoreKey(
                        new StoreGameIdentity(hint.Source, hint.SourceId, hint.StoreNamespace)))
                );
                // Non-store sources can only match by folder name: the root's last segment must
                // equal an install-hint expression whose conditions apply to that hint's identity
                // and bitness.
                if (selectedStore || (hint.Source is not ("Steam" or "Epic" or "GOG" or "Microsoft")
                    && installHints.Any(h => h.Expression.Equals(DiscoveryPath.Name(root),
                        StringComparison.OrdinalIgnoreCase)
                        && FullCatalogRecognitionResolver.ConditionsApply(h.Hint.Conditions,
                            [new(hint.Source, hint.SourceId, hint.StoreNamespace)], windowsBitness))))
                {
                    targets.Add(root);
                }
            }
            catch (InvalidDataException)
            {
                // A malformed store hint cannot identify a target installation.
            }
        }
        return targets;
    }

    /// <summary>
    /// Returns the selected product ids plus every owner of any hint whose root is a target root,
    /// sorted ordinally.
    /// </summary>
    public IReadOnlyList<string> RelatedProductIds(string legacyId, DiscoveryReport discovery,
        int? windowsBitness = null)
    {
        var roots = TargetInstallationRoots(legacyId, discovery, windowsBitness);
        var result = ProductIds(legacyId).ToHashSet(StringComparer.Ordinal);
        foreach (var hint in discovery.Items)
        {
            try
            {
                if (roots.Contains(DiscoveryPath.Normalize(hint.Root)))
                {
                    result.UnionWith(
                        Owners(new StoreGameIdentity(hint.Source, hint.SourceId, hint.StoreNamespace))
                    );
                }
            }
            catch (InvalidDataException)
            {
                // A malformed store hint cannot identify a related installation.
            }
        }
        return result.Order(StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Narrows completeness only for a single definition; with zero or several selected definitions
    /// the report is returned unchanged.
    /// </summary>
    DiscoveryReport InstalledCompleteness(IReadOnlyList<GameIdentityDefinition> selected, DiscoveryReport discovery)
    {
        if (selected.Count != 1)
        {
            return discovery;
        }
        var d = selected[0];
        // Declared stores take precedence; full-catalog metadata stores are used only when the
        // definition declares none, and installation associations are always added.
        var stores = (d.Stores.Count > 0 ? d.Stores : ProductMetadata(d.GameId)?.Stores ?? [])
            .Concat(d.ResolvedInstallations?.SelectMany(i => i.Associations) ?? [])
            .Distinct().ToArray();
        // With no stores known there is nothing to scope by, so the report is returned as is.
        return stores.Length == 0 ? discovery : StoreCompleteness(stores, discovery);
    }

    /// <summary>
    /// Leaves the report unchanged when there are no stores, it is canceled, failures are absent,
    /// it is partial without failures, or any diagnostic code has no matching failure.
    /// </summary>
    static DiscoveryReport StoreCompleteness(IReadOnlyList<StoreGameIdentity> stores, DiscoveryReport discovery)
    {
        if (stores.Count == 0 || discovery.Canceled || discovery.Failures is null
            || discovery.Partial && discovery.Failures.Count == 0
            || discovery.Diagnostics.Any(code => !discovery.Failures.Any(f => f.Code == code)))
        {
            return discovery;
        }
        // Keeps failures with no source, a source outside the listed ones, or a match to one of
        // the stores. An empty SourceId matches any id of that source, Microsoft ids ignore case,
        // and a null failure namespace matches any namespace.
        var unresolved = discovery.Failures.Where(failure => failure.Source is null
            || failure.Source is not ("Steam" or "Epic" or "GOG" or "Microsoft" or "Windows 安装登记" or "Windows 快捷方式")
            || stores.Any(store => store.Source == failure.Source
                && (string.IsNullOrEmpty(failure.SourceId) || string.Equals(store.SourceId, failure.SourceId,
                    store.Source == "Microsoft" ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)
                && (failure.StoreNamespace is null || store.StoreNamespace == failure.StoreNamespace)))).ToArray();
        // Partial becomes true only if failures remain, and diagnostics are rebuilt from them; a
        // Steam failure for another app id alone thus leaves a complete report.
        return discovery with
        {
            Partial = unresolved.Length != 0,
            Diagnostics = unresolved.Select(f => f.Code).Distinct(StringComparer.Ordinal).ToArray(),
            Failures = Array.AsReadOnly(unresolved)
        };
    }
    /// <summary>
    /// Looks up full-catalog metadata for a product id; returns null without a full catalog and
    /// scans linearly when no snapshot is present.
    /// </summary>
    internal FullRecognitionProduct? ProductMetadata(string id)
    {
        var fullCatalog = this.catalog.FullCatalog;
        if (fullCatalog is null)
        {
            return null;
        }
        var snapshot = this.catalog.CurrentRules;
        if (snapshot is null)
        {
            return fullCatalog.Products.FirstOrDefault(p => p.ProductId == id);
        }
        // Ids absent from the snapshot's ordering have no metadata here, even if the catalog lists
        // them.
        if (!snapshot.ProductOrder.TryGetValue(id, out var order))
        {
            return null;
        }
        // Lower bound: first product whose catalog position matches or exceeds order.
        int lo = 0, hi = fullCatalog.Products.Count;
        while (lo < hi)
        {
            var mid = lo + ((hi - lo) >> 1);
            if (snapshot.ProductOrder[fullCatalog.Products[mid].ProductId] < order)
            {
                lo = mid + 1;
            }
            else
            {
                hi = mid;
            }
        }
        // Confirms the lower bound actually holds the id, since it may land on a later product or
        // past the end.
        if (lo >= fullCatalog.Products.Count || fullCatalog.Products[lo].ProductId != id)
        {
            return null;
        }
        return fullCatalog.Products[lo];
    }

    /// <summary>
    /// With no definitions the report is empty and complete, carries only the unverified code and
    /// counts zero path checks.
    /// </summary>
    public GameplayFileReport FindGameplayFiles(string legacyId, string root, IDiscoveryFileSystem files, CancellationToken token)
    {
        var selectedDefinitions = DefinitionsForLegacy(legacyId);
        if (selectedDefinitions.Count == 0)
        {
            return new([], false, false, [Unavailable(legacyId)], 0);
        }
        return FindGameplayFiles(selectedDefinitions, root, files, token, []);
    }

    /// <summary>
    /// Probes one root for playable executables of the selected definitions; competing definitions
    /// take part only in matching, so they can make an image ambiguous.
    /// </summary>
    static GameplayFileReport FindGameplayFiles(IReadOnlyList<GameIdentityDefinition> selectedDefinitions,
        string root, IDiscoveryFileSystem files, CancellationToken token,
        IReadOnlyList<GameIdentityDefinition> competing)
    {
        token.ThrowIfCancellationRequested();
        // Runs before the try block, so a malformed root throws InvalidDataException to the
        // caller.
        root = DiscoveryPath.Normalize(root);
        var budget = new DiscoveryBudget(token);
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var canceled = false;
        // Keeps definitions with no resolved installations or with one at this root, one per
        // GameId.
        var eligible = selectedDefinitions.Concat(competing).Where(d =>
                d.ResolvedInstallations?.Any(i => i.Root.Equals(root, StringComparison.OrdinalIgnoreCase)) != false)
            .DistinctBy(d => d.GameId).ToArray();
        // Stores are cleared and each eligible definition gets a manual installation at this root,
        // so the index matches images against this root alone.
        var index = GameInstallationIndex.Build(
            eligible.Select(d => d with { Stores = [] }),
            new DiscoveryReport([], false, false, [], 0, 0, 0L, TimeSpan.Zero), eligible.Select(d =>
                new ManualGameInstallation(d.GameId, root)), token).Index;
        // Paths that are missing or rejected as reparse points or the wrong type are ignored. A
        // path is recorded only when exactly one rule matches and it is playable, so an ambiguous
        // match is noted but never counted.
        void Check(string path)
        {
            bool recognized;
            try
            {
                recognized = files.Exists(path, false, budget);
            }
            catch (InvalidDataException ex) when (ex.Message == "REPARSE_OR_TYPE_REJECTED")
            {
                return;
            }
            if (!recognized)
            {
                return;
            }
            var indexed = index.MatchImage(path);
            if (indexed.Count > 1)
            {
                budget.Note("RECOGNITION_IMAGE_AMBIGUOUS");
            }
            if (indexed.Count == 1 && Playable(indexed[0].Rule))
            {
                paths.Add(path);
            }
        }
        try
        {
            // Exact relative-path rules are probed once each, directly under the root.
            foreach (var rule in selectedDefinitions.SelectMany(d => d.Executables)
                .Where(r => Playable(r) && r.PathMatch == GameExecutablePathMatch.ExactRelativePath)
                .Distinct())
            {
                Check(DiscoveryPath.Child(root, rule.RelativePath));
            }

            // Descendant-name rules are resolved by a breadth-first walk, probing every name in
            // each visited directory.
            var descendantNames = selectedDefinitions.SelectMany(d => d.Executables).Where(r =>
                Playable(r) && r.PathMatch == GameExecutablePathMatch.InstallationDescendantName
            ).Select(r => r.RelativePath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            var pending = new Queue<string>();
            // Without descendant names the walk never starts.
            if (descendantNames.Length != 0)
            {
                pending.Enqueue(root);
            }
            while (pending.TryDequeue(out var directory))
            {
                budget.Check();
                foreach (var name in descendantNames)
                {
                    Check(DiscoveryPath.Child(directory, name));
                }
                foreach (var name in files.EnumerateNames(directory, budget))
                {
                    budget.Check();
                    // Names that are not a single valid segment are skipped before being joined to
                    // the directory.
                    if (!DiscoveryPath.Segment(name))
                    {
                        continue;
                    }
                    var child = DiscoveryPath.Child(directory, name);
                    bool isDirectory;
                    try
                    {
                        isDirectory = files.Exists(child, true, budget);
                    }
                    catch (InvalidDataException ex) when (ex.Message == "REPARSE_OR_TYPE_REJECTED")
                    {
                        // Rejected entries are neither probed nor descended into.
                        continue;
                    }
                    if (isDirectory)
                    {
                        pending.Enqueue(child);
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation or a recoverable error stops the walk but keeps the paths found so far.
            canceled = true;
            budget.Note("CANCELED");
        }
        catch (Exception ex) when (InstalledGameDiscovery.Recoverable(ex))
        {
            budget.Note("ROOT_UNAVAILABLE");
        }
        // Sorted case-insensitively so results are stable.
        return new(paths.Order(StringComparer.OrdinalIgnoreCase).ToArray(), budget.Partial, canceled, budget.Diagnostics, budget.PathChecks);
    }

    /// <summary>
    /// Splits running processes into those confirmed against indexed installations and those kept
    /// only because their image is complete, and reports whether the match is trustworthy.
    /// </summary>
    public RuntimeRecognitionReport MatchRuntime(string legacyId, IReadOnlyList<ProcessGameInstance> candidates,
        DiscoveryReport discovery, string? explicitlyChosenRoot = null, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        // Candidates with a complete image are always returned, whether or not they are confirmed.
        var complete = candidates.Where(c => c.Basis.HasFlag(ProcessCandidateBasis.CompleteImage)).ToArray();
        var selectedDefinitions = DefinitionsForLegacy(legacyId);
        if (selectedDefinitions.Count == 0)
        {
            // Without definitions nothing can be confirmed, so complete candidates are returned
            // and the report is marked not trustworthy.
            return new(complete, false, [Unavailable(legacyId), "LEGACY_CANDIDATES_RETAINED"]);
        }
        var build = GameInstallationIndex.Build(selectedDefinitions, discovery, cancellationToken: token);
        // An explicit root adds manual installations there for products already indexed at it, or
        // for the sole product when none are; an empty scope adds nothing.
        if (explicitlyChosenRoot is not null)
        {
            var root = DiscoveryPath.Normalize(explicitlyChosenRoot);
            var associatedProducts = build.Index.Installations.Where(i => i.Root.Equals(root, StringComparison.OrdinalIgnoreCase))
                .Select(i => i.GameId).ToHashSet(StringComparer.Ordinal);
            var scoped = (associatedProducts.Count != 0 ? selectedDefinitions.Where(d => associatedProducts.Contains(d.GameId))
                : ProductIds(legacyId).Count == 1 ? selectedDefinitions : Array.Empty<GameIdentityDefinition>()).ToArray();
            build = GameInstallationIndex.Build(selectedDefinitions, discovery, scoped.Select(d => new ManualGameInstallation(d.GameId, root)), token);
        }
        // No installations at all means nothing can be confirmed.
        if (build.Index.Installations.Count == 0)
        {
            return new(complete, false, ProductIds(legacyId).Count > 1
                ? ["RECOGNITION_INSTALLATION_UNCONFIRMED", "RECOGNITION_GROUP_PRODUCTS_UNVERIFIED", "LEGACY_CANDIDATES_RETAINED"]
                : ["RECOGNITION_INSTALLATION_UNCONFIRMED", "LEGACY_CANDIDATES_RETAINED"]);
        }
        var confirmed = new List<ProcessGameInstance>();
        var products = new List<RuntimeProductMatch>();
        var ambiguous = false;
        var diagnostics = build.Diagnostics.ToHashSet(StringComparer.Ordinal);
        var ownerAmbiguous = false;
        foreach (var candidate in candidates)
        {
            token.ThrowIfCancellationRequested();
            // Invalid instances are skipped without any diagnostic.
            if (!candidate.Instance.IsValid)
            {
                continue;
            }
            try
            {
                // Normalization serves only as a check here; failure makes ownership ambiguous.
                DiscoveryPath.Normalize(candidate.ImagePath);
            }
            catch (InvalidDataException)
            {
                ownerAmbiguous = true;
                diagnostics.Add("RECOGNITION_IMAGE_UNAVAILABLE");
                continue;
            }
            // More than one match is ambiguous; a single rule needing a gameplay ancestor needs
            // context; a single playable match confirms the process.
            var images = build.Index.MatchImage(candidate.ImagePath);
            if (images.Count > 1)
            {
                ambiguous = true;
            }
            else if (images.Count == 1 && images[0].Rule.RequiresGameplayAncestor)
            {
                ownerAmbiguous = true;
                diagnostics.Add("RECOGNITION_CONTEXT_REQUIRED");
            }
            else if (images.Count == 1 && Playable(images[0].Rule)
                     && string.Equals(DiscoveryPath.Name(candidate.ImagePath.Replace('/', '\\')),
                         candidate.ExecutableName, StringComparison.OrdinalIgnoreCase))
            {
                confirmed.Add(candidate);
                var installation = images[0].Installation;
                products.Add(new(installation.GameId, installation.InstallationId, installation.Root, candidate));
            }
        }
        if (ambiguous)
        {
            diagnostics.Add("RECOGNITION_IMAGE_AMBIGUOUS");
        }
        // Counts differ when some product id lacks a definition, because DefinitionsForLegacy
        // drops such ids.
        var multipleProductsMatch = selectedDefinitions.Count != ProductIds(legacyId).Count;
        if (multipleProductsMatch)
        {
            diagnostics.Add("RECOGNITION_GROUP_PRODUCTS_UNVERIFIED");
        }
        // Trustworthy only with a complete index, no ambiguity of either kind and a definition for
        // every product.
        var safe = !build.IsPartial && !ambiguous && !ownerAmbiguous && !multipleProductsMatch;
        if (complete.Length > 0)
        {
            diagnostics.Add("LEGACY_CANDIDATES_RETAINED");
        }
        // Confirmed processes come first, then complete-image ones, deduplicated by instance;
        // ConfirmedInstances lists only the confirmed ones.
        return new(confirmed.Concat(complete).DistinctBy(p => p.Instance).ToList().AsReadOnly(), safe,
            diagnostics.Order(StringComparer.Ordinal).ToArray())
        { ConfirmedInstances = confirmed.AsReadOnly(), ConfirmedProducts = products.AsReadOnly() };
    }

    /// <summary>
    /// Requires the path's file name to equal the image name, and a playable rule to match: exact
    /// rules by path suffix after "/", descendant rules by file name. A malformed path gives false.
    /// </summary>
    public bool IsGameplayCandidate(string legacyId, string imageName, string imagePath)
    {
        var selectedDefinitions = DefinitionsForLegacy(legacyId);
        if (selectedDefinitions.Count == 0)
        {
            return false;
        }
        try
        {
            var normalized = DiscoveryPath.Normalize(imagePath).Replace('\\', '/');
            return DiscoveryPath.Name(DiscoveryPath.Normalize(imagePath)).Equals(imageName, StringComparison.OrdinalIgnoreCase) &&
                selectedDefinitions.SelectMany(d => d.Executables).Where(Playable).Any(r =>
                    r.PathMatch == GameExecutablePathMatch.ExactRelativePath
                        ? normalized.EndsWith("/" + r.RelativePath, StringComparison.OrdinalIgnoreCase)
                        : string.Equals(DiscoveryPath.Name(r.RelativePath), imageName, StringComparison.OrdinalIgnoreCase));
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>
    /// Rules that need a gameplay ancestor are not playable on their own, even with the gameplay
    /// role.
    /// </summary>
    static bool Playable(GameExecutableRule rule) =>
        rule.Role == GameProcessRole.Gameplay && !rule.RequiresGameplayAncestor;

    /// <summary>
    /// Every id yields the same code.
    /// </summary>
    string Unavailable(string id) => "RECOGNITION_PRODUCT_UNVERIFIED";
}
