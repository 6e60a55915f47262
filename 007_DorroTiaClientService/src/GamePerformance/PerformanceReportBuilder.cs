/*
 * Writes a recording as one JSON record per line to a newly created file, and rebuilds a
 * GamePerformanceReport from such an archive. Build takes one of two paths: it merges a stopped
 * recording's snapshot with its durable segment summaries, or it replays the records, which must
 * begin with a RecordingStarted header, and reduces each stream's frames to statistics. Both paths
 * end in Select, which settles the comparison stream and its diagnostics. Build disposes the
 * archive it is given.
 */
using DorroTia.Client.Contracts;
using System.IO;

namespace DorroTia.Client.Service.GamePerformance;

/// <summary>
/// An optional append-only representation of a recording. The public report format remains one schema-validated JSON document.
/// </summary>
internal interface IPerformanceArchive : IDisposable
{
    void Append(PerformanceRecord record);

    PerformanceArchiveRead Read();
    /// <summary>
    /// One complete captured-present observation. The segment provides its Capture, the saved View provides its displayed Stream.
    /// </summary>
    void AppendFrame(int segmentId, RecordedFrame frame)
        => Append(new PerformanceRecord("Frame")
        {
            SegmentId = segmentId,
            Frame = frame
        });

    /// <summary>
    /// One displayed-output observation for the server-derived selection.
    /// </summary>
    void AppendSelectedFrame(RecordedFrame frame)
        => Append(new PerformanceRecord("SelectedFrame")
        {
            Frame = frame
        });
}

internal sealed class JsonlPerformanceArchive : IPerformanceArchive
{
    /// <summary>
    /// WhenWritingDefault leaves out null and default-valued properties, so each line holds only
    /// the fields its record kind sets, and reading it back yields the same defaults.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault
    };
    private readonly string file;
    private readonly StreamWriter writer;
    private bool disposed;
    internal JsonlPerformanceArchive(string file)
    {
        this.file = file;
        // CreateNew throws if the file exists, so an archive never overwrites an earlier
        // recording. FileShare.Read lets a reader open the file while writing continues.
        // UTF8Encoding(false) writes no byte-order mark before the first JSON line.
        writer = new StreamWriter(
            new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.Read),
            new System.Text.UTF8Encoding(false));
    }
    public void Append(PerformanceRecord record)
    {
        // Once disposed, the archive rejects appends with ObjectDisposedException.
        ObjectDisposedException.ThrowIf(disposed, this);
        // The line may stay in the writer's buffer until Flush or Dispose, which is why Read
        // flushes a live archive.
        writer.WriteLine(System.Text.Json.JsonSerializer.Serialize(record, JsonOptions));
    }

    public PerformanceArchiveRead Read()
    {
        // An orderly stop releases the writer first; a live archive is
        // flushed before it is read.
        if (!disposed)
        {
            writer.Flush();
        }

        // Each call opens a new file-backed reader with no snapshot, so Build takes the replay
        // path for it.
        return ReadFile(file);
    }
    internal static PerformanceArchiveRead ReadFile(string file) => PerformanceArchiveRead.OpenFile(file);

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        // The finally sets the flag even if closing the writer throws, so a second Dispose returns
        // at once and Read no longer flushes that writer.
        try
        {
            writer.Dispose();
        }
        finally
        {
            disposed = true;
        }
    }
}

