/*
 * Keeps the client service's game rule catalog. It pages and inspects games from a rule store,
 * refreshes stale rule bodies through an optional update client, serves serialized rule content in
 * chunks, binds selected games to the tunnel coordinator, and lists live processes that match a
 * game's rules. Reads and writes of the store, the recognition projection and the recognition
 * adapter happen under ruleGate. Network awaits happen outside that lock and are re-checked
 * afterwards. PublishCatalog pushes changes into the projection, rebuilds the adapter and raises
 * catalogChanged. Full index synchronization runs on the background loop after
 * RequestSynchronization releases the signal, one pass at a time under updateGate, and its outcome
 * is exposed as SynchronizationState.
 */
using System.Diagnostics;
using System.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DorroTia.Client.Contracts;
using DorroTia.Client.Product.Recognition;
using DorroTia.Client.Product.Discovery;
using DorroTia.Client.Service.ProcessTree;
using DorroTia.Rules.Core;
using Microsoft.Extensions.Hosting;

namespace DorroTia.Client.Service.Rules;

internal sealed partial class ProcessGameCatalog : BackgroundService
{
    /// <summary>
    /// Serializes SynchronizeAsync, so only one index listing and store rewrite runs at a time.
    /// </summary>
    private readonly SemaphoreSlim updateGate = new(1, 1);
    /// <summary>
    /// Signal with a maximum count of one. RequestSynchronization releases it only while the state
    /// is not RUNNING, and ExecuteAsync waits on it.
    /// </summary>
    private readonly SemaphoreSlim synchronizationRequested = new(0, 1);
    /// <summary>
    /// Guards the move into RUNNING and the disposed flag.
    /// </summary>
    private readonly object synchronizationGate = new();
    /// <summary>
    /// Holds IDLE, RUNNING, COMPLETE or FAILED. It is written with Volatile.Write so
    /// SynchronizationState can read it without taking a lock.
    /// </summary>
    private string synchronizationState = "IDLE";
    /// <summary>
    /// Guards content, RecognitionProjection, recognition, indexWire and serializedIndex; every
    /// PublishCatalog call is made while holding it.
    /// </summary>
    private readonly object ruleGate = new();
    private readonly IGameRuleStore content;
    private readonly IGameRuleClient? updates;
    internal GameRuleCatalogProjection RecognitionProjection { get; }
    internal bool GameListAvailable => content.GameListAvailable;
    internal string SynchronizationState => Volatile.Read(in synchronizationState);
    private readonly ManagedTunnelCoordinator coordinator;
    private readonly IProcessObservationVerifier processVerifier;
    private readonly Func<ProcessTreeSnapshot> processSnapshot;
    private DorroTiaRecognitionAdapter recognition;
    private readonly Action<IndependentRecognitionCatalogResult>? catalogChanged;
    /// <summary>
    /// Cached serialization of serializedIndex, reused by ReadContent until content.Index becomes a
    /// different object.
    /// </summary>
    private byte[]? indexWire;
    private GameRuleIndex? serializedIndex;
    private bool disposed;

