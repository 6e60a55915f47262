/*
 * Builds and drives an in-code WPF page for the "assistant" scope with four switchable sections:
 * live or historical game performance monitoring, a machine checkup with one-click optimization,
 * recording and per-game optimization settings, and a paged report history. Attach resets all page
 * state against a new host and controller, and Shown builds the layout once through EnsureBuilt
 * and then routes its argument to a report or a section. Refresh is called after every controller
 * operation and redraws texts from controller state, but rebuilds the checkup cards, the game
 * optimization panel and the history buttons only when their identity or signature changes.
 * Asynchronous history and report reads carry a number from historyRequest or reportRequest, so a
 * result that arrives after a section switch, a Hidden call or a controller change is dropped.
 * Hidden releases loaded report and history data, while selectedReportId and selectedSection
 * remain for the next Shown.
 */
using DorroTia.Client.Contracts;
using DorroTia.Client.Core;
using DorroTia.Client.Product.GameAssistant;
using DorroTia.Client.Visual;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorroTia.Client.Shell.Pages;

public sealed class GameAssistantPage : ShellPage
{
    /// <summary>
    /// Root content of the ScrollViewer; the heading, the report notice and every section panel are
    /// added here by EnsureBuilt, which clears it first so a rebuild after Attach does not
    /// duplicate children.
    /// </summary>
    readonly StackPanel body = new() { Margin = new Thickness(28, 24, 28, 28) };
    readonly StackPanel configuration = new();
    readonly StackPanel gamePriority = new();
    readonly StackPanel actions = new();
    readonly StackPanel history = new();
    readonly StackPanel liveSessions = new();
    /// <summary>
    /// Joined text of every value BuildGamePriority reads; an equal signature skips that rebuild,
    /// and setting it to "" forces the next Refresh to redraw the panel from current preferences.
    /// </summary>
    string prioritySignature = "";
    /// <summary>
    /// Kept as fields rather than recreated, so an expander the user opened stays open when
    /// BuildGamePriority rebuilds its surrounding panels; it is detached from its old parent before
    /// each re-add because a WPF element can have only one parent.
    /// </summary>
    readonly Expander cpuOptionsDisclosure = new() { Margin = new Thickness(0, 12, 0, 0) };
    readonly Expander powerOptionsDisclosure = new() { Margin = new Thickness(0, 12, 0, 0) };
    /// <summary>
    /// Holds only the cards whose finding status is ActionAvailable; ArrangeFindings places them
    /// into one or two columns depending on the grid's width.
    /// </summary>
    readonly Grid findingGrid = new();
    /// <summary>
    /// Section panels keyed by "monitoring", "checkup", "configuration" and "history"; Shown treats
    /// any argument equal to one of these keys as a section to open.
    /// </summary>
    readonly Dictionary<string, StackPanel> sections = new(StringComparer.Ordinal);
    readonly Dictionary<string, Button> sectionButtons = new(StringComparer.Ordinal);
    /// <summary>
    /// Not reset by Attach or Hidden, so the page reopens on the section last chosen.
    /// </summary>
    string selectedSection = "monitoring";
    readonly StackPanel operationDetails = new();
    readonly Expander operationDisclosure = new() { Header = "操作详情", Margin = new Thickness(0, 8, 0, 8) };
    readonly TextBlock status = Ui.Text("", "T.Body");
    readonly TextBlock outcome = Ui.Text("", "T.Body");
    readonly TextBlock configurationNotice = Ui.Text("", "T.Small");
    readonly TextBlock draftNotice = Ui.Text("有未保存的录制偏好。", "T.Small");
    readonly TextBlock reportNotice = Ui.Text("", "T.Small");
    readonly GameMonitoringView monitoring = new();
    /// <summary>
    /// The checkup instance BuildActions last rendered; Refresh compares it by reference with the
    /// controller's current checkup to decide whether to rebuild the cards.
    /// </summary>
    AssistantCheckup? shownCheckup;
    GameMonitoringReport? selectedReport;
    /// <summary>
    /// Survives Hidden and leaving the monitoring section, unlike selectedReport, so that Shown or
    /// ShowSection can read the same report again; only Attach and the return-to-live button clear
    /// it.
    /// </summary>
    Guid? selectedReportId;
    GameMonitoringHistoryPage? historyData;
    GameMonitoringHistoryCursor? historyCursor;
    /// <summary>
    /// Cursors of the pages before the current one, with null standing for the first page; its
    /// Count plus one is the page number shown by BuildHistory.
    /// </summary>
    readonly Stack<GameMonitoringHistoryCursor?> historyPrevious = [];
    /// <summary>
    /// Generation counter for history reads: every increment makes a LoadHistoryAsync already
    /// waiting on the controller discard its result.
    /// </summary>
    int historyRequest;
    /// <summary>
    /// History revision the loaded page was read at; -1 means nothing loaded, so Refresh reloads
    /// whenever the controller's revision differs.
    /// </summary>
    long historyRevision = -1;
    bool historyLoading, pageShown;
    /// <summary>
    /// Generation counter for report reads, used by ShowReportAsync in the same way historyRequest
    /// is used for history pages.
    /// </summary>
    int reportRequest;
    string? reportReadMessage;
    string historySignature = "";
    bool built;
    Button? optimize, inspect, restore;
    /// <summary>
    /// Convenience accessor for the controller's latest checkup, which may be replaced while this
    /// page awaits.
    /// </summary>
    AssistantCheckup? CurrentCheckup => Controller.AssistantCheckup;
    /// <summary>
    /// True only while the given checkup is still the controller's current one by reference and the
    /// controller is neither busy nor closed; callers test it both before and after a confirmation
    /// dialog because the checkup can be replaced while the dialog is open.
    /// </summary>
    bool CanUseCheckup(AssistantCheckup checkup) =>
        ReferenceEquals(CurrentCheckup, checkup) && !Controller.AssistantBusy && !Controller.Closed;
    TextBlock? previewCountdown;
    Button? keepPreview;
    Button? returnToLive;
    /// <summary>
    /// Ids of optional actions the user has ticked; BuildActions trims it to optional ids present
    /// in the current checkup, and OptimizeAsync adds these to the default one-click set.
    /// </summary>
    readonly HashSet<string> selectedOptionalActions = new(StringComparer.Ordinal);
    /// <summary>
    /// Local validation error for the threshold boxes; when set it takes priority over controller
    /// messages in configurationNotice.
    /// </summary>
    string? configurationValidation;
    /// <summary>
    /// recordingDraft holds the threshold box texts as typed and recordingBaseline the values last
    /// known to be saved; the unsaved-changes notice shows whenever the two differ.
    /// </summary>
    RecordingDraft? recordingDraft, recordingBaseline;

    /// <summary>
    /// Record equality compares both strings, so a draft edited back to the saved values counts as
    /// unchanged and hides the notice.
    /// </summary>
    sealed record RecordingDraft(string Applications, string Background)
    {
        /// <summary>
        /// Converts the saved integer thresholds to text so they can be compared with what the text
        /// boxes contain.
        /// </summary>
        internal static RecordingDraft From(UiPreferences p) =>
            new(p.ApplicationWarningThreshold.ToString(), p.BackgroundWarningThreshold.ToString());
    }

