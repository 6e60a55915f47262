/*
 * Runs live game performance monitoring for pipe callers, with at most one owner per user SID and
 * session, and keeps each user's saved report history. RequestAsync creates, reconfigures or
 * retires an Owner, which joins a recorder, a frame capture source, a hardware source and a report
 * store. A one-second timer drives PulseAsync to tick recorders and sample hardware, and a frame
 * signal drives DrainFramesAsync to reconcile capture bindings. The gate semaphore guards all
 * shared state, and slow work releases it through AwaitOutsideGate, so callers recheck stopping
 * and owner identity after such waits. Reads and saves queue through reportReads, and shutdown
 * drains them and maintenance before retiring owners.
 */
using System.Diagnostics;
using System.ComponentModel;
using System.Collections.Concurrent;
using Microsoft.Extensions.Hosting;
using DorroTia.Client.Service.GameRecognition;
using DorroTia.Client.Contracts;
using DorroTia.Client.Service.GamePerformance;

namespace DorroTia.Client.Service.GameMonitoring;

internal sealed partial class GameMonitoringHost : BackgroundService
{
    private readonly GameSessionStore sessions;
    private readonly IGameMonitoringFactory factory;
    private readonly ServiceFullCatalogRecognition? fullCatalog;
    private readonly Action<bool>? demand;
    /// <summary>
    /// Report history per user SID, created on first use by HistoryFor and shared by every owner of
    /// that SID; only touched while holding gate.
    /// </summary>
    private readonly Dictionary<string, History> histories = new(StringComparer.Ordinal);
    /// <summary>
    /// gate serializes access to owners, histories, reportReads, maintenance and owner state;
    /// sampling keeps PulseAsync calls from overlapping; frameChanged starts at 0 with a maximum of
    /// 1, so any number of frame wake-ups collapse into one pending signal.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1), sampling = new(1, 1), frameChanged = new(0, 1);
    /// <summary>
    /// At most one live owner per (user SID, session id); a second process for the same key is
    /// refused while the first is retiring or has not exited.
    /// </summary>
    private readonly Dictionary<(string Sid,uint Session),Owner> owners = [];
    private readonly Func<DateTimeOffset> now;
    /// <summary>
    /// Set by ShutdownAsync under gate; entry points check it after every wait that could have
    /// released the gate.
    /// </summary>
    private bool stopping;
    /// <summary>
    /// Work that later readers wait behind: entries carrying a SID are shared history loads found
    /// by ReadHistoryAsync, while entries with a null SID (history pages, report reads, saves) form
    /// a chain where each waits for the one added before it.
    /// </summary>
    private readonly List<(Task Work,string Sid)> reportReads = [];
    /// <summary>
    /// Background cleanup, checkpoint and timeline-window tasks, kept so ShutdownAsync can wait for
    /// them; each removes itself under gate when it ends.
    /// </summary>
    private readonly List<Task> maintenance = [];
    private readonly object shutdownGate = new();
    /// <summary>
    /// The single shutdown task, created once under shutdownGate and shared by every caller of
    /// ShutdownUntilCleanAsync.
    /// </summary>
    private Task? cleanShutdown;

    public GameMonitoringHost(
        GameSessionStore sessions,
        IGameMonitoringFactory factory,
        ServiceFullCatalogRecognition? fullCatalog = null,
        Func<DateTimeOffset>? clock = null,
        Action<bool>? monitoringDemand = null)
    {
        this.sessions = sessions;
        this.factory = factory;
        this.fullCatalog = fullCatalog;
        demand = monitoringDemand;
        // The clock is injectable; without one, timestamps use the current UTC time.
        now = clock ?? (() => DateTimeOffset.UtcNow);
    }

    private History HistoryFor(string sid)
    {
        // Must run under gate, since histories is a plain Dictionary; the store for a SID is
        // created once and reused by all later owners and reads.
        if(!histories.TryGetValue(sid,out var history)) histories[sid] = history =
            new History(factory.Store(sid));
        return history;
    }

    private void WakeFrames()
    {
        // Release throws SemaphoreFullException when a wake-up is already pending, so extra
        // signals are dropped and DrainFramesAsync handles them all in one pass.
        try { frameChanged.Release(); } catch(SemaphoreFullException) { }
    }

    /// <summary>
    /// Single entry for clients to start, reconfigure, poll or stop live monitoring; returns the
    /// owner's status, or an Off status carrying the loaded history.
    /// </summary>
    internal async Task<GameMonitoringStatus> RequestAsync(GameMonitoringConfiguration? configuration,
        PipeCallerIdentity caller,CancellationToken token,
        GameMonitoringWindowSnapshot? windows = null)
    {
        // Caller identity and configuration are checked before taking the gate, so bad requests
        // fail without waiting.
        var process = Caller(caller);
        if(configuration is not null && !configuration.IsValid()) throw new ArgumentException("MONITORING_CONFIGURATION_INVALID");
        await gate.WaitAsync(token);
        try
        {
            if(stopping) throw new InvalidOperationException("MONITORING_STOPPING");
            var key = (process.UserSid,process.SessionId);
            // Another process already holds this SID and session: it is refused while that owner
            // is retiring or its process has not exited, and retired otherwise so this caller can
            // take over.
            if(owners.TryGetValue(key,out var owner) && owner.Process != process)
            {
                if(owner.Retirement is not null)
                    return GameMonitoringStatus.Off with { Error = "MONITORING_OPEN_IN_ANOTHER_WINDOW" };
                if(!owner.Exited && owner.Pin.ReadState() is not PipeProcessState.Exited)
                    return GameMonitoringStatus.Off with { Error = "MONITORING_OPEN_IN_ANOTHER_WINDOW" };
                await Retire(key,owner);
                owner = null;
            }
            // With no owner and live monitoring not requested (including a null configuration), no
            // owner is created; the caller only gets the history.
            if(owner is null && configuration?.LiveMonitoringEnabled != true)
            {
                var quietHistory = HistoryFor(process.UserSid);
                await ReadHistoryAsync(quietHistory,process.UserSid);
                return quietHistory.Off;
            }
            if(owner is null)
            {
                var history = HistoryFor(process.UserSid);
                var store = history.Store;
                // refresh forces a new store page; the read may release the gate, so stopping and
                // owners are checked again afterwards, because another request may have created an
                // owner meanwhile.
                await ReadHistoryAsync(history,process.UserSid,true);
                if(stopping) throw new InvalidOperationException("MONITORING_STOPPING");
                if(owners.TryGetValue(key,out owner))
                {
                    if(owner.Process != process)
                        return GameMonitoringStatus.Off with { Error = "MONITORING_OPEN_IN_ANOTHER_WINDOW" };
                }
                else
                {
                    // The caller's pin is retained for the owner's lifetime and disposed in
                    // Retire.
                    var recordProcess = caller.ProcessPin.Retain();
                    var archives = new HashSet<Guid>();
                    // For each recording the store recording is retained first and released again
                    // if creating its frame archive fails; only archives that were created are
                    // tracked in archives for later release.
                    var recorder = new UnifiedGamePerformance(sessions,id =>
                    {
                        store.RetainRecording(id);
                        try
                        {
                            var archive = store.CreateFrames(id);
                            archives.Add(id);
                            return archive;
                        }
                        catch { store.ReleaseRecording(id); throw; }
                    },fullCatalog);
                    owner = new Owner(process,recordProcess,recorder,history,
                        factory.Hardware(process.SessionId),factory.Frames(),archives);
                    // New capture data wakes DrainFramesAsync through the frameChanged signal.
                    owner.Source.SetDataAvailable(WakeFrames);
                    var captured = owner;
                    // The exit watch runs outside the gate, so it only sets the volatile Exited
                    // flag for the next request, pulse or drain to act on; if the watch cannot be
                    // set up, everything built so far is disposed before the owner is registered.
                    try { owner.Watch = recordProcess.WatchExit(() => captured.Exited = true); }
                    catch
                    {
                        recordProcess.Dispose();
                        owner.Recorder.Dispose();
                        owner.Hardware.Dispose();
                        await owner.Source.DisposeAsync();
                        throw;
                    }
                    owners[key] = owner;
                }
            }
            // An owner already being retired elsewhere only reports its status.
            if(owner.Retirement is not null) return Status(owner);
            if(owner.Retiring || owner.Exited || owner.Pin.ReadState() is PipeProcessState.Exited)
            {
                await Retire(key,owner);
                return owner.Off;
            }
            // Window snapshots are forwarded only when the hardware source supports interactive
            // window telemetry.
            if(windows is not null && owner.Hardware is IInteractiveWindowTelemetry telemetry) telemetry.SetWindows(windows);
            if(configuration is not null)
            {
                // Order matters: end times are pinned before the new configuration takes effect,
                // demand is recomputed, bindings are reconciled, and pending saves finish before a
                // disabling request retires the owner.
                owner.Recorder.Configure(new GamePerformanceConfiguration(configuration.Enabled,
                    configuration.Selections));
                RememberEndTimes(owner);
                owner.Configuration = configuration;
                UpdateMonitoringDemand();
                await Reconcile(owner,token);
                await CompleteSavesAsync(owner);
                if(!configuration.LiveMonitoringEnabled)
                {
                    await Retire(key,owner);
                    return owner.Off;
                }
                // Expired-record cleanup runs at most once per owner, and only on a request that
                // asks for it.
                if(configuration.CleanupExpiredRecordsAtStartup && !owner.StartupRetentionStarted)
                    CleanupExpiredRecords(owner);
            }
            return Status(owner);
        }
        finally
        {
            gate.Release();
        }
    }

