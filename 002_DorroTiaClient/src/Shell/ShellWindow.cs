/*
 * Runs the window's entry sequence and the account card. RunEntryAsync shows the splash,
 * initializes the controller, starts the timers and begins auto sign-in, then after a minimum
 * splash time runs CurtainToGateAsync, which carries the stage from the splash spot to the gate
 * spot and brings in the sign-in card. Entry moves from Splash to Gate to Shell; EnterShellAsync
 * is triggered by the card's skip or by RefreshAccountCorner when a signed-in account appears. The
 * entering, accountOpen and accountMoving flags keep these transitions from overlapping. Route
 * picking before an acceleration start and the game report popup also live here.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using DorroTia.Client.Core;
using DorroTia.Client.Product.Services;
using DorroTia.Client.Visual;

namespace DorroTia.Client.Shell;

public partial class ShellWindow : IShellHost
{
    /// <summary>
    /// In this code entry moves only forward: Gate at the end of CurtainToGateAsync, Shell at the
    /// end of EnterShellAsync.
    /// </summary>
    enum EntryPhase { Splash, Gate, Shell }
    /// <summary>
    /// When true, Motion.Run and MoveStage jump straight to their end state.
    /// </summary>
    bool Still => deterministic || controller.Preferences.ReduceMotion;
    /// <summary>
    /// These parts are faded out and not hit-testable during the splash and gate, and restored by
    /// SetShell(1, true).
    /// </summary>
    UIElement[] ShellParts => [Rail, BellGroup, PageHost, Bar];

    void SetShell(double opacity, bool interactive)
        => System.Array.ForEach(ShellParts, x => { x.Opacity = opacity; x.IsHitTestVisible = interactive; });

    /// <summary>
    /// The result includes the element's RenderTransform, so SlideCardAsync resets that transform
    /// before measuring.
    /// </summary>
    Rect BoundsOf(FrameworkElement element)
        => element.TransformToVisual(Root).TransformBounds(new Rect(0, 0, element.ActualWidth, element.ActualHeight));

    (Point Anchor, double Scale) SplashStage()
    {
        // The anchor is a fraction of the space left after 84 px across and 108 px down. Example:
        // a 1284x808 root gives space 1200 and vertical 700, so the anchor is ((642-84)/1200,
        // (331.28-40)/700) = (0.465, 0.416) at scale 0.4. Max(1, …) avoids dividing by zero before
        // layout.
        var space = Math.Max(1, Root.ActualWidth - 84);
        var vertical = Math.Max(1, Root.ActualHeight - 108);
        return (new Point((Root.ActualWidth / 2 - 84) / space,
                          (Root.ActualHeight * 0.41 - 40) / vertical), 0.4);
    }

    /// <summary>
    /// Diameter is the usable height times the scale. In the 808 px example that is 700 x 0.4 =
    /// 280, so the splash words get a top margin of round(331.28 + 240.8) = 572.
    /// </summary>
    void PlaceSplash()
    {
        var place = SplashStage();
        MoveStage(place, true);
        var diameter = Math.Max(1, Root.ActualHeight - 108) * place.Scale;
        SplashWords.Margin = new Thickness(0, Math.Round(Root.ActualHeight * 0.41 + diameter * 0.86), 0, 0);
    }

    // gate chrome locating the card; clock every second
    void UpdateGate()
    {
        // Keeps the splash placed as the window resizes, but not once the curtain move has begun.
        if (entry == EntryPhase.Splash && !entering) PlaceSplash();
        if (Gate.Visibility != Visibility.Visible) return;
        var now = System.DateTime.Now;
        GateClock.Text = now.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        GateDate.Label = now.ToString("ddd · dd MMM yyyy",
            System.Globalization.CultureInfo.InvariantCulture);
        GateCaption.Text = controller.Busy ? "正在验证身份" : "登录以开始加速";
        if (CardHost.IsVisible)
            GateLine.Margin = new Thickness(System.Math.Round(CardHost.Margin.Left + CardHost.ActualWidth + 24), 24, 0, 24);
    }

    /// <summary>
    /// The order matters: the shell is hidden before the splash shows, and the timers start only
    /// after InitializeAsync, so ticks never reach an uninitialized controller.
    /// </summary>
    async Task RunEntryAsync()
    {
        SetShell(0, false);
        Card.IsGate = true;
        Stage.Visibility = Visibility.Visible;
        Stage.Twist(1, true);
        Curtain.Visibility = SplashWords.Visibility = SplashClose.Visibility = Visibility.Visible;
        PlaceSplash();
        if (!Still)
            ((TranslateTransform)SplashRun.RenderTransform).BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(-70, 226, System.TimeSpan.FromMilliseconds(1100))
                { RepeatBehavior = RepeatBehavior.Forever });

        if (!Still) Stage.Replay();
        // Started before initialization, so init time counts toward the 2300 ms minimum, or 450 ms
        // when still.
        var minimum = Task.Delay(Still ? 450 : 2300);
        await controller.InitializeAsync();
        // If closing began during initialization, the timers never start and the gate never
        // appears.
        if (controller.ShuttingDown || allowClose) return;
        tick.Start();
        // Follows a start in progress four times a second; the read does nothing otherwise.
        startupTick.Start();
        RefreshAll();
        _ = controller.IdentifyInstalledAsync();
        // Not awaited here so sign-in runs alongside the rest of the splash; the label changes
        // only if it has not already finished.
        var signingIn = controller.AutoSignInAsync();
        if (!signingIn.IsCompleted) SplashStatus.Label = "SIGNING IN";
        await minimum;
        if (controller.ShuttingDown || allowClose) return;
        await CurtainToGateAsync();
        // Awaited after the gate is up. A sign-in that finished earlier is picked up by the
        // RefreshAll at the end of CurtainToGateAsync, which lets RefreshAccountCorner enter the
        // shell.
        await signingIn;
        RefreshAll();
    }

    // one move: the halo climbs to its resting place while the splash gives way to the gate card
    async Task CurtainToGateAsync()
    {
        // entering blocks EnterShellAsync and splash repositioning while the move runs.
        entering = true;
        var from = SplashStage(); var to = GateStage;
        Gate.Visibility = Visibility.Visible; Gate.Opacity = 0;
        CardHost.Margin = new Thickness(56, 48, 0, 16);
        CardHost.Opacity = 0;
        CardHost.Visibility = Visibility.Visible;
        Card.Prepare();
        var slide = new TranslateTransform(-30, 0);
        CardHost.RenderTransform = slide;
        SplashClose.Visibility = Visibility.Collapsed;
        ((TranslateTransform)SplashRun.RenderTransform).BeginAnimation(TranslateTransform.XProperty, null);
        // Forces layout so CardHost has an ActualWidth before UpdateGate places the gate line from
        // it.
        Root.UpdateLayout();
        UpdateGate();
        // Running stage animations would override the values set frame by frame below, so they are
        // cleared first.
        Stage.BeginAnimation(OrbitStage.AnchorProperty, null);
        Stage.BeginAnimation(OrbitStage.ScaleProperty, null);
        // Over 1050 ms each effect reads its own slice through Motion.Span: the stage travels to
        // 0.82, the curtain fades from 0.04 to 0.66, the splash words by 0.16, the card arrives
        // from 0.42 sliding in from −30 px, and the gate fades in from 0.5.
        await Motion.Run(1050, t =>
        {
            var travel = Motion.EaseInOut(Motion.Span(t, 0, .82));
            Stage.Anchor = new Point(Motion.Lerp(from.Anchor.X, to.Anchor.X, travel), Motion.Lerp(from.Anchor.Y, to.Anchor.Y, travel));
            Stage.Scale = Motion.Lerp(from.Scale, to.Scale, travel);
            Curtain.Opacity = 1 - Motion.EaseInOut(Motion.Span(t, .04, .66));
            SplashWords.Opacity = 1 - Motion.Span(t, 0, .16);
            var arrival = Motion.EaseOut(Motion.Span(t, .42, 1));
            CardHost.Opacity = arrival;
            slide.X = -30 * (1 - arrival);
            Gate.Opacity = Motion.Span(t, .50, 1);
        }, Still);
        Curtain.Visibility = SplashWords.Visibility = Visibility.Collapsed;
        // Snaps exactly onto the gate placement once the run ends.
        MoveStage(to, true);
        CardHost.RenderTransform = Transform.Identity;
        entry = EntryPhase.Gate;
        entering = false;
        ApplyWindowState();
        RefreshAll();
    }

    /// <summary>
    /// Runs only from Gate and not during another transition, so a skip and a sign-in together
    /// enter the shell once. After a sign-in it first waits 520 ms so the card can show the result.
    /// </summary>
    async Task EnterShellAsync(bool afterSignIn)
    {
        if (entering || entry != EntryPhase.Gate) return;
        entering = true;
        if (afterSignIn && !Still) await Task.Delay(520);
        if (pages.TryGetValue(current, out var active) && active.Page.Stage is { } place)
            MoveStage(place, Still);   // the stage takes its place before the card leaves it
        Stage.Twist(1, Still);
        // The card leaves over 520 ms while the gate fades out by 35% of the run and the shell
        // parts fade in from 22%.
        await SlideCardAsync(false, 520, t =>
        {
            Gate.Opacity = 1 - Motion.Span(t, 0, .35);
            var reveal = Motion.EaseOut(Motion.Span(t, .22, 1));
            System.Array.ForEach(ShellParts, x => x.Opacity = reveal);
        });
        Gate.Visibility = CardHost.Visibility = Visibility.Collapsed;
        CardHost.RenderTransform = Transform.Identity;
        CardHost.Opacity = 1;
        // Restores the hit testing that SetShell(0, false) turned off at the start of entry.
        SetShell(1, true);
        entry = EntryPhase.Shell;
        entering = false;
        // Earlier PlaceStage calls returned early before entry was Shell, so the placement is
        // applied now.
        if (pages.TryGetValue(current, out active)) PlaceStage(active.Page.Stage);
        RefreshAll();
    }

    /// <summary>
    /// Ignored before the shell is entered and while the card is open or moving.
    /// </summary>
    public void OpenAccount()
    {
        if (entry != EntryPhase.Shell || accountOpen || accountMoving) return;
        _ = OpenAccountAsync();
    }

    /// <summary>
    /// The gate's card is reused for the account, placed at 108 px instead of 56. It is kept
    /// transparent through layout so it cannot show at its resting spot before SlideCardAsync sets
    /// its offset.
    /// </summary>
    async Task OpenAccountAsync()
    {
        accountOpen = accountMoving = true;
        Card.IsGate = false;
        CardHost.Margin = new Thickness(108, 48, 0, 16);
        CardHost.RenderTransform = Transform.Identity;
        CardHost.Opacity = 0;
        AccountScrim.Opacity = 0;
        AccountScrim.Visibility = CardHost.Visibility = Visibility.Visible;
        Card.Prepare();
        Root.UpdateLayout();
        CardHost.Opacity = 1;
        await SlideCardAsync(true, 340, t => AccountScrim.Opacity = Motion.EaseOut(t));
        CardHost.RenderTransform = Transform.Identity;
        CardHost.Opacity = 1;
        accountMoving = false;
    }

    /// <summary>
    /// Ignored while the card is moving, so a scrim click during the slide-in does nothing.
    /// </summary>
    internal async Task CloseAccountAsync(bool afterSignIn = false)
    {
        if (!accountOpen || accountMoving) return;
        accountMoving = true;
        if (afterSignIn && !Still) await Task.Delay(520);
        await SlideCardAsync(false, 300, t => AccountScrim.Opacity = 1 - Motion.EaseIn(t));
        AccountScrim.Visibility = CardHost.Visibility = Visibility.Collapsed;
        CardHost.RenderTransform = Transform.Identity;
        CardHost.Opacity = 1;
        accountOpen = accountMoving = false;
    }

    /// <summary>
    /// The offset is the card's right edge plus 48 px to the left; a card ending at 468 px starts
    /// or ends at X = −516. Arriving eases out from that offset to 0, and leaving eases in from 0
    /// to it. An unmeasured card (width under 1) calls the callback once with t = 1 and finishes at
    /// once.
    /// </summary>
    Task SlideCardAsync(bool arriving, int milliseconds, System.Action<double>? alongside = null)
    {
        CardHost.RenderTransform = Transform.Identity;
        Root.UpdateLayout();
        var bounds = BoundsOf(CardHost);
        if (bounds.Width < 1) { alongside?.Invoke(1); return Task.CompletedTask; }
        var away = -(bounds.Right + 48);
        var move = new TranslateTransform();
        CardHost.RenderTransform = move;
        CardHost.Opacity = 1;
        return Motion.Run(milliseconds, t =>
        {
            move.X = away * (arriving ? 1 - Motion.EaseOut(t) : Motion.EaseIn(t));
            alongside?.Invoke(t);
        }, Still);
    }

    /// <summary>
    /// Besides the label, dot and tooltip, this drives the gate-to-shell entry and closes the
    /// account card after a new sign-in.
    /// </summary>
    void RefreshAccountCorner(AccountSnapshot? account)
    {
        var state = account is null ? "已登录" : !account.EndpointAvailable ? "不可用"
            : !account.SignedIn ? "未登录" : account.AuthenticationRequired ? "需重新登录"
            : account.Membership switch
            {
                Core.MembershipState.None => "尚未开通会员",
                Core.MembershipState.Active => "会员有效",
                Core.MembershipState.ExpiringSoon => "会员即将到期",
                Core.MembershipState.Grace => "宽限期内",
                Core.MembershipState.Expired => "会员已过期",
                _ => "已登录"
            };
        // The dot appears only for an available endpoint with a signed-in account that is
        // expiring, in grace, expired or needs to sign in again.
        var alert = account is { EndpointAvailable: true, SignedIn: true,
                    Membership: MembershipState.ExpiringSoon or MembershipState.Grace or MembershipState.Expired }
            or { EndpointAvailable: true, SignedIn: true, AuthenticationRequired: true };
        AccountLabel.Text = account?.SignedIn == true ? "账号" : "登录";
        AccountDot.Visibility = alert ? Visibility.Visible : Visibility.Collapsed;
        AccountEntry.ToolTip = account?.SignedIn == true ? state : account?.EndpointAvailable == true ? "登录" : state;
        // A signed-in account that needs re-authentication does not count as active.
        var activeSignedIn = account?.SignedIn == true && account.AuthenticationRequired == false;
        if (entry == EntryPhase.Gate && activeSignedIn && !entering)
            _ = EnterShellAsync(true);
        else if (entry == EntryPhase.Shell && accountOpen && !accountMoving && activeSignedIn && !wasSignedIn)
            _ = CloseAccountAsync(true);
        wasSignedIn = activeSignedIn;
        if (CardHost.IsVisible) Card.Refresh();
        UpdateGate();
    }

    /// <summary>
    /// The scope defaults to the selected target's candidate.
    /// </summary>
    public Task PickRouteAsync(string? forTitle, TargetMode mode = TargetMode.Signed)
        => PickRouteAsync(forTitle, mode, controller.SelectedTarget?.CandidateId);

    /// <summary>
    /// Both revisions are read before any await, so a navigation or focus change made during the
    /// candidate refresh can be detected.
    /// </summary>
    public async Task PickRouteAsync(string? forTitle, TargetMode mode, string? scopeId)
    {
        var revision = navigationRevision;
        var focus = controller.FocusRevision;
        // A signed-out user is sent to the account card instead of the picker.
        if (!controller.GetAccount().SignedIn) { OpenAccount(); return; }
        if (controller.Busy || SessionPhases.HoldsSession(controller.GetSession().Phase)) return;
        // Only the enum's default mode is scoped; only then are candidates refreshed, shared back
        // and ended.
        var scoped = mode == default(TargetMode);
        if (scoped)
        {
            scopeId ??= controller.SelectedTarget?.CandidateId;
            if (scopeId is null) return;
            var refreshed = await controller.RefreshRouteCandidatesAsync(scopeId);
            // the picker is stale if anything moved while candidates were being refreshed
            if (!refreshed.Succeeded || controller.Closed || closeInFlight || allowClose ||
                SessionPhases.HoldsSession(controller.GetSession().Phase) ||
                revision != navigationRevision || controller.FocusRevision != focus || accountOpen) return;
        }
        var routes = controller.GetRoutes(mode, scopeId);
        var item = scopeId is null ? null : controller.FindCatalogItem(scopeId);
        var selected = controller.SelectedTarget;
        // The current selection is reused only when its mode and scope match; otherwise a fresh
        // target with no entries is built.
        var requested = selected is not null && selected.Mode == mode && selected.CandidateId == scopeId
            ? selected : new SessionTarget(mode, scopeId, item?.GameId, Array.Empty<string>());
        Action<IReadOnlyList<RouteSelectionCandidate>>? shareVisible =
            scoped ? visible => controller.SetVisibleRouteCandidates(scopeId, visible) : null;
        Action<string>? chooseMode =
            scopeId is null ? null : selectedMode => controller.SelectGameMode(scopeId, selectedMode);
        var picked = await Dialogs.PickRouteListAsync(forTitle ?? "", routes, mode == TargetMode.Signed,
            controller.IsAutomaticRoute(scopeId), shareVisible, controller.RouteRegions, controller.RecommendRoute,
            controller.AutomaticExitRegion, item?.Candidate.Modes,
            scoped ? controller.GetGameMode(scopeId) : "MANUAL", chooseMode);
        if (picked is null)
        {
            if (scoped) controller.EndRouteCandidateInteraction();
            return;
        }
        // Selections are "@automatic", "@region:" plus a region, or an index into routes. An index
        // that is out of range or not a number selects nothing, but the start below still runs.
        if (picked.Selection == "@automatic")
            controller.SelectAutomaticRoute(mode);
        else if (picked.Selection.StartsWith("@region:", StringComparison.Ordinal))
            controller.SelectAutomaticRegion(picked.Selection.Substring("@region:".Length));
        else if (int.TryParse(picked.Selection, out var index) && index >= 0 && index < routes.Count)
        {
            if (routes[index].Candidate is { } candidate) controller.SelectRouteCandidate(candidate);
            else controller.SelectRoute(routes[index].Route.RouteId);
        }
        if (picked.ReturnHome) Navigate("home");
        // The start request carries no game mode.
        await controller.StartAsync(requested with { GameMode = null });
    }

    void AccountClick(object sender, RoutedEventArgs e) => OpenAccount();

    void ScrimDown(object sender, MouseButtonEventArgs e) => _ = CloseAccountAsync();

    /// <summary>
    /// Returns at once while a load is running, a report window is open, the window is closing, or
    /// no report is pending.
    /// </summary>
    async Task TryShowGameReportAsync()
    {
        if (reportPopupLoading || reportWindow is not null || closeInFlight || allowClose ||
            controller.PendingGameReportPopup is not { } id) return;
        reportPopupLoading = true;
        // The controller field is not readonly, so the one in use is captured and compared after
        // the await.
        var source = controller;
        try
        {
            var report = await source.ReadGameMonitoringReportAsync(id, null);
            if (report is null)
            {
                // A missing report is deferred rather than acknowledged, and only while the same
                // controller is in place.
                if (source == controller) source.DeferGameReportPopup(id);
                return;
            }
            if (source != controller || closeInFlight || allowClose || !source.CanAutoShowGameReport ||
                source.PendingGameReportPopup != id) return;
            // Only finalized reports that ended for one of these three reasons are shown; any
            // other report is acknowledged without a window.
            if (!report.Performance.Finalized ||
                report.Performance.EndReason is not ("GameExited" or "Disabled" or "SelectionChanged"))
            {
                source.AcknowledgeGameReportPopup(id);
                return;
            }
            var popup = new GameReportWindow(source, report);
            reportWindow = popup;
            // Clearing the window and queueing a refresh lets the next pending report be
            // considered.
            popup.Closed += (_, _) =>
            {
                reportWindow = null;
                QueueRefresh();
            };
            source.AcknowledgeGameReportPopup(id);
            popup.Show();
        }
        finally
        {
            // Cleared even when reading fails, so a later refresh can try again.
            reportPopupLoading = false;
        }
    }
}
