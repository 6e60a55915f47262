using DorroTia.Client.Contracts;
using DorroTia.Client.Product.Discovery;
using DorroTia.Client.Product.Services;
using DorroTia.Rules.Core;

namespace DorroTia.Client.Core;

public sealed partial class ShellController
{
    /// <summary>
    /// Scans this machine's install records, resolves them against the rule catalog and adds or
    /// updates a detected library entry for each catalog title found installed, at most
    /// <see cref="MaxIdentified"/> a pass. Returns how many entries changed.
    /// </summary>
    private async Task<int> IdentifyInstalledCoreAsync()
    {
        identifying = true;
        installationIdentificationPending = false;
        RaiseChanged();
        try
        {
            var report = await RefreshDiscoveryAsync(true);
            await Resume;
            if (closing || closed) return 0;
            if (report.Canceled)
            {
                Publish("library", "CANCELED", Messages.Discovery("CANCELED"));
                return 0;
            }
            await RefreshFullRecognitionCatalogAsync(report);
            var identified = 0;
            foreach (var item in BrowseCatalog.ToArray())
            {
                if (identified >= MaxIdentified || closing || closed) break;
                if (ApplyIdentified(item)) identified++;
            }
            var code = report.Partial ? "PARTIAL" : "DONE";
            Publish("library", code, Messages.Discovery(code, report.Items.Count));
            return identified;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException
            or ArgumentException or ClientServiceUnavailableException or LocalIpcProtocolException
            or LocalIpcRequestFailedException or OperationCanceledException)
        {
            await Resume;
            Publish("library", "UNAVAILABLE", Messages.Discovery("UNAVAILABLE"));
            return 0;
        }
        finally
        {
            identifying = false;
            RaiseChanged();
        }
    }

    /// <summary>
    /// Publishes one installation query per recognized product from the resolved catalog: the
    /// installed products and their roots, which the install choices, optimization, monitoring
    /// and session observation read. A product found nowhere is dropped. Catalog candidates the
    /// service described with discovery hints are matched against the scan as well: a complete
    /// match replaces their roots, a partial or canceled one keeps them.
    /// </summary>
    private async Task PublishInstallationQueriesAsync(DiscoveryReport report, long request)
    {
        var (adapter, files) = (recognition, env.DiscoveryFiles);
        var hinted = currentCatalogByScope.Values.Concat(catalogByScope.Values).Select(item => item.Candidate)
            .Where(candidate => candidate.DiscoveryHints is not null).DistinctBy(candidate => candidate.ScopeId).ToArray();
        var matches = await Task.Run(() => hinted.ToDictionary(candidate => candidate.ScopeId,
            candidate => adapter.MatchInstalled(candidate, report, files, default)));
        await Resume;
        if (closing || closed || request != recognitionCatalogGeneration) return;
        var changed = false;
        foreach (var scope in installedApplications.Keys.Union(matches.Keys).ToArray())
        {
            var before = installedApplications.GetValueOrDefault(scope) ?? [];
            IReadOnlyList<string> after = !matches.TryGetValue(scope, out var match) ? []
                : match.Partial || match.Canceled ? before
                : [.. match.Suggestions.Select(s => s.Installation.Root).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase)];
            if (!before.SequenceEqual(after, StringComparer.OrdinalIgnoreCase)) changed = true;
            if (after.Count > 0) installedApplications[scope] = after;
            else installedApplications.Remove(scope);
        }
        foreach (var id in recognition.Catalog.Definitions.Select(definition => definition.GameId)
            .Concat(installedProducts.Keys).Concat(sessionQueries.Keys).Distinct(StringComparer.Ordinal).ToArray())
        {
            var query = BuildInstallationQuery(id, report, explicitRecognitionRoots.GetValueOrDefault(id));
            var before = installedProducts.GetValueOrDefault(id);
            if (before is null ? query.InstallationRoots.Count > 0 : !SameSelections([before], [query])) changed = true;
            if (query.InstallationRoots.Count > 0) installedProducts[id] = query;
            else installedProducts.Remove(id);
            // Only sessions that already exist are updated. None are added here.
            if (sessionQueries.ContainsKey(id)) sessionQueries[id] = query;
        }
        installationFactsComplete = !report.Partial && !report.Canceled;
        installationFactsReady = true;
        if (changed) InstallChoicesRevision++;
    }

    /// <summary>One network view of the rule index as the candidate the catalog lists.</summary>
    private static ProcessGameCandidate IndexCandidate(ProcessGameInfo view) => new(view.ScopeId, view.GameId)
    {
        Modes = view.AvailableModes.ToArray(),
        SupportsNetworkAcceleration = view.SupportsNetworkAcceleration,
        Presentation = new ProcessGamePresentation(view.DisplayName, view.VariantName, view.ScopeName)
            { DisplayKind = view.DisplayKind, Aliases = view.Aliases },
    };
}