    private void CleanupExpiredRecords(Owner owner)
    {
        // Starts a background deletion of records older than 30 days, tracked in maintenance; for
        // example, at day 40 the cutoff is day 10.
        owner.StartupRetentionStarted = true;
        var cutoff = now().AddDays(-30);
        Task? cleanup = null;
        var guarded = Task.Run(async()=>{
            try
            {
                var deleted = owner.Store.DeleteExpired(cutoff).ToHashSet();
                if(deleted.Count == 0) return;
                // The gate is taken only when something was deleted, to drop those records from
                // the shared recent list, bump its revision and filter the reports of every owner
                // sharing this History.
                await gate.WaitAsync(); try
                {
                    owner.History.Recent = [.. owner.History.Recent.Where(r=>
                        !deleted.Contains(r.Performance.RecordingId))];
                    owner.History.Revision++;
                    foreach(var candidate in owners.Values.Where(o=>ReferenceEquals(o.History,owner.History)))
                        candidate.Reports = [.. candidate.Reports.Where(r=>
                            !deleted.Contains(r.Performance.RecordingId))];
                }
                finally { gate.Release(); }
            }
            catch(Exception e) when(OperationalFailure(e))
            {
                ServiceRuntimeLog.Error("GameMonitoringHost operation failed",e,
                    nameof(CleanupExpiredRecords));
            }
            finally
            {
                // The caller holds the gate while assigning cleanup, so by the time this finally
                // gets the gate, cleanup is set.
                await gate.WaitAsync();
                try { maintenance.Remove(cleanup!); }
                finally { gate.Release(); }
            }
        });
        cleanup = guarded;
        maintenance.Add(guarded);
    }

    /// <summary>
    /// Loads the newest history page for a SID, sharing a load already running; the caller holds
    /// the gate, which is released while loading.
    /// </summary>
    private async Task ReadHistoryAsync(History history,string sid,bool refresh = false)
    {
        if(history.Initialized && !refresh) return;
        var revision = history.Revision;
        // A load for the same SID that is already running is shared rather than repeated; null-SID
        // entries never match, and an empty match casts to null.
        var existing = reportReads.FirstOrDefault(work=>work.Item2 == sid)
            .Work as Task<HistoryRead>;
        if(existing is null)
        {
            // A new recovery generation opens only once the previous one finished: a fresh History
            // has RecoveryVersion 1 and RecoveredVersion 0, so its first load recovers version 1
            // without incrementing.
            if(!history.RecoveryPending) history.RecoveryVersion++;
            var recoveryVersion = history.RecoveryVersion;
            existing = Task.Run(()=>
            {
                var recovered = history.Store.Recover();
                return new HistoryRead(history.Store.Page(new GameMonitoringHistoryRequest(null,true)),
                    recoveryVersion,recovered);
            });
            reportReads.Add((existing,sid));
        }
        try
        {
            // The gate is released during the store read, so other work can change this history
            // meanwhile.
            await AwaitOutsideGate(existing);
            var read = await existing;
            // Max keeps an older load from lowering RecoveredVersion below a newer completed one.
            if(read.RecoveryCompleted)
                history.RecoveredVersion = Math.Max(history.RecoveredVersion,read.RecoveryVersion);
            // The page is applied only if the revision is unchanged since the read began, so a
            // save or cleanup made meanwhile is not overwritten by a stale page.
            if(history.Revision == revision)
            {
                history.Recent = read.Page.Reports;
                history.Initialized = true;
                history.Revision++;
            }
        }
        finally { reportReads.RemoveAll(work=>ReferenceEquals(work.Work,existing)); }
    }

    /// <summary>
    /// Result of one history load: the newest page, the recovery version it ran under, and whether
    /// Recover reported completion.
    /// </summary>
    private sealed record HistoryRead(GameMonitoringHistoryPage Page,
        long RecoveryVersion,bool RecoveryCompleted);

    /// <summary>
    /// Per-SID history: its store, the newest report summaries and a revision that clients compare
    /// to detect change; RecoveryPending stays true until a load under the current RecoveryVersion
    /// has completed recovery.
    /// </summary>
    private sealed class History(IMonitoringReportStore store)
    {
        internal readonly IMonitoringReportStore Store = store;
        internal IReadOnlyList<GameMonitoringReport> Recent = [];
        internal bool Initialized;
        internal long Revision;
        internal long RecoveryVersion = 1,RecoveredVersion;
        internal bool RecoveryPending => RecoveryVersion != RecoveredVersion;
        internal GameMonitoringStatus Off => GameMonitoringStatus.Off with {
            Reports = Recent,HistoryRevision = Revision};
    }

