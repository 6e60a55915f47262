namespace DorroTia.Client.Contracts;

public sealed record GameMonitoringStatus(
    bool Enabled,
    IReadOnlyList<GameMonitoringSession> Sessions,
    HardwareTelemetry? Hardware,
    IReadOnlyList<PerformanceTimelinePoint> Timeline,
    IReadOnlyList<GameMonitorAlert> Alerts,
    IReadOnlyList<GameMonitoringReport> Reports,
    string? Error = null)
{
    public static GameMonitoringStatus Off =>
        new(
            false,
            Array.Empty<GameMonitoringSession>(),
            null,
            Array.Empty<PerformanceTimelinePoint>(),
            Array.Empty<GameMonitorAlert>(),
            Array.Empty<GameMonitoringReport>());

    /// <summary>True while the broker is evaluating audit policies and writing dedicated diagnostic recordings into the report history.</summary>
    public bool MonitoringActive { get; init; }

    /// <summary>Advances whenever the broker's complete diagnostic history catalog may have changed online or from the report cache.</summary>
    public long HistoryRevision { get; init; }

    /// <summary>Diagnostic recordings that finished since the client's last status snapshot. These are report requests, not user captures.</summary>
    public IReadOnlyList<Guid> CompletedRecordings { get; init; } = Array.Empty<Guid>();
}

public sealed record GameMonitoringReportRequest(Guid RecordingId, PerformanceStreamId? SelectedStream = null)
{
    /// <summary>Optional local timestamp for applying the current stream filter to Timeline for the exact same replay instant as Performance.</summary>
    public DateTimeOffset? TimelineAt { get; init; }

    /// <summary>Optional inclusive repaired-history boundary; together with TimelineAt this selects an exact coalesced evidence window.</summary>
    public DateTimeOffset? TimelineThrough { get; init; }

    /// <summary>Optional source file offset guard for TimelineAt.</summary>
    public long? TimelineBytes { get; init; }
}

public sealed record GameMonitoringHistoryCursor(DateTimeOffset EndedAt, Guid RecordingId);

public sealed record GameMonitoringHistoryRequest(GameMonitoringHistoryCursor? Cursor = null, bool NewestFirst = true)
{
    public bool IsPastCursor(DateTimeOffset endedAt, Guid recordingId)
    {
        // With no cursor every report qualifies, giving the first page.
        if (Cursor is null)
        {
            return true;
        }

        // Ties on EndedAt fall back to RecordingId, matching the ThenBy order in From, so reports
        // ending at the same instant are neither skipped nor repeated.
        var result = endedAt.CompareTo(Cursor.EndedAt);
        if (result == 0)
        {
            result = recordingId.CompareTo(Cursor.RecordingId);
        }

        // Newest-first pages continue with strictly smaller keys and oldest-first with strictly
        // larger ones, so the item the cursor names never repeats on the next page.
        return NewestFirst ? result < 0 : result > 0;
    }
}

public sealed record GameMonitoringHistoryPage(
    IReadOnlyList<GameMonitoringReport> Reports,
    GameMonitoringHistoryCursor? NextCursor,
    int TotalReports)
{
    public const int PageSize = 20;

    public bool Incomplete { get; init; }

    public static GameMonitoringHistoryPage From(
        IReadOnlyList<GameMonitoringReport> reports,
        GameMonitoringHistoryRequest request)
    {
        // One extra item is taken only to learn whether another page exists: 21 matches yield a
        // page of 20 plus a cursor.
        var ordered = (request.NewestFirst ? reports.OrderByDescending(r => r.EndedAt).ThenByDescending(r => r.Performance.RecordingId)
            : reports.OrderBy(r => r.EndedAt).ThenBy(r => r.Performance.RecordingId))
            .Where(r => request.IsPastCursor(r.EndedAt, r.Performance.RecordingId))
            .Take(PageSize + 1)
            .ToArray();
        var hasMore = ordered.Length > PageSize;
        var page = ordered.Take(PageSize).ToArray();
        // A null cursor marks the last page.
        var last = hasMore ? page[^1] : null;
        // TotalReports counts every report passed in, not just those past the cursor.
        return new GameMonitoringHistoryPage(
            page,
            last is null ? null : new(last.EndedAt, last.Performance.RecordingId),
            reports.Count);
    }
}