/// <summary>
/// Incremental reducer. A segment's decoded samples are retained only until its statistics are calculated; only completed summaries remain for selection.
/// </summary>
internal static class PerformanceReportBuilder
{
    /// <summary>
    /// Reconstructs a finalized or interrupted report from durable records.
    /// </summary>
    internal static GamePerformanceReport Build(
        PerformanceArchiveRead archive,
        PerformanceStreamId? selected = null,
        bool active = false)
    {
        // Every return or throw disposes the archive, so a caller must not read from it after
        // Build.
        using (archive)
        {
            if (archive.Snapshot is not null)
            {
                var report = IncludeSegments(
                    archive.Snapshot,
                    archive.Segments?.Records ?? []);
                // A truncated summary stream downgrades the report to not finalized. Distinct
                // keeps the diagnostic from appearing twice.
                if (archive.Segments?.Truncated ?? false)
                {
                    report = report with
                    {
                        Finalized = false,
                        Diagnostics = [.. report.Diagnostics.Append("SEGMENT_ARCHIVE_TRUNCATED").Distinct()]
                    };
                }
                return Select(report, selected);
            }

            using var records = archive.Records.GetEnumerator();
            var first = records.MoveNext() ? records.Current : null;
            // An empty archive, or one whose first record is not the header, cannot be rebuilt and
            // throws.
            if (first is null || first.Kind != "RecordingStarted")
            {
                throw new InvalidDataException("PERFORMANCE_HEADER_MISSING");
            }

            var segments = new Dictionary<int, Segment>();
            var streamSamples = new SelectedPerformanceSummary();
            var streamSegments = new List<PerformanceSegmentReport>();
            var diagnostics = new HashSet<string>(StringComparer.Ordinal);
            var foundEnd = false;
            // An active recording reports "Recording" and any other reports "Interrupted" until a
            // RecordingEnded record replaces it.
            var end = active ? "Recording" : "Interrupted";

            while (records.MoveNext())
            {
                var record = records.Current;
                switch (record.Kind)
                {
                    // TryAdd keeps the first segment for a SegmentId. A repeated id, or a start
                    // with no Stream, only adds a diagnostic. This keeps the null-forgiving Stream
                    // access in the grouping below valid.
                    case "SegmentStarted":
                        // Memory and scheduling are bounded per segment, not by total session duration.
                        if (record.Stream is null
                            || !segments.TryAdd(
                                record.SegmentId,
                                new Segment(record) { End = active ? "Recording" : "Interrupted" }))
                        { diagnostics.Add("PERFORMANCE_SEGMENT_INVALID"); }
                        break;
                    case "Frame":
                        // Frames for a repeated SegmentId go to the first segment. LastTimestamp
                        // follows file order, so it is the last frame written, not the largest
                        // timestamp.
                        if (record.Frame is { } frame
                            && segments.TryGetValue(
                                record.SegmentId,
                                out var segment))
                        {
                            segment.Samples.Add(frame);
                            segment.LastTimestamp = frame.TimestampMs;
                        }
                        else
                        { diagnostics.Add("PERFORMANCE_FRAME_WITHOUT_SEGMENT"); }
                        break;
                    case "SegmentEnded":
                        // An end record for an unknown segment is ignored. A segment with no end
                        // record keeps the status it was created with.
                        if (!segments.TryGetValue(
                                record.SegmentId,
                                out var completedSegment))
                        { break; }
                        completedSegment.End = record.Reason ?? "Unknown";
                        break;
                    case "SelectionStarted":
                        streamSamples.Start(record);
                        break;
                    case "SelectedFrame":
                        streamSamples.Add(record.Frame!.Value);
                        break;
                    case "SelectionEnded":
                        // Only a non-null summary from the selection accumulator is kept.
                        if (streamSamples.End(record.Reason ?? "Unknown") is { } recordedSelection)
                        { streamSegments.Add(recordedSelection); }
                        break;
                    case "Diagnostic":
                        diagnostics.Add(record.Reason ?? "Unknown");
                        break;
                    case "RecordingEnded":
                        foundEnd = true;
                        // If there are several end records, the last one sets the reason.
                        end = record.Reason ?? "Stopped";
                        break;
                }
            }

            if (archive.Truncated)
            {
                diagnostics.Add("ARCHIVE_TRUNCATED");
            }

            // An active recording has no end yet, so it is not flagged as interrupted.
            if (!foundEnd && !active)
            {
                diagnostics.Add("RECORDING_INTERRUPTED");
            }

            var streams = segments.Values.GroupBy(s => s.Start.Stream!).Select(group =>
            {
                // ToArray runs each segment's Calculate now, before the samples below are released
                // or copied.
                var reports = group.Select(s => new PerformanceSegmentReport(
                    s.Start.SegmentId,
                    s.Start.CaptureId,
                    group.Key,
                    s.Start.TimestampMs,
                    s.LastTimestamp,
                    s.End,
                    s.Samples.Calculate())).ToArray();
                FrameStatistics statistics;
                // A single segment reuses its own statistics. For more, the samples are pooled:
                // with 300 and 200 samples, values has length 500, the first segment fills offsets
                // 0 to 299 and the second from 300. The pool is sorted and the drops are summed
                // before the statistics are calculated.
                if (reports.Length == 1)
                {
                    statistics = reports[0].Statistics;
                    group.First().Samples.Release();
                }
                else
                {
                    var values = new double[group.Sum(s => s.Samples.Count)];
                    var offset = 0;
                    var dropped = 0;
                    var unknownDrops = false;
                    foreach (var segment in group)
                    {
                        // Count is read before CopyAndRelease, which releases the segment's
                        // samples.
                        var count = segment.Samples.Count;
                        dropped += segment.Samples.Dropped;
                        unknownDrops |= segment.Samples.UnknownDrops;
                        segment.Samples.CopyAndRelease(values, offset);
                        offset += count;
                    }
                    Array.Sort(values);
                    statistics = FrameStatisticsCalculator.CalculateSorted(values, dropped, unknownDrops);
                }
                return new PerformanceStreamReport(group.Key, statistics, reports);
            }).ToArray();
            // Read closes out a selection still open at the end of the file, using the same status
            // as an unfinished segment.
            var recorded = streamSamples.Read(active ? "Recording" : "Interrupted");
            // The report is finalized only when an end record was found and the file was read in
            // full.
            var summaryResult = new GamePerformanceReport(
                first.RecordingId,
                first.SessionId,
                first.RecognitionId,
                end,
                foundEnd && !archive.Truncated,
                streams,
                streamSamples.LastStream,
                [.. diagnostics.Order()])
            {
                EvidenceSource = first.EvidenceSource ?? "AdapterProvidedFrames",
                SelectionPolicy = first.SelectionPolicy,
                RecordedSelection = first.SelectionPolicy is null
                    ? null
                    : recorded with
                    {
                        Segments = [.. streamSegments, .. recorded.Segments]
                    }
            };
            return Select(summaryResult, selected);
        }
    }
    /// <summary>
    /// Build overwrites End on creation, so the "Interrupted" default applies only to a Segment
    /// built elsewhere.
    /// </summary>
    private sealed class Segment
    {
        internal readonly PerformanceRecord Start;
        internal readonly IntervalSamples Samples;
        internal double LastTimestamp;
        internal string End;
        public Segment(PerformanceRecord start)
        {
            Start = start;
            Samples = new();
            LastTimestamp = start.TimestampMs;
            End = "Interrupted";
        }
    }

