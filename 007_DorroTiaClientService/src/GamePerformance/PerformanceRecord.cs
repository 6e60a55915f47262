using DorroTia.Client.Contracts;

namespace DorroTia.Client.Service.GamePerformance;

/// <summary>
/// One line of a recording's JSONL archive. Kind is RecordingStarted, SegmentStarted, Frame,
/// SelectedFrame, SegmentEnded, SelectionStarted, SelectionEnded, Diagnostic or RecordingEnded;
/// each kind sets only the members it needs, and a missing member reads as its default.
/// </summary>
internal sealed record PerformanceRecord(string Kind)
{
    public Guid RecordingId { get; init; }
    public Guid SessionId { get; init; }
    public string RecognitionId { get; init; } = "";
    public string? EvidenceSource { get; init; }
    public string? SelectionPolicy { get; init; }
    public int SegmentId { get; init; }
    public Guid CaptureId { get; init; }
    public PerformanceStreamId? Stream { get; init; }
    public double TimestampMs { get; init; }
    public int? SelectionId { get; init; }
    public string? Reason { get; init; }
    public RecordedFrame? Frame { get; init; }
}
