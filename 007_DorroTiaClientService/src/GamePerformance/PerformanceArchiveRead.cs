using DorroTia.Client.Contracts;

namespace DorroTia.Client.Service.GamePerformance;

/// <summary>
/// Has two forms: a snapshot form with no frame records of its own, and a file form whose records
/// are replayed. Build takes the snapshot path whenever Snapshot is set.
/// </summary>
internal sealed class PerformanceArchiveRead : JsonlReadPrefix<PerformanceRecord>
{
    /// <summary>
    /// The report captured when the recording stopped.
    /// </summary>
    internal GamePerformanceReport? Snapshot { get; }
    /// <summary>
    /// The durable segment-summary stream when the session is too large.
    /// </summary>
    internal JsonlReadPrefix<PerformanceSegmentReport>? Segments { get; }
    internal PerformanceArchiveRead(
        GamePerformanceReport? snapshot,
        JsonlReadPrefix<PerformanceSegmentReport>? segments = null)
        : base([], false)
    {
        Snapshot = snapshot;
        Segments = segments;
    }
    /// <summary>
    /// Releases both durable files even if one release fails.
    /// </summary>
    public override void Dispose()
    {
        // Segments is released first, and the base file is still released if that throws.
        try { Segments?.Dispose(); }
        finally { base.Dispose(); }
    }
    /// <summary>
    /// Snapshot and Segments stay null here, so Build replays every record in the file.
    /// </summary>
    private PerformanceArchiveRead(string file) : base(file, null, 0) { }
    internal static PerformanceArchiveRead OpenFile(string file) => new(file);
}
