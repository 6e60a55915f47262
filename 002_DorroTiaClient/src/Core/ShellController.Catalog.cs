/*
 * Turns session snapshots and tunnel status into session notices, serves catalog pages from an
 * in-memory rule index, saves local records, and drives rule and image synchronization.
 * PublishUnattendedTransition first lets PublishCompletedSessionEnd handle a confirmed idle
 * tunnel. It then tries start failures, line or cleanup failures, and plain phase changes in that
 * order, and lastPublishedPhase stops the same phase from being announced twice. A catalog reset
 * increments catalogGeneration, so any older load still in flight returns null and leaves state
 * alone. Image requests are merged into requestedImageIds, searchImageIds and pendingImageIds, fed
 * to imageQueue, and SynchronizeImagesAsync is started only when the previous run has completed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using DorroTia.Client.Contracts;
using DorroTia.Client.Product.Services;
using DorroTia.Rules.Core;

namespace DorroTia.Client.Core;

public sealed partial class ShellController : IUserSessionCredentialSource
{
    /// <summary>
    /// Returns true when a notice was published or presentation state changed. Each branch below
    /// returns, so the earlier branches take priority over the plain phase-change handling at the
    /// end.
    /// </summary>
    private bool PublishUnattendedTransition()
    {
        // While another operation is busy nothing is published and false is returned, so the
        // caller will try again later.
        if (busy) return false;
        var session = GetSession();
        if (PublishCompletedSessionEnd(session)) return true;
        // The stop call is not awaited; it runs for every idle or ending phase, even if a branch
        // below returns early.
        if (session.Phase is SessionPhase.Idle or SessionPhase.Failed or SessionPhase.LocalLost
            or SessionPhase.ServerTerminated)
            StopAccelerationOptimizationAsync();
        // An account code is used only when the status is confirmed, the tunnel's user session
        // carries the controller's current operation key, and its error is an account error. A
        // non-null code suppresses the generic START_FAILED notices below.
        var accountCode = statusUnconfirmed ? null
            : controller?.OperationKey is { } operationKey
                && lastTunnelStatus?.UserSession is { } status
                && status.OperationKey == operationKey
                && Messages.IsSessionAccountError(status.ErrorCode)
            ? status.ErrorCode : null;
        var accountFailure = accountCode is not null && PublishSessionAccountFailure(accountCode, true);
        // Start-failure branch: the session never became active and is now stopping or failed,
        // with a real error that is not a line or cleanup failure and not one of the two
        // server-side ending codes.
        if (!sessionReachedActive
            && session.Phase is SessionPhase.Stopping or SessionPhase.Failed
            && !statusUnconfirmed
            && !ManagedTunnelDisconnectReason.IsLineFailure(session.ReasonCode)
            && !session.LocalCleanupFailed
            && (startFailure is not null || controller?.LastError is not null)
            && controller?.LastError is not "SESSION_TERMINATED" and not "INITIAL_ADMISSION_EXPIRED")
        {
            var changed = accountFailure || session.Phase != lastPublishedPhase;
            lastPublishedPhase = session.Phase;
            // startFailure is recorded once, so later passes through this branch only retry
            // ReturnFinishedStartToIdle and do not repeat the dialog.
            if (startFailure is null)
            {
                startFailure = ("START_FAILED", controller?.FailureStage, session.ReasonCode);
                if (accountCode is null)
                    Publish("session", "START_FAILED", Messages.Session(
                        "START_FAILED", controller?.FailureStage, session.ReasonCode) with { ShowDialog = true });
                changed = true;
            }
            return ReturnFinishedStartToIdle() || changed;
        }
        // Line or cleanup failure for the current operation. Once the session is Idle, this branch
        // continues only if a notice was already raised for this key, so its code can still be
        // updated.
        if ((ManagedTunnelDisconnectReason.IsLineFailure(session.ReasonCode)
                || session.LocalCleanupFailed)
            && !statusUnconfirmed
            && controller?.OperationKey is { } failedKey
            && lastTunnelStatus?.UserSession?.OperationKey == failedKey
            && (session.Phase != SessionPhase.Idle || lineFailureKey == failedKey))
        {
            // Example: tunnel Idle with no binding and a line-failure reason gives
            // LINE_DISCONNECTED; Idle with a cleanup failure but no line reason gives
            // LOCAL_STOP_RECOVERED; a tunnel still bound with cleanup failed gives
            // LOCAL_STOP_FAILED; otherwise LINE_DISCONNECTING.
            var code = lastTunnelStatus is { RuntimeState: "Idle", Binding: null }
                ? ManagedTunnelDisconnectReason.IsLineFailure(session.ReasonCode)
                    ? "LINE_DISCONNECTED" : "LOCAL_STOP_RECOVERED"
                : session.LocalCleanupFailed ? "LOCAL_STOP_FAILED" : "LINE_DISCONNECTING";
            // The same key and code were already published, so only the return-to-idle attempt is
            // repeated.
            if (lineFailureKey == failedKey && lineFailureCode == code) return ReturnFinishedStartToIdle();
            var text = Messages.Session(
                code, lastTunnelStatus?.UserSession?.FailureStage,
                lastTunnelStatus?.UserSession?.ErrorCode);
            // A local stop outcome after the user asked to stop, with no line failure, is still
            // listed but opens no dialog.
            if (code is "LOCAL_STOP_FAILED" or "LOCAL_STOP_RECOVERED"
                && lastTunnelStatus?.UserSession is { TerminationReason: "USER_STOP" }
                && !ManagedTunnelDisconnectReason.IsLineFailure(session.ReasonCode))
                text = text with { ShowDialog = false };
            PublishOperationFailureNotice(failedKey, code, text);
            // These two codes mean the tunnel is already idle, so presentation is reset at once.
            // The other codes keep the phase and wait for a later status.
            if (code is "LINE_DISCONNECTED" or "LOCAL_STOP_RECOVERED")
            {
                CompleteEndedSessionPresentation();
                return true;
            }
            lastPublishedPhase = session.Phase;
            ReturnFinishedStartToIdle();
            return true;
        }
        // With no phase change, the result depends only on whether an account failure notice was
        // published.
        if (session.Phase == lastPublishedPhase) return accountFailure;
        var previous = lastPublishedPhase;
        // Idle right after Stopping is a normal stop, so session facts and the target are dropped
        // before announcing it.
        if (session.Phase == SessionPhase.Idle
            && previous is SessionPhase.Stopping)
        {
            ClearSessionFacts(); target = null;
            Publish("session", "STOPPED", Messages.Session("STOPPED"));
        }
        lastPublishedPhase = session.Phase;
        if (session.Phase == SessionPhase.Active)
            Publish("session", "ACTIVE", Messages.Session("ACTIVE"));
        else if (session.Phase == SessionPhase.Failed && accountCode is null)
            Publish("session", "START_FAILED", Messages.Session("START_FAILED", session.FailureStage, session.ReasonCode) with { ShowDialog = true });
        // The last MessageText argument requests a dialog only for LocalLost, and not when the
        // reason is PolicyRevoked or SystemPowerTransition.
        if (session.Phase is SessionPhase.LocalLost or SessionPhase.ServerTerminated
            && previous is SessionPhase.Stopping)
        {
            ClearSessionFacts();
            var fault = Messages.Fault(session);
            Publish("session",
                session.Phase == SessionPhase.LocalLost ? "SESSION_LOST" : "SESSION_TERMINATED",
                new MessageText(NoticeTone.Fault, fault.What, fault.Network + fault.Next,
                    session.Phase == SessionPhase.LocalLost
                    && session.ReasonCode is not "PolicyRevoked" and not "SystemPowerTransition"));
        }
        return true;
    }

    /// <summary>
    /// Handles a session end that the tunnel has already confirmed as idle and unbound for the
    /// current operation. Returning false hands the snapshot back to the other branches of
    /// PublishUnattendedTransition.
    /// </summary>
    private bool PublishCompletedSessionEnd(SessionSnapshot session)
    {
        // Returns false without a signed-in workflow, with unconfirmed status, when already idle
        // with no target, when the status belongs to another operation, or after a local cleanup
        // failure.
        if (workflow?.Login is null || statusUnconfirmed
            || target is null && lastPublishedPhase == SessionPhase.Idle
            || lastTunnelStatus is not { RuntimeState: "Idle", Binding: null,
                UserSession.Phase: "Idle" or "Failed" } status
            || controller?.OperationKey != status.UserSession.OperationKey
            || session.LocalCleanupFailed)
            return false;
        // routeLost: an active session ended in the local runtime with ROUTE_UNAVAILABLE, and its
        // error code is not one that LineFailureReason maps to a line failure.
        var routeLost = sessionReachedActive && status.UserSession.FailureStage == "LocalRuntime"
            && status.UserSession.TerminationReason == "ROUTE_UNAVAILABLE"
            && status.UserSession.ErrorCode is not null
            && LineFailureReason(status.UserSession.ErrorCode) is null;
        // Account errors and unexpected error codes are left to the caller, unless the route was
        // lost or the failure came from session refresh.
        if (Messages.IsSessionAccountError(status.UserSession.ErrorCode)
            || status.UserSession.ErrorCode is not null and not "SESSION_TERMINATED"
                and not "INITIAL_ADMISSION_EXPIRED"
                && !routeLost && status.UserSession.FailureStage != "SessionRefresh")
            return false;
        // A notice already exists for this operation. Only a LOCAL_STOP_FAILED notice is replaced,
        // and only by SESSION_LOST after a route loss, reusing the same notice id.
        if (lineFailureKey == status.UserSession.OperationKey)
        {
            if (!routeLost || lineFailureCode != "LOCAL_STOP_FAILED") return false;
            PublishOperationFailureNotice(status.UserSession.OperationKey, "SESSION_LOST",
                Messages.Session("LOCAL_RUNTIME_FAILED", status.UserSession.FailureStage,
                    status.UserSession.ErrorCode));
            CompleteEndedSessionPresentation();
            return true;
        }
        // Otherwise this needs a route loss, a refresh-stage failure, a session phase of Idle or
        // ServerTerminated, or one of the listed termination reasons.
        if (!routeLost && status.UserSession.FailureStage != "SessionRefresh"
            && session.Phase is not (SessionPhase.Idle or SessionPhase.ServerTerminated)
            && status.UserSession.TerminationReason is not ("USER_STOP" or "ADMIN_REVOKED"
                or "ENTITLEMENT_EXHAUSTED" or "INSTANCE_ENDED" or "INSTANCE_CRASHED" or "ROUTE_UNAVAILABLE"))
            return false;
        // Route loss is reported as SESSION_LOST, a user stop as STOPPED, and every other end as
        // SESSION_TERMINATED.
        Publish("session", routeLost ? "SESSION_LOST"
            : status.UserSession.TerminationReason == "USER_STOP" ? "STOPPED" : "SESSION_TERMINATED",
            routeLost ? Messages.Session("LOCAL_RUNTIME_FAILED", status.UserSession.FailureStage,
                    status.UserSession.ErrorCode)
                : Messages.SessionEnded(status.UserSession.TerminationReason));
        CompleteEndedSessionPresentation();
        return true;
    }

    /// <summary>
    /// Keeps one notice per operation key. A new key draws a fresh id from noticeSequence, while
    /// the same key replaces that notice in place, so successive codes update it instead of
    /// stacking.
    /// </summary>
    private void PublishOperationFailureNotice(string key, string code, MessageText text)
    {
        if (lineFailureKey != key) lineFailureNoticeId = ++noticeSequence;
        lineFailureKey = key; lineFailureCode = code;
        var item = new Notice(lineFailureNoticeId, "session", code, text.Tone, text.Title, text.Detail,
            env.Clock(), text.ShowDialog, key);
        // If the earlier notice has already been trimmed from the list, it is inserted again as a
        // new unread item.
        var index = notices.FindIndex(item => item.Id == lineFailureNoticeId);
        if (index >= 0) notices[index] = item;
        else
        {
            notices.Insert(0, item);
            // The list is newest-first and capped at 60 entries, and the unread count never
            // exceeds the list length.
            if (notices.Count > 60) notices.RemoveAt(notices.Count - 1);
            unreadNotices = Math.Min(unreadNotices + 1, notices.Count);
        }
        lastNotice["session"] = item;
        Noticed?.Invoke(item);
    }

    /// <summary>
    /// Resets presentation to idle after a session has ended. Setting lastPublishedPhase to Idle
    /// turns a following Idle snapshot into a no-op in PublishUnattendedTransition.
    /// </summary>
    private void CompleteEndedSessionPresentation()
    {
        StopAccelerationOptimizationAsync();
        startFailure = null; target = null; ClearSessionFacts();
        // dismissedFault holds the controller state only when it is Failed or Idle, and is null
        // otherwise.
        dismissedFault = controller?.State is LocalConnectionState.Failed
            or LocalConnectionState.Idle ? controller.State : null;
        lastPublishedPhase = SessionPhase.Idle;
    }

    /// <summary>
    /// Maps three known codes to reason names, passes other line-failure codes through unchanged,
    /// and returns null for everything else.
    /// </summary>
    private static string? LineFailureReason(string reason) => reason switch
    {
        "ROUTE_UNAVAILABLE" => "RouteUnavailable",
        "ENTRY_CONNECTION_TIMEOUT" => "EntryConnectionTimeout",
        "LINE_CONNECTION_LOST" => "LineConnectionLost",
        _ when ManagedTunnelDisconnectReason.IsLineFailure(reason) => reason,
        _ => null
    };

    public IReadOnlyList<CatalogItem> Catalog => catalog;
    public bool HasCompleteCatalog => currentIndexAvailable;
    /// <summary>
    /// Once the complete index is loaded, browsing and lookup use it; before that they use only the
    /// pages loaded so far.
    /// </summary>
    public IReadOnlyList<CatalogItem> BrowseCatalog
        => HasCompleteCatalog ? currentCatalogItems! : catalog;
    public CatalogItem? FindCatalogItem(string scope)
        => currentIndexAvailable
            ? currentCatalogByScope!.GetValueOrDefault(scope)
            : catalogByScope.GetValueOrDefault(scope);
    /// <summary>
    /// A null cursor means the last page has been read.
    /// </summary>
    public bool CatalogHasMore => catalogCursor is not null;
    public bool CatalogLoading => catalogLoading;
    public bool CatalogLoaded => catalogLoaded;
    public string? CatalogErrorCode => catalogErrorCode;

    /// <summary>
    /// If an earlier rule sync failed and none is pending or polling, the sync is restarted.
    /// Otherwise the index is marked stale and a remote image sync is requested. independentImages
    /// keeps the reset load from requesting images again.
    /// </summary>
    public Task RefreshCatalogAsync() => Enter(async () =>
    {
        if (ruleSynchronizationFailed && !ruleSynchronizationPending && !ruleSynchronizationPolling)
            await BeginRuleSynchronizationAsync(indexLoadsNext: true);
        else
        {
            currentRuleIndexAvailable = false;
            RequestImageSynchronization(remote: true);
        }
        await LoadCatalogCoreAsync(reset: true, independentImages: true);
    });
    /// <summary>
    /// At the end of the catalog this does nothing.
    /// </summary>
    public Task LoadMoreCatalogAsync() => Enter(() =>
        catalogCursor is null ? Task.CompletedTask
            : LoadCatalogCoreAsync(reset: false));

    /// <summary>
    /// Loads pages until maxPages is reached, the catalog ends, another reset changes the
    /// generation, or the controller closes. With no limit and a complete index already loaded, it
    /// returns at once, because BrowseCatalog and FindCatalogItem already read the whole index.
    /// </summary>
    public Task ExtendCatalogForSearchAsync(int? maxPages = null, CancellationToken cancellationToken = default)
        => Enter(async () =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (maxPages is null && currentIndexAvailable) return;
            var generation = catalogGeneration;
            for (var page = 0; (maxPages is null || page < maxPages) && catalogCursor is not null
                    && generation == catalogGeneration && !closed; page++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var before = catalogCursor;
                var count = await LoadCatalogCoreAsync(reset: false, cancellationToken, independentImages: false);
                cancellationToken.ThrowIfCancellationRequested();
                // A null count (skipped, superseded or failed) or a cursor that did not move ends
                // the loop, so a stuck cursor cannot spin it forever.
                if (count is null || catalogCursor == before) break;
            }
        });

    /// <summary>
    /// Returns the number of items appended, or null. A non-reset call made during a load is
    /// dropped. A reset always proceeds and increments the generation, so older loads discard their
    /// results.
    /// </summary>
    private async Task<int?> LoadCatalogCoreAsync(bool reset, CancellationToken cancellationToken = default, bool independentImages = false)
    {
        if (catalogLoading && !reset) return null;
        if (reset) currentRuleIndexAvailable = false;
        var generation = reset ? ++catalogGeneration : catalogGeneration;
        var cursor = reset ? null : catalogCursor;
        catalogLoading = true; RaiseChanged();
        try
        {
            // The index is read again on a reset, or when no complete index is available.
            var readIndex = reset || !currentIndexAvailable;
            if (readIndex) await RefreshRuleIndexAsync(generation);
            await Resume;
            if (generation != catalogGeneration || closed) return null; CatalogItem[] items;
            string? next;
            // Binary search for the first item whose CandidateId sorts ordinally after the cursor,
            // assuming the items are ordered that way. Example: ids A, B, C, D with cursor B end
            // with start 2, so the page begins at C.
            var start = 0; var stop = currentCatalogItems!.Count;
            if (cursor is not null)
                while (start < stop)
                {
                    var middle = start + (stop - start) / 2;
                    if (string.CompareOrdinal(currentCatalogItems![middle].CandidateId, cursor) <= 0)
                        start = middle + 1; else stop = middle;
                }
            // Pages hold at most 16 items. The next cursor is the last id on the page, or null
            // when nothing follows.
            var count = Math.Min(16, currentCatalogItems!.Count - start);
            items = new CatalogItem[count];
            for (var index = 0; index < count; index++) items[index] = currentCatalogItems![start + index];
            next = start + count < currentCatalogItems!.Count ? items[^1].CandidateId : null;
            if (reset) { catalog = []; catalogByScope.Clear(); }
            // TryAdd skips ids that are already present, so overlapping pages never duplicate
            // entries.
            foreach (var item in items) if (catalogByScope.TryAdd(item.CandidateId, item)) catalog.Add(item);
            catalogCursor = next; catalogLoaded = true; catalogErrorCode = null;
            if (reset && !independentImages) RequestImageSynchronization(restart: false);
            // A successful index read also marks the service as checked and reachable.
            if (readIndex) service = service with { Checked = true, Reachable = true };
            return items.Length;
        }
        catch (Exception ex) when (ex is ClientServiceUnavailableException or LocalIpcProtocolException
                or LocalIpcRequestFailedException or InvalidDataException or JsonException or OperationCanceledException)
        {
            // Only the listed exception types are handled here; any other exception propagates to
            // the caller. A stale or closed load returns null silently.
            await Resume;
            if (generation != catalogGeneration || closed) return null;
            if (!independentImages) RequestImageSynchronization(restart: false);
            catalogErrorCode = ex is ClientServiceUnavailableException ? "SERVICE_UNREACHABLE"
                : "CATALOG_UNAVAILABLE";
            if (ex is ClientServiceUnavailableException) service = service with { Checked = true, Reachable = false };
        }
        finally
        {
            // Only the current generation clears the loading flag, so a superseded load cannot
            // clear the flag of the newer one. RaiseChanged still runs in every case.
            if (generation == catalogGeneration) catalogLoading = false;
            RaiseChanged();
        }
        return null;
    }
    public IReadOnlyList<LibraryEntry> Library => records.Library;
    public UiPreferences Preferences => records.Preferences;
    /// <summary>
    /// gameId is not used; the match is on ScopeId equal to candidateId.
    /// </summary>
    public LibraryEntry? FindLibrary(string candidateId, string? gameId = null)
        => records.Library.FirstOrDefault(entry => entry.ScopeId == candidateId);

    /// <summary>
    /// Checks run in this order: not in library, then bound by the active signed target or an
    /// accelerating app, then installed or still needing a directory.
    /// </summary>
    public BindingStage GetBindingStage(string candidateId, string? gameId = null)
    {
        var entry = FindLibrary(candidateId, gameId);
        if (entry is null) return BindingStage.NotAdded;
        var session = GetSession();
        if (session.Phase == SessionPhase.Active
            && ((session.Target is { Mode: TargetMode.Signed, IsApplicationGroup: false } current
                    && current.CandidateId == entry.ScopeId)
                || AppIsAccelerating(entry.ScopeId)))
            return BindingStage.BoundNow;
        return IsInstalled(candidateId) ? BindingStage.DirectoryConfirmed : BindingStage.NeedsDirectory;
    }
    private bool SaveRecords(LocalRecords next)
    {
        try
        {
            // When the records could not be read, saving is refused so the file on disk is not
            // overwritten.
            if (!recordsAvailable) throw new IOException("本机记录未能读取，未覆盖原文件。");
            env.Records.Save(next);
            // The library counts as changed only if its set of (GameId, ScopeId) pairs differs, so
            // a reordered or rebuilt list with the same pairs keeps the current images.
            var libraryChanged = recordsAvailable && !ReferenceEquals(records.Library, next.Library)
                && !records.Library.Select(e => (e.GameId, e.ScopeId)).ToHashSet()
                    .SetEquals(next.Library.Select(e => (e.GameId, e.ScopeId)));
            records = next; recordsAvailable = true;
            if (libraryChanged) RetainCurrentImages();
            return true;
        }
        catch (Exception ex) when (IsLocalStoreFailure(ex))
        {
            Publish("library", "RECORDS_NOT_SAVED", new MessageText(NoticeTone.Attention,
                "本机记录没有保存", ex is InvalidDataException ? "记录超出容量，已保留上次的内容。" : "请检查用户目录的权限和磁盘空间。"));
            return false;
        }
    }
    /// <summary>
    /// The preference change is kept in memory only if the save succeeds, but RaiseChanged runs
    /// either way.
    /// </summary>
    public void UpdatePreferences(Func<UiPreferences, UiPreferences> change)
    { RequireOwner(); var preferences = change(records.Preferences); SaveRecords(records with { Preferences = preferences }); RaiseChanged(); }
    public string RequestedAccessMode => "managed";
    /// <summary>
    /// Without an active, confirmed, uninterrupted session the result is null while the phase still
    /// holds a session, and "off" otherwise. When active, it is the tunnel's mode, defaulting to
    /// "off".
    /// </summary>
    public string? AdmittedAccessMode
        => GetSession().Phase != SessionPhase.Active || statusUnconfirmed || interrupted
            ? SessionPhases.HoldsSession(GetSession().Phase) ? null : "off"
            : lastTunnelStatus?.AccessProtectionMode ?? "off";
    /// <summary>
    /// Follows the same rules as AdmittedAccessMode, using the uppercase "OFF" and the tunnel's
    /// protection state.
    /// </summary>
    public string? AccessAdmissionState
        => GetSession().Phase != SessionPhase.Active || statusUnconfirmed || interrupted
            ? SessionPhases.HoldsSession(GetSession().Phase) ? null : "OFF"
            : lastTunnelStatus?.AccessProtectionMode is not null
                ? lastTunnelStatus.AccessProtectionState : "OFF";

    /// <summary>
    /// The next sync is scheduled an hour ahead before the call. A sync stays pending unless the
    /// caller loads the index next and rules report COMPLETE.
    /// </summary>
    private async Task BeginRuleSynchronizationAsync(bool indexLoadsNext = false)
    {
        nextRuleSynchronization = env.Clock().AddHours(1);
        currentRuleIndexAvailable = false; RequestImageSynchronization(remote: true);
        try
        {
            var synchronization = await env.Local.SynchronizeProcessGamesAsync();
            await Resume;
            if (!closed)
            {
                ruleSynchronizationFailed = synchronization.RuleState == "FAILED";
                ruleSynchronizationPending = !indexLoadsNext || synchronization.RuleState != "COMPLETE";
            }
        }
        catch (Exception ex) when (ex is ClientServiceUnavailableException
            or LocalIpcProtocolException or LocalIpcRequestFailedException)
        { await Resume; ruleSynchronizationFailed = true; }
    }

    /// <summary>
    /// Polls once for sync status. When a pending sync has left RUNNING, the catalog is reloaded
    /// and a failed run adds a notice. The polling flag is cleared in finally, so
    /// RefreshCatalogAsync can start a new sync afterwards.
    /// </summary>
    private async Task ObserveRuleSynchronizationAsync()
    {
        ruleSynchronizationPolling = true;
        try
        {
            var status = await env.Local.GetProcessRulesSynchronizationAsync();
            await Resume;
            if (closed) return;
            if (ruleSynchronizationPending && status.RuleState != "RUNNING")
            {
                ruleSynchronizationPending = false;
                ruleSynchronizationFailed = status.RuleState == "FAILED";
                await LoadCatalogCoreAsync(reset: true, independentImages: true);
                if (status.RuleState == "FAILED")
                    Publish("library", "RULE_SYNC_INCOMPLETE", new MessageText(
                        NoticeTone.Attention, "部分规则没有同步", "下次会再试。"));
            }
            RaiseChanged();
        }
        catch (Exception ex) when (ex is ClientServiceUnavailableException or LocalIpcProtocolException or LocalIpcRequestFailedException)
        {
            await Resume;
        }
        finally
        {
            ruleSynchronizationPolling = false;
        }
    }

    public void RequestCatalogArtwork(IEnumerable<string> gameIds) => SetVisibleCatalogItems(gameIds);
    public void RequestSearchArtwork(IEnumerable<string> gameIds)
        => RequestArtwork(gameIds, search: true);

    /// <summary>
    /// The in-flight download is cancelled only when its image was wanted for search alone. Ids
    /// also requested by the visible list stay pending.
    /// </summary>
    public void CancelSearchArtwork()
    {
        var drop = downloadingImageId is not null && searchImageIds.Contains(downloadingImageId)
            && !requestedImageIds.Contains(downloadingImageId);
        foreach (var gameId in searchImageIds.Where(gameId => !requestedImageIds.Contains(gameId)))
            pendingImageIds.Remove(gameId);
        searchImageIds.Clear();
        if (!drop) return;
        imageCancellation?.Cancel(); imageRefreshRequested = true;
    }

    /// <summary>
    /// Search requests skip games that already have artwork. available records that some search id
    /// still needs artwork, so repeating a search still wakes the synchronizer even when no ids are
    /// new.
    /// </summary>
    private void RequestArtwork(IEnumerable<string> gameIds, bool search)
    {
        if (closed || closing || env.Media is null || !presentation.CanSynchronizeImages) return;
        var changed = false;
        var available = false;
        foreach (var gameId in gameIds)
        {
            if (search && presentation.ArtworkFor(gameId) != null) continue;
            available = true;
            if ((search ? searchImageIds : requestedImageIds).Add(gameId))
            {
                if (pendingImageIds.Add(gameId)) imageQueue.Enqueue(gameId);
                changed = true;
            }
        }
        if (!changed && !(search && available)) return;
        // When no image map exists yet and the rule index is ready, a full image sync is started
        // instead of a queue refresh.
        if (imageSynchronization.IsCompleted && imageByGame is null && currentRuleIndexAvailable)
        {
            RequestImageSynchronization();
            return;
        }
        imageRefreshRequested = true;
        // A new task starts only after the previous one has completed; otherwise only
        // imageRefreshRequested is set.
        if (imageSynchronization.IsCompleted) imageSynchronization = SynchronizeImagesAsync();
    }

    /// <summary>
    /// Trims requestedImageIds to visible items plus detected library games, adds any of those not
    /// yet present, and queues every requested and search id not already pending.
    /// </summary>
    private void RequestImageSynchronization(bool remote = false, bool restart = true)
    {
        if (closed || closing || env.Media is null || !presentation.CanSynchronizeImages) return;
        requestedImageIds.IntersectWith(visibleContentIds.Concat(records.Library
            .Where(e => e.Detected).Select(e => e.GameId)));
        requestedImageIds.UnionWith(visibleContentIds
            .Concat(records.Library.Where(e => e.Detected).Select(e => e.GameId)));
        foreach (var gameId in requestedImageIds.Concat(searchImageIds))
            if (pendingImageIds.Add(gameId)) imageQueue.Enqueue(gameId);
        // While a sync is running with no refresh index, a request that is not both remote and
        // restarting only flags a refresh. Any other request cancels the run and starts again.
        if ((!remote || !restart) && !imageSynchronization.IsCompleted && imageRefreshIndex is null)
        {
            imageRefreshRequested = true;
            return;
        }
        // The local rule index is passed on only for a non-remote request while that index is
        // available; otherwise it is null.
        imageRefreshIndex = !remote && currentRuleIndexAvailable ? currentRuleIndex : null;
        imageCatalog = null;
        imageByGame = null;
        imageCancellation?.Cancel();
        imageRefreshRequested = true;
        if (imageSynchronization.IsCompleted) imageSynchronization = SynchronizeImagesAsync();
    }
}