    internal ProcessGameCatalog(ManagedTunnelCoordinator coordinator,IGameRuleStore content,IGameRuleClient? updates=null,IProcessObservationVerifier? processVerifier=null,Func<ProcessTreeSnapshot>? processSnapshot=null,DorroTiaRecognitionAdapter? recognition=null,Action<IndependentRecognitionCatalogResult>? catalogChanged=null)
    {
        this.coordinator=coordinator;
        this.content=content;
        this.updates=updates;
        // A store with no game list starts as FAILED, so callers see the catalog as unusable
        // before any synchronization has run.
        if(!content.GameListAvailable)synchronizationState="FAILED";
        this.processVerifier=processVerifier??new WindowsProcessObservationVerifier();
        // The default snapshot is empty, so ListInstancesPageAsync finds no instances unless a
        // snapshot provider is supplied.
        this.processSnapshot=processSnapshot??(static()=>ProcessTreeSnapshot.Empty(0));
        // Without a game list the projection starts from an empty index and no documents.
        RecognitionProjection=content.GameListAvailable
            ?new(content.Index,content.LoadedDocuments)
            :new(new(),Array.Empty<GameRuleDocument>());
        this.recognition=recognition??new(RecognitionProjection.Current);
        this.catalogChanged=catalogChanged;
    }
    internal async Task<IReadOnlyList<ProcessGameCandidate>> ListAsync(CancellationToken ct)
        =>(await ListPageAsync(null,ct)).Item1;
    internal Task<(IReadOnlyList<ProcessGameCandidate>,string?)> ListPageAsync(string? after,CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Asks for 17 entries to learn whether another page exists. If 17 come back, the first 16
        // are returned and the cursor is the ScopeId of the 16th (selection[15]). With 16 or
        // fewer, the cursor is null.
        var selection=content.PageAfter(after,17);
        return Task.FromResult<(IReadOnlyList<ProcessGameCandidate>,string?)>((selection.Take(16)
            .Select(game=>ProcessGamePresentationProjection.Candidate(game)).ToArray(),
            selection.Count>16?selection[15].ScopeId:null));
    }
    internal async Task<ProcessGameCandidate?> InspectAsync(string? scopeId,CancellationToken ct)
    {
        // A failed refresh is tolerated only when the game is in the index and its body id is
        // stored locally; otherwise the update failure is rethrown.
        try{await EnsureGameAsync(scopeId,ct);}
        catch(Exception ex)when(IsUpdateFailure(ex))
        {
            var game=content.FindGame(scopeId);
            if(game is null||!content.LocalScopeIds.Contains(content.BodyId(game),StringComparer.Ordinal))throw;
        }
        ct.ThrowIfCancellationRequested();
        // Both the entry and its JSON are read under the lock; an unknown scope yields null.
        lock(ruleGate)
        {
            var game=content.Find(scopeId);var json=content.Read(scopeId);return game is null?null:ProcessGamePresentationProjection.Candidate(game,json);
        }
    }
    internal Task EnsureGameAsync(string? id,CancellationToken ct)
        =>EnsureCoreAsync(new[]{id},ct);
    private async Task EnsureCoreAsync(IEnumerable<string?> ids, CancellationToken ct)
    {
        // Walks the requested game and its member games breadth-first. Because seen is keyed by
        // GameId, cycles and repeated members are visited once, and ids that resolve to no entry
        // are skipped.
        var pending=new Queue<string?>(ids);
        var seen=new HashSet<string>(StringComparer.Ordinal);
        var changed=new HashSet<string>(StringComparer.Ordinal);
        try
        {
            while(pending.TryDequeue(out var id))
            {
                ct.ThrowIfCancellationRequested();
                GameRuleIndexEntry? entry;lock(ruleGate)
                {
                    entry=content.FindGame(id);if(entry is null||!seen.Add(entry.GameId))continue;
                    foreach(var memberId in entry.MemberGameIds)pending.Enqueue(memberId);
                    // With no update client, or a body that is already current, nothing is
                    // downloaded. The game counts as changed only when a cached document can be
                    // read, so the projection picks it up.
                    if(updates is null||content.IsCurrent(content.BodyId(entry),entry.RulesUpdatedAt))
                    {if(content.ReadDocument(entry.GameId)is not null)changed.Add(entry.GameId);continue;}
                }
                // The network wait must not hold the rule catalog cells; the re-check
                // below accepts a concurrent current publication and preserves later
                // edits made while this refresh is in flight.
                CurrentContentDownload? fresh=await updates.ReadAsync(content.BodyId(entry),ct);
                // The loop returns to ruleGate here, after the download has finished.
                ct.ThrowIfCancellationRequested();
                lock(ruleGate)
                {
                    var current=content.FindGame(entry.GameId);
                    if(current is null)continue;
                    if(content.IsCurrent(content.BodyId(current),current.RulesUpdatedAt))
                    {
                        if(content.ReadDocument(current.GameId)is not null)changed.Add(current.GameId);
                        continue;
                    }
                    // A null download removes the cached body; otherwise the downloaded content
                    // replaces it.
                    if(fresh is null)content.Remove(content.BodyId(entry));
                    else content.Replace(content.BodyId(entry),fresh);
                    changed.Add(entry.GameId);
                }
            }
        }
        finally
        {
            // Publishing in finally means bodies refreshed before a cancellation or failure still
            // reach the projection.
            if(changed.Count!=0)lock(ruleGate)PublishCatalog(changed);
        }
    }
    /// Recognition Evidence must exist before process selection to recover the
    /// routing-only identity evidence omitted from the selection DTO.
    internal void LoadCachedRecognition(string? id)
    {
        // Monitor locks are reentrant, so BindAsync and ListInstancesPageAsync can call this while
        // already holding ruleGate.
        lock(ruleGate)
        {
            if(!content.GameListAvailable)return;
            var entry=content.FindGame(id);
            if(entry is null)return;
            // Collects the game and its members whose bodies the projection does not yet hold as
            // current.
            string[] ids=new[]{entry.GameId}.Concat(entry.MemberGameIds)
                .Where(gameId=>!RecognitionProjection.IsBodyCurrent(gameId))
                .ToArray();
            var changed=new List<string>();
            foreach(var gameId in ids)
            {
                // A read failure for one id is swallowed so the remaining ids still load.
                try{if(content.ReadDocument(gameId)is not null)changed.Add(gameId);}
                catch(Exception ex)when(IsUpdateFailure(ex)){}
            }
            if(changed.Count!=0)PublishCatalog(changed);
        }
    }
    private void PublishCatalog(IEnumerable<string>? changedBodies=null)
    {
        var previous=RecognitionProjection.Current;var index=content.Index;
        // If the store's index is the same object the projection holds, only the named bodies are
        // reapplied with their current documents. Otherwise the whole projection is reset to the
        // new index and the loaded documents, and changedBodies is ignored.
        var result=ReferenceEquals(RecognitionProjection.Index,index)
            ?RecognitionProjection.Apply((changedBodies??[]).Select(id=>new GameRuleBodyChange(id,content.ReadDocument(id),null)))
            :RecognitionProjection.SetIndex(index,content.LoadedDocuments);
        // Returns without changes when neither the projection result nor the adapter's catalog
        // differs. Otherwise the adapter is rebuilt and catalogChanged runs while ruleGate is
        // still held.
        if(ReferenceEquals(previous,result)&&ReferenceEquals(recognition.Catalog,result))return;
        recognition=new(result);
        catalogChanged?.Invoke(result);
    }
    internal GameRuleContentChunk ReadContent(GameRuleContentRequest request,CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        lock(ruleGate)
        {
        ReadOnlyMemory<byte> bytes;string game;
        // A null GameId requests the index itself; its serialization is cached until the index
        // object changes.
        if(request.GameId is null)
        {
            var index=content.Index;
            if(!ReferenceEquals(serializedIndex,index))
            {
                indexWire=null;serializedIndex=index;
            }
            indexWire??=GameRuleParser.Serialize(index);
            bytes=indexWire;game="";
        }else
        {
            // A game whose document is not cached fails with GAME_RULE_NOT_CACHED instead of being
            // downloaded.
            bytes=GameRuleParser.SerializedContent(content.ReadDocument(request.GameId)??throw new InvalidDataException("GAME_RULE_NOT_CACHED"));
            game="";
        }
        // Chunks are capped at 24576 bytes, and the total length is returned so the caller knows
        // when to stop. Example: 60000 bytes at offset 49152 gives a final chunk of 10848 bytes.
        int length=Math.Min(24576,bytes.Length-request.Offset);
        token.ThrowIfCancellationRequested();
        return new(request.GameId,game,request.Offset,bytes.Length,bytes.Span.Slice(request.Offset,length).ToArray());
        }
    }
    internal Task<ManagedTunnelOperationResult> BindAsync(ProcessGameSelection selection,CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        lock(ruleGate)
        {
        // Each entry of a multi-selection is validated in order. The first one without a game or a
        // policy for its mode returns GAME_MODE_UNAVAILABLE, and the coordinator receives no
        // bindings.
        if(selection.Selections is {} multi)
        {
            var bindings=new List<ActivePolicyBinding>();
            foreach(var one in multi)
            {
                LoadCachedRecognition(one.ScopeId);
                var loaded=content.ReadScope(one.ScopeId);var game=content.Find(one.ScopeId);
                // Only the modes PROCESS and ROUTE select a policy; any other mode yields null.
                var policy=one.Mode switch{"PROCESS"=>loaded?.Process,"ROUTE"=>loaded?.Route,_=>null};
                if(policy is null||game is null)
                    return Task.FromResult(new ManagedTunnelOperationResult(false,LocalIpcErrorCode.GameUnsupported,"GAME_MODE_UNAVAILABLE"));
                bindings.Add(new ActivePolicyBinding(game,policy.Value,new ProcessSelectionAuthority(processVerifier),ApplicationRecognitionScope.Create(game.GameId,one.RecognitionInstallations,recognition)));
            }
            return Task.FromResult(coordinator.SetBoundSelections(bindings));
        }
        // Recognition is loaded before reading the scope, as the method's doc comment requires.
        LoadCachedRecognition(selection.ScopeId);
        var selected=content.ReadScope(selection.ScopeId);var entry=content.Find(selection.ScopeId);
        var bound=selection.Mode switch{"PROCESS"=>selected?.Process,"ROUTE"=>selected?.Route,_=>null};
        if(bound is null||entry is null)
            return Task.FromResult(new ManagedTunnelOperationResult(false,LocalIpcErrorCode.GameUnsupported,
                selection.Mode=="PROCESS"?"PROCESS_RULE_MISSING":"GAME_MODE_UNAVAILABLE"));
        var authority=new ProcessSelectionAuthority(processVerifier);
        ApplicationRecognitionScope? recognized;
        // On this single-selection path, errors from creating the recognition scope become a
        // GameUnsupported result carrying the exception message.
        try{recognized=ApplicationRecognitionScope.Create(entry.GameId,selection.RecognitionInstallations,recognition);}
        catch(Exception ex)when(ex is InvalidDataException or ArgumentException)
        {return Task.FromResult(new ManagedTunnelOperationResult(false,LocalIpcErrorCode.GameUnsupported,ex.Message));}
        // A refresh-only request just updates installations. It is accepted only in PROCESS mode
        // with a recognized scope; otherwise it reports PROCESS_INSTALLATION_SELECTION_MISMATCH.
        if(selection.RefreshInstallationsOnly)
            return Task.FromResult(selection.Mode=="PROCESS"&&recognized is not null
                ?coordinator.RefreshSelectedInstallations(selection.ScopeId,recognized)
                :new ManagedTunnelOperationResult(false,LocalIpcErrorCode.GameUnsupported,"PROCESS_INSTALLATION_SELECTION_MISMATCH"));
        var binding=new ActivePolicyBinding(entry,bound.Value,authority,recognized);
        return Task.FromResult(coordinator.SetBoundPolicy(binding));
    }
    }
    internal Task<ProcessGameInstancesPage> ListInstancesPageAsync(string? gameId,string? cursor,CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Route Rule has exactly one service instance and never publishes process candidates.
        if(coordinator.IsRouteSelected)throw new InvalidDataException("PROCESS_INSTANCE_LIST_UNAVAILABLE");
        ProcessInstancePageCursor? last=null;
        // The cursor is parsed before taking the lock, so a malformed cursor fails without
        // touching the catalog.
        if(cursor is not null&&!ProcessInstancePageCursor.TryParse(cursor,out last))throw new InvalidDataException("PROCESS_INSTANCE_CURSOR_INVALID");
        lock(ruleGate)
        {
        LoadCachedRecognition(gameId);
        JsonElement? loaded=content.Read(gameId);if(loaded is not JsonElement json)throw new InvalidDataException("PROCESS_RULE_MISSING");
        var game=content.Find(gameId);string id=game?.GameId??"";
        // The page reader may outlive a concurrent Runtime accept. Copy only immutable definition lists and a captured document.
        recognition.IsReviewed(id);
        var definitions=recognition.DefinitionsForLegacy(id);
        var policy=CompiledProcessPolicy.Read(json);var snapshot=processSnapshot();
        // Terms with no ancestors can be matched by executable alone, so only those are used to
        // list instances.
        var unscoped=policy.Terms
            .Where(t=>t.Ancestors.Count==0)
            .Select(t=>t.All)
            .ToArray();
        var result=new List<ProcessGameInstance>();
        // Alive entries are ordered by creation ticks and then process id. This gives the stable
        // order that the cursor comparison depends on.
        foreach(var entry in snapshot.Entries.Values
            .Where(e=>e.IsAlive)
            .OrderBy(e=>(e.CreateTimeUtc??e.Key.CreateTimeUtc).Ticks)
            .ThenBy(e=>e.ProcessId))
        {
            ct.ThrowIfCancellationRequested();
            var instance=new ProcessInstanceIdentity(entry.ProcessId,(entry.CreateTimeUtc??entry.Key.CreateTimeUtc).Ticks);
            // Instances at or before the cursor were already returned on earlier pages.
            if(last is not null&&ProcessInstancePageCursor.Compare(instance,last.Instance)<=0)continue;
            // Skips the entry when the snapshot's live instance for this pid has a different key.
            if(!snapshot.TryGetLiveInstance(entry.ProcessId,out var current)||current.Key!=entry.Key)continue;
            // A cheap, name-only prefilter runs before the more costly image read.
            bool api=unscoped.Any(s=>string.Equals(s.ExecutableName,entry.ImageName,StringComparison.OrdinalIgnoreCase));
            bool routing=definitions.SelectMany(d=>d.Executables).Any(r=>r.Role==GameProcessRole.Gameplay&&
                !r.RequiresGameplayAncestor&& // Ancestry is part of executable
                string.Equals(DiscoveryPath.Name(r.RelativePath.Replace('/','\\')),entry.ImageName,StringComparison.OrdinalIgnoreCase));
            if(!api&&!routing)continue;
            // Process identity must be revalidated after image reads to reject PID reuse.
            if(!processVerifier.TryRead(entry,out var image)) continue;
            // The full match uses the verified image name and path, not the snapshot's image name.
            bool apiMatch=unscoped.Any(s=>s.Matches(image.Name,image.Path));
            bool routingMatch=recognition.IsGameplayCandidate(id,image.Name,image.Path);
            if(!apiMatch&&!routingMatch)continue;
            // A next cursor is produced only when a 17th match is found, and it points at the
            // 16th. A non-null cursor therefore means at least one more match existed during the
            // scan.
            if(result.Count==16)return Task.FromResult(page(new ProcessInstancePageCursor(result[^1].Instance).ToString()));
            // Basis records which rule sets matched; both flags are set when both did.
            result.Add(new(instance,image.Name,image.Path){Basis=(apiMatch?ProcessCandidateBasis.LegacyRule:0)
                |(routingMatch?ProcessCandidateBasis.IndependentRule:0)});
        }
        return Task.FromResult(page(null));
        ProcessGameInstancesPage page(string? next){ct.ThrowIfCancellationRequested();return new(result,next);}
        }
    }
    internal void RequestSynchronization()
    {
        lock(synchronizationGate)
        {
            // A request made while RUNNING is dropped, because the pending or running pass already
            // covers it.
            if(synchronizationState=="RUNNING")return;
            Volatile.Write(ref synchronizationState,"RUNNING");
            synchronizationRequested.Release();
        }
    }
    internal async Task SynchronizeAsync(CancellationToken ct)
    {
        if(updates is null)throw new IOException("RULE_UPDATES_UNAVAILABLE");
        await updateGate.WaitAsync(ct);
        try{
            var index=await updates.ListIndexAsync(ct);
            ct.ThrowIfCancellationRequested();
            // pre captures the locally stored scopes before the index changes. retained is built
            // from the raw listing, so bodies of entries that failed to read are kept.
            var pre=content.LocalScopeIds.ToHashSet(StringComparer.Ordinal);
            var retained=index.Games.Select(g=>content.BodyId(g)).ToHashSet(StringComparer.Ordinal);
            Exception? sync=null;
            lock(ruleGate)
            {
                // Entries with a ReadError are replaced by the prior entry with the same GameId,
                // or dropped when there is none or no prior list. The pass is then marked
                // incomplete.
                if(index.Games.Any(g=>g.ReadError is not null)){
                    var prior=content.GameListAvailable?content.Index.Games.ToDictionary(g=>g.GameId,StringComparer.Ordinal):null;
                    index=index with{
                        Games=index.Games.Select(g=>g.ReadError is null?g
                            :prior?.GetValueOrDefault(g.GameId)).OfType<GameRuleIndexEntry>().ToArray()
                    };
                    sync=new IOException("RULE_SYNC_INCOMPLETE");
                }
                content.SetIndex(index);
                // Scopes present before or after SetIndex that are not in retained are removed.
                pre.UnionWith(content.LocalScopeIds);
                foreach(var obsolete in pre.Where(id=>!retained.Contains(id))){
                    // A failed removal is recorded, keeping the first failure, and the loop
                    // continues with the remaining ids.
                    try{content.Remove(obsolete);}
                    catch(Exception ex)when(IsUpdateFailure(ex))
                    {sync??=ex;}
                }
                // PublishCatalog is called with no named bodies, so a new index object resets the
                // whole projection.
                PublishCatalog();
            }
            // An incomplete pass still leaves the new index applied but ends as FAILED, because
            // the catch below treats IOException as an update failure.
            if(sync is not null)throw new IOException("RULE_SYNC_INCOMPLETE",sync);
            Volatile.Write(ref synchronizationState,"COMPLETE");
        }
        catch(Exception ex)when(IsUpdateFailure(ex)){Volatile.Write(ref synchronizationState,"FAILED");throw;}
        finally{updateGate.Release();}
    }
    /// Only GameRule Update Failures are swallowed per id. ArgumentException is reserved
    /// for programmer-error misuse and must rethrow.
    private static bool IsUpdateFailure(Exception ex)=>ex is
        System.Net.Http.HttpRequestException or IOException
        or InvalidDataException or UnauthorizedAccessException or JsonException;
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // One service-owned pass leaves old complete GameRules authoritative when
        // the network or signer is unavailable.
        while(!stoppingToken.IsCancellationRequested)
        {
            // Cancelling stoppingToken makes this wait throw, which ends the loop.
            await synchronizationRequested.WaitAsync(stoppingToken);
            try
            {
                await SynchronizeAsync(stoppingToken);
                Volatile.Write(ref synchronizationState,"COMPLETE");
            }
            catch(Exception ex) when(IsUpdateFailure(ex)||(ex is OperationCanceledException&&!stoppingToken.IsCancellationRequested))
            {
                Volatile.Write(ref synchronizationState,"FAILED");
            }
        }
    }
    public override void Dispose()
    {
        // The disposed flag makes a second Dispose call a no-op.
        lock(synchronizationGate){if(disposed)return;disposed=true;}
        // BackgroundService.Dispose cancels the token that ExecuteAsync observes.
        base.Dispose();
        // Drops the cached index serialization under ruleGate, so no reader is holding the lock
        // while it is cleared.
        lock(ruleGate){indexWire=null;serializedIndex=null;}
        updates?.Dispose();content.Dispose();synchronizationRequested.Dispose();}
}
