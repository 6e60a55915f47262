/*
 * Consumes a stream of performance records and keeps only summaries: a FrameHistogram per open
 * segment and per stream, plus the selected-frame summary. Finished segments are queued and later
 * appended as one JSON line each to the segment file. That file is opened with CreateNew, so it
 * must not already exist. Read writes out the queue, reports open segments as still recording, and
 * returns the report together with a reader opened on the flushed file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using DorroTia.Client.Contracts;

namespace DorroTia.Client.Service.GamePerformance;

internal sealed class SummaryPerformanceArchive(string segmentFile) : IPerformanceArchive
{
    /// <summary>
    /// State of a segment still open. Last tracks the newest frame timestamp, starting from the
    /// segment's own start.
    /// </summary>
    private sealed class Segment(PerformanceRecord start)
    {
        internal readonly PerformanceRecord Start = start;
        internal readonly FrameHistogram Histogram = new();
        internal double Last = start.TimestampMs;
        internal string End = "Recording";
    }
    private readonly string segmentFile = segmentFile;
    private readonly StreamWriter segmentWriter = new(new FileStream(segmentFile, FileMode.CreateNew, FileAccess.Write, FileShare.Read), new UTF8Encoding(false));
    private readonly Queue<PerformanceSegmentReport> pendingSegments = new();
    private readonly SelectedPerformanceSummary selected = new();
    private readonly Dictionary<int, Segment> segments = [];
    private readonly Dictionary<PerformanceStreamId, FrameHistogram> streams = [];
    private readonly HashSet<string> diagnostics = [];
    private string end = "Recording";
    private PerformanceRecord header = default;
    private bool disposed;

    public void Append(PerformanceRecord record)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        switch (record.Kind)
        {
            case "RecordingStarted": header = record; break;
            case "SegmentStarted":
                // Dictionary.Add throws on a repeated segment id. The stream histogram is created
                // once and keeps accumulating across every segment of that stream.
                segments.Add(record.SegmentId, new(record));
                streams.TryAdd(record.Stream, new());
                break;
            case "SegmentEnded":
                // Throws KeyNotFoundException for a segment id that was never started or has
                // already ended. The reported end is the last frame's timestamp, not the end
                // record's.
                var segment = segments[record.SegmentId];
                pendingSegments.Enqueue(new(segment.Start.SegmentId, segment.Start.CaptureId, segment.Start.Stream,
                    segment.Start.TimestampMs, segment.Last, record.Reason ?? "Unknown", segment.Histogram.Calculate()) { SuppressionStart = segment.Last });
                segments.Remove(record.SegmentId);
                break;
            case "SelectionStarted": selected.Start(record); break;
            case "SelectionEnded":
                if (selected.End(record.Reason ?? "Unknown") is { } selectedSegment) pendingSegments.Enqueue(selectedSegment);
                break;
            case "SelectedFrame": AppendSelectedFrame(record.Frame!.Value); break;
            case "Frame": AppendFrame(record.SegmentId, record.Frame!.Value); break;
            case "Diagnostic": diagnostics.Add(record.Reason ?? "Unknown"); break;
            case "RecordingEnded": end = record.Reason ?? "Stopped"; break;
        }
    }
    public void AppendFrame(int segmentId, RecordedFrame frame)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // Frames for an unknown or ended segment throw. Each frame goes into both its segment's
        // histogram and its stream's histogram.
        var segment = segments[segmentId];
        segment.Histogram.Add(frame);
        streams[segment.Start.Stream].Add(frame);
        segment.Last = frame.TimestampMs;
    }
    public void AppendSelectedFrame(RecordedFrame frame) => selected.Add(frame);
    public PerformanceArchiveRead Read()
    {
        // Peeking before dequeuing keeps a segment queued if serializing or writing it throws, so
        // the next Read writes it again.
        while (pendingSegments.TryPeek(out var completedSegment))
        {
            segmentWriter.WriteLine(JsonSerializer.Serialize(completedSegment));
            pendingSegments.Dequeue();
        }
        // Flushing before taking the file length makes the size handed to the reader include every
        // line written.
        segmentWriter.Flush();
        long segmentArchiveBytes = new FileInfo(segmentFile).Length;
        var reports = segments.Values
            .Select(s => new PerformanceSegmentReport(s.Start.SegmentId, s.Start.CaptureId, s.Start.Stream,
                s.Start.TimestampMs, s.Last, s.End, s.Histogram.Calculate()))
            .GroupBy(s => s.Stream).ToDictionary(g => g.Key, g => g.ToArray());
        // Every stream seen is reported, with an empty segment array when none of its segments is
        // open. Completed becomes true once RecordingEnded has set a reason, and diagnostics come
        // out deduplicated and sorted.
        return new(new GamePerformanceReport(header.RecordingId, header.SessionId, header.RecognitionId, end, end != "Recording", streams
            .Select(s => new PerformanceStreamReport(s.Key, s.Value.Calculate(), reports.GetValueOrDefault(s.Key) ?? [])).ToArray(), selected.LastStream,
            [.. diagnostics.Order()]) { EvidenceSource = header.EvidenceSource ?? "AdapterProvidedFrames", SegmentArchiveBytes = segmentArchiveBytes, SelectionPolicy = header.SelectionPolicy, RecordedSelection = header.SelectionPolicy == null ? null : selected.Read("Recording") },
            JsonlReadPrefix<PerformanceSegmentReport>.OpenFile(segmentFile, segmentArchiveBytes));
    }
    public void Dispose()
    {
        if (disposed) return;
        // The finally block marks the archive disposed and drops its state even if closing the
        // writer throws; a second Dispose returns at once.
        try { segmentWriter.Dispose(); }
        finally
        {
            disposed = true;
            streams.Clear();
            segments.Clear();
            pendingSegments.Clear();
        }
    }
}
