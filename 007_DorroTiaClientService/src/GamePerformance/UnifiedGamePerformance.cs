/*
 * Tracks frame-timing recordings for game sessions that are read from a session store, keyed by
 * product recognition id and session id, with all state guarded by one lock. Configure installs
 * one query per product and runs TickCore right away. TickCore reads a snapshot for each query,
 * opens a recording once a live process whose image lies under an installation root appears, and
 * keeps one capture binding per such process. Frames and PresentMon inputs reach a recording only
 * through a binding that is still current. A finished recording becomes a pending read, and
 * CompletedReports, or TakeCompletedReads followed by AcceptCompleted or RejectCompleted, turns
 * that read into a queued report. Most IO and access errors mark the session as failed with
 * PERFORMANCE_STORAGE_UNAVAILABLE and abandon its recording instead of propagating.
 */
using System.IO;
using DorroTia.Client.Service.GameRecognition;
using System.Collections.Concurrent;
using DorroTia.Client.Contracts;
using System.Buffers;
using System.Buffers.Text;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Security.AccessControl;
using System.Text.Encodings.Web;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using DorroTia.Client.Product.Discovery;

namespace DorroTia.Client.Service.GamePerformance;

internal sealed class UnifiedGamePerformance : IDisposable
{
    /// <summary>
    /// Guards every mutable field below; TryReleaseSaved only tries to take it, and every other
    /// member blocks on it.
    /// </summary>
    private readonly object gate = new();
    private readonly GameSessionStore sessions;
    private readonly ServiceFullCatalogRecognition? fullCatalog;
    /// <summary>
    /// Unique per instance, and passed to every store read and to ReleaseOwner so this instance's
    /// reads can be released together on stop.
    /// </summary>
    private readonly string owner = "game-performance:" + Guid.NewGuid();
    private readonly Dictionary<string, GameSessionQuery> queries = new(StringComparer.Ordinal);
    /// <summary>
    /// ProductId holds the query's RecognitionId, so each product and session pair has at most one
    /// live recording.
    /// </summary>
    private readonly Dictionary<(string ProductId, Guid GameSessionId), SessionPerformanceRecording> recordings = [];
    /// <summary>
    /// One recording may own several bindings, one per qualifying process instance.
    /// </summary>
    private readonly Dictionary<PerformanceCaptureBinding, SessionPerformanceRecording> bindings = [];
    private readonly Queue<GamePerformanceReport> completed = [];
    /// <summary>
    /// Reads of finished recordings that are waiting to be built into reports, keyed by
    /// RecordingId.
    /// </summary>
    private readonly Dictionary<Guid, CompletedRead> pendingReports = [];
    /// <summary>
    /// Claimed keeps TakeCompletedReads from handing out the same read twice; Diagnostics collects
    /// SourceLost diagnostics that arrive after the recording finished, and AcceptCompleted merges
    /// them into the report.
    /// </summary>
    internal sealed record CompletedRead(Guid RecordingId, Guid SessionId, string RecognitionId, PerformanceReportRead Read)
    {
        internal bool Claimed;
        internal readonly HashSet<string> Diagnostics = new(StringComparer.Ordinal);
    }
    /// <summary>
    /// A key in this map stops TickCore from binding processes for that session and makes Finish
    /// skip it; Configure clears the map whenever the configuration changes.
    /// </summary>
    private readonly Dictionary<(string ProductId, Guid GameSessionId), GamePerformanceFailure> failures = [];
    private readonly Func<Guid, IPerformanceArchive> createArchive;
    /// <summary>
    /// JSON of the last applied configuration; when a new configuration serializes to the same
    /// text, Configure does nothing.
    /// </summary>
    private string? configurationKey;
    private bool enabled;
    private bool paused;
    private bool disposed;
    internal bool Enabled { get { lock (gate) { return enabled; } } }
    internal bool Paused { get { lock (gate) { return paused; } } }
    internal IReadOnlyCollection<Guid> LiveRecordingIds
    {
        get { lock (gate) { return [.. recordings.Values.Select(static r => r.RecordingId)]; } }
    }
    internal IReadOnlyList<PerformanceCaptureBinding> ActiveBindings
    {
        get { lock (gate) { return [.. bindings.Keys]; } }
    }
    internal IReadOnlyList<GamePerformanceReport> CompletedReports
    {
        get
        {
            // Reports are built outside the lock and each read is disposed after its build; a
            // storage error while building turns into a failure entry through RejectCompleted.
            foreach (var unobserved in TakeCompletedReads())
                using (unobserved.Read)
                    try { AcceptCompleted(unobserved.Read.Build()); }
                    catch (Exception e) when (StorageFailure(e)) { RejectCompleted(unobserved.RecordingId); }
            lock (gate) return completed.ToArray();
        }
    }
    /// <summary>
    /// Covers both recordings waiting to be built and those already built.
    /// </summary>
    internal IReadOnlyList<Guid> EndedRecordingIds { get { lock (gate) return [.. pendingReports.Keys, .. completed.Select(static r => r.RecordingId)]; } }
    internal IReadOnlyList<GamePerformanceReport> BuiltReports { get { lock (gate) return completed.ToArray(); } }
    /// <summary>
    /// Each read is returned by at most one call, and the caller then owns it: it must call
    /// AcceptCompleted or RejectCompleted, or the read stays pending until Dispose.
    /// </summary>
    internal IReadOnlyList<CompletedRead> TakeCompletedReads()
    {
        lock (gate)
        {
            CompletedRead[] result = [.. pendingReports.Values.Where(static r => !r.Claimed)];
            foreach (var read in result) read.Claimed = true;
            return result;
        }
    }
    internal GamePerformanceReport AcceptCompleted(GamePerformanceReport report)
    {
        lock (gate)
        {
            // Late diagnostics are merged without duplicates, so a report with [A] and a pending
            // read with [A, B] yields [A, B]. The report is enqueued even when it was not pending.
            if (pendingReports.Remove(report.RecordingId, out var read))
                report = report with { Diagnostics = [.. report.Diagnostics.Concat(read.Diagnostics).Distinct(StringComparer.Ordinal)] };
            completed.Enqueue(report);
            return report;
        }
    }
    internal bool TryReleaseSaved(Guid id)
    {
        // Returns false without blocking when another thread holds the lock, and returns true even
        // when no report matched.
        if (!Monitor.TryEnter(gate)) return false;
        try
        {
            // Rotates the queue exactly once and drops the matching reports while keeping the rest
            // in order, so [a, b, c] with id b becomes [a, c].
            int count = completed.Count;
            while (count-- > 0)
            {
                var report = completed.Dequeue();
                if (report.RecordingId != id) completed.Enqueue(report);
            }
            return true;
        }
        finally { Monitor.Exit(gate); }
    }
    internal void RejectCompleted(Guid id)
    {
        // Uses the same (recognition id, session id) key shape as recordings.
        lock (gate) if (pendingReports.Remove(id, out var read)) failures[(read.RecognitionId, read.SessionId)] = new(read.SessionId, read.RecognitionId, "PERFORMANCE_STORAGE_UNAVAILABLE");
    }
    internal IReadOnlyList<GamePerformanceFailure> Failures { get { lock (gate) return [.. failures.Values]; } }
    /// <summary>
    /// sourceTime is handed to each recording to place its live session.
    /// </summary>
    internal IReadOnlyList<GameMonitoringSession> LiveSessions(Func<PerformanceCaptureBinding, double> sourceTime) { lock (gate) return [.. recordings.Values.Select(recording => recording.LiveSession(sourceTime))]; }
    internal UnifiedGamePerformance(GameSessionStore sessions, Func<Guid, IPerformanceArchive> createArchive, ServiceFullCatalogRecognition? fullCatalog = null)
    {
        this.sessions = sessions;
        this.createArchive = createArchive;
        this.fullCatalog = fullCatalog;
    }
    internal void Configure(GamePerformanceConfiguration configuration)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // Serializes the whole configuration, so any changed property makes the rest of this
            // method run again.
            string key = JsonSerializer.Serialize(configuration);
            if (key == configurationKey) return;
            // Disabling finishes every recording and releases this owner from the store.
            if (!configuration.Enabled) { StopCore("Disabled"); return; }
            // ToDictionary throws if two selections share a RecognitionId.
            var selected = configuration.Selections.ToDictionary(static q => q.RecognitionId, StringComparer.Ordinal);
            foreach (var previous in queries.Values.ToArray())
            {
                // A query stays when it is still selected and its normalized form is unchanged,
                // ignoring RefreshCatalogInstallations. Otherwise its recordings finish with
                // "SelectionChanged" and a release query is sent for it.
                if (selected.TryGetValue(previous.RecognitionId, out var next) &&
                    JsonSerializer.Serialize(Selection(previous) with { RefreshCatalogInstallations = false }) ==
                    JsonSerializer.Serialize(Selection(next) with { RefreshCatalogInstallations = false }))
                    continue;
                foreach (var recordingKey in recordings.Keys.Where(k => k.ProductId == previous.RecognitionId).ToArray()) Finish(recordingKey, "SelectionChanged");
                // The release query clears roots, catalog and launch data and sets Release, so the
                // store drops this owner's interest in the product.
                var release = previous with { Release = true, InstallationRoots = [], CatalogInstallations = null, Launch = null, RefreshCatalogInstallations = false, SeenRevision = 0, ObservationId = Guid.Empty };
                if (fullCatalog == null) sessions.Read(owner, release); else fullCatalog.Read(sessions, owner, release, CancellationToken.None);
                queries.Remove(previous.RecognitionId);
            }
            // Clearing failures lets sessions that failed earlier start new recordings.
            failures.Clear();
            // Only new ids are added, so kept queries retain the SeenRevision and ObservationId
            // gathered by earlier ticks.
            foreach (var query in configuration.Selections) if (!queries.ContainsKey(query.RecognitionId)) queries.Add(query.RecognitionId, Selection(query));
            enabled = true;
            paused = false;
            configurationKey = key;
            TickCore();
        }
    }
    /// <summary>
    /// Copies the installation arrays and resets the revision and observation id, so stored queries
    /// and comparisons ignore read progress.
    /// </summary>
    private static GameSessionQuery Selection(GameSessionQuery query) =>
        query with
        {
            InstallationRoots = [.. query.InstallationRoots],
            CatalogInstallations = query.CatalogInstallations?.ToArray(),
            SeenRevision = 0,
            ObservationId = Guid.Empty
        };
    /// <summary>
    /// Does nothing while the instance is disabled or paused.
    /// </summary>
    internal void Tick() { lock (gate) { ObjectDisposedException.ThrowIf(disposed, this); if (enabled && !paused) TickCore(); } }
    private void TickCore()
    {
        foreach (var query in queries.Values.ToArray())
        {
            GameSessionSnapshot snapshot;
            // On a read error the product's bindings are closed but its recordings are kept, so a
            // later tick can bind again.
            try { snapshot = fullCatalog == null ? sessions.Read(owner, query) : fullCatalog.Read(sessions, owner, query, CancellationToken.None); }
            catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException)
            {
                SuspendProduct(query.RecognitionId, "ObservationUnknown");
                continue;
            }
            // The next read continues from this revision; the refresh flag is cleared so it is
            // requested only once.
            queries[query.RecognitionId] = query with { SeenRevision = snapshot.Revision, ObservationId = snapshot.ObservationId, RefreshCatalogInstallations = false };
            // Recordings of this product that are missing from the snapshot get their bindings
            // closed after the loop.
            var active = new HashSet<(string, Guid)>();
            foreach (var session in snapshot.Sessions)
            {
                var key = (query.RecognitionId, session.SessionId);
                active.Add(key);
                if (session.State == "Ended") Finish(key, "GameExited");
                else if (!failures.ContainsKey(key))
                {
                    // Without current running evidence the bindings are closed but the recording
                    // stays.
                    if (!snapshot.HasCurrentRunningEvidence(session)) { SuspendSession(key, "ObservationUnknown"); continue; }
                    // Only alive processes with a known creation time whose image path lies under
                    // a normalized root count. The trailing backslash is trimmed and added back,
                    // so C:\Games\A matches C:\Games\A\x.exe but not C:\Games\AB\x.exe. Identity
                    // pairs pid with creation ticks, so a reused pid counts as a different
                    // process.
                    var processes = session.Processes
                        .Where(p => p.State == "Alive" && p.CreationTimeUtcTicks is not null && query.InstallationRoots.Any(root => p.ImagePath.StartsWith(DiscoveryPath.Normalize(root, allowDriveRoot: true).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)))
                        .Select(p => new ProcessInstanceIdentity(p.ProcessId, p.CreationTimeUtcTicks!.Value))
                        .Distinct().ToArray();
                    // A recording is created only after at least one qualifying process has
                    // appeared.
                    if (!recordings.TryGetValue(key, out var recording) && processes.Length != 0)
                        try { recordings[key] = recording = new(session.SessionId, query.RecognitionId, createArchive, "AdapterProvidedFrames"); }
                        catch (Exception e) when (StorageFailure(e)) { Fail(key); continue; }
                    if (recording == null) continue;
                    // Closes bindings whose process no longer qualifies. The reason is
                    // ProcessHandoffOrExit when the snapshot shows that same instance as Exited,
                    // and ObservationUnknown otherwise.
                    foreach (var old in bindings.Where(b => ReferenceEquals(b.Value, recording) && !processes.Contains(b.Key.Process)).ToArray())
                        CloseBinding(old.Key, session.Processes.Any(p => p.ProcessId == old.Key.Process.ProcessId &&
                            p.CreationTimeUtcTicks == old.Key.Process.CreationTimeUtcTicks && p.State == "Exited") ? "ProcessHandoffOrExit" : "ObservationUnknown");
                    // Checks failures again because closing a binding above may have failed this
                    // key. Each new process gets a binding with a fresh CaptureId.
                    if (!failures.ContainsKey(key)) foreach (var process in processes)
                    {
                        if (!bindings.Any(b => ReferenceEquals(b.Value, recording) && b.Key.Process == process))
                            bindings.Add(new(recording.RecordingId, Guid.NewGuid(), session.SessionId, query.RecognitionId, process), recording);
                    }
                }
            }
            foreach (var key in recordings.Keys.Where(k => k.ProductId == query.RecognitionId && !active.Contains(k)).ToArray()) SuspendSession(key, "ObservationUnknown");
        }
    }
    internal bool Submit(PerformanceFrame frame)
    {
        lock (gate)
        {
            // A frame is accepted only while enabled, not paused, not disposed and through a
            // current binding.
            if (!enabled || paused || disposed || !bindings.TryGetValue(frame.Binding, out var recording)) return false;
            try { recording.Add(frame); return true; }
            catch (Exception e) when (StorageFailure(e)) { Fail((recording.RecognitionId, recording.SessionId)); return false; }
        }
    }
    internal void SourceLost(PerformanceCaptureBinding binding, string diagnostic = "SourceLost")
    {
        lock (gate)
        {
            // If the binding is current, it is diagnosed and closed. If the recording is live but
            // the binding is gone, only the diagnostic is added.
            if (bindings.TryGetValue(binding, out var recording))
                try { recording.Diagnose(diagnostic); CloseBinding(binding, "SourceLost"); }
                catch (Exception e) when (StorageFailure(e)) { Fail((recording.RecognitionId, recording.SessionId)); }
            else if (recordings.Values.FirstOrDefault(r => r.RecordingId == binding.RecordingId && r.SessionId == binding.SessionId) is { } unavailable)
                try { unavailable.Diagnose(diagnostic); }
                catch (Exception e) when (StorageFailure(e)) { Fail((unavailable.RecognitionId, unavailable.SessionId)); }
            else
            {
                // Once the recording has finished, the diagnostic goes to its pending read and to
                // any built report with the same ids, without duplicates.
                if (pendingReports.TryGetValue(binding.RecordingId, out var pending) && pending.SessionId == binding.SessionId) pending.Diagnostics.Add(diagnostic);
                for (int count = completed.Count; count-- > 0;)
                {
                    var report = completed.Dequeue();
                    completed.Enqueue(report.RecordingId == binding.RecordingId && report.SessionId == binding.SessionId
                        ? report with { Diagnostics = [.. report.Diagnostics.Append(diagnostic).Distinct(StringComparer.Ordinal)] }
                        : report);
                }
            }
        }
    }
    internal bool Submit(PerformanceCaptureBinding binding, PresentMonInput input)
    {
        lock (gate)
        {
            if (!enabled || paused || disposed || !bindings.TryGetValue(binding, out var recording)) return false;
            if (input.GapReason is { } reason)
                try
                {
                    recording.Diagnose(reason);
                    // Every gap is recorded as a diagnostic, but only gaps other than the two ETW
                    // loss reasons end this binding's capture.
                    if (reason is not "PresentMonEtwEventsOrBuffersLost" and not "PresentMonEtwLossStatusUnavailable")
                        recording.EndCapture(binding.CaptureId, "InputGap");
                    return true;
                }
                catch (Exception e) when (StorageFailure(e)) { Fail((recording.RecognitionId, recording.SessionId)); return false; }
            var frame = input.Frame;
            // The frame must carry this same binding; the nested Submit enters the lock again,
            // which Monitor allows.
            return frame is not null && frame.Binding == binding && Submit(frame);
        }
    }
    internal void Pause()
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            paused = true;
            // Recordings are kept; Resume runs a tick so that current processes are bound again.
            foreach (var binding in bindings.Keys.ToArray()) CloseBinding(binding, "Paused");
        }
    }
    internal void Resume()
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            paused = false;
            if (enabled) TickCore();
        }
    }
    internal PerformanceReportRead CaptureReport(Guid recordingId, PerformanceStreamId? selected = null)
    {
        lock (gate)
        {
            var recording = recordings.Values.FirstOrDefault(r => r.RecordingId == recordingId);
            // For a finished recording the report comes from the built queue, and First throws if
            // it is not there, for example while it is still pending.
            if (recording == null) return new(completed.First(r => r.RecordingId == recordingId), selected);
            try { return recording.CaptureReport(selected); }
            catch (Exception e) when (StorageFailure(e)) { Fail((recording.RecognitionId, recording.SessionId)); throw; }
        }
    }
    internal FrameStatistics Live(PerformanceCaptureBinding binding, ulong swapChain, double nowMs)
    {
        lock (gate)
            return bindings.TryGetValue(binding, out var recording)
                ? recording.Live(binding, swapChain, nowMs)
                : FrameStatisticsCalculator.Calculate([]);
    }
    private void CloseBinding(PerformanceCaptureBinding binding, string reason)
    {
        // Removing the binding first means each binding is ended at most once.
        if (!bindings.Remove(binding, out var recording)) return;
        try { recording.EndCapture(binding.CaptureId, reason); }
        catch (Exception e) when (StorageFailure(e)) { Fail((recording.RecognitionId, recording.SessionId)); }
    }
    private void SuspendSession((string, Guid) key, string reason)
    {
        if (!recordings.TryGetValue(key, out var recording)) return;
        foreach (var binding in bindings.Where(b => ReferenceEquals(b.Value, recording)).Select(b => b.Key).ToArray()) CloseBinding(binding, reason);
    }
    private void SuspendProduct(string product, string reason)
    {
        foreach (var key in recordings.Keys.Where(k => k.ProductId == product).ToArray()) SuspendSession(key, reason);
    }
    private void Finish((string, Guid) key, string reason)
    {
        if (!recordings.TryGetValue(key, out var recording)) return;
        SuspendSession(key, reason);
        // Closing bindings may have failed the key, and in that case the recording is already
        // gone.
        if (failures.ContainsKey(key)) return;
        try
        {
            recording.End(reason);
            // The read is taken before Dispose. If Dispose throws, the read is disposed and the
            // rethrown error fails the key, and the recording is removed only when every step
            // succeeds.
            var read = recording.CaptureReport();
            try { recording.Dispose(); }
            catch { read.Dispose(); throw; }
            recordings.Remove(key);
            pendingReports.Add(recording.RecordingId, new(recording.RecordingId, recording.SessionId, recording.RecognitionId, read));
        }
        catch (Exception e) when (StorageFailure(e)) { Fail(key); }
    }
    /// <summary>
    /// Only these two exception types are treated as storage failures; any other exception
    /// propagates.
    /// </summary>
    private static bool StorageFailure(Exception e) => e is IOException or UnauthorizedAccessException;
    private void Fail((string, Guid) key)
    {
        // Records the failure even without a recording. Bindings are dropped without EndCapture,
        // and errors from Abandon are ignored.
        failures[key] = new(key.Item2, key.Item1, "PERFORMANCE_STORAGE_UNAVAILABLE");
        if (!recordings.Remove(key, out var recording)) return;
        foreach (var binding in bindings.Where(b => ReferenceEquals(b.Value, recording)).Select(b => b.Key).ToArray()) bindings.Remove(binding);
        try { recording.Abandon(); }
        catch (Exception e) when (StorageFailure(e)) { }
    }
    private void StopCore(string reason)
    {
        enabled = false;
        paused = false;
        configurationKey = null;
        try { foreach (var key in recordings.Keys.ToArray()) Finish(key, reason); }
        finally { sessions.ReleaseOwner(owner); fullCatalog?.ReleaseOwner(owner); queries.Clear(); }
    }
    /// <summary>
    /// Afterwards, Configure can enable the instance again.
    /// </summary>
    internal void Stop() { lock (gate) if (!disposed) StopCore("HostStopped"); }
    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            StopCore("HostStopped");
            disposed = true;
        }
        // After stopping and marking the instance disposed, unclaimed reads are built outside the
        // lock. Reads still pending afterwards, such as claimed reads that were never accepted,
        // are then disposed.
        try { _ = CompletedReports; }
        finally
        {
            lock (gate)
            {
                foreach (var read in pendingReports.Values) read.Read.Dispose();
                pendingReports.Clear();
            }
        }
    }
}
