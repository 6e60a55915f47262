/*
 * Keeps the shell controller's game library, artwork cache and game monitoring state in step with
 * the stored records and the local service. Library edits rebuild the record list, persist it
 * through SaveRecords and then call RaiseChanged. Image work runs in one loop that drains a queue
 * of game ids against a catalog loaded once per round. Monitoring calls share monitoringLane so
 * that configure and status requests never overlap. Public mutators call RequireOwner first, and
 * the asynchronous operations run inside Enter.
 */
using DorroTia.Client.Contracts;
using DorroTia.Client.Product.Discovery;
using DorroTia.Client.Product.Recognition;
using DorroTia.Client.Product.Services;
using DorroTia.Rules.Core;

namespace DorroTia.Client.Core;

public sealed partial class ShellController : IUserSessionCredentialSource
{
    /// <summary>
    /// Runs rounds while imageRefreshRequested stays set. Each round gets its own token source,
    /// published in imageCancellation so StopImageSynchronizationAsync can cancel it. A cancelled
    /// or failed round goes back to the loop test instead of ending the task.
    /// </summary>
    private async Task SynchronizeImagesAsync()
    {
        // Task.Yield hands an incomplete task back to the caller before any synchronization work
        // starts.
        await Task.Yield();
        // Clearing the flag at the top of the round means a request made during the round sets it
        // again and starts another pass.
        while (imageRefreshRequested && !closed && !closing)
        {
            imageRefreshRequested=false;
            var index=imageRefreshIndex; using var round=new CancellationTokenSource(); imageCancellation=round;
            try{
            // The catalog is fetched only when none is loaded. It comes from the captured index
            // when there is one, otherwise from the media service.
            if(imageByGame==null){var latest=index!=null?index.NetworkViews().ToArray():await env.Media.ListAsync(round.Token);
            await Resume;round.Token.ThrowIfCancellationRequested();if(closed||closing)break;
            // imageCatalog is kept only for a full media listing, so RetainCurrentImages does
            // nothing for index-based rounds.
            imageCatalog=index==null?latest:null;
            // DistinctBy keeps the first game for each id, so a duplicate id in the listing cannot
            // make ToDictionary throw.
            imageByGame=latest.DistinctBy(game=>game.GameId).ToDictionary(game=>game.GameId,StringComparer.Ordinal);
            // For a full listing, a requested id is dropped only when it is neither in the catalog
            // nor in the library or the current target. Pending ids are then narrowed to the
            // requested and search ids that remain.
            if(index==null){var retained=records.Library.Select(entry=>entry.GameId).ToHashSet(StringComparer.Ordinal);
            if(target?.GameId is {} targetId)retained.Add(targetId);
            requestedImageIds.RemoveWhere(id=>!imageByGame.ContainsKey(id)&&!retained.Contains(id));
            pendingImageIds.IntersectWith(requestedImageIds.Concat(searchImageIds));}
            RetainCurrentImages();RaiseChanged();}
            var images=imageByGame;
            while(imageQueue.Count!=0){round.Token.ThrowIfCancellationRequested();var id=imageQueue.Dequeue();if(pendingImageIds.Remove(id))try{if(!images.TryGetValue(id,out var game))continue;
            // Artwork that already exists is downloaded again only for ids that were explicitly
            // requested.
            if(!requestedImageIds.Contains(id)&&presentation.ArtworkFor(id)!=null)continue;
            if(string.IsNullOrEmpty(game.ImageAssetId)||!presentation.NeedsImageUpdate(game))continue;
            downloadingImageId=id;var download=await env.Media.ReadImageAsync(game.GameId,round.Token);
            await Resume;round.Token.ThrowIfCancellationRequested();
            // After the download, closing ends the whole method instead of only the round. No
            // image is written once the controller is shutting down.
            if(closed||closing)return;presentation.ReplaceImage(game,download);RaiseChanged();}catch(OperationCanceledException)when(!round.IsCancellationRequested){
            // A cancellation that did not come from this round's token, and any failure matched by
            // IsImageFailure, skips just this id and goes on to the next one.
            continue;}catch(Exception exception)when(IsImageFailure(exception)){continue;}
            finally{downloadingImageId=null;if(!pendingImageIds.Contains(id))searchImageIds.Remove(id);}}
            }catch(OperationCanceledException){await Resume;continue;}
            catch(Exception exception)when(IsImageFailure(exception)){await Resume;continue;}
            finally{imageCancellation=null;}}
    }
    /// <summary>
    /// Runs only with a full catalog, available records and a presentation that allows image sync.
    /// Artwork stays for library games and the target, keyed by game ids and by scope, candidate
    /// and network-view ids. Image failures here are ignored.
    /// </summary>
    private void RetainCurrentImages()
    {
        if(imageCatalog==null||!recordsAvailable||!presentation.CanSynchronizeImages)return;
        try{presentation.RetainCurrentImages(imageCatalog,records.Library.Select(entry=>entry.GameId).Concat(target?.GameId is {} id?[id]:Array.Empty<string>()),
            records.Library.Select(entry=>entry.ScopeId).Concat(target?.CandidateId is {} candidate?[candidate]:Array.Empty<string>()).Concat(currentNetworkViews.Keys));}
        catch(Exception exception)when(IsImageFailure(exception)){}
    }
    /// <summary>
    /// These exception types are the ones that count as recoverable image errors. Any other
    /// exception escapes the image loop.
    /// </summary>
    private static bool IsImageFailure(Exception exception) => exception is HttpRequestException or IOException or
        InvalidDataException or UnauthorizedAccessException or System.Text.Json.JsonException;
    /// <summary>
    /// Clears the request flag first, so that the loop does not start a new round after the current
    /// one is cancelled. It then waits for the running task to finish.
    /// </summary>
    private async Task StopImageSynchronizationAsync()
    {
        imageRefreshRequested=false;imageCancellation?.Cancel();
        await imageSynchronization!;
    }
    /// <summary>
    /// A candidate already in the library is ignored. A new entry gets the current clock time, and
    /// an image sync is requested when no catalog is loaded and no sync is running.
    /// </summary>
    public void AddToLibrary(CatalogItem item)
    {
        RequireOwner();if(FindLibrary(item.CandidateId,null)!=null)return;
        SaveRecords(records with{Library=records.Library.Append(new LibraryEntry
            {ScopeId=item.CandidateId,GameId=item.GameId,AddedAt=env.Clock()}).ToArray()});
        if(imageByGame==null&&imageSynchronization!.IsCompleted)RequestImageSynchronization(false,true);
        RaiseChanged();
    }
    public void RemoveFromLibrary(string candidateId)
    {
        // An entry whose binding stage is BoundNow cannot be removed. Otherwise every entry with
        // that scope id is dropped.
        RequireOwner();if(GetBindingStage(candidateId,null)==BindingStage.BoundNow)return;
        SaveRecords(records with{Library=records.Library.Where(entry=>entry.ScopeId!=candidateId).ToArray()});
        RaiseChanged();
    }
    public void SetPinned(string candidateId,bool pinned)
    {
        // The records are saved even when no entry matches candidateId.
        RequireOwner();SaveRecords(records with{Library=records.Library.Select(entry=>entry.ScopeId==candidateId
            ? entry with{Pinned=pinned}:entry).ToArray()});
        RaiseChanged();
    }
    public void ClearRecentHistory()
    {
        // Resets start time and count on every entry but keeps pins and directories.
        RequireOwner();SaveRecords(records with{Library=records.Library.Select(entry=>entry with
            {LastStartedAt=null,StartCount=0}).ToArray()});
        RaiseChanged();
    }
    public string? FocusedCandidateId => focusedCandidateId;
    /// <summary>
    /// Focusing the id that is already focused returns early, so FocusRevision counts only real
    /// changes. A null id clears focus but keeps the previous selectedTarget.
    /// </summary>
    public void Focus(string? candidateId)
    {
        RequireOwner();
        if (focusedCandidateId == candidateId) return;
        ++FocusRevision;
        focusedCandidateId = candidateId;
        // Route candidates are cleared only when the new focus differs from their scope and no
        // session currently holds the phase.
        if (candidateId != null && candidateId != routeCandidateScope
            && !SessionPhases.HoldsSession(GetSession().Phase)) ClearRouteCandidates();
        if (candidateId != null)
        {
            var catalogItem = FindCatalogItem(candidateId);
            // A catalog item takes precedence over the library. App entries never become the
            // signed target. For an app catalog item the library entry is checked instead.
            if (catalogItem != null && catalogItem.Kind != CatalogKind.App)
                selectedTarget = new SessionTarget(TargetMode.Signed, catalogItem.CandidateId, catalogItem.GameId, []);
            else
            {
                var entry = FindLibrary(candidateId, null);
                if (entry != null && Presentation.KindOf(entry.ScopeId, entry.GameId) != CatalogKind.App)
                    selectedTarget = new SessionTarget(TargetMode.Signed, entry.ScopeId, entry.GameId, []);
            }
        }
        RaiseChanged();
    }
    /// <summary>
    /// Bindings can change only when the controller is idle, not closing, and not holding a
    /// session.
    /// </summary>
    private bool BindingEditable => !busy && !closing && !SessionPhases.HoldsSession(GetSession().Phase);
    /// <summary>
    /// Returns false for an unknown candidate. If change returns an equal entry, it returns true
    /// without writing anything. Otherwise it returns the result of SaveRecords.
    /// </summary>
    private bool UpdateEntry(string candidateId, Func<LibraryEntry,LibraryEntry> change)
    {
        var entry = FindLibrary(candidateId, null); if (entry == null) return false;
        var next=change(entry); if(next==entry)return true; return SaveRecords(records with{Library=records.Library.Select(item=>item.ScopeId==candidateId?next:item).ToArray()});
    }
    /// <summary>
    /// Ignored when bindings are locked, the root is blank or the candidate is not in the library.
    /// </summary>
    public void ConfirmDirectory(string candidateId,string root){RequireOwner();
        if(!BindingEditable||string.IsNullOrWhiteSpace(root)||FindLibrary(candidateId,null)==null)return;
        // The entry becomes manual (Detected=false). The stored executable path is kept only when
        // the old directory equals the normalized root, compared without regard to case. Any other
        // directory clears it.
        UpdateEntry(candidateId,entry=>entry with{LaunchDirectory=DiscoveryPath.Normalize(root),Detected=false,LaunchExecutablePath=string.Equals(entry.LaunchDirectory,DiscoveryPath.Normalize(root),StringComparison.OrdinalIgnoreCase)
            ?entry.LaunchExecutablePath:null});
        installationRefresh=RefreshManualInstallationAsync();
        RaiseChanged();}
    public bool Identifying => identifying;

