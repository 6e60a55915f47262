/*
 * Merges full-catalog recognition results into the current executable-based recognition catalog
 * and runs installed-product matching against the merged result. MatchInstalledProduct narrows
 * discovery to the candidate's related products and roots, resolves them through
 * FullCatalogRecognitionResolver, and folds the new definitions back in via
 * WithResolvedDefinitions before matching again. ResolveInstallations resolves the whole full
 * catalog the same way and returns the merged catalog together with the raw resolution.
 * WithResolvedDefinitions is the shared merge step: core definitions keep their content, resolved
 * ones add installations or new IDs, and product matchability plus the pending list are recomputed
 * from the result.
 */
using System.Collections.Immutable;
using DorroTia.Client.Contracts;
using DorroTia.Client.Product.Discovery;

namespace DorroTia.Client.Product.Recognition;
/// <summary>
/// Links one observed process instance to the recognition ID, installation ID and installation root
/// it was matched to.
/// </summary>
public sealed record RuntimeProductMatch(
    string RecognitionId,
    string InstallationId,
    string InstallationRoot,
    ProcessGameInstance Instance);

/// <summary>
/// Runtime recognition outcome; observed instances and diagnostics are given at construction, while
/// confirmed instances and products are set separately through init.
/// </summary>
public sealed record RuntimeRecognitionReport(
    IReadOnlyList<ProcessGameInstance> Instances,
    bool ObservationComplete,
    IReadOnlyList<string> Diagnostics)
{
    /// <summary>
    /// Defaults to empty, so a report built without confirmation lists nothing as confirmed.
    /// </summary>
    public IReadOnlyList<ProcessGameInstance> ConfirmedInstances { get; init; } = [];
    public IReadOnlyList<RuntimeProductMatch> ConfirmedProducts { get; init; } = [];
    /// <summary>
    /// Fixed at false for every report, whatever is confirmed.
    /// </summary>
    public bool OptimizationExecutionEligible => false;
}

public static class RecognitionCatalogPipeline
{
    /// <summary>
    /// Returns the adapter's plain match unless the full catalog can add installation context for
    /// products tied to the candidate; in that case the merged catalog is matched and the full
    /// resolver's partial, canceled, diagnostics and path-check results are folded into the report.
    /// </summary>
    public static RuleDiscoveryReport MatchInstalledProduct(
        IndependentRecognitionCatalogResult catalog,
        ProcessGameCandidate candidate,
        DiscoveryReport discovery,
        IDiscoveryFileSystem files,
        CancellationToken token = default,
        IFullCatalogExecutableInspector? executableInspector = null,
        int? windowsBitness = null)
    {
        token.ThrowIfCancellationRequested();
        var adapter = new DorroTiaRecognitionAdapter(catalog);
        // Without both a current rule set and a full catalog, or when discovery was canceled,
        // there is nothing to enrich, so the unmodified catalog is matched.
        if (discovery.Canceled || catalog.CurrentRules is not { } current || catalog.FullCatalog is not { } fullCatalog)
            return adapter.MatchInstalled(candidate, discovery, files, token);
        // When this list is empty, All below returns true and the plain match path is taken.
        var related = adapter.RelatedProductIds(candidate.GameId, discovery, windowsBitness);
        // Current static references deliberately stay unsupported even when
        // installed.  Dynamic and executable-context products still take the
        // full pure resolver/bridge path below.
        if (related.All(current.Definitions.ContainsKey))
            return adapter.MatchInstalled(candidate, discovery, files, token);
        // Only related IDs whose metadata is a FullRecognitionProduct are passed to the resolver;
        // other metadata is dropped.
        var relatedProducts = related.Select(adapter.ProductMetadata).OfType<FullRecognitionProduct>().ToArray();
        var targetRoots = adapter.TargetInstallationRoots(candidate.GameId, discovery, windowsBitness);
        // Keeps only hints from the candidate's selected store or under one of its target roots,
        // and clears partial state, diagnostics and failures so the scoped resolve starts fresh.
        var scopedDiscovery = discovery with
        {
            Items = [.. discovery.Items.Where(hint =>
            {
                if (adapter.IsSelectedStore(candidate.GameId, hint)) return true;
                // A root that DiscoveryPath.Normalize rejects with InvalidDataException excludes
                // that hint instead of failing the whole match.
                try { return targetRoots.Contains(DiscoveryPath.Normalize(hint.Root)); }
                catch (InvalidDataException) { return false; }
            })],
            Partial = false,
            Diagnostics = [],
            Failures = []
        };
        // Restricting Products to the related set limits resolution to this candidate, and the
        // current rules' IndexedOwners are supplied as known store owners.
        var fullResolution = FullCatalogRecognitionResolver.Resolve(fullCatalog with { Products = relatedProducts }, scopedDiscovery, files, executableInspector: executableInspector, windowsBitness: windowsBitness, cancellationToken: token, knownStoreOwners: current.IndexedOwners);
        var combined = WithResolvedDefinitions(catalog, fullResolution.Definitions, fullResolution.Diagnostics, token);
        // Matching runs against the original, unscoped discovery, with only the catalog replaced
        // by the merged one.
        var matched = new DorroTiaRecognitionAdapter(combined).MatchInstalled(candidate, discovery, files, token);
        // Current static observations are unsupported by intent.  If the current
        // catalog has no executable ID for an observed static root, preserve a
        // visible partial result rather than publishing an all-resolved review
        // report after a root that cannot simultaneously exist/version in this
        // one-executable schema was skipped.
        bool unsupportedCurrentRoot = fullResolution.Capabilities.Any(c =>
            c.Root is not null && !c.RuntimeSupported && !current.Definitions.ContainsKey(c.RecognitionId));
        // Partial and Canceled are ORed across both runs, diagnostics are concatenated and
        // deduplicated ordinally, and path checks are summed.
        return matched with
        {
            Partial = matched.Partial || fullResolution.IsPartial || unsupportedCurrentRoot,
            Canceled = matched.Canceled || fullResolution.Canceled,
            Diagnostics = [.. matched.Diagnostics.Concat(fullResolution.Diagnostics).Concat(unsupportedCurrentRoot ? ["RECOGNITION_INSTALLATION_UNCONFIRMED"] : []).Distinct(StringComparer.Ordinal)],
            PathChecks = matched.PathChecks + fullResolution.PathChecks
        };
    }

