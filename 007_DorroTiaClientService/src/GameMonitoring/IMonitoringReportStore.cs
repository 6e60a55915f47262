/*
 * Defines per-recording storage for frame archives, timeline points and finished reports, plus
 * listing, reading and paging of reports. The default members let a simple store run without
 * retention, recovery, expiry or checkpoints: they do nothing or return neutral values. The
 * timeline helpers are built on ReadTimeline, so a store only has to supply the core members.
 */
using DorroTia.Client.Contracts;

namespace DorroTia.Client.Service.GameMonitoring;

internal interface IMonitoringReportStore
{
    GamePerformance.IPerformanceArchive CreateFrames(Guid recording);
    void Append(Guid recording, PerformanceTimelinePoint point);
    IReadOnlyList<PerformanceTimelinePoint> ReadTimeline(Guid recording);
    void Save(GameMonitoringReport report);
    IReadOnlyList<GameMonitoringReport> List();
    GameMonitoringReport Read(Guid recording);
    /// <summary>
    /// The retain/release pair, Recover (reports true), DeleteExpired (empty list) and the
    /// checkpoint members below default to neutral results.
    /// </summary>
    void RetainRecording(Guid recording) { }
    void ReleaseRecording(Guid recording) { }
    bool Recover() => true;
    IReadOnlyList<Guid> DeleteExpired(DateTimeOffset cutoff) => [];
    bool SupportsCheckpoints => false;
    long TimelineLength(Guid recording) => 0;
    void SaveCheckpoint(GameMonitoringReport report, long timelineBytes) { }
    /// <summary>
    /// The default reads the whole timeline and ignores timelineBytes. With at 12:00:00 and through
    /// 12:00:10 it keeps points from 11:59:30 to 12:00:10.
    /// </summary>
    IReadOnlyList<PerformanceTimelinePoint> ReadTimelineWindow(
        Guid recording,
        DateTimeOffset at,
        DateTimeOffset through,
        long? timelineBytes = null) =>
        ReadTimeline(recording).Where(p =>
            p.At >= at.AddSeconds(-30) && p.At <= at.AddSeconds(30) && p.At <= through).ToArray();
    GamePerformance.JsonlReadPrefix<PerformanceTimelinePoint> CaptureTimeline(Guid recording) =>
        new(ReadTimeline(recording), false);
    GameMonitoringHistoryPage Page(GameMonitoringHistoryRequest request) =>
        GameMonitoringHistoryPage.From(List(), request);
}
