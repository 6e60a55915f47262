/*
 * Shows game performance in a WPF control, either as live monitoring status or as a read-only
 * recorded report, and is redrawn only when an outside caller invokes Update. Update decides
 * whether anything changed, then rewrites the header texts, FPS summary, chart, dial, GPU combo
 * box, per-report breakdown cards and alert cards. Process and data-detail content is built by
 * closures that each Update replaces and that run only while their expander is open. The last
 * status, the last report and a per-report GPU choice are cached so a combo-box change can redraw
 * a report locally, while for live data the choice goes out through GpuSelected.
 */
using DorroTia.Client.Contracts;
using DorroTia.Client.Core;
using DorroTia.Client.Visual;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace DorroTia.Client.Shell.Pages;

/// <summary>游戏性能监测页：实时读数在前，历史报告摘要作为补充。</summary>
public sealed class GameMonitoringView : UserControl
{
    /// <summary>
    /// Combo-box entry whose ToString returns Name, so the combo box shows the name; a null Id is
    /// the automatic entry. Record equality over Id and Name lets Update compare item lists with
    /// SequenceEqual.
    /// </summary>
    private sealed record GpuChoice(string? Id, string Name)
    {
        public override string ToString() => Name;
    }

    private readonly StackPanel processes = new();
    private readonly StackPanel alerts = new();
    private readonly PerformanceDial dial = new() { Margin = new(0, 10, 0, 16) };
    private readonly TextBlock systemTitle = Ui.Text("系统实时状态", "T.Strong");
    private readonly TextBlock systemState = Ui.Text("等待系统采样", "T.Small", muted: true);
    private readonly TextBlock summary = Ui.Text("尚无录制数据", "T.Body", muted: true);
    private readonly TextBlock frameDetails = Ui.Text("", "T.Small", muted: true);
    private readonly TextBlock provenance = Ui.Text("", "T.Small", muted: true);
    private readonly ComboBox gpus = new() { MinWidth = 150, MaxWidth = 460, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly PerformanceCurve chart = new() { Height = 250 };
    private readonly StackPanel gameDetails = new();
    private readonly Border systemPanel;
    private readonly Border alertsPanel;
    private readonly TextBlock selectionHint = Ui.Text("", "T.Small", muted: true);
    private readonly StackPanel technical = new();
    private readonly StackPanel breakdown;
    /// <summary>
    /// Holds ignored alert ids per scope. Update selects the scope from the report's recording id
    /// or from the live sessions' recording ids, so a dismissal lasts across redraws of that same
    /// scope.
    /// </summary>
    private readonly Core.SessionCountReminderDismissals dismissals = new();
    private readonly Expander processDisclosure;
    private readonly Expander technicalDisclosure;
    /// <summary>
    /// Rebuilt on every rendered Update so it captures that call's hardware and report; null before
    /// the first Update and after ReleaseData, in which case expanding the section does nothing.
    /// </summary>
    private Action? refreshProcesses;
    private Action? refreshTechnical;
    /// <summary>
    /// rendered, renderedGpuId and renderedMessage record what was last drawn; Update returns early
    /// when the inputs match them.
    /// </summary>
    private bool rendered;
    private string? renderedGpuId;
    private string? renderedMessage;
    /// <summary>
    /// True while Update runs, so the SelectionChanged events caused by Update's own ItemsSource
    /// and SelectedItem changes are ignored rather than treated as user choices.
    /// </summary>
    private bool updating;
    /// <summary>
    /// Cached inputs of the last Update, reused when the user picks a GPU while a report is shown.
    /// </summary>
    private GameMonitoringStatus lastStatus = GameMonitoringStatus.Off;
    private GameMonitoringReport? lastReport;
    /// <summary>
    /// GPU chosen for the current report, seeded from the report's LastGpuId only when reportScope
    /// (the recording id) changes.
    /// </summary>
    private string? reportGpuId;
    private Guid? reportScope;

    /// <summary>用户选择所采集的显卡。</summary>
    public event Action<string?>? GpuSelected;

    /// <summary>按需读取历史报告的时间线。</summary>
    public Func<Guid, DateTimeOffset, DateTimeOffset, long?, Task<IReadOnlyList<PerformanceTimelinePoint>?>>? TimelineReader { get; set; }

    /// <summary>系统策略要求暂停装饰动效时，同步暂停表盘的动效。</summary>
    public bool ReduceMotion { get => dial.ReduceMotion; set => dial.ReduceMotion = value; }

    /// <summary>构造一个没有后台轮询、由外部驱动刷新的监测页。</summary>
    public GameMonitoringView()
    {
        gpus.ToolTip = "选择监测的显卡";
        gpus.Margin = new(0, 10, 0, 0);

        StackPanel metrics = new();
        DockPanel selectedMetricHeader = new();
        WrapPanel metricToggles = new() { HorizontalAlignment = HorizontalAlignment.Right };
        // Each iteration declares its own shown flag, so every toggle button tracks and flips only
        // its own metric's curve visibility.
        foreach (MonitoringMetric metric in new[] { MonitoringMetric.Cpu, MonitoringMetric.Gpu, MonitoringMetric.Ram, MonitoringMetric.Fps })
        {
            bool shown = true;
            Button toggle = new() { Content = MetricLabel(metric), Style = (Style)Application.Current.FindResource("B.Primary"), MinHeight = 28, Padding = new(10, 3, 10, 3), Margin = new(4, 0, 0, 0) };
            // Updates the automation help text to match shown, so screen readers get the current
            // state and the action a press will take.
            void ApplyToggle() => AutomationProperties.SetHelpText(toggle, shown ? "曲线已显示；按下隐藏" : "曲线已隐藏；按下显示");
            ApplyToggle();
            toggle.Click += (_, _) => {
                shown = !shown; chart.SetVisible(metric, shown);
                // The style switches between B.Primary and B.Quiet to show whether the curve is
                // on.
                toggle.Style = (Style)Application.Current.FindResource(shown ? "B.Primary" : "B.Quiet");
                ApplyToggle();
            };
            metricToggles.Children.Add(toggle);
        }
        // The toggles are docked right and added before the title because, by default, the
        // DockPanel's last child fills the remaining width, so the title takes the left side.
        DockPanel.SetDock(metricToggles, Dock.Right);
        selectedMetricHeader.Children.Add(metricToggles);
        selectedMetricHeader.Children.Add(Ui.Text("性能统计", "T.Strong"));
        metrics.Children.Add(selectedMetricHeader);

        metrics.Children.Add(gpus);
        metrics.Children.Add(chart);
        systemPanel = Card(metrics);

        // The game details sit inside the metrics card below the chart; Update shows them only
        // when the selected statistics have valid intervals.
        StackPanel details = gameDetails;
        details.Children.Add(Ui.Rule(new Thickness(0, 12, 0, 0)));
        provenance.Margin = new(0, 10, 0, 0); details.Children.Add(provenance);
        summary.Margin = new(0, 12, 0, 6); details.Children.Add(summary);
        details.Children.Add(frameDetails);
        details.Children.Add(selectionHint);
        metrics.Children.Add(details);

        StackPanel root = new();
        WrapPanel systemHeader = new();
        systemState.Margin = new(16, 0, 0, 0);
        systemHeader.Children.Add(systemTitle);
        systemHeader.Children.Add(systemState);
        root.Children.Add(systemHeader);
        root.Children.Add(dial);
        root.Children.Add(systemPanel);
        // breakdown is assigned inline so the readonly field is set in the constructor; it stays
        // empty and collapsed until a report is shown.
        root.Children.Add(breakdown = new() { Margin = new(0, 12, 0, 0) });
        alertsPanel = Panel("提醒", alerts);
        alertsPanel.Margin = new(0, 12, 0, 0);
        root.Children.Add(alertsPanel);
        processDisclosure = new Expander { Header = "进程占用", Content = processes, IsExpanded = false, Margin = new(0, 14, 0, 0) };
        technicalDisclosure = new Expander { Header = "数据详情", Content = technical, IsExpanded = false, Margin = new(0, 10, 0, 0) };
        // Expander content is built lazily: opening a section runs the closure stored by the
        // latest Update.
        processDisclosure.Expanded += (_, _) => refreshProcesses?.Invoke();
        technicalDisclosure.Expanded += (_, _) => refreshTechnical?.Invoke();
        root.Children.Add(processDisclosure);
        root.Children.Add(technicalDisclosure);
        Content = root;
        // With a report, the choice is stored as reportGpuId and the view redraws itself from
        // cached data (Update then uses reportGpuId, not the argument). For live data the owner is
        // notified and is expected to call Update. The updating guard skips events raised by
        // Update itself.
        gpus.SelectionChanged += (_, _) => {
            if (!updating && gpus.SelectedItem is GpuChoice choice) {
                if (lastReport is not null) { reportGpuId = choice.Id; Update(lastStatus, lastReport, choice.Id); }
                else GpuSelected?.Invoke(choice.Id);
            }
        };
    }

    private static Border Card(UIElement body) => new() {
        Background = Palette.Panel, BorderBrush = Palette.Line, BorderThickness = new(1), Padding = new(16), Child = body
    };

    /// <summary>
    /// Card with a bold title above the given body, aligned to the top; used for the alerts
    /// section.
    /// </summary>
    private static Border Panel(string title, StackPanel body)
    {
        StackPanel content = new();
        content.Children.Add(Ui.Text(title, "T.Strong", margin: new(0, 0, 0, 12)));
        content.Children.Add(body);
        return new() {
            Background = Palette.Panel, BorderBrush = Palette.Line, BorderThickness = new(1), VerticalAlignment = VerticalAlignment.Top, Padding = new(12), Child = content
        };
    }

    /// <summary>
    /// Any metric other than Fps, Cpu or Gpu is labelled as RAM.
    /// </summary>
    internal static string MetricLabel(MonitoringMetric metric) => metric switch { MonitoringMetric.Fps => "FPS", MonitoringMetric.Cpu => "CPU %", MonitoringMetric.Gpu => "GPU %", _ => "RAM %" };

    /// <summary>
    /// Error codes take priority, in this order: the exact package-missing code, the start-failure
    /// prefix, the interruption codes, hardware unavailable, then any other error. Without an
    /// error, a non-blank message wins, then disabled, then no sessions. Example: no error,
    /// enabled, two sessions, one with ValidIntervals 5 gives "正在记录 2 个游戏"; if neither had
    /// intervals or streams, "检测到 2 个游戏，等待数据".
    /// </summary>
    internal static string LiveState(GameMonitoringStatus status, string? message = null) => status.Error switch {
        "PresentMonUnavailable:PackageMissing" => "缺少采集组件，暂无帧率",
        not null when status.Error.StartsWith("PresentMonStartFailed:", StringComparison.Ordinal) => "帧率采集没有启动，详见数据详情",
        not null when status.Error.StartsWith("PresentMonTailCoverageNotEstablished:", StringComparison.Ordinal) || status.Error.StartsWith("PresentMonInvalidCsv", StringComparison.Ordinal) || status.Error is "PresentMonInvalidHeader" or "PresentMonCleanupNotEstablished" => "帧率采集中断，读数可能已过期",
        "HARDWARE_UNAVAILABLE" => "硬件读数不可用",
        not null => "监测状态未确认，读数可能已过期",
        _ when !string.IsNullOrWhiteSpace(message) => message,
        _ when !status.Enabled => "性能记录未开启",
        _ when status.Sessions.Count == 0 => "等待游戏运行",
        _ when !status.Sessions.Any(x => x.Statistics is { ValidIntervals: > 0 } || x.Streams.Count > 0) => $"检测到 {status.Sessions.Count} 个游戏，等待数据",
        _ => $"正在记录 {status.Sessions.Count} 个游戏"
    };

    /// <summary>离开页面前释放已保存的数据引用。</summary>
    public void ReleaseData()
    {
        lastReport = null;
        lastStatus = GameMonitoringStatus.Off;
        // Clearing the closures means opening an expander after release shows nothing until the
        // next Update.
        refreshProcesses = refreshTechnical = null;
        processes.Children.Clear(); technical.Children.Clear(); alerts.Children.Clear(); breakdown.Children.Clear();
        chart.SetHistoryReader(null!, null);
        chart.Update(Array.Empty<PerformanceTimelinePoint>());
        gpus.ItemsSource = null;
        chart.MovePointer(null);
        // Forces the next Update to draw in full even if it receives the same status reference.
        // reportScope and reportGpuId are kept, so reopening the same recording keeps the user's
        // GPU choice.
        rendered = false;
    }

    /// <summary>
    /// 刷新实时状态或只读报告。报告存在时使用该报告自己的显卡选择。
    /// </summary>
    public void Update(GameMonitoringStatus status, GameMonitoringReport? report, string? gpuId, string? monitoringMessage = null)
    {
        // Set before any control changes, and cleared in finally, so the combo-box handler ignores
        // every programmatic selection change even if drawing throws.
        updating = true;
        try
        {
            if (report is not null)
            {
                Guid scope = report.Performance.RecordingId;
                // A different recording resets the GPU choice to the one saved with that report;
                // redraws of the same recording keep the user's later choice.
                if (reportScope != scope) { reportScope = report.Performance.RecordingId; reportGpuId = report.LastGpuId; }
            }
            GameMonitoringStatus previousStatus = lastStatus;
            GameMonitoringReport? previousReport = lastReport;
            lastStatus = status; lastReport = report;
            // In report mode the gpuId argument is replaced by the report's own choice.
            if (report is not null) gpuId = reportGpuId;
            // For a report, only the report reference matters. For live data, there must be no
            // previous report, the same status instance and the same message. Example: calling
            // Update(statusA, null, "g1") twice returns early the second time, but returns early
            // with "g2" only if that was the last drawn id.
            bool same = report is not null ? ReferenceEquals(report, previousReport) : previousReport is null && ReferenceEquals(status, previousStatus) && renderedMessage == monitoringMessage;
            if (rendered && same && renderedGpuId == gpuId) return;
            rendered = true;
            renderedGpuId = gpuId;
            renderedMessage = monitoringMessage;
            // Stream selection, statistics and FPS curves come from a session only when exactly
            // one live session exists.
            GameMonitoringSession? liveSession = status.Sessions.Count == 1 ? status.Sessions[0] : null;
            // Live scope ids are sorted before joining with '|', so session order does not change
            // the scope or lose dismissals.
            dismissals.SelectScope(report?.Performance.RecordingId.ToString() ?? string.Join('|', status.Sessions.Select(x => x.RecordingId).Order()));
            PerformanceStreamId? selectedStream = report is not null ? report.Performance.SelectedStream : liveSession?.SelectedStream;
            PerformanceStreamId[] choices = (report?.Performance.Streams.Select(x => x.Stream).ToArray()
                ?? liveSession?.Streams.ToArray()) ?? [];
            FrameStatistics? statistics = report is not null ? report.Performance.SelectedStatistics : liveSession?.Statistics;
            // Zero valid intervals counts the same as missing statistics: the smaller placeholder
            // text at size 15 instead of the 26-point average.
            summary.Text = statistics is null || statistics.ValidIntervals == 0 ? "暂无选定时段的有效帧率样本" : "平均 FPS " + Display(statistics.AverageFps);
            summary.FontSize = statistics is null || statistics.ValidIntervals == 0 ? 15 : 26;
            // When live recording is off, this text replaces the summary whatever statistics
            // exist; the font size chosen above is kept.
            if (report is null && !status.Enabled) summary.Text = "开启性能记录后，随游戏采集帧率";
            // The 1% and 0.1% lows pass null, and so show "—", when the statistics flag that no
            // such sample exists.
            frameDetails.Text = statistics is null ? "" : $"1% Low {Display(statistics.Has1PercentSample ? statistics.Low1AverageFps : null)} · 0.1% Low {Display(statistics.Has01PercentSample ? statistics.Low01AverageFps : null)}\n帧时间 P99 {Display(statistics.P99FrameTimeMs, " ms")}";
            provenance.Text = report is null ? LiveState(status, monitoringMessage) : $"{Ui.Stamp(report.StartedAt)} — {Ui.Stamp(report.EndedAt)} · {EndReason(report.Performance.EndReason)}";
            provenance.ToolTip = null;
            // Ordered checks: several live games first, then reports with or without a recorded
            // selection, then the live session's selection reason, and finally whether any stream
            // is selected.
            selectionHint.Text = report is null && status.Sessions.Count > 1 ? "多个游戏的性能分别记录，可查看各自报告。"
                : report?.Performance.RecordedSelection is not null ? "统计与曲线均跟随录制时的实际选择；同时呈现的其他流未合计。"
                : report is not null ? "旧报告保留原有流统计，未重建当时的选流过程。"
                : liveSession?.SelectionReason == "RandomConcurrent" ? "并行画面无法区分，已随机选定一条并保持；不表示识别了主窗口。"
                : liveSession?.SelectionReason == "SingleSuccessor" ? "原流停止，已接续同一来源上的唯一新流。"
                : selectedStream is not null ? "自动使用当前流，持续输出期间保持选择。" : "等待活跃呈现流。";
            selectionHint.Visibility = selectionHint.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            // For live data or reports with a recorded selection, every point is kept but FPS is
            // cleared where the point has no FrameSelectionId; older reports are filtered through
            // TimelineForStream for the selected stream. Also used for history loaded later.
            IReadOnlyList<PerformanceTimelinePoint> ForSelection(IReadOnlyList<PerformanceTimelinePoint> points) => report is null || report.Performance.RecordedSelection is not null
                ? points.Select(point => point.FrameSelectionId is null ? point with { Fps = null } : point).ToArray()
                : GameAssistantPresentation.TimelineForStream(points, selectedStream);
            IReadOnlyList<PerformanceTimelinePoint> chartTimeline = ForSelection(report?.Timeline ?? status.Timeline);
            // With zero or several live sessions, FPS is removed from the chart because no single
            // session's frame rate applies; hardware curves stay.
            if (report is null && status.Sessions.Count != 1) chartTimeline = chartTimeline.Select(point => point with { Fps = null }).ToArray();
            HardwareTelemetry? hardware = report is null ? status.Hardware : report.LastHardware;
            systemTitle.Text = report is null ? "系统实时状态" : "录制期间的系统状态";
            // Example: live hardware sampled at some time gives "采样 " plus the clock text; a
            // report without hardware gives "报告无硬件读数".
            systemState.Text = hardware is null ? report is null ? "等待系统采样" : "报告无硬件读数" : (report is null ? "采样 " : "报告末次采样 ") + Ui.Clock(hardware.At);
            if (report is null && status.Error == "HARDWARE_UNAVAILABLE") systemState.Text = "硬件读数暂不可用";
            else if (report is null && status.Error is null && !string.IsNullOrWhiteSpace(monitoringMessage)) systemState.Text = "采样连接未确认" + (hardware is null ? "" : " · 上次 " + Ui.Clock(hardware.At));
            // The automatic entry is always first, followed by GPUs from the latest hardware
            // sample with their names, then GPUs from report statistics labelled by id.
            GpuChoice[] gpuChoices = [new(null, "自动选择显卡"), .. hardware?.Gpus.Select(x => new GpuChoice(x.Id, x.Name)) ?? []
                , .. report?.HardwareStatistics?.Gpus.Select(x => new GpuChoice(x.Id, x.Id)) ?? []];
            // DistinctBy keeps the first entry per id, so a named entry beats an id-only one.
            // Example: hardware g1 "X" plus statistics g1 gives [auto, (g1, X)].
            gpuChoices = gpuChoices.DistinctBy(x => x.Id).ToArray();
            // With exactly one real GPU it is selected directly instead of the automatic entry.
            if (gpuId is null && gpuChoices.Length == 2) gpuId = gpuChoices[1].Id;
            // A history reader is given only for reports when TimelineReader is set. It reads from
            // the requested time to the report end, passes TimelineBytes, and applies the same
            // selection filtering so loaded points match the drawn ones.
            chart.SetHistoryReader(report, report is null || TimelineReader is null ? null : async at => {
                IReadOnlyList<PerformanceTimelinePoint>? points = await TimelineReader(report.Performance.RecordingId, at, report.EndedAt, report.TimelineBytes);
                if (points is null) return null;
                return ForSelection(points);
            });
            chart.Update(chartTimeline, hardware?.Gpus);
            gameDetails.Visibility = statistics is { ValidIntervals: > 0 } ? Visibility.Visible : Visibility.Collapsed;
            // ItemsSource is replaced only when the list differs by record equality, so an
            // unchanged list is not rebound on every redraw.
            if (!gpus.Items.Cast<GpuChoice>().SequenceEqual(gpuChoices)) gpus.ItemsSource = gpuChoices;
            // An id missing from the list falls back to item 0, the automatic entry.
            gpus.SelectedItem = gpus.Items.Cast<GpuChoice>().FirstOrDefault(x => x.Id == gpuId) ?? gpus.Items[0];
            // One entry means only the automatic choice, so the box is disabled; it is shown only
            // with at least two real GPUs.
            gpus.IsEnabled = gpuChoices.Length > 1;
            gpus.Visibility = gpuChoices.Length > 2 ? Visibility.Visible : Visibility.Collapsed;
            GpuTelemetry? gpu = SelectedGpu(hardware, gpuId, report is not null);
            (DialReading cpuReading, DialReading gpuReading, DialReading ramReading) = ReadingsForGpu(hardware, gpu, report is not null);
            // The last flag is true only with hardware present, no HARDWARE_UNAVAILABLE error, and
            // either some error present or no monitoring message.
            dial.Update(cpuReading, gpuReading, ramReading, report is not null, hardware is not null && status.Error != "HARDWARE_UNAVAILABLE" && (status.Error is not null || string.IsNullOrWhiteSpace(monitoringMessage)));
            // When on automatic, the breakdown uses the id of the GPU that SelectedGpu resolved,
            // so its statistics match the dial.
            UpdateBreakdown(report, gpuId ?? gpu?.Id, gpu?.Name);
            refreshProcesses = () => {
                processes.Children.Clear();
                processes.Children.Add(Ui.Text(hardware is null ? "没有进程采样" : report is null ? "采样 " + Ui.Clock(hardware.At) : "报告保留末次采样计数", "T.Small", muted: true));
                processes.Children.Add(Ui.Text($"应用 {hardware?.ApplicationCount?.ToString() ?? "—"} · 后台 {hardware?.BackgroundCount?.ToString() ?? "—"}", "T.Small", muted: true));
                processes.ToolTip = "CPU 占用前 20 个进程；应用和后台计数包含全部采样进程。";
                // Processes are listed by CPU percent, highest first; with no hardware only the
                // two summary lines appear.
                foreach (ProcessCpuReading process in hardware?.Processes.OrderByDescending(x => x.CpuPercent) ?? Enumerable.Empty<ProcessCpuReading>())
                    processes.Children.Add(Ui.Text($"{process.Name}  {GameAssistantPresentation.Number(process.CpuPercent, "%")}", "T.Small", muted: true, margin: new(0, 8, 0, 0)));
            };
            // When the section is already open it is refreshed now; otherwise the work waits for
            // the Expanded event.
            if (processDisclosure.IsExpanded) refreshProcesses();
            alerts.Children.Clear();
            // Alerts are listed in reverse of their source order; ids ignored in the current
            // dismissal scope are skipped.
            foreach (GameMonitorAlert alert in (report?.Alerts ?? status.Alerts).Reverse())
            {
                if (dismissals.IsIgnored(alert.Id)) continue;
                string title = alert.Id switch { "ApplicationCount" => "应用较多", "BackgroundCount" => "后台进程较多", _ => alert.Title };
                // The two count alerts get fixed short titles, only the detail text before the
                // first '。', and a dismiss button; the full detail stays in the tooltip.
                bool compact = alert.Id is "ApplicationCount" or "BackgroundCount";
                string text = compact ? alert.Detail.Split('。')[0] : alert.Detail;
                StackPanel card = new() { Margin = new(0, 12, 0, 0) };
                FrameworkElement content = Ui.Message(NoticeTone.Attention, title, text);
                content.ToolTip = Ui.Clock(alert.At) + " · " + alert.Detail;
                card.Children.Add(Ui.Text(alert.At.ToLocalTime().ToString("HH:mm:ss"), "T.Small"));
                card.Children.Add(content);
                if (compact) {
                    Button close = new() {
                        Content = report is null ? "忽略本场提醒" : "收起此提醒", Style = (Style)Application.Current.FindResource("B.Ghost"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new(0, 6, 0, 0)
                    };
                    // Dismissal only collapses this card and updates the panel's visibility; the
                    // ignore also applies to later redraws in the same scope.
                    close.Click += (_, _) => {
                        dismissals.Ignore(alert.Id);
                        card.Visibility = Visibility.Collapsed;
                        UpdateAlertsVisibility();
                    };
                    card.Children.Add(close);
                }
                alerts.Children.Add(card);
            }
            // Rebuilt per Update, capturing that call's GPU, stream, statistics and report for
            // when the data section is open.
            refreshTechnical = () => {
                technical.Children.Clear();
                if (gpu is not null) technical.Children.Add(Ui.Text($"{gpu.Name} · 温度 {Display(gpu.TemperatureCelsius, " °C")} · 频率 {Display(gpu.ClockMhz, " MHz")} · 显存 {DisplayBytes(gpu.DedicatedUsedBytes)} / {DisplayBytes(gpu.DedicatedTotalBytes)}", "T.Small", muted: true));
                if (selectedStream is not null) technical.Children.Add(Ui.Text($"PID {selectedStream.Process.ProcessId} · 创建时间 {selectedStream.Process.CreationTimeUtcTicks} · SwapChain 0x{selectedStream.SwapChain:X}", "T.Small", muted: true));
                technical.Children.Add(Ui.Text("当前来源不含窗口、画面尺寸或前台信息。只有一条活跃流时使用它；当前流持续输出就保持；停止后接续唯一新流；无法区分并行流时随机选定一条并保持。随机选择不表示识别了主窗口。", "T.Small", muted: true));
                PerformanceRecordedSelection? recorded = report?.Performance.RecordedSelection;
                if (recorded is not null) {
                    technical.Children.Add(Ui.Text($"选定时段有效覆盖 {Display(recorded.Statistics.CoveredMilliseconds / 1000.0, " s")}；选择前及其他流的样本仍保留在独立流统计中。", "T.Small", muted: true));
                    Expander selectionDetails = new() { Header = $"实际选流时段（{recorded.Segments.Count} 段）", Margin = new(0, 8, 0, 0) };
                    // Segment rows are built once, on first expand; Content being non-null marks
                    // them as built.
                    selectionDetails.Expanded += (_, _) => {
                        if (selectionDetails.Content is not null) return;
                        StackPanel details = new();
                        foreach (PerformanceSegmentReport span in recorded.Segments)
                            details.Children.Add(Ui.Text($"选择 {span.SelectionId} · {GameAssistantPresentation.StreamName(span.Stream)} · Capture {span.CaptureId}\n来源时间 {span.FirstPresentMs:0.###}–{span.LastPresentMs:0.###} ms · {SelectionReason(span.SelectionReason)} · 有效间隔 {span.Statistics.ValidIntervals} · {span.EndReason}","T.Small", muted: true, margin: new(0, 6, 0, 0)));
                        selectionDetails.Content = details;
                    };
                    technical.Children.Add(selectionDetails);
                }
                // Reports get one lazily filled expander per recorded stream with its own
                // statistics and segments; live data only lists the active stream choices.
                if (report is not null) foreach (PerformanceStreamReport source in report.Performance.Streams)
                    {
                        Expander details = new() { Header = GameAssistantPresentation.StreamName(source.Stream) + " · 独立平均 FPS " + Display(source.Statistics.AverageFps) + " · 覆盖 " + Display(source.Statistics.CoveredMilliseconds / 1000.0, " s"), Margin = new(0, 8, 0, 0) };
                        details.Expanded += (_, _) => {
                            if (details.Content is not null) return;
                            StackPanel content = new();
                            content.Children.Add(Ui.Text($"进程创建时间 {source.Stream.Process.CreationTimeUtcTicks} · 全部有效间隔 {source.Statistics.ValidIntervals} · 1% Low {Display(source.Statistics.Low1AverageFps)} · 0.1% Low {Display(source.Statistics.Low01AverageFps)}", "T.Small", muted: true));
                            content.Children.Add(Ui.Text($"帧时间 P99 {Display(source.Statistics.P99FrameTimeMs, " ms")} · P99.9 {Display(source.Statistics.P999FrameTimeMs, " ms")} · 最低/最高瞬时 FPS {Display(source.Statistics.MinimumFps)} / {Display(source.Statistics.MaximumFps)} · Dropped {source.Statistics.DroppedPresentCount?.ToString() ?? "未知"}", "T.Small", muted: true));
                            foreach (PerformanceSegmentReport segment in source.Segments)
                                content.Children.Add(Ui.Text($"Capture {segment.CaptureId} · 原始段 {segment.SegmentId} · 来源时间 {segment.FirstPresentMs:0.###}–{segment.LastPresentMs:0.###} ms · 有效间隔 {segment.Statistics.ValidIntervals} · {segment.EndReason}", "T.Small", muted: true, margin: new(0, 6, 0, 0)));
                            details.Content = content;
                        };
                        technical.Children.Add(details);
                    }
                else foreach (PerformanceStreamId stream in choices) technical.Children.Add(Ui.Text($"活跃来源：{GameAssistantPresentation.StreamName(stream)} · 创建时间 {stream.Process.CreationTimeUtcTicks}", "T.Small", muted: true));
                if (statistics is not null)
                    technical.Children.Add(Ui.Text($"帧时间 P99.9 {GameAssistantPresentation.Number(statistics.P999FrameTimeMs, " ms")} · 有效间隔 {statistics.ValidIntervals}", "T.Small", muted: true));
                // With no statistics, the fixed definition string is shown; the source falls back
                // to live sampling text when there is no report.
                technical.Children.Add(Ui.Text($"定义版本：{statistics?.DefinitionVersion ?? "present-intervals-v1-linear-n-minus-1-top-ceiling-tail"}\n来源：{report?.Performance.EvidenceSource ?? "服务实时采样"}" + (gpu is null ? "" : "\nGPU 来源：" + gpu.Source) + (report is null ? "" : "\n结束原因：" + report.Performance.EndReason), "T.Small", muted: true));
                double? distributionError = statistics?.DistributionRelativeError;
                // Shown only when both error bounds exist. The relative error is printed as a
                // percentage and the absolute error is converted from milliseconds to nanoseconds.
                // Example: 0.000001 and 0.0005 ms give 0.000100% + 500.000 ns.
                if (distributionError is not null && statistics?.DistributionAbsoluteErrorMs is double absoluteError)
                    technical.Children.Add(Ui.Text($"全部有效帧参与统计。整场帧时分位与最慢尾部平均帧时的误差上界为 {distributionError.Value * 100:0.000000}% + {absoluteError * 1_000_000d:0.000} ns（另计浮点舍入）。1% / 0.1% Low 为最慢相应比例帧时的均值再取倒数。平均与极值直接累计原始帧时。", "T.Small", muted: true));
                foreach (string diagnostic in (hardware?.Diagnostics ?? []).Concat(report?.Performance.Diagnostics ?? []))
                    technical.Children.Add(Ui.Text(diagnostic, "T.Small", muted: true, margin: new(0, 8, 0, 0)));
                if (status.Error is not null && report is null) technical.Children.Add(Ui.Text(status.Error, "T.Small", muted: true));
            };
            if (technicalDisclosure.IsExpanded) refreshTechnical();
            // A live error is also added as text under the alerts, so the alerts panel shows even
            // when there are no alert cards.
            if (status.Error is not null && report is null) alerts.Children.Add(Ui.Text(LiveState(status, null), "T.Small", Palette.AttentionInk, muted: true));
            UpdateAlertsVisibility();
        }
        finally { updating = false; }
    }

    /// <summary>
    /// Unknown reasons pass through unchanged; null shows a "reason not recorded" text.
    /// </summary>
    private static string SelectionReason(string? reason) => reason switch {
        "SingleActive" => "唯一活跃流", "SingleSuccessor" => "唯一同源新流",
        "RandomConcurrent" => "并行流随机选择", _ => reason ?? "未记录选择原因"
    };

    /// <summary>
    /// The panel shows while at least one child is visible, so dismissing the last card hides it.
    /// </summary>
    private void UpdateAlertsVisibility() => alertsPanel.Visibility = alerts.Children.Cast<UIElement>().Any(x => x.Visibility == Visibility.Visible) ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// An explicit id returns only an exact match or null, with no fallback. A single GPU is
    /// returned directly. Reports with several GPUs return null. For live data, among GPUs with the
    /// largest dedicated memory (null counts as 0), one is returned only if it alone reports usage.
    /// Example: A and B both 8 GB with usage gives null; A 8 GB, B 2 GB gives A if A has usage.
    /// </summary>
    internal static GpuTelemetry? SelectedGpu(HardwareTelemetry? hardware, string? gpuId, bool historical = false)
    {
        IReadOnlyList<GpuTelemetry>? gpus = hardware?.Gpus;
        if (gpus is not { Count: > 0 }) return null;
        if (gpuId is not null) return gpus.FirstOrDefault(x => x.Id == gpuId);
        if (gpus.Count == 1) return gpus[0];
        if (historical) return null;
        long maximum = gpus.Max(x => x.DedicatedTotalBytes ?? 0);
        GpuTelemetry? sole = null;
        foreach (GpuTelemetry candidate in gpus.Where(x => (x.DedicatedTotalBytes ?? 0) == maximum))
            if (candidate.UsagePercent is not null) { if (sole is not null) return null; sole = candidate; }
        return sole;
    }

    internal static (DialReading Cpu, DialReading Gpu, DialReading Ram) Readings(HardwareTelemetry? hardware, string? gpuId, bool historical = false) => ReadingsForGpu(hardware, SelectedGpu(hardware, gpuId, historical), historical);

    /// <summary>
    /// The GPU caption uses the GPU name, otherwise asks for a choice when several GPUs exist,
    /// otherwise says the report has no GPU reading or that data is awaited.
    /// </summary>
    private static (DialReading Cpu, DialReading Gpu, DialReading Ram) ReadingsForGpu(HardwareTelemetry? hardware, GpuTelemetry? gpu, bool historical) => (
        new(Display(hardware?.CpuPercent, "%"), "频率 " + Display(hardware?.CpuClockMhz, " MHz"), hardware?.CpuPercent),
        new(Display(gpu?.UsagePercent, "%"), (gpu?.Name ?? (hardware?.Gpus.Count > 1 ? "请选择显卡" : historical ? "报告无显卡读数" : "等待显卡数据")) + "\n温度 " + Display(gpu?.TemperatureCelsius, " °C") + " · 频率 " + Display(gpu?.ClockMhz, " MHz") + "\n显存 " + DisplayBytes(gpu?.DedicatedUsedBytes) + " / " + DisplayBytes(gpu?.DedicatedTotalBytes), gpu?.UsagePercent),
        new(Display(hardware?.MemoryPercent, "%"), DisplayBytes(hardware?.MemoryUsedBytes) + " / " + DisplayBytes(hardware?.MemoryTotalBytes), hardware?.MemoryPercent));

    /// <summary>
    /// Null, NaN and infinite values all show as "—".
    /// </summary>
    private static string Display(double? value, string unit = "") => value is { } number && double.IsFinite(number) ? GameAssistantPresentation.Number(number, unit) : "—";
    private static string DisplayBytes(long? bytes) => bytes is null or < 0 ? "—" : GameAssistantPresentation.Bytes(bytes);

    /// <summary>
    /// Shown only for reports; GPU statistics are matched by exact id, so an unmatched id leaves
    /// the GPU values empty.
    /// </summary>
    private void UpdateBreakdown(GameMonitoringReport? report, string? gpuId, string? gpuName)
    {
        breakdown.Children.Clear();
        breakdown.Visibility = report is null ? Visibility.Collapsed : Visibility.Visible;
        if (report is null) return;
        breakdown.Children.Add(Ui.Text("分项统计", "T.Strong", margin: new(0, 0, 0, 8)));
        FrameStatistics? fps = report.Performance.SelectedStatistics;
        MonitoringHardwareStatistics? hardware = report.HardwareStatistics;
        MonitoringGpuStatistics? gpu = hardware?.Gpus.FirstOrDefault(x => x.Id == gpuId);
        MetricCard("FPS", ("平均", GameAssistantPresentation.Number(fps?.AverageFps)), ("最低瞬时", GameAssistantPresentation.Number(fps?.MinimumFps)), ("最高瞬时", GameAssistantPresentation.Number(fps?.MaximumFps)));
        MetricCard("CPU", ("平均占用", GameAssistantPresentation.Number(hardware?.CpuPercent.Average, "%")), ("峰值占用", GameAssistantPresentation.Number(hardware?.CpuPercent.Maximum, "%")), ("末次频率", Display(report.LastHardware?.CpuClockMhz, " MHz")));
        MetricCard(gpuName is null ? "GPU" : "GPU · " + gpuName, ("平均温度", GameAssistantPresentation.Number(gpu?.TemperatureCelsius.Average, " °C")), ("最高温度", GameAssistantPresentation.Number(gpu?.TemperatureCelsius.Maximum, " °C")), ("平均占用", GameAssistantPresentation.Number(gpu?.UsagePercent.Average, "%")));
        MetricCard("RAM", ("平均使用", Bytes(hardware?.MemoryUsedBytes.Average)), ("峰值使用", Bytes(hardware?.MemoryUsedBytes.Maximum)), ("平均占用", GameAssistantPresentation.Number(hardware?.MemoryPercent.Average, "%")));
    }

    /// <summary>
    /// Null, negative, NaN and positive infinity give "不可用"; other values are divided by 1024³.
    /// Example: 4294967296 gives "4.00 GB".
    /// </summary>
    private static string Bytes(double? bytes) => bytes is not >= 0 or double.PositiveInfinity ? "不可用" : (bytes!.Value / 1_073_741_824).ToString("0.00") + " GB";

    /// <summary>
    /// Adds one grid column per value, giving the first cell no left margin, and appends the card
    /// to breakdown.
    /// </summary>
    private void MetricCard(string title, params (string Label, string Value)[] values)
    {
        StackPanel body = new();
        body.Children.Add(Ui.Text(title, "T.Strong", muted: true, margin: new(0, 0, 0, 8)));
        Grid cells = new();
        for (int i = 0; i < values.Length; i++) {
            cells.ColumnDefinitions.Add(new());
            StackPanel cell = new() { Margin = new(i == 0 ? 0 : 10, 0, 4, 0) };
            cell.Children.Add(Ui.Text(values[i].Label, "T.Small")); cell.Children.Add(Ui.Text(values[i].Value, "T.Strong", muted: true, margin: new(0, 4, 0, 0)));
            cells.Children.Add(Fluent.In(cell, i));
        }
        body.Children.Add(cells);
        breakdown.Children.Add(new Border { Background = Palette.Panel, BorderBrush = Palette.Line, BorderThickness = new(1), Padding = new(10), Margin = new(0, 0, 0, 8), Child = body });
    }

    /// <summary>
    /// Null or unrecognised reasons show the generic "已结束".
    /// </summary>
    internal static string EndReason(string? reason) => reason switch { "GameExited" => "游戏已退出", "ObservationLost" => "观察中断", "Disabled" => "录制已关闭", "HostStopped" => "监测服务已停止", "SelectionChanged" => "录制选择已变化", "Interrupted" => "录制中断", "Recording" => "正在录制", _ => "已结束" };
}
