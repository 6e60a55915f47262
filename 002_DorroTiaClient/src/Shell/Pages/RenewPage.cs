/*
 * Builds the account renewal page entirely in code and keeps it in step with the controller's
 * account state. The constructor creates the visual tree once: a membership plate with fact rows
 * and a remaining-time stub, a CDK password entry with a request button, a status line, action
 * links, and a side column with an orbit animation and notes. Refresh rereads the account
 * snapshot, clock and busy flag, then rewrites texts, colours, visibility and enabled state.
 * BuildLinks and BuildNotes rebuild their panels only when a signature of their inputs changes.
 * RedeemAsync takes the entered code, clears the box and passes the code to the controller. The
 * localHint and seenNotice fields decide which message the status line shows.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using DorroTia.Client.Core;
using DorroTia.Client.Product.Services;
using DorroTia.Client.Visual;

namespace DorroTia.Client.Shell.Pages;

/// <summary>The account page: the membership fact sheet, the CDK entry, then what is going on.</summary>
public sealed class RenewPage : ShellPage
{
    /// <summary>
    /// StubWidth sets the width of the stub column and also places the notch circles and the dashed
    /// divider, so all three line up on the same boundary. For example, a right margin of StubWidth
    /// - 9 = 147 centres an 18-wide circle on that boundary.
    /// </summary>
    const double StubWidth = 156;

    readonly TextBlock plateState, stubNumber, stubUnit, stubNote, statusTitle, statusDetail, requestText;
    readonly MicroLabel pendingLabel;
    readonly Border plateDot, statusDot;
    readonly FactRow factUntil, factGroup, factBalances, factAccount;
    /// <summary>
    /// MaxLength 43 agrees with the "输入 43 位 CDK" hint that Refresh writes into the box's Tag.
    /// </summary>
    readonly PasswordBox code = new() { MaxLength = 43 };
    readonly OrbitStage inputOrbit = new() { Height = 230, Scale = 0.44, ShowField = false };
    readonly Button request;
    readonly WrapPanel links = new() { Margin = new Thickness(-10, 10, 0, 0) };
    readonly StackPanel notes = new();
    /// <summary>
    /// The two signatures hold the inputs last used by BuildNotes and BuildLinks, and each starts
    /// empty so the first call always builds. localHint is a message raised on this page, and it
    /// outranks controller notices in the status line.
    /// </summary>
    string notesSignature = "", linkSignature = "", localHint = "";
    /// <summary>
    /// Holds the id of the account notice that already existed when the page was shown, so Refresh
    /// flashes only notices whose id differs from it.
    /// </summary>
    long seenNotice;

    public RenewPage()
    {
        Background = Palette.Paper;

        factUntil = new("到期");
        factGroup = new("等级");
        factBalances = new("后续等级");
        factAccount = new("账号状态");

        var main = new Grid();
        // The plate border and the column grid share one cell, so the border paints the plate
        // colour behind both the facts and the stub.
        main.Children.Add(new Border { Background = Palette.Plate });

        var column = new Grid();
        column.ColumnDefinitions.Add(new ColumnDefinition());
        column.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(StubWidth) });

        var fact = new Grid { Margin = new Thickness(20, 16, 18, 12) };
        plateDot = new Border
        {
            Width = 9, Height = 9, Background = Palette.OnPlateSoft,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 0, 0)
        };
        // The dot shares a cell with the facts stack and is aligned top-right, so it sits over the
        // corner of the facts.
        fact.Children.Add(plateDot);
        var facts = new StackPanel();
        plateState = new TextBlock
        {
            FontFamily = Visual.Type.Display, FontSize = 34, FontWeight = FontWeights.Bold, Foreground = Palette.OnPlate,
            Margin = new Thickness(0, 8, 0, 14), TextWrapping = TextWrapping.Wrap
        };
        facts.Children.Add(plateState);
        facts.Children.Add(factGroup);
        facts.Children.Add(factUntil);
        facts.Children.Add(factBalances);
        facts.Children.Add(factAccount);
        fact.Children.Add(facts);
        column.Children.Add(fact);

        var stub = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(22, 0, 12, 0) };
        stub.Children.Add(Ui.Micro("剩余", Palette.OnPlateSoft));
        var amount = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
        stubNumber = new TextBlock
        {
            FontFamily = Visual.Type.Display, FontSize = 54, FontWeight = FontWeights.Bold, Foreground = Palette.OnPlate,
            LineHeight = 58, LineStackingStrategy = LineStackingStrategy.BlockLineHeight
        };
        stubUnit = new TextBlock
        {
            FontFamily = Visual.Type.Text, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Palette.OnPlate,
            VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(6, 0, 0, 11)
        };
        amount.Children.Add(stubNumber);
        amount.Children.Add(stubUnit);
        stub.Children.Add(amount);
        stubNote = new TextBlock { FontFamily = Visual.Type.Mono, FontSize = 11, Foreground = Palette.OnPlateSoft };
        stub.Children.Add(stubNote);
        column.Children.Add(Fluent.In(stub, 1));
        main.Children.Add(column);

        // Two paper-coloured circles are drawn, one at the top edge and one at the bottom edge.
        // Each is pushed half its size (9) past its edge and centred on the stub boundary, which
        // cuts ticket-style notches. They skip hit testing so they never block clicks.
        foreach (var edge in new[] { VerticalAlignment.Top, VerticalAlignment.Bottom })
            main.Children.Add(new Ellipse { Width = 18, Height = 18, Fill = Palette.Paper, HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = edge, IsHitTestVisible = false, Margin = new Thickness(0, edge == VerticalAlignment.Top ? -9 : 0, StubWidth - 9, edge == VerticalAlignment.Bottom ? -9 : 0) });
        // A 1-pixel dashed line stretches between 15-pixel insets at the top and bottom. The right
        // margin StubWidth - 0.5 centres it on the stub boundary.
        main.Children.Add(new Line { Y2 = 1, Stretch = Stretch.Fill, Stroke = Palette.OnPlateSoft, StrokeThickness = 1, StrokeDashArray = [2, 4],
            Width = 1, IsHitTestVisible = false, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 15, StubWidth - 0.5, 15) });

        var noteHead = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 22, 0, 8) };
        noteHead.Children.Add(new Border { Width = 14, Height = 3, Background = Palette.Ink, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) });
        var noteTitle = Ui.Micro("输入 CDK", Palette.Ink);
        noteTitle.FontSize = 11;
        noteHead.Children.Add(noteTitle);
        // Docked right in a DockPanel whose LastChildFill is false, so it stays at the far right.
        // Refresh gives it text only while a redemption is pending.
        pendingLabel = Fluent.Docked(Ui.Micro("", Palette.AttentionInk), Dock.Right);
        noteHead.Children.Add(pendingLabel);

        var input = new Grid { Height = 56, Background = Palette.Plate };
        input.ColumnDefinitions.Add(new ColumnDefinition());
        input.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(138) });
        code.Style = Look("F.PlateSecret");
        code.Margin = new Thickness(24, 0, 12, 0);
        input.Children.Add(code);
        requestText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        var requestContent = new StackPanel { Orientation = Orientation.Horizontal };
        requestContent.Children.Add(requestText);
        requestContent.Children.Add(new Icon { Kind = "forward", Width = 13, Height = 13, Margin = new Thickness(8, 1, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        request = new Button { Style = Look("B.PlateAction"), Margin = new Thickness(0, 6, 6, 6), Content = requestContent };
        input.Children.Add(Fluent.In(request, 1));

        var status = new Grid { Margin = new Thickness(0, 14, 0, 0) };
        status.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        status.ColumnDefinitions.Add(new ColumnDefinition());
        statusDot = new Border
        {
            Width = 6, Height = 6, Background = Palette.AttentionInk,
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 6, 0, 0)
        };
        status.Children.Add(statusDot);
        var lines = new StackPanel();
        statusTitle = Ui.Text("", "T.Strong", size: 13);
        statusDetail = Ui.Text("", "T.Body", size: 12.5, margin: new Thickness(0, 3, 0, 0));
        lines.Children.Add(statusTitle);
        lines.Children.Add(statusDetail);
        status.Children.Add(Fluent.In(lines, 1));

        var left = new StackPanel();
        left.Children.Add(main);
        left.Children.Add(noteHead);
        left.Children.Add(input);
        left.Children.Add(new Border { Height = 2, Background = Palette.Signal });
        left.Children.Add(status);
        left.Children.Add(links);

        var right = new StackPanel();
        right.Children.Add(inputOrbit);
        right.Children.Add(notes);

        var columns = new Grid();
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
        columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        columns.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        columns.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        columns.Children.Add(left);
        columns.Children.Add(Fluent.In(right, 2));
        // Below 900 pixels of width, the right column moves to row 1 and both columns span all
        // three grid columns, so they stack vertically. At 900 or more, the right column returns
        // to column 2, beside the 32-pixel gutter. For example, a width of 850 stacks the columns
        // and a width of 1000 places them side by side.
        columns.SizeChanged += (_, _) =>
        {
            var stacked = columns.ActualWidth < 900;
            Grid.SetRow(right, stacked ? 1 : 0);
            Grid.SetColumn(right, stacked ? 0 : 2);
            Grid.SetColumnSpan(left, stacked ? 3 : 1);
            Grid.SetColumnSpan(right, stacked ? 3 : 1);
            right.Margin = stacked ? new Thickness(0, 24, 0, 0) : new Thickness(0);
        };
        var panel = new StackPanel { Margin = new Thickness(28, 24, 40, 40), MaxWidth = 1040, HorizontalAlignment = HorizontalAlignment.Stretch };
        panel.Children.Add(Heading("续费"));
        panel.Children.Add(Ui.Rule(new Thickness(0, 26, 0, 22)));
        panel.Children.Add(columns);
        Content = new ScrollViewer { Content = panel };

        // Once the user starts typing, any local hint such as the empty-code prompt is cleared and
        // the page refreshes. The status line can then fall back to notices or the pending state.
        // The localHint check keeps this from refreshing on every keystroke.
        code.PasswordChanged += (_, _) => { if (code.SecurePassword.Length > 0 && localHint.Length > 0) { localHint = ""; Refresh(); } };
        InputOrbitInput.Attach(code, () => Host, inputOrbit);
        // Enter is marked handled before redeeming, so the key press goes no further through the
        // event route.
        code.KeyDown += async (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; await RedeemAsync(); } };
        request.Click += async (_, _) => await RedeemAsync();
    }

    public override bool Shows(string scope) => scope == "account";

    /// <summary>
    /// Each handler re-evaluates whether the orbit animation should run. The resets clear the link
    /// signature so links rebuild on the next Refresh, drop any hint and seen notice, and empty the
    /// code box.
    /// </summary>
    public override void Attach(IShellHost host)
    {
        base.Attach(host);
        host.Window.Activated += (_, _) => RefreshOrbit();
        host.Window.Deactivated += (_, _) => RefreshOrbit();
        host.Window.StateChanged += (_, _) => RefreshOrbit();
        IsVisibleChanged += (_, _) => RefreshOrbit();
        linkSignature = localHint = "";
        seenNotice = 0;
        code.Clear();
    }

    public override void Shown(string argument)
    {
        localHint = "";
        // The notice that is current at show time counts as already seen, so an old notice is not
        // flashed again on arrival.
        seenNotice = Controller.LastNotice("account")?.Id ?? 0;
        // Focus is deferred to Input priority and applied only if the page is still visible and
        // the box is enabled. The box is disabled when the page is not ready or the controller is
        // busy.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        { if (IsVisible && code.IsEnabled) code.Focus(); });
    }

    /// <summary>
    /// The entered code is cleared whenever the page is hidden, so it does not remain while the
    /// page is out of view.
    /// </summary>
    public override void Hidden() => code.Clear();

    public override void Refresh()
    {
        RefreshOrbit();
        var account = Controller.GetAccount();
        var now = Controller.Environment.Clock();
        var waiting = Controller.Busy;
        var signedIn = account.SignedIn;
        // Here "expired" means the sign-in needs re-authentication, not that membership has
        // lapsed.
        var expired = signedIn && account.AuthenticationRequired;
        // "Ready" also requires an available endpoint. It gates the input box, the button and the
        // pending label.
        var ready = signedIn && !expired && account.EndpointAvailable;
        plateState.Text = signedIn ? account.Membership switch
        {
            MembershipState.Active => "会员有效",
            MembershipState.ExpiringSoon => "会员即将到期",
            MembershipState.Grace => "已到期 · 宽限期内",
            MembershipState.Expired => "会员已过期",
            MembershipState.None => "尚未开通会员",
            _ => "—",
        } : "未登录";
        plateDot.Background = signedIn
            ? account.Membership switch
            {
                MembershipState.Active => Palette.Signal,
                MembershipState.ExpiringSoon or MembershipState.Grace or MembershipState.Expired => Palette.Accent,
                _ => Palette.OnPlateSoft,
            }
            : Palette.OnPlateSoft;
        // When GroupUntil is default, " · 基础组" is appended. When GroupUntil equals PaidUntil,
        // nothing is added. Otherwise " · 至 " and the GroupUntil stamp are appended.
        factGroup.Set(signedIn ? account.Group
            + (account.GroupUntil == default ? " · 基础组" : account.GroupUntil == account.PaidUntil ? "" : " · 至 " + Ui.Stamp(account.GroupUntil)) : null);
        // Lists balances still scheduled past now, excluding the current group, joined with "、".
        // An empty result collapses the row.
        var otherGroups = signedIn ? string.Join("、", account.Balances.Where(b => b.ScheduledUntil > now && b.Group != account.Group)
            .Select(b => b.Group + " · " + b.RemainingSeconds + " 秒")) : "";
        factBalances.Set(otherGroups);
        factBalances.Visibility = otherGroups.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        factUntil.Set(signedIn ? account.PaidUntil == default ? "未开通" : Ui.Stamp(account.PaidUntil) : null);
        // The account counts as healthy when signed out, or when its status is ACTIVE and it is
        // fresh. Any status other than ACTIVE or SUSPENDED is shown as 已撤销.
        var healthy = !signedIn || account.Status == "ACTIVE" && account.Fresh;
        factAccount.Set(healthy ? null : (account.Status == "ACTIVE" ? "正常" : account.Status == "SUSPENDED" ? "已暂停" : "已撤销") + (account.Fresh ? "" : " · 待刷新"));
        factAccount.Visibility = healthy ? Visibility.Collapsed : Visibility.Visible;

        // Active and ExpiringSoon count down to PaidUntil, and Grace counts down to GraceUntil.
        // Expired shows zero. None, other states and signed-out all yield null.
        TimeSpan? remaining = signedIn ? account.Membership switch
        {
            MembershipState.Active or MembershipState.ExpiringSoon => account.PaidUntil - now,
            MembershipState.Grace => account.GraceUntil - now,
            MembershipState.Expired => TimeSpan.Zero,
            _ => null,
        } : null;
        var grace = signedIn && account.Membership == MembershipState.Grace;
        (stubNumber.Text, stubUnit.Text, var note) = remaining switch
        {
            null => ("—", "", signedIn ? "尚未开通" : "登录后显示"),
            { TotalDays: >= 1 } r => (((int)r.TotalDays).ToString(), "天", $"又 {r.Hours} 小时"),
            { TotalHours: >= 1 } r => (((int)r.TotalHours).ToString(), "小时", $"又 {r.Minutes} 分"),
            { Ticks: > 0 } r => (Math.Max(1, r.Minutes).ToString(), "分钟", ""),
            _ => ("0", "天", "已结束"),
        };
        // During grace, the note gains a " · 宽限" suffix, or becomes "宽限期内" when it is empty.
        stubNote.Text = grace ? note.Length > 0 ? note + " · 宽限" : "宽限期内" : note;
        // The "or" patterns bind inside the "is" test. So the countdown turns accent-coloured only
        // when signed in and the membership is ExpiringSoon, Grace or Expired.
        stubNumber.Foreground = stubUnit.Foreground = signedIn && account.Membership is MembershipState.ExpiringSoon or MembershipState.Grace or MembershipState.Expired ? Palette.Accent : Palette.OnPlate;

        code.IsEnabled = ready && !waiting;
        request.IsEnabled = ready && !waiting;
        code.Tag = !signedIn ? "登录后可以输入 CDK" : expired ? "重新登录后可以输入 CDK" : account.PendingRedemption ? "输入与上次相同的 CDK" : "输入 43 位 CDK";
        requestText.Text = waiting ? "处理中" : account.PendingRedemption ? "恢复兑换" : "续费";
        pendingLabel.Label = ready && account.PendingRedemption ? "上次兑换待确认" : "";

        var notice = Controller.LastNotice("account");
        var flash = notice is not null && notice.Id != seenNotice ? notice : null;
        // The status message is chosen by priority. An unavailable endpoint comes first, then
        // signed-out, then re-authentication, then the local hint, then a notice not yet seen,
        // then a pending redemption. Otherwise the title is empty, which hides the status dot.
        MessageText state = !account.EndpointAvailable ? Messages.Account(account.EndpointUnavailableCode ?? "ENDPOINT_NOT_CONFIGURED", false)
            : !signedIn ? new MessageText(NoticeTone.Info, "请先登录", "", false)
            : expired ? Messages.Account("LOGIN_REVOKED", false)
            : localHint.Length > 0 ? new MessageText(NoticeTone.Info, localHint, "", false)
            : flash is { } n ? new MessageText(n.Tone, n.Title, n.Detail, false)
            : account.PendingRedemption ? Messages.Account("REENTER_PENDING_CODE", false, false)
            : new MessageText(NoticeTone.Info, "", "", false);
        statusDot.Visibility = state.Title.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Info maps to soft ink and Success to the signal colour. Every other tone uses the accent
        // colour.
        statusDot.Background = state.Tone switch { NoticeTone.Info => Palette.InkSoft, NoticeTone.Success => Palette.Signal, _ => Palette.Accent };
        statusTitle.Text = state.Title;
        statusDetail.Text = state.Detail;
        statusDetail.Visibility = state.Detail.Length == 0 ? Visibility.Collapsed : Visibility.Visible;

        BuildLinks(account, waiting, signedIn, expired, ready);
        BuildNotes(signedIn && account.Membership is MembershipState.ExpiringSoon or MembershipState.Grace or MembershipState.Expired);
    }

    void BuildNotes(bool ending)
    {
        // The signature is "True" or "False", so the notes are rebuilt only when the ending state
        // flips.
        if (ending.ToString() == notesSignature) return;
        notesSignature = ending.ToString();
        notes.Children.Clear();
        if (ending) Note(notes, "到期后有 6 小时宽限", "宽限结束后加速会被停止。");
    }

    /// <summary>
    /// The expired parameter receives expired from Refresh, so it marks a sign-in that needs
    /// re-authentication rather than membership expiry.
    /// </summary>
    void BuildLinks(AccountSnapshot account, bool waiting, bool signedIn, bool expired, bool ready)
    {
        var cancellable = Controller.AccountWaitCancellable;
        // Any change in these six flags rebuilds all links. The button closures read the current
        // Controller and Host when clicked.
        var signature = string.Join("|", [signedIn, expired, ready, waiting, cancellable, account.EndpointAvailable]);
        if (signature == linkSignature) return;
        linkSignature = signature;
        links.Children.Clear();
        // The stop-waiting link comes first whenever the controller says the wait can be
        // cancelled.
        if (cancellable)
        {
            Quiet("停止等待", () => { Controller.CancelAccountWait(); return Task.CompletedTask; }, true, true);
        }
        // A sign-in or re-login link appears only if the endpoint is available. A signed-in
        // session that needs no re-authentication gets a refresh link instead.
        if (!signedIn || expired)
        {
            if (account.EndpointAvailable)
                Quiet(expired ? "重新登录" : "登录", () => { Host.OpenAccount(); return Task.CompletedTask; }, !waiting, true);
        }
        else Quiet("刷新账号", () => Controller.RefreshAccountAsync(), !waiting);
    }

    async Task RedeemAsync()
    {
        // Nothing happens while the controller is busy, which prevents a second redemption
        // starting during an active one.
        if (Controller.Busy) return;
        var sensitive = code.Password;
        // The box is emptied before the await, so the code does not stay in the input during or
        // after the request.
        code.Clear();
        // An empty code sets a hint, refreshes so the status line shows it, and returns focus to
        // the box.
        if (sensitive.Length == 0)
        {
            localHint = "请先输入 CDK";
            Refresh();
            code.Focus();
            return;
        }
        localHint = "";
        var outcome = await Controller.RedeemAsync(sensitive);
        // Focus returns only after a failed attempt, and only if the page is still visible and the
        // box is enabled, so the user can re-enter the code.
        if (IsVisible && code.IsEnabled && !outcome.Succeeded) code.Focus();
    }

    void RefreshOrbit()
    {
        inputOrbit.ReduceMotion = Controller.Preferences.ReduceMotion;
        // The animation is suspended whenever the page is hidden, the window is inactive or the
        // window is minimized.
        inputOrbit.Suspended = !IsVisible || !Host.Window.IsActive || Host.Window.WindowState == WindowState.Minimized;
    }

    static void Note(Panel host, string title, string detail)
    {
        host.Children.Add(Ui.Text(title, "T.Strong", size: 13.5, wrap: true));
        host.Children.Add(Ui.Text(detail, "T.Body", size: 12.5, margin: new Thickness(0, 3, 0, 0)));
    }

    /// <summary>
    /// Adds a link-style button to the links panel. When strong is set, it uses ink as its
    /// foreground. The click awaits the given action.
    /// </summary>
    void Quiet(string text, Func<Task> action, bool enabled = true, bool strong = false)
    {
        var button = new Button { Style = Look("B.Quiet"), Content = text, IsEnabled = enabled, Margin = new Thickness(0, 0, 2, 0) };
        if (strong) button.Foreground = Palette.Ink;
        button.Click += async (_, _) => await action();
        links.Children.Add(button);
    }
}