    /// <summary>
    /// All state for one caller process's live monitoring, from its creation in RequestAsync until
    /// Retire removes it from owners.
    /// </summary>
    private sealed class Owner(PipeProcessInstance process,IPipeProcessPin pin,UnifiedGamePerformance recorder,
        History history,IHardwareTelemetrySource hardware,IGameFrameCaptureSource source,HashSet<Guid> archives)
    {
        internal readonly PipeProcessInstance Process = process;
        internal readonly IPipeProcessPin Pin = pin;
        internal readonly UnifiedGamePerformance Recorder = recorder;
        internal readonly History History = history;
        internal readonly HashSet<Guid> Archives = archives;
        /// <summary>
        /// Starts as the history's recent list and is updated as this owner saves reports.
        /// </summary>
        internal IReadOnlyList<GameMonitoringReport> Reports = history.Recent;
        internal readonly HashSet<Guid> Completed = [];
        /// <summary>
        /// Snapshot of Completed handed to clients, rebuilt only when a new id is added.
        /// </summary>
        internal IReadOnlyList<Guid> CompletionNotices = [];
        internal readonly IHardwareTelemetrySource Hardware = hardware;
        internal readonly IGameFrameCaptureSource Source = source;
        internal IAsyncDisposable? Watch;
        /// <summary>
        /// Set by the exit watch callback, outside the gate.
        /// </summary>
        internal volatile bool Exited;
        internal bool Retiring;
        internal bool StartupRetentionStarted;
        /// <summary>
        /// Non-null while Retire runs; other callers wait on it instead of retiring the owner
        /// twice.
        /// </summary>
        internal Task? Retirement;
        internal GameMonitoringConfiguration Configuration = GameMonitoringConfiguration.Off;
        /// <summary>
        /// Per binding, the PresentMon timestamp of the last accepted frame and the Stopwatch tick
        /// when it was stored; SourceTime extrapolates from these.
        /// </summary>
        internal readonly ConcurrentDictionary<PerformanceCaptureBinding,
            (double PresentMonMilliseconds,long CapturedTimestamp)> Clocks = new();
        /// <summary>
        /// Starts holds when a recording was first seen live and Ends when it was first seen ended;
        /// TryAdd keeps the first value.
        /// </summary>
        internal readonly Dictionary<Guid,DateTimeOffset> Starts = [],Ends = [];
        internal readonly List<PerformanceTimelinePoint> LiveTimeline = [];
        internal Guid? LiveTimelineRecording;
        internal readonly Dictionary<Guid,List<PerformanceTimelinePoint>> Timelines = [];
        internal readonly Dictionary<Guid,List<GameMonitorAlert>> Alerts = [];
        internal readonly Dictionary<Guid,HardwareTelemetry> LastHardware = [];
        /// <summary>
        /// Saved lists stored reports not yet released, FailedSaves those whose save failed, and
        /// SavedAwaitingCapture those saved while the capture source still retained their archive.
        /// </summary>
        internal readonly HashSet<Guid> Saved = [],FailedSaves = [],SavedAwaitingCapture = [];
        internal HardwareTelemetry? Latest;
        /// <summary>
        /// HardwareRead is the read PulseAsync has in flight; PauseHardware defers a pause until
        /// that read returns.
        /// </summary>
        internal Task<HardwareTelemetry?>? HardwareRead;
        internal bool PauseHardware;
        internal string? Error;
        /// <summary>
        /// Both start completed so the first save and checkpoint are not held back.
        /// </summary>
        internal Task PendingSave = Task.CompletedTask,PendingCheckpoint = Task.CompletedTask;
        internal IMonitoringReportStore Store => History.Store;
        internal GameMonitoringStatus Off => GameMonitoringStatus.Off with {
            Reports = Reports,HistoryRevision = History.Revision,CompletedRecordings = CompletionNotices};
    }

    /// <summary>
    /// Returns one page of a user's stored history, read outside the gate behind earlier queued
    /// work.
    /// </summary>
    internal async Task<GameMonitoringHistoryPage> HistoryAsync(
        GameMonitoringHistoryRequest request,PipeCallerIdentity caller,CancellationToken token)
    {
        var process = Caller(caller);
        // RunContinuationsAsynchronously keeps readers queued behind this one from running inline
        // when it is signalled.
        var finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        await gate.WaitAsync(token);
        History history;
        long revision;
        Task? prior;
        try
        {
            if(stopping) throw new InvalidOperationException("MONITORING_STOPPING");
            history = HistoryFor(process.UserSid);
            // A pending recovery forces a reload so the page reflects recovered records.
            await ReadHistoryAsync(history,process.UserSid,history.RecoveryPending);
            if(stopping) throw new InvalidOperationException("MONITORING_STOPPING");
            revision = history.Revision;
            // This read waits for the last registered work and registers its own marker for
            // whoever comes next; an empty list yields a null Work.
            prior = reportReads.LastOrDefault().Work;
            reportReads.Add((finished.Task,null!));
        }
        finally { gate.Release(); }
        try
        {
            if(prior is not null) await JoinAcceptedWorkAsync(prior);
            token.ThrowIfCancellationRequested();
            // The token only keeps the page read from starting; once started it runs to
            // completion.
            var page = await Task.Run(()=>history.Store.Page(request),token);
            // Only the first newest-first page has the shape ReadHistoryAsync loads into Recent,
            // so only it may refresh Recent.
            if(request.Cursor is null && request.NewestFirst)
            {
                await gate.WaitAsync();
                try
                {
                    if(history.Revision == revision)
                    {
                        // Revision is bumped only when the page differs from Recent by id, end
                        // time, end reason or finalized flag, so an unchanged reload does not
                        // signal clients.
                        if(!history.Recent.Select(r=>(r.Performance.RecordingId,r.EndedAt,
                                r.Performance.EndReason,r.Performance.Finalized)).SequenceEqual(
                            page.Reports.Select(r=>(r.Performance.RecordingId,r.EndedAt,
                                r.Performance.EndReason,r.Performance.Finalized)))) history.Revision++;
                        history.Recent = page.Reports;
                        history.Initialized = true;
                    }
                }
                finally { gate.Release(); }
            }
            return page;
        }
        finally
        {
            await gate.WaitAsync();
            try { reportReads.RemoveAll(work=>ReferenceEquals(work.Work,finished.Task)); }
            finally
            {
                gate.Release();
                // The marker is signalled after leaving the gate, in a finally, so the next queued
                // reader proceeds even if removal threw.
                finished.TrySetResult();
            }
        }
    }

    private async Task AwaitOutsideGate(Task work)
    {
        if(work.IsCompleted)
        {
            await work;
            return;
        }
        gate.Release();
        try { await work; }
        finally { await gate.WaitAsync(); }
    }

    /// <summary>
    /// Waits for work without taking over its failure: operational failures and cancellations are
    /// swallowed, other exceptions propagate.
    /// </summary>
    private static async Task JoinAcceptedWorkAsync(Task work)
    {
        try { await work; }
        catch(Exception e) when(OperationalFailure(e) || e is OperationCanceledException) { }
    }

