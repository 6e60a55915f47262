/*
 * Splits a recording's incoming frames into streams keyed by capture and swap chain, checks their
 * timing and writes segment, frame, selection and diagnostic records to one archive. Add drives
 * the data path: a stream's first valid frame opens a segment, and later frames are archived and
 * kept in a one-second window. Invalid or gapped samples break the segment. LiveSession picks one
 * active stream as selected and mirrors its later frames into a separate window for statistics.
 * After End, Add ignores frames; after Dispose or Abandon, Add throws.
 */
using DorroTia.Client.Contracts;

namespace DorroTia.Client.Service.GamePerformance;

/// <summary>
/// Records the frames of a session's capture streams into an archive.
/// </summary>
internal sealed class SessionPerformanceRecording : IDisposable
{
    private readonly IPerformanceArchive archive;
    /// <summary>
    /// Each capture and swap chain pair is one stream. The entry is removed only by EndCapture or
    /// End.
    /// </summary>
    private readonly Dictionary<(Guid Capture, ulong SwapChain), StreamState> streams = [];
    /// <summary>
    /// Each diagnostic reason is archived at most once per recording.
    /// </summary>
    private readonly HashSet<string> diagnostics = [];
    /// <summary>
    /// Holds only the frames that arrived after the current selection started. It is cleared
    /// whenever the selection starts or stops.
    /// </summary>
    private readonly Queue<RecordedFrame> selectedRecent = [];
    private StreamState? selected;
    /// <summary>
    /// Capture and last timestamp of the most recently stopped selection. A stream in that capture
    /// whose first frame is at or after this time counts as its successor.
    /// </summary>
    private (Guid Capture, double Time)? stopped;
    private string? selectionReason;
    private int nextSegment;
    private int nextSelection;
    private bool ended;
    private bool disposed;

    internal Guid RecordingId { get; } = Guid.NewGuid();
    internal Guid SessionId { get; }
    internal string RecognitionId { get; }

    internal SessionPerformanceRecording(
        Guid sessionId,
        string recognitionId,
        Func<Guid, IPerformanceArchive> createArchive,
        string evidenceSource = "AdapterProvidedFrames")
    {
        SessionId = sessionId;
        RecognitionId = recognitionId;
        archive = createArchive(RecordingId);
        // If the start record cannot be written, the archive is disposed before rethrowing,
        // because no caller receives this instance to dispose it.
        try
        {
            archive.Append(new PerformanceRecord("RecordingStarted")
            {
                RecordingId = RecordingId,
                SessionId = sessionId,
                RecognitionId = recognitionId,
                EvidenceSource = evidenceSource,
                SelectionPolicy = "stable-active-stream-v1"
            });
        }
        catch
        {
            archive.Dispose();
            throw;
        }
    }

