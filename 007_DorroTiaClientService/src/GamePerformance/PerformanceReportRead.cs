/*
 * Holds either an open archive or a completed report, and turns whichever it holds into a report
 * filtered by the stored stream choice.
 */
using DorroTia.Client.Contracts;

namespace DorroTia.Client.Service.GamePerformance;

internal sealed class PerformanceReportRead : IDisposable
{
    private readonly PerformanceArchiveRead? archive;
    private readonly GamePerformanceReport? completed;
    private readonly PerformanceStreamId? selected;
    internal bool Active { get; }
    internal PerformanceReportRead(PerformanceArchiveRead archive, bool active, PerformanceStreamId? selected)
    {
        this.archive = archive;
        Active = active;
        this.selected = selected;
    }
    internal PerformanceReportRead(GamePerformanceReport completed, PerformanceStreamId? selected)
    {
        this.completed = completed;
        // "Recording" is the end reason Build gives an active recording, so a report built that
        // way counts as active here.
        Active = completed.EndReason == "Recording";
        this.selected = selected;
    }
    /// <summary>
    /// In the archive case Build disposes the archive, so an instance can build from it only once.
    /// </summary>
    internal GamePerformanceReport Build() => archive is null
        ? PerformanceReportBuilder.Select(completed!, selected)
        : PerformanceReportBuilder.Build(archive, selected, Active);
    /// <summary>
    /// Returns the completed snapshot when one exists, otherwise a build of the full archive.
    /// </summary>
    internal GamePerformanceReport BuildCheckpoint()
    {
        var snapshot = archive?.Snapshot;
        // A snapshot is used as it is, without merging the segment summaries, and the archive is
        // left open.
        return snapshot is not null
            ? PerformanceReportBuilder.Select(snapshot, selected)
            : Build();

    }
    /// <summary>
    /// Only an archive needs releasing; a completed report holds no files.
    /// </summary>
    public void Dispose() => archive?.Dispose();
}