    /// <summary>
    /// Returns a stored timeline window, a live report for the caller's own unsaved recording, or
    /// the saved report.
    /// </summary>
    internal async Task<GameMonitoringReport> ReportAsync(
        GameMonitoringReportRequest request,PipeCallerIdentity caller,
        CancellationToken token)
    {
        var process = Caller(caller);
        var at = request.TimelineAt;
        // A timeline window request skips the live path and reads stored points directly,
        // registered in maintenance so shutdown waits for it.
        if(at.HasValue)
        {
            var timelineFinished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            await gate.WaitAsync(token);
            IMonitoringReportStore timelineStore;
            try
            {
                if(stopping) throw new InvalidOperationException("MONITORING_STOPPING");
                timelineStore = HistoryFor(process.UserSid).Store;
                maintenance.Add(timelineFinished.Task);
            }
            finally { gate.Release(); }
            try
            {
                // Without an end, the window runs up to now.
                var through = request.TimelineThrough ?? now();
                var points = await Task.Run(()=>
                    timelineStore.ReadTimelineWindow(request.RecordingId,at.Value,through,request.TimelineBytes),token);
                // The report carries a placeholder performance block, and its start and end lie 30
                // seconds either side of the requested instant: 12:00:00 gives 11:59:30 to
                // 12:00:30.
                return new GameMonitoringReport(
                    new GamePerformanceReport(request.RecordingId,Guid.Empty,"","Timeline",false,[],null,[]),
                    at.Value.AddSeconds(-30),at.Value.AddSeconds(30),points,[]);
            }
            finally
            {
                await gate.WaitAsync();
                try { maintenance.Remove(timelineFinished.Task); }
                finally
                {
                    gate.Release();
                    timelineFinished.TrySetResult();
                }
            }
        }
        PerformanceReportRead? read = null;
        JsonlReadPrefix<PerformanceTimelinePoint>? timeline = null;
        IMonitoringReportStore? store = null;
        DateTimeOffset start = default,end = default;
        long? retainedTimelineBytes = null;
        HardwareTelemetry? lastHardware = null;
        string? lastGpuId = null;
        GameMonitorAlert[] alerts = [];
        var finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        await gate.WaitAsync(token);
        Task? prior;
        try
        {
            if(stopping) throw new InvalidOperationException("MONITORING_STOPPING");
            // Report reads queue behind earlier reads and saves, so a recording being saved is
            // read only after its save ends.
            prior = reportReads.LastOrDefault().Work;
            reportReads.Add((finished.Task,null!));
        }
        finally { gate.Release(); }
        try
        {
            if(prior is not null) await JoinAcceptedWorkAsync(prior);
            await gate.WaitAsync(token);
            try
            {
                // The live path is taken only for this caller's own owner, a recording it has seen
                // start, and one not yet saved; anything else is read from stored history.
                if(owners.TryGetValue((process.UserSid,process.SessionId),out var live) &&
                    live.Process == process &&
                    live.Starts.TryGetValue(request.RecordingId,out start) &&
                    !live.Saved.Contains(request.RecordingId))
                {
                    read = live.Recorder.CaptureReport(request.RecordingId,request.SelectedStream);
                    timeline = live.Store.CaptureTimeline(request.RecordingId);
                    retainedTimelineBytes = live.Store.TimelineLength(request.RecordingId);
                    // A recording still running has no end, so now is used.
                    end = live.Ends.GetValueOrDefault(request.RecordingId,now());
                    // An active recording shows the current hardware reading, an ended one the
                    // last reading kept for it.
                    lastHardware = read.Active ? live.Latest :
                        live.LastHardware.GetValueOrDefault(request.RecordingId);
                    lastGpuId = live.Timelines.GetValueOrDefault(request.RecordingId)?.LastOrDefault()?.GpuId;
                    alerts = live.Alerts.GetValueOrDefault(request.RecordingId)?.ToArray() ?? [];
                }
                else store = HistoryFor(process.UserSid).Store;
            }
            finally { gate.Release(); }
            if(read is not null)
            {
                // Building the report and summarizing the timeline happen outside the gate on the
                // captured reads.
                var core = read.Build();
                var timelineSummary = MonitoringTimeline.Summarize(timeline!);
                var curve = timelineSummary.Display;
                return new GameMonitoringReport(core,start,end,curve,alerts)
                {
                    HardwareStatistics = timelineSummary.Statistics,LastHardware = lastHardware,
                    LastGpuId = lastGpuId,TimelineBytes = retainedTimelineBytes
                };
            }
            // store is always set when the live path was not taken.
            var saved = store!.Read(request.RecordingId);
            return saved with { Performance = PerformanceReportBuilder.Select(saved.Performance,request.SelectedStream) };
        }
        finally
        {
            // The nested finally disposes the timeline even if disposing the read throws.
            try { read?.Dispose(); } finally { timeline?.Dispose(); }
            await gate.WaitAsync();
            try { reportReads.RemoveAll(work=>ReferenceEquals(work.Work,finished.Task)); }
            finally
            {
                gate.Release();
                finished.TrySetResult();
            }
        }
    }

    private static PipeProcessInstance Caller(PipeCallerIdentity caller)
    {
        // Fails when the pipe caller lacks a valid token scope or its process cannot be resolved.
        if(!caller.HasValidTokenScope || !caller.TryGetProcess(out var process))
            throw new InvalidDataException("CALLER_SCOPE_UNAVAILABLE");
        return process;
    }

    private double SourceTime(Owner owner,PerformanceCaptureBinding binding)
    {
        // A binding with no accepted frame yet yields positive infinity.
        if(!owner.Clocks.TryGetValue(binding,out var clock)) return double.PositiveInfinity;
        // Advance only by what .NET monotonic clock has independently
        // witnessed since PresentMon's last binding-qualified frame.
        var elapsed = Stopwatch.GetElapsedTime(clock.CapturedTimestamp).TotalMilliseconds;
        // Example: a last frame at PresentMon 5000 ms stored 250 ms ago gives 5250 ms; Max guards
        // against a negative elapsed value.
        return clock.PresentMonMilliseconds + Math.Max(0,elapsed);
    }
    /// <summary>
    /// Live sessions are computed with each binding's extrapolated source time.
    /// </summary>
    private IReadOnlyList<GameMonitoringSession> Live(Owner owner) =>
        owner.Recorder.LiveSessions(binding=>SourceTime(owner,binding));

    private GameMonitoringStatus Status(Owner owner)
    {
        var live = Live(owner);
        // Stale frame fields are cleared before the live timeline is copied into the status.
        KeepCurrentRecordingFrames(owner,live);
        // Error precedence: the owner's own error, then any failed save, then, only while enabled,
        // the capture source error when sessions are live, then the recorder's first failure code.
        return new GameMonitoringStatus(owner.Configuration.Enabled,live,owner.Latest,
            owner.LiveTimeline.ToArray(),owner.Alerts.Values.SelectMany(a=>a).DistinctBy(a=>a.Id).ToArray(),
            owner.Reports,
            owner.Error ?? (owner.FailedSaves.Count > 0 ? "PERFORMANCE_REPORT_SAVE_UNAVAILABLE" : null) ??
                (!owner.Configuration.Enabled ? null :
                (live.Count > 0 ? owner.Source.Error : null) ??
                owner.Recorder.Failures.FirstOrDefault()?.Code))
            { MonitoringActive = owner.Configuration.LiveMonitoringEnabled && !owner.Retiring && !owner.Exited,
              HistoryRevision = owner.History.Revision,
              CompletedRecordings = owner.CompletionNotices };
    }

