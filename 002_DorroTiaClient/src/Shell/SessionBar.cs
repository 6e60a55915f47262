/*
 * Builds the session strip at the foot of the shell, with a status dot, a top progress edge, a
 * phase label, the target name with a facts line, and the action buttons. Nothing is shown until
 * Attach gives it a host, because Refresh returns early without one. Each Refresh reads the
 * controller's session, readiness and account again and rewrites every text and colour. It then
 * picks the primary button's icon, caption and action through Set, and the click handlers run
 * whatever action Set last stored.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shell;
using DorroTia.Client.Core;
using DorroTia.Client.Visual;

namespace DorroTia.Client.Shell;

public sealed class SessionBar : Border
{
    /// <summary>
    /// Null until Attach is called.
    /// </summary>
    private IShellHost host;
    private readonly Border dot;
    private readonly Border edge;
    private readonly TextBlock label;
    private readonly TextBlock code;
    private readonly TextBlock detail;
    private readonly TextBlock facts;
    private readonly Button primary;
    private readonly Button secondary;
    private readonly PerformanceOptimizationControl performance;
    private readonly Icon primaryIcon;
    private readonly TextBlock primaryText;
    /// <summary>
    /// Set replaces this on every Refresh, and the click handler reads it at click time, so a click
    /// runs the latest action.
    /// </summary>
    private Func<Task> primaryAction;
    /// <summary>
    /// Each Refresh sets this to null and collapses the secondary button.
    /// </summary>
    private Func<Task> secondaryAction;

    public SessionBar()
    {
        // The state indicator: a dot that holds still, plus a progress edge along the top.
        dot = new Border { Width = 12, Height = 12, VerticalAlignment = VerticalAlignment.Center };
        // The -1 top margin moves this 2-unit strip up by one, toward the 1-unit top border.
        edge = new Border { Height = 2, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -1, 0, 0), IsHitTestVisible = false };
        performance = new PerformanceOptimizationControl { Margin = new Thickness(0, 0, 12, 0) };
        performance.UseSessionBarLayout();
        primaryIcon = new Icon { Width = 13, Height = 13, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        primaryText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };

        Background = Palette.PaperDeep;
        BorderBrush = Palette.Line;
        BorderThickness = new Thickness(0, 1, 0, 0);
        // Keep the button clickable against the drag-to-move WindowChrome.
        WindowChrome.SetIsHitTestVisibleInChrome(this, true);

        // There are four columns: the dot (auto), the state text (a fixed 150), the detail area
        // (the rest of the width) and the actions (auto).
        var grid = new Grid { Margin = new Thickness(24, 6, 24, 6) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(dot);

        var stateStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) };
        label = Ui.Text("", "T.Heading", size: 17);
        code = Ui.Micro("", margin: new Thickness(0, 3, 0, 0));
        stateStack.Children.Add(label);
        stateStack.Children.Add(code);
        Grid.SetColumn(stateStack, 1);
        grid.Children.Add(stateStack);

        var detailStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(18, 0, 18, 0) };
        detail = Ui.Text("", "T.Strong", size: 13);
        facts = Ui.Text("", "T.Mono", Palette.InkFaint, 11, new Thickness(0, 4, 0, 0));
        detailStack.Children.Add(detail);
        detailStack.Children.Add(facts);
        // The divider shares column 2 with the detail stack and is left-aligned, so it draws a
        // vertical rule where that area begins. Its 16-unit top and bottom margins keep the rule
        // shorter than the bar.
        var divider = new Border { Width = 1, Background = Palette.Line, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 16, 0, 16) };
        Grid.SetColumn(divider, 2);
        grid.Children.Add(divider);
        Grid.SetColumn(detailStack, 2);
        grid.Children.Add(detailStack);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        secondary = new Button
        {
            Style = (Style)Application.Current.FindResource("B.SessionAction"),
            MinWidth = 88,
            Margin = new Thickness(0, 0, 10, 0)
        };
        primary = new Button
        {
            Style = (Style)Application.Current.FindResource("B.SessionPrimary"),
            MinWidth = 148
        };
        primary.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { primaryIcon, primaryText }
        };
        // Both handlers check for null, so a click does nothing after an action is cleared.
        secondary.Click += async (_, _) => { if (secondaryAction != null) await secondaryAction(); };
        primary.Click += async (_, _) => { if (primaryAction != null) await primaryAction(); };
        actions.Children.Add(secondary);
        actions.Children.Add(performance);
        actions.Children.Add(primary);
        Grid.SetColumn(actions, 3);
        grid.Children.Add(actions);

        // The edge is added after the grid so it paints on top, and because it ignores hit tests,
        // clicks pass through to the controls below it.
        var layers = new Grid();
        layers.Children.Add(grid);
        layers.Children.Add(edge);
        Child = layers;
    }

    public void Attach(IShellHost shell) => host = shell;

    public void Refresh()
    {
        if (host == null) return;
        var controller = host.Controller;
        var session = controller.GetGameSession();
        var now = controller.Environment.Clock();
        var phase = session.Phase;
        // The bar collapses only when the host is a ShellWindow showing the "home" or "apps" page;
        // any other host always gets a visible bar.
        Visibility = host is ShellWindow shellWindow
            && shellWindow.CurrentPage is "home" or "apps" ? Visibility.Collapsed : Visibility.Visible;
        var accelerating = Messages.Accelerating(session);

        // Lead with the verdict, in a mark a glance can tell from the next one.
        label.Text = Messages.PhaseLabel(session);
        // The phase code is written to the micro label while that label stays collapsed.
        label.Visibility = dot.Visibility = Visibility.Visible;
        code.Visibility = Visibility.Collapsed;
        ((MicroLabel)code).Label = Messages.PhaseCode(session);
        dot.Background = accelerating ? Palette.Signal : Palette.InkFaint;
        edge.Background = accelerating ? Palette.Signal : Brushes.Transparent;
        var quick = Targets.Quick(controller);
        var focused = Targets.Focused(controller);
        // Starting follows the page in front of you; once a session is held, it is truthful.
        var next = focused ?? quick;
        var readiness = controller.GetReadiness(next);
        // While the phase holds a session, the bar describes the session's own target, not the one
        // it would start next.
        var displayed = SessionPhases.HoldsSession(phase) ? session.Target : next;
        // The target counts as performance-only when it is in Signed mode and the controller says
        // so. A null target fails the property pattern, which gives false.
        var performanceOnly = displayed is { Mode: TargetMode.Signed }
            && controller.IsPerformanceOnly(displayed.CandidateId);
        performance.Refresh(host, displayed?.CandidateId, performanceOnly);
        if (performanceOnly)
        {
            var optimized = controller.IsPerformanceOptimizationEnabled(displayed!.CandidateId);
            label.Text = optimized ? "性能优化已开启" : "未优化";
            dot.Background = optimized ? Palette.Signal : Palette.InkFaint;
            edge.Background = optimized ? Palette.Signal : Brushes.Transparent;
        }
        primary.Visibility = performanceOnly ? Visibility.Collapsed : Visibility.Visible;
        // "BUSY" blockers are filtered out before the rest become messages. With blockers ["BUSY"]
        // the array is empty, so the note stays "".
        var blockers = readiness.Blockers.Where(blocker => blocker != "BUSY")
            .Select(Messages.Blocker).ToArray();
        var note = performanceOnly || readiness.CanStart || blockers.Length == 0 ? ""
            : "还不能开始：" + string.Join("；", blockers);
        detail.Text = Targets.Name(controller, displayed);
        // When active, the facts line shows the return observation; other session-holding phases
        // leave it blank; otherwise it shows the readiness note.
        var body = phase == SessionPhase.Active ? Messages.ReturnObservation(session)
            : SessionPhases.HoldsSession(phase) ? ""
            : note;
        // While accelerating, the facts line shows the route name and the shared-line duration
        // joined by dots. If neither is set, the line becomes empty.
        if (accelerating)
        {
            var carried = new List<string>();
            if (session.RouteName != null) carried.Add(session.RouteName);
            if (session.ActiveSince is { } since) carried.Add($"共用线路 {Ui.Duration(now - since)}");
            body = string.Join("   ·   ", carried);
        }
        facts.Text = body;
        facts.ToolTip = body;
        detail.ToolTip = detail.Text;
        // The primary style and secondary state are reset on every pass, so nothing carries over
        // from the previous refresh.
        primary.Style = (Style)Application.Current.FindResource("B.SessionPrimary");
        secondary.Visibility = Visibility.Collapsed;
        secondaryAction = null;

        // Phase branches come before the sign-in and target checks, so a preparing, stopping or
        // active session always gets a stop control.
        if (SessionPhases.IsPreparing(phase))
        {
            // Cancel is offered only while the controller reports the start as cancellable;
            // otherwise the button is disabled.
            Set("stop", controller.StartCancellable ? "正在开始 · 取消" : "正在开始…",
                controller.StartCancellable, () => { controller.CancelStart(); return Task.CompletedTask; });
        }
        else if (phase == SessionPhase.Stopping)
        {
            Set("stop", "正在停止…", false, null);
        }
        else if (phase == SessionPhase.Active)
        {
            // Stop is enabled only while the controller is not Busy, and it goes through the
            // confirmation in StopPrompt.
            Set("stop", "停止加速", !controller.Busy, () => StopPrompt.StopAsync(host));
        }
        else if (!controller.GetAccount().SignedIn)
        {
            Set("user", "登录", true, () => { host.OpenAccount(); return Task.CompletedTask; });
        }
        else if (next == null)
        {
            Set("forward", "选择游戏", true, () => { host.Navigate("games"); return Task.CompletedTask; });
        }
        else
        {
            // The with expression starts a copy of the target with GameMode cleared, and readiness
            // decides whether the button is enabled.
            Set("play", "开始加速", readiness.CanStart, () => controller.StartAsync(next with { GameMode = null }));
        }
    }

    // An icon, a word, and one way to press it.
    private void Set(string icon, string text, bool enabled, Func<Task> action)
    {
        primaryIcon.Kind = icon;
        primaryText.Text = text;
        primary.IsEnabled = enabled && action != null;
        primaryAction = action;
    }
}
