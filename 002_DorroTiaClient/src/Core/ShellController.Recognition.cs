using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DorroTia.Rules.Core;
using ClientContracts = DorroTia.Client.Contracts;
using Discovery = DorroTia.Client.Product.Discovery;
using Recognition = DorroTia.Client.Product.Recognition;
using Service = DorroTia.Client.Product.Services;
using Rules = DorroTia.Rules.Core;
using DorroTia.Client.Product.Services;
namespace DorroTia.Client.Core;

public sealed partial class ShellController : Service.IUserSessionCredentialSource
{
    private Task EnsureCurrentRuleBodiesAsync(string gameId, bool refreshInstallations = true,
        CancellationToken cancellationToken = default) =>
        RefreshRuleBodiesCoreAsync(gameId, onlyIfNeeded: true, refreshInstallations, cancellationToken);

    private async Task RefreshRuleBodiesCoreAsync(string gameId, bool onlyIfNeeded, bool refreshInstallations = true,
        CancellationToken cancellationToken = default)
    {
        // Links the controller-wide rule cancellation with the caller's token, so either one stops
        // the loop.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(
            ruleContentCancellation.Token, cancellationToken);
        var token = cancellation.Token;
        token.ThrowIfCancellationRequested();
        if (!currentRuleEntries.TryGetValue(gameId, out var entry)) return;
        var indexSnapshot = currentRuleIndex!;
        var requestCatalogGeneration = catalogGeneration;
        // Handles the requested id first, then its member ids. Ordinal Distinct reads a member
        // listed twice, or equal to gameId, only once.
        foreach (var id in new[] { gameId }.Concat(entry.MemberGameIds).Distinct(StringComparer.Ordinal))
        {
            token.ThrowIfCancellationRequested();
            if (onlyIfNeeded && RecognitionProjection.IsBodyCurrent(id)) continue;
            var request = currentRuleBodyGenerations[id] =
                currentRuleBodyGenerations.GetValueOrDefault(id) + 1;
            // Disk IO happens off the UI thread; adopt only the current index snapshot and request.
            var bytes = await env.Local.ReadGameRuleContentAsync(id, token);
            await Resume;
            token.ThrowIfCancellationRequested();
            // A closed controller or a republished index makes every remaining id stale, so this
            // returns rather than continuing.
            if (closing || closed || requestCatalogGeneration != catalogGeneration ||
                !ReferenceEquals(indexSnapshot, currentRuleIndex)) return;
            // Skips a superseded read, or bytes identical to the body already applied.
            if (currentRuleBodyGenerations.GetValueOrDefault(id) != request ||
                RecognitionProjection.MatchesBody(id, bytes)) continue;
            // Overrides GameId with the requested id, so the document is stored under the key it
            // was requested for whatever the bytes declare.
            var document = GameRuleParser.Read(bytes) with { GameId = id };
            currentRuleDocuments[id] = document;
            knownRuleBodyIds.Add(id);
            // Apply returns the same projection instance when nothing changed. Only a new instance
            // is published.
            if (!ReferenceEquals(RecognitionProjection.Current, RecognitionProjection.Apply(
                [new Recognition.GameRuleBodyChange(id, document, bytes)])))
            {
                PublishCurrentRecognition();
                // A catalog refresh is needed only when something consumes installation results:
                // sessions, selected products, or installation facts already produced.
                if ((sessionQueries.Count > 0 || HasSelectedCatalogProducts || installationFactsReady) &&
                    discovery.Cached is { } cached)
                {
                    // Callers passing false get a deferred refresh flagged through
                    // installationRefreshPending instead of a nested one.
                    if (refreshInstallations) await RefreshFullRecognitionCatalogAsync(cached);
                    else installationRefreshPending = true;
                }
            }
        }
    }

    /// <summary>
    /// Returns false if the controller closes, the index changes, or any related body fails with
    /// one of the listed exceptions. Any other exception propagates.
    /// </summary>
    private async Task<bool> EnsureRelatedRecognitionBodiesAsync(
        string gameId, Discovery.DiscoveryReport report)
    {
        var indexSnapshot = currentRuleIndex!;
        var answered = true;
        foreach (var id in recognition.RelatedProductIds(gameId, report))
        {
            if (closing || closed || !ReferenceEquals(indexSnapshot, currentRuleIndex)) return false;
            if (RecognitionProjection.IsBodyCurrent(id)) continue;
            try { await EnsureCurrentRuleBodiesAsync(id); } catch (Exception ex) when (
                ex is ClientServiceUnavailableException or LocalIpcProtocolException
                    or LocalIpcRequestFailedException or InvalidDataException
                    or JsonException or OperationCanceledException)
            {
                // Returns to the UI thread before touching state again after a failed load.
                await Resume;
                answered = false;
            }
        }
        return answered;
    }
    /// <summary>
    /// Returns null when scope is null or has no network view. The catalog item supplies only
    /// discovery hints.
    /// </summary>
    private ClientContracts.ProcessGameCandidate? CurrentNetworkCandidate(string? scope)
    {
        if (scope == null) return null;
        var observed = FindCatalogItem(scope)?.Candidate;
        if (!currentNetworkViews.TryGetValue(scope, out var current))
            return null;
        return IndexCandidate(current) with { DiscoveryHints = observed?.DiscoveryHints };
    }
