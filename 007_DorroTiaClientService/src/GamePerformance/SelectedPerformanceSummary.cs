/*
 * Gathers frames into a histogram for the whole recording and a second histogram for the currently
 * open segment. Start opens a segment from a PerformanceRecord, and Add feeds both histograms. End
 * closes the segment and returns its report. Read pairs the totals with a report for the open
 * segment, if there is one.
 */
namespace DorroTia.Client.Service.GamePerformance;
internal sealed class SelectedPerformanceSummary
{
    internal const string Policy="stable-active-stream-v1";
    private FrameHistogram? span; private PerformanceRecord? start; private double last;
    internal DorroTia.Client.Contracts.PerformanceStreamId? LastStream{get;private set;}
    private readonly FrameHistogram total=new();
    /// <summary>
    /// Setting last to the record's timestamp means a segment with no frames ends where it starts.
    /// </summary>
    internal void Start(PerformanceRecord record){start=record;last=record.TimestampMs;span=new FrameHistogram();LastStream=record.Stream;}
    /// <summary>
    /// Must come between Start and End, since span is null otherwise.
    /// </summary>
    internal void Add(RecordedFrame frame){total.Add(frame);span!.Add(frame);last=frame.TimestampMs;}
    private DorroTia.Client.Contracts.PerformanceSegmentReport? Current(string reason)=>start is null?null:new(start.SegmentId,start.CaptureId,start.Stream,start.TimestampMs,last,reason,span!.Calculate()){SelectionId=start.SelectionId,SelectionReason=start.Reason};
    /// <summary>
    /// Returns null when no segment is open, and the total histogram keeps its frames.
    /// </summary>
    internal DorroTia.Client.Contracts.PerformanceSegmentReport? End(string reason){var r=Current(reason);start=null;span=null;return r;}
    internal DorroTia.Client.Contracts.PerformanceRecordedSelection Read(string currentReason="Recording")=>new(total.Calculate(),Current(currentReason) is {} r?[r]:[]);
}
