/*
 * Builds and wires the main window: the controller, page registrations, card events, timers, the
 * version banner, window chrome and the tray. Loaded starts the entry sequence once. Closing is
 * intercepted: OnClosing cancels unless allowClose is set, then either hides to the tray or runs
 * ExitFromTrayAsync, which stops sessions, sets allowClose and calls Close again. The Closed
 * handler stops the timers, disposes the tray and idle-sleep helper, and shuts down the
 * application.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using DorroTia.Client.Core;
using DorroTia.Client.Product.Services;
using DorroTia.Client.Visual;

namespace DorroTia.Client.Shell;

public partial class ShellWindow : Window
{
    readonly IdleSleepPreference idleSleep = new();
    /// <summary>
    /// Once a second it advances the controller and refreshes the bar and gate clock.
    /// </summary>
    readonly DispatcherTimer tick = new() { Interval = System.TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Polls the startup status four times a second.
    /// </summary>
    readonly DispatcherTimer startupTick = new() { Interval = System.TimeSpan.FromMilliseconds(250) };
    readonly LaunchOptions options;
    /// <summary>
    /// Built in the constructor before CreateController, which hands it to ShellController.
    /// </summary>
    readonly SynchronizationContext ui;
    IShellEnvironment environment;
    ShellController controller;
    /// <summary>
    /// Bumped by each Navigate; PickRouteAsync compares it across its await.
    /// </summary>
    long navigationRevision;
    bool refreshQueued;
    /// <summary>
    /// Set only once stopping has been settled, so the next Close passes through OnClosing.
    /// </summary>
    bool allowClose;
    /// <summary>
    /// Set while ExitFromTrayAsync runs, so further close requests are ignored.
    /// </summary>
    bool closeInFlight;
    bool navigating;
    bool entryStarted;
    Uri? versionUpdateUri;
    EntryPhase entry;
    bool entering, accountOpen, accountMoving, wasSignedIn, reportPopupLoading;
    GameReportWindow? reportWindow;
    TrayMenu? tray;
    WindowState trayRestoreState;
    /// <summary>
    /// The gate placement, used as the end of the curtain move.
    /// </summary>
    static readonly (Point Anchor, double Scale) GateStage = (new Point(.775, .49), 0.32);

    async Task ShowStartupVersionAsync()
    {
        var version = await environment.StartupClientVersion;
        if (version is null) return;
        // A banner shows only for a read failure, a retired version or a suggested update. An
        // unconfigured version or any other status shows nothing.
        if (version.ReadFailed)
            VersionMessage.Text = "版本状态读取失败";
        else if (!version.Configured)
            return;
        else if (version.IsRetired)
            VersionMessage.Text = "当前版本已退役，请前往外部页面更新。不能新建加速，仍可登录、查看和停止已有加速。";
        else if (version.Status == "SUGGESTED")
            VersionMessage.Text = "建议更新客户端，当前版本仍可正常使用。";
        else return;

        // The update link is kept only if it is an absolute http or https address; otherwise the
        // fixed fallback address is used. It is set only for a configured version with status
        // SUGGESTED or RETIRED, so the button can be missing even when a banner shows.
        if (version.Configured && version.Status is "SUGGESTED" or "RETIRED")
            versionUpdateUri = (Uri.TryCreate(version.UpdateUrl, UriKind.Absolute, out var updateUri) &&
                updateUri.Scheme is "https" or "http")
                ? updateUri
                : new Uri("https://downloads.example/");
        VersionUpdateButton.Visibility = versionUpdateUri is null ? Visibility.Collapsed : Visibility.Visible;
        VersionBanner.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// If the shell cannot open the link, the banner shows the address to open by hand instead.
    /// </summary>
    void VersionUpdateClick(object sender, RoutedEventArgs e)
    {
        if (versionUpdateUri is null) return;
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(versionUpdateUri.AbsoluteUri)
        { UseShellExecute = true }); }
        catch (System.Exception exception) when (exception is not System.OutOfMemoryException and not
            System.StackOverflowException)
        {
            System.Console.Error.WriteLine(exception);
            VersionMessage.Text = "无法打开更新页面。请使用系统浏览器访问：" + versionUpdateUri.AbsoluteUri;
        }
    }

    static bool deterministic => false;

    public ShellWindow(LaunchOptions options, IShellEnvironment environment, bool liveAvailable)
    {
        this.options = options;
        this.environment = environment;
        LiveAvailable = liveAvailable;
        // Must exist before CreateController, which passes it to ShellController.
        ui = new DispatcherSynchronizationContext(Dispatcher);
        InitializeComponent();
        controller = CreateController(environment);
        // Outside activation requests bring the window back from the tray, unless closing has
        // begun.
        WindowActivation.Attach(this, () =>
        {
            if (!closeInFlight && !allowClose && !controller.ShuttingDown)
                RestoreFromTray();
        });

        // These names are used by Navigate and, through each nav button's Tag, by NavChecked.
        Register("home", () => new Pages.HomePage(), NavHome);
        Register("games", () => new Pages.LibraryPage(CatalogKind.Game), NavGames);
        Register("apps", () => new Pages.LibraryPage(CatalogKind.App), NavApps);
        Register("assistant", () => new Pages.GameAssistantPage(), NavAssistant);
        Register("renew", () => new Pages.RenewPage(), NavRenew);
        Register("settings", () => new Pages.SettingsPage(), NavSettings);

        Bar.Attach(this);
        Card.Attach(this);
        Card.SkipRequested += () => _ = EnterShellAsync(false);
        Card.CloseRequested += () => _ = CloseAccountAsync();
        // The account card finishes sliding out before the renew page is shown.
        Card.RenewRequested += async () =>
        {
            await CloseAccountAsync();
            Navigate("renew");
        };
        Drawer.Closed += () => controller.MarkNoticesRead();
        StateChanged += (_, _) => ApplyWindowState();
        Activated += (_, _) => ApplyWindowState();
        Deactivated += (_, _) => ApplyWindowState();
        IsVisibleChanged += (_, _) => ApplyWindowState();
        // entryStarted keeps a second Loaded from starting entry twice. Home is navigated first so
        // a page exists; its stage placement waits until entry reaches Shell.
        Loaded += async (_, _) =>
        {
            if (entryStarted) return;
            entryStarted = true;
            _ = ShowStartupVersionAsync();
            InitializeTray();
            ApplyWindowState();
            Navigate("home");
            await RunEntryAsync();
        };
        // In the shell, with the card closed, the stage jumps to the current page's placement for
        // the new size.
        SizeChanged += (_, _) =>
        {
            UpdateGate();
            if (entry == EntryPhase.Shell && !entering && !accountOpen && !accountMoving && pages.TryGetValue(current, out var resized) &&
                resized.Page.Stage is { } place) MoveStage(place, true);
        };
        startupTick.Tick += async (_, _) =>
        {
            if (!controller.Closed) await controller.RefreshStartupStatusAsync();
        };
        // Even after the controller closes, the bar and gate keep refreshing.
        tick.Tick += async (_, _) =>
        {
            if (!controller.Closed)
                await controller.TickAsync();
            Bar.Refresh(); UpdateGate();
        };
        Closed += ShellClosed;
    }

    void ReleaseWindowResources()
    {
        tick.Stop();
        startupTick.Stop();
        tray?.Dispose();
        idleSleep.Dispose();
    }

    /// <summary>
    /// Closing this window ends the application.
    /// </summary>
    void ShellClosed(object? sender, System.EventArgs e)
    {
        ReleaseWindowResources();
        Application.Current.Shutdown();
    }

    public ShellController Controller => controller;
    public Window Window => this;
    public bool LiveAvailable { get; }
    internal string CurrentPage => current;

    /// <summary>
    /// Subscribes the window to the new controller's change, notice and denial events before
    /// returning it.
    /// </summary>
    ShellController CreateController(IShellEnvironment environment)
    {
        var next = new ShellController(environment, ui, App.PresentationOf(environment), App.AssistantOf(environment));
        CatalogImage.SetPresentation(this, next.Presentation);
        next.Changed += QueueRefresh;
        next.Noticed += OnNotice;
        next.Denied += OnDenied;
        return next;
    }

    /// <summary>
    /// Only nav buttons with a string Tag navigate, and not while Navigate itself is setting the
    /// check.
    /// </summary>
    void NavChecked(object sender, RoutedEventArgs e)
    {
        if (!navigating && sender is RadioButton nav && nav.Tag is string page) Navigate(page);
    }

    /// <summary>
    /// Opening the drawer counts as reading every notice.
    /// </summary>
    void BellClick(object sender, RoutedEventArgs e)
    {
        Drawer.Show(StandingConditions(), controller.Notices);
        controller.MarkNoticesRead();
    }

    void MinimizeClick(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    void MaximizeClick(object sender, RoutedEventArgs e)
        => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    void CloseClick(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// trayRestoreState is remembered only while visible and not minimized, so a restore returns to
    /// normal or maximized. The stage is suspended when hidden, minimized, or inactive after the
    /// splash, and pending input flights are cleared then.
    /// </summary>
    void ApplyWindowState()
    {
        if (IsVisible && WindowState != WindowState.Minimized) trayRestoreState = WindowState;
        Root.Margin = WindowState == WindowState.Maximized ? new Thickness(7) : new Thickness(0);
        Outline.Visibility = WindowState == WindowState.Maximized ? Visibility.Collapsed : Visibility.Visible;
        MaximizeIcon.Kind = WindowState == WindowState.Maximized ? "restore" : "maximize";
        Stage.Suspended = !IsVisible || WindowState == WindowState.Minimized || deterministic ||
                          (!IsActive && entry != EntryPhase.Splash);
        if (Stage.Suspended) InputFlights.Clear();
    }

    /// <summary>
    /// Every close is cancelled until allowClose is set; while an exit is running, further requests
    /// are dropped.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (allowClose) { base.OnClosing(e); return; }
        e.Cancel = true;
        base.OnClosing(e);
        if (closeInFlight) return;
        // Close() and the native close button both begin as re-entrant WM_CLOSE.  Defer ownership
        // transfer and cleanup until this cancelled close transaction has returned.
        Dispatcher.BeginInvoke(new System.Action(() =>
        {
            if (allowClose || closeInFlight) return;
            // With no tray, or when the preference is off, closing means a full exit; otherwise
            // the window hides to the tray.
            if (tray is null || !controller.Preferences.MinimizeToTrayOnClose) { _ = ExitFromTrayAsync(); return; }
            HideToTray();
        }));
    }

    /// <summary>
    /// If the tray fails, tray stays null, so later closes exit the program instead of hiding.
    /// </summary>
    void InitializeTray()
    {
        try
        {
            tray = new TrayMenu(this, () => controller.GetTrayState(), RestoreFromTray, ExitFromTrayAsync);
        }
        catch (System.Exception ex)
        {
            System.Console.Error.WriteLine(ex);
            Toast(new MessageText(NoticeTone.Attention, "系统托盘未能创建",
                "窗口将保持可见；此时关闭窗口会按原流程退出程序。"));
        }
    }

    void HideToTray()
    {
        if (tray is null)
        {
            Toast(new MessageText(NoticeTone.Attention, "系统托盘不可用",
                "窗口仍保持打开；可重试退出程序。"));
            return;
        }
        tray.CloseMenu();
        // Remembers the current state so RestoreFromTray can bring it back.
        if (WindowState != WindowState.Minimized) trayRestoreState = WindowState;
        Hide();
        ApplyWindowState();
    }

    void RestoreFromTray()
    {
        tray?.CloseMenu();
        if (allowClose) return;
        WindowActivation.BringToFront(this, trayRestoreState);
        ApplyWindowState();
    }

    /// <summary>
    /// closeInFlight is reset in finally, so a declined confirmation or a failed stop allows
    /// another try.
    /// </summary>
    async Task ExitFromTrayAsync()
    {
        if (allowClose || closeInFlight) return;
        closeInFlight = true;
        try { RestoreFromTray(); await CloseAfterCleanupAsync(); }
        finally { closeInFlight = false; }
    }

    /// <summary>
    /// Steps run in order: confirm if a session is running, refuse while an account request is
    /// pending, stop everything, and on failure offer to leave without a full stop. Returning
    /// without setting allowClose keeps the window open.
    /// </summary>
    async Task CloseAfterCleanupAsync()
    {
        var s = controller.GetSession();
        // Confirmation is asked only while the session is in one of these phases and the
        // preference asks for it.
        if (s.Phase is SessionPhase.Preparing or SessionPhase.Active or SessionPhase.StartingTunnel or SessionPhase.AwaitingSession &&
            controller.Preferences.ConfirmCloseWhileActive &&
            !await ConfirmAsync("正在加速，要停止并退出吗？", "", "停止并退出", "继续使用", false))
            return;
        if (controller.GetAccount().Busy)
        {
            Toast(new MessageText(NoticeTone.Info, "账号请求还在等待", "请等它结束后再关闭。"));
            return;
        }
        // Once allowClose is set, Close goes back through OnClosing, which now lets the close
        // proceed.
        if (await controller.StopAllAsync()) { allowClose = true; Close(); return; }
        if (controller.Busy || controller.GetAccount().Busy)
        {
            Toast(new MessageText(NoticeTone.Info, "正在结束当前操作", "请等它结束后再关闭。"));
            return;
        }
        // A driverless residual must not be hidden behind a fire-and-forget continuation.  The user
        // must explicitly choose to leave the process running or remain and retry.
        if (await ConfirmAsync("加速没有完全停止", "可以关闭窗口，或留在这里重试。", "关闭窗口", "留在这里", true))
        {
            // The process is abandoned only after the user confirms.
            await controller.AbandonAsync();
            allowClose = true;
            Close();
        }
    }

    /// <summary>
    /// Escape closes the drawer first, then the account card, and does nothing while a dialog or
    /// the denial layer is up.
    /// </summary>
    protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        if (e.Key != System.Windows.Input.Key.Escape || Dialogs.IsOpen || FaultDialogs.IsOpen || DenialLayer.Running) return;
        if (Drawer.Visibility == Visibility.Visible) { Drawer.Close(); e.Handled = true; }
        else if (accountOpen) { _ = CloseAccountAsync(); e.Handled = true; }
    }

    // probes reach each behaviour through one named call instead of chasing control trees
    public void OpenNotices() => BellClick(this, new RoutedEventArgs());
}
