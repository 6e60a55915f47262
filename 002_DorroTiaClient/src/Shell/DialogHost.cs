/*
 * Runs one modal overlay at a time over the window: a centered card on a scrim that shows
 * confirmations, tile and list choices, notices and a large region-and-route picker. Every dialog
 * goes through Open, which fills the shared card, stores a TaskCompletionSource in pending and
 * returns its task. Complete is the single exit: it resolves that task, hides the overlay and
 * gives keyboard focus back. Buttons complete with a key string, while close controls, a click on
 * the bare scrim and Esc complete with null. Opening a new dialog answers any live one with null
 * first, and each public method turns the string into its own result.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Ui = DorroTia.Client.Visual.Ui;
using Palette = DorroTia.Client.Visual.Palette;
using Type = DorroTia.Client.Visual.Type;

namespace DorroTia.Client.Shell;

/// <summary>全局对话层：确认、选择、线路选择与运行中的反馈。点击遮罩或按 Esc 取消。</summary>
public sealed class DialogHost : Grid
{
    /// <summary>
    /// Content stack of the standard card; Open clears and refills it for each dialog, and the
    /// route picker bypasses it by swapping card.Child.
    /// </summary>
    private readonly StackPanel body = new();
    /// <summary>
    /// Task source of the dialog now shown; null means closed, which IsOpen reports and Complete
    /// uses to ignore any second answer.
    /// </summary>
    private TaskCompletionSource<string?>? pending;
    /// <summary>
    /// The one card all dialogs share; Open resets it to 460 px wide with automatic height, and
    /// PickAsync and the route picker resize it only after Open returns.
    /// </summary>
    private readonly Border card;
    /// <summary>
    /// Wraps body so tall content scrolls within the height cap that the SizeChanged handler puts
    /// on the card.
    /// </summary>
    private readonly ScrollViewer scroll;
    /// <summary>
    /// DialogKey of the last notice opened by ShowNotice; a notice with the same key updates text
    /// instead of opening again.
    /// </summary>
    private string? noticeKey;
    /// <summary>
    /// Element that had keyboard focus before the first of a chain of dialogs opened; Complete
    /// hands focus back to it.
    /// </summary>
    private System.Windows.IInputElement? returnFocus;
    /// <summary>
    /// Text blocks of the open notice; Open nulls them for every dialog, so ShowNotice never writes
    /// into a different one.
    /// </summary>
    private TextBlock? noticeTitle;
    private TextBlock? noticeDetail;

    public async Task<RoutePickerResult?> PickRouteListAsync(
        string title,
        IReadOnlyList<DorroTia.Client.Core.RouteChoice> routes,
        bool allowAutomatic,
        bool automaticSelected,
        Action<IReadOnlyList<DorroTia.Client.Product.Services.RouteSelectionCandidate>>? visibleEntriesChanged = null,
        IReadOnlyList<DorroTia.Client.Product.Services.RouteRegion>? regions = null,
        Func<IReadOnlyList<DorroTia.Client.Product.Services.RouteSelectionCandidate>, bool,
            DorroTia.Client.Product.Services.RouteSelectionCandidate?>? recommend = null,
        string? initialRegion = null,
        IReadOnlyList<string>? modes = null,
        string? selectedMode = null,
        Action<string>? modeChanged = null)
    {
        // The finally block stops this one-second timer and aborts any queued viewport report, and
        // finished turns any report that still runs into a no-op.
        System.Windows.Threading.DispatcherTimer? refresh = null;
        System.Windows.Threading.DispatcherOperation? viewportUpdate = null;
        var finished = false;
        // Set by Commit: true only for a double-click commit, false for the start button.
        var returnHome = false;
        // Region id to display name; ToDictionary throws if two regions share an id. Route regions
        // missing from this map are grouped as unknown.
        var regionNames = (regions ?? []).ToDictionary(
            region => region.RegionId,
            region => region.DisplayName,
            StringComparer.Ordinal);
        // Maps each route's region to its id, or to the empty string when the id is missing or
        // unlisted; only whether that empty entry exists is used below.
        var knownRegions = routes
            .Select(choice =>
            {
                var regionId = choice.Candidate?.ExitRegionId;
                return regionId is not null && regionNames.ContainsKey(regionId) ? regionId : "";
            })
            .ToHashSet(StringComparer.Ordinal);
        // Filter entries: "全部" with a null id meaning no filter, then every supplied region in
        // order, even one with no routes, then "未知" with id "" only when some route has no known
        // region.
        var regionChoices = new List<RouteRegionChoice> { new(null, "全部") };
        regionChoices.AddRange((regions ?? []).Select(region => new RouteRegionChoice(region.RegionId, region.DisplayName)));
        if (knownRegions.Contains("")) regionChoices.Add(new RouteRegionChoice("", "未知"));
        try
        {
            // Uses the same empty-string rule as knownRegions, so filtering by the "未知" entry
            // matches exactly the routes that produced it.
            static string RegionKey(DorroTia.Client.Core.RouteChoice choice, IReadOnlyDictionary<string, string> names)
            {
                var regionId = choice.Candidate?.ExitRegionId;
                return regionId is not null && names.ContainsKey(regionId) ? regionId : "";
            }

            // Falls back to "未知" because the empty key is never in the map.
            static string RegionName(DorroTia.Client.Core.RouteChoice choice, IReadOnlyDictionary<string, string> names)
                => names.GetValueOrDefault(RegionKey(choice, names)) ?? "未知";

            // The fill callback ignores the body panel and puts its own grid into card.Child; Open
            // has already reset the card, so the 820 by 600 size is set after this call.
            var picked = Open("", "", panel =>
            {
                // First route flagged Selected; with no flagged route the default tuple yields a
                // null choice.
                var current = routes.Select((choice, index) => (choice, index)).FirstOrDefault(item => item.choice.Selected).choice;

                Grid root;
                ListBox list;
                ListBox regionList;
                // True means a row is pinned and commit returns its key; false means smart
                // matching, where Render selects the recommended row and commit returns an
                // @automatic or @region: string.
                bool manualSelection = !automaticSelected;
                // True while Render swaps ItemsSource, so the SelectionChanged that causes is not
                // taken as a user pick; rendered holds the last rendered signature.
                bool rendering = false;
                string? rendered = null;
                TextBox search;
                TextBlock routeCount;
                // Key of the row to keep selected; keys are indexes into routes, so the third
                // route is "2" however the list is filtered or sorted.
                string? selected = current is null ? null : routes.ToList().IndexOf(current).ToString(System.Globalization.CultureInfo.InvariantCulture);
                TextBlock empty;
                Button use;
                TextBlock summary;
                // Three rows: header, the region and route columns taking the remaining height,
                // and the footer.
                root = new Grid();
                root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                root.RowDefinitions.Add(new RowDefinition());
                root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                card.Child = root;
                var header = new DockPanel { Margin = new Thickness(0, 0, 0, 20) };
                var close = new Button { Content = "×", Style = (Style)FindResource("B.Quiet"), MinWidth = 32, FontSize = 23, VerticalAlignment = VerticalAlignment.Top };
                AutomationProperties.SetName(close, "关闭线路选择");
                close.Click += (_, _) => Complete(null);
                DockPanel.SetDock(close, Dock.Right);
                header.Children.Add(close);
                var headerText = new StackPanel();
                headerText.Children.Add(Ui.Text("选择区服与线路", "T.Heading", null, 20));
                headerText.Children.Add(Ui.Text(title, "T.Body", null, 12, new Thickness(0, 5, 0, 0)));
                header.Children.Add(headerText);
                root.Children.Add(header);
                var content = new Grid();
                Grid.SetRow(content, 1);
                root.Children.Add(content);
                // Region column takes one share and routes three, with a 20 px gap; at the full
                // 820 px the card leaves 762 px inside border and padding, so 742 px split into
                // about 185.5 and 556.5.
                content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 132 });
                content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
                content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
                var regionPane = new DockPanel();
                content.Children.Add(regionPane);
                var regionHeader = Ui.Text("区服", "T.Small", null, margin: new Thickness(10, 0, 0, 12));
                DockPanel.SetDock(regionHeader, Dock.Top);
                regionPane.Children.Add(regionHeader);
                Button? automatic = null;
                // The smart-matching button exists only when allowed; its Primary or Ghost style
                // is the visible sign of the active mode, switched by Engage and the region
                // handlers.
                if (allowAutomatic)
                {
                    automatic = new Button
                    {
                        Content = "智能匹配",
                        Style = (Style)FindResource(automaticSelected ? "B.Primary" : "B.Ghost"),
                        MinHeight = 38,
                        Margin = new Thickness(0, 0, 0, 10),
                    };
                    DockPanel.SetDock(automatic, Dock.Top);
                    regionPane.Children.Add(automatic);
                }
                // SelectedIndex 0 starts on "全部", the no-filter entry, before initialRegion may
                // change it.
                regionList = new ListBox
                {
                    BorderThickness = new Thickness(0),
                    Background = Palette.PaperDeep,
                    Foreground = Palette.Ink,
                    FontFamily = Type.Text,
                    FontSize = 13,
                    ItemContainerStyle = RouteItemStyle(),
                    VerticalContentAlignment = VerticalAlignment.Top,
                    ItemsSource = regionChoices,
                    DisplayMemberPath = nameof(RouteRegionChoice.Name),
                    SelectedIndex = 0,
                };
                ScrollViewer.SetVerticalScrollBarVisibility(regionList, ScrollBarVisibility.Auto);
                ScrollViewer.SetHorizontalScrollBarVisibility(regionList, ScrollBarVisibility.Disabled);
                AutomationProperties.SetName(regionList, "按地区筛选线路");
                regionPane.Children.Add(regionList);

                var listPane = new DockPanel();
                Grid.SetColumn(listPane, 2);
                content.Children.Add(listPane);
                search = new TextBox
                {
                    Tag = "搜索线路、地区或城市",
                    Style = (Style)FindResource("F.Text"),
                    Margin = new Thickness(0, 0, 0, 12),
                };
                AutomationProperties.SetName(search, "搜索线路、地区或城市");
                DockPanel.SetDock(search, Dock.Top);
                listPane.Children.Add(search);
                // The 12 px margins match the row padding in RouteItemStyle and the widths 82 and
                // 94 match RouteTemplate's columns; the loss title is docked first so it is
                // rightmost, as in the template.
                var tableHeader = new DockPanel { Margin = new Thickness(12, 0, 12, 9) };
                var lossHeader = Ui.Text("线路丢包", "T.Small", null, 12);
                lossHeader.Width = 82;
                lossHeader.TextAlignment = TextAlignment.Center;
                var delayHeader = Ui.Text("入口+骨干 ↑", "T.Small", null, 12);
                delayHeader.Width = 94;
                delayHeader.TextAlignment = TextAlignment.Center;
                DockPanel.SetDock(lossHeader, Dock.Right);
                DockPanel.SetDock(delayHeader, Dock.Right);
                routeCount = Ui.Text("线路", "T.Small", null, 12);
                tableHeader.Children.Add(lossHeader);
                tableHeader.Children.Add(delayHeader);
                tableHeader.Children.Add(routeCount);
                DockPanel.SetDock(tableHeader, Dock.Top);
                listPane.Children.Add(tableHeader);
                // With recycling virtualization, containers exist mainly for rows near the
                // viewport, which is why PublishVisibleEntries still tests each container against
                // the viewport.
                list = new ListBox
                {
                    BorderThickness = new Thickness(0),
                    Background = Palette.Panel,
                    Foreground = Palette.Ink,
                    FontFamily = Type.Text,
                    VerticalContentAlignment = VerticalAlignment.Top,
                    ItemContainerStyle = RouteItemStyle(),
                    ItemTemplate = RouteTemplate(),
                };
                ScrollViewer.SetVerticalScrollBarVisibility(list, ScrollBarVisibility.Auto);
                ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
                VirtualizingPanel.SetScrollUnit(list, ScrollUnit.Item);
                VirtualizingPanel.SetIsVirtualizing(list, true);
                VirtualizingPanel.SetVirtualizationMode(list, VirtualizationMode.Recycling);
                AutomationProperties.SetName(list, "线路列表，按入口加骨干延迟升序");
                // The empty message shares a grid cell with the list; Render shows it only when no
                // rows pass the filter.
                empty = Ui.Text("没有符合条件的线路", "T.Body", Palette.InkSoft, margin: new Thickness(12, 18, 0, 0));
                var listStage = new Grid();
                listStage.Children.Add(list);
                listStage.Children.Add(empty);
                listPane.Children.Add(listStage);
                var footer = new Grid { Margin = new Thickness(0, 18, 0, 0) };
                footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                footer.ColumnDefinitions.Add(new ColumnDefinition());
                footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                Grid.SetRow(footer, 2);
                root.Children.Add(footer);
                // Disabled when modes is null or empty; its label is the readable name of
                // selectedMode.
                var modeButton = new Button
                {
                    Content = Describe(selectedMode) + " ▾",
                    Style = (Style)FindResource("B.Ghost"),
                    MinWidth = 132,
                    MinHeight = 44,
                    IsEnabled = modes?.Count > 0,
                };
                AutomationProperties.SetName(modeButton, "加速模式");
                var modeMenu = new ContextMenu();
                // Only PROCESS and ROUTE are offered, each enabled only if modes contains it;
                // MANUAL has a name in Describe but no entry here.
                foreach (var mode in new[] { "PROCESS", "ROUTE" })
                {
                    var option = new MenuItem
                    {
                        Header = Describe(mode),
                        IsEnabled = modes?.Contains(mode) == true,
                        IsCheckable = true,
                        IsChecked = mode == selectedMode,
                    };
                    // Stores the mode in the captured selectedMode, reports it at once through
                    // modeChanged without closing the picker, and resets the checks so only the
                    // clicked item stays checked, whatever the checkable click did to it.
                    option.Click += (_, _) =>
                    {
                        selectedMode = mode;
                        modeChanged?.Invoke(mode);
                        modeButton.Content = Describe(mode) + " ▾";
                        foreach (var item in modeMenu.Items.OfType<MenuItem>()) item.IsChecked = item == option;
                    };
                    modeMenu.Items.Add(option);
                }
                modeButton.ContextMenu = modeMenu;
                // A left click opens the menu under the button; the ContextMenu property alone
                // opens it only on right click.
                modeButton.Click += (_, _) =>
                {
                    modeMenu.PlacementTarget = modeButton;
                    modeMenu.IsOpen = true;
                };
                footer.Children.Add(modeButton);
                summary = Ui.Text("请选择线路", "T.Small", null, margin: new Thickness(16, 0, 16, 0));
                summary.TextTrimming = TextTrimming.CharacterEllipsis;
                summary.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(summary, 1);
                footer.Children.Add(summary);
                // Stays disabled until an AVAILABLE row is selected.
                use = new Button
                {
                    Content = "开始加速",
                    Style = (Style)FindResource("B.Primary"),
                    MinWidth = 148,
                    MinHeight = 44,
                    IsEnabled = false,
                };
                Grid.SetColumn(use, 2);
                footer.Children.Add(use);
                use.Click += (_, _) => Commit(false);
                // Pressing or selecting a row pins the choice and leaves smart matching.
                void Engage() { manualSelection = true; if (automatic is not null) automatic.Style = (Style)FindResource("B.Ghost"); }
                // The preview event runs before the ListBox changes selection, so pressing the row
                // that is already selected, which raises no SelectionChanged, still pins it.
                list.PreviewMouseLeftButtonDown += (_, e) =>
                {
                    if (e.OriginalSource is DependencyObject source && ItemsControl.ContainerFromElement(list, source) is ListBoxItem)
                        Engage();
                };
                // Needs a selected AVAILABLE row even in smart matching, where that row's key is
                // not returned. Example: in smart mode with region "jp" the result is
                // "@region:jp", with "未知" it is "@region:" and an empty id, and once a row is
                // pinned it is that row's key, such as "4".
                void Commit(bool home)
                {
                    if (list.SelectedItem is not RoutePickerRow row || row.Choice.Route.Availability != "AVAILABLE") return;
                    var region = (regionList.SelectedItem as RouteRegionChoice)?.Id;
                    returnHome = home;
                    Complete(!manualSelection && allowAutomatic
                        ? region is null ? "@automatic" : "@region:" + region
                        : row.Key);
                }
                // Selects the row under the pointer, pins it and commits with returnHome true, so
                // a double-click always returns a row key; an unavailable row does nothing because
                // Commit returns early.
                list.MouseDoubleClick += (_, e) =>
                {
                    if (e.OriginalSource is DependencyObject source && ItemsControl.ContainerFromElement(list, source) is ListBoxItem container)
                    {
                        list.SelectedItem = container.DataContext;
                        Engage();
                        Commit(true);
                        e.Handled = true;
                    }
                };
                // The pattern variable selected here is the row and shadows the outer key, which
                // this handler leaves unchanged. Selections made while Render runs do not pin.
                list.SelectionChanged += (_, _) =>
                {
                    use.IsEnabled = list.SelectedItem is RoutePickerRow { Choice.Route.Availability: "AVAILABLE" };
                    summary.Text = list.SelectedItem is RoutePickerRow selected ? selected.Name : "请选择线路";
                    if (!rendering && list.SelectedItem is RoutePickerRow) Engage();
                };
                // Reports candidates of rows whose container overlaps the list's viewport by a
                // positive area, partly shown rows included, ordered by top edge; rows without a
                // candidate are skipped, and an empty list goes out while the viewport presenter
                // is not in the tree yet.
                void PublishVisibleEntries()
                {
                    if (finished || visibleEntriesChanged is null) return;
                    // The first ScrollContentPresenter in pre-order is the one inside the list's
                    // own ScrollViewer.
                    var viewport = RouteVisualDescendants(list).OfType<ScrollContentPresenter>().FirstOrDefault();
                    if (viewport is null) { visibleEntriesChanged([]); return; }
                    var viewportBounds = new Rect(new Point(), viewport.RenderSize);
                    var entries = new List<(double Top, DorroTia.Client.Product.Services.RouteSelectionCandidate Candidate)>();
                    foreach (var item in RouteVisualDescendants(viewport).OfType<ListBoxItem>())
                    {
                        if (!item.IsVisible || item.ActualWidth <= 0 || item.ActualHeight <= 0) continue;
                        if (item.DataContext is not RoutePickerRow { Choice.Candidate: { } candidate }) continue;
                        // Maps the container's bounds into viewport coordinates so they can be
                        // intersected with a rectangle at the viewport origin.
                        var itemBounds = item.TransformToAncestor(viewport).TransformBounds(new Rect(item.RenderSize));
                        var visible = Rect.Intersect(viewportBounds, itemBounds);
                        if (!visible.IsEmpty && visible.Width > 0 && visible.Height > 0)
                            entries.Add((itemBounds.Top, candidate));
                    }
                    visibleEntriesChanged([.. entries.OrderBy(item => item.Top).Select(item => item.Candidate)]);
                }
                // Merges bursts of scroll, size and container events into one report: while one is
                // still queued, more requests are dropped. Loaded priority runs it after layout,
                // when containers have their final positions.
                void SchedulePublishVisibleEntries()
                {
                    if (finished || visibleEntriesChanged is null) return;
                    if (viewportUpdate?.Status == System.Windows.Threading.DispatcherOperationStatus.Pending) return;
                    viewportUpdate = Dispatcher.BeginInvoke(
                        System.Windows.Threading.DispatcherPriority.Loaded,
                        PublishVisibleEntries);
                }
                list.Loaded += (_, _) => SchedulePublishVisibleEntries();
                list.SizeChanged += (_, _) => SchedulePublishVisibleEntries();
                // ScrollChanged bubbles up from the list's internal ScrollViewer, so it is caught
                // with AddHandler on the list.
                list.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, _) => SchedulePublishVisibleEntries()));
                // Recycling generates containers as the viewport moves, and each status change
                // queues a report as well.
                list.ItemContainerGenerator.StatusChanged += (_, _) => SchedulePublishVisibleEntries();
                // Rebuilds the rows from routes on each filter change and timer tick, and skips
                // all UI work when the outcome matches the previous one.
                void Render()
                {
                    var query = search.Text.Trim();
                    var region = (regionList.SelectedItem as RouteRegionChoice)?.Id;
                    // Each row's key is its index in routes, so keys stay stable while order and
                    // filtering change.
                    var entries = routes.Select((choice, index) => new RoutePickerRow(
                            index.ToString(System.Globalization.CultureInfo.InvariantCulture),
                            choice,
                            choice.Total,
                            RegionName(choice, regionNames)));
                    // Filtering runs before Recommended is set, so the recommended suffix in Name
                    // cannot be searched for. Rows with a latency come first in ascending order,
                    // then those without; route id, path id and path version break ties ordinally.
                    // Example: latencies 40, none, 25 give 25, 40, none.
                    var ordered = entries
                        .Where(row => (region is null || RegionKey(row.Choice, regionNames) == region) &&
                                      (query.Length == 0 || row.SearchText.Contains(query, StringComparison.CurrentCultureIgnoreCase)))
                        .OrderBy(row => (row.Total.LatencyMs is null), Comparer<bool>.Default)
                        .ThenBy(row => row.Total.LatencyMs)
                        .ThenBy(row => row.Choice.Route.RouteId, StringComparer.Ordinal)
                        .ThenBy(row => row.Choice.Candidate?.PathId, StringComparer.Ordinal)
                        .ThenBy(row => row.Choice.Candidate?.PathVersion, StringComparer.Ordinal)
                        .ToArray();
                    // recommend sees only rows with a candidate, in display order, plus whether a
                    // specific region (the unknown one included) is selected; every row whose
                    // candidate identity matches the pick is marked.
                    var recommended = recommend?.Invoke(
                        [.. ordered.Where(row => row.Choice.Candidate is not null).Select(row => row.Choice.Candidate!)],
                        region is not null);
                    // Rows are records, so with makes new copies; the selection is later found by
                    // Key, not by reference.
                    ordered = [.. ordered.Select(row => row with
                    {
                        Recommended = recommended is not null &&
                                      row.Choice.Candidate?.Identity == recommended.Identity,
                    })];
                    // Covers the region, whether a query exists, and each row's key, shown values
                    // and mark. When it equals rendered nothing shown would change, so a timer
                    // tick leaves the list, selection and scroll alone. Example: no region, no
                    // query, rows 0 and 2 give "*|False|0:...".
                    var signature = (region ?? "*") + "|" + (query.Length > 0) + "|" +
                        string.Join("|", ordered.Select(row => row.Key + ":" + row.Delay + ":" + row.Loss + ":" + row.Observation + ":" + row.Recommended));
                    if (signature == rendered) return;
                    rendered = signature;
                    // The count shows filtered rows only. Next, in smart matching the kept key is
                    // the recommended row's, or null when there is none, which leaves nothing
                    // selected and the start button disabled.
                    routeCount.Text = $"线路 · {ordered.Length}";
                    // Selection belongs to the content, not the slot: keep it when
                    // the queried set still contains it.
                    selected = manualSelection
                        ? (list.SelectedItem as RoutePickerRow)?.Key ?? selected
                        : ordered.FirstOrDefault(row => row.Recommended)?.Key;
                    // This local scroll is the list's internal ScrollViewer and shadows the
                    // dialog's scroll field. Replacing ItemsSource returns the list to the top, so
                    // the offset is saved here and restored after a forced layout; otherwise each
                    // data change would jump the list.
                    var scroll = RouteVisualDescendants(list).OfType<ScrollViewer>().FirstOrDefault();
                    var offset = scroll?.VerticalOffset ?? 0;
                    // Brackets the swap and reselection so the SelectionChanged they raise does
                    // not call Engage.
                    rendering = true;
                    list.ItemsSource = ordered;
                    list.SelectedItem = ordered.FirstOrDefault(row => row.Key == selected);
                    rendering = false;
                    if (scroll is not null)
                    {
                        list.UpdateLayout();
                        scroll.ScrollToVerticalOffset(offset);
                    }
                    // Message by cause: a search with no hits, no routes at all, or a chosen
                    // region with no routes.
                    empty.Text = query.Length > 0 ? "没有符合搜索条件的线路" : region is null ? "没有符合条件的线路" : "该地区暂不支持";
                    empty.Visibility = ordered.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
                    SchedulePublishVisibleEntries();
                }

                // Clears the reported entries first, so the consumer drops candidates of the old
                // filter while the new layout settles; the extra request merges with the one
                // Render queued.
                void FilterChanged()
                {
                    visibleEntriesChanged?.Invoke([]);
                    Render();
                    SchedulePublishVisibleEntries();
                }
                // Typing keeps the current mode, and the pinned row stays selected if it still
                // matches.
                search.TextChanged += (_, _) => FilterChanged();
                // Choosing a region returns to smart matching and forgets the pinned row. Without
                // the automatic button, Render still selects the recommended row, but Commit
                // returns its key since allowAutomatic is false.
                regionList.SelectionChanged += (_, _) =>
                {
                    manualSelection = false;
                    selected = null;
                    if (automatic is not null) automatic.Style = (Style)FindResource("B.Primary");
                    FilterChanged();
                };
                // Clearing rendered forces Render past its signature check, since the rows may be
                // unchanged while the selection must move to the recommended row.
                if (automatic is not null)
                    automatic.Click += (_, _) => { manualSelection = false; selected = null; rendered = null; automatic.Style = (Style)FindResource("B.Primary"); Render(); };
                // Any non-null initialRegion moves the selection off index 0, so the region
                // handler runs: it resets to smart matching, drops the preselected row and
                // renders. An id with no entry selects nothing, which filters like "全部".
                if (initialRegion is not null)
                    regionList.SelectedItem = regionChoices.FirstOrDefault(item => item.Id == initialRegion);
                // First render when no initialRegion was given; after the handler above ran, it
                // ends at the signature check.
                Render();
                // Refresh readiness every second while the dialog lingers.
                refresh = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                // Keeps re-reading the routes' current values each second; the finally block stops
                // it.
                refresh.Tick += (_, _) => Render();
                refresh.Start();
            });
            // Set after Open, which resets the card to 460 px wide with automatic height.
            card.Width = 820;
            card.Height = 600;
            // Resolves on commit, close, scrim click, Esc or replacement by another dialog, all
            // through Complete.
            var value = await picked;
            return value is null ? null : new RoutePickerResult(value, returnHome);
        }
        finally
        {
            // Runs on every outcome, replacement included.
            finished = true;
            refresh?.Stop();
            viewportUpdate?.Abort();
            // A final empty report tells the consumer that nothing is shown any more.
            visibleEntriesChanged?.Invoke([]);
        }
    }

    /// <summary>
    /// Display row for one route choice: Key is the route's index in routes and Total is the
    /// reading whose latency drives the sort.
    /// </summary>
    private sealed record RoutePickerRow(
        string Key,
        DorroTia.Client.Core.RouteChoice Choice,
        DorroTia.Client.Core.PathReading Total,
        string RegionName)
    {
        public bool Recommended { get; init; }
        /// <summary>
        /// Gets the recommended suffix only on the copies Render marks.
        /// </summary>
        public string Name => Choice.Route.DisplayName + (Recommended ? " · 推荐" : "");
        /// <summary>
        /// Any plain-text use of the row shows the same label as the template.
        /// </summary>
        public override string ToString() => Name;
        /// <summary>
        /// Checks the read error first, then availability, then joins the non-blank country and
        /// city; a blank city leaves just the country, and both blank give an empty line.
        /// </summary>
        public string Locality => Choice.Route.ReadError is not null ? "读取失败" :
            Choice.Route.Availability != "AVAILABLE" ? "不可用" :
                string.Join(" · ", new[] { Choice.Candidate?.Country, Choice.Candidate?.City }.Where(value => !string.IsNullOrWhiteSpace(value)));
        public string Delay => DorroTia.Client.Core.Messages.Latency(Total.LatencyMs);
        public string Loss => DorroTia.Client.Core.Messages.Loss(Total.LossPercent);
        /// <summary>
        /// Tooltip of three observation-time lines, followed by whatever EntryProbeError returns
        /// for the entry measurement.
        /// </summary>
        public string Observation =>
            "入口最近完成探测：" +
            DorroTia.Client.Core.NetworkDetails.ObservationTime(Choice.Measurement?.Entry.ObservedAt) +
            "\n骨干观察时间：" +
            DorroTia.Client.Core.NetworkDetails.ObservationTime(Choice.Candidate?.Estimate?.ObservedAt) +
            "\n出口质量观察时间：" +
            DorroTia.Client.Core.NetworkDetails.ObservationTime(Choice.Candidate?.ExitQuality?.ObservedAt) +
            DorroTia.Client.Core.NetworkDetails.EntryProbeError(Choice.Measurement?.Entry);
        /// <summary>
        /// Search matches name, locality and region name.
        /// </summary>
        public string SearchText => Name + " " + Locality + " " + RegionName;
    }

    /// <summary>
    /// Id null is the "全部" entry and matches every route; Id "" is the "未知" entry.
    /// </summary>
    private sealed record RouteRegionChoice(string? Id, string Name);

    /// <summary>
    /// Walk every rendered node.
    /// </summary>
    private static IEnumerable<DependencyObject> RouteVisualDescendants(DependencyObject parent)
    {
        // Depth-first, pre-order and lazy: a parent comes before its children, so FirstOrDefault
        // of a type finds the outermost match and stops walking there.
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(parent); index += 1)
        {
            var child = VisualTreeHelper.GetChild(parent, index);
            yield return child;
            foreach (var descendant in RouteVisualDescendants(child)) yield return descendant;
        }
    }

    /// <summary>Rows rest on the field; the selected row is lit as the plate and
    /// keyboard focus draws an accent border.</summary>
    private static Style RouteItemStyle()
    {
        // The template is a bare Border whose background, brush and thickness are bound to the
        // item's own properties, so the setters and triggers below recolor it; 12 px side padding
        // lines rows up with the table header.
        var panel = new FrameworkElementFactory(typeof(Border));
        panel.SetBinding(Border.BackgroundProperty, new Binding(nameof(Border.Background))
        {
            RelativeSource = RelativeSource.TemplatedParent,
        });
        panel.SetValue(Border.PaddingProperty, new Thickness(12, 11, 12, 11));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        panel.AppendChild(presenter);
        var style = new Style(typeof(ListBoxItem));
        style.Setters.Add(new Setter(Control.BackgroundProperty, Palette.Field));
        style.Setters.Add(new Setter(Control.ForegroundProperty, Palette.Ink));
        style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 4)));
        style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        style.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Top));
        style.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(ListBoxItem))
        {
            VisualTree = panel,
        }));
        // Selected rows take the plate colors; the focus trigger adds a 1 px accent border to
        // whichever row holds keyboard focus, selected or not.
        var selected = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
        selected.Setters.Add(new Setter(Control.BackgroundProperty, Palette.Plate));
        selected.Setters.Add(new Setter(Control.ForegroundProperty, Palette.OnPlate));
        style.Triggers.Add(selected);
        var focus = new Trigger { Property = UIElement.IsKeyboardFocusWithinProperty, Value = true };
        focus.Setters.Add(new Setter(Control.BorderBrushProperty, Palette.Accent));
        focus.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        style.Triggers.Add(focus);
        // Without these two bindings the focus trigger would change the item's properties but not
        // what is drawn.
        panel.SetBinding(Border.BorderBrushProperty, new Binding(nameof(Control.BorderBrush))
        {
            RelativeSource = RelativeSource.TemplatedParent,
        });
        panel.SetBinding(Border.BorderThicknessProperty, new Binding(nameof(Control.BorderThickness))
        {
            RelativeSource = RelativeSource.TemplatedParent,
        });
        return style;
    }

    /// <summary>
    /// One row per line: its name above its locality, with loss and latency
    /// columns sharing the trailing edge. The row's tooltip shows when each
    /// measure was observed.
    /// </summary>
    private static DataTemplate RouteTemplate()
    {
        var root = new FrameworkElementFactory(typeof(DockPanel));
        // The tooltip sits on the row root, so it shows over the whole row.
        root.SetBinding(FrameworkElement.ToolTipProperty, new Binding(nameof(RoutePickerRow.Observation)));
        // Docked right in this order, Loss ends up rightmost and Delay to its left, matching the
        // header widths.
        foreach (var (binding, width) in new[]
                 {
                     (nameof(RoutePickerRow.Loss), 82.0),
                     (nameof(RoutePickerRow.Delay), 94.0),
                 })
        {
            var column = new FrameworkElementFactory(typeof(TextBlock));
            column.SetBinding(TextBlock.TextProperty, new Binding(binding));
            column.SetValue(FrameworkElement.WidthProperty, width);
            column.SetValue(DockPanel.DockProperty, Dock.Right);
            column.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
            column.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            column.SetValue(TextBlock.FontFamilyProperty, Type.Display);
            column.SetValue(TextBlock.FontSizeProperty, 14.0);
            root.AppendChild(column);
        }
        // The name and locality stack is the last child, so the DockPanel gives it the leftover
        // width; long text is trimmed with an ellipsis.
        var stack = new FrameworkElementFactory(typeof(StackPanel));
        var name = new FrameworkElementFactory(typeof(TextBlock));
        name.SetBinding(TextBlock.TextProperty, new Binding(nameof(RoutePickerRow.Name)));
        name.SetValue(TextBlock.FontSizeProperty, 14.0);
        name.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        stack.AppendChild(name);
        var detail = new FrameworkElementFactory(typeof(TextBlock));
        detail.SetBinding(TextBlock.TextProperty, new Binding(nameof(RoutePickerRow.Locality)));
        detail.SetValue(TextBlock.FontSizeProperty, 11.0);
        detail.SetValue(UIElement.OpacityProperty, 0.75);
        detail.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 4, 0, 0));
        detail.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        stack.AppendChild(detail);
        root.AppendChild(stack);
        return new DataTemplate { VisualTree = root };
    }

    /// <summary>
    /// Builds the scrim and the shared card once; every dialog reuses them.
    /// </summary>
    public DialogHost()
    {
        Background = Palette.Scrim;
        scroll = new ScrollViewer { Content = body, Padding = new Thickness(0, 0, 10, 0) };
        card = new Border
        {
            Background = Palette.Panel,
            BorderBrush = Palette.LineStrong,
            BorderThickness = new Thickness(1),
            Width = 460,
            Padding = new Thickness(28, 24, 28, 24),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = scroll,
        };
        Children.Add(card);
        // Keeps the card inside the host with a margin but never below 180 by 240: a host 500 px
        // tall allows 420 px, one 200 px tall still allows 180. This also caps the picker's 600 px
        // height.
        SizeChanged += (_, _) =>
        {
            card.MaxHeight = Math.Max(180, ActualHeight - 80);
            card.MaxWidth = Math.Max(240, ActualWidth - 64);
        };
        // Tab cycles inside the veil instead of falling through to the content
        // behind it.
        KeyboardNavigation.SetTabNavigation(this, KeyboardNavigationMode.Cycle);
        // Only a press on the host itself, the bare scrim, cancels; presses inside the card have
        // the card or its content as original source.
        MouseDown += (_, e) => { if (ReferenceEquals(e.OriginalSource, this)) Complete(null); };
        // The preview event reaches the host before any focused control inside, so Esc always
        // cancels; Complete does nothing when no dialog is open.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { Complete(null); e.Handled = true; }
        };
        // Lets Open focus the host before moving focus to its first control.
        Focusable = true;
        // Lets the overlay take input where it covers the window chrome's caption area instead of
        // the chrome taking it.
        System.Windows.Shell.WindowChrome.SetIsHitTestVisibleInChrome(this, true);
    }

    /// <summary>
    /// True from Open until Complete.
    /// </summary>
    public bool IsOpen => pending is not null;

    /// <summary>关闭并以「取消」返回。</summary>
    internal void Dismiss() => Complete(null);

    /// <summary>
    /// Shows a notice without awaiting it; the ok button just closes. The same DialogKey as last
    /// time only updates title and detail, and only while a dialog is open and the notice's text
    /// blocks are live; otherwise it returns without showing anything. A new key replaces any open
    /// dialog.
    /// </summary>
    internal void ShowNotice(DorroTia.Client.Core.Notice notice)
    {
        if (noticeKey == notice.DialogKey)
        {
            if (IsOpen && noticeTitle is not null && noticeDetail is not null)
            {
                noticeTitle.Text = notice.Title;
                noticeDetail.Text = notice.Detail;
            }
            return;
        }
        // Open adds an empty heading for the empty title; the notice adds its own heading block so
        // it can be updated later.
        Open("", "", panel =>
        {
            noticeTitle = Ui.Text(notice.Title, "T.Heading", null, 18, null, true);
            noticeDetail = Ui.Text(notice.Detail, "T.Body", margin: new Thickness(0, 10, 0, 0));
            panel.Children.Add(noticeTitle);
            panel.Children.Add(noticeDetail);
            var ok = new Button { Content = "知道了", Style = (Style)FindResource("B.Primary"), Margin = new Thickness(0, 20, 0, 0) };
            ok.Click += (_, _) => Complete(null);
            panel.Children.Add(ok);
        });
        // Recorded after Open, which clears the text-block fields but not the key.
        noticeKey = notice.DialogKey;
    }

    /// <summary>
    /// Clears pending before resolving, so a second answer, such as Esc after a button, finds null
    /// and is ignored. Continuations do not run inside TrySetResult, so focus is handed back before
    /// the caller resumes.
    /// </summary>
    private void Complete(string? result)
    {
        var pending = this.pending;
        if (pending is null) return;
        this.pending = null;
        Visibility = Visibility.Collapsed;
        pending.TrySetResult(result);
        // Focus returns only to an element that is still visible and enabled; otherwise it stays
        // where it is.
        if (returnFocus is System.Windows.UIElement previous && previous.IsVisible && previous.IsEnabled)
            Keyboard.Focus(previous);
        returnFocus = null;
    }

    /// <summary>
    /// Resets the shared card for a new dialog and returns the task Complete will resolve. Focus to
    /// return is captured only when no dialog is open, so a chain of replacements returns to the
    /// element focused before the first, and the old task is answered before pending is replaced.
    /// </summary>
    private Task<string?> Open(string title, string detail, Action<StackPanel> fill)
    {
        noticeTitle = noticeDetail = null;
        if (pending is null) returnFocus = Keyboard.FocusedElement;
        // Replacing a live dialog answers it as cancelled instead of leaving the
        // previous caller awaiting forever.
        pending?.TrySetResult(null);
        // Every dialog starts from the 460 px card; callers that need more size
        // it after opening.
        card.Width = 460;
        // NaN lets the card size to content again after the picker's fixed height.
        card.Height = double.NaN;
        // Restores the scrolling body in case the route picker swapped in its own grid.
        card.Child = scroll;
        body.Children.Clear();
        // A heading is added even for the empty title that the notice and picker pass.
        body.Children.Add(Ui.Text(title, "T.Heading", null, 18, null, true));
        if (!string.IsNullOrEmpty(detail)) body.Children.Add(Ui.Text(detail, "T.Body", margin: new Thickness(0, 10, 0, 0)));
        fill(body);
        // Keeps the awaiting caller from resuming inside Complete.
        pending = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        Visibility = Visibility.Visible;
        // Input priority runs after the card is built and shown; focus then moves to the first
        // focusable element inside.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            Focus();
            MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
        });
        return pending.Task;
    }

    public async Task<bool> ConfirmAsync(string title, string detail, string confirm, string cancel, bool caution)
    {
        // Returns true only for the confirm button's "yes"; cancel, scrim, Esc and replacement by
        // another dialog all give false. caution switches the confirm button to the accent style.
        var result = await Open(title, detail, panel =>
        {
            var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 24, 0, 0) };
            var decline = new Button { Content = cancel, Style = (Style)FindResource("B.Ghost"), MinWidth = 96, Margin = new Thickness(0, 0, 10, 8) };
            var affirm = new Button { Content = confirm, Style = (Style)FindResource(caution ? "B.Accent" : "B.Primary"), MinWidth = 120, Margin = new Thickness(0, 0, 0, 8) };
            decline.Click += (_, _) => Complete(null);
            affirm.Click += (_, _) => Complete("yes");
            buttons.Children.Add(decline);
            buttons.Children.Add(affirm);
            panel.Children.Add(buttons);
        });
        return result == "yes";
    }

    /// <summary>
    /// Tiles of decisions: the pilot choice is lit as the plate, the others are
    /// recessed into the field. The heading of each tile is the largest type.
    /// </summary>
    public Task<string?> PickAsync(
        string title,
        string crumb,
        string note,
        IReadOnlyList<(string Key, string Heading, string Detail, bool Enabled, bool Pilot)> items)
    {
        // Returns the key of the clicked tile, or null on close, scrim, Esc or replacement. Each
        // tile has a 12 px gap to its right and below, and the wrap panel's -12 right margin takes
        // back the trailing gap.
        var picked = Open(title, "", panel =>
        {
            if (crumb.Length > 0)
                panel.Children.Add(Ui.Micro(crumb, margin: new Thickness(0, 6, 0, 0)));
            if (note.Length > 0)
                panel.Children.Add(Ui.Text(note, "T.Body", size: 12.5, margin: new Thickness(0, 12, 0, 0)));
            panel.Children.Add(Ui.Rule(new Thickness(0, 16, 0, 16)));
            var cards = new WrapPanel { Margin = new Thickness(0, 0, -12, 0) };
            // Pilot tiles use plate colors and the signal bar; disabled tiles still show their
            // tooltip through ShowOnDisabled.
            foreach (var (key, heading, detail, enabled, pilot) in items)
            {
                var face = new StackPanel { Margin = new Thickness(14, 12, 12, 12), VerticalAlignment = VerticalAlignment.Center };
                face.Children.Add(new TextBlock
                {
                    Text = heading,
                    FontFamily = DorroTia.Client.Visual.Type.Display,
                    FontSize = 15,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = pilot ? Palette.OnPlate : Palette.Ink,
                    TextWrapping = TextWrapping.Wrap,
                });
                if (detail.Length > 0)
                    face.Children.Add(new TextBlock
                    {
                        Text = detail,
                        FontFamily = DorroTia.Client.Visual.Type.Text,
                        FontSize = 11,
                        Foreground = pilot ? Palette.OnPlateSoft : Palette.InkFaint,
                        Margin = new Thickness(0, 4, 0, 0),
                        TextTrimming = TextTrimming.CharacterEllipsis,
                    });
                var tile = new Grid
                {
                    Width = 206,
                    MinHeight = 76,
                };
                tile.Children.Add(new Border
                {
                    Background = pilot ? Palette.Plate : Palette.Field,
                    BorderBrush = pilot ? Palette.Plate : Palette.Line,
                    BorderThickness = new Thickness(1),
                });
                tile.Children.Add(new Border
                {
                    Width = 3,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Background = pilot ? Palette.Signal : Palette.LineStrong,
                    Margin = new Thickness(0, 12, 0, 12),
                });
                tile.Children.Add(face);
                // The tooltip shows the key, with the detail on a second line; the automation name
                // puts the detail in brackets after the heading.
                var button = new Button
                {
                    Style = (Style)FindResource("B.Tile"),
                    Content = tile,
                    IsEnabled = enabled,
                    Margin = new Thickness(0, 0, 12, 12),
                    ToolTip = new TextBlock
                    {
                        Text = "线路编号 " + key + (detail.Length == 0 ? "" : Environment.NewLine + detail),
                        TextWrapping = TextWrapping.Wrap,
                        MaxWidth = 480,
                    },
                };
                ToolTipService.SetShowOnDisabled(button, true);
                AutomationProperties.SetName(button, detail.Length > 0 ? heading + "（" + detail + "）" : heading);
                button.Click += (_, _) => Complete(key);
                cards.Children.Add(button);
            }
            panel.Children.Add(cards);
            var cancel = new Button { Content = "关闭", Style = (Style)FindResource("B.Quiet"), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 6, 0, 0) };
            cancel.Click += (_, _) => Complete(null);
            panel.Children.Add(cancel);
        });
        // Widened after Open, which resets the width to 460.
        card.Width = 698;
        return picked;
    }

    public Task<string?> ChooseAsync(string title, string detail, IReadOnlyList<string> choices)
        => Open(title, detail, panel =>
        {
            // One button per string, each returning that string itself, so duplicates cannot be
            // told apart in the result; cancel, scrim or Esc give null.
            var stack = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
            foreach (var choice in choices)
            {
                var button = new Button
                {
                    Style = (Style)FindResource("B.Ghost"),
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0, 0, 0, 6),
                    Content = new TextBlock { Text = choice, FontFamily = Type.Mono, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis },
                };
                button.Click += (_, _) => Complete(choice);
                stack.Children.Add(button);
            }
            panel.Children.Add(stack);
            var cancel = new Button { Content = "取消", Style = (Style)FindResource("B.Quiet"), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
            cancel.Click += (_, _) => Complete(null);
            panel.Children.Add(cancel);
        });

    /// <summary>加速模式的可读名。内部键保持 PROCESS/ROUTE，只在用户界面翻译。</summary>
    internal static string Describe(string? mode) => mode switch
    {
        "ROUTE" => "路由模式",
        "PROCESS" => "进程模式",
        "MANUAL" => "兼容模式",
        _ => "无可用模式",
    };
}
