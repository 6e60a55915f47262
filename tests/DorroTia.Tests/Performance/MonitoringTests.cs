/*
 * Drives game monitoring end to end against a fake game, a fake PresentMon runtime and a scripted
 * hardware reader, then tests the report store on its own. The first test runs a session through
 * GameMonitoringHost pulses until the game exits. It then reads the stored report back both
 * through the service's IPC request handler and through the host. The other tests drive
 * MonitoringReportStore directly: recovery from a checkpoint after a crash, timeline windows that
 * skip a torn line, and history paging with retention. Each test instance works in its own
 * temporary directory, which Dispose deletes with everything in it.
 */
using DorroTia.Client.Contracts;
using DorroTia.Client.Service;
using DorroTia.Client.Service.GameMonitoring;
using DorroTia.Client.Service.GamePerformance;

namespace DorroTia.Tests.Performance;

public sealed class MonitoringTests : IDisposable
{
    /// <summary>
    /// A fixed base instant for timelines, checkpoints and report end times, so offsets in seconds
    /// and days give predictable ordering and cutoffs.
    /// </summary>
    private static readonly DateTimeOffset At = new(2026, 1, 5, 10, 0, 0, TimeSpan.Zero);
    private readonly string directory = Directory.CreateTempSubdirectory("dorrotia-monitoring-").FullName;

    public void Dispose() => Directory.Delete(directory, true);

    /// <summary>
    /// Builds a finalized GameExited report that ends at the given time and starts five minutes
    /// earlier; only the recording id and the end time vary, and those are what the history test
    /// orders and expires by.
    /// </summary>
    private static GameMonitoringReport Report(Guid id, DateTimeOffset ended) =>
        new(new GamePerformanceReport(id, Guid.NewGuid(), "nova", "GameExited", true, [], null!, []), ended.AddMinutes(-5), ended, [], []);

    /// <summary>The service's parts for one user, with PresentMon and the hardware reader replaced.</summary>
    private sealed class Factory(string directory, IMonitoringCaptureRuntime runtime) : IGameMonitoringFactory
    {
        /// <summary>
        /// Each user SID gets its own subdirectory of the test directory as its report store.
        /// </summary>
        public IMonitoringReportStore Store(string userSid) => new MonitoringReportStore(Path.Combine(directory, userSid));
        /// <summary>
        /// Hardware snapshots come from the scripted Reader below, not from the machine.
        /// </summary>
        public IHardwareTelemetrySource Hardware(uint windowsSessionId) => new WindowsHardwareTelemetry((int)windowsSessionId, new Reader());
        /// <summary>
        /// Frames come from the fake capture runtime handed to the factory.
        /// </summary>
        public IGameFrameCaptureSource Frames() => new PresentMonCaptureSource("PresentMon.exe", runtime);
    }

    /// <summary>Each sample the CPUs spend 500 of 1000 ticks idle; 4 of 16 GiB are in use.</summary>
    private sealed class Reader : IMonitoringHardwareReader
    {
        /// <summary>
        /// Counts reads; every counter in a snapshot grows linearly with it, so any two consecutive
        /// samples differ by the same amounts.
        /// </summary>
        private ulong samples;
        public MonitoringHardwareSnapshot Read(int windowsSessionId)
        {
            var n = ++samples;
            // Per step the idle time grows by 500 and the other two system times by 800 and 200,
            // and the game process gains 20,000,000 ticks of CPU time; memory stays at 4 of 16
            // GiB. The process has pid 4242, RunningGame's birth time and the caller's session.
            return new(DateTimeOffset.UtcNow, n, 8, new MonitoringSystemTimes(500 * n, 800 * n, 200 * n), 3000, 4L << 30, 16L << 30,
                [new MonitoringProcessSample(4242, RunningGame.Born.Ticks, windowsSessionId, "nova.exe", (long)n * 20_000_000, false)], true, false, [], []);
        }
        public void Dispose() { }
    }

