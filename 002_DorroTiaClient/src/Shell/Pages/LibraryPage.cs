/*
 * Builds the browsing page for one catalog kind, games or apps. It has a fixed header with tabs, a
 * catalog refresh action and a debounced search box, a virtualized list of tile rows that ends in
 * a status footer, and a detail pane in a second grid column for the focused candidate. Refresh is
 * the entry point: it updates the app-acceleration button, then RefreshTiles and RefreshDetail,
 * which compare their last inputs with the controller's state and rebuild only what changed. Tiles
 * are plain records grouped into TileRow items, and recycled TileRowView elements build buttons
 * only for realized rows. Catalog pages are requested on scrolling near the end, from footer
 * buttons, by ReadAheadAsync and by ExtendForQueryAsync; the last two share the extending flag so
 * their loops never overlap.
 */
using System.Collections;
using System.Runtime.CompilerServices;
using DorroTia.Client.Contracts;
using DorroTia.Client.Core;
using DorroTia.Client.Visual;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Collections.ObjectModel;
using System.Windows.Media;

namespace DorroTia.Client.Shell.Pages;

public sealed class LibraryPage : ShellPage
{
    /// <summary>
    /// One tile's display data. Look is a one-character code read by Build: 'a' selects the
    /// attention tag, 's' sets the badge flag, and 'b' or a space leave it cleared. Marked is true
    /// for the focused candidate. Because this is a record, its ToString output feeds the TileRow
    /// key, so a change to any field makes the row compare unequal.
    /// </summary>
    private sealed record Tile(string CandidateId, string GameId, string Name, string? Detail, string? Tag, char Look, bool Marked);

    /// <summary>
    /// An ItemsControl whose automation peer is a plain FrameworkElementAutomationPeer, replacing
    /// the peer ItemsControl would otherwise create for its items.
    /// </summary>
    private sealed class TileList : ItemsControl
    {
        protected override AutomationPeer OnCreateAutomationPeer()
            => new FrameworkElementAutomationPeer(this);
    }
    /// <summary>
    /// The list's own scroll status. Automation exposes a scroll
    /// pattern only for providers that report themselves as controls.
    /// </summary>
    private sealed class ListScroll : ScrollViewer
    {
        protected override AutomationPeer OnCreateAutomationPeer()
            => new Peer(this);

        /// <summary>
        /// Only the control-element answer is overridden; every other automation behaviour comes
        /// from ScrollViewerAutomationPeer.
        /// </summary>
        private sealed class Peer(ScrollViewer owner) : ScrollViewerAutomationPeer(owner)
        {
            protected override bool IsControlElementCore() => true;
        }
    }
    /// <summary>
    /// One list item: the tiles of one visual row, the page that builds them (TileRowView reaches
    /// Build through Owner), and a Key joined from the tiles' ToString output. ShowRows compares
    /// keys to decide whether an existing slot must be replaced. Tiles holds at most columns
    /// entries, and only the last row can be shorter.
    /// </summary>
    private sealed record TileRow(LibraryPage Owner, Tile[] Tiles, string Key);

    // Tiles are realized records, not pre-built elements: one row holds one
    // row of tiles, only the rows near the viewport exist as elements, and a
    // tile is only built when its row is.
    // ItemsControl rather than ListBox: no selection chrome or keyboard
    // handling to fight the Button inside.
    private readonly CatalogKind kind;
    /// <summary>
    /// Built only for the App kind and null for games, so Refresh checks it before use.
    /// </summary>
    private readonly Button applicationAction;
    /// <summary>
    /// Both tabs are assigned inside the With callback during construction, before any handler can
    /// read them.
    /// </summary>
    private RadioButton tabCatalog = null!;
    private RadioButton tabMine = null!;
    private readonly TextBox search;
    private readonly TileList list;
    /// <summary>
    /// The list's items: TileRow records followed by listFooter. The footer is added once in the
    /// constructor and ShowRows keeps it last, which is why the element type is object.
    /// </summary>
    private readonly ObservableCollection<object> rows = [];
    // The last item of the list: status and paging controls under the tiles.
    private readonly StackPanel listFooter = new()
    {
        Margin = new Thickness(0, 4, 0, 28),
    };
    /// <summary>
    /// Taken from the list template on the first Loaded and null until then. Reflow falls back to
    /// list.ActualWidth and VisibleArtworkIds yields nothing while it is null.
    /// </summary>
    private ScrollViewer? scroll;
    /// <summary>
    /// Tiles per row as last worked out by Reflow; it starts at 3 until the first layout pass
    /// measures the viewport.
    /// </summary>
    private int columns = 3;
    /// <summary>
    /// The combined state the footer was last built for. RefreshTiles returns before touching the
    /// footer while it still matches.
    /// </summary>
    private string footerSignature = "";
    // What the view was last shown for: a changed search query or tab
    // starts the page back at its top, a repeated one does not.
    private (string Query, bool Mine)? shownList;
    // Typing is handled only after a pause, so every keystroke is not a rebuild.
    private readonly System.Windows.Threading.DispatcherTimer typing = new()
    {
        Interval = TimeSpan.FromMilliseconds(180),
    };
    /// <summary>
    /// A width of 0 hides the detail pane. RefreshDetail opens it at 384 or 416, and the page's
    /// SizeChanged handler keeps an open pane in step with the window width.
    /// </summary>
    private readonly ColumnDefinition detailColumn = new() { Width = new GridLength(0) };
    // Built once and refilled on each change.
    private readonly StackPanel detail = new() { Margin = new Thickness(24, 22, 24, 28) };
    private readonly Border detailHost;
    /// <summary>
    /// Every input the detail content depends on, joined. RefreshDetail rebuilds the pane only when
    /// this changes, and resetting it to "" forces the next rebuild.
    /// </summary>
    private string detailSignature = "";
    /// <summary>
    /// Set by Shown and by tile clicks. Cleared once the detail for that id is shown, and again in
    /// Hidden.
    /// </summary>
    private string? openedDetailArtwork;
    // Whether more of the catalog is known to exist beyond what is shown.
    // extending guards the read-ahead so two paginations never run at once.
    private bool extending;
    /// <summary>
    /// Mirrors showMore from the last RefreshTiles; the scroll handler requests a page only while
    /// it is true.
    /// </summary>
    private bool viewHasMore;

    /// <summary>
    /// Picks the tiles for the current query and tab. RefreshTiles compares its result by reference
    /// with displayedMatches, so an unchanged selection must come back as the same list object for
    /// built rows to be kept.
    /// </summary>
    private readonly CatalogBrowseCache browse = new();
    // The catalog and the account library at the moment the tiles above
    // last really changed.
    private IReadOnlyList<CatalogItem>? displayedMatches;
    private IReadOnlyList<LibraryEntry>? displayedLibrary;
    // The rows built so far and the tiles inside them. RefreshTiles keeps
    // the unchanged prefix and rebuilds only the rows after it.
    private readonly List<TileRow> tileRows = [];
    /// <summary>
    /// TileRowView elements that are loaded and bound to a record of this page. A presentation
    /// revision change rebuilds exactly these.
    /// </summary>
    private readonly HashSet<TileRowView> realizedRows = [];
    /// <summary>
    /// This field and the displayed* fields below record the inputs of the last RefreshTiles. When
    /// all of them still match, the rows already built are kept up to the last full row.
    /// </summary>
    private int displayedCount;
    private int displayedColumns;
    private bool displayedApplications;
    private string? displayedFocus;
    private string? displayedBound;
    private string? displayedAcceleration;
    private long displayedChoicesRevision;
    private long displayedArtworkRevision;
    private IReadOnlyList<LibraryEntry>? tileLibrarySource;
    /// <summary>
    /// Controller.Library indexed by ScopeId and looked up by candidate id in RefreshTiles. It is
    /// rebuilt only when the Library reference changes, and TryAdd keeps the first entry for a
    /// duplicate ScopeId.
    /// </summary>
    private readonly Dictionary<string, LibraryEntry> tileLibrary = new(StringComparer.Ordinal);
    // Set when the query is searched again while the catalog is still being
    // extended, so the running loop goes round once more for it.
    private bool queryChanged;
    /// <summary>
    /// Whether the install-location panel of the detail is expanded. It is part of the detail
    /// signature and is reset whenever the focused candidate changes.
    /// </summary>
    private bool launchOpen;
    private string? launchFor;

