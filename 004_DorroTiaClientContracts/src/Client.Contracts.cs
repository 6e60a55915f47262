/*
 * Immutable records for game performance reports, offset-based game rule content requests and
 * chunks, and game launch observations.
 */
using System.Text.Json.Serialization;

namespace DorroTia.Client.Contracts;

public sealed record PerformanceRecordedSelection(
    FrameStatistics Statistics,
    IReadOnlyList<PerformanceSegmentReport> Segments);

public sealed record GamePerformanceReport(
    Guid RecordingId,
    Guid SessionId,
    string? RecognitionId,
    string EndReason,
    bool Finalized,
    IReadOnlyList<PerformanceStreamReport> Streams,
    PerformanceStreamId SelectedStream,
    IReadOnlyList<string> Diagnostics)
{
    /// <summary>
    /// Expression-bodied with no setter, so every report reads 1 and an object initializer cannot
    /// change it.
    /// </summary>
    public int Version => 1;
    public string EvidenceSource { get; init; } = "AdapterProvidedFrames";
    public long? SegmentArchiveBytes { get; init; }
    public string? SelectionPolicy { get; init; }
    public PerformanceRecordedSelection? RecordedSelection { get; init; }

    /// <summary>
    /// Computed rather than stored, so it is excluded from JSON: a recorded selection's statistics
    /// win; otherwise it uses the first stream matching SelectedStream, or null when neither
    /// exists.
    /// </summary>
    [JsonIgnore]
    public FrameStatistics? SelectedStatistics =>
        RecordedSelection?.Statistics ?? Streams.FirstOrDefault(s => s.Stream == SelectedStream)?.Statistics;
}

public sealed record GameRuleContentRequest(
    string GameId,
    int Offset = 0,
    string? Revision = null);

public sealed record GameRuleContentChunk(
    string GameId,
    string Revision,
    int Offset,
    int TotalBytes,
    byte[] Bytes);

public sealed record GameLaunchObservation(
    Guid RequestId,
    ProcessInstanceIdentity Launcher,
    long RequestedAtUtcTicks);