    [Fact]
    public async Task AMonitoredSessionEndsAsAStoredReportInTheHistory()
    {
        using var game = new RunningGame();
        // One present with no interval opens the stream, then 300 presents 8 ms apart, none
        // dropped: 1000 / 8 = 125 FPS over 300 valid intervals, as asserted at the end.
        var runtime = new FakeCaptureRuntime(FakeCaptureRuntime.Csv(game.Pid, [(0, false), .. Enumerable.Repeat((8.0, false), 300)]));
        var host = new GameMonitoringHost(game.Sessions, new Factory(directory, runtime));
        var caller = game.Caller();

        var status = await host.RequestAsync(new GameMonitoringConfiguration(true, [game.Query]), caller, CancellationToken.None);
        Assert.True(status.MonitoringActive);
        // Waits until the fake runtime has handed over all of its CSV, bounded at ten seconds so
        // that a stall fails the test instead of hanging it.
        await runtime.Drained.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Two pulses take two hardware samples, which gives the cumulative counters a difference
        // to turn into percentages.
        await host.PulseAsync();
        await host.PulseAsync();
        // A null configuration asks for the current status without changing the configuration.
        status = await host.RequestAsync(null, caller, CancellationToken.None);
        var live = Assert.Single(status.Sessions);
        // 500 idle ticks out of 1000 per step give 50% CPU; 4 of 16 GiB give 25% memory.
        Assert.Equal((50.0, 25.0), (status.Hardware!.CpuPercent, status.Hardware.MemoryPercent));
        Assert.Equal(25, Assert.Single(status.Hardware.Processes).CpuPercent);
        Assert.NotEmpty(status.Timeline);

        game.Exit();
        // After the game exits, one pulse ends the session and stores its report.
        await host.PulseAsync();
        // The client reads the history with its own operation; the service routes it to the host.
        var handler = new ServiceRequestHandler(new BoundedDiagnosticBuffer(), isPrivilegedProcess: true,
            new EphemeralConnectionIdentityStore(new DorroTia.Stubs.ServiceHost.X25519KeyPairs())) { GameMonitoring = host };
        // An empty history request asks for the first page.
        var page = (await handler.HandleAsync(new LocalIpcRequest
        {
            ProtocolVersion = LocalIpcProtocol.ProtocolVersion, Operation = LocalIpcOperation.GetGameMonitoringHistory,
            LocalIdentityId = null!, SelectedApplications = [], GameMonitoringHistory = new(),
        }, caller, CancellationToken.None)).GameMonitoringHistory!;
        var listed = Assert.Single(page.Reports);
        Assert.Equal(live.RecordingId, listed.Performance.RecordingId);
        var report = await host.ReportAsync(new GameMonitoringReportRequest(live.RecordingId), caller, CancellationToken.None);

        Assert.Equal(("GameExited", true), (report.Performance.EndReason, report.Performance.Finalized));
        Assert.Equal((300L, 125.0), (report.Performance.Streams[0].Statistics.ValidIntervals, report.Performance.Streams[0].Statistics.AverageFps!.Value));
        // Every sample difference is the same, so the stored CPU average stays at 50%.
        Assert.Equal(50, report.HardwareStatistics!.CpuPercent.Average);
        Assert.NotEmpty(report.Timeline);
        // The finished recording is now listed among the completed recordings in the status.
        Assert.Equal([live.RecordingId], (await host.RequestAsync(null, caller, CancellationToken.None)).CompletedRecordings);
        await host.ShutdownAsync();
    }

