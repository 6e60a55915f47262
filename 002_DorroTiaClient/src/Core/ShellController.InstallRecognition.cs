#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using DorroTia.Client.Contracts;
using DorroTia.Client.Product.Discovery;
using DorroTia.Client.Product.Recognition;
using DorroTia.Client.Product.Services;

namespace DorroTia.Client.Core;

public sealed partial class ShellController : IUserSessionCredentialSource
{
#if ABSENT_API
    private async Task RefreshInstallRecognitionAsync(DiscoveryReport report, long request)
    {
        // Captured so the check after the awaits can tell whether the adapter was replaced while
        // discovery ran.
        RecognitionAdapter adapter = recognition;
        // Current entries come first, so on a repeated ScopeId DistinctBy keeps the current
        // candidate over the older catalog one.
        ProcessGameCandidate[] applications = [.. currentCatalogByScope.Values.Concat(catalogByScope.Values).Select(c => c.Candidate).DistinctBy(c => c.ScopeId)];
        // One candidate can match several catalog ids and is then listed under each of them.
        Dictionary<string, ProcessGameCandidate[]> candidates = applications
            .SelectMany(c => c.UsableForRecognition && c.HasRenderTarget
                ? MatchedCatalogIds(adapter, c).Select(id => (id, c))
                : Enumerable.Empty<(string id, ProcessGameCandidate c)>())
            .GroupBy(p => p.id, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Select(p => p.c).ToArray(), StringComparer.Ordinal);
        string[] ids = [.. adapter.Catalog.Definitions.Select(d => d.GameId)
            .Concat(candidates.Where(p => p.Value.Any(c => c.DiscoveryHints is not null)).Select(p => p.Key))
            .Concat(fullRecognitionResolution?.Capabilities
            .Where(c => c.InstallationConfirmed)
            .Select(c => c.RecognitionId) ?? [])
            .Concat(installedProducts.Keys)
            .Distinct(StringComparer.Ordinal)];
        Dictionary<string, GameSessionQuery> queryByProduct = ids.ToDictionary(
            id => id,
            _ => new GameSessionQuery { CandidateWindows = Array.Empty<long>() },
            StringComparer.Ordinal);
        // Missing keys in the lookup yield an empty sequence, so every id gets a result, possibly
        // empty. Library entries already detected are left out.
        ILookup<string, string> catalogDirectories = explicitRecognitionRoots.Select(p => (p.Key, p.Value))
            .Concat(records.Library.Where(e => !e.Detected && e.HasLaunchDirectory)
                .SelectMany(entry => LauncherLibraryMatcher.CandidateIdsForFiles(adapter.Catalog.Definitions, LauncherLibraryScanner.DiscoveryFiles(entry)).Select(id => (id, entry.Install.LaunchDirectory))))
            .ToLookup(p => p.Item1, p => p.Item2, StringComparer.Ordinal);
        InstallationFileSet[] files = env.DiscoveryFiles;
        // Roots are scanned in case-insensitive order so results come out the same on every run.
        // Null reports are dropped.
        Dictionary<string, RuleDiscoveryReport[]> rootReports = await Task.Run(() => ids.ToDictionary(
            id => id,
            id => catalogDirectories[id].Order(StringComparer.OrdinalIgnoreCase)
                .Select(root => RuleDiscovery.DiscoverInstallationRoot(root, id, new RuleDiscoveryOptions { Files = files, CancellationToken = shutdown.Token }))
                .OfType<RuleDiscoveryReport>()
                .ToArray(),
            StringComparer.Ordinal));
        Dictionary<string, RuleDiscoveryReport> phaseTwo = await Task.Run(() => RuleDiscovery.DiscoverComplementaryInstallationRootsForGames(
            candidates,
            new RuleDiscoveryOptions { Files = files, CancellationToken = shutdown.Token }));
        await Resume;
        // A newer refresh or a swapped adapter makes these results stale, so nothing is written.
        if (closing || closed || request != recognitionCatalogGeneration || adapter != recognition) return;
        bool disposalVisible = false;
        foreach (string product in installedApplications.Keys.Union(phaseTwo.Keys).ToArray())
        {
            IReadOnlyList<string> before = installedApplications.GetValueOrDefault(product) ?? [];
            RuleDiscoveryReport? productReport = phaseTwo.GetValueOrDefault(product);
            // A complete report replaces the roots, a partial or canceled one keeps the previous
            // roots, and no report clears them.
            IReadOnlyList<string> after = productReport is null
                ? []
                : !productReport.Partial && !productReport.Canceled
                    ? [.. productReport.Suggestions.Select(s => s.Installation.Root).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase)]
                    : before;
            if (!before.SequenceEqual(after, StringComparer.OrdinalIgnoreCase)) disposalVisible = true;
            if (after.Count > 0) installedApplications[product] = after;
            else installedApplications.Remove(product);
        }
        foreach (string product in ids)
        {
            GameSessionQuery query = queryByProduct[product];
            GameSessionQuery? before = installedProducts.GetValueOrDefault(product);
            RuleDiscoveryReport[] directoryReportsForProduct = rootReports[product];
            IEnumerable<string> roots = [
                .. directoryReportsForProduct.Where(m => m is { Partial: false, Canceled: false })
                    .SelectMany(m => m.Suggestions).Select(s => s.Installation.Root),
                .. catalogDirectories[product]];
            // After an incomplete scan, earlier roots are kept alongside the fresh ones.
            if (directoryReportsForProduct.Any(m => m.Partial || m.Canceled) && before is not null)
                roots = [.. roots, .. before.InstallationRoots];
            // Deduplicated and sorted case-insensitively so the change comparison ignores order
            // and letter case.
            string[] currentRoots = [.. roots.Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase)];
            query = query with { InstallationRoots = currentRoots, CatalogInstallations = query.CatalogInstallations?.Where(i => currentRoots.Contains(i.Root, StringComparer.OrdinalIgnoreCase)).ToArray() };
            if (before is null ? query.InstallationRoots.Count > 0 : !SameSelections(new(before), new(query))) disposalVisible = true;
            if (query.InstallationRoots.Count > 0) installedProducts[product] = query;
            else installedProducts.Remove(product);
            // Only sessions that already exist are updated. None are added here.
            if (sessionQueries.ContainsKey(product)) sessionQueries[product] = query;
        }
        // Complete only when the outer report and every per-root and phase-two report finished
        // without being partial or canceled.
        installationFactsComplete = !report.Partial && !report.Canceled && rootReports.Values.SelectMany(m => m).Concat(phaseTwo.Values).All(m => !m.Partial && !m.Canceled);
        installationFactsReady = true;
        // Raised once per refresh, however many products changed.
        if (disposalVisible) InstallChoicesRevision++;
    }
#endif
}