    internal async Task PulseAsync(CancellationToken token = default)
    {
        // sampling stops a slow pulse from overlapping the next timer tick or a direct call.
        await sampling.WaitAsync(token);
        try
        {
        // Two phases: under gate each owner is advanced and a hardware read started; then each
        // read is awaited outside the gate and applied under gate again.
        List<((string,uint) Key,Owner Owner,Task<HardwareTelemetry?> Read)> pending = [];
        await gate.WaitAsync(token);
        try
        {
        // A snapshot is iterated because Retire, which can release the gate, removes owners.
        foreach(var pair in owners.ToArray())
        {
            var owner = pair.Value;
            // Only an unchanged, non-retired owner may run this iteration.
            if(!owners.TryGetValue(pair.Key,out var current) || !ReferenceEquals(current,owner) ||
                owner.Retirement is not null) continue;
            try
            {
                if(stopping || owner.Retiring || owner.Exited ||
                    owner.Pin.ReadState() is PipeProcessState.Exited)
                {
                    await Retire(pair.Key,owner);
                    continue;
                }
                // A caller that is not Alive pauses its recorder; a paused recorder resumes on the
                // next pulse with an Alive caller, otherwise the recorder ticks.
                var callerAlive = owner.Pin.ReadState() is PipeProcessState.Alive;
                try
                {
                    if(!callerAlive) owner.Recorder.Pause();
                    else if(owner.Recorder.Paused) owner.Recorder.Resume();
                    else owner.Recorder.Tick();
                    RememberEndTimes(owner);
                    await Reconcile(owner,token);
                }
                catch(Exception e) when(OperationalFailure(e))
                {
                    ServiceRuntimeLog.Error("GameMonitoringHost operation failed",e,
                        nameof(PulseAsync));
                    // A failure marks the owner unavailable until a later Reconcile clears it.
                    owner.Error = "MONITORING_UNAVAILABLE";
                }
                if(owner.Configuration.LiveMonitoringEnabled && callerAlive)
                {
                    // The read runs on the thread pool so the gate is not held during it.
                    owner.HardwareRead = Task.Run(owner.Hardware.Read);
                    pending.Add((pair.Key,owner,owner.HardwareRead));
                }
                else PauseHardware(owner);
            }
            catch(Exception e) when(OperationalFailure(e))
            {
                ServiceRuntimeLog.Error("GameMonitoringHost operation failed",e,
                    nameof(PulseAsync));
                owner.Error = "MONITORING_UNAVAILABLE";
            }
        }
        }
        finally { gate.Release(); }
        foreach(var item in pending)
        {
            var key = item.Key;var owner = item.Owner;var read = item.Read;
            HardwareTelemetry? telemetry = null;
            // A failed read is logged and leaves telemetry null.
            try { telemetry = await read.ConfigureAwait(false); }
            catch(Exception e) when(OperationalFailure(e))
            {
                ServiceRuntimeLog.Error("GameMonitoringHost operation failed",e,
                    nameof(PulseAsync));
            }
            // CancellationToken.None: once a read was started, its result is always applied or the
            // hardware paused, even if the pulse was cancelled.
            await gate.WaitAsync(CancellationToken.None);
            try
            {
                // HardwareRead is cleared first so later pauses act directly; continue inside the
                // try still releases the gate through finally.
                owner.HardwareRead = null;
                // An owner replaced or removed during the read is left alone.
                if(!ReferenceEquals(owners.GetValueOrDefault(key),owner)) continue;
                // A pause requested during the read, or a state that no longer allows sampling,
                // pauses the source now and drops the reading.
                if(owner.PauseHardware || owner.Retiring || owner.Exited ||
                    !owner.Configuration.LiveMonitoringEnabled ||
                    owner.Pin.ReadState() is not PipeProcessState.Alive)
                {
                    owner.Hardware.Pause();
                    owner.PauseHardware = false;
                    owner.Latest = null;
                    continue;
                }
                owner.Latest = telemetry;
                // A null reading sets HARDWARE_UNAVAILABLE but is still recorded as a point
                // without hardware values.
                if(telemetry is null) owner.Error =
                    "HARDWARE_UNAVAILABLE";
                RecordHardware(owner);
            }
            catch(Exception e) when(OperationalFailure(e))
            {
                ServiceRuntimeLog.Error("GameMonitoringHost operation failed",e,
                    nameof(PulseAsync));
                owner.Error = "MONITORING_UNAVAILABLE";
            }
            finally { gate.Release(); }
        }
        }
        finally
        {
            sampling.Release();
        }
    }

    /// <summary>
    /// Aligns the capture source with the recorder's active bindings and feeds frames into the
    /// recorder; runs under gate from requests, pulses and frame wake-ups.
    /// </summary>
    private async Task Reconcile(Owner owner,CancellationToken token)
    {
        // The owner error is cleared on each pass and is set again only by a new failure.
        owner.Error = null;
        var bindings = owner.Recorder.ActiveBindings;
        // Clocks of bindings no longer active are dropped, so SourceTime returns infinity for
        // them.
        foreach(var binding in owner.Clocks.Keys.Where(b=>!bindings.Contains(b)).ToArray())
            owner.Clocks.TryRemove(binding,out _);
        await owner.Source.UpdateAsync(bindings,(binding,input)=>
        {
            // A frame's timestamp is stored only when the recorder accepted the input and it
            // carries a frame.
            if(!owner.Recorder.Submit(binding,input) || input.Frame is not { } frame) return;
            owner.Clocks[binding] = (frame.TimestampMs,Stopwatch.GetTimestamp());
        },(binding,reason)=>owner.Recorder.SourceLost(binding,reason),token,
            owner.Recorder.LiveRecordingIds);
        // A recording's start time is fixed the first time it appears live.
        foreach(var live in Live(owner))
            owner.Starts.TryAdd(live.RecordingId,now());
        if(!owner.Configuration.LiveMonitoringEnabled)
        {
            PauseHardware(owner);
            owner.LiveTimeline.Clear();
        }
        // Saved reports are released before new saves start; each step does nothing while its
        // pending task is still running.
        ReleaseSavedReports(owner);
        SaveCompleted(owner);
    }

    private static void PauseHardware(Owner owner)
    {
        owner.Latest = null;
        // While a read is in flight the pause is deferred; PulseAsync applies it once the read
        // returns.
        if(owner.HardwareRead is null) owner.Hardware.Pause();
        else owner.PauseHardware = true;
    }

    /// <summary>
    /// Reports true while any owner still wants live monitoring, false once none does, for example
    /// after the last one retires.
    /// </summary>
    private void UpdateMonitoringDemand() =>
        demand?.Invoke(owners.Values.Any(owner => owner.Configuration.LiveMonitoringEnabled &&
            !owner.Retiring && !owner.Exited));

    private static void KeepCurrentRecordingFrames(Owner owner,
        IReadOnlyList<GameMonitoringSession> live)
    {
        // Frame data in the live timeline belongs to one recording; when the sole live recording
        // changes, or there are zero or several, frame fields of existing points are cleared.
        var current = live.Count == 1 ? live[0].RecordingId : (Guid?)null;
        if(owner.LiveTimelineRecording == current) return;
        for(var i = 0;i < owner.LiveTimeline.Count;i++)
            owner.LiveTimeline[i] = owner.LiveTimeline[i] with
            {
                Fps = null,FrameStream = null,FrameSelectionId = null,FrameCaptureId = null
            };
        owner.LiveTimelineRecording = current;
    }

    /// <summary>
    /// Adds the point and keeps the newest 600, in the live timeline as in each recording's, the
    /// same 10 minutes.
    /// </summary>
    private static void AppendRecent(List<PerformanceTimelinePoint> timeline,PerformanceTimelinePoint point)
    {
        timeline.Add(point);
        // Example: at 601 points the oldest one is removed.
        if(timeline.Count > 600) timeline.RemoveRange(0,timeline.Count - 600);
    }

