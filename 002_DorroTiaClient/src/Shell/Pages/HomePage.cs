/*
 * Builds and refreshes the home page. Its three-column grid holds a status plate on the left and a
 * card on the right, with a strip of recent games along the bottom. The card shows either a
 * quick-start panel or a live boost panel. Refresh reads the session, game-session and account
 * snapshots from Controller and fans out to RefreshBoost, RefreshQuick and RefreshRecent. The
 * quick cover and the recent tiles are rebuilt only when a signature string changes. The start
 * button runs whatever delegate the last refresh stored through Set, and FitCover resizes the
 * cover art whenever the card or the panels change size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using DorroTia.Client.Core;
using DorroTia.Client.Product;
using DorroTia.Client.Visual;
using Type = DorroTia.Client.Visual.Type;

namespace DorroTia.Client.Shell.Pages;

using static Ui;

public sealed class HomePage : ShellPage
{
    #region fields

    /// <summary>
    /// Plate labels in the left column; Refresh rewrites them and collapses any whose text ends up
    /// empty.
    /// </summary>
    private readonly TextBlock plateState, plateTarget, plateNotice;
    private readonly MicroLabel plateCode;
    private readonly Border plateDot;
    private readonly FactRow factRoute, factTime;
    /// <summary>
    /// facts holds the route and uptime rows, quick is rebuilt with the cover and game title, and
    /// blockers lists up to three readiness problems.
    /// </summary>
    private readonly StackPanel facts, quick, blockers;
    private readonly WrapPanel recent;
    private readonly StackPanel routeRow;
    private readonly TextBlock routeName, routeMode, membership;
    private readonly Button pickRoute, renewLink, start;
    private readonly PerformanceOptimizationControl performance;
    private readonly TextBlock startText;
    private readonly Icon startIcon;
    private readonly TextBlock recentEmpty;
    /// <summary>
    /// Delegate run by the start button's click handler; Set replaces it on each RefreshQuick, and
    /// null leaves the button disabled.
    /// </summary>
    private Func<Task>? startAction;
    /// <summary>
    /// Last keys used to rebuild the quick cover and the recent strip. They start empty, and every
    /// key built later contains separator characters, so the first refresh always rebuilds both.
    /// </summary>
    private string recentSignature = "", quickSignature = "";
    private readonly Grid cardBody;
    private Border recentHost;
    /// <summary>
    /// quickPanel and boost share one card slot; Refresh makes exactly one of them visible
    /// depending on whether the game session is accelerating.
    /// </summary>
    private readonly StackPanel quickPanel, boost;
    private TextBlock boostTitle, boostSub, boostHint;
    private TextBlock statTime, statLoss, statDelay, statLink;
    private TextBlock entryStatus, hopEntry, hopBackbone;
    /// <summary>
    /// Two value cells filled by EntryFacts: index 0 is the entry loss and index 1 the optimized
    /// loss.
    /// </summary>
    private readonly TextBlock[] entryFacts;
    private TextBlock compensationText;
    private Button boostStop, boostLaunch;
    private readonly PerformanceOptimizationControl boostPerformance;

    #endregion

    /// <summary>
    /// Builds the whole visual tree once; later refreshes only change text, visibility, enabled
    /// state and the rebuilt quick and recent children. BuildBoost must run before the boost panel
    /// is wrapped in its Viewbox, because it fills that panel and assigns the boost fields.
    /// </summary>
    public HomePage()
    {
        factRoute = new FactRow("线路", true);
        factTime = new FactRow("已运行", true);
        facts = new StackPanel();
        quick = new StackPanel();
        blockers = new StackPanel();
        recent = new WrapPanel();
        routeRow = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
        performance = new PerformanceOptimizationControl { Margin = new Thickness(0, 8, 0, 0) };
        startText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        startIcon = new Icon { Width = 13, Height = 13, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };

        // Root layout: a fixed left column, a star middle column left empty for other content, and
        // a fixed right column. Row 0 takes the rest of the height and row 1 sizes to the recent
        // strip.
        var root = new Grid();
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(318) });
        root.ColumnDefinitions.Add(new ColumnDefinition());
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(392) });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        cardBody = new Grid();
        quickPanel = new StackPanel { Width = 326 };
        boost = new StackPanel { Width = 326, Visibility = Visibility.Collapsed };
        // Sized to the two captions in EntryFacts, which writes into this array by index.
        entryFacts = new TextBlock[2];
        boostPerformance = new PerformanceOptimizationControl { Margin = new Thickness(0, 8, 0, 0) };

        var left = new StackPanel { Margin = new Thickness(28, 26, 22, 0) };
        left.Children.Add(new StackPanel { Orientation = Orientation.Horizontal }
            .With(child =>
            {
                child.Children.Add(Text("星渡", "T.Display"));
                child.Children.Add(Micro("DORROTIA", margin: new Thickness(14, 0, 0, 9))
                    .With(label => label.VerticalAlignment = VerticalAlignment.Bottom));
            }));

        var plate = new Border
        {
            Background = Palette.Plate,
            Margin = new Thickness(0, 24, 0, 0),
            Padding = new Thickness(18, 15, 18, 18)
        };
        var plateGrid = new Grid();
        plateDot = new Border
        {
            Width = 9,
            Height = 9,
            Background = Palette.OnPlateSoft,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 0, 0)
        };
        plateGrid.Children.Add(plateDot);
        var plateStack = new StackPanel();
        plateCode = Micro("", Palette.OnPlateSoft);
        plateState = new TextBlock
        {
            FontFamily = Type.Display,
            FontSize = 40,
            FontWeight = FontWeights.Bold,
            Foreground = Palette.OnPlate,
            Margin = new Thickness(0, 8, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };
        plateTarget = new TextBlock
        {
            FontFamily = Type.Text,
            FontSize = 13,
            Foreground = Palette.OnPlateSoft,
            Margin = new Thickness(1, 4, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        plateStack.Children.Add(plateCode);
        plateStack.Children.Add(plateState);
        plateStack.Children.Add(plateTarget);
        facts.Margin = new Thickness(1, 14, 0, 0);
        // Both rows go into the facts panel, which Refresh shows only while the session is
        // accelerating.
        foreach (var row in new[] { factRoute, factTime })
        {
            facts.Children.Add(row);
        }
        plateStack.Children.Add(facts);
        plateNotice = new TextBlock
        {
            FontFamily = Type.Text,
            FontSize = 12,
            Foreground = Palette.OnPlateSoft,
            Margin = new Thickness(1, 6, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };
        plateStack.Children.Add(plateNotice);
        plateGrid.Children.Add(plateStack);
        plate.Child = plateGrid;
        left.Children.Add(plate);
        var leftScroll = new ScrollViewer
        {
            Content = left,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(0, 0, 8, 0)
        };
        root.Children.Add(leftScroll);
        // One-pixel vertical divider on the right edge of the left column, spanning both rows.
        root.Children.Add(new Border
        {
            Width = 1,
            Background = Palette.Line,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 0, 0, 0)
        }.In(0, 0, 1, 2));

        quickPanel.Children.Add(quick.With(panel => panel.Margin = new Thickness(0, 14, 0, 0)));
        var routeHeader = new DockPanel { LastChildFill = true };
        pickRoute = Action("选择线路", "B.Ghost", "route").Docked(Dock.Right);
        pickRoute.MinHeight = 38;
        pickRoute.Margin = new Thickness(10, 0, 0, 0);
        // Signed-out users are sent to the account view instead. Otherwise the dialog is seeded
        // from the game session's target, or from the quick target when there is none. A missing
        // target passes a null name, Manual mode and no candidate id.
        pickRoute.Click += async (_, _) =>
        {
            if (!Controller.GetAccount().SignedIn)
            {
                Host.OpenAccount();
                return;
            }
            var target = Controller.GetGameSession().Target ?? Targets.Quick(Controller);
            await Host.PickRouteAsync(target is null ? null : Targets.Name(Controller, target),
                target?.Mode ?? TargetMode.Manual, target?.CandidateId);
        };
        routeHeader.Children.Add(pickRoute);
        var routeText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        routeName = Text("", "T.Strong", size: 13.5).With(block =>
        {
            block.TextTrimming = TextTrimming.CharacterEllipsis;
        });
        routeMode = Text("", "T.Small", Palette.InkSoft, 12, new Thickness(0, 2, 0, 0));
        routeText.Children.Add(routeName);
        routeText.Children.Add(routeMode);
        routeHeader.Children.Add(routeText);
        routeRow.Children.Add(routeHeader);
        quickPanel.Children.Add(routeRow);
        quickPanel.Children.Add(blockers.With(panel => panel.Margin = new Thickness(0, 8, 0, 0)));

        var membershipRow = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 12, 0, 0) };
        renewLink = Action("续费", "B.Quiet", "forward").Docked(Dock.Right);
        renewLink.Margin = new Thickness(8, 0, -10, 0);
        renewLink.Click += (_, _) => Host.Navigate("renew");
        membershipRow.Children.Add(renewLink);
        membership = Text("", "T.Small", Palette.InkSoft, 12).With(block => block.VerticalAlignment = VerticalAlignment.Center);
        membershipRow.Children.Add(membership);
        quickPanel.Children.Add(membershipRow);

        start = new Button { Style = Look("B.Primary"), Margin = new Thickness(0, 14, 0, 0), MinHeight = 44 };
        var startContent = new StackPanel { Orientation = Orientation.Horizontal };
        startContent.Children.Add(startIcon);
        startContent.Children.Add(startText);
        start.Content = startContent;
        // Reads startAction at click time, so it runs the action stored by the latest RefreshQuick
        // rather than the one present at construction.
        start.Click += async (_, _) =>
        {
            if (startAction is not null)
            {
                await startAction();
            }
        };

        quickPanel.Children.Add(start);
        quickPanel.Children.Add(performance);
        BuildBoost();
        // DownOnly Viewboxes never enlarge the panels; they only shrink them when the card is
        // narrower than the panels' 326 minimum width.
        cardBody.Children.Add(new Viewbox
        {
            Child = quickPanel,
            StretchDirection = StretchDirection.DownOnly,
            VerticalAlignment = VerticalAlignment.Top
        });
        cardBody.Children.Add(new Viewbox
        {
            Child = boost,
            StretchDirection = StretchDirection.DownOnly,
            VerticalAlignment = VerticalAlignment.Top
        });
        root.Children.Add(new GlassPanel(cardBody, false, new Thickness(20, 16, 20, 16))
        {
            Margin = new Thickness(0, 18, 26, 14),
            VerticalAlignment = VerticalAlignment.Stretch
        }.In(2, 0, 1, 1));
        // Widens both panels to the card width but never below 326. For example, a 280-wide card
        // keeps the panels at 326 and the Viewbox scales them down, while a 380-wide card makes
        // them 380.
        cardBody.SizeChanged += (_, _) =>
        {
            if (cardBody.ActualWidth > 0)
            {
                quickPanel.Width = boost.Width = Math.Max(326, cardBody.ActualWidth);
            }
            FitCover();
        };
        // The quick panel's height changes when blockers, route rows or the membership line
        // appear, so the cover must be refitted.
        quickPanel.SizeChanged += (_, _) => FitCover();

        var library = new StackPanel { Margin = new Thickness(28, 0, 26, 4) };
        var head = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 0, 0, 10) };
        head.Children.Add(Micro("最近"));
        var all = Action("全部游戏", "B.Quiet", "forward").Docked(Dock.Right);
        all.Click += (_, _) => Host.Navigate("games");
        head.Children.Add(all);
        library.Children.Add(head);
        // Shown only when RefreshRecent finds no entries; the scroll strip below still holds the
        // add button.
        recentEmpty = Text("选择游戏后，最近使用的条目会显示在这里。", "T.Small", margin: new Thickness(0, 0, 0, 12));
        library.Children.Add(recentEmpty);
        recent.Orientation = Orientation.Horizontal;
        library.Children.Add(new ScrollViewer
        {
            Height = 184,
            Content = recent,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            PanningMode = PanningMode.HorizontalOnly
        });
        recentHost = new Border
        {
            Background = Palette.Veil,
            BorderBrush = Palette.Line,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(0, 14, 0, 0),
            Child = library
        };
        // The recent strip spans all three columns of the bottom row.
        root.Children.Add(recentHost.In(0, 1, 3, 1));

        Content = root;
        // Responsive layout: below 1050 wide the left column shrinks to 260, the right column
        // follows RightColumnWidth, and below 570 tall the recent strip is collapsed.
        SizeChanged += (_, _) =>
        {
            root.ColumnDefinitions[0].Width = new GridLength(ActualWidth < 1050 ? 260 : 318);
            root.ColumnDefinitions[2].Width = new GridLength(RightColumnWidth(ActualWidth));
            recentHost.Visibility = ActualHeight < 570 ? Visibility.Collapsed : Visibility.Visible;
            FitCover();
        };
    }

    /// <summary>
    /// One third of the width, kept within 320 to 392. For example, 900 gives 300, raised to 320;
    /// 1200 gives 400, capped at 392.
    /// </summary>
    private static double RightColumnWidth(double width) => Math.Clamp(width / 3, 320, 392);

    /// <summary>
    /// Computes, from the window size when one exists and otherwise from the page size, the middle
    /// column's horizontal centre as a fraction of the width (at a fixed 0.34 vertically) and a
    /// scale capped at 0.315. The same column rules as the SizeChanged handler are reused. Width is
    /// floored at 940 and height at 1.
    /// </summary>
    public override (Point, double)? Stage
    {
        get
        {
            var window = Window.GetWindow(this);
            var width = Math.Max(940, window is null ? ActualWidth : window.ActualWidth - 84);
            var height = Math.Max(1, window is null ? ActualHeight - 68 : window.ActualHeight - 108);
            var sideWidth = width < 1050 ? 260 : 318;
            var middleWidth = width - sideWidth - RightColumnWidth(width);
            // Example: a 1200x800 window gives width 1116 and height 692, side 318, right 372 and
            // middle 426. The point x is (318 + 213) / 1116 ≈ 0.476, and the scale is min(0.315,
            // 426 / 1453.2 ≈ 0.293) = 0.293.
            return (new Point((sideWidth + (middleWidth / 2)) / width, 0.34), Math.Min(0.315, middleWidth / (2.1 * height)));
        }
    }

    /// <summary>
    /// The page asks to be refreshed only for the "session" scope.
    /// </summary>
    public override bool Shows(string scope) => scope == "session";

    /// <summary>
    /// The plate reflects Controller.GetSession(), while the right card's choice between the quick
    /// and boost panels follows Controller.GetGameSession(); the two snapshots are read separately.
    /// </summary>
    public override void Refresh()
    {
        var s = Controller.GetSession();
        var account = Controller.GetAccount();
        var now = Controller.Environment.Clock();
        var phase = s.Phase;
        var accelerating = Messages.Accelerating(s);
        plateState.Text = Messages.PhaseLabel(s);
        plateState.Visibility = plateDot.Visibility = Visibility.Visible;
        plateCode.Visibility = Visibility.Collapsed;
        // The code label is kept current even though it is collapsed just above.
        plateCode.Label = "SESSION · " + Messages.PhaseCode(s);
        plateDot.Background = accelerating ? Palette.Signal : Palette.OnPlateSoft;
        // While the phase holds a session the plate names the session's target; otherwise it
        // previews the quick target. An empty name collapses the line.
        plateTarget.Text = Targets.Name(Controller, SessionPhases.HoldsSession(phase) ? s.Target : Targets.Quick(Controller));
        plateTarget.Visibility = plateTarget.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The notice appears only when the session is active but it is not
        // accelerating.
        plateNotice.Text = phase == SessionPhase.Active && !accelerating
            ? Messages.ReturnObservation(s)
            : "";
        plateNotice.Visibility = plateNotice.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        facts.Visibility = accelerating ? Visibility.Visible : Visibility.Collapsed;
        if (accelerating)
        {
            factRoute.Set(s.RouteName ?? s.RouteId);
            // Uptime is the clock's now minus ActiveSince; the row receives null when no start
            // time is known.
            factTime.Set(s.ActiveSince is { } since ? Ui.Duration(now - since) : null);
        }

        var activity = Controller.GetGameSession();
        var gameAccelerating = Messages.Accelerating(activity);
        quickPanel.Visibility = gameAccelerating ? Visibility.Collapsed : Visibility.Visible;
        boost.Visibility = gameAccelerating ? Visibility.Visible : Visibility.Collapsed;
        if (gameAccelerating)
        {
            RefreshBoost(s, now);
        }
        // RefreshQuick runs even while the boost panel is showing, so the hidden quick panel's
        // button, cover and rows stay current for when acceleration ends.
        RefreshQuick(s, account, now);
        RefreshRecent(now);
    }

    #region boost activity

    /// <summary>
    /// Fills the boost panel from top to bottom: compensation header, title and subtitle, a 2x2
    /// metrics plate, the network header with entry status, the hop diagram, the entry loss facts,
    /// the launch and stop buttons, a reconnect hint and the performance control. It assigns the
    /// non-readonly boost fields that RefreshBoost writes to later.
    /// </summary>
    private void BuildBoost()
    {
        var header = new DockPanel { LastChildFill = false };
        var state = new StackPanel { Orientation = Orientation.Horizontal }.Docked(Dock.Left);
        compensationText = new TextBlock
        {
            Text = Messages.AccessCompensation,
            FontFamily = Type.Text,
            FontSize = 11.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = Palette.InkSoft,
            Margin = new Thickness(0, 0, 0, 1),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 210
        };
        state.Children.Add(compensationText);
        header.Children.Add(state);
        boost.Children.Add(header);

        boostTitle = Text("", "T.Heading", size: 20, margin: new Thickness(0, 10, 0, 0));
        boostSub = Text("", "T.Small", Palette.InkSoft, 12, new Thickness(0, 3, 0, 0));
        boost.Children.Add(boostTitle);
        boost.Children.Add(boostSub);

        var metrics = new UniformGrid { Columns = 2, Rows = 2 };
        (statTime, _) = Stat(metrics, "clock", "共用线路时长");
        (statLoss, _) = Stat(metrics, "loss", "整体丢包");
        (statDelay, _) = Stat(metrics, "bolt", "整体延迟");
        (statLink, _) = Stat(metrics, "plug", "网络类型");
        boost.Children.Add(new Border
        {
            Background = Palette.Plate,
            Padding = new Thickness(14, 7, 10, 5),
            Margin = new Thickness(0, 12, 0, 0),
            Child = metrics
        });

        var diagnosticsHeader = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 13, 0, 8) };
        diagnosticsHeader.Children.Add(Micro("网络").With(label => label.VerticalAlignment = VerticalAlignment.Center));
        entryStatus = Text("", "T.Strong", size: 12).Docked(Dock.Right);
        diagnosticsHeader.Children.Add(entryStatus);
        boost.Children.Add(diagnosticsHeader);
        var route = new Grid
        {
            ToolTip = "运营商网络：本机至入口；加速线路：入口至线路出口。不含出口至游戏服务器的延迟。"
        };
        // Auto columns hold the three hop icons (columns 0, 2 and 4). The star columns hold the
        // two segments, with the backbone segment getting 1.5 times the share of the carrier
        // segment.
        foreach (var width in new GridLength[]
        {
            GridLength.Auto, new(1, GridUnitType.Star), GridLength.Auto, new(1.5, GridUnitType.Star), GridLength.Auto
        })
        {
            route.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        }
        // No column is set, so the local machine's hop sits in column 0.
        route.Children.Add(Hop("pc", "本机"));
        var (entrySegment, entryLatency, _) = Segment("运营商网络");
        hopEntry = entryLatency;
        route.Children.Add(entrySegment.In(1, 0, 1, 1));
        route.Children.Add(Hop("node", "入口节点").In(2, 0, 1, 1));
        var (backboneSegment, backboneLatency, _) = Segment("加速线路");
        hopBackbone = backboneLatency;
        hopBackbone.FontSize = 12;
        hopBackbone.TextAlignment = TextAlignment.Center;
        route.Children.Add(backboneSegment.In(3, 0, 1, 1));
        route.Children.Add(Hop("server", "游戏服务器").In(4, 0, 1, 1));
        boost.Children.Add(route);
        boost.Children.Add(EntryFacts(entryFacts));

        var actions = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        boostLaunch = Action("启动游戏", "B.Ghost", "play");
        boostLaunch.MinHeight = 42;
        // Launches only when the current session's target is a Signed target with a candidate id,
        // which matches the condition RefreshBoost uses to show this button.
        boostLaunch.Click += async (_, _) =>
        {
            if (Controller.GetSession().Target is { Mode: TargetMode.Signed, CandidateId: { } id } launch)
            {
                await GameLaunch.RunAsync(Host, id, Targets.Name(Controller, launch), null);
            }
        };
        actions.Children.Add(boostLaunch);
        boostStop = new Button { Style = Look("B.Primary"), MinHeight = 42 };
        var stopContent = new StackPanel { Orientation = Orientation.Horizontal };
        stopContent.Children.Add(new Icon { Kind = "stop", Width = 13, Height = 13, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
        stopContent.Children.Add(new TextBlock { Text = "停止加速", VerticalAlignment = VerticalAlignment.Center });
        boostStop.Content = stopContent;
        boostStop.Click += async (_, _) => await StopPrompt.StopAsync(Host);
        actions.Children.Add(boostStop.In(2, 0, 1, 1));
        boost.Children.Add(actions);

        boostHint = Text("已打开的游戏可能要重连一次。", "T.Small", Palette.InkSoft, 12, new Thickness(0, 8, 0, 0));
        boost.Children.Add(boostHint);
        boost.Children.Add(boostPerformance);
    }

    /// <summary>
    /// Adds a value-over-caption strip to host and returns both text blocks. The value starts as a
    /// dash until RefreshBoost fills it.
    /// </summary>
    private static (TextBlock Value, TextBlock Label) Stat(Panel host, string icon, string label)
    {
        var strip = new StackPanel { Margin = new Thickness(0, 3, 0, 5) };
        var value = new TextBlock
        {
            Text = "—",
            FontFamily = Type.Display,
            FontSize = 21,
            FontWeight = FontWeights.Bold,
            Foreground = Palette.OnPlate
        };
        var caption = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 1, 0, 0) };
        caption.Children.Add(new Icon { Kind = icon, Width = 12, Height = 12, Brush = Palette.OnPlateSoft, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
        var captionText = new TextBlock { Text = label, FontFamily = Type.Text, FontSize = 11, Foreground = Palette.OnPlateSoft, VerticalAlignment = VerticalAlignment.Center };
        caption.Children.Add(captionText);
        strip.Children.Add(value);
        strip.Children.Add(caption);
        host.Children.Add(strip);
        return (value, captionText);
    }

    private static FrameworkElement Hop(string icon, string label)
    {
        var stack = new StackPanel { MinWidth = 54 };
        stack.Children.Add(new Icon { Kind = icon, Width = 26, Height = 26, HorizontalAlignment = HorizontalAlignment.Center });
        stack.Children.Add(new TextBlock
        {
            Text = label,
            FontFamily = Type.Text,
            FontSize = 11,
            Foreground = Palette.Ink,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 4, 0, 0)
        });
        return stack;
    }

    /// <summary>
    /// Latency text above a thin track with a centred dot, captioned below. Callers keep the
    /// latency block to update it.
    /// </summary>
    private static (FrameworkElement Control, TextBlock Value, TextBlock Label) Segment(string label)
    {
        var stack = new StackPanel { Margin = new Thickness(2, 0, 2, 0), };
        var latency = new TextBlock
        {
            Text = "—",
            FontFamily = Type.Display,
            FontSize = 14,
            FontWeight = FontWeights.Bold,
            Foreground = Palette.Ink,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        var track = new Grid { Height = 9, Margin = new Thickness(0, 2, 0, 2) };
        track.Children.Add(new Border { Height = 1, Background = Palette.LineStrong, Opacity = .35, VerticalAlignment = VerticalAlignment.Center });
        track.Children.Add(new Border
        {
            Width = 5,
            Height = 5,
            Background = Palette.Signal,
            BorderBrush = Palette.Ink,
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });
        var caption = new TextBlock
        {
            Text = label,
            FontFamily = Type.Text,
            FontSize = 10.5,
            Foreground = Palette.InkFaint,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        stack.Children.Add(latency);
        stack.Children.Add(track);
        stack.Children.Add(caption);
        return (stack, latency, caption);
    }

    /// <summary>
    /// Writes the created value blocks into the caller's array in place, so values needs at least
    /// two slots. The captions are placed in two columns.
    /// </summary>
    private static FrameworkElement EntryFacts(TextBlock[] values)
    {
        var grid = new UniformGrid { Columns = 2, Margin = new Thickness(0, 12, 0, 0) };
        var captions = new[] { "丢包率", "优化后丢包率" };
        for (var index = 0; index < captions.Length; index++)
        {
            var item = new StackPanel { Margin = new Thickness(0, 0, 4, 0) };
            values[index] = new TextBlock
            {
                Text = "—",
                FontFamily = Type.Mono,
                FontSize = 13,
                Foreground = Palette.Ink
            };
            item.Children.Add(values[index]);
            item.Children.Add(new TextBlock
            {
                Text = captions[index],
                FontFamily = Type.Text,
                FontSize = 11,
                Foreground = Palette.InkSoft,
                Margin = new Thickness(0, 3, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });
            grid.Children.Add(item);
        }
        values[0].ToolTip = "本机至入口的 ICMP 探测丢包率。";
        values[1].ToolTip = "当前没有可靠的业务恢复后丢包数据。";
        return grid;
    }

    /// <summary>
    /// Updates every boost field from the session and the latest network reading. A missing reading
    /// falls back to NetworkReading.None, so the entry metrics and latency texts are still
    /// computed.
    /// </summary>
    private void RefreshBoost(SessionSnapshot session, DateTimeOffset now)
    {
        var reading = Controller.GetNetworkReading() ?? NetworkReading.None;
        var entry = reading.Entry;
        var (entryLoss, optimizedLoss) = NetworkDetails.EntryMetrics(entry);
        boostTitle.Text = Targets.Name(Controller, session.Target);
        // The subtitle is the route name or id, followed by a manual-list suffix for Manual
        // targets or a route-mode suffix when GameMode is "ROUTE"; otherwise there is no suffix.
        boostSub.Text = (session.RouteName ?? session.RouteId ?? "")
            + (session.Target?.Mode == TargetMode.Manual ? " · 手工列表"
                : session.Target?.GameMode == "ROUTE" ? " · 路由模式" : "");
        statTime.Text = session.ActiveSince is { } started ? Ui.Duration(now - started) : "—";
        statDelay.Text = NetworkDetails.Latest(reading.Estimate);
        statLoss.Text = optimizedLoss;
        statLoss.ToolTip = "优化后的业务丢包率；无数据时显示 —。";
        statLink.Text = Messages.LocalLink(reading.LocalLink);

        hopEntry.Text = NetworkDetails.Latest(entry);
        hopBackbone.Text = NetworkDetails.BackboneLatency(reading);
        hopEntry.ToolTip = NetworkDetails.Entry(entry, now);
        // The backbone hop and the overall delay stat share one tooltip.
        hopBackbone.ToolTip = statDelay.ToolTip = NetworkDetails.Backbone(reading);
        // The same optimized value appears both in the loss stat and in the second entry fact
        // cell.
        entryFacts[0].Text = entryLoss;
        entryFacts[1].Text = optimizedLoss;
        // If the entry is measured, a message appears only when the last attempt explicitly went
        // unanswered (a null answer shows nothing). If it is not measured, three or more samples
        // mean the entry is reported as not answering, and fewer mean measurement is still
        // running. An empty text hides the label.
        entryStatus.Text = entry.Measured
            ? entry.LastAttemptAnswered == false ? "入口最近一次未应答" : ""
            : entry.Samples >= 3 ? "入口未应答" : "正在测量…";
        entryStatus.Visibility = entryStatus.Text.Length == 0
            ? Visibility.Collapsed : Visibility.Visible;
        // Without a Signed target that has a candidate id, the launch button is hidden and the
        // stop button moves to column 0 spanning all three columns; otherwise stop sits alone in
        // column 2.
        var launch = session.Target is { Mode: TargetMode.Signed, CandidateId: not null };
        boostLaunch.Visibility = launch ? Visibility.Visible : Visibility.Collapsed;
        Grid.SetColumn(boostStop, launch ? 2 : 0);
        Grid.SetColumnSpan(boostStop, launch ? 1 : 3);
        var observed = session.ProcessObservation == "MATCHED_INSTANCE";
        boostLaunch.IsEnabled = !Controller.Busy && !SessionPhases.IsPreparing(session.Phase);
        boostStop.IsEnabled = !Controller.Busy;
        // The reconnect hint appears only when the process observation is MATCHED_INSTANCE and the
        // carriage state is anything other than Answered.
        boostHint.Visibility = observed && Messages.Carried(session) != Messages.Carriage.Answered
            ? Visibility.Visible
            : Visibility.Collapsed;
        boostPerformance.Refresh(Host, session.Target?.CandidateId, false);
    }

    #endregion

    #region quick level

    /// <summary>
    /// Builds the pre-acceleration card for the game session's target, or for the quick target when
    /// the phase holds no session. It rebuilds the cover only when quickKey changes, shows the
    /// route and membership rows only when nothing is bound, and ends by choosing exactly one
    /// start-button state through Set.
    /// </summary>
    private void RefreshQuick(SessionSnapshot session, AccountSnapshot account, DateTimeOffset now)
    {
        var game = Controller.GetGameSession();
        var phase = game.Phase;
        var target = SessionPhases.HoldsSession(phase) ? game.Target : Targets.Quick(Controller);
        // A performance-only Signed target hides the start button and the route and blocker rows;
        // only the performance control remains for it.
        var performanceOnly = target?.Mode == TargetMode.Signed
            && Controller.IsPerformanceOnly(target.CandidateId);
        performance.Refresh(Host, target?.CandidateId, performanceOnly);
        start.Visibility = performanceOnly ? Visibility.Collapsed : Visibility.Visible;

        // The key combines the presentation revision, candidate, mode, phase and UI state. A
        // change to any of them replaces the cover and title; an identical key leaves the existing
        // children and their images untouched.
        var quickKey = Controller.Presentation.Revision + "|" + target?.CandidateId + "|" + target?.Mode + "|"
            + phase + "|" + game.UiState;
        if (quickKey != quickSignature)
        {
            quickSignature = quickKey;
            quick.Children.Clear();
            // With no target, a dimmed placeholder cover with a centred caption is shown instead
            // of game art.
            if (target is null)
            {
                quick.Children.Add(new Grid { Height = 122 }.With(grid =>
                {
                    grid.Children.Add(new CoverArt { Dimmed = true, CropToFill = true });
                    grid.Children.Add(Text("还没有游戏", "T.Strong", Palette.OnPlate, 13)
                        .With(block =>
                        {
                            block.HorizontalAlignment = HorizontalAlignment.Center;
                            block.VerticalAlignment = VerticalAlignment.Center;
                        }));
                }));
            }
            else
            {
                var cover = new Grid { Height = 122 };
                cover.Children.Add(new CoverArt { GameId = target.GameId, CropToFill = true });
                cover.Children.Add(new Border { BorderBrush = Palette.Line, BorderThickness = new Thickness(1) });
                // A three-pixel signal strip across the top of the cover marks an accelerating
                // game session.
                if (Messages.Accelerating(game))
                {
                    cover.Children.Add(new Border
                    {
                        Height = 3,
                        VerticalAlignment = VerticalAlignment.Top,
                        Background = Palette.Signal
                    });
                }
                quick.Children.Add(cover);
                quick.Children.Add(Text(Targets.Name(Controller, target), "T.Heading",
                    size: 17, margin: new Thickness(0, 12, 0, 0)));
            }
            // The new cover has a fixed 122 height until FitCover resizes it to the available
            // space.
            FitCover();
        }

        var notBound = !SessionPhases.HoldsSession(phase);
        routeRow.Visibility = notBound && !performanceOnly && target is not null
            ? Visibility.Visible : Visibility.Collapsed;
        if (routeRow.Visibility == Visibility.Visible)
        {
            // target is non-null here because the row is visible only when a target exists.
            var route = Controller.GetSelectedRoute(target!.Mode, target.CandidateId);
            // Signed-out users get a sign-in prompt; a Signed target on automatic routing shows
            // the automatic label; otherwise the selected route's display name is used, with a
            // no-route text when none is selected.
            routeName.Text = !account.SignedIn ? "登录后选择线路"
                : Controller.IsAutomaticRoute(target.CandidateId) && target.Mode == TargetMode.Signed
                    ? Controller.AutomaticRouteLabel
                : route?.Route.DisplayName ?? "没有可用线路";
            // Manual targets show the manual-list label. Otherwise "ROUTE" maps to route mode,
            // "PROCESS" maps to empty text (which hides the line), and any other value shows a
            // no-mode label.
            routeMode.Text = target.Mode == TargetMode.Manual ? "手工列表"
                : Controller.GetGameMode(target.CandidateId) switch
                {
                    "ROUTE" => "路由模式",
                    "PROCESS" => "",
                    _ => "无可用模式"
                };
            routeMode.Visibility = routeMode.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            // While applications are accelerating, the running session's route name replaces the
            // computed text when it has one.
            if (Controller.ApplicationsAccelerating)
            {
                routeName.Text = Controller.GetSession().RouteName ?? routeName.Text;
            }
            // Route picking requires that the controller is idle, that the main session holds
            // nothing and that the account endpoint is available.
            pickRoute.IsEnabled = !Controller.Busy
                && !SessionPhases.HoldsSession(Controller.GetSession().Phase) && account.EndpointAvailable;
        }

        membership.Text = MembershipLine(account, now);
        ((FrameworkElement)membership.Parent).Visibility = notBound && membership.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        renewLink.IsEnabled = account.SignedIn;

        var readiness = Controller.GetReadiness(target);
        blockers.Children.Clear();
        if (notBound && !performanceOnly)
        {
            // Sign-in and busy codes are left out because the start button already covers those
            // states; at most three remaining blockers are listed.
            foreach (var code in readiness.Blockers.Where(code => code is not ("SIGN_IN" or "BUSY")).Take(3))
            {
                blockers.Children.Add(Blocker(Messages.Blocker(code)));
            }
        }

        // Reset before the branches so that no action from an earlier refresh survives. The checks
        // run in priority order and the first match wins: Active, preparing, stopping, signed out,
        // no target, ready, candidate problem, account problem, then a disabled start.
        startAction = null;
        start.Style = Look("B.Primary");
        if (phase == SessionPhase.Active)
        {
            Set("stop", "停止加速", !Controller.Busy, () => StopPrompt.StopAsync(Host));
            return;
        }
        if (SessionPhases.IsPreparing(phase))
        {
            // While preparing, the button cancels the start only if the controller reports the
            // start as cancellable; otherwise it is disabled with a waiting label.
            Set("stop", Controller.StartCancellable ? "正在开始 · 取消" : "正在开始…", Controller.StartCancellable, () =>
            {
                Controller.CancelStart();
                return Task.CompletedTask;
            });
            return;
        }
        if (phase == SessionPhase.Stopping)
        {
            Set("stop", "正在停止…", false, null);
            return;
        }
        if (!account.SignedIn)
        {
            Set("user", account.EndpointAvailable ? "登录" : "账号不可用", account.EndpointAvailable, () =>
            {
                Host.OpenAccount();
                return Task.CompletedTask;
            });
            return;
        }
        if (target is null)
        {
            Set("forward", "选择游戏", true, () =>
            {
                Host.Navigate("games");
                return Task.CompletedTask;
            });
            return;
        }
        if (readiness.CanStart)
        {
            // Starts with a copy of the target whose GameMode is cleared, made by a record
            // with-expression; the shown target itself is unchanged.
            Set("play", "开始加速", true, () => Controller.StartAsync(target with { GameMode = null }));
            return;
        }
        if (readiness.Blockers.Contains("CANDIDATE"))
        {
            // Opens the target's detail on the apps page or the games page, depending on its
            // catalog kind.
            Set("forward", "查看这款游戏", true, () =>
            {
                Host.Navigate(Controller.Presentation.KindOf(target.CandidateId, target.GameId) == CatalogKind.App ? "apps" : "games",
                    target.CandidateId);
                return Task.CompletedTask;
            });
            return;
        }
        if (readiness.Blockers.Any(code => code is "REAUTH" or "ACCOUNT_STALE" or "ACCOUNT_STATUS" or "NO_ROUTE"))
        {
            Set("user", "查看账号", true, () =>
            {
                Host.OpenAccount();
                return Task.CompletedTask;
            });
            return;
        }
        // Fallback when blockers remain but none of them has a dedicated action: a start label
        // with no action, so Set disables the button.
        Set("play", "开始加速", false, null);
    }

    /// <summary>
    /// Formats the membership row. Active and ExpiringSoon count down to PaidUntil and Grace counts
    /// down to GraceUntil. Output is days and hours from one day up, hours and minutes from one
    /// hour up, and otherwise minutes with a floor of 1 (so 30 seconds shows 1 minute). A null or
    /// non-positive span gives empty remaining text, so Active ends up empty and Grace reads as
    /// expired.
    /// </summary>
    private static string MembershipLine(AccountSnapshot account, DateTimeOffset now)
    {
        if (!account.SignedIn)
        {
            return "";
        }
        TimeSpan? left = account.Membership is MembershipState.Active or MembershipState.ExpiringSoon ? account.PaidUntil - now
            : account.Membership == MembershipState.Grace ? account.GraceUntil - now : null;
        // Example: 2 days 5 hours 10 minutes gives days and hours; 3 hours 20 minutes gives hours
        // and minutes; a negative span has no positive ticks and yields "".
        var remaining = left is not { } span ? "" : span.TotalDays >= 1
            ? $"{(int)span.TotalDays} 天 {span.Hours} 小时" : span.TotalHours >= 1
                ? $"{(int)span.TotalHours} 小时 {span.Minutes} 分" : span.Ticks > 0
                    ? $"{Math.Max(1, span.Minutes)} 分钟" : "";
        return account.Membership switch
        {
            MembershipState.Active or MembershipState.ExpiringSoon when remaining.Length > 0 => "会员剩余 " + remaining,
            MembershipState.Grace when remaining.Length > 0 => "会员已到期 · 宽限还剩 " + remaining,
            MembershipState.Grace or MembershipState.Expired => "会员已过期",
            MembershipState.None => "尚未开通会员",
            _ => ""
        };
    }

    private static FrameworkElement Blocker(string text)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
        row.Children.Add(new Border
        {
            Width = 6,
            Height = 6,
            Background = Palette.Accent,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(1, 0, 9, 0)
        });
        row.Children.Add(Text(text, "T.Small", Palette.InkSoft, 12));
        return row;
    }

    /// <summary>
    /// Sets the start button's icon and label and stores the action. The button is enabled only
    /// when enabled is true and an action is present, so passing null always disables it.
    /// </summary>
    private void Set(string icon, string text, bool enabled, Func<Task>? action)
    {
        startIcon.Kind = icon;
        startText.Text = text;
        start.IsEnabled = enabled && action is not null;
        startAction = action;
    }

    #endregion

    #region recent level

    /// <summary>
    /// Lists up to four library entries that are pinned, have been started, or are installed.
    /// Pinned entries come first, then started ones, then the most recent start, then the earliest
    /// added. The strip is rebuilt only when the signature differs, and an add-game button always
    /// comes last.
    /// </summary>
    private void RefreshRecent(DateTimeOffset now)
    {
        var recentSession = Controller.GetSession();
        var entries = Controller.Library.Where(entry => entry.Pinned
                || entry.StartCount > 0 || Controller.IsInstalled(entry.ScopeId))
            .OrderByDescending(entry => entry.Pinned)
            .ThenByDescending(entry => entry.StartCount > 0)
            .ThenByDescending(entry => entry.LastStartedAt ?? DateTimeOffset.MinValue)
            .ThenBy(entry => entry.AddedAt)
            .Take(4)
            .ToArray();
        // Start times enter the signature at whole-minute resolution (Unix seconds divided by 60
        // with integer division). Install-choice and presentation revisions, binding stages and
        // the session phase and state also force a rebuild.
        var signature = Controller.InstallChoicesRevision + "#" + Controller.Presentation.Revision + "#"
            + string.Join("|", entries.Select(entry => entry.ScopeId + ":"
                + entry.Pinned + ":" + entry.StartCount + ":" + entry.LastStartedAt?.ToUnixTimeSeconds() / 60
                + ":" + Controller.GetBindingStage(entry.ScopeId))) + recentSession.Phase + recentSession.UiState
            + Messages.ProcessIdentityUnavailable(recentSession);
        if (signature == recentSignature)
        {
            return;
        }
        recentSignature = signature;
        recent.Children.Clear();
        recentEmpty.Visibility = entries.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var entry in entries)
        {
            var stage = Controller.GetBindingStage(entry.ScopeId);
            var flags = new List<Border>();
            // A tile bound to the current session gets an accelerating badge, or a phase tag when
            // not accelerating, unless the session hides its status.
            if (stage == BindingStage.BoundNow && !recentSession.HideStatus)
            {
                flags.Add(Messages.Accelerating(recentSession)
                    ? CoverTile.Badge("加速中", strong: true)
                    : CoverTile.AttentionTag(Messages.PhaseLabel(recentSession)));
            }
            if (entry.Pinned)
            {
                flags.Add(CoverTile.Badge("常用"));
            }
            var page = Controller.Presentation.KindOf(entry.ScopeId, entry.GameId) == CatalogKind.App ? "apps" : "games";
            // The subtitle is the time since last start for started entries; otherwise it reads
            // installed or not yet used.
            var tile = new CoverTile(entry.GameId, Controller.Presentation.DisplayName(entry.ScopeId, entry.GameId),
                entry.StartCount > 0
                    ? Ui.Ago(entry.LastStartedAt, now)
                    : Controller.IsInstalled(entry.ScopeId) ? "已安装" : "尚未使用", flags,
                width: 186, marked: stage == BindingStage.BoundNow
                    && Messages.Accelerating(recentSession))
            {
                VerticalAlignment = VerticalAlignment.Top
            };
            // The scope id and target page are captured per tile so each click opens its own
            // entry.
            var id = entry.ScopeId;
            tile.Click += (_, _) => Host.Navigate(page, id);
            recent.Children.Add(tile);
        }
        // Height of a 16:9 box at the 186 tile width: 186 * 9 / 16 = 104.625, rounded to 105.
        var plusArt = new Grid { Height = Math.Round(186.0 * 9 / 16) };
        plusArt.Children.Add(new Rectangle
        {
            Stroke = Palette.InkFaint,
            StrokeThickness = 1,
            StrokeDashArray = new DoubleCollection { 4, 4 },
            SnapsToDevicePixels = true
        });
        plusArt.Children.Add(new Icon { Kind = "plus", Width = 20, Height = 20, Brush = Palette.InkSoft, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        var addContent = new StackPanel();
        addContent.Children.Add(plusArt);
        addContent.Children.Add(Text("添加游戏", "T.Strong", Palette.InkSoft, 13.5, new Thickness(1, 9, 0, 0)));
        var add = new Button
        {
            Style = Look("B.Tile"),
            Width = 186,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 0, 16, 18),
            Content = addContent
        };
        add.Click += (_, _) => Host.Navigate("games");
        recent.Children.Add(add);
    }

    #endregion

    #region layout

    /// <summary>
    /// Fits each cover grid in the quick panel into the card's leftover height, keeping it between
    /// min(144, its natural 16:9 height) and that natural height. It returns early until the quick
    /// panel has been measured with a width.
    /// </summary>
    private void FitCover()
    {
        if (quick.ActualWidth <= 0)
        {
            return;
        }
        foreach (var cover in quick.Children.OfType<Grid>())
        {
            var naturalHeight = Math.Round(quick.ActualWidth * 9 / 16);
            // The visible quickPanel children are summed and the cover is subtracted, leaving the
            // height of everything else, since the cover is counted inside the quick panel's own
            // desired size.
            var fixedHeight = quickPanel.Children.OfType<FrameworkElement>()
                .Where(child => child.Visibility != Visibility.Collapsed).Sum(child => child.DesiredSize.Height)
                - cover.DesiredSize.Height;
            // Example: a 326-wide quick panel gives a natural height of round(183.375) = 183. With
            // a 500-high card and 300 of other content, 198 is clamped to 183. Taking Math.Min
            // keeps the lower bound from exceeding the upper one for narrow panels.
            cover.Height = Math.Clamp(cardBody.ActualHeight - fixedHeight - 2, Math.Min(144, naturalHeight), naturalHeight);
        }
    }

    #endregion
}