    /// <summary>
    /// Merges durable segment summaries into the snapshot report, ordered by segment and selection.
    /// </summary>
    internal static GamePerformanceReport IncludeSegments(
        GamePerformanceReport report,
        IEnumerable<PerformanceSegmentReport> segments)
    {
        // The lookup is keyed on whether SuppressionStart is null. Summaries where it is null join
        // the recorded selection; the rest are attached to streams.
        var bySegment = segments.ToLookup(static s => s.SuppressionStart is null);
        var completed = bySegment[false]
            .GroupBy(static s => s.Stream)
            .ToDictionary(static g => g.Key, static g => g.ToArray());
        // Summaries for a stream that is not in report.Streams are dropped, and a stream with no
        // summaries keeps only its own segments sorted by SegmentId.
        var result = report with
        {
            // Segment summaries remain the exportable representation of an
            // incomplete recording.
            SegmentArchiveBytes = null,
            RecordedSelection = report.RecordedSelection is { } recordedSelection
                ? recordedSelection with
                {
                    Segments = [.. bySegment[true].Concat(recordedSelection.Segments).OrderBy(static segment => segment.SelectionId)]
                }
                : null,
            Streams = [.. report.Streams.Select(s => s with
            {
                Segments = (completed.GetValueOrDefault(s.Stream) ?? [])
                    .Concat(s.Segments)
                    .OrderBy(static segment => segment.SegmentId)
                    .ToArray()
            })]
        };
        return result;
    }

    /// <summary>
    /// Marks missing segment evidence and chooses the only valid comparison stream.
    /// </summary>
    internal static GamePerformanceReport Select(
        GamePerformanceReport report,
        PerformanceStreamId? selected)
    {
        // A report with a recorded selection is returned unchanged, with no diagnostics
        // recalculated.
        if (report.RecordedSelection is not null)
        {
            return report;
        }
        var available = report.Streams.Where(static s => s.Statistics.ValidIntervals > 0).ToArray();
        // Diagnostics that this method adds earlier are removed first, so calling Select again on
        // its own result does not stack them.
        var diagnostics = report.Diagnostics.Where(static d =>
            d is not (
                "SELECTED_STREAM_UNAVAILABLE"
                    or "MULTIPLE_STREAMS_SELECT_ONE"
                    or "NO_VALID_INTERVALS")).ToHashSet();
        // The explicit argument wins, then the report's SelectedStream, then the only stream with
        // valid intervals. With two valid streams and nothing chosen, the result stays null and
        // the legacy diagnostic below is added.
        selected ??= report.SelectedStream ?? (available.Length == 1 ? available[0].Stream : null);
        // A chosen stream with zero valid intervals is reported as unavailable and cleared.
        if (selected is not null && available.All(s => s.Stream != selected))
        {
            diagnostics.Add("SELECTED_STREAM_UNAVAILABLE");
            selected = null;
        }
        if (selected is null && available.Length > 1)
        {
            diagnostics.Add("LEGACY_SELECTION_NOT_RECORDED");
        }
        if (available.Length == 0)
        {
            diagnostics.Add("NO_VALID_INTERVALS");
        }
        // The diagnostics are sorted, so the output does not depend on the order they were added.
        return report with { SelectedStream = selected, Diagnostics = [.. diagnostics.Order()] };
    }
}