    private PerformanceTimelinePoint Point(Owner owner,GameMonitoringSession? session)
    {
        var hardware = owner.Latest;
        // GPU choice: the configured GPU if present, otherwise the one with the most dedicated
        // memory (unknown counts as 0), preferring a GPU that reports usage on a tie.
        var gpu = hardware?.Gpus.FirstOrDefault(g=>
            g.Id == owner.Configuration.SelectedGpuId) ??
            hardware?.Gpus.OrderByDescending(g=>g.DedicatedTotalBytes ?? 0)
                .ThenByDescending(g=>g.UsagePercent is not null).FirstOrDefault();
        // Frame fields come from the session; with no session the point holds only hardware
        // values.
        return new PerformanceTimelinePoint(now(),session?.Statistics?.AverageFps,
            hardware?.CpuPercent,gpu?.UsagePercent,hardware?.MemoryPercent)
        {
            GpuId = gpu?.Id,
            GpuTemperatureCelsius = gpu?.TemperatureCelsius,
            MemoryUsedBytes = hardware?.MemoryUsedBytes,
            FrameStream = session?.SelectedStream,
            FrameSelectionId = session?.SelectionId,FrameCaptureId = session?.CaptureId,
            CpuClockMhz = hardware?.CpuClockMhz,GpuClockMhz = gpu?.ClockMhz,
            MemoryTotalBytes = hardware?.MemoryTotalBytes,
            GpuMemoryUsedBytes = gpu?.DedicatedUsedBytes,
            GpuMemoryTotalBytes = gpu?.DedicatedTotalBytes
        };
    }

    /// <summary>
    /// Called under gate after each applied reading; appends to the live timeline and to each live
    /// recording's timeline and store.
    /// </summary>
    private void RecordHardware(Owner owner)
    {
        var live = Live(owner);
        KeepCurrentRecordingFrames(owner,live);
        // The live timeline carries frame data only when exactly one recording is live.
        AppendRecent(owner.LiveTimeline,Point(owner,live.Count == 1 ? live[0] : null));
        foreach(var session in live)
        {
            if(!owner.Timelines.TryGetValue(session.RecordingId,out var timeline))
                owner.Timelines[session.RecordingId] = timeline = [];
            if(!owner.Alerts.TryGetValue(session.RecordingId,out var alerts))
                owner.Alerts[session.RecordingId] = alerts = [];
            // The reading kept per recording has its process list removed.
            if(owner.Latest is not null)
                owner.LastHardware[session.RecordingId] = owner.Latest with { Processes = [] };
            var point = Point(owner,session);
            // More than 3 seconds since the previous point inserts an empty point one second after
            // it: previous 10:00:00 and new 10:00:05 give a gap at 10:00:01, breaking the curve.
            if(timeline.Count > 0 && point.At - timeline[^1].At > TimeSpan.FromSeconds(3))
            {
                var gap = new PerformanceTimelinePoint(timeline[^1].At.AddSeconds(1),null,null,null,null);
                owner.Store.Append(session.RecordingId,gap);timeline.Add(gap);
            }
            owner.Store.Append(session.RecordingId,point);
            AppendRecent(timeline,point);
            // Application and background counts are checked per recording against the configured
            // thresholds.
            CountAlert(alerts,"ApplicationCount","打开的应用较多",owner.Latest?.ApplicationCount,
                owner.Configuration.ApplicationWarningThreshold);
            CountAlert(alerts,"BackgroundCount","后台进程较多",owner.Latest?.BackgroundCount,
                owner.Configuration.BackgroundWarningThreshold);
        }
        Checkpoint(owner,live);
    }

    private void Checkpoint(Owner owner,IReadOnlyList<GameMonitoringSession> live)
    {
        // Skipped when the store takes no checkpoints, the previous one is still writing, or
        // nothing is live.
        if(!owner.Store.SupportsCheckpoints || !owner.PendingCheckpoint.IsCompleted || live.Count == 0) return;
        // The snapshot is built now, under gate, so the background task writes fixed data;
        // RecordHardware has just created a timeline, alert list and point for every live
        // recording, which the indexers rely on.
        var work = live.Select(session=>
        {
            using var report = owner.Recorder.CaptureReport(session.RecordingId,null)!;
            var timeline = owner.Timelines[session.RecordingId];
            var point = timeline[^1];
            return (Report:new GameMonitoringReport(report.BuildCheckpoint(),
                owner.Starts[session.RecordingId],point.At,[],
                owner.Alerts[session.RecordingId].ToArray())
                { LastHardware = owner.LastHardware.GetValueOrDefault(session.RecordingId),
                  LastGpuId = point.GpuId },
                Length:owner.Store.TimelineLength(session.RecordingId));
        }).ToArray();
        Task? saving = null;
        // Writes run off the gate, and a failure sets the owner error under gate; the caller holds
        // the gate until saving is assigned, so the finally always sees it.
        saving = Task.Run(async()=>{
            try
            {
                foreach(var item in work) owner.Store.SaveCheckpoint(item.Report,item.Length);
            }
            catch(Exception e) when(OperationalFailure(e))
            {
                ServiceRuntimeLog.Error("GameMonitoringHost operation failed",e,nameof(Checkpoint));
                await gate.WaitAsync();
                try { owner.Error = "PERFORMANCE_CHECKPOINT_UNAVAILABLE"; }
                finally { gate.Release(); }
            }
            finally
            {
                await gate.WaitAsync();
                try { maintenance.Remove(saving!); }
                finally { gate.Release(); }
            }
        });
        // PendingCheckpoint holds back the next checkpoint and ReleaseSavedReports; maintenance
        // lets shutdown wait for it.
        owner.PendingCheckpoint = saving;
        maintenance.Add(saving);
    }

    private void CountAlert(List<GameMonitorAlert> alerts,string id,string title,
        int? count,int threshold)
    {
        // An alert is raised once per id and recording, only when the count is strictly above the
        // threshold: 12 over 10 alerts, 10 does not, and a missing count never does.
        if(count is null || count <= threshold || alerts.Any(a=>a.Id == id)) return;
        alerts.Add(new GameMonitorAlert(id,title,
            $"当前 {count}，超过你设置的 {threshold}。数量本身不代表性能故障；请结合占用查看。不会自动关闭或调整进程。",now()));
    }