    /// <summary>
    /// Apps use narrower tiles. Adding the 16-unit gap gives the stride that Reflow divides the
    /// viewport by, e.g. 196 per game tile.
    /// </summary>
    private double TileWidth => kind == CatalogKind.App ? 120 : 180;

    private double TileStride => TileWidth + 16;

    /// <summary>
    /// Builds the whole visual tree once. After this only the button content, the row items, the
    /// footer and the detail contents change.
    /// </summary>
    public LibraryPage(CatalogKind kind)
    {
        this.kind = kind;
        Background = Palette.Paper;
        var surface = new Grid();
        surface.ColumnDefinitions.Add(new ColumnDefinition());
        surface.ColumnDefinitions.Add(detailColumn);

        var pane = new DockPanel { Margin = new Thickness(28, 24, 0, 0) };
        var header = new StackPanel { Margin = new Thickness(0, 0, 28, 0) }.Docked(Dock.Top);
        // For apps a second grid row holds the acceleration button, spanning both the list and
        // detail columns under them.
        if (kind == CatalogKind.App)
        {
            surface.RowDefinitions.Add(new RowDefinition());
            surface.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            applicationAction = ShellPage.Action("加速我的应用", "B.Primary", "play");
            applicationAction.MinWidth = 184;
            applicationAction.MinHeight = 48;
            applicationAction.HorizontalAlignment = HorizontalAlignment.Center;
            applicationAction.VerticalAlignment = VerticalAlignment.Center;
            applicationAction.Margin = new Thickness(24, 10, 24, 10);
            // Three outcomes, checked in order: cancel an application-group start that is still
            // preparing, send a signed-out user to the account page, or toggle application
            // acceleration.
            applicationAction.Click += async (_, _) =>
            {
                if (Controller.GetSession() is { Target.IsApplicationGroup: true } existing
                    && SessionPhases.IsPreparing(existing.Phase))
                {
                    Controller.CancelStart();
                    return;
                }
                if (!Controller.GetAccount().SignedIn)
                {
                    Host.OpenAccount();
                    return;
                }
                await Controller.ToggleApplicationsAsync();
            };
            applicationAction.SetValue(Grid.RowProperty, 1);
            applicationAction.SetValue(Grid.ColumnSpanProperty, 2);
            surface.Children.Add(applicationAction);
        }
        header.Children.Add(Heading(kind == CatalogKind.Game ? "游戏" : "应用"));

        var tools = new WrapPanel { Margin = new Thickness(0, 18, 0, 8) };
        var tabs = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 14, 8) };
        tabs.Children.Add(new Border
        {
            BorderBrush = Palette.Line,
            BorderThickness = new Thickness(1),
            Child = new StackPanel { Orientation = Orientation.Horizontal }.With(host =>
            {
                // Both tabs share a group name per kind, so the game and app pages each keep their
                // own tab choice.
                tabCatalog = new RadioButton
                {
                    Style = Look("R.Tab"),
                    Content = kind == CatalogKind.Game ? "全部游戏" : "全部应用",
                    IsChecked = true,
                    GroupName = "tab-" + kind,
                };
                tabMine = new RadioButton
                {
                    Style = Look("R.Tab"),
                    Content = kind == CatalogKind.Game ? "我的游戏" : "我的应用",
                    GroupName = "tab-" + kind,
                };
                host.Children.Add(tabCatalog);
                host.Children.Add(tabMine);
            }),
        });
        // A tab refreshes only when it becomes checked, so a switch refreshes once. Before the
        // page is loaded nothing runs. Pending search artwork is cancelled first because the tile
        // set changes.
        tabCatalog.Checked += (_, _) =>
        {
            if (IsLoaded)
            {
                Controller.CancelSearchArtwork();
                Refresh();
            }
        };
        tabMine.Checked += (_, _) =>
        {
            if (IsLoaded)
            {
                Controller.CancelSearchArtwork();
                Refresh();
            }
        };
        tools.Children.Add(tabs);
        // The catalog refresh is awaited, then installed-item identification is started without
        // awaiting it.
        tools.Children.Add(ShellPage.Action("刷新目录", "B.Quiet", "refresh").Docked(Dock.Right)
            .With(action => action.Margin = new Thickness(0, 0, 14, 8))
            .With(action => action.Click += async (_, _) =>
            {
                await Controller.RefreshCatalogAsync();
                Controller.IdentifyInstalledAsync();
            }));
        search = new TextBox
        {
            Style = Look("F.Text"),
            Width = 260,
            Tag = kind == CatalogKind.Game ? "搜索游戏" : "搜索应用",
            Margin = new Thickness(0, 0, 10, 8),
        }.Docked(Dock.Right);
        // Fires once per pause: it stops itself, refreshes with the new query, then reads further
        // catalog pages for that query.
        typing.Tick += async (_, _) =>
        {
            typing.Stop();
            Refresh();
            await ExtendForQueryAsync();
        };
        // Restarting the timer on every change makes Tick fire 180 ms after the last keystroke.
        // For example, five characters typed 100 ms apart give a single Tick.
        search.TextChanged += (_, _) =>
        {
            Controller.CancelSearchArtwork();
            typing.Stop();
            typing.Start();
        };
        search.KeyDown += SearchKeyDown;
        tools.Children.Add(search);
        header.Children.Add(tools);
        header.Children.Add(Ui.Rule());

        // The header stays put while the list scrolls.
        pane.Children.Add(header);

        // The footer is added before any tiles, so it starts as the only item and ShowRows can
        // treat the last slot as the footer.
        rows.Add(listFooter);
        // The list's template is this ListScroll around an ItemsPresenter. It is named "scroll" so
        // list.Loaded can find it.
        var listScroll = new FrameworkElementFactory(typeof(ListScroll), "scroll");
        // CanContentScroll lets the VirtualizingStackPanel do the scrolling, which item
        // virtualization needs. Disabling horizontal scrolling makes the viewport width constrain
        // the rows.
        listScroll.SetValue(ScrollViewer.CanContentScrollProperty, true);
        listScroll.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
        listScroll.SetValue(FocusableProperty, false);
        listScroll.AppendChild(new FrameworkElementFactory(typeof(ItemsPresenter)));
        list = new TileList
        {
            ItemsSource = rows,
            Focusable = false,
            Margin = new Thickness(0, 20, 0, 0),
            Template = new ControlTemplate(typeof(ItemsControl)) { VisualTree = listScroll },
            ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(VirtualizingStackPanel))),
            ItemTemplate = new DataTemplate { VisualTree = new FrameworkElementFactory(typeof(TileRowView)) },
        };
        // In Recycling mode TileRowView elements are reused for other records, which is why
        // TileRowView rebuilds itself when its DataContext changes. Pixel units scroll smoothly
        // instead of jumping a whole row at a time.
        VirtualizingPanel.SetIsVirtualizing(list, true);
        VirtualizingPanel.SetVirtualizationMode(list, VirtualizationMode.Recycling);
        VirtualizingPanel.SetScrollUnit(list, ScrollUnit.Pixel);
        // Loaded can fire each time the list is attached again. The null check wires the scroll
        // handler and finds the viewer only once.
        list.Loaded += (_, _) =>
        {
            if (scroll != null) return;
            list.ApplyTemplate();
            scroll = (ScrollViewer)list.Template.FindName("scroll", list);
            scroll.ScrollChanged += (_, e) =>
            {
                // A viewport width change can change the column count, so rows are re-laid out
                // through Reflow.
                if (e.ViewportWidthChange != 0) Reflow();
                // Reaching the end of what is loaded asks for the next
                // page, so a broad catalog streams in without the user
                // ever clicking.
                if (e.ExtentHeight - e.ViewportHeight - e.VerticalOffset <= 240
                    && !tabMine.IsChecked.GetValueOrDefault()
                    && viewHasMore
                    && !Controller.CatalogLoading
                    && !extending
                    && Controller.CatalogErrorCode == null
                    && !Controller.Busy)
                {
                    _ = Controller.LoadMoreCatalogAsync();
                }
            };
            Reflow();
        };
        // Catches size changes before the scroll viewer exists or when the viewport does not
        // report them.
        list.SizeChanged += (_, _) => Reflow();
        pane.Children.Add(list);
        surface.Children.Add(pane);
        detailHost = new Border { Background = Palette.Panel, BorderBrush = Palette.Line, BorderThickness = new Thickness(1, 0, 0, 0), Child = new ScrollViewer { Content = detail } };
        surface.Children.Add(detailHost.In(column: 1));
        Content = surface;

        // Only adjusts an open pane: below 1080 wide it is 384, otherwise 416. A closed pane stays
        // at 0.
        SizeChanged += (_, _) =>
        {
            if (detailColumn.Width.Value > 0)
            {
                detailColumn.Width = new GridLength(ActualWidth < 1080 ? 384 : 416);
            }
        };
    }

    /// <summary>
    /// The page answers for the library scope always, and for the session scope only while some
    /// candidate is focused.
    /// </summary>
    public override bool Shows(string scope)
        => scope == "library" || (scope == "session" && Controller.FocusedCandidateId != null);

    public override void Shown(string? argument)
    {
        // Removing the handler before adding it means repeated Shown calls never attach it twice.
        Host.Window.KeyDown -= EscapeCloses;
        Host.Window.KeyDown += EscapeCloses;
        // A short catalog is read ahead quietly in the background.
        if (Controller.CatalogHasMore && Controller.Catalog.Count < 48 && !extending)
        {
            ReadAheadAsync();
        }
        // The argument is a candidate id to focus. If the loaded catalog does not hold it and more
        // pages exist, further pages are read so it can be found later; Find can also resolve it
        // from the library.
        if (argument == null) return;
        openedDetailArtwork = argument;
        Controller.Focus(argument);
        if (Controller.FindCatalogItem(argument) == null && Controller.CatalogHasMore)
        {
            _ = Controller.ExtendCatalogForSearchAsync();
        }
    }

    /// <summary>
    /// Undoes Shown: Escape stops closing the detail, a pending search tick is dropped, search
    /// artwork is cancelled and focus is cleared, so the pane is closed when the page returns.
    /// </summary>
    public override void Hidden()
    {
        Host.Window.KeyDown -= EscapeCloses;
        typing.Stop();
        Controller.CancelSearchArtwork();
        openedDetailArtwork = null;
        Controller.Focus(null);
    }

    /// <summary>Closes the detail; a second press finds nothing left.</summary>
    private void EscapeCloses(object sender, KeyEventArgs e)
    {
        // An already handled event, another key, a hidden page or no focus leave the event
        // untouched, so Escape still reaches other handlers.
        if (e.Handled || e.Key != Key.Escape || !IsVisible || Controller.FocusedCandidateId == null) return;
        Controller.Focus(null);
        e.Handled = true;
    }

    /// <summary>
    /// Reads up to three more catalog pages in the background.
    /// </summary>
    private async Task ReadAheadAsync()
    {
        // The flag is set before the await and cleared in finally, so an exception cannot leave
        // later read-aheads blocked.
        extending = true;
        try
        {
            await Controller.ExtendCatalogForSearchAsync(3);
        }
        finally
        {
            extending = false;
        }
    }

    /// <summary>
    /// Searching should reach titles beyond the service's first catalog page rather
    /// than miss most of the query: further pages are loaded while a query is
    /// entered and more of the catalog remains.
    /// </summary>
    private async Task ExtendForQueryAsync()
    {
        // A call while a loop runs only marks the query as changed. The running loop sees the flag
        // after its current page and goes round again, so no second loop starts.
        if (extending) { queryChanged = true; return; }
        extending = true;
        try
        {
            do
            {
                // Cleared before each page, so only a change that arrives during this page causes
                // another round. The loop stops on an empty query or when the controller has no
                // more pages.
                queryChanged = false;
                if (search.Text.Trim().Length == 0 || !Controller.CatalogHasMore) break;
                await Controller.ExtendCatalogForSearchAsync();
            } while (queryChanged);
        }
        finally
        {
            extending = false;
            // The final refresh shows the result and redraws the footer, whose signature includes
            // the extending state.
            Refresh();
        }
    }

    /// <summary>
    /// The detail's secondary line, shown only when it tells the user
    /// something: when every part of it says "default", the title
    /// stands on its own.
    /// </summary>
    private static string? Subtitle(CatalogItem item)
    {
        // Example: "default · 默认" splits into two parts that are both default words, so null is
        // returned. "Global · default" keeps the whole subtitle.
        if (string.IsNullOrWhiteSpace(item.Subtitle)) return null;
        return item.Subtitle.Split(" · ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .All(part => part is "默认" or "default" or "Default")
            ? null
            : item.Subtitle;
    }

    /// <summary>
    /// Looks in the given catalog snapshot, or the controller's catalog when none is given. Failing
    /// that, a library entry for the id is resolved locally from its scope and game id. The result
    /// is null when neither source knows the id.
    /// </summary>
    private CatalogItem? Find(string candidateId, IReadOnlyDictionary<string, CatalogItem>? catalog = null)
        => (catalog == null ? Controller.FindCatalogItem(candidateId) : catalog.GetValueOrDefault(candidateId))
            ?? (Controller.FindLibrary(candidateId) is { } e
                ? Controller.Presentation.ResolveLocal(new ProcessGameCandidate(e.ScopeId, e.GameId))
                : null);

    public override void Refresh()
    {
        if (applicationAction != null)
        {
            var accelerating = Controller.ApplicationsAccelerating;
            var session = Controller.GetSession();
            var preparing = session.Target?.IsApplicationGroup == true && SessionPhases.IsPreparing(session.Phase);
            // The content is rebuilt on each Refresh. The icon shows stop while acceleration runs.
            // The label has three states: preparing, with cancel wording when the start can be
            // cancelled; running; or idle.
            applicationAction.Content = new StackPanel { Orientation = Orientation.Horizontal }.With(panel =>
            {
                panel.Children.Add(new Icon
                {
                    Kind = accelerating ? "stop" : "play",
                    Width = 14,
                    Height = 14,
                    Margin = new Thickness(0, 0, 10, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                });
                panel.Children.Add(new TextBlock
                {
                    Text = preparing
                        ? Controller.StartCancellable ? "正在加速 · 取消" : "正在加速…"
                        : accelerating ? "停止应用加速" : "加速我的应用",
                    VerticalAlignment = VerticalAlignment.Center,
                });
            });
            // While preparing, the button only cancels and is enabled exactly when the start can
            // be cancelled. Otherwise it needs an idle controller, no session preparing or
            // stopping, and either acceleration running (to stop it) or at least one of My
            // applications that supports network acceleration.
            applicationAction.IsEnabled = preparing
                ? Controller.StartCancellable
                : !Controller.Busy
                  && !SessionPhases.IsPreparing(session.Phase)
                  && session.Phase != SessionPhase.Stopping
                  && (accelerating || Controller.MyApplications.Any(e => Controller.SupportsNetworkAcceleration(e.ScopeId)));
        }
        // Tiles are refreshed before the detail. Both read the current focus, so a tile's Marked
        // flag and the open pane agree.
        RefreshTiles();
        RefreshDetail();
    }

    private Button Build(Tile tile)
    {
        // Apps get an ApplicationTile that takes the look code as it is. Games get a CoverTile
        // with at most one tag: the attention form for 'a', otherwise a badge whose flag is set
        // only for 's'.
        var button = kind == CatalogKind.App
            ? new ApplicationTile(tile.GameId, tile.Name, tile.Detail, tile.Tag, tile.Look, tile.Marked)
            : (Button)new CoverTile(tile.GameId, tile.Name, tile.Detail,
                tile.Tag == null
                    ? []
                    : [tile.Look == 'a'
                        ? CoverTile.AttentionTag(tile.Tag)
                        : CoverTile.Badge(tile.Tag, tile.Look == 's')],
                TileWidth, false, tile.Marked, true);
        var id = tile.CandidateId;
        // Clicking the focused tile clears focus and clicking any other tile focuses it. The
        // comparison uses the focus at click time, and the id is captured per tile.
        button.Click += (_, _) =>
        {
            openedDetailArtwork = Controller.FocusedCandidateId != id ? id : null;
            Controller.Focus(Controller.FocusedCandidateId != id ? id : null);
        };
        return button;
    }

    private void SearchKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        // Enter is an immediate request, not another 180 ms pause.
        typing.Stop();
        Refresh();
        // UpdateLayout forces the list to realize rows for the new query before the visible tiles
        // are measured.
        list.UpdateLayout();
        Controller.SetVisibleCatalogItems(VisibleArtworkIds());
    }

    /// <summary>The game ids of the tiles actually on screen.</summary>
    private IEnumerable<string> VisibleArtworkIds()
    {
        // The scroll content presenter serves as the viewport rectangle. Before the template is
        // applied nothing is yielded.
        if (scroll?.Template.FindName("PART_ScrollContentPresenter", scroll)
            is not FrameworkElement host) yield break;
        var viewport = new System.Windows.Rect(0, 0, host.ActualWidth, host.ActualHeight);
        foreach (var row in CurrentRows(host))
        {
            if (row.DataContext is not TileRow record) continue;
            foreach (var card in row.Children.OfType<FrameworkElement>())
            {
                if (!card.IsVisible) continue;
                // Each card's bounds are mapped into the presenter's space and clipped to it. A
                // card only partly in view still counts, while one scrolled fully out gives an
                // empty or zero-size rectangle.
                var shown = System.Windows.Rect.Intersect(viewport,
                    card.TransformToAncestor(host).TransformBounds(new System.Windows.Rect(card.RenderSize)));
                if (shown.IsEmpty || shown.Width <= 0 || shown.Height <= 0) continue;
                // The child index maps back to the tile because Rebuild adds exactly one child per
                // tile, in order.
                yield return record.Tiles[row.Children.IndexOf(card)].GameId;
            }
        }
    }

    /// <summary>
    /// Depth-first walk of the visual tree that stops descending at a TileRowView, so the tiles
    /// inside a row are never searched.
    /// </summary>
    private static IEnumerable<TileRowView> CurrentRows(DependencyObject element)
    {
        if (element is TileRowView row) yield return row;
        else for (var i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            foreach (var child in CurrentRows(VisualTreeHelper.GetChild(element, i))) yield return child;
    }

    /// <summary>
    /// Works out how many tiles fit in a row from the live viewport, which
    /// is narrower than the host; a change rebuilds the tiles.
    /// </summary>
    private void Reflow()
    {
        // Example for games: a viewport of 900 gives (900 - 12) / 196 = 4.5, so 4 columns. Any
        // viewport under 208 still gives 1 column.
        var viewport = scroll?.ViewportWidth > 0 ? scroll.ViewportWidth : list.ActualWidth;
        if (viewport <= 0) return;
        var fits = Math.Max(1, (int)((viewport - 12) / TileStride));
        // An unchanged count returns early, so resizing within one stride rebuilds nothing.
        if (fits == columns) return;
        columns = fits;
        if (IsLoaded) RefreshTiles();
    }

    /// <summary>
    /// Brings the rows into line with the store, building only what is new.
    /// Rows of the unchanged prefix are kept; a row after it is replaced
    /// only when its own contents changed.
    /// </summary>
    private void RefreshTiles()
    {
        var presentation = Controller.Presentation;
        var query = search.Text.Trim();
        var mine = tabMine.IsChecked.GetValueOrDefault();
        var session = Controller.GetSession();
        // Only an active signed session on a single candidate, not the application group, binds a
        // tile as accelerating here.
        var boundCandidateId = session is { Phase: SessionPhase.Active, Target: { Mode: TargetMode.Signed, IsApplicationGroup: false } target }
            ? target.CandidateId
            : null;
        if (tileLibrarySource != Controller.Library)
        {
            tileLibrarySource = Controller.Library;
            tileLibrary.Clear();
            foreach (var entry in Controller.Library) tileLibrary.TryAdd(entry.ScopeId, entry);
        }
        var library = tileLibrary;
        var all = browse.Select(Controller.BrowseCatalog, Controller.Library, presentation, kind, query, mine,
            Controller.IsInstalled, Controller.InstallChoicesRevision);
        // Outside the user's own list, at least 16 tiles show, or as many
        // as the catalog has loaded.
        var visibleCount = mine
            ? all.Count
            : Math.Min(all.Count, Math.Max(16, Controller.Catalog.Count));
        // On the catalog tab more exists when matches were cut off, or when the catalog is
        // incomplete and the controller reports more pages. The mine tab never pages.
        var showMore = !mine && (visibleCount < all.Count || (!Controller.HasCompleteCatalog && Controller.CatalogHasMore));
        // The scroll handler reads ahead only while more is known to exist.
        viewHasMore = showMore;
        // Empty when status is hidden, null while the session counts as accelerating, and the
        // phase label otherwise. For an accelerating tile, null gives the plain running badge and
        // any string gives an attention tag with that text.
        var acceleration = session.HideStatus ? "" : Messages.Accelerating(session) ? null : Messages.PhaseLabel(session);
        // The prefix that survived: rows whose tiles are all still in it.
        var keep = ReferenceEquals(all, displayedMatches)
            && ReferenceEquals(Controller.Library, displayedLibrary)
            && columns == displayedColumns
            && displayedChoicesRevision == Controller.InstallChoicesRevision
            && displayedFocus == Controller.FocusedCandidateId
            && displayedBound == boundCandidateId
            && displayedAcceleration == acceleration
            && displayedApplications == Controller.ApplicationsAccelerating
                ? Math.Min(displayedCount, visibleCount) / columns : 0;
        if (keep < tileRows.Count) tileRows.RemoveRange(keep, tileRows.Count - keep);
        // Builds records only from the first row after the kept prefix; the last row takes
        // whatever remains, e.g. 25 tiles in 3 columns end with a row of 1.
        for (var start = keep * columns; start < visibleCount; start += columns)
        {
            var count = Math.Min(columns, visibleCount - start);
            var tiles = new Tile[count];
            for (var i = 0; i < count; i++)
            {
                var item = all[start + i];
                var entry = library.GetValueOrDefault(item.CandidateId);
                var accelerating = item.CandidateId == boundCandidateId || (kind == CatalogKind.App && Controller.AppIsAccelerating(item.CandidateId));
                var installs = Controller.InstallChoices(item.CandidateId).Count;
                // Precedence for the tag: accelerating first, then installed (with a multi-version
                // label when more than one install is known), then added to the library, else no
                // tag.
                var (tag, look) = accelerating
                    ? acceleration != null ? (acceleration, 'a') : ("加速中", 's')
                    : installs > 0
                        ? (installs > 1 ? "已安装 · 多版本" : "已安装", 'b')
                        : entry == null
                            ? ((string?)null, ' ')
                            : ("已添加", 'b');
                tiles[i] = new Tile(item.CandidateId, item.GameId, item.DisplayName,
                    Subtitle(item), tag, look,
                    item.CandidateId == Controller.FocusedCandidateId);
            }
            // The key joins the record text of every tile, so two rows with equal contents compare
            // equal even when they are separate objects.
            tileRows.Add(new TileRow(this, tiles, string.Join("|", tiles.Select(t => t.ToString()))));
        }
        // Slots before keep are skipped entirely. ShowRows still compares keys for the rest, so a
        // rebuilt row with unchanged contents keeps its element.
        ShowRows(tileRows, keep);
        displayedMatches = all;
        displayedLibrary = Controller.Library;
        displayedCount = visibleCount;
        displayedColumns = columns;
        displayedApplications = Controller.ApplicationsAccelerating;
        displayedFocus = Controller.FocusedCandidateId;
        displayedBound = boundCandidateId;
        displayedAcceleration = acceleration;
        displayedChoicesRevision = Controller.InstallChoicesRevision;
        // A new presentation revision rebuilds the rows on screen in place.
        if (displayedArtworkRevision != Controller.Presentation.Revision)
        {
            displayedArtworkRevision = Controller.Presentation.Revision;
            foreach (var row in realizedRows.ToArray()) row.Rebuild();
        }
        // A new query or tab scrolls back to the top. Repeating the same pair keeps the position,
        // e.g. a refresh while paging.
        if (shownList != (search.Text.Trim(), tabMine.IsChecked.GetValueOrDefault()))
        {
            shownList = (search.Text.Trim(), tabMine.IsChecked.GetValueOrDefault());
            scroll?.ScrollToVerticalOffset(0);
        }

        var catalogLoading = Controller.CatalogLoading || extending;
        // Any change to reachability, service state, tab, query, loading, paging, error or
        // emptiness rebuilds the footer; the order of checks below decides which single state is
        // shown.
        var signature = $"{Controller.Service is { Checked: true, Reachable: false }}"
            + $"#{Controller.Service.State}#{tabMine.IsChecked.GetValueOrDefault()}#{search.Text.Trim()}#{catalogLoading}#{Controller.CatalogLoading}#{showMore}#{Controller.CatalogErrorCode}#{Controller.Catalog.Count == 0}#{visibleCount == 0}";
        if (signature == footerSignature) return;
        footerSignature = signature;
        listFooter.Children.Clear();
        if (Controller.Service is { Checked: true, Reachable: false })
        {
            // The stopping state gets its own message; every other unreachable state uses the
            // unreachable message.
            var body = Messages.Session(Controller.Service.State == "SERVICE_STOPPING" ? "SERVICE_STOPPING" : "SERVICE_UNREACHABLE");
            listFooter.Children.Add(Ui.Message(body.Tone, body.Title, body.Detail)
                .With(block => block.MaxWidth = 560)
                .With(block => block.HorizontalAlignment = HorizontalAlignment.Left));
            return;
        }
        // A catalog error only shows on the catalog tab, and an unreachable service takes
        // precedence over it.
        if (!tabMine.IsChecked.GetValueOrDefault() && Controller.CatalogErrorCode != null)
        {
            var errorRow = new StackPanel { Orientation = Orientation.Horizontal };
            errorRow.Children.Add(Ui.Text(Controller.Catalog.Count == 0
                    ? "暂时读不到目录。" : "后面的目录暂时读不到。", "T.Body").With(block => block.VerticalAlignment = VerticalAlignment.Center));
            var retry = ShellPage.Action("重试", "B.Ghost", "refresh");
            retry.Margin = new Thickness(12, 0, 0, 0);
            retry.IsEnabled = !Controller.CatalogLoading;
            retry.Click += async (_, _) =>
            {
                // With nothing loaded, or a catalog already complete, retry refreshes from
                // scratch; otherwise it asks for the next page.
                if (Controller.HasCompleteCatalog || Controller.Catalog.Count == 0)
                    await Controller.RefreshCatalogAsync();
                else await Controller.LoadMoreCatalogAsync();
            };
            errorRow.Children.Add(retry);
            listFooter.Children.Add(errorRow);
            return;
        }

        if (visibleCount == 0)
        {
            // Checked in order: my list with a query, my list, loading (searching or reading),
            // catalog with a query, and an empty catalog.
            var empty = mine && query.Length > 0 ? "没有符合搜索条件的项目。"
                : mine ? kind == CatalogKind.Game ? "还没有游戏。" : "还没有应用。"
                : catalogLoading
                    ? query.Length > 0 ? "正在查找…" : "正在读取目录…"
                : query.Length > 0 ? kind == CatalogKind.Game ? "没有找到这款游戏。" : "没有找到这个应用。"
                : kind == CatalogKind.App ? "目前没有应用。" : "目录里还没有游戏。";
            // On the catalog tab, a finished search with pages still unread says it has not found
            // the item yet, and the next block offers to keep looking.
            if (!mine && !catalogLoading && query.Length > 0 && showMore) empty = "还没有找到。";
            listFooter.Children.Add(Ui.Text(empty, "T.Body", wrap: true)
                .With(block => block.MaxWidth = 560)
                .With(block => block.HorizontalAlignment = HorizontalAlignment.Left));
            if (!mine && !catalogLoading && query.Length > 0 && showMore)
            {
                var continueSearch = ShellPage.Action("继续查找", "B.Ghost", "search");
                continueSearch.HorizontalAlignment = HorizontalAlignment.Left;
                continueSearch.Margin = new Thickness(0, 10, 0, 0);
                continueSearch.Click += async (_, _) => await ExtendForQueryAsync();
                listFooter.Children.Add(continueSearch);
            }
        }
        else if (!mine && showMore)
        {
            // Scrolling reads ahead in the background; a quiet control
            // under the tiles also offers loading.
            var more = ShellPage.Action(Controller.CatalogLoading ? "正在读取…" : "继续读取", "B.Quiet", "plus");
            more.HorizontalAlignment = HorizontalAlignment.Left;
            more.Margin = new Thickness(-10, 8, 0, 0);
            more.IsEnabled = !Controller.CatalogLoading;
            more.Click += async (_, _) => await Controller.LoadMoreCatalogAsync();
            listFooter.Children.Add(more);
        }
    }

    private sealed class TileRowView : StackPanel
    {
        // The panel virtualizes by recycling rows as the view moves, so a
        // row element can come back over a different record. A changed
        // DataContext rebuilds the row for the record it is handed now;
        // Loaded/Unloaded track which rows are actually on screen.
        private LibraryPage? owner;
        public TileRowView()
        {
            Orientation = Orientation.Horizontal;
            // A recycled row leaves the old page's set and joins the new owner's only if it is
            // loaded, then rebuilds for the record it now holds.
            DataContextChanged += (_, _) =>
            {
                owner?.realizedRows.Remove(this);
                owner = (DataContext as TileRow)?.Owner;
                if (IsLoaded) owner?.realizedRows.Add(this);
                Rebuild();
            };
            // Loaded also rebuilds, so a row attached again shows current tiles. Unloaded drops it
            // from the set so revision rebuilds skip off-screen rows.
            Loaded += (_, _) => { owner?.realizedRows.Add(this); Rebuild(); };
            Unloaded += (_, _) => owner?.realizedRows.Remove(this);
        }

        /// <summary>
        /// Each call builds fresh buttons from the record. Without a TileRow as its context the row
        /// stays empty.
        /// </summary>
        internal void Rebuild()
        {
            Children.Clear();
            if (DataContext is not TileRow record) return;
            foreach (var tile in record.Tiles) Children.Add(record.Owner.Build(tile));
        }
    }

    /// <summary>
    /// Example: rows holds 5 records plus the footer (shown = 5), next has 7 and firstRow is 2.
    /// Slots 2 to 4 are replaced only where keys differ, and 5 and 6 are inserted before the
    /// footer. If next had 3 instead, slots 4 then 3 would be removed from the end.
    /// </summary>
    private void ShowRows(List<TileRow> next, int firstRow)
    {
        // The footer stays the last item.
        var shown = rows.Count - 1;
        for (var i = firstRow; i < next.Count; i++)
        {
            if (i >= shown) rows.Insert(i, next[i]);
            else if (((TileRow)rows[i]).Key != next[i].Key) rows[i] = next[i];
        }
        for (var i = shown - 1; i >= next.Count; i--) rows.RemoveAt(i);
    }

    private void RefreshDetail()
    {
        // A different focus collapses the install panel, so each candidate opens with it closed.
        if (Controller.FocusedCandidateId != launchFor) { launchOpen = false; launchFor = Controller.FocusedCandidateId; }
        var focusedId = Controller.FocusedCandidateId;
        var item = focusedId is { } fid ? Find(fid) : null;
        // Closes the pane when nothing is focused, the id cannot be found, or the item does not
        // belong on this kind's page.
        if (item == null || !CatalogPresentation.IsVisibleOn(item.Kind, kind))
        {
            if (detailColumn.Width.Value != 0)
            {
                detailColumn.Width = new GridLength(0);
                // Clearing the signature makes the next opening rebuild, even for the same
                // candidate.
                detailSignature = "";
            }
            return;
        }
        if (detailColumn.Width.Value == 0)
            detailColumn.Width = new GridLength(ActualWidth < 1080 ? 384 : 416);
        if (openedDetailArtwork == item.CandidateId) openedDetailArtwork = null;
        var session = Controller.GetSession();
        var account = Controller.GetAccount();
        var entry = Controller.FindLibrary(item.CandidateId);
        var stage = Controller.GetBindingStage(item.CandidateId);
        var target = Targets.Of(item);
        var readiness = Controller.GetReadiness(target);
        var targeted = session.Target is { Mode: TargetMode.Signed } st && st.CandidateId == item.CandidateId;
        var notice = Controller.LastNotice("session");
        var installs = Controller.InstallChoices(item.CandidateId);
        // Each value the pane reads is folded in, so a change to any of them rebuilds it and
        // unchanged state does not. A newly shown value must be added here as well, or it will
        // only update when some listed value changes.
        var signature = string.Join("#", Controller.Presentation.Revision, item.CandidateId, stage, entry?.Pinned, entry?.LaunchDirectory,
            session.Phase, targeted, Controller.Busy, Controller.StartCancellable, string.Join(",", readiness.Blockers),
            notice?.Id, Controller.Identifying, Controller.InstallChoicesRevision, installs.Count, entry?.Detected, entry?.LaunchExecutablePath,
            session.ProcessObservation, session.SelectedProcessPacketCommitted, session.SelectedProcessReturnObserved,
            session.ProcessObserverAvailable, session.StatusUnconfirmed, session.Interrupted,
            Controller.GetGameMode(item.CandidateId), string.Join(",", item.Candidate.Modes), account.SignedIn, Controller.SelectedRouteId, Controller.AutomaticRouteLabel,
            Controller.GetRoutes(TargetMode.Signed).Count, launchOpen, Controller.OptimizationBusy, Controller.MonitoringBusy,
            Controller.IsPerformanceOptimizationEnabled(item.CandidateId), Controller.OptimizationMessage,
            Controller.ApplicationsAccelerating);
        if (signature == detailSignature) return;
        detailSignature = signature;
        // Items that are not accelerable skip the mode and route controls and the session and
        // blocker notes below. Games of that kind get the optimization control instead.
        var accelerable = !Controller.IsPerformanceOnly(item.CandidateId);
        // Library and routing changes need an idle controller and no session holding its phase.
        var canChange = !Controller.Busy && !SessionPhases.HoldsSession(session.Phase);
        detail.Children.Clear();
        var closeRow = new DockPanel { LastChildFill = false };
        var close = new Button
        {
            Style = Look("B.Icon"),
            Content = new Icon { Kind = "close", Width = 14, Height = 14 },
            Margin = new Thickness(0, -8, -8, 0),
            ToolTip = "关闭详情（Esc）",
        }.Docked(Dock.Right);
        AutomationProperties.SetName(close, "关闭详情");
        close.Click += (_, _) => Controller.Focus(null);
        closeRow.Children.Add(close);
        detail.Children.Add(closeRow);
        if (kind == CatalogKind.App)
        {
            detail.Children.Add(new ApplicationIcon { GameId = item.GameId, Width = 48, Height = 48,
                HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) });
        }
        else
        {
            var artRow = new Grid { Height = 176, Margin = new Thickness(0, 8, 0, 0) };
            artRow.Children.Add(new CoverArt { GameId = item.GameId });
            artRow.Children.Add(new Border { BorderBrush = Palette.Line, BorderThickness = new Thickness(1) });
            // A thin signal stripe marks the cover while this candidate's session is accelerating.
            if (targeted && Messages.Accelerating(session))
                artRow.Children.Add(new Border { Height = 3, VerticalAlignment = VerticalAlignment.Top, Background = Palette.Signal });
            detail.Children.Add(artRow);
        }
        detail.Children.Add(Ui.Text(item.DisplayName, "T.Title", size: 22, margin: new Thickness(0, 14, 0, 0), wrap: true).With(block => block.ToolTip = "标识 " + item.GameId));
        if (Subtitle(item) is { } secondary)
        {
            detail.Children.Add(Ui.Text(secondary, "T.Small", Palette.InkFaint, 12, new Thickness(0, 4, 0, 0)));
        }
        if (stage == BindingStage.BoundNow && !session.HideStatus) { detail.Children.Add(Ui.Chip(Messages.PhaseLabel(session)).With(chip => chip.Margin = new Thickness(0, 12, 0, 0))); }

        var actions = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
        // Items not yet in the library can only be added. Library items can be pinned or removed,
        // and removal needs confirmation and is disabled while the item is bound.
        if (entry == null)
        {
            var add = ShellPage.Action(kind == CatalogKind.Game ? "加入我的游戏" : "加入我的应用", "B.Ghost", "plus");
            add.Click += (_, _) => Controller.AddToLibrary(item);
            actions.Children.Add(add);
        }
        else
        {
            var pin = ShellPage.Action(entry.Pinned ? "取消常用" : "设为常用", "B.Ghost", "pin");
            pin.Click += (_, _) => Controller.SetPinned(item.CandidateId, !entry.Pinned);
            actions.Children.Add(pin);
            var remove = ShellPage.Action("移除", "B.Quiet", "remove");
            remove.Margin = new Thickness(8, 0, 0, 0);
            remove.IsEnabled = stage != BindingStage.BoundNow && canChange;
            remove.Click += async (_, _) =>
            {
                if (await Host.ConfirmAsync("从列表移除《" + item.DisplayName + "》？", "不会影响游戏本身。", "移除", "取消", false))
                {
                    Controller.RemoveFromLibrary(item.CandidateId);
                }
            };
            actions.Children.Add(remove);
        }
        detail.Children.Add(actions);
        if (kind != CatalogKind.App && !accelerable)
        {
            var optimization = new PerformanceOptimizationControl
            {
                Margin = new Thickness(0, 18, 0, 0),
            };
            optimization.Refresh(Host, item.CandidateId, !accelerable);
            detail.Children.Add(optimization);
        }
        if (accelerable)
        {
        detail.Children.Add(Ui.Rule(new Thickness(0, 20, 0, 16)));
        var controls = new Grid();
        controls.ColumnDefinitions.Add(new ColumnDefinition());
        controls.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
        controls.ColumnDefinitions.Add(new ColumnDefinition());
        controls.Children.Add(ModeButton(item));

        var routes = ShellPage.Action("选择线路", "B.Ghost", "route");
        // Hold the same two-line height as the mode control so the pair
        // cannot drift against each other.
        routes.MinHeight = 42;
        routes.IsEnabled = canChange;
        routes.Click += async (_, _) =>
        {
            // Signed-out users are sent to the account page instead of the route picker.
            if (account.SignedIn) await Host.PickRouteAsync(item.DisplayName, TargetMode.Signed, item.CandidateId);
            else { Host.OpenAccount(); }
        };
        controls.Children.Add(routes.In(column: 2));
        detail.Children.Add(controls);

        // The line reads, in order: sign in first, the automatic route label, no route available,
        // or the selected route's name.
        var selectedRoute = Controller.GetSelectedRoute(TargetMode.Signed, item.CandidateId);
        // What the automatic choice resolved to is worth saying next
        // to it.
        detail.Children.Add(Ui.Text(
            !account.SignedIn
                ? "登录后选择线路"
                : Controller.IsAutomaticRoute(item.CandidateId)
                    ? Controller.AutomaticRouteLabel
                    : selectedRoute == null
                        ? "没有可用线路"
                        : "当前线路：" + selectedRoute.Route.DisplayName,
            "T.Small", Palette.InkSoft, 12, new Thickness(1, 10, 0, 0)));
        }

        var hasLocations = installs.Count > 0;
        // Accelerating here means an active session on this candidate whose process observation
        // matched a running instance.
        var acceleratingHere = targeted && session.Phase == SessionPhase.Active
            && session.ProcessObservation == "MATCHED_INSTANCE";

        var play = ShellPage.Action("启动游戏", "B.Ghost", "play");
        play.Margin = new Thickness(0, 14, 0, 0);
        play.MinHeight = 42;
        // Launching is only blocked while the controller is busy or a session is preparing.
        play.IsEnabled = !Controller.Busy && !SessionPhases.IsPreparing(session.Phase);
        play.Click += async (_, _) => await LaunchAsync(item);
        detail.Children.Add(play);

        if (targeted && session.Phase == SessionPhase.Active)
        {
            detail.Children.Add(Ui.Text("共用线路：" + Messages.ReturnObservation(session),
                "T.Small", Palette.InkSoft, 12, new Thickness(1, 10, 0, 0), wrap: true));
            // The reconnect hint appears only when a matched instance is running but the session
            // reports nothing carried.
            if (acceleratingHere && Messages.Carried(session) == Messages.Carriage.None)
            {
                detail.Children.Add(Ui.Text("已打开的游戏可能要重连一次。",
                    "T.Small", Palette.InkFaint, 11.5, new Thickness(1, 6, 0, 0), wrap: true));
            }
        }

        var launchToggle = ShellPage.Action("安装位置与进程", "B.Quiet", "chevron");
        launchToggle.HorizontalAlignment = HorizontalAlignment.Left;
        launchToggle.Margin = new Thickness(-10, 10, 0, 0);
        // The rotation relies on Action's content being a StackPanel whose first child is the
        // icon; the chevron turns 90 degrees when the panel is open.
        var launchChevron = (FrameworkElement)((StackPanel)launchToggle.Content).Children[0];
        launchChevron.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
        launchChevron.RenderTransform = new RotateTransform(launchOpen ? 90 : 0);
        // launchOpen is part of the detail signature, so the Refresh that follows rebuilds the
        // pane with the panel shown or hidden.
        launchToggle.Click += (_, _) => { launchOpen = !launchOpen; Refresh(); };
        detail.Children.Add(launchToggle);
        if (launchOpen)
        {
        var launchPanel = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        var locationsRow = new DockPanel { LastChildFill = true };
        // The location action appears when no install is known, or when changes are currently
        // allowed.
        if (!hasLocations || canChange)
        {
            // Automatic discovery updates the row below as soon as the
            // launcher identifies another copy; this action is only for
            // teaching a folder the launcher has not identified yet.
            var locationAction = ShellPage.Action("补充安装位置", hasLocations ? "B.Quiet" : "B.Ghost").Docked(Dock.Right);
            locationAction.IsEnabled = canChange && !Controller.Identifying;
            locationAction.Margin = new Thickness(10, 0, 0, 0);
            locationAction.Click += async (_, _) => await ChooseInstallAsync(item);
            locationsRow.Children.Add(locationAction);
        }
        var locationsList = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var locationsSummary = new StackPanel { Orientation = Orientation.Horizontal };
        locationsSummary.Children.Add(new Border
        {
            Width = 6,
            Height = 6,
            Background = hasLocations ? Palette.Signal
                : installs.Count > 1 ? Palette.Accent : Palette.InkFaint,
            BorderBrush = hasLocations ? Palette.Ink : null,
            BorderThickness = new Thickness(hasLocations ? 1 : 0),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(1, 1, 8, 0),
        });
        locationsSummary.Children.Add(Ui.Text(
            hasLocations
                ? installs.Count > 1
                    ? $"已找到 {installs.Count} 处安装，自动跟随运行版本"
                    : "已找到安装目录"
                : Controller.Identifying ? "正在查找…" : "没有找到安装目录",
            "T.Strong", size: 12.5));
        locationsList.Children.Add(locationsSummary);
        foreach (var root in installs)
        {
            locationsList.Children.Add(Ui.Text(root, "T.Mono", Palette.InkFaint, 11,
                new Thickness(15, 3, 0, 0)).With(block => block.ToolTip = root));
        }
        locationsRow.Children.Add(locationsList);
        launchPanel.Children.Add(locationsRow);
        // The alternate-entry action appears only once a launch executable has been recorded for
        // the entry.
        if (entry?.LaunchExecutablePath != null)
        {
            var launchPatterns = ShellPage.Action("选择并启动其他入口", "B.Quiet");
            launchPatterns.Click += async (_, _) => await GameLaunch.RunAsync(Host, item.CandidateId, item.DisplayName, item, true);
            launchPanel.Children.Add(launchPatterns);
        }
        var launchInstances = ShellPage.Action("查看运行中的程序", "B.Quiet");
        launchInstances.HorizontalAlignment = HorizontalAlignment.Left;
        launchInstances.Margin = new Thickness(-10, 12, 0, 0);
        // Listing running programs is only enabled in process mode and while changes are allowed.
        launchInstances.IsEnabled = canChange && Controller.GetGameMode(item.CandidateId) == "PROCESS";
        launchInstances.Click += async (_, _) => await ShowInstancesAsync(item);
        launchPanel.Children.Add(launchInstances);
            detail.Children.Add(launchPanel);
        }

        // When another single candidate holds the session, the pane ends with a note naming it and
        // skips the blockers. An application-group session does not stop the pane.
        if (accelerable && kind != CatalogKind.App && !targeted && SessionPhases.HoldsSession(session.Phase))
        {
            if (session.Target?.IsApplicationGroup != true)
            {
                detail.Children.Add(Ui.Text("《" + Targets.Name(Controller, session.Target) + "》正在加速，请先在底部停止。",
                    "T.Body", size: 12.5, margin: new Thickness(0, 16, 0, 0)));
                return;
            }
        }
        // Blockers are listed only when idle or faulted. BUSY and SESSION codes are dropped and at
        // most four are shown.
        if (accelerable && kind != CatalogKind.App && (session.Phase == SessionPhase.Idle || SessionPhases.IsFault(session.Phase)))
        {
            var blockers = readiness.Blockers
                .Where(code => code is not ("BUSY" or "SESSION")).Take(4).ToArray();
            if (blockers.Length > 0) { detail.Children.Add(Ui.Rule(new Thickness(0, 16, 0, 8))); }
            foreach (var code in blockers)
            {
                var blocker = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
                blocker.Children.Add(new Border { Width = 6, Height = 6, Background = Palette.Accent, VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(1, 0, 9, 0) });
                blocker.Children.Add(Ui.Text(Messages.Blocker(code), "T.Small", Palette.InkSoft, 12.5));
                detail.Children.Add(blocker);
            }
        }
    }

    /// <summary>The mode control with its dropdown of choices.</summary>
    private Button ModeButton(CatalogItem game)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(new Icon { Kind = "settings", Width = 14, Height = 14, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
        var mode = Controller.GetGameMode(game.CandidateId);
        var canChange = !Controller.Busy && !SessionPhases.HoldsSession(Controller.GetSession().Phase);
        content.Children.Add(new TextBlock { Text = mode == "ROUTE" ? "路由模式" : mode == "PROCESS" ? "进程模式" : "无可用模式", VerticalAlignment = VerticalAlignment.Center });
        content.Children.Add(new Icon { Kind = "chevron", Width = 11, Height = 11, Margin = new Thickness(9, 2, 0, 0), VerticalAlignment = VerticalAlignment.Center, RenderTransformOrigin = new System.Windows.Point(.5, .5), RenderTransform = new RotateTransform(90) });
        var button = new Button { Style = Look("B.Ghost"), Content = content, MinHeight = 42 };
        var list = new StackPanel { Width = 300 };
        var popup = new Popup { PlacementTarget = button, Placement = PlacementMode.Bottom, VerticalOffset = 4, StaysOpen = false, AllowsTransparency = true, Child = new Border { Background = Palette.Panel, BorderBrush = Palette.LineStrong, BorderThickness = new Thickness(1), Padding = new Thickness(0, 6, 0, 6), Child = list } };
        void Option(string name, string note, bool selected, bool enabled, Action? pick)
        {
            var container = new Grid { MinHeight = 48 };
            container.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
            container.ColumnDefinitions.Add(new ColumnDefinition());
            container.Children.Add(new Border { Width = 10, Height = 10, BorderBrush = Palette.LineStrong, BorderThickness = new Thickness(1), Background = selected ? Palette.Ink : Brushes.Transparent, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
            text.Children.Add(Ui.Text(name, selected ? "T.Strong" : "T.Base", size: 13));
            text.Children.Add(Ui.Text(note, "T.Small", Palette.InkFaint, 11.5, new Thickness(0, 2, 0, 0)));
            container.Children.Add(text.In(column: 1));
            var row = new Button { Style = Look("B.Tile"), Content = container, IsEnabled = enabled };
            // The popup closes before the choice runs, so navigation or a mode change never
            // happens with it still open.
            row.Click += (_, _) => { popup.IsOpen = false; pick?.Invoke(); };
            list.Children.Add(row);
        }
        Option("进程模式", "只加速这款游戏", mode == "PROCESS",
            canChange && game.Candidate.Modes.Contains("PROCESS"),
            () => Controller.SelectGameMode(game.CandidateId, "PROCESS"));
        Option("路由模式", "其他程序访问相同目标也会加速", mode == "ROUTE",
            canChange && game.Candidate.Modes.Contains("ROUTE"),
            () => Controller.SelectGameMode(game.CandidateId, "ROUTE"));
        Option("兼容模式", "在“设置”里配置", false, true, () => Host.Navigate("settings"));
        button.Click += (_, _) => popup.IsOpen = true;
        // Handled on both the button and the list, so Escape closes the popup from either and
        // returns focus to the button.
        void EscapeClosesPopup(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape || !popup.IsOpen) return;
            popup.IsOpen = false;
            button.Focus();
            e.Handled = true;
        }
        button.PreviewKeyDown += EscapeClosesPopup;
        list.PreviewKeyDown += EscapeClosesPopup;
        // Opening moves focus to the first enabled choice, so the keyboard lands on a usable row.
        popup.Opened += (_, _) => list.Children.OfType<Button>().FirstOrDefault(row => row.IsEnabled)?.Focus();
        return button;
    }

    private Task ChooseInstallAsync(CatalogItem item)
    {
        return ChooseManuallyAsync(item);
    }

    /// <summary>
    /// The item is added to the library first, so the chosen folder has an entry to attach to. The
    /// folder dialog is modal and owned by the main window. Cancelling leaves only the library
    /// addition, and the task is already complete on return.
    /// </summary>
    private Task ChooseManuallyAsync(CatalogItem item)
    {
        Controller.AddToLibrary(item);
        var dialog = new OpenFolderDialog { Title = "选择《" + item.DisplayName + "》的安装目录" };
        if (dialog.ShowDialog(Host.Window) == true)
        {
            Controller.ConfirmDirectory(item.CandidateId, dialog.FolderName);
        }
        return Task.CompletedTask;
    }

    private async Task ShowInstancesAsync(CatalogItem item)
    {
        var instances = await Controller.GetRuntimeInstancesAsync(item.CandidateId);
        var report = Controller.RuntimeRecognition(item.CandidateId);
        // Instances the recognition report confirmed are labelled as confirmed and all others as
        // pending. No report means none are confirmed.
        var confirmed = report?.ConfirmedInstances
            .Select(p => p.Instance)
            .ToHashSet() ?? [];
        var rows = instances.Select(p => $"{(confirmed.Contains(p.Instance) ? "已确认" : "待确认")} · {p.ExecutableName} · PID {p.Instance.ProcessId} · {p.ImagePath}").ToArray();
        // With no instances listed, the message depends on whether observation finished. A missing
        // or incomplete report says running cannot be confirmed.
        var reason = report is not { ObservationComplete: true } ? "无法确认游戏是否在运行" : "没有发现运行中的游戏";
        await Host.ChooseAsync("运行中的程序", "", rows.Length == 0 ? [reason] : rows);
    }
    /// <summary>
    /// The same launcher call as the alternate-entry action in the detail, with the final argument
    /// false instead of true.
    /// </summary>
    private Task LaunchAsync(CatalogItem item)
    {
        return GameLaunch.RunAsync(Host, item.CandidateId, item.DisplayName, item, false);
    }
}