#if ABSENT_API
    /// <summary>
    /// Fields are captured on the calling thread so the background work uses one consistent set
    /// even if they are reassigned meanwhile.
    /// </summary>
    private Task<IReadOnlyList<CatalogItem>> FindInstalledRuleCandidatesAsync(
        Discovery.DiscoveryReport report)
    {
        var entries = currentRuleEntries;
        var items = currentCatalogItems;
        var known = knownRuleBodyIds.Concat(records.Library.Select(e => e.GameId)).ToHashSet(StringComparer.Ordinal);
        return Task.Run<IReadOnlyList<CatalogItem>>(() =>
        {
            var index = new Dictionary<string, string>(StringComparer.Ordinal);
            var candidates = new List<CatalogItem>();
            foreach (var item in items) candidates.Add(item);
            foreach (var entry in entries.Values)
                candidates.Add(new CatalogItem(entry.Id, entry.DisplayName, entry.DefaultExecutable)
                {
                    VariantName = entry.CanonicalGameId, Family = entry.FamilyId, DisplayKind = entry.DisplayKind,
                    Aliases = entry.Aliases.ToArray(), SupportsNetworkAcceleration = entry.SupportsNetworkAcceleration
                });
            // Catalog items merge first, then rule entries, then names observed by discovery.
            foreach (var item in candidates) Recognition.GameRecognition.Merge(index, item.CatalogIndex(), false);
            foreach (var observed in report.Items)
            {
                // Both the title alias and the store namespace map to the observed product id.
                // Blank values are skipped.
                foreach (var name in new[] { Discovery.DiscoveryAnalysis.DiscoveryAlias(observed.Title), observed.StoreNamespace }
                             .Where(n => !String.IsNullOrWhiteSpace(n)))
                {
                    Recognition.GameRecognition.Merge(index,
                        new Recognition.GameAliasIndex([new Recognition.GameAlias(name, observed.ProductId)]), false);
                }
            }
            var namespaces = Discovery.DiscoveryAnalysis.CatalogNamespaceIndex(report.Items);
            return Discovery.CatalogIntegrityProbe.ResolveInstalledGames(
                report.Items, index, namespaces, known);
        }, ruleContentCancellation.Token);
    }