    public GameAssistantPage()
    {
        // Merges the input styles dictionary into this page's resources.
        Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("/DorroTia;component/Visual/PerformanceInputs.xaml", UriKind.Relative)
        });
        Background = Palette.Paper;
        Content = new ScrollViewer { Content = body, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        // Re-runs the card layout on width changes so the column count follows the available
        // space.
        findingGrid.SizeChanged += (_, _) => ArrangeFindings();
        // Saves a GPU picked in the monitoring view by resending every other recording preference
        // unchanged together with the new id, then redraws.
        monitoring.GpuSelected += async id =>
        {
            var p = Controller.Preferences;
            await Controller.SetGameRecordingAsync(
                p.GameRecordingEnabled, p.GameReportAutoPopup,
                p.ApplicationWarningThreshold, p.BackgroundWarningThreshold, id);
            Refresh();
        };
    }

    /// <summary>
    /// The page claims only the "assistant" scope.
    /// </summary>
    public override bool Shows(string scope) => scope == "assistant";

    /// <summary>
    /// Binding to a host (and so a controller) discards everything tied to the previous one: built
    /// is cleared so EnsureBuilt rebuilds, both request counters are bumped so reads still in
    /// flight are dropped, and the draft is cleared so BuildConfiguration reloads it from the new
    /// preferences.
    /// </summary>
    public override void Attach(IShellHost host)
    {
        base.Attach(host);
        // The monitoring view reads timelines through the newly attached controller.
        monitoring.TimelineReader = Controller.ReadGameMonitoringTimelineAsync;
        built = false;
        shownCheckup = null;
        selectedReport = null;
        selectedReportId = null;
        historyData = null;
        historyCursor = null;
        historyPrevious.Clear();
        historyRequest++;
        historyRevision = -1;
        historyLoading = false;
        pageShown = false;
        historySignature = "";
        prioritySignature = "";
        selectedOptionalActions.Clear();
        reportRequest++;
        reportReadMessage = null;
        monitoring.ReleaseData();
        configurationValidation = null;
        recordingDraft = recordingBaseline = null;
    }

    /// <summary>
    /// Marks the page shown before building, because BuildHistory and the async readers only act
    /// while pageShown is true; bumping reportRequest drops any report read started during an
    /// earlier showing.
    /// </summary>
    public override void Shown(string? argument)
    {
        pageShown = true;
        reportRequest++;
        EnsureBuilt();
        BuildConfiguration();
        // Started without awaiting so Shown returns at once; the page redraws when Refresh is
        // called later.
        Controller.RefreshGameMonitoringAsync();
        // Arguments are tried in order: a GUID opens that report, a section key opens that
        // section, otherwise the remembered report or the history list is reloaded.
        if (Guid.TryParse(argument, out var reportId))
        {
            _ = ShowReportAsync(reportId);
            return;
        }
        if (argument is not null && sections.ContainsKey(argument))
        {
            ShowSection(argument);
            return;
        }
        // Hidden cleared the loaded report but kept its id, so returning to the monitoring section
        // reads it again.
        if (selectedSection == "monitoring" && selectedReportId is { } currentId)
        {
            _ = ShowReportAsync(currentId);
            return;
        }
        // The history section needs a fresh read each time because Hidden dropped the loaded page.
        if (selectedSection == "history" && !historyLoading) _ = LoadHistoryAsync();
    }

    /// <summary>
    /// Releases loaded report and history data while the page is not visible; bumping both counters
    /// makes reads in flight discard their results.
    /// </summary>
    public override void Hidden()
    {
        pageShown = false;
        historyRequest++;
        historyLoading = false;
        historyData = null;
        reportRequest++;
        reportReadMessage = null;
        selectedReport = null;
        monitoring.ReleaseData();
        history.Children.Clear();
        liveSessions.Children.Clear();
        // Cleared so the next Refresh rebuilds the live session buttons that were just removed.
        historySignature = "";
    }

    /// <summary>
    /// Redraws from controller state and may run often; heavy rebuilds inside it are guarded by
    /// reference or signature comparisons.
    /// </summary>
    public override void Refresh()
    {
        EnsureBuilt();
        var preferences = Controller.Preferences;
        monitoring.ReduceMotion = preferences.ReduceMotion;
        // A report whose EndReason is "Recording" is labelled as a current snapshot; any other
        // reason is labelled as a historical report.
        status.Text = selectedReport is { } historical
            ? $"{(historical.Performance.EndReason == "Recording" ? "当前快照 · " : "历史报告 · ")}{Label(historical.Performance.RecognitionId)}"
            : "";
        status.Visibility = status.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The local validation message wins, then the monitoring message, then the optimization
        // message.
        configurationNotice.Text =
            configurationValidation ?? Controller.MonitoringMessage ?? Controller.OptimizationMessage ?? "";
        configurationNotice.Visibility = configurationNotice.Text.Length > 0
            ? Visibility.Visible : Visibility.Collapsed;
        UpdateDraftNotice();
        reportNotice.Text = reportReadMessage ?? "";
        // The report notice appears only in the history and monitoring sections.
        reportNotice.Visibility =
            (selectedSection is "history" or "monitoring") && reportNotice.Text.Length > 0
                ? Visibility.Visible : Visibility.Collapsed;
        var checkup = CurrentCheckup;
        // Outcomes are listed only when the controller has both a current checkup and a result.
        var changed = checkup is not null && Controller.AssistantResult is not null
            ? Controller.AssistantOutcomes
            : [];
        var message = Controller.AssistantMessage;
        // The summary is left empty when there are no outcomes, or when a message exists that
        // differs from the result summary, which then speaks alone; otherwise each action keeps
        // only its last outcome, so an action with Applied then Restored shows one line ending in
        // the restored status.
        var resultSummary = changed.Count == 0 || message is not null && message != Controller.AssistantResult?.Summary
            ? ""
            : string.Join("\n", changed
                .GroupBy(x => x.ActionId)
                .Select(x => x.Last())
                .Select(x => $"{Controller.AssistantActionTitle(x.ActionId).Replace("（可选）", "")} · {OutcomeStatus(x.Status)}"));
        // A failed result with a message gets a leading line saying some operations did not
        // complete.
        if (Controller.AssistantResult is { Success: false } && message is not null)
            resultSummary = "部分操作未完成" + (resultSummary.Length > 0 ? "\n" + resultSummary : "");
        var outcomeLines = new[] { message, resultSummary, Controller.OptimizationMessage }
            .Where(x => !string.IsNullOrWhiteSpace(x));
        // Distinct removes repeated lines, such as the same text arriving as both the assistant
        // message and the optimization message.
        outcome.Text = string.Join("\n", outcomeLines.Distinct());
        outcome.Visibility = string.IsNullOrWhiteSpace(outcome.Text) ? Visibility.Collapsed : Visibility.Visible;
        // The details list is rebuilt in full on each call: every outcome without deduplication,
        // the failure summary, the optimization message and the last eight optimization actions.
        operationDetails.Children.Clear();
        foreach (var item in changed)
            operationDetails.Children.Add(Ui.Text(
                $"{Controller.AssistantActionTitle(item.ActionId)} · {item.Message}", "T.Small"));
        if (checkup is not null && Controller.AssistantResult is { Success: false } result)
            operationDetails.Children.Add(Ui.Text(result.Summary, "T.Small"));
        if (Controller.OptimizationMessage is { } optimization)
            operationDetails.Children.Add(Ui.Text(optimization, "T.Small"));
        foreach (var action in Controller.OptimizationStatus.Actions.TakeLast(8))
            operationDetails.Children.Add(Ui.Text(
                $"{action.ImageName} · {GameAssistantPresentation.OptimizationState(action.State)}", "T.Small"));
        operationDisclosure.Visibility = operationDetails.Children.Count > 0
            ? Visibility.Visible : Visibility.Collapsed;
        // Appended after the visibility was computed so a pending recovery count always makes the
        // outcome visible.
        if (Controller.OptimizationStatus.PendingRecovery > 0)
        {
            outcome.Text += $"\n{Controller.OptimizationStatus.PendingRecovery} 项待恢复";
            outcome.Visibility = Visibility.Visible;
        }
        // EnsureBuilt at the top of this method has created these buttons, so they are not null
        // here.
        optimize!.IsEnabled = inspect!.IsEnabled = restore!.IsEnabled =
            !Controller.AssistantBusy && !Controller.OptimizationBusy;
        // Only the visible monitoring section is updated; other sections released the view's data
        // in ShowSection.
        if (selectedSection == "monitoring")
            monitoring.Update(Controller.MonitoringStatus, selectedReport, preferences.MonitoringGpuId, Controller.MonitoringMessage);
        returnToLive!.Visibility = selectedReport is null ? Visibility.Collapsed : Visibility.Visible;
        // Cards are rebuilt only for a different checkup instance, so ticked checkboxes and open
        // expanders survive ordinary refreshes.
        if (!ReferenceEquals(shownCheckup, checkup))
        {
            shownCheckup = checkup;
            BuildActions();
        }
        // Remaining seconds are rounded up and floored at zero: 4.2 s left shows 5, an expired
        // preview shows 0 and disables the keep button.
        if (Controller.AssistantPendingPreview is { } preview && previewCountdown is not null)
        {
            var seconds = Math.Max(0, (int)Math.Ceiling(
                (preview.ExpiresAt - Controller.Environment.Clock()).TotalSeconds));
            previewCountdown.Text =
                $"{GameAssistantPresentation.CompactValue(preview.OldValue)} → {GameAssistantPresentation.CompactValue(preview.NewValue)} · {seconds} 秒后回退";
            if (keepPreview is not null) keepPreview.IsEnabled = seconds > 0 && !Controller.AssistantBusy;
        }
        BuildGamePriority();
        // Identity of the live sessions as their recording ids joined by "|"; any added, removed
        // or reordered session changes it and rebuilds the history and live buttons.
        var sessionIdentity = string.Join(
            "|", Controller.MonitoringStatus.Sessions.Select(x => x.RecordingId));
        if (sessionIdentity != historySignature)
        {
            historySignature = sessionIdentity;
            BuildHistory();
        }
        // Reloads the history page when the controller reports a newer revision and no read is
        // already running.
        if (pageShown && selectedSection == "history" && !historyLoading &&
            historyRevision != Controller.MonitoringStatus.HistoryRevision)
            _ = LoadHistoryAsync();
    }

    /// <summary>
    /// Runs once per Attach; the section contents are reused fields, so they are detached from
    /// their old panels before new ones are made.
    /// </summary>
    void EnsureBuilt()
    {
        if (built) return;
        built = true;
        // Must run before sections.Clear below, since it walks the previous build's panels.
        foreach (var section in sections.Values) section.Children.Clear();
        body.Children.Clear();
        sections.Clear();
        sectionButtons.Clear();
        var heading = new StackPanel { Margin = new Thickness(0, 0, 0, 20) };
        var navigation = new WrapPanel { Margin = new Thickness(0, 18, 0, 0) };
        heading.Children.Add(Heading("性能优化"));
        foreach (var (key, label) in new[]
        {
            ("monitoring", "性能监测"), ("checkup", "体检优化"),
            ("configuration", "设置"), ("history", "历史报告")
        })
        {
            // Each iteration's key is captured by its own lambda, so every button opens its own
            // section.
            var button = Button(label, () => { ShowSection(key); return Task.CompletedTask; }, "B.Quiet");
            button.Margin = new Thickness(0, 0, 6, 6);
            button.MinHeight = 38;
            sectionButtons.Add(key, button);
            sections.Add(key, new StackPanel());
            navigation.Children.Add(button);
        }
        DockPanel.SetDock(navigation, Dock.Right);
        heading.Children.Add(navigation);
        body.Children.Add(heading);
        body.Children.Add(reportNotice);
        foreach (var section in sections.Values) body.Children.Add(section);
        // Fixed building blocks are placed into the sections here; the dynamic parts (actions,
        // configuration, history) are filled by the Build calls at the end.
        var checkupSection = sections["checkup"];
        var monitoringSection = sections["monitoring"];
        var machinePanel = new StackPanel();
        machinePanel.Children.Add(Ui.Text("整机体检", "T.Heading", size: 20, wrap: false));
        var machineActions = new WrapPanel();
        inspect = Button("开始体检", InspectMachineAsync, "B.Primary");
        optimize = Button("一键优化", OptimizeAsync, "B.Accent");
        optimize.MinWidth = 140;
        // Restores the assistant's temporary adjustments through the controller and redraws.
        restore = Button("恢复临时调整", async () => { await Controller.RestoreAssistantSettingsAsync(); Refresh(); }, "B.Ghost");
        restore.ToolTip = "恢复游戏优先、自动会话电源和未确认显示预览；GPU、回放、已确认刷新率及手动电源设置由用户手动修改";
        machineActions.Children.Add(inspect);
        machineActions.Children.Add(optimize);
        machineActions.Children.Add(restore);
        machinePanel.Children.Add(machineActions);
        checkupSection.Children.Add(new Border
        {
            Background = Palette.Panel,
            BorderBrush = Palette.Line,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(20),
            Margin = new Thickness(0, 0, 0, 18),
            Child = machinePanel
        });
        checkupSection.Children.Add(outcome);
        operationDisclosure.Content = operationDetails;
        checkupSection.Children.Add(operationDisclosure);
        checkupSection.Children.Add(actions);
        monitoringSection.Children.Add(status);
        // Leaving a report clears both the loaded report and its id, and bumps reportRequest so a
        // read still in flight cannot select a report again.
        returnToLive = Button("返回实时监测", async () =>
        {
            reportRequest++;
            reportReadMessage = null;
            selectedReport = null;
            selectedReportId = null;
            await Controller.RefreshGameMonitoringAsync();
            Refresh();
        });
        monitoringSection.Children.Add(returnToLive);
        monitoringSection.Children.Add(liveSessions);
        monitoringSection.Children.Add(monitoring);
        sections["configuration"].Children.Add(configuration);
        // gamePriority may still sit inside the card from a previous build; it must be detached
        // before FindingCard can wrap it again.
        if (gamePriority.Parent is Border oldPriorityCard) oldPriorityCard.Child = null;
        sections["configuration"].Children.Add(FindingCard(gamePriority));
        sections["history"].Children.Add(history);
        // Applies the remembered section's visibility before the dynamic parts are built.
        ShowSection(selectedSection);
        BuildActions();
        BuildConfiguration();
        BuildHistory();
    }

    /// <summary>
    /// Any section switch cancels pending report and history reads and empties the history list; a
    /// new history read starts only when the history section is chosen while the page is shown.
    /// </summary>
    void ShowSection(string key)
    {
        reportRequest++;
        reportReadMessage = null;
        selectedSection = key;
        historyRequest++;
        historyLoading = false;
        historyData = null;
        history.Children.Clear(); // release page references before the next history read
        if (key == "history" && pageShown) _ = LoadHistoryAsync();
        monitoring.ReduceMotion = Controller.Preferences.ReduceMotion;
        foreach (var item in sections) item.Value.Visibility = item.Key == key ? Visibility.Visible : Visibility.Collapsed;
        foreach (var item in sectionButtons)
            item.Value.Style = (Style)Application.Current.FindResource(item.Key == key ? "B.Primary" : "B.Quiet");
        // reportReadMessage was cleared above, so the notice stays collapsed until a later read
        // sets a message.
        reportNotice.Visibility = key is "history" or "monitoring" && !string.IsNullOrEmpty(reportReadMessage)
            ? Visibility.Visible : Visibility.Collapsed;
        if (key == "monitoring")
        {
            // A remembered but unloaded report is read again; meanwhile the view is updated with
            // no report, showing live data.
            if (selectedReport is null && selectedReportId is { } id) _ = ShowReportAsync(id);
            monitoring.Update(Controller.MonitoringStatus, selectedReport,
                Controller.Preferences.MonitoringGpuId, Controller.MonitoringMessage);
        }
        else
        {
            // Leaving monitoring drops the loaded report but keeps selectedReportId, so coming
            // back reloads it.
            selectedReport = null;
            monitoring.ReleaseData();
        }
        ((ScrollViewer)Content).ScrollToTop();
    }

    /// <summary>
    /// Runs a checkup only when the controller is idle and open, then redraws.
    /// </summary>
    async Task InspectMachineAsync()
    {
        if (Controller.AssistantBusy || Controller.Closed) return;
        await Controller.InspectAssistantAsync();
        Refresh();
    }
    /// <summary>
    /// Adds page-standard margins and left alignment to a button from Action, and runs the given
    /// task on each click.
    /// </summary>
    static Button Button(string text, Func<Task> action, string style = "B.Ghost")
    {
        var result = Action(text, style);
        result.Margin = new Thickness(0, 6, 8, 6);
        result.HorizontalAlignment = HorizontalAlignment.Left;
        result.Click += async (_, _) => await action();
        return result;
    }

    /// <summary>
    /// Always runs a fresh checkup first so the plan is built from current findings; the plan takes
    /// actions of non-dismissed findings that are in the default one-click set or ticked as
    /// optional.
    /// </summary>
    async Task OptimizeAsync()
    {
        await InspectMachineAsync();
        var checkup = CurrentCheckup;
        if (checkup is null || !CanUseCheckup(checkup)) return;
        var allFindings = checkup.Findings.Where(x => !x.Dismissed).SelectMany(x => x.Actions);
        var actions = allFindings.Where(a => !IsOptionalAction(a) || selectedOptionalActions.Contains(a.Id)).ToArray();
        // Only reversible changes and saved configuration changes go into the change list; at most
        // one display preview, the first found, is added separately.
        var changes = actions.Where(x => x.Kind is AssistantActionKind.ReversibleChange or AssistantActionKind.SavedConfigurationChange).ToArray();
        var display = actions.FirstOrDefault(x => x.Kind == AssistantActionKind.DisplayPreview);
        if (changes.Length == 0 && display is null) { outcome.Text = "暂无可应用的调整。"; outcome.Visibility = Visibility.Visible; return; }
        // Descriptions are separated by blank lines; with two changes A and B and a preview P the
        // text is A, B, P each separated by a blank line, and with only P there is no leading gap.
        var description = string.Join("\n\n", changes.Select(Describe)) + (display is null ? "" : (changes.Length == 0 ? "" : "\n\n") + Describe(display));
        if (!await Host.ConfirmAsync("应用以下调整？", description, "应用", "取消", true)) return;
        // The checkup may have been replaced or the controller become busy while the dialog was
        // open.
        if (!CanUseCheckup(checkup)) return;
        await Controller.ApplyAssistantPlanAsync([.. changes.Select(x => x.Id)], display?.Id, false);
        Refresh();
    }
    /// <summary>
    /// An action is optional exactly when it is not in the one-click set by default.
    /// </summary>
    static bool IsOptionalAction(AssistantActionPreview action) =>
        !action.IncludeInOneClickByDefault;
    static string Describe(AssistantActionPreview action) =>
        GameAssistantPresentation.ActionConfirmation(action);

    /// <summary>
    /// Rebuilds the checkup area from the current checkup; clearing the preview references first
    /// stops Refresh from updating controls of a discarded build.
    /// </summary>
    void BuildActions()
    {
        actions.Children.Clear();
        findingGrid.Children.Clear();
        previewCountdown = null;
        keepPreview = null;
        actions.Children.Add(findingGrid);
        var checkup = CurrentCheckup;
        if (checkup is null)
        {
            var prompt = new StackPanel { Margin = new Thickness(4, 12, 0, 18) };
            prompt.Children.Add(Ui.Text("尚未进行体检", "T.Heading", size: 18, wrap: false));
            prompt.Children.Add(Ui.Text("开始体检后，显示器刷新率、电源模式、GPU 与后台回放的实际结果会显示在这里。", "T.Body", margin: new Thickness(0, 8, 0, 0)));
            findingGrid.Children.Add(prompt);
            ArrangeFindings();
            return;
        }
        // Drops ticked ids that are not optional actions of this checkup, so a stale selection
        // cannot reach OptimizeAsync.
        selectedOptionalActions.IntersectWith(checkup.Findings.SelectMany(x => x.Actions).Where(IsOptionalAction).Select(x => x.Id));
        var secondary = new StackPanel();
        // Known findings come first in the order display, power, gpu, replay; OrderBy is stable,
        // so all other findings keep their original order after them.
        var findings = checkup.Findings.Where(x => !x.Dismissed)
            .OrderBy(x => x.Id switch { "display" => 0, "power" => 1, "gpu" => 2, "replay" => 3, _ => 4 });
        foreach (var finding in findings)
        {
            var stack = new StackPanel();
            var header = new DockPanel();
            // An ActionAvailable finding with no actions is shown as awaiting review in soft ink
            // rather than as adjustable.
            var informational = finding.Status == AssistantFindingStatus.ActionAvailable && finding.Actions.Count == 0;
            var statusText = informational ? "待复查" : FindingStatus(finding.Status);
            var statusBrush = finding.Status == AssistantFindingStatus.ActionAvailable && !informational
                ? Palette.AttentionInk : Palette.InkSoft;
            var badge = Ui.Text(statusText, "T.Small", statusBrush, wrap: false);
            DockPanel.SetDock(badge, Dock.Right);
            header.Children.Add(badge);
            header.Children.Add(Ui.Text(finding.Id switch
            {
                "power" => "电源模式", "display" => "显示器刷新率", "gpu" => "GPU", "replay" => "后台回放", _ => finding.Title
            }, "T.Strong", wrap: false));
            stack.Children.Add(header);
            stack.Children.Add(Ui.Text(GameAssistantPresentation.FindingSummary(finding), "T.Body", margin: new Thickness(0, 6, 0, 6)));
            var details = new StackPanel();
            details.Children.Add(Ui.Text(finding.Detail, "T.Small"));
            var quickActions = new WrapPanel();
            // Settings links never become optional checkboxes, since they only open a page.
            var optional = finding.Actions.Where(a => IsOptionalAction(a) && a.Kind != AssistantActionKind.SettingsLink).ToArray();
            // A caption above the checkboxes tells whether one-click applies these items or, for
            // the replay finding, turns them off.
            if (optional.Length > 0)
                stack.Children.Add(Ui.Text(finding.Id == "replay" ? "一键优化时关闭" : "一键优化时应用", "T.Small",
                    margin: new Thickness(0, 4, 0, 4), wrap: false));
            var options = new WrapPanel();
            // Each action gets its name in the details, a checkbox when optional, and its own
            // button labelled by kind.
            foreach (var action in finding.Actions)
            {
                details.Children.Add(Ui.Text(GameAssistantPresentation.ActionName(action), "T.Small",
                    margin: new Thickness(0, 8, 0, 0)));
                if (optional.Contains(action))
                {
                    var item = new CheckBox
                    {
                        Content = Ui.Text(GameAssistantPresentation.ActionName(action)
                            .Replace("关闭 ", "").Replace("配置", ""), "T.Small", wrap: false),
                        IsChecked = selectedOptionalActions.Contains(action.Id),
                        Tag = action.Id,
                        Margin = new Thickness(0, 2, 16, 4),
                        ToolTip = GameAssistantPresentation.ActionConsequence(action)
                    };
                    // The handlers edit the selection set directly; no redraw is needed because
                    // OptimizeAsync reads the set when it runs.
                    item.Checked += (_, _) => selectedOptionalActions.Add(action.Id);
                    item.Unchecked += (_, _) => selectedOptionalActions.Remove(action.Id);
                    options.Children.Add(item);
                }
                var button = Button(action.Kind == AssistantActionKind.SettingsLink ? "打开设置" :
                    action.Kind == AssistantActionKind.DisplayPreview ? "预览" : "确认并应用",
                    () => RunFindingActionAsync(action), "B.Quiet");
                button.Tag = action.Id;
                button.Margin = new Thickness(0, 2, 8, 2);
                // Display previews and settings links (except on the replay finding) go in the
                // visible quick row; every other button sits inside the details expander.
                if (action.Kind == AssistantActionKind.DisplayPreview ||
                    action.Kind == AssistantActionKind.SettingsLink && finding.Id != "replay")
                    quickActions.Children.Add(button);
                else
                    details.Children.Add(button);
            }
            if (options.Children.Count > 0) stack.Children.Add(options);
            details.Children.Add(Button("忽略此项", async () =>
            {
                // The captured checkup makes a button from an older build do nothing once a newer
                // checkup exists.
                if (!CanUseCheckup(checkup)) return;
                await Controller.DismissAssistantFindingAsync(finding.Id);
                Refresh();
            },
            "B.Quiet"));
            if (quickActions.Children.Count > 0) stack.Children.Add(quickActions);
            stack.Children.Add(new Expander { Header = "详情", Content = details, Margin = new Thickness(0, 4, 0, 0) });
            var card = FindingCard(stack);
            card.Tag = finding.Id;
            // Adjustable findings go into the main grid; all others collect under the all-checks
            // expander.
            if (finding.Status == AssistantFindingStatus.ActionAvailable) findingGrid.Children.Add(card);
            else secondary.Children.Add(card);
        }
        ArrangeFindings();
        if (secondary.Children.Count > 0)
            actions.Children.Add(new Expander { Header = "所有检查", Content = secondary, Margin = new Thickness(0, 4, 0, 0) });
        // Dismissed findings get restore buttons grouped in their own expander.
        if (checkup.Findings.Any(x => x.Dismissed))
        {
            var hidden = new StackPanel();
            foreach (var finding in checkup.Findings.Where(x => x.Dismissed))
                hidden.Children.Add(Button($"重新显示 · {finding.Title}", async () =>
                {
                    if (!CanUseCheckup(checkup)) return;
                    await Controller.UndismissAssistantFindingAsync(finding.Id);
                    Refresh();
                }, "B.Quiet"));
            actions.Children.Add(new Expander
            {
                Header = "已忽略的体检提醒",
                Content = hidden,
                Margin = new Thickness(0, 6, 0, 0)
            });
        }
        // A pending display preview gets a banner at the top; keepPreview and previewCountdown are
        // kept so Refresh can update the countdown and the keep button.
        if (checkup.PendingDisplayPreview is { } pending)
        {
            var row = new DockPanel();
            var actionButtons = new WrapPanel();
            keepPreview = Button("保留", async () =>
            {
                if (!CanUseCheckup(checkup)) return;
                await Controller.ConfirmAssistantDisplayPreviewAsync(pending.Id);
                Refresh();
            }, "B.Primary");
            actionButtons.Children.Add(keepPreview);
            actionButtons.Children.Add(Button("立即回退", async () =>
            {
                await Controller.RevertAssistantDisplayPreviewAsync(pending.Id);
                Refresh();
            }));
            DockPanel.SetDock(actionButtons, Dock.Right);
            row.Children.Add(actionButtons);
            // Placeholder text until the next Refresh writes the live countdown.
            previewCountdown = Ui.Text("15 秒内确认，否则回退。", "T.Body", margin: new Thickness(0, 10, 12, 0));
            row.Children.Add(previewCountdown);
            actions.Children.Insert(0, new Border
            {
                BorderBrush = Palette.Accent,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 4, 4, 4),
                Margin = new Thickness(0, 0, 0, 10),
                Child = row
            });
        }
    }
    /// <summary>
    /// Shared card look for findings and settings panels.
    /// </summary>
    static Border FindingCard(FrameworkElement content) => new()
    {
        Background = Palette.Panel,
        BorderBrush = Palette.Line,
        BorderThickness = new Thickness(1),
        Padding = new Thickness(18, 16, 18, 16),
        Margin = new Thickness(0, 0, 10, 10),
        Child = content
    };
    /// <summary>
    /// Two columns from 900 px width, otherwise one; before the first layout ActualWidth is 0,
    /// giving one column.
    /// </summary>
    void ArrangeFindings()
    {
        var columns = findingGrid.ActualWidth >= 900 ? 2 : 1;
        if (findingGrid.ColumnDefinitions.Count != columns)
        {
            findingGrid.ColumnDefinitions.Clear();
            for (var column = 0; column < columns; column++)
                findingGrid.ColumnDefinitions.Add(new ColumnDefinition());
        }
        // Rows are the card count divided by columns, rounded up: 5 cards in 2 columns give 3
        // rows, and card index 4 lands in row 2, column 0.
        var rows = (findingGrid.Children.Count + columns - 1) / columns;
        if (findingGrid.RowDefinitions.Count != rows)
        {
            findingGrid.RowDefinitions.Clear();
            for (var row = 0; row < rows; row++)
                findingGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }
        for (var index = 0; index < findingGrid.Children.Count; index++)
        {
            Grid.SetRow(findingGrid.Children[index], index / columns);
            Grid.SetColumn(findingGrid.Children[index], index % columns);
        }
    }

    /// <summary>
    /// Acts only if the action is, by reference, one of the current checkup's non-dismissed
    /// actions, so buttons from an older checkup or a dismissed finding do nothing.
    /// </summary>
    async Task RunFindingActionAsync(AssistantActionPreview action)
    {
        var checkup = CurrentCheckup;
        if (checkup is null || !CanUseCheckup(checkup) ||
            !checkup.Findings.Where(f => !f.Dismissed).SelectMany(f => f.Actions).Any(a => ReferenceEquals(a, action)))
            return;
        if (action.Kind == AssistantActionKind.SettingsLink)
        {
            outcome.Visibility = Visibility.Visible;
            // Only absolute ms-settings URIs are launched through the shell; any other URI
            // launches nothing.
            if (Uri.TryCreate(action.SettingsUri, UriKind.Absolute, out var uri) && uri.Scheme == "ms-settings")
            {
                try
                {
                    Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
                    outcome.Text = "已打开设置。";
                }
                catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
                {
                    outcome.Text = "无法打开此设置入口。";
                }
            }
            return;
        }
        // Every non-link action needs confirmation, and the checkup is checked again after the
        // dialog.
        if (!await Host.ConfirmAsync(GameAssistantPresentation.ActionName(action), Describe(action), "确认", "取消", true)) return;
        if (!CanUseCheckup(checkup)) return;
        // Display previews start a timed preview; every other kind is applied directly as a single
        // action.
        if (action.Kind == AssistantActionKind.DisplayPreview)
            await Controller.BeginAssistantDisplayPreviewAsync(action.Id);
        else await Controller.ApplyAssistantActionsAsync([action.Id]);
        Refresh();
    }
    /// <summary>
    /// Maps finding status to its badge text, with anything unlisted shown as unknown.
    /// </summary>
    static string FindingStatus(AssistantFindingStatus status) => status switch
    {
        AssistantFindingStatus.ActionAvailable => "可调整",
        AssistantFindingStatus.Healthy => "正常",
        AssistantFindingStatus.SelectionRequired => "待选择",
        AssistantFindingStatus.Blocked => "待处理",
        _ => "未知"
    };
    /// <summary>
    /// Maps outcome status to the text shown after each action title in the result summary.
    /// </summary>
    static string OutcomeStatus(AssistantOutcomeStatus status) => status switch
    {
        AssistantOutcomeStatus.Applied => "已应用",
        AssistantOutcomeStatus.Restored => "已恢复",
        AssistantOutcomeStatus.AlreadyRestored => "已在原始状态",
        AssistantOutcomeStatus.ConfigurationSaved => "配置已关闭（停录未确认）",
        AssistantOutcomeStatus.PreviewStarted => "预览中",
        AssistantOutcomeStatus.Confirmed => "已确认保留",
        AssistantOutcomeStatus.SettingsRequired => "需要手动设置",
        AssistantOutcomeStatus.Rejected => "未执行",
        AssistantOutcomeStatus.ConflictRetained => "已保留外部变更",
        _ => "未完成"
    };

    /// <summary>
    /// Rebuilds the settings section; the shared notice blocks are detached from the previous
    /// build's panel before being added to the new one.
    /// </summary>
    void BuildConfiguration()
    {
        if (configurationNotice.Parent is Panel oldNoticeHost) oldNoticeHost.Children.Remove(configurationNotice);
        if (draftNotice.Parent is Panel oldDraftHost) oldDraftHost.Children.Remove(draftNotice);
        configuration.Children.Clear();
        var preferences = Controller.Preferences;
        // The draft is reloaded from preferences only when there is none or it equals the
        // baseline, so unsaved typing survives rebuilds while an unchanged draft follows the saved
        // values.
        if (recordingDraft is null || recordingDraft == recordingBaseline)
            recordingDraft = recordingBaseline = RecordingDraft.From(preferences);
        // Inverted meaning: checked stops recording; disabled while the monitoring controller is
        // busy.
        var recording = new CheckBox
        {
            Content = "不再记录游戏表现", IsChecked = !preferences.GameRecordingEnabled,
            IsEnabled = !Controller.MonitoringBusy,
            Margin = new Thickness(0, 16, 0, 14)
        };
        var autoPopup = new ReportPopupPreference(Controller, "不再弹出性能报告")
        { Margin = new Thickness(0, 0, 0, 14) };
        // Both directions share one handler that reads the checkbox state.
        recording.Checked += RecordingPreferenceChanged; recording.Unchecked += RecordingPreferenceChanged;
        var apps = new TextBox { Text = recordingDraft.Applications, Width = 70, Margin = new Thickness(8, 0, 16, 0) };
        var background = new TextBox { Text = recordingDraft.Background, Width = 70, Margin = new Thickness(8, 0, 16, 0) };
        // Every keystroke replaces the draft and clears any validation error.
        apps.TextChanged += (_, _) => UpdateDrafts();
        background.TextChanged += (_, _) => UpdateDrafts();
        var recordingPanel = new StackPanel();
        recordingPanel.Children.Add(Ui.Text("记录", "T.Heading", size: 18, wrap: false));
        recordingPanel.Children.Add(recording);
        recordingPanel.Children.Add(autoPopup);
        recordingPanel.Children.Add(draftNotice);
        recordingPanel.Children.Add(configurationNotice);
        UpdateDraftNotice();
        var thresholds = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        thresholds.Children.Add(Ui.Text("应用", "T.Small", wrap: false));
        thresholds.Children.Add(apps);
        thresholds.Children.Add(Ui.Text("后台", "T.Small", wrap: false));
        thresholds.Children.Add(background);
        var ruleControls = new StackPanel();
        ruleControls.Children.Add(thresholds);
        ruleControls.Children.Add(Button("保存提醒设置", SaveRecordingPreferencesAsync, "B.Primary"));
        recordingPanel.Children.Add(new Expander
        {
            Header = "数量提醒",
            Content = ruleControls,
            Margin = new Thickness(0, 18, 0, 0)
        });
        var gamesPanel = new StackPanel();
        gamesPanel.Children.Add(Ui.Text("游戏", "T.Heading", size: 18, wrap: false).With(block =>
            block.Margin = new Thickness(0, 0, 0, 12)));
        var selections = Controller.RecordingSelections;
        // Recognition ids already chosen for automatic optimization decide each game's checkbox
        // state.
        var optimized = Controller.OptimizationSelections
            .Select(x => x.Query.RecognitionId).ToHashSet(StringComparer.Ordinal);
        foreach (var selection in selections)
        {
            var row = new Grid { MinHeight = 52, Margin = new Thickness(0, 4, 0, 4) };
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var labels = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            labels.Children.Add(Ui.Text(selection.Label, "T.Strong", wrap: true));
            if (!preferences.GameRecordingEnabled)
                labels.Children.Add(Ui.Text("表现记录已关闭", "T.Small", Palette.InkFaint, margin: new Thickness(0, 4, 0, 0), wrap: false));
            row.Children.Add(labels);
            var optimizeGame = new CheckBox
            {
                Content = "自动优化",
                IsChecked = optimized.Contains(selection.Query.RecognitionId),
                IsEnabled = !Controller.OptimizationBusy && !Controller.AssistantBusy,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(16, 0, 0, 0)
            };
            AutomationProperties.SetName(optimizeGame, selection.Label + " · 自动优化");
            // Ticking a game asks for confirmation only when CPU or power automation is on, and
            // the preview text covers only the enabled parts; cancelling rebuilds the settings,
            // which resets the checkbox to the saved state.
            RoutedEventHandler optimizationChanged = async (_, _) =>
            {
                if (optimizeGame.IsChecked == true)
                {
                    var snapshot = Controller.Preferences;
                    // Disabled parts yield null and OfType<string> removes them, so only enabled
                    // previews are joined.
                    var description = string.Join("\n\n", new[]
                    {
                        snapshot.GameOptimizationEnabled
                            ? GameAssistantPresentation.ResourcePreviewFor(
                                snapshot.GameCpuPriority, snapshot.GameExecutionQos, snapshot.GameCpuAffinity)
                            : null,
                        snapshot.GamePowerOptimizationEnabled
                            ? GameAssistantPresentation.PowerPreviewFor(
                                snapshot.GameWindowsPerformance, snapshot.GameOemPerformance)
                            : null
                    }.OfType<string>());
                    if ((snapshot.GameOptimizationEnabled || snapshot.GamePowerOptimizationEnabled) &&
                        !await Host.ConfirmAsync("加入自动优化？", $"{selection.Label}\n{description}", "加入", "取消", false))
                    {
                        BuildConfiguration();
                        Refresh();
                        return;
                    }
                    await Controller.AddOptimizationProductAsync(selection.Query.RecognitionId, false);
                }
                else await Controller.RemoveOptimizationSelectionAsync(selection.Query.RecognitionId);
                // Rebuilding after the controller call shows the saved state, including a change
                // the controller did not make.
                BuildConfiguration();
                Refresh();
            };
            optimizeGame.Checked += optimizationChanged;
            optimizeGame.Unchecked += optimizationChanged;
            row.Children.Add(optimizeGame.In(column: 1, row: 0));
            gamesPanel.Children.Add(row);
        }
        if (selections.Count == 0) gamesPanel.Children.Add(Ui.Text("还没有识别到游戏。", "T.Body", Palette.InkFaint));
        var layout = new Grid();
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(340) });
        layout.ColumnDefinitions.Add(new ColumnDefinition());
        var recordingCard = FindingCard(recordingPanel);
        var gamesCard = FindingCard(gamesPanel);
        layout.Children.Add(recordingCard);
        layout.Children.Add(gamesCard.In(column: 1, row: 0));
        // At 820 px or more the games card sits beside the 340 px recording card; narrower, it
        // moves below and the second column collapses to zero width.
        layout.SizeChanged += (_, _) =>
        {
            var wide = layout.ActualWidth >= 820;
            layout.ColumnDefinitions[0].Width = wide ? new GridLength(340) : new GridLength(1, GridUnitType.Star);
            layout.ColumnDefinitions[1].Width = wide ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
            // The two auto-height rows are added once, on the first size change.
            if (layout.RowDefinitions.Count == 0)
            {
                layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            Grid.SetColumn(gamesCard, wide ? 1 : 0);
            Grid.SetRow(gamesCard, wide ? 0 : 1);
        };
        configuration.Children.Add(layout);

        // Captures this build's text boxes, so the draft always reflects the boxes currently
        // shown.
        void UpdateDrafts()
        {
            configurationValidation = null;
            recordingDraft = new RecordingDraft(apps.Text, background.Text);
            UpdateDraftNotice();
        }

        // Resends every other recording preference unchanged with the new recording state, then
        // rebuilds so the checkbox and the per-game notes match the saved state.
        async void RecordingPreferenceChanged(object sender, RoutedEventArgs args)
        {
            var p = Controller.Preferences;
            await Controller.SetGameRecordingAsync(recording.IsChecked != true,
                p.GameReportAutoPopup,
                p.ApplicationWarningThreshold, p.BackgroundWarningThreshold,
                p.MonitoringGpuId);
            BuildConfiguration();
            Refresh();
        }
    }

    /// <summary>
    /// Rebuilds the game optimization panel only when its signature changes; the signature includes
    /// busy flags, messages, preferences, chosen games and every optimization action's process,
    /// birth time, kind and state.
    /// </summary>
    void BuildGamePriority()
    {
        var p = Controller.Preferences;
        var optimization = Controller.OptimizationStatus;
        var selections = Controller.OptimizationSelections;
        var signature = string.Join('#', Controller.OptimizationBusy, Controller.AssistantBusy,
            Controller.OptimizationMessage, Controller.AutomaticPowerMessage, p.GameOptimizationEnabled,
            p.GameCpuPriority, p.GameExecutionQos, p.GameCpuAffinity, p.GamePowerOptimizationEnabled,
            p.GameWindowsPerformance, p.GameOemPerformance, string.Join(",", selections.Select(s => s.Query.RecognitionId)),
            optimization.Enabled, optimization.RunningSessions, optimization.PendingRecovery,
            string.Join(",", optimization.Actions.Select(a => $"{a.ProcessId}:{a.BirthUtcTicks}:{a.Kind}:{a.State}")));
        if (signature == prioritySignature) return;
        prioritySignature = signature;
        gamePriority.Children.Clear();
        gamePriority.Children.Add(Ui.Text("游戏运行优化", "T.Heading", size: 18, wrap: false));
        gamePriority.Children.Add(Ui.Text(selections.Count == 0
            ? "尚未选择游戏。在上方游戏列表勾选“自动优化”，再开启下面的功能。"
            : $"适用于上方选中的 {selections.Count} 个游戏；游戏运行时应用，结束后恢复。",
            "T.Small", Palette.InkSoft, margin: new Thickness(0, 6, 0, 18)));
        var cpuPanel = new StackPanel();
        var powerPanel = new StackPanel();
        cpuPanel.Children.Add(Ui.Text("CPU 调度", "T.Strong", size: 15,
            margin: new Thickness(0, 0, 0, 12), wrap: false));
        powerPanel.Children.Add(Ui.Text("电源模式", "T.Strong", size: 15,
            margin: new Thickness(0, 0, 0, 12), wrap: false));
        // Enabling asks for confirmation with a CPU preview; on cancel the signature is cleared
        // and Refresh rebuilds the panel, which puts the toggle back off.
        var groupToggle = PriorityToggle(Controller.GameOptimizationActive, async value =>
        {
            if (value && !await Host.ConfirmAsync("启用自动 CPU 调度？",
                GameAssistantPresentation.ResourcePreviewFor(p.GameCpuPriority, p.GameExecutionQos, p.GameCpuAffinity), "启用", "取消", false)) { prioritySignature = ""; Refresh(); return; }
            await Controller.SetGameOptimizationAsync(value, p.GameCpuPriority, p.GameExecutionQos);
        }); groupToggle.IsEnabled = !Controller.OptimizationBusy;
        PriorityRow("随游戏自动应用", groupToggle, cpuPanel);
        // Status follows a chain: not active, then waiting for the controller to enable, then
        // running sessions counted, else waiting for a chosen game.
        var groupStatus = !Controller.GameOptimizationActive ? "未启用，已选的调整项不会应用。" :
            !optimization.Enabled ? "等待应用设置。" : optimization.RunningSessions > 0
            ? $"已启用 · {optimization.RunningSessions} 个游戏运行中。" : "已启用，等待所选游戏运行。";
        if (optimization.PendingRecovery > 0) groupStatus += $" {optimization.PendingRecovery} 项等待恢复。";
        cpuPanel.Children.Add(Ui.Text(groupStatus, "T.Small", Palette.InkSoft, wrap: true));
        if (Controller.OptimizationMessage is { Length: > 0 } message)
            cpuPanel.Children.Add(Ui.Text(message, "T.Small", Palette.AttentionInk,
                margin: new Thickness(0, 6, 0, 0), wrap: true));
        var cpuOptions = new StackPanel();
        cpuOptions.Children.Add(Ui.Text(Controller.GameOptimizationActive
            ? "关闭自动应用后可修改以下选项。"
            : "以下选项仅保存配置，开启自动应用后才会生效。",
            "T.Small", Palette.InkSoft, margin: new Thickness(0, 0, 0, 12)));
        // Each sub-option resends the full CPU settings with one value changed; they are editable
        // only while automation is off and the controller idle.
        var priority = PriorityToggle(p.GameCpuPriority,
            async value => await Controller.SetGameOptimizationAsync(p.GameOptimizationEnabled, value, p.GameExecutionQos));
        var qos = PriorityToggle(p.GameExecutionQos,
            async value => await Controller.SetGameOptimizationAsync(p.GameOptimizationEnabled, p.GameCpuPriority, value));
        // The switch maps on to preferring performance cores and off to the system default policy.
        var affinity = PriorityToggle(p.GameCpuAffinity == GameCpuAffinityPolicy.PreferPerformanceCores,
            async value => await Controller.SetGameOptimizationAsync(p.GameOptimizationEnabled,
                p.GameCpuPriority, p.GameExecutionQos, value
                    ? GameCpuAffinityPolicy.PreferPerformanceCores : GameCpuAffinityPolicy.SystemDefault));
        priority.IsEnabled = qos.IsEnabled = affinity.IsEnabled =
            !Controller.OptimizationBusy && !Controller.GameOptimizationActive;
        PriorityRow("提高进程优先级", priority, cpuOptions, "普通 → 高于普通，让游戏在 CPU 繁忙时优先获得调度。");
        PriorityRow("关闭进程节能", qos, cpuOptions, "关闭游戏进程的节能执行模式，可能增加功耗。");
        PriorityRow("优先使用高性能核心", affinity, cpuOptions, "仅对性能等级不同的核心生效；减少可用核心可能使多线程游戏变慢。");
        affinity.ToolTip = "使用进程默认 CPU Sets；保留游戏自己设置的线程 CPU Sets 和硬亲和度。";
        // The disclosure header lists the chosen options, or says none is chosen when all are off.
        string[] selectedCpuOptions = new[]
        {
            p.GameCpuPriority ? "进程优先级" : null,
            p.GameExecutionQos ? "关闭进程节能" : null,
            p.GameCpuAffinity == GameCpuAffinityPolicy.PreferPerformanceCores ? "高性能核心" : null
        }.OfType<string>().ToArray();
        cpuOptionsDisclosure.Header = "调整选项 · " + (selectedCpuOptions.Length == 0
            ? "尚未选择" : string.Join("、", selectedCpuOptions));
        cpuOptionsDisclosure.Content = cpuOptions;
        // Detached from the previous build's panel before joining the new one.
        if (cpuOptionsDisclosure.Parent is Panel oldCpuHost)
            oldCpuHost.Children.Remove(cpuOptionsDisclosure);
        cpuPanel.Children.Add(cpuOptionsDisclosure);
        // Enabling power automation asks for confirmation with a power preview; cancelling forces
        // a rebuild that resets the toggle.
        var powerToggle = PriorityToggle(p.GamePowerOptimizationEnabled, async value =>
        {
            if (value && !await Host.ConfirmAsync("启用自动电源调整？", GameAssistantPresentation.PowerPreviewFor(p.GameWindowsPerformance, p.GameOemPerformance), "启用", "取消", false)) { prioritySignature = ""; Refresh(); return; }
            await Controller.SetGamePowerOptimizationAsync(value, p.GameWindowsPerformance, p.GameOemPerformance);
        }); powerToggle.IsEnabled = !Controller.AssistantBusy;
        PriorityRow("接电时自动应用", powerToggle, powerPanel);
        powerPanel.Children.Add(Ui.Text(!p.GamePowerOptimizationEnabled ? "未启用，已选的电源模式不会应用。"
            : "已启用 · " + Controller.AutomaticPowerMessage, "T.Small", Palette.InkSoft));
        // While automation is off, a power message other than the off state is highlighted.
        if (!p.GamePowerOptimizationEnabled && Controller.AutomaticPowerMessage != "已关闭")
            powerPanel.Children.Add(Ui.Text(Controller.AutomaticPowerMessage, "T.Small", Palette.AttentionInk,
                margin: new Thickness(0, 6, 0, 0)));
        // These switches pass false for enabled; they are editable only while power automation is
        // off, so saving them keeps it off.
        var windows = PriorityToggle(p.GameWindowsPerformance,
            async value => await Controller.SetGamePowerOptimizationAsync(false, value, p.GameOemPerformance));
        var oem = PriorityToggle(p.GameOemPerformance,
            async value => await Controller.SetGamePowerOptimizationAsync(false, p.GameWindowsPerformance, value));
        windows.IsEnabled = oem.IsEnabled = !Controller.AssistantBusy && !p.GamePowerOptimizationEnabled;
        var powerOptions = new StackPanel();
        powerOptions.Children.Add(Ui.Text(p.GamePowerOptimizationEnabled
            ? "关闭自动应用后可修改以下选项。"
            : "以下选项仅保存配置，开启自动应用后才会生效。",
            "T.Small", Palette.InkSoft, margin: new Thickness(0, 0, 0, 12)));
        PriorityRow("Windows 最佳性能", windows, powerOptions, "调整 Windows 电源模式。");
        PriorityRow("厂商性能模式", oem, powerOptions, "使用设备支持的厂商性能预设。");
        string[] selectedPowerOptions = new[]
        {
            p.GameWindowsPerformance ? "Windows 最佳性能" : null,
            p.GameOemPerformance ? "厂商性能模式" : null
        }.OfType<string>().ToArray();
        powerOptionsDisclosure.Header = "调整选项 · " + (selectedPowerOptions.Length == 0
            ? "尚未选择" : string.Join("、", selectedPowerOptions));
        powerOptionsDisclosure.Content = powerOptions;
        if (powerOptionsDisclosure.Parent is Panel oldPowerHost)
            oldPowerHost.Children.Remove(powerOptionsDisclosure);
        powerPanel.Children.Add(powerOptionsDisclosure);
        // Below 820 px the power box moves under the CPU box and the second column collapses;
        // margins swap between a side gap and a top gap.
        var groups = new Grid();
        groups.ColumnDefinitions.Add(new ColumnDefinition());
        groups.ColumnDefinitions.Add(new ColumnDefinition());
        groups.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        groups.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var cpuPanelHost = new Border
        {
            VerticalAlignment = VerticalAlignment.Top,
            BorderBrush = Palette.Line,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(16),
            Child = cpuPanel
        };
        var powerPanelHost = new Border
        {
            VerticalAlignment = VerticalAlignment.Top,
            BorderBrush = Palette.Line,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(16),
            Child = powerPanel
        };
        groups.Children.Add(cpuPanelHost);
        groups.Children.Add(powerPanelHost);
        groups.SizeChanged += (_, _) =>
        {
            var stacked = groups.ActualWidth < 820;
            groups.ColumnDefinitions[1].Width = stacked ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
            Grid.SetRow(powerPanelHost, stacked ? 1 : 0);
            Grid.SetColumn(powerPanelHost, stacked ? 0 : 1);
            cpuPanelHost.Margin = new Thickness(0, 0, stacked ? 0 : 12, 0);
            powerPanelHost.Margin = new Thickness(0, stacked ? 12 : 0, 0, 0);
        };
        gamePriority.Children.Add(groups);
        // Shown whenever any CPU or power automation is on, a recovery is pending, or the power
        // message is not the off state.
        var disable = Action("关闭全部优化并恢复", "B.Ghost"); disable.HorizontalAlignment = HorizontalAlignment.Right;
        disable.Margin = new Thickness(0, 14, 0, 0); disable.Visibility =
            p.GameOptimizationEnabled || optimization.Enabled || optimization.PendingRecovery > 0
            || p.GamePowerOptimizationEnabled || Controller.AutomaticPowerMessage != "已关闭"
            ? Visibility.Visible : Visibility.Collapsed;
        disable.IsEnabled = !Controller.OptimizationBusy && !Controller.AssistantBusy;
        // Turns off CPU and power automation together, keeping the chosen options, and waits for
        // both.
        disable.Click += async (_, _) => await Task.WhenAll(
            Controller.SetGameOptimizationAsync(false, p.GameCpuPriority, p.GameExecutionQos),
            Controller.SetGamePowerOptimizationAsync(false, p.GameWindowsPerformance, p.GameOemPerformance));
        gamePriority.Children.Add(disable);
        // The log shows the last eight actions, mapping kinds other than CpuPriority and
        // CpuAffinity to the process power-saving label.
        if (optimization.Actions.Count > 0)
        {
            var actionLog = new StackPanel();
            foreach (var item in optimization.Actions.TakeLast(8))
                actionLog.Children.Add(Ui.Text(
                    $"{item.ImageName} · {(item.Kind == "CpuPriority" ? "进程优先级" : item.Kind == "CpuAffinity" ? "高性能核心偏好" : "进程节能")}" +
                    $" · {GameAssistantPresentation.OptimizationState(item.State)}", "T.Small", wrap: false));
            gamePriority.Children.Add(new Expander { Header = "操作详情", Content = actionLog, Margin = new Thickness(0, 8, 0, 0) });
        }
    }

    /// <summary>
    /// After the change completes the signature is cleared, so Refresh rebuilds the panel from the
    /// new preferences.
    /// </summary>
    CheckBox PriorityToggle(bool value, Func<bool, Task> changed) =>
        Toggle(value, async enabled =>
        {
            await changed(enabled);
            prioritySignature = "";
            Refresh();
        });

    /// <summary>
    /// The switch is docked to the right of its label; the title and description also become its
    /// accessible name and help text.
    /// </summary>
    static void PriorityRow(string title, CheckBox control, Panel host, string? description = null)
    {
        var row = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 10) };
        row.Children.Add(control.Docked(Dock.Right));
        var labels = new StackPanel { Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center };
        labels.Children.Add(Ui.Text(title, "T.Base", size: 13, wrap: true));
        if (description is not null) labels.Children.Add(Ui.Text(description, "T.Small", Palette.InkSoft, margin: new Thickness(0, 4, 0, 0), wrap: true));
        row.Children.Add(labels);
        AutomationProperties.SetName(control, title);
        if (description is not null) AutomationProperties.SetHelpText(control, description);
        host.Children.Add(row);
    }

    /// <summary>
    /// Switch-styled checkbox whose Checked and Unchecked events report true and false.
    /// </summary>
    static CheckBox Toggle(bool value, Action<bool> changed)
    {
        var toggle = new CheckBox { Style = Look("C.Switch"), IsChecked = value };
        toggle.Checked += (_, _) => changed(true);
        toggle.Unchecked += (_, _) => changed(false);
        return toggle;
    }

    /// <summary>
    /// Visible only while a draft exists and differs from the saved baseline.
    /// </summary>
    void UpdateDraftNotice() =>
        draftNotice.Visibility = recordingDraft is not null && recordingDraft != recordingBaseline
            ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Both texts must parse as integers greater than 0; input such as "5" and "abc", or "0", sets
    /// the validation message and saves nothing.
    /// </summary>
    async Task SaveRecordingPreferencesAsync()
    {
        var draft = recordingDraft;
        if (draft is null || Controller.MonitoringBusy) return;
        if (!int.TryParse(draft.Applications, out var apps) ||
            !int.TryParse(draft.Background, out var background) || apps <= 0 || background <= 0)
        {
            configurationValidation = "请输入大于 0 的提醒数量。";
            Refresh();
            return;
        }
        configurationValidation = null;
        var controller = Controller;
        await controller.SetGameRecordingAsync(controller.Preferences.GameRecordingEnabled,
            controller.Preferences.GameReportAutoPopup,
            apps, background, controller.Preferences.MonitoringGpuId);
        // A controller replaced during the await belongs to another attachment, so this page's
        // state is left alone.
        if (!ReferenceEquals(controller, Controller)) return;
        var confirmed = controller.Preferences;
        // The baseline moves to the draft only when the saved preferences now hold both numbers;
        // otherwise the unsaved notice stays.
        if (confirmed.ApplicationWarningThreshold == apps &&
            confirmed.BackgroundWarningThreshold == background)
            recordingBaseline = draft;
        Refresh();
    }

    /// <summary>
    /// Rebuilds the live session buttons, shown only when more than one session is live, and, while
    /// the history section is visible, the report list and pager.
    /// </summary>
    void BuildHistory()
    {
        history.Children.Clear();
        liveSessions.Children.Clear();
        foreach (var session in Controller.MonitoringStatus.Sessions.Count > 1
            ? Controller.MonitoringStatus.Sessions
            : Array.Empty<GameMonitoringSession>())
            liveSessions.Children.Add(Button($"查看当前快照 · {Label(session.RecognitionId)}",
                () => ShowReportAsync(session.RecordingId)));
        if (!pageShown || selectedSection != "history") return;
        var reports = historyData?.Reports ?? [];
        foreach (var item in reports)
        {
            var captured = item.Performance.RecordingId;
            history.Children.Add(Button(
                $"{Label(item.Performance.RecognitionId)} · {Ui.Stamp(item.EndedAt)} · {GameMonitoringView.EndReason(item.Performance.EndReason)}",
                () => ShowReportAsync(captured)));
        }
        // Empty-list text distinguishes loading, a failed read (no page), an incomplete page and
        // no reports at all.
        if (reports.Count == 0) history.Children.Add(Ui.Text(
            historyLoading ? "正在读取报告…" : historyData is null ? "读取失败，请重试。" :
            historyData.Incomplete ? "本页没有可读取的报告。" : "还没有报告。", "T.Small", wrap: false));
        var pager = new WrapPanel();
        // Pager buttons are hidden during a read so navigation cannot start overlapping loads.
        if (!historyLoading)
        {
            if (historyPrevious.Count > 0)
                pager.Children.Add(Button("上一页", async () =>
                {
                    // Going back restores the cursor saved when moving forward.
                    historyCursor = historyPrevious.Pop();
                    await LoadHistoryAsync();
                }));
            if (historyData is { } loaded)
            {
                // Pages hold 20 reports and the total is rounded up with at least one page: 45
                // reports give (45 + 19) / 20 = 3 pages.
                pager.Children.Add(Ui.Text($"第 {historyPrevious.Count + 1} / {Math.Max(1, (loaded.TotalReports + 19) / 20)} 页", "T.Small", wrap: false));
                if (loaded.NextCursor is { } next)
                    pager.Children.Add(Button("下一页", async () =>
                    {
                        // The current cursor, null on the first page, is saved so the previous
                        // button can return to it.
                        historyPrevious.Push(historyCursor);
                        historyCursor = next;
                        await LoadHistoryAsync();
                    }));
            }
            pager.Children.Add(Button("刷新", async () =>
            {
                // Refresh restarts at the first page and forgets the back stack.
                historyCursor = null;
                historyPrevious.Clear();
                await LoadHistoryAsync();
            }));
        }
        history.Children.Add(pager);
    }

    /// <summary>
    /// Takes a new request number and the revision before reading, so a change during the read
    /// leaves the revisions unequal and Refresh reloads later; the list shows the loading state
    /// meanwhile.
    /// </summary>
    async Task LoadHistoryAsync()
    {
        var request = ++historyRequest;
        var controller = Controller;
        var revision = controller.MonitoringStatus.HistoryRevision;
        historyLoading = true;
        historyData = null;
        reportReadMessage = null;
        BuildHistory();
        var page = await controller.ReadGameMonitoringHistoryAsync(historyCursor);
        // The result is dropped if a newer read started, the page was hidden, the user left the
        // history section, or the controller was replaced.
        if (request != historyRequest || !pageShown ||
            selectedSection != "history" || !ReferenceEquals(controller, Controller)) return;
        historyLoading = false;
        historyData = page;
        historyRevision = revision;
        BuildHistory();
        // An incomplete page sets a notice that is shown at once without a full Refresh.
        reportReadMessage = page?.Incomplete == true ? "部分报告未能读取。" : null;
        reportNotice.Text = reportReadMessage ?? "";
        reportNotice.Visibility = reportNotice.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Prefers the label of a matching recording selection, otherwise the controller's presentation
    /// display name for the id.
    /// </summary>
    string Label(string id) =>
        Controller.RecordingSelections.FirstOrDefault(x => x.Query.RecognitionId == id)?.Label ??
        Controller.Presentation.DisplayName(null, id);

    /// <summary>
    /// Reads one report and, if it is still wanted, selects it and switches to monitoring; a
    /// missing report sets a retry message and keeps the current selection.
    /// </summary>
    async Task ShowReportAsync(Guid id)
    {
        var request = ++reportRequest;
        var controller = Controller;
        var report = await controller.ReadGameMonitoringReportAsync(id);
        if (request != reportRequest || !pageShown || !ReferenceEquals(controller, Controller)) return;
        if (report is null)
        {
            reportReadMessage = "所选报告未能读取，请重试。";
            Refresh();
            return;
        }
        selectedReport = report;
        selectedReportId = id;
        Refresh();
        // ShowSection bumps reportRequest and clears the read message, but keeps selectedReport
        // because the target is monitoring, and passes it to the view.
        ShowSection("monitoring");
    }
}