    /// <summary>
    /// The pattern matches when there is no previous task or it has completed. A call made while
    /// identification is running gets the same task back instead of starting a second run.
    /// </summary>
    public Task<int> IdentifyInstalledAsync() => Enter(() => installationIdentification is not { IsCompleted:false }
        ? installationIdentification = IdentifyInstalledCoreAsync() : installationIdentification);

    /// <summary>
    /// Returns whether the records changed. With no install choices, nothing happens.
    /// </summary>
    private bool ApplyIdentified(CatalogItem item)
    {
    var found=InstallChoices(item.CandidateId);
    if(found.Count==0) return false;
    var old=FindLibrary(item.CandidateId,null);
    // A new entry is marked Detected and gets a directory only when exactly one location was
    // found. With two locations, LaunchDirectory stays null.
    if(old==null)return SaveRecords(records with{Library=records.Library.Append(new LibraryEntry
        {ScopeId=item.CandidateId,GameId=item.GameId,LaunchDirectory=found.Count==1?found[0]:null,AddedAt=env.Clock(),Detected=true}).ToArray()});
    // A manual entry that already has a directory is never overwritten, and a detected entry is
    // left alone when the match is ambiguous.
    if(!old.Detected&&old.HasLaunchDirectory)return false;
    if(old.Detected&&found.Count!=1)return false;
    return UpdateEntry(item.CandidateId,cur=>cur with{LaunchDirectory=found.Count==1?found[0]:null,Detected=true});}
    public IReadOnlyList<string> ManualApplications=>manualApplications;
    public bool AddManualApplication(string fileNameOrPath)
    {RequireOwner(); if(!BindingEditable)return false;
    // Backslashes become slashes so that GetFileName strips Windows-style folders too, and the
    // name is lowercased. For example "C:\Games\Run.EXE" becomes "run.exe".
    string name;try{name=Path.GetFileName(fileNameOrPath.Replace('\\','/')).ToLowerInvariant();}catch(ArgumentException){return false;}
    if(!name.EndsWith(".exe",StringComparison.Ordinal))return false;
    // A duplicate, compared without regard to case, leaves the list unsaved. The value returned
    // comes from EditManualApplications.
    return EditManualApplications(entries=>{if(entries.Contains(name,StringComparer.OrdinalIgnoreCase))return false;
        entries.Add(name);return true;});}
    public void RemoveManualApplication(string name){RequireOwner(); if(BindingEditable)EditManualApplications(entries=>
        entries.RemoveAll(item=>string.Equals(item,name,StringComparison.OrdinalIgnoreCase))>0);}
    /// <summary>
    /// Reloads the stored list on each edit and saves only when edit reports a change. The cached
    /// copy is refreshed either way. A local store failure publishes a library notice and returns
    /// false.
    /// </summary>
    private bool EditManualApplications(Func<List<string>,bool> edit)
    {try{var entries=env.ManualApplications.Load().ToList(); if(edit(entries))env.ManualApplications.Save(entries.ToArray());
        manualApplications=entries;RaiseChanged();return true;}catch(Exception ex)when(IsLocalStoreFailure(ex)){Publish("library",
        "MANUAL_LIST_NOT_SAVED",new(NoticeTone.Attention,"手工列表没有保存","请检查用户目录的权限后重试。",false));return false;}}
    public Task<IReadOnlyList<DiagnosticEvent>?> ReadDiagnosticsAsync()=>Enter<IReadOnlyList<DiagnosticEvent>?>(async()=>
    {try{var response=await env.Local.GetDiagnosticsAsync(default);await Resume;service=service with{Checked=true,Reachable=true};
        // A missing event list is treated as empty. The first 128 events as returned are kept,
        // then ordered by descending Sequence.
        return (response.Diagnostics?.Events ?? Array.Empty<DiagnosticEvent>())
            .Take(128).OrderByDescending(item=>item.Sequence).ToArray();}
    catch(Exception ex)when(ex is ClientServiceUnavailableException or LocalIpcProtocolException or LocalIpcRequestFailedException)
        {await Resume;if(ex is ClientServiceUnavailableException)service=service with{Checked=true,Reachable=false};RaiseChanged();return null;}});
    public Task AbandonAsync() => Enter(async()=>{await StopAllAsync();});
    public bool CanReplaceEnvironment => !busy && workflow?.IsBusy is not true
        && SessionPhases.CanReplaceEnvironment(GetSession().Phase);
    public GameMonitoringStatus MonitoringStatus => monitoringStatus;
    public bool MonitoringBusy => monitoringBusy;
    public string? MonitoringMessage => monitoringMessage;
    /// <summary>
    /// With enabledOnly set and recording turned off, the result is empty.
    /// </summary>
    private IReadOnlyList<OptimizationSelection> EffectiveRecordingSelections(bool enabledOnly) =>
        !enabledOnly || records.Preferences.GameRecordingEnabled ? RecordingSelections : [];
    /// <summary>
    /// Recomputed on every read. It keeps installed products that have no specified application
    /// path, have at least one root, have a known definition and are games. The label comes from
    /// the rule, else the recognition product's name, else the raw recognition id.
    /// </summary>
    public IReadOnlyList<OptimizationSelection> RecordingSelections =>installedProducts.Values
        .Where(q=>q.SpecifiedApplicationPath==null && q.InstallationRoots.Count>0
            && recognition!.ProductDefinition(q.RecognitionId)!=null
            && presentation.KindOf(null,q.RecognitionId)==CatalogKind.Game)
        .Select(q=>new OptimizationSelection(currentRuleEntries.TryGetValue(q.RecognitionId,out var rule)?rule.DisplayName
            :(RecognitionProducts.FirstOrDefault(item=>item.RecognitionId==q.RecognitionId)?.DisplayName??q.RecognitionId),
            SelectionQuery(q)))
        .OrderBy(selection=>selection.Label,StringComparer.CurrentCultureIgnoreCase).ToArray();
    /// <summary>
    /// Monitoring counts as enabled only when the preference is on and at least one game qualifies.
    /// </summary>
    private bool MonitoringEnabled => records.Preferences.GameRecordingEnabled && RecordingSelections.Count>0;
    /// <summary>
    /// Created on first use from the acknowledged reports in records.
    /// </summary>
    private GameReportPopupQueue ReportPopups => reportPopups??=new(records.AcknowledgedGameReports);
    public bool CanAutoShowGameReport => !closing && !closed && records.Preferences.GameReportAutoPopup;
    public Guid? PendingGameReportPopup => ReportPopups.Peek(CanAutoShowGameReport);
    public void DeferGameReportPopup(Guid recordingId)
    { RequireOwner();ReportPopups.Defer(recordingId); }
    public void AcknowledgeGameReportPopup(Guid recordingId)
    {
        // Only the last 512 acknowledged ids are persisted.
        RequireOwner();ReportPopups.Acknowledge(recordingId);SaveRecords(records with{AcknowledgedGameReports=
            ReportPopups.Acknowledged.TakeLast(512).ToArray()});
    }
    public Task SetGameRecordingAsync(bool enabled,bool autoPopup,int applications,int background,string? gpuId)
        =>Enter(async()=>
        {
            // A call made while a configure request is in flight is dropped.
            if(closing||closed||monitoringBusy)return;
            // A threshold of zero or less sets a message and leaves the preferences unchanged.
            if(applications<=0||background<=0){monitoringMessage="提醒数量要大于 0。";RaiseChanged();return;}
            if(!SaveRecords(records with{Preferences=records.Preferences with{GameRecordingEnabled=enabled,
                GameReportAutoPopup=autoPopup,ApplicationWarningThreshold=applications,
                BackgroundWarningThreshold=background,MonitoringGpuId=gpuId}}))return;
            // Turning auto popup off empties the queued popups.
            if(!autoPopup)ReportPopups.Clear();
            // monitoringSyncPending is set before sending, so a failed send leaves it set for the
            // next refresh.
            monitoringSyncPending=true;await SendMonitoringAsync();RaiseChanged();
        });
    /// <summary>
    /// Thresholds are clamped to at least 1. Expired records are cleaned at startup only while that
    /// cleanup is still pending, records are loaded and records are not kept forever.
    /// </summary>
    private GameMonitoringConfiguration MonitoringConfiguration()=>new(MonitoringEnabled,
        EffectiveRecordingSelections(true).Where(s=>s.Query.InstallationRoots.Count>0).Select(x=>x.Query).ToArray(),
        Math.Max(1,records.Preferences.ApplicationWarningThreshold),Math.Max(1,records.Preferences.BackgroundWarningThreshold))
    {SelectedGpuId=records.Preferences.MonitoringGpuId,
        CleanupExpiredRecordsAtStartup=monitoringStartupCleanupPending&&recordsAvailable&&
            !records.Preferences.KeepPerformanceRecordsForever};
    private void AcceptMonitoringStatus(GameMonitoringStatus status)
    {monitoringStatus=status;monitoringMessage=status.Error==null?null:"监测状态未确认，详见数据详情。";
        ReportPopups.Observe(status,optedIn:true,records.Preferences.GameReportAutoPopup);}
    /// <summary>
    /// Holds monitoringLane for the whole request. A stop request sends the Off configuration with
    /// no timeout and still goes ahead while closing. A normal request gives up after three
    /// seconds.
    /// </summary>
    private async Task SendMonitoringAsync(bool stop=false)
    {
        await monitoringLane.WaitAsync();await Resume;
        try{if(!stop&&(closing||closed))return;monitoringBusy=true;RaiseChanged();
            using var timeout=new CancellationTokenSource(stop?Timeout.InfiniteTimeSpan:TimeSpan.FromSeconds(3));
            var configuration=stop?GameMonitoringConfiguration.Off:MonitoringConfiguration();
            var status=await env.Local.ConfigureGameMonitoringAsync(
                configuration,timeout.Token);
            await Resume;if(!stop&&(closing||closed))return;AcceptMonitoringStatus(status);
            // Startup cleanup is requested until the service first reports monitoring as active.
            if(!stop&&status.MonitoringActive)monitoringStartupCleanupPending=false;
            // Another sync stays pending when monitoring is inactive, its enabled state differs
            // from the local one, or the GPU preference changed while the request was out.
            monitoringSyncPending=!stop&&(!status.MonitoringActive||status.Enabled!=MonitoringEnabled||
                configuration.SelectedGpuId!=records.Preferences.MonitoringGpuId);
        }catch(Exception ex)when(OptimizationFailure(ex))
        {
            // Any failure leaves the sync pending and shows that the recording state is unknown.
            await Resume;monitoringSyncPending=true;monitoringMessage="监测暂不可用，录制状态未确认。";
        }
        finally{monitoringBusy=false;monitoringLane.Release();RaiseChanged();}
    }
    /// <summary>
    /// Skipped while a configure request or another poll is running. monitoringPolling is set
    /// before waiting on the lane, so a second caller returns at once.
    /// </summary>
    public Task RefreshGameMonitoringAsync()=>Enter(async()=>
    {
        if(closing||closed||monitoringBusy||monitoringPolling)return;
        monitoringPolling=true;await monitoringLane.WaitAsync();await Resume;
        try{if(closing||closed)return;using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(2));
            var status=await env.Local.GetGameMonitoringAsync(timeout.Token);
            await Resume;if(closing||closed)return;AcceptMonitoringStatus(status);
        }catch(Exception ex)when(OptimizationFailure(ex)){await Resume;monitoringMessage="监测暂不可用，读数可能已过期。";}
        finally{monitoringPolling=false;monitoringLane.Release();}
        // Configuration is re-sent only after a clean status read, when a sync is pending or the
        // service state disagrees with local settings. The call comes after the lane is released
        // because SendMonitoringAsync takes the lane itself.
        if(!closing&&!closed&&monitoringMessage==null&&(monitoringSyncPending
            ||!monitoringStatus.MonitoringActive||monitoringStatus.Enabled!=MonitoringEnabled))
            await SendMonitoringAsync();
        RaiseChanged();
    });
    /// <summary>
    /// A null cursor asks for the first page.
    /// </summary>
    public Task<GameMonitoringHistoryPage?> ReadGameMonitoringHistoryAsync(
        GameMonitoringHistoryCursor? cursor=null)=>Enter(async()=>
        {
            // Closing, a failure or the five-second timeout all return null instead of a page.
            if(closing||closed)return null;
            try{using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(5));
                var page=await env.Local.GetGameMonitoringHistoryAsync(new(cursor,false),timeout.Token);await Resume;
                return closing||closed?null:page;}
            catch(Exception ex)when(OptimizationFailure(ex)){await Resume;return null;}
        });
}
