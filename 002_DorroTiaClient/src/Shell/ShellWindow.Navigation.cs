/*
 * Handles page navigation and the shell-wide refresh for the main window. Pages are registered as
 * factories and are built only on first navigation, then kept in PageHost collapsed. Navigate
 * hides the previous page, shows and refreshes the target, and moves the orbit stage to the
 * placement that page asks for. Controller change events are batched through QueueRefresh into
 * RefreshAll, which pushes session, metrics, notice and account state into the stage, bar, bell
 * and current page. Notices go to a dialog, to the page that shows them, or to a toast, and
 * denials play an alert sequence that ends by restoring the palette.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using DorroTia.Client.Contracts;
using DorroTia.Client.Core;
using DorroTia.Client.Product.Services;
using DorroTia.Client.Shell.Pages;
using DorroTia.Client.Visual;

namespace DorroTia.Client.Shell;

public partial class ShellWindow
{
    /// <summary>
    /// Built pages, keyed by name; a name appears here only after EnsurePage has created it. The
    /// ordinal comparer makes page names case-sensitive.
    /// </summary>
    readonly Dictionary<string, (IShellPage Page, FrameworkElement View, RadioButton Nav)> pages = new(StringComparer.Ordinal);
    /// <summary>
    /// Registrations waiting to be built; entries stay after building, but EnsurePage checks pages
    /// first, so each factory runs at most once per name.
    /// </summary>
    readonly Dictionary<string, (Func<UserControl> Create, RadioButton Nav)> pageFactories = new(StringComparer.Ordinal);
    /// <summary>
    /// Starts empty so the first Navigate counts as a change and finds no earlier page to hide.
    /// </summary>
    string current = "";

    /// <summary>
    /// Registering a name again replaces its factory but leaves any page already built under that
    /// name in pages.
    /// </summary>
    void Register(string name, Func<UserControl> create, RadioButton nav)
        => pageFactories[name] = (create, nav);

    /// <summary>
    /// Returns true when the page exists or could be built, and false for an unknown name, which
    /// turns Navigate into a no-op.
    /// </summary>
    bool EnsurePage(string name)
    {
        if (pages.ContainsKey(name)) return true;
        if (!pageFactories.TryGetValue(name, out var registered)) return false;
        var view = registered.Create();
        var nav = registered.Nav;
        // The created view must implement IShellPage, or this cast throws.
        var page = (IShellPage)view;
        // Attach comes first so the page knows its host before it enters the visual tree; it is
        // added collapsed so it cannot appear before Navigate shows it.
        page.Attach(this);
        view.Visibility = Visibility.Collapsed;
        PageHost.Children.Add(view);
        pages[name] = (page, view, nav);
        return true;
    }

    public void Navigate(string page, string? argument = null)
    {
        if (!EnsurePage(page)) return;
        // Bumped on every successful navigation so PickRouteAsync can tell that the user moved
        // while it was awaiting.
        navigationRevision++;
        var active = pages[page];
        // Setting IsChecked raises the Checked event, and NavChecked would call Navigate again;
        // the navigating flag makes NavChecked ignore that echo.
        navigating = true;
        active.Nav.IsChecked = true;
        navigating = false;
        // Navigating to the page already shown still calls Shown with the new argument and
        // Refresh, but skips hiding and the entrance animation.
        var changed = current != page;
        if (changed && pages.TryGetValue(current, out var hide))
        {
            hide.View.Visibility = Visibility.Collapsed;
            hide.Page.Hidden();
        }
        current = page;
        active.View.Visibility = Visibility.Visible;
        active.Page.Shown(argument);
        active.Page.Refresh();
        // The entrance is a 10 px upward slide over 220 ms plus a 200 ms fade, played only on a
        // real page change and when motion is allowed.
        if (changed && !deterministic && !controller.Preferences.ReduceMotion)
        {
            // pages share one visual home; they differ in feeling, not in geometry
            var lift = new TranslateTransform(0, 10);
            active.View.RenderTransform = lift;
            lift.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(10, 0, System.TimeSpan.FromMilliseconds(220))
                { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            Ui.Fade(active.View, 0, 1, 200);
        }
        // PlaceStage does nothing until entry reaches Shell; EnterShellAsync calls it again at
        // that point.
        PlaceStage(active.Page.Stage);
        Bar.Refresh();
    }

    /// <summary>
    /// A null placement collapses the stage. A value moves it, instantly when motion is reduced,
    /// otherwise animated.
    /// </summary>
    void PlaceStage((Point Anchor, double Scale)? placement)
    {
        // intro owns the stage until the card arrives; each page returns from it the same way
        if (entry != EntryPhase.Shell) return;
        (Point Anchor, double Scale) place;
        if (placement is { } value) place = value;
        else
        {
            Stage.Visibility = Visibility.Collapsed;
            return;
        }
        MoveStage(place, deterministic || controller.Preferences.ReduceMotion);
    }

    /// <summary>
    /// The instant path first clears running animations with BeginAnimation(null); without that, an
    /// animated value would keep overriding the local Anchor and Scale.
    /// </summary>
    void MoveStage((Point Anchor, double Scale) place, bool instant)
    {
        Stage.Visibility = Visibility.Visible;
        if (instant)
        {
            Stage.BeginAnimation(OrbitStage.AnchorProperty, null);
            Stage.BeginAnimation(OrbitStage.ScaleProperty, null);
            Stage.Anchor = place.Anchor; Stage.Scale = place.Scale;
            return;
        }
        // The animations give only a target, so each one starts from the current value and an
        // interrupted move continues smoothly over 520 ms.
        var ease = new CubicEase { EasingMode = EasingMode.EaseInOut };
        Stage.BeginAnimation(OrbitStage.AnchorProperty,
            new PointAnimation(place.Anchor, System.TimeSpan.FromMilliseconds(520)) { EasingFunction = ease });
        Stage.BeginAnimation(OrbitStage.ScaleProperty,
            new DoubleAnimation(place.Scale, System.TimeSpan.FromMilliseconds(520)) { EasingFunction = ease });
    }

    // ---- shell host contract
    public Task<bool> ConfirmAsync(string title, string detail, string confirm, string cancel = "取消", bool caution = false)
        => Dialogs.ConfirmAsync(title, detail, confirm, cancel, caution);

    public Task<string?> ChooseAsync(string title, string detail, IReadOnlyList<string> choices)
        => Dialogs.ChooseAsync(title, detail, choices);

    public void PulseStage() => Stage.Pulse(-System.Math.PI * 0.75);

    /// <summary>
    /// With no destination given, inputs fly to the main stage.
    /// </summary>
    public void SendInputToOrbit(FrameworkElement field, Point origin, int index, double delay,
        OrbitStage? destination = null)
        => InputFlights.Send(field, origin, index, delay, destination ?? Stage);

    /// <summary>
    /// At most one RefreshAll waits on the dispatcher at a time, at Background priority. The flag
    /// is cleared before RefreshAll runs, so changes raised during that refresh queue another pass.
    /// </summary>
    void QueueRefresh()
    {
        if (refreshQueued) return;
        refreshQueued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            refreshQueued = false;
            RefreshAll();
        }));
    }

    /// <summary>
    /// After the controller closes, nothing is updated.
    /// </summary>
    internal void RefreshAll()
    {
        if (controller.Closed) return;
        var s = controller.GetSession();
        // Idle sleep stays blocked while the preference asks for it or the session is Active.
        var active = controller.Preferences.PreventIdleSleep || s.Phase == SessionPhase.Active;
        idleSleep.Apply(active);
        tray?.Refresh();
        // Metrics appear only on the home page, after entry, with the account card closed and not
        // moving.
        Stage.ShowMetrics = current == "home" && entry == EntryPhase.Shell && !accountOpen && !accountMoving;
        var readings = Pages.GameMonitoringView.Readings(controller.MonitoringStatus.Hardware, controller.Preferences.MonitoringGpuId);
        Stage.UpdateMetrics(readings.Cpu.Percent, readings.Gpu.Percent, readings.Ram.Percent);
        Stage.ReduceMotion = controller.Preferences.ReduceMotion;
        Stage.Mode = s.UiState == AccelerationUiState.Active ? StageMode.Active : StageMode.Idle;
        // Example: StartingTunnel shows 0.86. Active and every other phase not listed reset
        // progress to 0.
        Stage.Progress = s.Phase switch
        {
            SessionPhase.Preparing => 0.22,
            SessionPhase.AwaitingSession => 0.56,
            SessionPhase.StartingTunnel => 0.86,
            _ => 0
        };
        // Unread notices light the dot, and so does any standing condition above Info tone; a lone
        // "no membership" condition, which is Info, does not.
        BellDot.Visibility = controller.UnreadNotices > 0 || StandingConditions().Any(x => x.Tone != NoticeTone.Info)
            ? Visibility.Visible : Visibility.Collapsed;
        Bar.Refresh();
        if (pages.TryGetValue(current, out var page)) page.Page.Refresh();
        // Fire and forget; TryShowGameReportAsync has its own guard against overlapping loads.
        _ = TryShowGameReportAsync();
        RefreshAccountCorner(controller.GetAccount());
        // The verifying indicator is off during the splash and while the denial layer runs.
        Verifying.Set(controller.SigningIn && entry != EntryPhase.Splash && !DenialLayer.Running,
                      deterministic || controller.Preferences.ReduceMotion);
    }

    /// <summary>
    /// Rebuilt on every call rather than stored; RefreshAll uses it for the bell dot and BellClick
    /// for the drawer. Items are added in the order sleep error, unreachable service, revoked
    /// login, pending code, then membership.
    /// </summary>
    internal IReadOnlyList<(NoticeTone Tone, string Title, string Detail)> StandingConditions()
    {
        var items = new List<(NoticeTone, string, string)>();
        if (idleSleep.Error is { } sleepError)
            items.Add((NoticeTone.Attention, "空闲睡眠设置未完成", sleepError + "。不影响加速。"));
        var account = controller.GetAccount();
        var s = controller.GetSession();
        // Added only once the service has been checked and found unreachable; a service not yet
        // checked adds nothing.
        if (controller.Service is { Checked: true, Reachable: false })
        {
            var unreachable = Messages.Session("SERVICE_UNREACHABLE");
            items.Add((NoticeTone.Fault, unreachable.Title, unreachable.Detail));
        }
        if (account.AuthenticationRequired)
        {
            var revoked = Messages.Account("LOGIN_REVOKED", false, false);
            items.Add((NoticeTone.Attention, revoked.Title, revoked.Detail));
        }
        if (account.PendingRedemption)
        {
            var pending = Messages.Account("REENTER_PENDING_CODE", false, false);
            items.Add((NoticeTone.Attention, pending.Title, pending.Detail));
        }
        // Membership adds an item only for a signed-in account; Active and any other value add
        // none.
        if (account.SignedIn) switch (account.Membership)
        {
            case MembershipState.ExpiringSoon:
                items.Add((NoticeTone.Attention, "会员即将到期", "到期时间 " + Ui.Stamp(account.GroupUntil) + "，之后有 6 小时宽限。"));
                break;
            case MembershipState.Grace:
                items.Add((NoticeTone.Attention, "会员已到期，宽限期内", "宽限至 " + Ui.Stamp(account.GraceUntil) + "，之后加速会被停止。"));
                break;
            case MembershipState.Expired:
                items.Add((NoticeTone.Attention, "会员已过期", "请在“续费”里兑换 CDK。"));
                break;
            case MembershipState.None:
                items.Add((NoticeTone.Info, "尚未开通会员", "请在“续费”里兑换 CDK。"));
                break;
        }
        return items;
    }

    /// <summary>
    /// The first matching filter wins: a notice shown as a dialog, account notices while the card
    /// is visible, scopes the current page shows itself, Info notices outside the "session" scope,
    /// and start or stop acknowledgements. Whatever is left becomes a toast.
    /// </summary>
    void OnNotice(Notice notice)
    {
        if (ShowNoticeDialog(this, notice)) return;
        if (notice.Scope == "account" && CardHost.IsVisible) return;
        if (pages.TryGetValue(current, out var active) && active.Page.Shows(notice.Scope)) return;
        if (notice.Tone == NoticeTone.Info && notice.Scope != "session") return;
        var code = notice.Code;
        if (code is "START_ACCEPTED" or "STOP_ACCEPTED") return;
        // the orbit confirms the motions it carries; toasts say what else happened
        Toast(new MessageText(notice.Tone, notice.Title, notice.Detail, false));
    }

    /// <summary>
    /// Returns true whenever the notice asks for a dialog and false otherwise. Static, so callers
    /// without a shell window can use the MessageBox path.
    /// </summary>
    internal static bool ShowNoticeDialog(Window owner, Notice notice)
    {
        if (!notice.ShowDialog) return false;
        // Named faults belong to the one shell window that can present them. A free-floating
        // MessageBox here could be permanently attached to the tray host, offscreen, or unable to
        // take focus; structured notices still degrade to a visible modal everywhere else.
        if (notice.DialogKey is not null && owner is ShellWindow shell)
        {
            shell.FaultDialogs.ShowNotice(notice);
            return true;
        }
        MessageBox.Show(owner, notice.Detail, notice.Title, MessageBoxButton.OK, MessageBoxImage.Information);
        return true;
    }

    /// <summary>
    /// The newest card goes on top, and the stack is capped at three by removing from the bottom.
    /// When deterministic is set, cards skip the fade and timer and stay until pushed out.
    /// </summary>
    public void Toast(MessageText text)
    {
        if (Toasts is null) return;      // window not yet loaded
        var card = new Border
        {
            Background = Palette.Plate, Padding = new Thickness(14, 12, 14, 12),
            Margin = new Thickness(0, 0, 0, 8),
            Child = Ui.Message(text.Tone, text.Title, text.Detail, true)
        };
        Toasts.Children.Insert(0, card);
        while (Toasts.Children.Count > 3) Toasts.Children.RemoveAt(Toasts.Children.Count - 1);
        if (deterministic) return;
        Ui.Fade(card, 0, 1, 160);
        // Each toast has its own timer, stopped on the first tick so it fires once; after 5 s the
        // card fades out over 260 ms and removes itself.
        var timer = new DispatcherTimer { Interval = System.TimeSpan.FromSeconds(5) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            Ui.Fade(card, 1, 0, 260, () => Toasts.Children.Remove(card));
        };
        timer.Start();
    }

    internal void ReportUnexpected(string kind)
        => Toast(new MessageText(NoticeTone.Attention, "界面遇到了意外情况",
                 "当前操作可能没有完成（" + kind + "），加速不受影响。"));

    /// <summary>
    /// Skipped under reduced motion and while a denial is already playing, so denials do not stack.
    /// </summary>
    void OnDenied(Denial denial)
    {
        if (controller.Preferences.ReduceMotion || DenialLayer.Running) return;
        Verifying.Set(false, true, holdCheck: true);
        if (deterministic) { ShowDenial(denial); return; }
        // violet cut to red; a short glitch and the chromatic hold
        Glitch.Play(GlitchLayer, Root, 90, () => ShowDenial(denial));
    }

    /// <summary>
    /// The alert palette and edge stay until the denial layer calls back, which hides the edge and
    /// restores the palette over 140 ms, or at once when deterministic.
    /// </summary>
    void ShowDenial(Denial denial)
    {
        Palette.CutToAlert();
        AlertEdge.Visibility = Visibility.Visible;
        DenialLayer.Begin(denial, () =>
        {
            AlertEdge.Visibility = Visibility.Collapsed;
            Palette.RestoreNormal(deterministic ? System.TimeSpan.Zero : System.TimeSpan.FromMilliseconds(140));
        });
    }
}
