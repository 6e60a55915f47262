/*
 * Persists per-recording monitoring data as files in one directory. Each file is named by the
 * recording id in 32-digit "N" form plus a suffix: JSON-lines timelines with a 16-byte-per-entry
 * binary index, segment archives, atomic checkpoints, final report JSON and a lock file. While a
 * recording is live, a caller holds it with RetainRecording, appends timeline points and saves
 * checkpoints, and ReleaseRecording drops the hold. Recover turns what is left of unheld
 * recordings into interrupted reports, first from checkpoints and then from raw frame files. Page
 * and List read finished reports through an in-memory index of ids and end times, DeleteExpired
 * removes the files of reports that ended before a cutoff, and _historyGate serializes saving,
 * recovery, paging and deletion.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using DorroTia.Client.Contracts;
using DorroTia.Client.Service.GamePerformance;

namespace DorroTia.Client.Service.GameMonitoring;

internal sealed class MonitoringReportStore : IMonitoringReportStore
{
    /// <summary>
    /// Used for checkpoints and timeline lines, leaving null properties out; final reports written
    /// by Save use default options instead.
    /// </summary>
    private static readonly JsonSerializerOptions CompactJson = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    /// <summary>
    /// Pairs the report with the number of timeline bytes it covered, so recovery reads only that
    /// prefix of the timeline.
    /// </summary>
    private sealed record Checkpoint(GameMonitoringReport Report, long TimelineBytes);
    private sealed record HeaderPerformance(Guid RecordingId);
    /// <summary>
    /// Partial view used by RefreshIndex: deserialization fills only the recording id and end time
    /// and skips the rest of the report.
    /// </summary>
    private sealed record Header(HeaderPerformance Performance, DateTimeOffset EndedAt);
    /// <summary>
    /// Same view for retention, but with a nullable end time, so a report lacking one parses as
    /// null and DeleteExpired keeps it.
    /// </summary>
    private sealed record RetentionHeader(HeaderPerformance Performance, DateTimeOffset? EndedAt);
    /// <summary>
    /// WriteTime and Length let RefreshIndex reuse an entry without rereading the file while both
    /// still match.
    /// </summary>
    private sealed record IndexEntry(string Path, DateTime WriteTime, long Length, Guid Id, DateTimeOffset EndedAt);
    private string _directory;
    private readonly object _historyGate;
    /// <summary>
    /// Lock-file streams for recordings this instance is writing; any id present here is skipped by
    /// recovery and deletion.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, FileStream> _ownedRecordings = new();
    /// <summary>
    /// Keyed by report file path and touched only under _historyGate.
    /// </summary>
    private readonly Dictionary<string, IndexEntry> _index = new(StringComparer.Ordinal);
    public bool SupportsCheckpoints => true;

    /// <summary>
    /// Returns the current byte length of the timeline file, or 0 before the first point is
    /// appended.
    /// </summary>
    public long TimelineLength(Guid recording)
    {
        var path = FileFor(recording, ".timeline.jsonl");
        return File.Exists(path) ? new FileInfo(path).Length : 0L;
    }

    public void SaveCheckpoint(GameMonitoringReport report, long timelineBytes)
    {
        var path = FileFor(report.Performance.RecordingId, ".checkpoint.json");
        // Writing a temporary file and then moving it over the target means a crash leaves the old
        // or the new checkpoint at the final path rather than a half-written file.
        var temporary = path + ".tmp";
        using (var stream = File.Create(temporary)) JsonSerializer.Serialize(stream, new Checkpoint(report, timelineBytes), CompactJson);
        File.Move(temporary, path, true);
    }

    /// <summary>
    /// Returns false when any checkpoint could not be recovered, so callers can report incomplete
    /// recovery.
    /// </summary>
    private bool RecoverCheckpoints()
    {
        var complete = true;
        foreach (var checkpoint in Directory.EnumerateFiles(_directory, "*.checkpoint.json"))
        {
            var name = Path.GetFileName(checkpoint);
            // Skips names that are not a valid id, recordings this instance still owns, and
            // recordings that already have a final report.
            if (!Guid.TryParseExact(name[..^".checkpoint.json".Length], "N", out var recording) ||
                _ownedRecordings.ContainsKey(recording) || File.Exists(FileFor(recording, ".report.json")))
                continue;
            try
            {
                // Opening the lock file without sharing throws IOException while another handle
                // still holds the recording, which leaves it for a later pass and marks this one
                // incomplete.
                using var owner = new FileStream(FileFor(recording, ".recording.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                using var stream = File.OpenRead(checkpoint);
                var value = JsonSerializer.Deserialize<Checkpoint>(stream) ?? throw new InvalidDataException("CHECKPOINT_UNREADABLE");
                var checkpointed = value.Report;
                // Rejects a checkpoint whose contents name a different recording than its file
                // name.
                if (checkpointed.Performance.RecordingId != recording) throw new InvalidDataException("CHECKPOINT_RECORDING_MISMATCH");
                var timelinePath = FileFor(recording, ".timeline.jsonl");
                // Only the timeline bytes counted at checkpoint time are read, so points written
                // after the checkpoint are ignored; a missing timeline gives an empty prefix.
                using var timeline = File.Exists(timelinePath)
                    ? JsonlReadPrefix<PerformanceTimelinePoint>.OpenFile(timelinePath, value.TimelineBytes)
                    : new([], false);
                var summary = MonitoringTimeline.Summarize(timeline);
                // Segments are likewise cut at the archive byte count stored in the checkpoint.
                using var frames = JsonlReadPrefix<PerformanceSegmentReport>.OpenFile(FileFor(recording, ".segments.jsonl"), checkpointed.Performance.SegmentArchiveBytes);
                var withSegments = PerformanceReportBuilder.IncludeSegments(checkpointed.Performance, frames.Records);
                // Distinct keeps the diagnostic from appearing twice if the same report is
                // recovered again.
                var interrupted = withSegments with { EndReason = "Interrupted", Finalized = false, Diagnostics = checkpointed.Performance.Diagnostics.Append("HOST_INTERRUPTED_AT_LAST_CHECKPOINT").Distinct().ToArray() };
                // Segments still marked as recording at the checkpoint get the same Interrupted
                // reason as the recording itself.
                var performance = interrupted with
                {
                    RecordedSelection = withSegments.RecordedSelection is null ? null : withSegments.RecordedSelection with { Segments = withSegments.RecordedSelection.Segments.Select(segment => segment.EndReason == "Recording" ? segment with { EndReason = "Interrupted" } : segment).ToArray() },
                    Streams = withSegments.Streams.Select(s => s with { Segments = s.Segments.Select(segment => segment.EndReason == "Recording" ? segment with { EndReason = "Interrupted" } : segment).ToArray() }).ToArray(),
                };
                // Once saved, the report makes later passes skip this checkpoint through the
                // report-exists check.
                Save(checkpointed with { Performance = performance, Timeline = summary.Display, HardwareStatistics = summary.Statistics, TimelineBytes = value.TimelineBytes });
            }
            catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException or InvalidOperationException) { complete = false; }
        }
        return complete;
    }

    public IReadOnlyList<PerformanceTimelinePoint> ReadTimelineWindow(Guid recording, DateTimeOffset at, DateTimeOffset through, long? timelineBytes = null)
    {
        // The window runs 30 seconds either side of at, with its end clamped to through; for
        // example, at 12:00:10 and through 12:00:20 give 11:59:40 to 12:00:20.
        var from = at.AddSeconds(-30);
        var until = at.AddSeconds(30);
        if (until > through) until = through;
        var path = FileFor(recording, ".timeline.jsonl");
        var indexPath = FileFor(recording, ".timeline.idx");
        // Without a timeline file, the points come from the saved report instead.
        if (!File.Exists(path)) return Read(recording).Timeline.Where(p => p.At >= from && p.At <= until).ToArray();
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        if (File.Exists(indexPath))
        {
            using var index = new BinaryReader(new FileStream(indexPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            // Each index entry is 16 bytes, UTC ticks then file offset, and a partial trailing
            // entry is not counted.
            long low = 0, high = index.BaseStream.Length / 16;
            // Binary search for the first entry whose time is not before from.
            while (low < high)
            {
                var mid = low + (high - low) / 2;
                index.BaseStream.Position = mid * 16;
                if (index.ReadInt64() < from.UtcTicks) low = mid + 1; else high = mid;
            }
            if (index.BaseStream.Length >= 16)
            {
                // Steps back one entry so the last point before from is read too, and the +8
                // selects the offset field. For example, entries at 11:59:35 and 11:59:45 with
                // from at 11:59:40 give low 1, so reading starts at entry 0's offset.
                index.BaseStream.Position = Math.Max(0L, low - 1) * 16 + 8;
                stream.Position = index.ReadInt64();
            }
        }
        // Reading starts at the offset found above, or at 0 without an index; the optional byte
        // count is passed through as the prefix bound.
        using var records = JsonlReadPrefix<PerformanceTimelinePoint>.OpenFile(path, timelineBytes, stream.Position);
        var window = new List<PerformanceTimelinePoint>();
        // Holds the latest point before from, so the window can open with one point of leading
        // context.
        PerformanceTimelinePoint? before = null;
        foreach (var point in records.Records)
        {
            // Points are in time order, so reading stops at the first one past the end.
            if (point.At > until) break;
            if (point.At < from) { before = point; continue; }
            if (window.Count == 0 && before is not null) window.Add(before);
            window.Add(point);
        }
        // When no point falls inside the window, the nearest earlier point is still returned if it
        // is not after until.
        if (window.Count == 0 && before is not null && before.At <= until) window.Add(before);
        return window;
    }

    public MonitoringReportStore(string directory) { _directory = directory; _historyGate = new(); }
    /// <summary>
    /// FileShare.Read admits readers but not the exclusive open done in recovery. If another thread
    /// registered the id first, the extra stream is disposed.
    /// </summary>
    public void RetainRecording(Guid recording) { if (_ownedRecordings.ContainsKey(recording)) return; Directory.CreateDirectory(_directory); var owner = new FileStream(FileFor(recording, ".recording.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read); if (!_ownedRecordings.TryAdd(recording, owner)) owner.Dispose(); }
    /// <summary>
    /// Only the handle is closed and the lock file stays on disk, which lets recovery and deletion
    /// consider the recording again.
    /// </summary>
    public void ReleaseRecording(Guid recording) { if (_ownedRecordings.TryRemove(recording, out var owner)) owner.Dispose(); }
    private string FileFor(Guid id, string suffix) => Path.Combine(_directory, id.ToString("N") + suffix);
    public IPerformanceArchive CreateFrames(Guid recording) { Directory.CreateDirectory(_directory); return new SummaryPerformanceArchive(FileFor(recording, ".segments.jsonl")); }
    public void Append(Guid recording, PerformanceTimelinePoint point)
    {
        Directory.CreateDirectory(_directory);
        using var stream = new FileStream(FileFor(recording, ".timeline.jsonl"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
        // If the file does not end in a newline, as after a torn write, one is added so the new
        // record starts on its own line.
        if (stream.Length > 0)
        {
            stream.Position = stream.Length - 1;
            if (stream.ReadByte() != '\n') stream.WriteByte((byte)'\n');
        }
        // This offset is taken after that repair, so it is where the record begins, and it is what
        // the index stores.
        var offset = stream.Position;
        var line = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(point, CompactJson) + "\n");
        stream.Write(line);
        // The line reaches the file before its index entry is written.
        stream.Flush();
        using var index = new BinaryWriter(new FileStream(FileFor(recording, ".timeline.idx"), FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read));
        // Rounds the write position down to a multiple of 16, so a partial entry left by an
        // interrupted write is overwritten.
        index.BaseStream.Position = index.BaseStream.Length / 16 * 16;
        index.Write(point.At.UtcTicks);
        index.Write(offset);
    }
    /// <summary>
    /// A missing file yields an empty, disposable prefix instead of throwing.
    /// </summary>
    public JsonlReadPrefix<PerformanceTimelinePoint> CaptureTimeline(Guid recording) { var path = FileFor(recording, ".timeline.jsonl"); return File.Exists(path) ? JsonlReadPrefix<PerformanceTimelinePoint>.OpenFile(path) : new([], false); }
    public IReadOnlyList<PerformanceTimelinePoint> ReadTimeline(Guid recording) { using var archive = CaptureTimeline(recording); return archive.Records.ToArray(); }
    public void Save(GameMonitoringReport report)
    {
        Directory.CreateDirectory(_directory);
        var path = FileFor(report.Performance.RecordingId, ".report.json");
        var temporary = path + ".tmp";
        // The lock keeps the file write and the index update together, so the index entry matches
        // the file just written.
        lock (_historyGate)
        {
            using (var stream = File.Create(temporary)) JsonSerializer.Serialize(stream, report);
            File.Move(temporary, path, true);
            var info = new FileInfo(path);
            // Storing the new write time and length lets RefreshIndex reuse this entry without
            // rereading the file.
            _index[path] = new IndexEntry(path, info.LastWriteTimeUtc, info.Length, report.Performance.RecordingId, report.EndedAt);
        }
    }
    public GameMonitoringReport Read(Guid recording) => ReadFile(FileFor(recording, ".report.json"));
    public IReadOnlyList<Guid> DeleteExpired(DateTimeOffset cutoff)
    {
        lock (_historyGate)
        {
            // Nothing is deleted when the directory is missing or is itself a reparse point.
            if (!Directory.Exists(_directory) || (File.GetAttributes(_directory) & FileAttributes.ReparsePoint) != 0) return [];
            var removed = new List<Guid>();
            foreach (var path in Directory.EnumerateFiles(_directory, "*.report.json"))
            {
                var name = Path.GetFileName(path);
                if (!Guid.TryParseExact(name[..^".report.json".Length], "N", out var recording) || _ownedRecordings.ContainsKey(recording)) continue;
                // The report path comes last, so after missing files are filtered out it becomes
                // the last held stream.
                var paths = new[] { FileFor(recording, ".frames.jsonl"), FileFor(recording, ".timeline.jsonl"), FileFor(recording, ".segments.jsonl"), FileFor(recording, ".timeline.idx"), FileFor(recording, ".checkpoint.json"), FileFor(recording, ".checkpoint.json.tmp"), FileFor(recording, ".recording.lock"), FileFor(recording, ".report.json.tmp"), path }
                    .Where(File.Exists).ToArray();
                var holds = new List<FileStream>();
                try
                {
                    foreach (var candidate in paths)
                    {
                        // A file that is a reparse point aborts deletion for this recording.
                        if ((File.GetAttributes(candidate) & FileAttributes.ReparsePoint) != 0) throw new IOException("PERFORMANCE_RETENTION_LINK");
                        // Each handle allows deletion but blocks writers, which holds the set
                        // steady while the header is checked.
                        holds.Add(new(candidate, FileMode.Open, FileAccess.Read, FileShare.Delete));
                    }
                    // If the report vanished after enumeration, the last hold is some other file
                    // and the recording is skipped.
                    var report = holds.LastOrDefault(); if (report is null || report.Name != Path.GetFullPath(path)) continue;
                    var header = JsonSerializer.Deserialize<RetentionHeader>(report);
                    // Deletes only when the header id matches the file name, an end time exists
                    // and is before the cutoff, and the recording was not taken over in the
                    // meantime.
                    if (header?.Performance?.RecordingId != recording || header.EndedAt is not { } ended || ended >= cutoff || _ownedRecordings.ContainsKey(recording)) continue;
                    // Files can be deleted while the holds are open because each was opened with
                    // FileShare.Delete.
                    foreach (var file in holds) File.Delete(file.Name);
                    _index.Remove(path);
                    removed.Add(recording);
                }
                catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException) { }
                finally { foreach (var file in holds) file.Dispose(); }
            }
            return removed;
        }
    }
    private static GameMonitoringReport ReadFile(string path)
    {
        using var stream = File.OpenRead(path);
        return JsonSerializer.Deserialize<GameMonitoringReport>(stream) ?? throw new InvalidDataException("REPORT_UNREADABLE");
    }
    /// <summary>
    /// The lock keeps recovery from running alongside saves, paging or deletion.
    /// </summary>
    public bool Recover() { lock (_historyGate) return RecoverUnowned(); }
    private bool RecoverUnowned()
    {
        if (!Directory.Exists(_directory)) return true;
        var complete = RecoverCheckpoints();
        // Frame files are handled newest first by last write time.
        foreach (var frames in Directory.EnumerateFiles(_directory, "*.frames.jsonl").OrderByDescending(File.GetLastWriteTimeUtc))
        {
            var name = Path.GetFileName(frames).Replace(".frames.jsonl", "", StringComparison.Ordinal);
            // Recordings that have a report are skipped, including those just recovered from a
            // checkpoint.
            if (!Guid.TryParseExact(name, "N", out var recording) || _ownedRecordings.ContainsKey(recording) || File.Exists(FileFor(recording, ".report.json"))) continue;
            try
            {
                // Opening and closing the frames file without sharing only checks that no other
                // handle has it open; if one does, the IOException marks recovery incomplete.
                using (new FileStream(frames, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                var report = PerformanceReportBuilder.Build(JsonlPerformanceArchive.ReadFile(frames));
                report = report with { EndReason = "Interrupted", Finalized = false, Diagnostics = report.Diagnostics.Append("HOST_INTERRUPTED").Distinct().ToArray() };
                using var timeline = CaptureTimeline(recording);
                var summary = MonitoringTimeline.Summarize(timeline);
                // Start and end come from the first and last timeline points, falling back to the
                // frames file's creation and last write times when the timeline is empty.
                Save(new GameMonitoringReport(report, summary.First?.At ?? File.GetCreationTimeUtc(frames), summary.Last?.At ?? File.GetLastWriteTimeUtc(frames), summary.Display, [])
                {
                    HardwareStatistics = summary.Statistics,
                    LastGpuId = summary.Last?.GpuId,
                });
            }
            catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException or InvalidOperationException) { complete = false; }
        }
        return complete;
    }
    /// <summary>
    /// Syncs the index with the report files on disk and returns false if any could not be read.
    /// </summary>
    private bool RefreshIndex()
    {
        var complete = true;
        var present = new HashSet<string>(StringComparer.Ordinal);
        string[] files;
        // A missing directory counts as having no reports.
        try { files = Directory.GetFiles(_directory, "*.report.json"); }
        catch (DirectoryNotFoundException) { files = []; }
        foreach (var path in files)
        {
            present.Add(path);
            try
            {
                var file = new FileInfo(path);
                if (_index.TryGetValue(path, out var cached) && cached.WriteTime == file.LastWriteTimeUtc && cached.Length == file.Length) continue;
                using var stream = file.OpenRead();
                var header = JsonSerializer.Deserialize<Header>(stream);
                // A report without a Performance section counts as unreadable and is dropped from
                // the index.
                if (header?.Performance is not { } performance) { complete = false; _index.Remove(path); continue; }
                _index[path] = new IndexEntry(path, file.LastWriteTimeUtc, file.Length, performance.RecordingId, header.EndedAt);
            }
            catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException) { complete = false; _index.Remove(path); }
        }
        // Entries whose files have disappeared are removed.
        foreach (var removed in _index.Keys.Where(path => !present.Contains(path)).ToArray()) _index.Remove(removed);
        return complete;
    }
    /// <summary>
    /// Returns at most 20 summarized reports after the request's cursor, ordered by end time and
    /// then by id.
    /// </summary>
    public GameMonitoringHistoryPage Page(GameMonitoringHistoryRequest request)
    {
        lock (_historyGate)
        {
            var complete = RefreshIndex();
            var reports = new List<GameMonitoringReport>(20);
            IndexEntry? overflow = null;
            var hasMore = false;
            foreach (var entry in request.NewestFirst
                ? _index.Values.OrderByDescending(e => e.EndedAt).ThenByDescending(e => e.Id)
                : _index.Values.OrderBy(e => e.EndedAt).ThenBy(e => e.Id))
            {
                if (!request.IsPastCursor(entry.EndedAt, entry.Id)) continue;
                // A 21st eligible entry only shows that more pages exist; it is not read.
                if (reports.Count == 20) { hasMore = true; break; }
                // Tracks the last entry tried, so the next cursor resumes after it even when its
                // file failed to read. With 25 eligible entries, the 20th becomes the cursor and
                // the 21st sets hasMore.
                overflow = entry;
                try { reports.Add(Summary(ReadFile(entry.Path))); }
                catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException) { complete = false; }
            }
            var cursor = hasMore && overflow is not null ? new GameMonitoringHistoryCursor(overflow.EndedAt, overflow.Id) : null;
            // The total is the size of the whole index, not of this page.
            return new(reports, cursor, _index.Count) { Incomplete = !complete };
        }
    }
    public IReadOnlyList<GameMonitoringReport> List()
    {
        // Recovery runs first so interrupted recordings appear; then newest-first pages are walked
        // until no cursor remains.
        Recover();
        var reports = new List<GameMonitoringReport>();
        GameMonitoringHistoryCursor? cursor = null;
        do
        {
            var page = Page(new(cursor, true));
            reports.AddRange(page.Reports);
            cursor = page.NextCursor;
        } while (cursor is not null);
        return reports;
    }
    /// <summary>
    /// Strips the timeline, the last hardware reading and the segment lists so that history pages
    /// stay small.
    /// </summary>
    internal static GameMonitoringReport Summary(GameMonitoringReport report) => report with
    {
        Timeline = [],
        LastHardware = null,
        Performance = report.Performance with
        {
            Streams = report.Performance.Streams.Select(s => s with { Segments = [] }).ToArray(),
            RecordedSelection = report.Performance.RecordedSelection is null ? null : report.Performance.RecordedSelection with { Segments = [] },
        },
    };
}