    /// <summary>
    /// Pure production pipeline: active source evidence, selected manual
    /// evidence, and supplied runtime observations.  No UI/input enumeration and
    /// no GameIntercept orchestration live here.
    /// </summary>
    public static ResolvedRecognitionCatalog ResolveInstallations(
        IndependentRecognitionCatalogResult catalog,
        DiscoveryReport discovery,
        IDiscoveryFileSystem files,
        IEnumerable<ManualGameInstallation>? manual = null,
        IReadOnlyList<FullObservedProcessImage>? observed = null,
        IFullCatalogExecutableInspector? executableInspector = null,
        int? windowsBitness = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // When no inspector is given, the file system is used as one if it implements the
        // interface; otherwise it stays null.
        executableInspector ??= files as IFullCatalogExecutableInspector;
        // With no full catalog the input catalog is returned as is, with a null resolution.
        if (catalog.FullCatalog is not { } fullCatalog)
            return new ResolvedRecognitionCatalog(catalog, null);
        // Reviewed definitions, when present, take priority over Definitions as the resolver's
        // base; store owners come from the current rules only if those exist.
        var resolution = FullCatalogRecognitionResolver.Resolve(
            fullCatalog, discovery, files,
            catalog.ReviewedDefinitions ?? catalog.Definitions,
            manual, observed, executableInspector, windowsBitness, cancellationToken,
            catalog.CurrentRules is { } rules
                ? new Func<StoreGameIdentity, IEnumerable<string>>(rules.IndexedOwners)
                : null);
        var merged = WithResolvedDefinitions(catalog, resolution.Definitions, resolution.Diagnostics, cancellationToken);
        return new ResolvedRecognitionCatalog(merged, resolution);
    }