    private void SaveCompleted(Owner owner)
    {
        // One save batch runs at a time per owner; a later call starts the next batch once this
        // one has finished.
        if(!owner.PendingSave.IsCompleted) return;
        // Freshly completed reads are new reports; built reports not yet saved are retried as they
        // stand.
        var reads = owner.Recorder.TakeCompletedReads().Select(p=>(p,true))
            .Concat(owner.Recorder.BuiltReports.Where(r=>!owner.Saved.Contains(r.RecordingId))
                .Select(r=>(new UnifiedGamePerformance.CompletedRead(r.RecordingId,r.SessionId,r.RecognitionId,
                    new PerformanceReportRead(r,null)),false)));
        var work = reads.Select(p=>
        {
            var id = p.Item1.RecordingId;
            // A recording with no recorded end gets now; one with no start uses its end as start.
            owner.Ends.TryAdd(id,now());
            var retained = p.Item1;var finalized = p.Item2;
            // Whether the capture source still retains the recording decides below whether its
            // state is kept after saving.
            var retainedArchive = owner.Source.RetainedRecordingIds.Contains(id);
            var start = owner.Starts.GetValueOrDefault(id,owner.Ends[id]);
            var end = owner.Ends[id];
            var alerts = owner.Alerts.GetValueOrDefault(id)?.ToArray() ?? [];
            var hardware = owner.LastHardware.GetValueOrDefault(id);
            var gpu = owner.Timelines.GetValueOrDefault(id)?.LastOrDefault()?.GpuId;
            return new SaveWork(retained,finalized,retainedArchive,start,end,alerts,hardware,gpu);
        }).ToArray();
        // With nothing to save, PendingSave stays as it was.
        if(work.Length == 0) return;
        Task? saving = null;
        saving = Task.Run(async()=>{
            try
            {
                foreach(var item in work)
                {
                    var id = item.Pending.RecordingId;
                    try
                    {
                        var report = item.Pending.Read.Build();
                        // Only new reports pass through AcceptCompleted; retries reuse the built
                        // report.
                        if(item.NewReport) report = owner.Recorder.AcceptCompleted(report);
                        using var timeline = owner.Store.CaptureTimeline(id);
                        var summary = MonitoringTimeline.Summarize(timeline);
                        var record = new GameMonitoringReport(report,item.Start,item.End,
                            summary.Display,item.Alerts)
                        {
                            HardwareStatistics = summary.Statistics,
                            // Completed statistics use the session's measured
                            // hardware read, not its persisted timeline window.
                            LastHardware = item.Hardware,
                            LastGpuId = item.Gpu,
                            TimelineBytes = owner.Store.TimelineLength(id)
                        };
                        // The store write runs outside the gate; only the bookkeeping takes it.
                        owner.Store.Save(record);
                        await gate.WaitAsync();
                        try
                        {
                            owner.FailedSaves.Remove(id);
                            owner.Saved.Add(id);
                            var recent = MonitoringReportStore.Summary(record);
                            // The summary enters the owner's and the shared recent lists, and the
                            // revision bump tells clients the history changed.
                            owner.Reports = IncludeRecent(owner.Reports,recent);
                            owner.History.Recent = IncludeRecent(owner.History.Recent,recent);
                            owner.History.Revision++;
                            // A completion notice is raised once per id, only for finalized
                            // reports that ended because the game exited, monitoring was disabled
                            // or the selection changed.
                            if(report.Finalized && report.EndReason is "GameExited" or "Disabled" or "SelectionChanged" &&
                                owner.Completed.Add(id))
                                owner.CompletionNotices = [.. owner.Completed];
                            // While the capture retains the recording its state is kept; otherwise
                            // its timeline, alerts, times and hardware are dropped.
                            if(item.CaptureRetained) owner.SavedAwaitingCapture.Add(id);
                            else
                            {
                                owner.SavedAwaitingCapture.Remove(id);
                                owner.Timelines.Remove(id);
                                owner.Alerts.Remove(id);
                                owner.Starts.Remove(id);owner.Ends.Remove(id);owner.LastHardware.Remove(id);
                            }
                            ReleaseSavedReports(owner);
                        }
                        finally { gate.Release(); }
                    }
                    catch(Exception e) when(OperationalFailure(e))
                    {
                        // A failed save is rejected in the recorder and listed in FailedSaves,
                        // which Status reports and CompleteSavesAsync skips; the read is disposed
                        // either way.
                        ServiceRuntimeLog.Error("GameMonitoringHost operation failed",e,
                            nameof(SaveCompleted));owner.Recorder.RejectCompleted(id);
                        await gate.WaitAsync();
                        try { owner.FailedSaves.Add(id); }
                        finally { gate.Release(); }
                    }
                    finally { item.Pending.Read.Dispose(); }
                }
            }
            finally
            {
                await gate.WaitAsync();
                // The caller holds the gate until saving is assigned, so it is set when this
                // removal runs.
                try { reportReads.RemoveAll(work=>ReferenceEquals(work.Work,saving)); }
                finally { gate.Release(); }
            }
        });
        owner.PendingSave = saving;
        // Registered in reportReads so report reads queue behind it and shutdown waits for it.
        reportReads.Add((saving,null!));
    }

    /// <summary>
    /// Per-recording data captured under gate for the background save.
    /// </summary>
    private sealed record SaveWork(UnifiedGamePerformance.CompletedRead Pending,bool NewReport,
        bool CaptureRetained,DateTimeOffset Start,DateTimeOffset End,
        GameMonitorAlert[] Alerts,HardwareTelemetry? Hardware,string? Gpu);

    /// <summary>
    /// Example: an entry with the same id is replaced by the new summary, the list is sorted newest
    /// end first with id breaking ties, and cut to 20.
    /// </summary>
    private static IReadOnlyList<GameMonitoringReport> IncludeRecent(
        IReadOnlyList<GameMonitoringReport> reports,GameMonitoringReport summary) =>
        [.. reports.Where(r=>r.Performance.RecordingId != summary.Performance.RecordingId)
            .Prepend(summary).OrderByDescending(r=>r.EndedAt)
            .ThenByDescending(r=>r.Performance.RecordingId).Take(20)];

    private static void ReleaseSavedReports(Owner owner)
    {
        // Nothing is released while a checkpoint may still read these recordings.
        if(!owner.PendingCheckpoint.IsCompleted) return;
        // Only recordings whose archive the capture source no longer retains are considered.
        foreach(var id in owner.Saved.Where(id=>!owner.Source.RetainedRecordingIds.Contains(id)).ToArray())
        {
            // A recording saved while its capture was retained is just dropped from Saved;
            // otherwise the recorder must agree to release it before its archive and store
            // recording are released.
            if(owner.SavedAwaitingCapture.Remove(id)) owner.Saved.Remove(id);
            else if(owner.Recorder.TryReleaseSaved(id))
            {
                owner.Saved.Remove(id);
                owner.Archives.Remove(id);
                owner.Store.ReleaseRecording(id);
            }
        }
    }

    private async Task CompleteSavesAsync(Owner owner)
    {
        // Waits outside the gate for the running batch, then starts one more for ended recordings
        // neither saved nor failed and waits for it too.
        await AwaitOutsideGate(owner.PendingSave);
        if(owner.Recorder.EndedRecordingIds.Any(id=>!owner.Saved.Contains(id) && !owner.FailedSaves.Contains(id)))
        {
            SaveCompleted(owner);
            await AwaitOutsideGate(owner.PendingSave);
        }
    }

    private void RememberEndTimes(Owner owner)
    {
        // Ended recordings not yet saved get their end time fixed the first time they are seen
        // ended.
        foreach(var id in owner.Recorder.EndedRecordingIds.Where(id=>!owner.Saved.Contains(id)))
            owner.Ends.TryAdd(id,now());
    }

