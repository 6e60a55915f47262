/*
 * Builds installation-aware session queries for recognized products and tracks launches queued by
 * this client, merging them into the per-product session snapshots. It also polls and releases
 * session observation through the local service, narrows a candidate's installation roots before a
 * start, and exposes startup-status, MTU-cache and nickname helpers. The dictionaries keyed by
 * recognition id (sessionQueries, gameSessions, localGameLaunches, pendingGameLaunches) are the
 * shared state. Async paths await Resume after each outside call before touching that state again.
 */
using System.IO;
using DorroTia.Client.Contracts;
using DorroTia.Client.Product.Discovery;
using DorroTia.Client.Product.Recognition;
using DorroTia.Client.Product.Services;

namespace DorroTia.Client.Core;

public sealed partial class ShellController : DorroTia.Client.Product.Services.IUserSessionCredentialSource
{
    private DorroTia.Client.Contracts.GameSessionQuery BuildInstallationQuery(string recognitionId, DiscoveryReport report, string? manualRoot)
    {
        var product = recognition.ProductDefinition(recognitionId);
        // With no explicit root, manual roots are launch directories of undetected library entries
        // whose explicit products for that directory include this recognition id, deduplicated
        // case-insensitively.
        var manualRoots = manualRoot == null
            ? records.Library.Where(e => !e.Detected && e.HasLaunchDirectory
                && ExplicitProductsForRoot(e.GameId, e.LaunchDirectory, report).Contains(recognitionId))
                .Select(e => e.LaunchDirectory).Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
            : new[] { manualRoot };
        var installation = product is null ? null
            : GameInstallationIndex.Build([product], report, manualRoots.Select(root => new ManualGameInstallation(recognitionId, root!)));
        // Roots come from the installation index when the product definition exists; otherwise
        // from confirmed capabilities in the full recognition resolution; otherwise the list is
        // empty.
        var roots = installation?.Index.Installations.Select(i => i.Root).ToArray()
            ?? fullRecognitionResolution?.Capabilities.Where(c => c.RecognitionId == recognitionId && c.InstallationConfirmed && c.Root is not null).Select(c => c.Root!).Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
            ?? Array.Empty<string>();
        // Catalog evidence is gathered only when a full catalog is loaded; otherwise
        // CatalogInstallations stays null.
        var refreshCatalogInstallations = recognition.Catalog.FullCatalog is not null;
        var catalogInstallations = refreshCatalogInstallations ? report.Items.Where(hint =>
        {
            // A hint whose root fails normalization is skipped rather than failing the whole
            // query.
            try { return roots.Contains(DiscoveryPath.Normalize(hint.Root), StringComparer.OrdinalIgnoreCase); }
            catch (InvalidDataException) { return false; }
        }).Select(h => new GameSessionInstallationEvidence(DiscoveryPath.Normalize(h.Root), h.Source, h.SourceId)
        {
            StoreNamespace = h.StoreNamespace,
            PackageFullName = h.PackageFullName,
            LaunchExecutable = h.LaunchExecutable,
            LaunchArguments = h.LaunchArguments
        }).ToArray() : null;
        // Association is complete only for a known product with explicit manual roots or with
        // discovery reported complete for this id.
        var associationComplete = product is not null
            && (manualRoots.Length > 0 || recognition.InstallationDiscoveryComplete(recognitionId, report));
        // When association is incomplete, earlier evidence for this product is folded in, but only
        // entries matching one of the product's stores on source, source id and store namespace.
        if (!associationComplete && product is not null && installedProducts.TryGetValue(recognitionId, out var canonical))
        {
            var canonicalEvidence = (canonical.CatalogInstallations ?? [])
                .Where(i => product.Stores.Any(s => s.Source == i.Source && s.SourceId == i.SourceId && s.StoreNamespace == i.StoreNamespace))
                .ToArray();
            catalogInstallations = (catalogInstallations ?? []).Concat(canonicalEvidence).Distinct().ToArray();
            // Roots from that evidence are appended so the query covers them too.
            roots = roots.Concat(canonicalEvidence.Select(i => i.Root)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }
        return new GameSessionQuery(recognitionId, roots)
        {
            AssociationComplete = associationComplete,
            RefreshCatalogInstallations = refreshCatalogInstallations,
            ExplicitInstallationAssociation = manualRoots.Length > 0,
            CatalogInstallations = catalogInstallations
        };
    }

    /// <summary>
    /// Replaces the snapshot's launch list with this client's local launches. Service-reported
    /// launches survive only when acceptServiceReceipts is true, where they overwrite local entries
    /// with the same request id.
    /// </summary>
    private GameSessionSnapshot MergeLocalLaunches(GameSessionSnapshot snapshot, bool acceptServiceReceipts = false)
    {
        // A product with no local launches keeps the service snapshot as it is.
        if (!localGameLaunches.TryGetValue(snapshot.RecognitionId, out var local)) return snapshot;
        if (acceptServiceReceipts) foreach (var l in snapshot.Launches) local[l.RequestId] = l;
        return snapshot with { Launches = local.Values.ToArray() };
    }

    private void QueueGameLaunch(string product, string[] roots, bool complete, ProcessInstanceIdentity? identity, long requestedAt)
    {
        var id = Guid.NewGuid();
        if (!localGameLaunches.TryGetValue(product, out var local)) localGameLaunches[product] = local = new();
        // State choice, for example: no process identity gives Unconfirmed; identity with roots
        // ["A","B"] gives Ambiguous; identity with exactly ["A"] gives Pending.
        var state = identity is null ? "Unconfirmed" : roots.Length != 1 ? "Ambiguous" : "Pending";
        local[id] = new(id, state, identity is null ? "LAUNCH_PROCESS_IDENTITY_UNAVAILABLE" : roots.Length != 1 ? "LAUNCH_INSTALLATION_ASSOCIATION_UNCONFIRMED" : "LAUNCH_OBSERVATION_QUEUED");
        // Only Pending launches enter the pending queue, carrying their single root and an
        // increasing sequence number.
        if (state == "Pending")
        {
            if (!pendingGameLaunches.TryGetValue(product, out var pending)) pendingGameLaunches[product] = pending = new();
            pending[id] = new(new(id, identity!, requestedAt), roots[0], complete, ++launchSequence);
        }
        // A new query replaces any earlier one for the product, and only when at least one root is
        // known.
        if (roots.Length > 0) sessionQueries[product] = new GameSessionQuery(product, roots) { AssociationComplete = complete };
        // An empty, incomplete snapshot is created if none exists so the queued launch becomes
        // visible.
        gameSessions[product] = MergeLocalLaunches(GameSessions(product) ?? new(product, false, Array.Empty<GameSessionStateReport>(), Array.Empty<GameLaunchStateReport>(), Array.Empty<string>()));
    }

    /// <summary>
    /// Failures of this kind are treated as a lost observation and swallowed by callers.
    /// </summary>
    private static bool SessionObservationFailure(Exception ex) => ex is ClientServiceUnavailableException
        or LocalIpcProtocolException or LocalIpcRequestFailedException or NotSupportedException or OperationCanceledException;

    private async Task PollGameSessionsCoreAsync()
    {
        // Only queries whose product already has a snapshot are polled.
        var queries = sessionQueries.Values.Where(q => gameSessions.ContainsKey(q.RecognitionId)).ToArray();
        if (queries.Length == 0 || closing || closed) return;
        // One query per call, round-robin. With the cursor at 5 and 3 queries, index 2 is read.
        // The mask keeps the index non-negative if the counter wraps.
        await ReadGameSessionCoreAsync(queries[(sessionPollCursor++ & int.MaxValue) % queries.Length], null);
    }

    public Task StopGameSessionObservationAsync(string recognitionId) => Enter(
        () => ReleaseGameSessionCoreAsync(recognitionId));

    private async Task ReleaseGameSessionCoreAsync(
        string recognitionId, CancellationToken shutdown = default)
    {
        recognitionId = CanonicalRecognitionId(recognitionId);
        // Taking a new generation first makes later generation checks in this method see any
        // competing operation started afterwards.
        var generation = NextSessionGeneration(recognitionId);
        sessionQueries.Remove(recognitionId);
        explicitRecognitionRoots.Remove(recognitionId);
        pendingGameLaunches.Remove(recognitionId);
        if (localGameLaunches.TryGetValue(recognitionId, out var localLaunches))
        {
            // Launches still waiting on observation are downgraded, since releasing is not
            // evidence that the game exited.
            foreach (var launch in localLaunches.Values.Where(l =>
                l.State == "Pending").ToArray())
            {
                localLaunches[launch.RequestId] = new(launch.RequestId, "Unconfirmed", "OBSERVATION_RELEASED_NOT_GAME_EXIT");
            }
        }
        // Sessions not already Ended become Unknown, and the snapshot is marked incomplete.
        if (gameSessions.TryGetValue(recognitionId, out var s))
            gameSessions[recognitionId] = MergeLocalLaunches(s with
            {
                ObservationComplete = false,
                Sessions = s.Sessions.Select(x => x.State == "Ended"
                    ? x
                    : x with
                    {
                        State = "Unknown",
                        ObservationComplete = false
                    }).ToArray(),
                Diagnostics = new[] { "OBSERVATION_RELEASED_NOT_GAME_EXIT" }
            }, acceptServiceReceipts: false);
        // One two-second budget, linked to shutdown, covers both the lane wait and the service
        // call.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(shutdown);
        timeout.CancelAfter(TimeSpan.FromSeconds(2));
        var lane = SessionLane(recognitionId);
        var entered = false;
        try
        {
            await lane.WaitAsync(timeout.Token);
            entered = true;
            // The generation check follows Resume because another operation may have advanced the
            // generation while this one waited.
            await Resume;
            if (SessionGeneration(recognitionId) != generation) return;
            // An empty root list with Release set asks the service to drop observation for this
            // product. WaitAsync enforces the timeout even if the call does not observe the token.
            await env.Local.GetGameSessionsAsync(new(recognitionId, Array.Empty<string>())
            {
                Release = true
            }, timeout.Token).WaitAsync(timeout.Token);
        }
        catch (Exception ex) when (SessionObservationFailure(ex)) { }
        finally { if (entered) lane.Release(); }
        await Resume;
    }

    private async Task<IReadOnlyList<ProcessRecognitionInstallation>> PrepareStartInstallationsAsync(
        ProcessGameCandidate candidate, LibraryEntry? entry, CancellationToken token)
    {
        // Captured before rule loading so a catalog change during the load disables the shortcut
        // below.
        var previousCatalog = RecognitionProjection.Current;
        await EnsureCurrentRuleBodiesAsync(candidate.GameId, false, token);
        await Resume; token.ThrowIfCancellationRequested();
        // A game with no recognized products has nothing to start against.
        if (recognition.ProductIds(candidate.GameId).Count == 0) return Array.Empty<ProcessRecognitionInstallation>();
        var report = discovery.Cached;
        if (report == null) return SelectedRecognitionInstallations(candidate, entry);
        var host = recognition;
        // An undetected library entry's launch directory counts as a manual root.
        var manualRoot = entry is not null && !entry.Detected && entry.HasLaunchDirectory ? entry.LaunchDirectory : null;
        var installations = host.NetworkInstallations(candidate.GameId, report, manualRoot);
        var eligibleRoots = installations.Select(i => i.Root).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The previous selection is reused when facts are ready, the catalog did not change, no
        // refresh is pending and every eligible root is already an install choice.
        if (installationFactsReady && previousCatalog == RecognitionProjection.Current && !installationRefreshPending
            && eligibleRoots.IsSubsetOf(InstallChoices(candidate.ScopeId)))
            return SelectedRecognitionInstallations(candidate, entry);
        installationRefreshPending = true;
        // Matching sees only hints whose normalized root is eligible. Hints that fail
        // normalization are dropped.
        var selectedReport = report with { Items = report.Items.Where(h =>
        {
            try { return eligibleRoots.Contains(DiscoveryPath.Normalize(h.Root)); }
            catch (InvalidDataException) { return false; }
        }).ToArray() };
        if (selectedReport.Items.Count == 0) return SelectedRecognitionInstallations(candidate, entry);
        var files = env.DiscoveryFiles;
        var ruleCatalog = RecognitionProjection.Current;
        var match = await Task.Run(() => RecognitionCatalogPipeline.MatchInstalledProduct(
            host.Catalog, candidate, selectedReport, files, token,
            files as IFullCatalogExecutableInspector), token);
        await Resume; token.ThrowIfCancellationRequested();
        // A result computed against a replaced rule catalog is discarded.
        if (ruleCatalog != RecognitionProjection.Current) return SelectedRecognitionInstallations(candidate, entry);
        // Match suggestions are trusted only for a full, uncanceled run. Otherwise the existing
        // install choices act as the confirmed set.
        var confirmedRoots = !match.Partial && !match.Canceled
            ? match.Suggestions.Select(s => s.Installation.Root)
            : InstallChoices(candidate.ScopeId);
        var roots = confirmedRoots.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The manual root is always kept, even if matching did not confirm it.
        if (manualRoot is not null) roots.Add(manualRoot);
        return installations.Where(i => roots.Contains(i.Root)).ToArray();
    }

    public IReadOnlyList<string> InstallChoices(string candidateId)
    {
        // The game id is resolved from the catalog item first, then the library entry, then the
        // raw id.
        var gameId = FindCatalogItem(candidateId)?.GameId ?? FindLibrary(candidateId)?.GameId ?? candidateId;
        var entry = FindLibrary(candidateId);
        // Installed-application roots are looked up by candidate id, not game id. Duplicates
        // differing only in case collapse to one, and the result is sorted case-insensitively.
        return recognition.ProductIds(gameId).SelectMany(product => installedProducts.GetValueOrDefault(product)?.InstallationRoots ?? Array.Empty<string>())
            .Concat(installedApplications.GetValueOrDefault(candidateId) ?? Array.Empty<string>())
            .Concat(entry is not null && !entry.Detected && entry.HasLaunchDirectory ? [entry.LaunchDirectory] : Array.Empty<string>())
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(i => i, StringComparer.OrdinalIgnoreCase).ToArray();
    }
    public bool IsInstalled(string candidateId) => InstallChoices(candidateId).Count > 0;

    private void AcceptInstallationCandidate(ProcessGameCandidate candidate)
    {
        // Each scope map is updated only where it already holds an entry.
        if (currentCatalogByScope.TryGetValue(candidate.ScopeId, out var current))
            currentCatalogByScope[candidate.ScopeId] = current with { Candidate = candidate };
        if (catalogByScope.TryGetValue(candidate.ScopeId, out var published))
            catalogByScope[candidate.ScopeId] = published with { Candidate = candidate };
    }

    private async Task RefreshManualInstallationAsync()
    {
        try
        {
            var report = await RefreshDiscoveryAsync(false); await Resume;
            // The catalog refresh is skipped when shutting down or when discovery was canceled.
            if (!closing && !closed && !report.Canceled)
                await RefreshFullRecognitionCatalogAsync(report, null);
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or ClientServiceUnavailableException
            or LocalIpcProtocolException or LocalIpcRequestFailedException or OperationCanceledException)
        { await Resume; }
        // Listeners are notified after a listed failure too. Other exceptions propagate and skip
        // this.
        RaiseChanged();
    }
    public Task RefreshStartupStatusAsync() => Enter(async () =>
    {
        // Only one read runs at a time, and only while the session is preparing.
        if (closed || !initialized || startupStatusReading || !SessionPhases.IsPreparing(GetSession().Phase)) return;
        startupStatusReading = true;
        try
        {
            await FollowAsync();
            PublishUnattendedTransition(); RaiseChanged();
        }
        finally { startupStatusReading = false; }
    });

    public Task ClearMtuCacheAsync() => Enter(async () =>
    {
        try
        {
            await env.Local.ClearMtuCacheAsync();
            await Resume;
            Publish("library", "MTU_CACHE_CLEARED", new(NoticeTone.Info,
                "MTU 缓存已清除", "下次加速时重新测量，不改变当前会话。"));
        }
        catch (Exception ex) when (ex is ClientServiceUnavailableException
            or LocalIpcProtocolException or LocalIpcRequestFailedException or NotSupportedException)
        {
            await Resume;
            Publish("library", "MTU_CACHE_CLEAR_FAILED", new(NoticeTone.Attention,
                "MTU 缓存未清除", ex.Message));
        }
        RaiseChanged();
    });

    public bool NicknameRequestPending => nicknameBusy;
    /// <summary>
    /// A value counts as known only when both the view and login are held and the login still
    /// matches the current nickname generation.
    /// </summary>
    public bool NicknameValueKnown =>
        nicknameView is not null && nicknameLogin is not null
        && IsCurrentNickname(nicknameLogin, nicknameGeneration);
}