    /// <summary>
    /// Enriches rather than replaces the accepted current executable catalog.
    /// Unresolved, ambiguous, unreadable, timed-out, or disabled product context
    /// remains visible instead of falling back to executable-name inference.
    /// </summary>
    public static IndependentRecognitionCatalogResult WithResolvedDefinitions(
        IndependentRecognitionCatalogResult catalog,
        IEnumerable<GameIdentityDefinition> resolvedDefinitions,
        IEnumerable<string>? diagnostics = null, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Reviewed definitions are the stable base, so merging again into a returned catalog
        // starts from the same core set rather than from earlier merged output.
        var coreDefinitions = catalog.ReviewedDefinitions ?? catalog.Definitions;
        // ToDictionary throws if two core definitions share a GameId.
        var definitions = coreDefinitions.ToDictionary(d => d.GameId, StringComparer.Ordinal);
        // DistinctBy keeps the first resolved definition for each GameId. For a core ID only
        // ResolvedInstallations is taken, and only when non-null; an unknown ID is added whole.
        foreach (var definition in resolvedDefinitions.DistinctBy(d => d.GameId, StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (definitions.TryGetValue(definition.GameId, out var current))
            {
                if (definition.ResolvedInstallations is not null)
                    definitions[definition.GameId] = current with
                    {
                        ResolvedInstallations = definition.ResolvedInstallations
                    };
            }
            else definitions.Add(definition.GameId, definition);
        }
        // Only product identifiers carried forward from the fully-supported
        // store catalogue may gain new authority.
        var coreIds = coreDefinitions.Select(d => d.GameId).ToHashSet(StringComparer.Ordinal);
        // The values of FullProductBindings are the only products whose matchability this merge
        // may change.
        var fullIds = catalog.FullProductBindings.Values.ToHashSet(StringComparer.Ordinal);
        // The incremental path needs the current rules and both product lists as ImmutableList so
        // single entries can be replaced in place; otherwise the branch below rebuilds all
        // products.
        if (catalog.CurrentRules is { } rules
            && catalog.Products is ImmutableList<RecognitionProductDescription> currentProducts
            && catalog.PendingProducts is ImmutableList<PendingRecognitionProduct> pending)
        {
            long productVisits = 0;
            foreach (var productId in fullIds)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Counts every full ID visited, including those skipped just after, and is stored
                // as ResolutionProductsVisited.
                productVisits++;
                // Visit only product indices carried forward from the fully
                // supported installation catalogue.
                if (coreIds.Contains(productId) || !rules.ProductOrder.TryGetValue(productId, out var existingIndex)) continue;
                var existing = currentProducts[existingIndex];
                // Since core IDs were skipped, a definition here can only come from resolution.
                // For example, with core {A} and full {A, B}, B becomes matchable only if B was
                // resolved; otherwise it needs installation context.
                var product = definitions.ContainsKey(productId)
                    ? existing with { Matchable = true, RoleAssurance = "RESOLVED_INSTALLATION_RULES", ReviewNote = "ACTUAL_INSTALLATION_CONTEXT" }
                    : existing with { Matchable = false, RoleAssurance = "INSTALLATION_CONTEXT_REQUIRED", ReviewNote = "INSTALLATION_AND_RUNTIME_EVIDENCE_REQUIRED" };
                // Record equality skips products whose status is unchanged, so the pending list is
                // only rewritten when something changed.
                if (product == existing) continue;
                currentProducts = currentProducts.SetItem(existingIndex, product);
                // Passes null for a matchable product and a pending entry otherwise, keyed by
                // GameId with rules.ProductOrder.
                pending = GameRuleCatalogProjection.ReplaceOrdered(pending, rules.ProductOrder, productId,
                    product.Matchable ? null
                        : new PendingRecognitionProduct(productId, product.DisplayName, product.ReviewNote),
                    p => p.GameId);
            }

            return catalog with
            {
                Definitions = [.. definitions.Values.OrderBy(d => d.GameId, StringComparer.Ordinal)],
                ReviewedDefinitions = coreDefinitions,
                Products = currentProducts,
                PendingProducts = pending,
                CurrentRules = rules with { ResolutionProductsVisited = productVisits },
                CatalogDiagnostics = [.. catalog.CatalogDiagnostics.Concat(diagnostics ?? [])
                    .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)]
            };
        }
        // Fallback applies the same matchability rule as the loop above, but to every product in
        // one pass.
        var products = catalog.Products.Select(p =>
        {
            if (coreIds.Contains(p.RecognitionId)) return p;
            if (!fullIds.Contains(p.RecognitionId)) return p;
            return definitions.ContainsKey(p.RecognitionId)
                ? p with { Matchable = true, RoleAssurance = "RESOLVED_INSTALLATION_RULES", ReviewNote = "ACTUAL_INSTALLATION_CONTEXT" }
                : p with { Matchable = false, RoleAssurance = "INSTALLATION_CONTEXT_REQUIRED", ReviewNote = "INSTALLATION_AND_RUNTIME_EVIDENCE_REQUIRED" };
        }).ToArray();
        return catalog with
        {
            Definitions = [.. definitions.Values.OrderBy(d => d.GameId, StringComparer.Ordinal)],
            ReviewedDefinitions = [.. coreDefinitions],
            Products = products,
            PendingProducts = [.. products.Where(p => !p.Matchable)
                .Select(p => new PendingRecognitionProduct(p.RecognitionId, p.DisplayName, p.ReviewNote))],
            CatalogDiagnostics = [.. catalog.CatalogDiagnostics.Concat(diagnostics ?? [])
                .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)]
        };
    }

}