    /// <summary>
    /// Runs under gate: stops and saves the owner's recordings, joins its work, disposes its
    /// sources and removes it.
    /// </summary>
    private async Task Retire((string,uint) key,Owner owner)
    {
        while(owner.Retirement is not null) await AwaitOutsideGate(owner.Retirement);
        // After waiting, an owner already removed or replaced needs nothing more.
        if(!owners.TryGetValue(key,out var current) || !ReferenceEquals(current,owner)) return;
        var finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        owner.Retirement = finished.Task;
        try
        {
            // Turning the configuration off and recomputing demand first keeps the owner from
            // being treated as active from here on.
            owner.Retiring = true;
            owner.Configuration = GameMonitoringConfiguration.Off;
            UpdateMonitoringDemand();
            // Each active binding is marked lost before the source is disposed off the gate; the
            // recorder is stopped and end times pinned even if disposal throws.
            foreach(var binding in owner.Recorder.ActiveBindings)
                owner.Recorder.SourceLost(binding,
                    "PresentMonTailCoverageNotEstablished:HostStopped");
            try { await AwaitOutsideGate(Task.Run(async()=>await owner.Source.DisposeAsync())); }
            finally
            {
                owner.Recorder.Stop();
                RememberEndTimes(owner);
            }
            // Save problems are kept rather than thrown so cleanup still runs; any built report
            // left unsaved counts as a failure.
            Exception? reportFailure = null;
            try
            {
                ReleaseSavedReports(owner);
                SaveCompleted(owner);
                await CompleteSavesAsync(owner);
                if(owner.Recorder.BuiltReports.Any(r=>!owner.Saved.Contains(r.RecordingId)))
                    reportFailure = new IOException("MONITORING_REPORT_NOT_SAVED");
            }
            catch(Exception e) when(OperationalFailure(e))
            {
                ServiceRuntimeLog.Error("GameMonitoringHost operation failed",e,
                    nameof(Retire));
                reportFailure = e;
            }
            if(owner.Watch is not null) { await owner.Watch.DisposeAsync(); owner.Watch = null; }
            // An in-flight hardware read and checkpoint are joined before the sources they use are
            // disposed.
            if(owner.HardwareRead is { } hardwareRead) await AwaitOutsideGate(JoinAcceptedWorkAsync(hardwareRead));
            await AwaitOutsideGate(owner.PendingCheckpoint);
            owner.Recorder.Dispose();
            // The owner is removed only after all of its work has been joined.
            owner.Hardware.Dispose();owner.Pin.Dispose();owners.Remove(key);
            // Archives still held are released, and the history is marked for a new recovery and
            // reload, with a revision bump so clients refresh.
            if(owner.Archives.Count > 0)
            {
                foreach(var id in owner.Archives) owner.Store.ReleaseRecording(id);
                owner.Archives.Clear();
                owner.History.RecoveryVersion++;
                owner.History.Initialized = false;
                owner.History.Revision++;
            }
            // The save failure is rethrown with its original stack only after cleanup.
            if(reportFailure is not null) System.Runtime.ExceptionServices
                .ExceptionDispatchInfo.Capture(reportFailure).Throw();
        }
        finally
        {
            // Retirement is cleared and waiters signalled even when retirement failed.
            owner.Retirement = null;
            finished.TrySetResult();
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        // Both workers share one linked token, so cancelling it stops whichever is still running.
        var sampling = SampleAsync(lifetime.Token);
        var draining = DrainFramesAsync(lifetime.Token);
        await Task.WhenAny(sampling,draining);
        // Stop the surviving worker deterministically before propagating a
        // fault or joining the second task; otherwise a healthy timer can keep
        // the service running after its companion collection worker failed.
        await lifetime.CancelAsync();
        try { await Task.WhenAll(sampling,draining); }
        catch(OperationCanceledException) when(!sampling.IsFaulted && !draining.IsFaulted) { }
    }

    private async Task SampleAsync(CancellationToken token)
    {
        // Each tick awaits a full pulse before waiting for the next.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        while(await timer.WaitForNextTickAsync(token)) await PulseAsync(token);
    }

    private async Task DrainFramesAsync(CancellationToken token)
    {
        while(true)
        {
            // All frame signals raised since the last pass are merged into this one wake-up.
            await frameChanged.WaitAsync(token);
            await gate.WaitAsync(token);
            try
            {
                // break inside the try still releases the gate through finally.
                if(stopping) break;
                foreach(var owner in owners.Values.ToArray())
                {
                    try
                    {
                        // Only alive, non-retiring owners are reconciled; retirement is left to
                        // requests and pulses.
                        if(owner.Retiring || owner.Retirement is not null || owner.Exited ||
                            owner.Pin.ReadState() is not PipeProcessState.Alive) continue;
                        await Reconcile(owner,token);
                    }
                    catch(Exception e) when(OperationalFailure(e))
                    {
                        ServiceRuntimeLog.Error("GameMonitoringHost operation failed",e,
                            nameof(DrainFramesAsync));
                        owner.Error = "MONITORING_UNAVAILABLE";
                    }
                }
            }
            finally { gate.Release(); }
            // Yield lets other work in before the next wait.
            await Task.Yield();
        }
    }

    /// <summary>
    /// One shutdown attempt; a failed one leaves stopping set, and owners whose retirement failed
    /// before removal stay registered for the next try.
    /// </summary>
    internal async Task ShutdownAsync()
    {
        await gate.WaitAsync();
        Task[] tasks;
        try
        {
            // stopping is set under gate, so requests entering later throw MONITORING_STOPPING,
            // and the work list is snapshotted at the same moment.
            stopping = true;
            tasks = [.. reportReads.Select(work=>work.Work).Concat(maintenance)];
        }
        finally { gate.Release(); }
        // Drain every accepted read/timeline/checkpoint/archive-save before
        // final owner cleanup.
        await Task.WhenAll(tasks.Select(JoinAcceptedWorkAsync));
        // After the drain, every owner is retired; errors are collected so the rest still retire,
        // then reported together.
        await gate.WaitAsync();
        try
        {
            List<Exception> errors = [];
            foreach(var pair in owners.ToArray())
            {
                try { await Retire(pair.Key,pair.Value); }
                catch(Exception e) when(OperationalFailure(e))
                {
                    ServiceRuntimeLog.Error("GameMonitoringHost operation failed",e,
                        nameof(ShutdownAsync));
                    errors.Add(e);
                }
            }
            if(errors.Count > 0)
                throw new IOException("MONITORING_CLEANUP_NOT_ESTABLISHED",
                    new AggregateException(errors));
        }
        finally { gate.Release(); }
    }

    internal Task ShutdownUntilCleanAsync()
    {
        // The lock makes every caller share one shutdown task.
        lock(shutdownGate) return cleanShutdown ??= ShutdownUntilCleanCoreAsync();
    }

    private async Task ShutdownUntilCleanCoreAsync()
    {
        // Yield hands the task back before any shutdown work runs, so none of it runs inside the
        // lock.
        await Task.Yield();
        var failures = 0;
        while(true)
        {
            try { await ShutdownAsync().ConfigureAwait(false); break; }
            catch(Exception e) when(OperationalFailure(e))
            {
                ServiceRuntimeLog.Error("SERVICE_EXIT_WAITING_FOR_MONITORING",e,
                    nameof(ShutdownUntilCleanCoreAsync));
            }
            // Retries until shutdown succeeds, waiting 1, 2, 4, 8 and 16 seconds, then 32 seconds
            // before each later attempt.
            await Task.Delay(TimeSpan.FromSeconds(1 << failures)).ConfigureAwait(false);
            failures = Math.Min(failures + 1,5);
        }
    }

    public override async Task StopAsync(CancellationToken token)
    {
        // Owner cleanup runs even if stopping the base service throws, and waits without regard to
        // the token.
        try { await base.StopAsync(token); }
        finally { await ShutdownUntilCleanAsync(); }
    }

    /// <summary>
    /// Failures treated as recoverable and logged; anything else, including
    /// OperationCanceledException, propagates, while ObjectDisposedException counts because it
    /// derives from InvalidOperationException.
    /// </summary>
    private static bool OperationalFailure(Exception e) =>
        e is IOException or UnauthorizedAccessException or InvalidOperationException or
        ArgumentException or Win32Exception;
}
