/*
 * Tests the frame-capture path from PresentMon CSV to finished performance reports. It covers
 * parsing rows against the header and the bound process, accepting frames into a recording,
 * splitting streams into segments where intervals go missing, and replaying archives left by a
 * crash. The first test runs the whole path: UnifiedGamePerformance takes frames from a
 * PresentMonCaptureSource into MonitoringReportStore archives and produces a report once the game
 * exits. The rest feed recordings, archives and the JSONL prefix reader directly, including torn
 * last lines.
 */
using System.Text;
using DorroTia.Client.Contracts;
using DorroTia.Client.Service.GameMonitoring;
using DorroTia.Client.Service.GamePerformance;

namespace DorroTia.Tests.Performance;

public sealed class PerformanceCaptureTests : IDisposable
{
    /// <summary>
    /// A shared binding for process 4242; tests copy it with their own recording id.
    /// </summary>
    private static readonly PerformanceCaptureBinding Binding = new(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), "nova",
        new ProcessInstanceIdentity(4242, new DateTime(2026, 1, 5, 10, 0, 0, DateTimeKind.Utc).Ticks));
    private readonly string directory = Directory.CreateTempSubdirectory("dorrotia-performance-").FullName;

    public void Dispose() => Directory.Delete(directory, true);

    [Fact]
    public async Task APresentMonCsvOfFramesGivesTheReportFigures()
    {
        using var game = new RunningGame();
        var store = new MonitoringReportStore(directory);
        // The store creates the frame archives for each recording.
        using var recorder = new UnifiedGamePerformance(game.Sessions, store.CreateFrames);
        recorder.Configure(new GamePerformanceConfiguration(true, [game.Query]));
        // One present opens the stream, then 120 at 10 ms (two of them dropped) and 60 at 20 ms.
        var runtime = new FakeCaptureRuntime(FakeCaptureRuntime.Csv(game.Pid, [(0, false),
            .. Enumerable.Range(0, 120).Select(i => (10.0, i is 5 or 6)), .. Enumerable.Repeat((20.0, false), 60)]));
        await using var source = new PresentMonCaptureSource("PresentMon.exe", runtime);
        var accepted = 0;
        // Each update passes the active bindings, counts the frames the recorder accepts, and
        // reports a lost source to it.
        async Task Update() => await source.UpdateAsync(recorder.ActiveBindings,
            (binding, input) => accepted += recorder.Submit(binding, input) ? 1 : 0, recorder.SourceLost, CancellationToken.None);
        await Update();
        await runtime.Drained.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // A second update, made after the fake has drained its CSV, takes the frames read since
        // the first.
        await Update();
        // 1 + 120 + 60 rows, and every one is accepted.
        Assert.Equal(181, accepted);
        // PresentMon is started for pid 4242 with CSV on stdout and v1 metrics.
        Assert.Equal(["--process_id", "4242", "--output_stdout", "--v1_metrics"], Assert.Single(runtime.Started).Take(4));

        game.Exit();
        // One tick after the exit finalizes the recording.
        recorder.Tick();
        var report = Assert.Single(recorder.CompletedReports);

        Assert.Equal(("GameExited", true, "nova"), (report.EndReason, report.Finalized, report.RecognitionId));
        var stream = Assert.Single(report.Streams);
        Assert.Equal(new PerformanceStreamId(game.Identity, 0x2A), stream.Stream);
        var statistics = stream.Statistics;
        // The opening present has no interval, so 120 + 60 = 180 valid intervals; two of them, i =
        // 5 and 6, are flagged dropped.
        Assert.Equal((180L, 2L), (statistics.ValidIntervals, statistics.DroppedPresentCount));
        // 120 × 10 + 60 × 20 = 2400 ms over 180 intervals is a mean of 13.33 ms, and 1000 / 13.33
        // = 75 FPS.
        Assert.Equal(75, statistics.AverageFps!.Value, 6);
        // 20 ms is 50 FPS and 10 ms is 100 FPS.
        Assert.Equal((50.0, 100.0), (Math.Round(statistics.MinimumFps!.Value, 6), Math.Round(statistics.MaximumFps!.Value, 6)));
        // The 60 slow frames are a third of all intervals, so the 99th percentile lands on 20 ms.
        Assert.Equal(20, statistics.P99FrameTimeMs!.Value, 2);
        Assert.Equal("GameExited", Assert.Single(stream.Segments).EndReason);
        Assert.Empty(report.Diagnostics);
    }

    [Fact]
    public void CsvRowsAreCheckedAgainstTheHeaderAndTheBoundProcess()
    {
        // A header without msBetweenPresents is refused.
        Assert.Equal("PRESENTMON_V1_PRESENT_INTERVALS_REQUIRED",
            Assert.Throws<InvalidDataException>(() => new PresentMonCsvReader.Parser("ProcessID,SwapChainAddress,TimeInSeconds", Binding)).Message);
        // The same column name in two cases makes the header invalid.
        Assert.Equal("PRESENTMON_HEADER_INVALID",
            Assert.Throws<InvalidDataException>(() => new PresentMonCsvReader.Parser("ProcessID,processid", Binding)).Message);

        var csv = "\uFEFFApplication,ProcessID,SwapChainAddress,TimeInSeconds,msBetweenPresents,Dropped\n" +
            "\"nova, the game\",4242,0x1A,1.5,16.5,0\n" +
            "other.exe,77,0x1,1.6,16,0\n" +
            "\n" +
            "nova,4242,26,1.6,-1,0\n" +
            "nova,4242,0x1A,1.7,16,2\n" +
            "nova,4242,0x1A,1.8\n" +
            "nova,+4242,0x1A,1.9,16,0\n";
        var rows = PresentMonCsvReader.Read(new StringReader(csv), Binding).ToArray();

        var frame = rows[0].Frame!;
        Assert.Equal((0x1AUL, 1500.0, 16.5, (bool?)false, 2), (frame.SwapChain, frame.TimestampMs, frame.IntervalMs, frame.Dropped, rows[0].LineNumber));
        Assert.Equal(["InvalidFrameMetric", "InvalidDroppedFlag", "MalformedCsvRow", "InvalidProcessId"], rows[1..].Select(r => r.GapReason));
        Assert.Equal([5, 6, 7, 8], rows[1..].Select(r => r.LineNumber));
    }

    [Fact]
    public void StreamSegmentsBreakOnMissingIntervalsAndLandInTheirStream()
    {
        using var recording = new SessionPerformanceRecording(Binding.SessionId, "nova",
            id => new SummaryPerformanceArchive(Path.Combine(directory, id.ToString("N") + ".segments.jsonl")));
        var binding = Binding with { RecordingId = recording.RecordingId };
        void Add(double at, double interval) => recording.Add(new PerformanceFrame(binding, 0x1A, at, interval, false));

        // 11 frames from 1000 to 1100 ms give segment 1 its 10 valid intervals.
        for (var i = 0; i <= 10; i++) Add(1000 + i * 10, 10);
        Add(1100, 10);      // a repeat is dropped, the segment goes on
        Add(1200, 10);      // 90 ms unaccounted for: a new segment starts here
        // Segment 2 opens at 1200; this 20 ms frame is its one valid interval.
        Add(1220, 20);
        Add(1240, 0);       // a zero interval after the first frame ends the segment
        // 1300 opens segment 3, and 1305 gives it its one valid interval.
        Add(1300, 5);
        Add(1305, 5);
        recording.End("GameExited");
        var report = recording.Report();

        var stream = Assert.Single(report.Streams);
        Assert.Equal([(1, "MissingInterval", 10L), (2, "InvalidSample", 1L), (3, "GameExited", 1L)],
            stream.Segments.Select(s => (s.SegmentId, s.EndReason, s.Statistics.ValidIntervals)));
        // 10 + 1 + 1 = 12 valid intervals.
        Assert.Equal(12, stream.Statistics.ValidIntervals);
        // 100 + 20 + 5 = 125 ms covered.
        Assert.Equal(125, stream.Statistics.CoveredMilliseconds, 6);
        Assert.Equal(["DUPLICATE_OR_OUT_OF_ORDER_SAMPLE", "INVALID_SAMPLE", "MISSING_INTERVAL"], report.Diagnostics);
        Assert.Equal("GameExited", report.EndReason);
        Assert.True(report.Finalized);
        Assert.Empty(report.RecordedSelection!.Segments);
    }

    [Fact]
    public void AFrameArchiveLeftByACrashReplaysAsAnInterruptedReport()
    {
        var file = Path.Combine(directory, "crash.frames.jsonl");
        var recording = new SessionPerformanceRecording(Binding.SessionId, "nova", _ => new JsonlPerformanceArchive(file));
        var binding = Binding with { RecordingId = recording.RecordingId };
        // 201 frames 8 ms apart: 200 intervals at 1000 / 8 = 125 FPS, with frame 50 flagged
        // dropped.
        for (var i = 0; i <= 200; i++) recording.Add(new PerformanceFrame(binding, 7, 5000 + i * 8, 8, i == 50));
        // Abandon leaves the archive unfinalized, as a crash would.
        recording.Abandon();
        File.AppendAllText(file, "{\"Kind\":\"Fra");   // a torn last line

        // The report is rebuilt from the file alone.
        var report = PerformanceReportBuilder.Build(JsonlPerformanceArchive.ReadFile(file));

        Assert.Equal(("Interrupted", false), (report.EndReason, report.Finalized));
        // The truncation is reported alongside the interruption.
        Assert.Equal(["ARCHIVE_TRUNCATED", "RECORDING_INTERRUPTED"], report.Diagnostics);
        var statistics = Assert.Single(report.Streams).Statistics;
        Assert.Equal((200L, 125.0, 1L), (statistics.ValidIntervals, statistics.AverageFps!.Value, statistics.DroppedPresentCount!.Value));
    }

    [Fact]
    public void AJsonlPrefixStopsAtTheLastWholeLineAndSkipsTornOnes()
    {
        var file = Path.Combine(directory, "points.jsonl");
        File.WriteAllText(file, "{\"SegmentId\":1}\n{\"Segm\n{\"SegmentId\":3}\r\n{\"SegmentId\":4}");
        using (var read = JsonlReadPrefix<PerformanceRecord>.OpenFile(file))
        {
            Assert.Equal([1, 3], read.Records.Select(r => r.SegmentId));
            // Enumerating the records a second time yields the same records.
            Assert.Equal([1, 3], read.Records.Select(r => r.SegmentId));
            // Truncated, because the unterminated last line is left out.
            Assert.True(read.Truncated);
        }
        // The byte length of the first line, its newline included.
        var whole = Encoding.UTF8.GetByteCount("{\"SegmentId\":1}\n");
        // A limit that ends exactly at a line boundary reads the whole lines before it and is not
        // truncated.
        using (var read = JsonlReadPrefix<PerformanceRecord>.OpenFile(file, whole))
        {
            Assert.Equal([1], read.Records.Select(r => r.SegmentId));
            Assert.False(read.Truncated);
        }
        // A limit past the end of the file still leaves out the unterminated last line.
        using (var read = JsonlReadPrefix<PerformanceRecord>.OpenFile(file, 1 << 20))
            Assert.True(read.Truncated);
    }
}
