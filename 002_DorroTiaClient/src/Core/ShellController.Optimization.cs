using System.ComponentModel;
using DorroTia.Client.Contracts;
using DorroTia.Client.Product;
using DorroTia.Client.Product.Services;
using DorroTia.Client.Product.Discovery;
using DorroTia.Client.Product.Recognition;
using DorroTia.Rules.Core;
using System.Net.NetworkInformation;

namespace DorroTia.Client.Core;

public sealed partial class ShellController : IUserSessionCredentialSource
{
    /// <summary>Reads only the active full-size chart lines; a miss keeps the shell state.</summary>
    public Task<IReadOnlyList<PerformanceTimelinePoint>?> ReadGameMonitoringTimelineAsync(
        Guid recordingId, DateTimeOffset at, DateTimeOffset through, long? timelineBytes) => Enter(async () =>
    {
        // A closing or closed shell returns null without contacting the local service.
        if (closing || closed) return null;
        try
        {
            // A five-second budget; a timeout surfaces as OperationCanceledException, which
            // OptimizationFailure accepts, so it becomes a null miss rather than a fault.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var window = await env.Local.GetGameMonitoringReportAsync(new(recordingId, null)
                { TimelineAt = at, TimelineThrough = through, TimelineBytes = timelineBytes }, timeout.Token);
            // Shutdown may begin during the await, so the state is checked again after resuming.
            await Resume;
            return closing || closed ? null : window.Timeline;
        }
        catch (Exception e) when (OptimizationFailure(e)) { await Resume; return null; }
    });

    /// <summary>Reads the current monitoring report. A read/projection miss hides it for the
    /// current request.</summary>
    public Task<GameMonitoringReport?> ReadGameMonitoringReportAsync(
        Guid recordingId, PerformanceStreamId? stream = null) => Enter(async () =>
    {
        // A closing or closed shell returns null without contacting the local service.
        if (closing || closed) return null;
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var report = await env.Local.GetGameMonitoringReportAsync(
                new(recordingId, stream), timeout.Token);
            await Resume;
            if (closing || closed) return null;
            // A reused control may still be building a previous report. Only current identity may render.
            if (report.Performance.RecordingId != recordingId) return null;
            return report;
        }
        catch (Exception e) when (OptimizationFailure(e))
        {
            // Failures are resumed onto the shell context before returning null, matching the
            // success path.
            await Resume;
            return null;
        }
    });

    (long Enabling, long Removal) OptimizationIntent(string id, bool enabling = true)
    {
        // The add/enable revision and this product's removal revision form one snapshot. A later
        // removal cannot publish an older add/enable decision, but different products remain independent.
        return (enabling ? optimizationDisableRevision : 0, optimizationRemovalRevisions.GetValueOrDefault(id));
    }

    public bool OptimizationBusy => optimizationBusy;

    /// <summary>
    /// Reports active while a legacy acceleration selection exists, even when the saved preference
    /// is off.
    /// </summary>
    public bool GameOptimizationActive => records.Preferences.GameOptimizationEnabled || accelerationOptimization is not null;

    public GameOptimizationStatus OptimizationStatus => optimizationStatus;

    public string? OptimizationMessage => optimizationMessage;

    OptimizationSelection CurrentSelection(OptimizationSelection selection)
    {
        // Fresh catalog installation facts own candidate root/exec/AC. Saved session identity and
        // UIA/display-name anchors are preserved so launch observations can still associate.
        if (!installedProducts.TryGetValue(selection.Query.RecognitionId, out var current))
            return installationFactsReady && selection.Query.SpecifiedApplicationPath is null
                ? selection with
                {
                    // Query has no normal clear-installation operation. Construct the strict
                    // fallback shape once, so it disappears completely from DTO caps and daemon
                    // selection.
                    Query = selection.Query with
                    {
                        InstallationRoots = Array.Empty<string>(),
                        CatalogInstallations = Array.Empty<GameSessionInstallationEvidence>(),
                        AssociationComplete = true
                    }
                }
                : selection;
        // An installed product's fresh query replaces the saved query, with its launch observation
        // fields cleared.
        return selection with { Query = SelectionQuery(current) };
    }

    static GameSessionQuery SelectionQuery(GameSessionQuery query) => query with
    {
        // Launch is current observation, not saved identity. Its exact fields and the
        // continuity counter are a matched group and must vanish together.
        Launch = null, SeenRevision = 0,
        // ObservationId comes from the cold-start boundary in the same group.
        ObservationId = Guid.Empty
    };

    /// <summary>Saved user choices, plus a second identity from the last completed catalog refresh.</summary>
    public IReadOnlyList<OptimizationSelection> OptimizationSelections =>
        (records.OptimizationSelections ?? []).Concat(accelerationOptimization is null ? [] : [accelerationOptimization])
            .DistinctBy(static s => s.Query.RecognitionId).Select(CurrentSelection).ToArray();

    public Task<bool> AddOptimizationApplicationAsync(string path) => Enter(async () =>
    {
        if (closing || closed || optimizationBusy) return false;
        try
        {
            // Shell owns only path acceptance. The product domain creates and validates the
            // complete catalog-search intent, including its EXE-basename candidate anchor.
            var direct = DorroTia.Client.Product.Recognition.UserSpecifiedApplication.Create(path);
            // The display name is the last backslash-separated segment of the executable path.
            return await SaveOptimizationSelectionAsync(new(direct.ExecutablePath.Split('\\').Last(),
                direct.CreateSessionQuery()));
        }
        catch (Exception e) when (e is ArgumentException or InvalidDataException)
        {
            // Only path validation errors are turned into the pick-an-EXE message; other
            // exceptions propagate.
            optimizationMessage = "请选择游戏的 EXE。";
            RaiseChanged();
            return false;
        }
    });

    public Task<bool> AddOptimizationProductAsync(string id, bool enable = false) => Enter(async () =>
    {
        if (closing || closed || optimizationBusy) return false;
        var readyProducts = RecognitionProducts;
        // Only ids in the currently ready catalog can be added; anything else returns false
        // without saving.
        if (!readyProducts.Any(p => p.RecognitionId == id)) return false;
        // Launch observation fields are stripped, so only catalog identity is saved.
        return await SaveOptimizationSelectionAsync(new(id, SelectionQuery(installedProducts.GetValueOrDefault(id) ?? new GameSessionQuery(id, []))), enable);
    });

    async Task<bool> SaveOptimizationSelectionAsync(OptimizationSelection selection, bool enable = false)
    {
        // Any earlier selection with the same RecognitionId is dropped, so each id is stored at
        // most once and the new one goes last.
        var current = (records.OptimizationSelections ?? [])
            .Where(s => s.Query.RecognitionId != selection.Query.RecognitionId).Append(selection).ToArray();
        // Persist first; on failure the revision and service state are left untouched.
        if (!SaveRecords(records with { OptimizationSelections = current }))
            return false;
        // Bumped only after the selection is durable.
        powerPolicyRevision++;
        // Enabling goes through the full validation and save path, reusing the saved priority and
        // QoS choices.
        if (enable)
            return await SetGameOptimizationAsync(true, records.Preferences.GameCpuPriority, records.Preferences.GameExecutionQos);
        // The service is told about the new selection only while optimization is enabled;
        // otherwise the change is only saved.
        if (records.Preferences.GameOptimizationEnabled)
        {
            // Set before sending, so a failed or unconfirmed send leaves reconciliation pending.
            optimizationSyncPending = true;
            await SendOptimizationAsync();
        }
        RaiseChanged();
        return true;
    }

    public Task RemoveOptimizationSelectionAsync(string id) => Enter(async () =>
    {
        if (closing || closed || optimizationBusy) return;
        // Record the consumed revision only after the saved objects are durable. The path
        // selection and legacy accelerationOptimization may name the same product; both obey
        // one decision, while unrelated identities remain independent.
        var (accelerationRevision, savedRevision) = OptimizationIntent(id);
        var removed = records.OptimizationSelections?.FirstOrDefault(s => s.Query.RecognitionId == id);
        var savedSelections = removed is null
            ? records.OptimizationSelections
            : records.OptimizationSelections?.Where(s => !ReferenceEquals(s, removed)).ToArray() ?? [];
        var removalRevisions = optimizationRemovalRevisions;
        // The removal revision advances only when a saved selection with this id existed; removing
        // only the acceleration selection leaves it unchanged.
        if (removed is not null) removalRevisions = removalRevisions.SetItem(id, removalRevisions.GetValueOrDefault(id) + 1);
        // A save failure leaves removal revisions and acceleration state as they were.
        if (!SaveRecords(records with { OptimizationSelections = savedSelections })) { optimizationMessage = "选择没有保存。"; RaiseChanged(); return; }
        // Published only after SaveRecords succeeded, matching the rule above.
        optimizationRemovalRevisions = removalRevisions;
        optimizationDisableRevision++;
        accelerationOptimizationScope = null;
        accelerationOptimizationRequest = null;
        accelerationOptimization = null;
        // The consumer is active; one snapshot changes generation/control-plane and no process poll.
        optimizationSyncPending = true;
        await SendOptimizationAsync();
    });

    public Task<bool> SetGameOptimizationAsync(bool enabled, bool cpuPriority, bool executionQos, GameCpuAffinityPolicy? cpuAffinity = null) => Enter(async () =>
    {
        if (closing || closed || optimizationBusy) return false;
        var affinity = cpuAffinity ?? records.Preferences.GameCpuAffinity;
        // Enabling needs at least one selection and at least one policy; an affinity of 0 counts
        // as no affinity policy. Disabling is always allowed.
        if (enabled && (OptimizationSelections.Count == 0 || !cpuPriority && !executionQos && affinity == 0))
        {
            optimizationMessage = "请先选择游戏，并至少启用一项资源策略。";
            RaiseChanged();
            return false;
        }
        // The new preferences are persisted before the service is contacted; a failed save sends
        // nothing.
        var saved = records with
        { Preferences = records.Preferences with
          { GameOptimizationEnabled = enabled, GameCpuPriority = cpuPriority, GameExecutionQos = executionQos, GameCpuAffinity = affinity } };
        if (!SaveRecords(saved))
        {
            optimizationMessage = "设置没有保存，已停止调整。";
            RaiseChanged();
            return false;
        }
        // Disabling advances the disable revision and drops every acceleration selection.
        if (!enabled)
        {
            optimizationDisableRevision++;
            accelerationOptimizationScope = null;
            accelerationOptimizationRequest = null;
            accelerationOptimization = null;
        }
        optimizationSyncPending = true;
        // configure/disable returns only after the service has gated scheduling or
        // rolled every unowned prior state back; UI copy follows that answer, not the send call.
        var accepted = await SendOptimizationAsync();
        RaiseChanged();
        return accepted;
    });

    GameOptimizationConfiguration OptimizationConfiguration()
    {
        // When the preference is off, saved selections are excluded but a legacy acceleration
        // selection is still sent. DistinctBy keeps the saved selection over an acceleration entry
        // with the same id.
        var selections = (!records.Preferences.GameOptimizationEnabled ? []
            : records.OptimizationSelections ?? []).Concat(accelerationOptimization is null ? [] : [accelerationOptimization])
            .DistinctBy(static s => s.Query.RecognitionId).Select(CurrentSelection).Where(s => s.Query.InstallationRoots.Count > 0).Select(s => s.Query).ToArray();
        // Selections without installation roots are dropped, including uninstalled products that
        // CurrentSelection cleared, and none left means Disabled.
        if (selections.Length == 0) return GameOptimizationConfiguration.Disabled;
        return new(true, records.Preferences.GameCpuPriority, records.Preferences.GameExecutionQos, selections) { CpuAffinity = records.Preferences.GameCpuAffinity };
    }

    async Task<bool> SendOptimizationAsync(bool stop = false)
    {
        // SetPower, barrier and disable reconciliation form one transaction, including the entry
        // from StopApplication. UI generation still increases immediately above.
        await optimizationLane.WaitAsync();
        await Resume;
        try
        {
            // A stop still runs while closing, so shutdown can release service state.
            if (!stop && (closing || closed)) return false;
            optimizationBusy = true; RaiseChanged();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            // A stop always sends Disabled, whatever the saved preferences say.
            optimizationStatus = await env.Local.ConfigureGameOptimizationAsync(stop
                ? GameOptimizationConfiguration.Disabled : OptimizationConfiguration(), timeout.Token);
            await Resume;
            // Sync stays pending whenever the service's enabled state differs from the desired
            // one, e.g. desired enabled but the service reports disabled.
            optimizationSyncPending = optimizationStatus.Enabled != (!stop && OptimizationConfiguration().Enabled);
            optimizationMessage = DescribeOptimizationError(optimizationStatus.Error);
            if (optimizationStatus.Error is not null)
                LocalDiagnostics.Error("optimization.configure", $"Service could not apply optimization: {optimizationStatus.Error}; pendingRecovery={optimizationStatus.PendingRecovery}");
            // The generic unconfirmed message is used only when the service gave no error of its
            // own.
            if (optimizationMessage is null && (optimizationSyncPending || optimizationStatus.PendingRecovery > 0))
                optimizationMessage = "调整或恢复未确认，已停止调整。";
        }
        catch (Exception e) when (OptimizationFailure(e))
        {
            await Resume;
            LocalDiagnostics.Error("optimization.configure", "Could not apply or release process optimization", e);
            // An APPLY may already have changed service state. A failed ack/timeout is unknown,
            // not confirmed success, and must keep reconnect/release/recovery reconciliation.
            optimizationSyncPending = true;
            optimizationMessage = "游戏优先暂不可用，当前状态未确认。";
        }
        finally { optimizationBusy = false; optimizationLane.Release(); RaiseChanged(); }
        // True only for a confirmed result: in sync, no service error and no pending recovery.
        return !optimizationSyncPending && optimizationStatus.Error is null && optimizationStatus.PendingRecovery == 0;
    }

    public Task RefreshGameOptimizationAsync() => Enter(async () =>
    {
        // The polling flag keeps overlapping polls from queueing on the lane.
        if (closing || closed || optimizationBusy || optimizationPolling) return;
        optimizationPolling = true;
        await optimizationLane.WaitAsync();
        await Resume;
        try
        {
            if (closing || closed) return;
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            optimizationStatus = await env.Local.GetGameOptimizationAsync(timeout.Token);
            await Resume;
            optimizationMessage = DescribeOptimizationError(optimizationStatus.Error);
        }
        catch (Exception e) when (OptimizationFailure(e))
        {
            await Resume;
            LocalDiagnostics.Error("optimization.poll", "Could not read process optimization state", e);
            optimizationMessage = "游戏优先暂不可用，当前状态未确认。";
        }
        finally { optimizationLane.Release(); optimizationPolling = false; }
        // Reconcile only after a poll without errors. While the preference is enabled, wait until
        // no recovery is pending before applying again.
        if (!closing && !closed && optimizationStatus.Error is null && optimizationMessage is null
            && (optimizationSyncPending || OptimizationConfiguration().Enabled != optimizationStatus.Enabled)
            && (!records.Preferences.GameOptimizationEnabled || optimizationStatus.PendingRecovery == 0))
            await SendOptimizationAsync();
        RaiseChanged();
    });

    /// <summary>
    /// Cancellation is included so request timeouts count as soft service misses.
    /// </summary>
    static bool OptimizationFailure(Exception e) => e is ClientServiceUnavailableException
        or LocalIpcProtocolException or LocalIpcRequestFailedException or OperationCanceledException or NotSupportedException or IOException;

    /// <summary>
    /// Unknown error codes fall back to the generic could-not-confirm text.
    /// </summary>
    static string? DescribeOptimizationError(string? error) => error switch
    {
        null => null,
        "RECOVERY_PENDING" => "上次调整还没有恢复，暂不应用新的调整。",
        "OPTIMIZATION_OPEN_IN_ANOTHER_WINDOW" => "另一个星渡窗口正在管理游戏优先。",
        "RECOVERY_JOURNAL_UNREADABLE" => "恢复记录无法读取，请查看“设置”里的诊断。",
        _ => "暂时无法确认游戏状态。"
    };

    Task<DiscoveryReport> RefreshDiscoveryAsync(bool force = false)
    {
        // A new external check takes ownership, even when it reuses an already running detached task.
        if (!discovery.IsRunning && (force || discovery.Cached is null)) lastInstallationRefresh = env.Clock();
        return discovery.RefreshAsync(force);
    }

    void RefreshInstallationsWhenDue()
    {
        // Catalog evidence enables focused launch scans even without legacy visible sessions.
        if (closing || closed || busy || installationRefresh is { IsCompleted: false }
            || !(target is { Mode: TargetMode.Signed, GameMode: "PROCESS" }
                    && SessionPhases.HoldsSession(GetSession().Phase)
                || sessionQueries.Count != 0 || HasSelectedCatalogProducts || installationFactsReady)
            || !installationRefreshPending
               && env.Clock() - lastInstallationRefresh < TimeSpan.FromMinutes(1)) return;
        installationRefresh = RefreshInstallationFactsAsync();
    }

    async Task RefreshInstallationFactsAsync()
    {
        // A selected game may not have a current visible session. Its fixed EXE content still
        // revises the candidate; other incompatible bodies are clipped per installation.
        var previous = discovery.Cached;
        // Forced, so the catalog is rescanned even when a cached report exists.
        var report = await RefreshDiscoveryAsync(true);
        await Resume;
        if (closing || closed || report.Canceled) return;
        try
        {
            // The pending flag is consumed here, so a later change has to set it again.
            var force = installationRefreshPending; installationRefreshPending = false;
            // Detached join changes must not be lost by a deduplicated user refresh.
            if (!force && sessionQueries.Count == 0 && !HasSelectedCatalogProducts && !installationFactsReady) return;
            // The full recognition catalog is rebuilt only when forced or when the report changed;
            // a null Failures list compares as empty.
            if (force || previous is null || previous.Partial != report.Partial
                || previous.Canceled != report.Canceled
                || !previous.Items.SequenceEqual(report.Items)
                || !(previous.Failures ?? []).SequenceEqual(report.Failures ?? []))
                await RefreshFullRecognitionCatalogAsync(report);
        }
        catch (Exception e) when (e is IOException or InvalidDataException or ArgumentException
            or ClientServiceUnavailableException or LocalIpcProtocolException or LocalIpcRequestFailedException or OperationCanceledException) { await Resume; }
    }

    public IReadOnlyList<RecognitionProductDescription> RecognitionProducts => recognition.Catalog.Products;

    public IReadOnlyList<string> RecognitionCatalogDiagnostics => recognition.Catalog.CatalogDiagnostics;

    /// <summary>
    /// Ids without a full-product binding stand as given.
    /// </summary>
    string CanonicalRecognitionId(string id) =>
        recognition.Catalog.FullProductBindings.GetValueOrDefault(id) ?? id;

    public GameSessionSnapshot? GameSessions(string recognitionId) =>
        gameSessions.GetValueOrDefault(CanonicalRecognitionId(recognitionId));

    long SessionGeneration(string id) => sessionGenerations.GetValueOrDefault(id);

    /// <summary>
    /// Generations start at 0, so the first request for an id gets 1.
    /// </summary>
    long NextSessionGeneration(string id) => sessionGenerations[id] = SessionGeneration(id) + 1;

    /// <summary>
    /// A request stays current only while no newer generation was issued for the id and the shell
    /// is open.
    /// </summary>
    bool CurrentSessionRequest(string id, long generation) => !closing && !closed && SessionGeneration(id) == generation;

    SemaphoreSlim SessionLane(string id)
    {
        // Lanes are created lazily with one slot per id and are never removed here.
        if (!sessionLanes.TryGetValue(id, out var lane)) sessionLanes[id] = lane = new(1, 1);
        return lane;
    }

    void ReleaseUnusedRuleBodies()
    {
        // Keep only current names, installed products, surviving selections/target, and member
        // evidence; a successful full catalog replaces the released products.
        if (busy || !visibleRules.IsCompleted || installationRefresh is { IsCompleted: false }) return;
        var retained = visibleContentIds.Concat(records.Library.Select(item => item.GameId))
            .Concat(installedProducts.Keys).Concat(sessionQueries.Keys).Concat(SelectedCatalogIntents.Select(item => item.Query.RecognitionId)).ToHashSet(StringComparer.Ordinal);
        if (target?.CandidateId is string candidateId && currentNetworkViews.TryGetValue(candidateId, out var currentView))
            retained.Add(currentView.GameId);
        // Transitive closure over members and related products; retained.Add returns false for ids
        // already seen, so each id is queued once and cycles end.
        var pending = new Queue<string>(retained);
        while (pending.TryDequeue(out var id))
        {
            // A retained union keeps its strong members, but not unrelated races in the same family.
            if (currentRuleEntries.TryGetValue(id, out var entry))
                foreach (var member in entry.MemberGameIds)
                    if (retained.Add(member)) pending.Enqueue(member);
            if (discovery.Cached is DiscoveryReport report)
                foreach (var relatedId in recognition.RelatedProductIds(id, report))
                    if (retained.Add(relatedId)) pending.Enqueue(relatedId);
        }
        // Only documents outside the retained set are released.
        var releasable = currentRuleDocuments.Keys.Where(id => !retained.Contains(id)).ToArray();
        if (releasable.Length == 0) return;
        foreach (var id in releasable) currentRuleDocuments.Remove(id);
    }

    void PublishCurrentRecognition()
    {
        // Capture rows and complete bodies together. A later catalog install publishes a new gate
        // without mutating the one selected prepared view under an in-flight recognition pass.
        recognitionCatalogGeneration++;
        recognition = new(RecognitionProjection.Current);
        fullRecognitionResolution = null;
        // New generation is a stable barrier. No grant or independent open is inferred from family;
        // PreparedFamily and open/propose/register retain cross-parse cache authority.
        var projectionFamilies = GameRuleCatalog.PackageFamilies(recognition.Catalog);
        // Package families are pushed to the environment only when the family object itself
        // changes.
        if (!ReferenceEquals(publishedPackageFamilies, projectionFamilies))
        {
            env.SetRulePackageFamilies(projectionFamilies);
            publishedPackageFamilies = projectionFamilies;
        }
    }

    async Task RefreshRuleIndexAsync(long? expectedGeneration = null)
    {
        // A stale task may finish after rollback/shutdown without publishing metadata or bodies.
        var requestGeneration = expectedGeneration ?? catalogGeneration;
        var bytes = await env.Local.ReadGameRuleContentAsync(null, ruleContentCancellation.Token);
        await Resume;
        if (closing || closed || requestGeneration != catalogGeneration) return;
        var parsed = await Task.Run(() => GameRuleParser.ReadIndex(bytes), ruleContentCancellation.Token);
        await Resume;
        // Rows and bodies are a sandwich: snapshot both before the parallel CPU preparation,
        // then only expose show presentation after both still describe the same old pair.
        while (true)
        {
            if (closing || closed || requestGeneration != catalogGeneration) return;
            var previousProjection = RecognitionProjection;
            var previousCatalog = previousProjection.Current;
            var metadata = presentation.CopyMetadata();
            var metadataRevision = presentation.MetadataRevision;
            var documents = currentRuleDocuments.Values.ToArray();
            var prepared = await Task.Run(() =>
            {
                // Prepare only this snapshot's local objects. Show still publishes an equal generation
                // composite atomically after the same bindings recheck used by strict recognition.
#if ABSENT_API
                var entries = parsed.Entries.ToDictionary(e => e.GameId, StringComparer.Ordinal);
                var byId = parsed.Processes.ToDictionary(p => p.Id, StringComparer.Ordinal);
                var items = parsed.Processes.Select(p => new CatalogItem(p, metadata.Get(p.Id), entries, byId)).ToArray();
                var byScope = items.ToDictionary(i => DorroTia.Client.Product.Recognition.GameRuleCatalog.ScopeKey(
                        i.ProcessGame.PackageFamilyName, i.Presentation.DisplayName),
                    i => i, StringComparer.Ordinal);
                // One pure derivation feeds all independent UI and strict recognition reads.
                var views = parsed.ResolveAll(documents);
                return (entries, byId, Items: new System.Collections.ObjectModel.ReadOnlyCollection<CatalogItem>(items), byScope,
                    Projection: new DorroTia.Client.Product.Recognition.GameRuleCatalogProjection(
                        parsed, documents, byId, entries, byScope, views));
#else
                var entries = parsed.Games.ToDictionary(e => e.GameId, StringComparer.Ordinal);
                var byId = parsed.NetworkViews().DistinctBy(p => p.ScopeId).ToDictionary(p => p.ScopeId, StringComparer.Ordinal);
                // Sorted by candidate id, the order the catalog pages are cut in.
                var items = byId.Values.Select(p => metadata.Resolve(IndexCandidate(p)))
                    .OrderBy(i => i.CandidateId, StringComparer.Ordinal).ToArray();
                var byScope = items.ToDictionary(i => i.CandidateId, i => i, StringComparer.Ordinal);
                return (entries, byId, Items: new System.Collections.ObjectModel.ReadOnlyCollection<CatalogItem>(items), byScope,
                    Projection: new DorroTia.Client.Product.Recognition.GameRuleCatalogProjection(parsed, documents));
#endif
            }, ruleContentCancellation.Token);
            await Resume;
            if (closing || closed || requestGeneration != catalogGeneration) return;
            // No fake revision is introduced for daemon cache stability. A retryable mismatch marks
            // this snapshot obsolete without blocking. The result is a concurrent candidate only if
            // the current in-memory/local bindings equal the full provenance it was prepared from.
            if (!ReferenceEquals(previousCatalog, RecognitionProjection.Current)
                || presentation.MetadataRevision != metadataRevision) continue;
            currentRuleIndex = parsed;
            currentRuleEntries = prepared.entries;
            currentNetworkViews = prepared.byId;
            currentCatalogItems = prepared.Items;
            currentCatalogByScope = prepared.byScope;
            RecognitionProjection = prepared.Projection;
            presentation.AcceptMetadata(metadata);
            currentIndexAvailable = true;
#if ABSENT_API
            // After a new index is published, default bodies are dropped from the document,
            // generation and known-id caches.
            foreach (var id in currentRuleDocuments.Keys.Where(DefaultBodyIds.Contains).ToArray())
                currentRuleDocuments.Remove(id);
            foreach (var id in currentRuleBodyGenerations.Keys.Where(DefaultBodyIds.Contains).ToArray())
                currentRuleBodyGenerations.Remove(id);
            knownRuleBodyIds.RemoveWhere(DefaultBodyIds.Contains);
#endif
            currentRuleIndexAvailable = true;
            installationIdentificationPending = true; PublishCurrentRecognition();
            // Reselect unfinished catalog intent against the replacement projection. Removal revisions
            // remain the user's decision across foreground/background races. Exact engine-neutral
            // UIA/EXE/title/roots facts select; an exact cloud process is only a structured candidate.
            foreach (var intent in SelectedCatalogIntents.ToArray())
            {
                // EnsureRecognitionBodyAsync awaits, so the shell and generation are checked again
                // for each intent.
                if (closing || closed || requestGeneration != catalogGeneration) return;
                var id = intent.Query.RecognitionId;
                if (currentRuleEntries.ContainsKey(id) && !RecognitionProjection.IsBodyCurrent(id))
                    await EnsureCurrentRuleBodiesAsync(id);
            }
            if (sessionQueries.Count > 0 || HasSelectedCatalogProducts)
                if (discovery.Cached is { } report) await RefreshFullRecognitionCatalogAsync(report);
            return;
        }
    }

    internal Task RefreshRuleBodiesAsync(string gameId) => RefreshRuleBodiesCoreAsync(gameId, false, true, default);
}
