/*
 * Draws a hoverable chart with one stacked row per visible metric (CPU, GPU, RAM, FPS) over a
 * single shared time axis, and a tooltip for the instant under the mouse. Update supplies the
 * timeline, SetVisible picks the rows, and mouse events feed MovePointer, which redraws and may
 * start ReadHover. When a history reader is set, tooltip values come only from samples that
 * ReadHover fetched for a ±30 s window around the pointer time. Without a reader, they come from
 * the plotted points. OnRender recomputes HoveredPoint, HoverText and HoverBounds on every frame.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using DorroTia.Client.Contracts;
using DorroTia.Client.Core;
using DorroTia.Client.Visual;

namespace DorroTia.Client.Shell.Pages;

/// <summary>CPU/GPU/内存/FPS 共用横轴，不假装不同量纲会自动对齐。</summary>
internal sealed class PerformanceCurve : FrameworkElement
{
    /// <summary>
    /// Starts with every metric shown. The fixed row order comes from OnRender, not from this set.
    /// </summary>
    private readonly HashSet<MonitoringMetric> visible = [.. Enum.GetValues<MonitoringMetric>()];
    private IReadOnlyList<PerformanceTimelinePoint> points = [];
    private IReadOnlyList<GpuTelemetry> devices = [];
    private Point? pointer;
    private object? historyScope;
    private Func<DateTimeOffset, Task<IReadOnlyList<PerformanceTimelinePoint>>>? historyReader;
    private IReadOnlyList<PerformanceTimelinePoint>? hoverSamples;
    private DateTimeOffset? hoverFrom, hoverUntil;
    private bool hoverLoading;
    /// <summary>
    /// Bumped whenever the history source changes, so a read that finishes after the change can
    /// tell its result is stale.
    /// </summary>
    private int hoverRevision;
    internal PerformanceTimelinePoint? HoveredPoint { get; private set; }
    internal string HoverText { get; private set; } = "";
    internal Rect HoverBounds { get; private set; }

    public PerformanceCurve()
    {
        Height = 250;
        Margin = new Thickness(0, 6, 0, 6);
    }

    internal void SetHistoryReader(
        object scope, Func<DateTimeOffset, Task<IReadOnlyList<PerformanceTimelinePoint>>>? reader)
    {
        // Reference equality means passing the same scope again keeps the cached hover window. A
        // new scope drops the cache and invalidates any read in flight.
        if (ReferenceEquals(scope, historyScope)) return;
        historyScope = scope;
        historyReader = reader;
        hoverSamples = null;
        hoverFrom = hoverUntil = null;
        hoverRevision++;
        InvalidateVisual();
    }

    /// <summary>
    /// Maps the pointer's X to a time on the plotted range, or returns null when it is outside the
    /// plot strip (x 55 to width−10). For example, with width 465 the usable width is 400, so x=255
    /// lands halfway between the first and last sample.
    /// </summary>
    private DateTimeOffset? PointerTime()
    {
        if (pointer is not { } position || points.Count == 0
            || ActualWidth <= 65 || position.X < 55 || position.X > ActualWidth - 10) return null;
        DateTimeOffset firstAt = points.Min(p => p.At), lastAt = points.Max(p => p.At);
        return firstAt.AddMilliseconds((lastAt - firstAt).TotalMilliseconds
            * (position.X - 55) / (ActualWidth - 65));
    }

    /// <summary>
    /// Runs as async void with at most one read in flight, guarded by hoverLoading. It skips the
    /// read while the pointer time stays inside the cached window.
    /// </summary>
    private async void ReadHover()
    {
        if (hoverLoading || historyReader is null || PointerTime() is not { } at) return;
        // If no window is cached yet, hoverFrom and hoverUntil are null, the lifted comparisons
        // are false, and the read proceeds.
        if (at >= hoverFrom && at <= hoverUntil) return;
        hoverLoading = true;
        int revision = hoverRevision;
        try
        {
            IReadOnlyList<PerformanceTimelinePoint>? samples;
            // Only I/O, invalid-operation, cancellation and access errors are caught. They are
            // stored as a null sample list, but the window is still set below.
            try { samples = await historyReader(at); }
            catch (Exception exception) when (exception is IOException or InvalidOperationException
                or OperationCanceledException or UnauthorizedAccessException) { samples = null; }
            // The scope changed while awaiting, so the result belongs to the old reader and is
            // discarded.
            if (revision != hoverRevision) return;
            hoverSamples = samples;
            hoverFrom = at.AddSeconds(-30);
            hoverUntil = at.AddSeconds(30);
        }
        finally
        {
            hoverLoading = false;
            InvalidateVisual();
            // The pointer may have moved while the read was pending. If it is now outside the
            // fetched window, or the scope changed, another read starts at once.
            if (PointerTime() is { } current && (revision != hoverRevision || current < hoverFrom || current > hoverUntil))
                ReadHover();
        }
    }

    public void Update(
        IReadOnlyList<PerformanceTimelinePoint> values, IReadOnlyList<GpuTelemetry>? gpus = null)
    {
        IReadOnlyList<GpuTelemetry> inventory = gpus ?? [];
        // Reference equality skips a redraw when the caller passes the same list instances again.
        // A null gpus is treated as a fresh empty list, so the comparison fails and the chart
        // redraws.
        if (ReferenceEquals(points, values) && ReferenceEquals(devices, inventory)) return;
        points = values;
        devices = inventory;
        InvalidateVisual();
    }

    public void SetVisible(MonitoringMetric metric, bool show)
    {
        if (show) visible.Add(metric); else visible.Remove(metric);
        InvalidateVisual();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        MovePointer(e.GetPosition(this));
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        MovePointer(null);
    }

    /// <summary>
    /// Also called from outside, so the hover state can be driven without real mouse events.
    /// </summary>
    internal void MovePointer(Point? position)
    {
        pointer = position;
        InvalidateVisual();
        if (position is not null) ReadHover();
        // After a failed read (null samples with a window set), leaving the chart clears the
        // window, so re-entering at the same time triggers a new read. A successful cache is kept.
        if (position is null && hoverSamples is null) hoverFrom = hoverUntil = null;
        if (position is null)
        {
            HoveredPoint = null;
            HoverText = "";
            HoverBounds = Rect.Empty;
        }
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        HoveredPoint = null;
        HoverText = "";
        HoverBounds = Rect.Empty;
        double w = ActualWidth, h = ActualHeight;
        // The bottom 20 px are reserved for the first and last timestamps, and the rest is split
        // evenly among the visible rows.
        if (w < 100 || h < 1) return;
        dc.DrawRectangle(Palette.Panel, null, new Rect(0, 0, w, h));
        if (visible.Count == 0)
        {
            Label(dc, "请选择曲线", 8, 8, Palette.InkSoft);
            return;
        }
        MonitoringMetric[] rows = [.. new[]
        {
            MonitoringMetric.Cpu, MonitoringMetric.Gpu, MonitoringMetric.Ram, MonitoringMetric.Fps,
        }.Where(visible.Contains)];
        double rowHeight = (h - 20) / rows.Length;
        DateTimeOffset first = points.Count > 0 ? points.Min(x => x.At) : DateTimeOffset.MinValue;
        DateTimeOffset last = points.Count > 0 ? points.Max(x => x.At) : first;
        // Clamped to 1 ms so a single sample, or equal timestamps, does not divide by zero when
        // positioning points.
        double span = Math.Max(1, (last - first).TotalMilliseconds);
        PerformanceTimelinePoint? latest = points.LastOrDefault();
        // The value under each row label follows the pointer. With a reader it is shown only once
        // the fetched window covers the pointer time, and otherwise shows "-".
        if (PointerTime() is { } sampleAt)
        {
            latest = historyReader is null ? GameAssistantPresentation.SampleAt(points, sampleAt)
                : hoverSamples is not null && sampleAt >= hoverFrom && sampleAt <= hoverUntil
                    ? GameAssistantPresentation.SampleAt(hoverSamples, sampleAt) : null;
        }
        for (int row = 0; row < rows.Length; row++)
        {
            MonitoringMetric metric = rows[row];
            double top = row * rowHeight + 4, bottom = (row + 1) * rowHeight - 7;
            var segments = GameAssistantPresentation.Segments(points, metric);
            // FPS is scaled to its largest value rounded up to a multiple of 30 (max 95 → 120; no
            // data → 1), while the other metrics use a fixed 0–100 percent scale.
            double maximum = metric == MonitoringMetric.Fps
                ? Math.Max(1, Math.Ceiling((segments.SelectMany(x => x).Select(x => x.Value).DefaultIfEmpty(0).Max()) / 30) * 30)
                : 100;
            Label(dc, GameMonitoringView.MetricLabel(metric), 4, top, Palette.Ink);
            double? current = latest is null ? null
                : GameAssistantPresentation.Value(latest, metric);
            Label(dc, CurrentValue(current, metric), 4, top + 14, Palette.InkSoft);
            dc.DrawLine(new Pen(Palette.Line, 1), new Point(55, bottom), new Point(w - 8, bottom));
            var pen = new Pen(metric is MonitoringMetric.Fps or MonitoringMetric.Gpu
                ? Palette.Accent : Palette.InkSoft, 1.5);
            // Each segment is drawn separately so gaps stay unconnected. A segment's first sample,
            // or a lone sample, is drawn as a small dot.
            foreach (var segment in segments)
            {
                Point? previous = null;
                foreach (var (at, value) in segment)
                {
                    Point item = new(55 + (at - first).TotalMilliseconds / span * (w - 65),
                        bottom - Math.Clamp(value / maximum, 0, 1) * (bottom - top));
                    if (previous is { } start) dc.DrawLine(pen, start, item);
                    else dc.DrawEllipse(pen.Brush, null, item, 1.5, 1.5);
                    previous = item;
                }
            }
        }
        if (points.Count > 0)
        {
            Label(dc, Ui.Clock(first), 55, h - 18, Palette.InkSoft);
            Label(dc, Ui.Clock(last), Math.Max(125, w - 70), h - 18, Palette.InkSoft);
        }
        if (pointer is { } p && points.Count > 0
            && p.X >= 55 && p.X <= w - 10 && p.Y >= 0 && p.Y < h - 20)
        {
            double ratio = (p.X - 55) / (w - 65);
            DateTimeOffset cursor = first.AddMilliseconds((last - first).TotalMilliseconds * ratio);
            IReadOnlyList<PerformanceTimelinePoint> source = points;
            if (historyReader is not null)
            {
                // While the window is missing or loading, or after a failed read, only a status
                // label is drawn and no tooltip is shown. The failure text appears only when a
                // window exists and nothing is loading.
                if (hoverSamples is null || !(cursor >= hoverFrom && cursor <= hoverUntil))
                {
                    Label(dc, hoverFrom is not null && !hoverLoading ? "该秒读取失败，移出后重试" : "正在读取该秒…", 62, 8, Palette.InkSoft);
                    return;
                }
                source = hoverSamples;
            }
            // HoveredPoint, HoverText and HoverBounds are filled only after a sample is found, so
            // they stay empty in every early-return case.
            var nearest = GameAssistantPresentation.SampleAt(source, cursor);
            if (nearest is null) { Label(dc, "该秒无数据", 62, 8, Palette.InkSoft); return; }
            HoveredPoint = nearest;
            double x = p.X;
            dc.DrawLine(new Pen(Palette.InkFaint, 1) { DashStyle = DashStyles.Dash },
                new Point(x, 0), new Point(x, h - 20));
            List<string> details = [nearest.At.ToLocalTime().ToString("HH:mm:ss")];
            for (int row = 0; row < rows.Length; row++)
            {
                MonitoringMetric metric = rows[row];
                double? value = GameAssistantPresentation.Value(nearest, metric);
                string text = CurrentValue(value, metric);
                // Temperature, clock and memory are added only when they are finite or
                // non-negative, and a rejected value adds nothing rather than a placeholder.
                if (metric == MonitoringMetric.Gpu && nearest.GpuTemperatureCelsius is { } temperature
                    && double.IsFinite(temperature))
                    text += " · " + GameAssistantPresentation.Number(temperature, " °C");
                if (metric == MonitoringMetric.Cpu && nearest.CpuClockMhz is { } clock
                    && double.IsFinite(clock))
                    text += " · " + GameAssistantPresentation.Number(clock, " MHz");
                if (metric == MonitoringMetric.Ram && nearest.MemoryUsedBytes is { } bytes
                    && bytes >= 0)
                    text += " · " + GameAssistantPresentation.Bytes(nearest.MemoryUsedBytes);
                details.Add((metric is MonitoringMetric.Cpu ? "CPU" : metric is MonitoringMetric.Gpu ? "GPU" : metric is MonitoringMetric.Ram ? "RAM" : "FPS") + "  " + text);
                // Values that are missing, non-finite or negative still get a tooltip line, but no
                // marker on the curve.
                if (value is not { } y || !double.IsFinite(y) || y < 0) continue;
                double top = row * rowHeight + 4, bottom = (row + 1) * rowHeight - 7;
                // Recomputes the same FPS scale as the row drawing, so the marker sits on the
                // plotted line.
                double maximum = metric == MonitoringMetric.Fps
                    ? Math.Max(1, Math.Ceiling(GameAssistantPresentation.Segments(points, metric)
                        .SelectMany(segment => segment).Select(sample => sample.Value).DefaultIfEmpty(0).Max() / 30) * 30)
                    : 100;
                double yy = bottom - Math.Clamp(y / maximum, 0, 1) * (bottom - top);
                dc.DrawEllipse(Palette.Panel, new Pen(Palette.Accent, 1.5), new Point(x, yy), 3, 3);
            }
            // The device line appears only when more than one GPU is listed or the timeline mixes
            // GPU ids. It falls back to the raw id when no device name matches.
            if (visible.Contains(MonitoringMetric.Gpu) && nearest.GpuId is { } gpuId
                && (devices.Count > 1 || points.Any(p => p.GpuId is { } id && id != gpuId)))
                details.Add("设备  " + (devices.FirstOrDefault(g => g.Id == gpuId)?.Name ?? gpuId));
            HoverText = string.Join("\n", details);
            double boxWidth = Math.Min(248, w - 16), boxHeight = 16 + details.Count * 21;
            double boxLeft = x + 12 + boxWidth <= w - 8 ? x + 12 : x - boxWidth - 12;
            double boxTop = Math.Clamp(p.Y - 18, 4, Math.Max(4, h - boxHeight - 22));
            HoverBounds = new Rect(Math.Clamp(boxLeft, 8, Math.Max(8, w - boxWidth - 8)), boxTop, boxWidth, boxHeight);
            dc.DrawRoundedRectangle(Palette.Panel, new Pen(Palette.LineStrong, 1),
                HoverBounds, 5, 5);
            for (int i = 0; i < details.Count; i++)
                Label(dc, details[i], HoverBounds.Left + 10, HoverBounds.Top + 8 + i * 21,
                    i == 0 ? Palette.InkSoft : Palette.Ink, 11, boxWidth - 20);
        }
    }

    /// <summary>
    /// Missing, negative or non-finite values show as "-". FPS has no unit and the other metrics
    /// get a percent sign.
    /// </summary>
    private static string CurrentValue(double? value, MonitoringMetric metric) => value is null
        || value < 0 || !double.IsFinite(value.Value) ? "-"
        : GameAssistantPresentation.Number(value, metric == MonitoringMetric.Fps ? "" : "%");

    private void Label(DrawingContext dc, string text, double x, double y, Brush brush, double size = 10, double maxWidth = double.PositiveInfinity)
    {
        var formatted = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(Visual.Type.Text, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal), size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        // A finite width limits the text to one line, trimmed with an ellipsis. The default
        // infinite width draws the text unconstrained.
        if (double.IsFinite(maxWidth))
        {
            formatted.MaxTextWidth = maxWidth;
            formatted.MaxLineCount = 1;
            formatted.Trimming = TextTrimming.CharacterEllipsis;
        }
        dc.DrawText(formatted, new Point(x, y));
    }
}