#endif
    public Task<ClientContracts.GameSessionSnapshot?> ObserveGameSessionsAsync(
        string recognitionId, string? explicitlyChosenRoot = null)
    {
        return Enter(async () =>
        {
            if (closing || closed) return null;
#if ABSENT_API
            // A projection without a generation (GenerationId below 1 or null Generation) cannot
            // build a query, so the body is loaded and the current projection read again.
            if (RecognitionProjection.Current is not { } projection || projection.GenerationId < 1 ||
                projection.Generation is null || !ReferenceEquals(projection, RecognitionProjection.Current))
            {
                // RecognitionProjection is already the context. A request
                // cannot cross an index publication by capturing a second
                // context and deliberately passing it back.
                await EnsureRecognitionBodyAsync(recognitionId);
                if (RecognitionProjection.Current is not { GenerationId: >= 1, Generation: not null } refreshed)
                    return null;
                projection = refreshed;
            }
            var query = new IndependentGameSessionQuery(
                new Rules.GameRecognitionRequest(recognitionId, RecognitionProjection.OperatorObservation(recognitionId)),
                projection.Generation!).Query;
#else
            await EnsureCurrentRuleBodiesAsync(recognitionId);
            await Resume;
#endif
            if (explicitlyChosenRoot != null)
            {
                // This is an ACTIVE user-chosen input, either just typed
                // into a settings page or explicitly retained as that
                // page's draft. Remember the exact observation separately
                // from saved settings, paths, aliases, search terms and
                // marketplace identifiers; the latter remain discoverable
                // data rather than fallback user intent.
#if ABSENT_API
                if (!records.Selections.Any(s => string.Equals(
                        s.TryCreateQuery(recognition, Rules.GameRecognitionRecordingMode.None)?
                            .RecognitionId, recognitionId, StringComparison.Ordinal)))
#else
                if (!(records.OptimizationSelections ?? []).Any(s => s.Query.RecognitionId == recognitionId))
#endif
                {
                    explicitRecognitionRoots[recognitionId] = explicitlyChosenRoot;
                }
            }
            // Taking the next generation before the read lets a later observation of the same id
            // supersede this one.
            var generation = NextSessionGeneration(recognitionId);
#if ABSENT_API
            var snapshot = await ReadGameSessionCoreAsync(query, generation);
#else
            // The product's installation query comes from a recognition pass that includes the
            // chosen folder; this product's own refresh is left to the read below.
            var report = discovery.Cached ?? await RefreshDiscoveryAsync();
            await Resume;
            if (!report.Canceled && (explicitlyChosenRoot != null || !installedProducts.ContainsKey(recognitionId)))
                await RefreshFullRecognitionCatalogAsync(report, recognitionId);
            var snapshot = await ReadGameSessionsAsync(recognitionId, report, generation);
#endif
            return snapshot;
        });
    }
    public Task<ClientContracts.GameSessionSnapshot?> ObserveSpecifiedApplicationAsync(string executablePath)
    {
        return Enter(async () =>
        {
            if (closing || closed) return null;
            var application = Recognition.UserSpecifiedApplication.Create(executablePath);
            var generation = NextSessionGeneration(application.RecognitionId);
            return await ReadGameSessionCoreAsync(application.CreateSessionQuery(), generation);
        });
    }
    private async Task RefreshFullRecognitionCatalogAsync(
        Discovery.DiscoveryReport report, string? observingProduct = null)
    {
        if (closing || closed) return;
        var priorOptimization = OptimizationConfiguration();
        var priorMonitoring = MonitoringConfiguration();
        var priorInstallations = InstallChoicesRevision;
        var request = ++recognitionCatalogGeneration;
        var source = recognition.Catalog;
        // Installations of known products that the scan has not fully
        // resolved are added back, limited to the roots recognition
        // accepts for that product.
        var catalogSubstrates = installedProducts.Values
            .Where(q => q.SpecifiedApplicationPath == null &&
                        !recognition.InstallationDiscoveryComplete(q.RecognitionId, report))
            .SelectMany(q =>
            {
                // A null CatalogInstallations contributes no hints.
                var hints = (q.CatalogInstallations ?? Array.Empty<ClientContracts.GameSessionInstallationEvidence>())
                    .Select(i => new Discovery.InstalledGameHint(i.SourceId, i.Root, i.Source, i.SourceId)
                        { StoreNamespace = i.StoreNamespace, PackageFullName = i.PackageFullName,
                          LaunchExecutable = i.LaunchExecutable, LaunchArguments = i.LaunchArguments })
                    .ToArray();
                // Only hints whose root recognition accepts for the product are kept, matched
                // case-insensitively.
                var roots = recognition.NetworkInstallations(q.RecognitionId, report with { Items = hints }, null)
                    .Select(i => i.Root).ToHashSet(StringComparer.OrdinalIgnoreCase);
                return hints.Where(i => roots.Contains(i.Root));
            })
            .ToArray();
        if (catalogSubstrates.Length != 0)
            report = report with
            {
                Items = report.Items.Concat(catalogSubstrates).Distinct().ToArray()
            };
        var manual = explicitRecognitionRoots.Select(p => new Recognition.ManualGameInstallation(p.Key, p.Value)).ToList();
        // Library entries that were not detected but have a launch directory become manual
        // installations for each product that root explicitly maps to.
        foreach (var entry in records.Library.Where(e => !e.Detected && e.HasLaunchDirectory))
            foreach (var productId in ExplicitProductsForRoot(entry.GameId, entry.LaunchDirectory!, report))
                manual.Add(new(productId, entry.LaunchDirectory!));
        var files = env.DiscoveryFiles;
        var resolved = await Task.Run(() => Recognition.RecognitionCatalogPipeline.ResolveInstallations(
            source, report, files, manual));
        // We always return to the UI thread before using the
        // filesystem snapshot or publishing catalog state.
        await Resume;
        // Also abandons the result if the catalog it was resolved from has been replaced.
        if (closing || closed || request != recognitionCatalogGeneration ||
            !ReferenceEquals(source, recognition.Catalog)) return;
        recognition = new(resolved.Catalog);
        fullRecognitionResolution = resolved.FullResolution;
        await PublishInstallationQueriesAsync(report, request);
        if (closing || closed || request != recognitionCatalogGeneration) return;
        // The id list is materialized before the awaits, because refreshes can change these
        // collections. Each id is paired with its session generation at capture time.
        foreach (var (recognitionId, generation) in sessionQueries.Values
                .Where(q => gameSessions.ContainsKey(q.RecognitionId))
                .Concat(OptimizationSelections.Select(s => s.Query))
                .Where(q => q.RecognitionId != observingProduct && q.SpecifiedApplicationPath == null)
                .Select(q => q.RecognitionId).Distinct(StringComparer.Ordinal)
                .Select(id => (id, SessionGeneration(id))).ToArray())
        {
            // Rechecked before each refresh, since an earlier await may have superseded this
            // request or dropped the query.
            if (request == recognitionCatalogGeneration && CurrentSessionRequest(recognitionId, generation) &&
                (sessionQueries.ContainsKey(recognitionId) ||
                 SelectedCatalogIntents.Any(s => s.Query.RecognitionId == recognitionId)))
            {
                await ReadGameSessionsAsync(recognitionId, report, generation);
            }
        }
        if (closing || closed || request != recognitionCatalogGeneration) return;
        // Optimization is re-sent only when the effective selections changed. The pending flag is
        // set first, before the send.
        if (!SameSelections(priorOptimization.Selections, OptimizationConfiguration().Selections))
        {
            optimizationSyncPending = true;
            await SendOptimizationAsync(false);
        }
        if (!SameSelections(priorMonitoring.Selections, MonitoringConfiguration().Selections))
        {
            monitoringSyncPending = true;
            await SendMonitoringAsync(false);
        }
        if (priorInstallations != InstallChoicesRevision)
            await RefreshSelectedNetworkInstallationsAsync(report);
    }
    /// <summary>
    /// Saved selections come before recording selections. DistinctBy keeps the first per
    /// recognition id, so a saved selection wins over a recording one.
    /// </summary>
    private IEnumerable<OptimizationSelection> SelectedCatalogIntents =>
        (records.OptimizationSelections ?? Array.Empty<OptimizationSelection>())
        .Concat(EffectiveRecordingSelections(true))
        .Where(s => s.Query.SpecifiedApplicationPath == null)
        .DistinctBy(s => s.Query.RecognitionId);
    private bool HasSelectedCatalogProducts => SelectedCatalogIntents.Any();
    /// <summary>
    /// Compares queries pairwise in order, so a reordering counts as a change. Roots compare as
    /// case-insensitive sets: ["C:\Games"] equals ["c:\games"]. Null CatalogInstallations counts as
    /// empty.
    /// </summary>
    private static bool SameSelections(
        IReadOnlyList<ClientContracts.GameSessionQuery> left,
        IReadOnlyList<ClientContracts.GameSessionQuery> right) =>
        left.Count == right.Count && left.Zip(right).All(pair =>
            pair.First.RecognitionId == pair.Second.RecognitionId &&
            pair.First.AssociationComplete == pair.Second.AssociationComplete &&
            pair.First.ExplicitInstallationAssociation ==
                pair.Second.ExplicitInstallationAssociation &&
            pair.First.SpecifiedApplicationPath ==
                pair.Second.SpecifiedApplicationPath &&
            pair.First.InstallationRoots.ToHashSet(StringComparer.OrdinalIgnoreCase)
                .SetEquals(pair.Second.InstallationRoots) &&
            (pair.First.CatalogInstallations ?? Array.Empty<ClientContracts.GameSessionInstallationEvidence>())
                .ToHashSet().SetEquals(
                    pair.Second.CatalogInstallations ?? Array.Empty<ClientContracts.GameSessionInstallationEvidence>()));
    private async Task InitializeSelectedRecognitionAsync()
    {
        // With no selected catalog products, startup skips both body loading and discovery.
        if (!HasSelectedCatalogProducts) return;
        foreach (var intent in SelectedCatalogIntents.ToArray())
            await EnsureCurrentRuleBodiesAsync(intent.Query.RecognitionId);
        var report = await RefreshDiscoveryAsync(force: false);
        await Resume;
        // A canceled discovery report is not used to rebuild the catalog.
        if (report.Canceled) return;
        await RefreshFullRecognitionCatalogAsync(report);
    }
}