    internal void Add(PerformanceFrame frame)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (ended)
            return;
        if (frame.Binding.RecordingId != RecordingId || frame.Binding.SessionId != SessionId)
            throw new ArgumentException("WRONG_RECORDING");
        var capture = (frame.Binding.CaptureId, frame.SwapChain);
        if (!streams.TryGetValue(capture, out var stream))
            streams[capture] = stream = new(frame.Binding, new(frame.Binding.Process, frame.SwapChain));
        // A zero interval is accepted only on a segment's first frame. Any invalid sample breaks
        // the segment, so the next valid frame opens a new one.
        if (!double.IsFinite(frame.TimestampMs) || frame.TimestampMs < 0 ||
            !double.IsFinite(frame.IntervalMs) || frame.IntervalMs < 0 ||
            (frame.IntervalMs == 0 && stream.Previous is not null))
        {
            Break(stream, "InvalidSample");
            Diagnose("INVALID_SAMPLE");
            return;
        }
        // Duplicate and backward timestamps are dropped without breaking the segment.
        if (stream.Previous is { } previous && frame.TimestampMs <= previous)
        {
            Diagnose("DUPLICATE_OR_OUT_OF_ORDER_SAMPLE");
            return;
        }
        // The expected timestamp is previous plus interval, with a tolerance of the larger of 0.05
        // ms and interval × 0.00001. For example, previous 1000 with interval 16.7 expects 1016.7;
        // a timestamp of 1050 is off by 33.3, so the segment breaks and this frame opens the next
        // one.
        if (stream.Previous is { } expected &&
            Math.Abs(frame.TimestampMs - expected - frame.IntervalMs) > Math.Max(0.05, frame.IntervalMs * 0.00001))
        {
            Break(stream, "MissingInterval");
            Diagnose("MISSING_INTERVAL");
        }
        if (stream.Previous is null)
        {
            // First is set once per stream and survives Break, so successor checks use the
            // stream's earliest frame.
            stream.First ??= frame.TimestampMs;
            stream.Segment = ++nextSegment;
            archive.Append(new PerformanceRecord("SegmentStarted")
            {
                SegmentId = nextSegment,
                CaptureId = frame.Binding.CaptureId,
                Stream = stream.Stream,
                TimestampMs = frame.TimestampMs
            });
        }
        else
        {
            // A segment's opening frame is recorded only as its start timestamp. Its interval is
            // not archived.
            var recent = new RecordedFrame(frame.TimestampMs, frame.IntervalMs, frame.Dropped);
            archive.AppendFrame(stream.Segment!.Value, recent);
            if (ReferenceEquals(stream, selected))
            {
                archive.AppendSelectedFrame(recent);
                selectedRecent.Enqueue(recent);
                PruneRecent(selectedRecent, recent.TimestampMs);
            }
            stream.Recent.Enqueue(recent);
            // A frame stays while its start (timestamp minus interval) is within 1000 ms of the
            // newest frame. With newest 5000, a frame at 4010 with interval 20 starts at 3990 and
            // is dropped.
            while (stream.Recent.TryPeek(out var old) && old.TimestampMs - old.IntervalMs < frame.TimestampMs - 1000)
                stream.Recent.Dequeue();
        }
        stream.Previous = frame.TimestampMs;
    }

    /// <summary>Returns live statistics for the stream of the given capture and swap chain.</summary>
    internal FrameStatistics Live(PerformanceCaptureBinding binding, ulong swapChain, double nowMs)
    {
        if (!streams.TryGetValue((binding.CaptureId, swapChain), out var stream))
            return FrameStatisticsCalculator.Calculate([]);
        PruneRecent(stream.Recent, nowMs);
        // The queue can hold frames newer than nowMs, so those are excluded from the statistics.
        return FrameStatisticsCalculator.Calculate(stream.Recent.Where(frame => frame.TimestampMs <= nowMs));
    }

    private static void PruneRecent(Queue<RecordedFrame> frames, double nowMs)
    {
        while (frames.TryPeek(out var old) && old.TimestampMs - old.IntervalMs < nowMs - 1000)
            frames.Dequeue();
    }

    internal GameMonitoringSession LiveSession(Func<PerformanceCaptureBinding, double> sourceTime)
    {
        // Each stream uses its own source clock. A stream is active if its last frame is no later
        // than now and at most 1000 ms old.
        var active = streams.Values.Select(stream => (Stream: stream, Now: sourceTime(stream.Binding)))
            .Where(item =>
            {
                PruneRecent(item.Stream.Recent, item.Now);
                return item.Stream.Previous is { } previous && previous <= item.Now && item.Now - previous <= 1000;
            })
            .ToArray();
        // The selection stops only when other streams are active and it is not among them. If no
        // stream is active, the selection is kept.
        if (selected is not null && active.Length > 0 && !active.Any(item => ReferenceEquals(item.Stream, selected)))
            StopSelection("StreamIdle");
        if (selected is null && active.Length > 0)
        {
            var continuation = stopped is { } previous
                ? active.Where(item => item.Stream.Binding.CaptureId == previous.Capture && item.Stream.First is { } first && first >= previous.Time).ToArray()
                : [];
            // A lone active stream wins first, then a single successor of the stopped selection;
            // otherwise the choice is random among the active streams.
            var chosen = active.Length == 1 ? active[0]
                : continuation.Length == 1 ? continuation[0]
                : active[Random.Shared.Next(active.Length)];
            selected = chosen.Stream;
            // SingleSuccessor takes precedence in the reason even when only one stream is active.
            selectionReason = continuation.Length == 1 && ReferenceEquals(selected, continuation[0].Stream) ? "SingleSuccessor"
                : active.Length == 1 ? "SingleActive" : "RandomConcurrent";
            // Active streams always have Previous set, and Previous is set only after a segment
            // opens, so both values exist here.
            var transitionTime = selected.Previous!.Value;
            selectedRecent.Clear();
            archive.Append(new PerformanceRecord("SelectionStarted")
            {
                SelectionId = ++nextSelection,
                SegmentId = selected.Segment!.Value,
                CaptureId = selected.Binding.CaptureId,
                Stream = selected.Stream,
                TimestampMs = transitionTime,
                Reason = selectionReason
            });
        }
        // Statistics use the selected stream's own source time and only frames mirrored since the
        // selection began.
        var statistics = selected is null ? null : new Func<FrameStatistics?>(() =>
        {
            var now = sourceTime(selected.Binding);
            PruneRecent(selectedRecent, now);
            return FrameStatisticsCalculator.Calculate(selectedRecent.Where(frame => frame.TimestampMs <= now));
        })();
        return new GameMonitoringSession(RecordingId, SessionId, RecognitionId, statistics,
            active.Select(item => item.Stream.Stream).Distinct().ToArray(), selected?.Stream)
        {
            SelectionReason = selectionReason,
            SelectionId = selected is null ? null : nextSelection,
            CaptureId = selected?.Binding.CaptureId
        };
    }

    private void StopSelection(string reason)
    {
        if (selected is null)
            return;
        // When called from Break, Previous is still set, because Break stops the selection before
        // clearing the stream.
        stopped = selected.Previous is { } previous ? (selected.Binding.CaptureId, previous) : null;
        archive.Append(new PerformanceRecord("SelectionEnded") { SelectionId = nextSelection, Reason = reason });
        selected = null;
        selectionReason = null;
        selectedRecent.Clear();
    }

    private void Break(StreamState stream, string reason)
    {
        // The selection must stop first so the successor barrier captures this stream's last
        // timestamp.
        if (ReferenceEquals(selected, stream))
            StopSelection(reason);
        if (stream.Segment is { } segment)
            archive.Append(new PerformanceRecord("SegmentEnded") { SegmentId = segment, Reason = reason });
        stream.Segment = null;
        stream.Previous = null;
        stream.Recent.Clear();
    }

    internal void EndCapture(Guid captureId, string reason)
    {
        // The matches are copied first because entries are removed while iterating.
        foreach (var stream in streams.Where(s => s.Key.Capture == captureId).ToArray()) { Break(stream.Value, reason); streams.Remove(stream.Key); }
        // The barrier refers to a capture that no longer has streams, so it is dropped.
        if (stopped is { } barrier && barrier.Capture == captureId) stopped = null;
        if (reason is "ObservationUnknown" or "SourceLost" or "SourceRestart") Diagnose(reason);
    }

    internal void Diagnose(string reason)
    {
        if (diagnostics.Add(reason))
            archive.Append(new PerformanceRecord("Diagnostic") { Reason = reason });
    }

    internal void End(string reason)
    {
        // Repeated calls write nothing more. The ended flag is set last, so a failing append
        // leaves End retryable.
        if (ended) return;
        foreach (var stream in streams.Values) Break(stream, reason);
        streams.Clear();
        archive.Append(new PerformanceRecord("RecordingEnded") { Reason = reason });
        ended = true;
    }

    /// <summary>Reads the archive without appending lifecycle records.</summary>
    internal PerformanceReportRead CaptureReport(PerformanceStreamId? selected = null)
    {
        // The report is marked live only while the recording is neither ended nor disposed.
        return new(archive.Read(), !ended && !disposed, selected);
    }

    internal GamePerformanceReport Report(PerformanceStreamId? selected = null)
    {
        using var snapshot = CaptureReport(selected);
        return snapshot.Build();
    }

    /// <summary>Releases the archive without writing lifecycle records.</summary>
    internal void Abandon()
    {
        if (disposed)
            return;
        try { archive.Dispose(); }
        finally { disposed = true; }
    }

    public void Dispose()
    {
        if (disposed)
            return;
        // The archive is disposed and the flag set even if writing the closing records throws.
        try { End("RecorderDisposed"); }
        finally
        {
            archive.Dispose();
            disposed = true;
        }
    }

    private sealed class StreamState(PerformanceCaptureBinding binding, PerformanceStreamId stream)
    {
        internal readonly PerformanceCaptureBinding Binding = binding;
        internal readonly PerformanceStreamId Stream = stream;
        /// <summary>
        /// Timestamp of the stream's last accepted frame. It is null before a segment opens or
        /// after a break.
        /// </summary>
        internal double? Previous;
        /// <summary>
        /// Segment id assigned from the recording-wide counter. It is null between segments.
        /// </summary>
        internal int? Segment;
        internal double? First;
        internal readonly Queue<RecordedFrame> Recent = [];
    }
}