    [Fact]
    public void ARecordingCutOffAfterACheckpointIsRecoveredAsInterrupted()
    {
        var store = new MonitoringReportStore(directory);
        var session = Guid.NewGuid();
        var binding = new PerformanceCaptureBinding(Guid.Empty, Guid.NewGuid(), session, "nova", new ProcessInstanceIdentity(4242, At.UtcTicks));
        // The archive factory also retains the recording in the store, so Recover leaves it alone
        // while this store holds it.
        var recording = new SessionPerformanceRecording(session, "nova", id => { store.RetainRecording(id); return store.CreateFrames(id); });
        binding = binding with { RecordingId = recording.RecordingId };
        // 31 frames 10 ms apart, from 1000 to 1300 ms: the first opens segment 1 and the other 30
        // are its valid intervals.
        for (var i = 0; i <= 30; i++) recording.Add(new PerformanceFrame(binding, 9, 1000 + i * 10, 10, false));
        recording.Add(new PerformanceFrame(binding, 9, 2000, 10, false));   // opens a second segment
        // This frame is the one valid interval of segment 2.
        recording.Add(new PerformanceFrame(binding, 9, 2010, 10, false));
        // Three timeline points with CPU values 20, 21 and 22.
        for (var i = 0; i < 3; i++) store.Append(recording.RecordingId, new PerformanceTimelinePoint(At.AddSeconds(i), 100, 20 + i, null, 40));
        // The checkpoint stores the timeline length at that moment, three points, alongside the
        // checkpoint report.
        using (var read = recording.CaptureReport())
            store.SaveCheckpoint(new GameMonitoringReport(read.BuildCheckpoint(), At, At.AddSeconds(2), [], []), store.TimelineLength(recording.RecordingId));
        store.Recover();   // a recording this store still holds is left alone
        Assert.False(File.Exists(Path.Combine(directory, recording.RecordingId.ToString("N") + ".report.json")));
        // The service dies: the archive handle and the recording lock go with it.
        recording.Abandon();
        store.ReleaseRecording(recording.RecordingId);
        // This point comes after the checkpoint, so it must not reach the recovered report.
        store.Append(recording.RecordingId, new PerformanceTimelinePoint(At.AddSeconds(9), 1, 1, null, 1));

        // A new store over the same directory plays the restarted service.
        var restarted = new MonitoringReportStore(directory);
        Assert.True(restarted.Recover());
        var report = restarted.Read(recording.RecordingId);

        Assert.Equal(("Interrupted", false), (report.Performance.EndReason, report.Performance.Finalized));
        Assert.Contains("HOST_INTERRUPTED_AT_LAST_CHECKPOINT", report.Performance.Diagnostics);
        var stream = Assert.Single(report.Performance.Streams);
        // Segment 1 ends at the 690 ms gap; segment 2 is cut off by the interruption after its one
        // interval.
        Assert.Equal([(1, "MissingInterval", 30L), (2, "Interrupted", 1L)], stream.Segments.Select(s => (s.SegmentId, s.EndReason, s.Statistics.ValidIntervals)));
        // Only the timeline counted at the checkpoint is part of the report.
        Assert.Equal(3, report.Timeline.Count);
        // (20 + 21 + 22) / 3 = 21; the late point's value of 1 is left out.
        Assert.Equal(21, report.HardwareStatistics!.CpuPercent.Average);
    }

    [Fact]
    public void TimelineWindowsAreFoundThroughTheIndexAndSurviveATornLine()
    {
        var store = new MonitoringReportStore(directory);
        var id = Guid.NewGuid();
        // Fps equals the index, so the contents of the window can be checked by value.
        for (var i = 0; i < 50; i++) store.Append(id, new PerformanceTimelinePoint(At.AddSeconds(i), i, null, null, null));
        // A half-written JSON line in the middle of the timeline file.
        File.AppendAllText(Path.Combine(directory, id.ToString("N") + ".timeline.jsonl"), "{\"At\":\"2026");
        for (var i = 50; i < 100; i++) store.Append(id, new PerformanceTimelinePoint(At.AddSeconds(i), i, null, null, null));

        // Window from 60 s to 75 s: it starts at 30 s, and the point just before that is 29, so it
        // runs 29 to 75 inclusive, 47 points.
        var window = store.ReadTimelineWindow(id, At.AddSeconds(60), At.AddSeconds(75));

        // From 30 s before (with the point just before it) to the through bound.
        Assert.Equal(Enumerable.Range(29, 47).Select(i => (double?)i), window.Select(p => p.Fps));
        // The torn line is skipped rather than counted: 50 + 50 points.
        Assert.Equal(100, store.ReadTimeline(id).Count);
    }

    [Fact]
    public void HistoryPagesAndRetentionSkipWhatIsStillRecorded()
    {
        var store = new MonitoringReportStore(directory);
        var ids = Enumerable.Range(0, 23).Select(_ => Guid.NewGuid()).ToArray();
        // Report i ends i days before At, so the ids are in newest-first order.
        for (var i = 0; i < ids.Length; i++) store.Save(Report(ids[i], At.AddDays(-i)));

        var first = store.Page(new GameMonitoringHistoryRequest());
        var second = store.Page(new GameMonitoringHistoryRequest(first.NextCursor));
        // Together the two pages hold all 23 reports, newest first, with none repeated or skipped.
        Assert.Equal(ids, first.Reports.Concat(second.Reports).Select(r => r.Performance.RecordingId));
        Assert.Equal((23, (GameMonitoringHistoryCursor?)null), (second.TotalReports, second.NextCursor));

        // Retaining the oldest report's recording keeps it from being deleted.
        store.RetainRecording(ids[22]);
        // The cutoff is 20 days back. The reports that end 21 and 22 days back are older, and 22
        // is retained, so only 21 goes; the one that ends exactly 20 days back stays.
        var deleted = store.DeleteExpired(At.AddDays(-20));
        Assert.Equal([ids[21]], deleted);
        Assert.Equal(22, store.Page(new GameMonitoringHistoryRequest()).TotalReports);
    }
}
