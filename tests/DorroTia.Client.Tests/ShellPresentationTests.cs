/*
 * Checks the shell's presentation helpers against fixed inputs. It covers how performance timeline
 * points split into chart runs, which sample a hover picks, and how a report is filtered to one
 * frame stream. It also covers how readings, byte sizes, display strings, optimization states,
 * durations and ages are printed. Every time is an offset in seconds from one fixed instant, so
 * each expected value can be written out exactly.
 */
using DorroTia.Client.Contracts;
using DorroTia.Client.Core;
using DorroTia.Client.Shell.Pages;
using DorroTia.Client.Visual;

namespace DorroTia.Client.Tests;

public class ShellPresentationTests
{
    /// <summary>
    /// Fixed UTC origin that every sample time and every "now" below is derived from, so no result
    /// depends on the clock.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2026, 3, 1, 10, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Builds a point at T0 plus the given seconds. CPU defaults to 10, so only the frame rate
    /// varies unless a test says otherwise, and the last two readings are left null.
    /// </summary>
    private static PerformanceTimelinePoint Point(int second, double? fps, double? cpu = 10) =>
        new(T0.AddSeconds(second), fps, cpu, null, null);

    [Fact]
    public void CurveRunsFollowTimeAndBreakAtMissingOrInvalidSamples()
    {
        // Given out of order; the third second has no frame rate and the fifth a NaN.
        var points = new[] { Point(2, null), Point(0, 60), Point(1, 61), Point(3, 59), Point(4, double.NaN), Point(5, 58) };
        var runs = GameAssistantPresentation.Segments(points, MonitoringMetric.Fps);
        // Sorted by time the frame rates are 60, 61, null, 59, NaN, 58. The null and the NaN each
        // end a run, which leaves three runs.
        Assert.Equal([[60d, 61d], [59d], [58d]], runs.Select(run => run.Select(sample => sample.Value).ToArray()));
        Assert.Equal(T0, runs[0][0].At);
        // The CPU curve of the same points is one run.
        Assert.Single(GameAssistantPresentation.Segments(points, MonitoringMetric.Cpu));
    }

    [Fact]
    public void HoverSampleIsTheNearestWithinASecondAndNoneBeyond()
    {
        var points = new[] { Point(0, 60), Point(3, 90) };
        // 2.4 s is 0.6 s from the 3 s point and 2.4 s from the 0 s point, so the later point wins.
        // 0.9 s picks the first point. 1.5 s is more than a second from both, so nothing is
        // returned.
        Assert.Equal(90, GameAssistantPresentation.SampleAt(points, T0.AddSeconds(2.4))?.Fps);
        Assert.Equal(60, GameAssistantPresentation.SampleAt(points, T0.AddSeconds(0.9))?.Fps);
        Assert.Null(GameAssistantPresentation.SampleAt(points, T0.AddSeconds(1.5)));
    }

    [Fact]
    public void AnOlderReportKeepsOnlyTheSelectedStreamsFrameRate()
    {
        var selected = new PerformanceStreamId(new ProcessInstanceIdentity(40, 1), 7);
        var other = new PerformanceStreamId(new ProcessInstanceIdentity(41, 1), 7);
        var points = new[] { Point(0, 60) with { FrameStream = selected }, Point(1, 144) with { FrameStream = other }, Point(2, 30) };
        // The point from the other stream loses its frame rate but keeps its time and CPU reading.
        // The point with no stream set keeps its 30.
        Assert.Equal([60, null, 30], GameAssistantPresentation.TimelineForStream(points, selected).Select(p => p.Fps));
        Assert.Equal(10, GameAssistantPresentation.TimelineForStream(points, selected)[1].CpuPercent);
    }

    [Fact]
    public void ReadingsAndSizesPrintWithUnitsAndADashWhenUnknown()
    {
        // Precision depends on magnitude: 37.49 keeps one decimal as 37.5, while 3600.6 rounds to
        // a whole 3601. The suffix is appended as given, including its leading space.
        Assert.Equal("37.5%", GameAssistantPresentation.Number(37.49, "%"));
        Assert.Equal("3601 MHz", GameAssistantPresentation.Number(3600.6, " MHz"));
        Assert.Equal("—", GameAssistantPresentation.Number(double.PositiveInfinity));
        Assert.Equal("—", GameAssistantPresentation.Number(null));
        // 1,610,612,736 is 1.5 × 1024³, so sizes step by 1024. A value under 1024 stays in bytes,
        // and a negative size prints as a dash.
        Assert.Equal("1.5 GB", GameAssistantPresentation.Bytes(1_610_612_736));
        Assert.Equal("512 B", GameAssistantPresentation.Bytes(512));
        Assert.Equal("—", GameAssistantPresentation.Bytes(-1));
        Assert.Equal("144 Hz", GameAssistantPresentation.CompactValue("2560 × 1440, 144 Hz, 方向 0, 32 bit"));
        // A known state with a detail after the colon is localised with the detail in brackets. An
        // unknown state passes through unchanged.
        Assert.Equal("应用失败（Win32Exception）", GameAssistantPresentation.OptimizationState("ApplyFailed:Win32Exception"));
        Assert.Equal("SomethingNew", GameAssistantPresentation.OptimizationState("SomethingNew"));
    }

    [Fact]
    public void TimesPrintAsDurationsAndAges()
    {
        // Hours are not folded into days, and a negative span clamps to zero.
        Assert.Equal("26:00:05", Ui.Duration(TimeSpan.FromHours(26) + TimeSpan.FromSeconds(5)));
        Assert.Equal("00:00:00", Ui.Duration(TimeSpan.FromSeconds(-3)));
        // A time 30 seconds ahead still counts as just now. Ages round down to whole minutes,
        // hours or days, and from eight days back the local date is printed instead. A null time
        // gives an empty age but a dash as a stamp.
        Assert.Equal("刚刚", Ui.Ago(T0.AddSeconds(30), T0));
        Assert.Equal("59 分钟前", Ui.Ago(T0.AddMinutes(-59.5), T0));
        Assert.Equal("23 小时前", Ui.Ago(T0.AddHours(-23.9), T0));
        Assert.Equal("6 天前", Ui.Ago(T0.AddDays(-6.5), T0));
        Assert.Equal(T0.AddDays(-8).ToLocalTime().ToString("yyyy-MM-dd"), Ui.Ago(T0.AddDays(-8), T0));
        Assert.Equal("", Ui.Ago(null, T0));
        Assert.Equal("—", Ui.Stamp(null));
    }
}
