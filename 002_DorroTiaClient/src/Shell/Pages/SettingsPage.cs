/*
 * Builds the settings screen entirely in code, rebuilding it from the controller's state on each
 * Refresh. A rebuild only happens when a signature string of every tracked value differs from the
 * previous one. Event handlers clear that signature so the next Refresh rebuilds the controls.
 * Diagnostic records are read only on request, through loading and read flags that feed into the
 * signature. Section, Row and BuildDiagnostics all append to the shared body panel, so the order
 * of their calls is the order of rows on screen.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using DorroTia.Client.Core;
using DorroTia.Client.Visual;

namespace DorroTia.Client.Shell.Pages;

/// <summary>客户端设置、诊断、兼容模式和本地记录。</summary>
public sealed class SettingsPage : ShellPage
{
    /// <summary>
    /// The single container for all page content; Refresh clears and refills it on each rebuild.
    /// </summary>
    readonly StackPanel body = new()
    {
        Margin = new Thickness(28, 24, 40, 40),
        MaxWidth = 860,
        HorizontalAlignment = HorizontalAlignment.Left
    };
    /// <summary>
    /// A null value is ambiguous by itself: it means either never read or a failed read, and
    /// diagnosticsRead tells the two apart.
    /// </summary>
    IReadOnlyList<DorroTia.Client.Contracts.DiagnosticEvent>? diagnostics;
    bool diagnosticsRead;
    bool diagnosticsLoading;
    bool diagnosticsOpen;
    /// <summary>
    /// The joined state from the last rebuild. The join always contains '#' separators, so an empty
    /// value never matches and forces a rebuild.
    /// </summary>
    string signature = "";

    /// <summary>创建设置页。</summary>
    public SettingsPage()
    {
        Background = Palette.Paper;
        Content = new ScrollViewer { Content = body };
    }

    /// <summary>设置页属于“我的游戏”作用域。</summary>
    public override bool Shows(string scope) => scope == "library";

    /// <summary>进入设置时重新读取本机启动状态。</summary>
    public override void Shown(string argument)
    {
        // Clearing the signature makes the next Refresh rebuild even if no tracked value changed
        // while the page was hidden.
        signature = "";
        Controller.ReadClientStartup();
    }

    /// <summary>挂载后读取启动状态，并清空上次读取的诊断记录。</summary>
    public override void Attach(IShellHost host)
    {
        base.Attach(host);
        Controller.ReadClientStartup();
        // Forces the route preference to LastUsed on every attach, and writes only when the stored
        // value differs.
        if (Controller.Preferences.RoutePreference != RoutePreferences.LastUsed)
            Controller.UpdatePreferences(current => current with { RoutePreference = RoutePreferences.LastUsed });
        // Drops records read before this attach, so the diagnostics area starts again from the
        // "读取记录" button.
        diagnostics = null;
        diagnosticsRead = false;
        signature = "";
    }

    /// <summary>仅在偏好、会话、服务或兼容模式变化时重建控件树。</summary>
    public override void Refresh()
    {
        UiPreferences preferences = Controller.Preferences;
        SessionSnapshot session = Controller.GetSession();
        ServiceSnapshot service = Controller.Service;
        // Every value the control tree depends on is joined here. For example, flipping
        // ReduceMotion alone changes the string and triggers a rebuild, and diagnostics?.Count
        // becomes an empty segment before any read. Readiness is checked for the same empty manual
        // target that the start button uses.
        string next = string.Join("#", preferences.KeepPerformanceRecordsForever, preferences.PreventIdleSleep, preferences.ReduceMotion,
            preferences.MinimizeToTrayOnClose, preferences.ConfirmCloseWhileActive, preferences.RoutePreference,
            Controller.StartClientWithWindows, Controller.ClientStartupMessage, Controller.CanConfigureClientStartup,
            Controller.AdmittedAccessMode, Controller.AccessAdmissionState,
            service.Checked, service.Reachable, service.Version, diagnosticsRead, diagnosticsLoading, diagnosticsOpen, diagnostics?.Count,
            string.Join(",", Controller.ManualApplications), session.Phase, Controller.Busy,
            Controller.GetReadiness(new SessionTarget(TargetMode.Manual, null, null, Array.Empty<string>())).CanStart,
            Controller.SelectedRouteId, Controller.Remembered);
        // When nothing changed, the existing controls are kept untouched.
        if (next == signature) return;
        signature = next;
        body.Children.Clear();
        body.Children.Add(Heading("设置"));

        Section("常规");
        // StartClientWithWindows is compared with true, so an unknown (null) state shows as off.
        CheckBox startup = Switch(Controller.StartClientWithWindows == true,
            value => Controller.SetClientStartup(value));
        startup.IsEnabled = Controller.CanConfigureClientStartup;
        // A controller-provided startup message replaces the default description.
        Row("开机自启", Controller.ClientStartupMessage ?? "登录 Windows 后启动客户端，不会自动开始加速。", startup);
        Row("常态阻止 Windows 空闲睡眠", "加速时自动阻止；开启后，未加速时也保持唤醒，直到退出客户端。",
            Switch(preferences.PreventIdleSleep, value => Controller.UpdatePreferences(current => current with { PreventIdleSleep = value })));
        Row("减少动效", "", Switch(preferences.ReduceMotion, value => Controller.UpdatePreferences(current => current with { ReduceMotion = value })));
        Row("关闭时最小化到托盘", "开启后，关闭窗口仍在后台运行；关闭后，关闭窗口会停止加速并退出客户端。",
            Switch(preferences.MinimizeToTrayOnClose, value => Controller.UpdatePreferences(current => current with { MinimizeToTrayOnClose = value })));
        Row("加速中退出程序时先询问", "",
            Switch(preferences.ConfirmCloseWhileActive, value => Controller.UpdatePreferences(current => current with { ConfirmCloseWhileActive = value })));
        Row("永久保存性能记录", "关闭时，每次启动启动器会在后台静默清理 30 天前的性能记录。开启后不按时间清理。",
            Switch(preferences.KeepPerformanceRecordsForever, value => Controller.UpdatePreferences(current => current with { KeepPerformanceRecordsForever = value })));

        Button clearHistory = Action("清除", "B.Ghost");
        clearHistory.Click += async (_, _) =>
        {
            // The history is cleared only when the user confirms the dialog.
            if (await Host.ConfirmAsync("清除最近使用记录？", "“我的游戏”不受影响。", "清除", "取消")) Controller.ClearRecentHistory();
        };
        Row("最近使用记录", "", clearHistory);

        Button clearMtu = Action("清除", "B.Ghost");
        // The MTU cache can't be cleared while the controller is busy or the session phase holds a
        // session.
        clearMtu.IsEnabled = !Controller.Busy && !SessionPhases.HoldsSession(session.Phase);
        clearMtu.Click += async (_, _) => await Controller.ClearMtuCacheAsync();
        Row("MTU 缓存", "下次加速时重新测量。", clearMtu);

        RememberedSignIn? remembered = Controller.Remembered;
        Button forgetSignIn = Action("清除", "B.Ghost");
        // Enabled only when a sign-in is saved and the controller isn't busy.
        forgetSignIn.IsEnabled = remembered != null && !Controller.Busy;
        forgetSignIn.Click += (_, _) => Controller.UpdateRemembered(false, false);
        // The detail is built from parts, for example an email plus "，已保存密码" plus "，自动登录" when
        // both flags are set.
        Row("保存的登录", remembered == null ? "没有保存。"
            : remembered.Email + (remembered.HasPassword ? "，已保存密码" : "") + (remembered.AutoLogin ? "，自动登录" : ""), forgetSignIn);

        Section("兼容模式", "按程序文件名加速，用于目录里没有的程序。");
        // Shared by every remove button and the add button, so the list is frozen during a held
        // session or a busy operation.
        bool editable = !Controller.Busy && !SessionPhases.HoldsSession(session.Phase);
        var manualBody = new StackPanel();
        foreach (string application in Controller.ManualApplications)
        {
            var row = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 6) };
            Button remove = Action("移除", "B.Quiet").Docked(Dock.Right);
            remove.IsEnabled = editable;
            // A C# foreach gives each iteration its own variable, so each remove button targets
            // its own entry.
            remove.Click += (_, _) => Controller.RemoveManualApplication(application);
            row.Children.Add(remove);
            row.Children.Add(Ui.Text(application, "T.Mono", Palette.Ink, 12).With(block => block.VerticalAlignment = VerticalAlignment.Center));
            manualBody.Children.Add(row);
        }
        // A placeholder stands in for the list when no programs have been added.
        if (Controller.ManualApplications.Count == 0)
            manualBody.Children.Add(Ui.Text("还没有程序。", "T.Small", Palette.InkFaint, 12));
        body.Children.Add(manualBody);

        var buttons = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        Button add = Action("添加程序", "B.Ghost", "plus");
        add.IsEnabled = editable;
        add.Margin = new Thickness(0, 0, 8, 8);
        add.Click += async (_, _) => await AddManualAsync();
        buttons.Children.Add(add);
        var manualTarget = new SessionTarget(TargetMode.Manual, null, null, Array.Empty<string>());
        Button start = Action("开始加速", "B.Ghost", "play");
        start.IsEnabled = Controller.GetReadiness(manualTarget).CanStart;
        start.Margin = new Thickness(0, 0, 8, 8);
        start.Click += async (_, _) => await Controller.StartAsync(manualTarget);
        buttons.Children.Add(start);
        body.Children.Add(buttons);
        // BUSY and MANUAL_EMPTY are dropped, and the remaining codes are translated by
        // Messages.Blocker. For example, blockers ["BUSY", "X"] show only X. The line is hidden
        // while a session is held.
        string[] blockers = Controller.GetReadiness(manualTarget).Blockers
            .Where(code => code is not ("BUSY" or "MANUAL_EMPTY")).ToArray();
        if (blockers.Length > 0 && !SessionPhases.HoldsSession(session.Phase))
            body.Children.Add(Ui.Text("还不能开始：" + string.Join("；", blockers.Select(Messages.Blocker)),
                "T.Small", Palette.InkFaint, 11.5, new Thickness(0, 2, 0, 0), wrap: true));

        Section("诊断");
        Button diagnosticsToggle = Action(diagnosticsOpen ? "收起" : "显示", "B.Quiet", "chevron");
        diagnosticsToggle.HorizontalAlignment = HorizontalAlignment.Left;
        diagnosticsToggle.Margin = new Thickness(-10, -8, 0, 0);
        diagnosticsToggle.Click += (_, _) =>
        {
            // Flips the panel and rebuilds at once, not waiting for the next external Refresh.
            diagnosticsOpen = !diagnosticsOpen;
            signature = "";
            Refresh();
        };
        body.Children.Add(diagnosticsToggle);
        if (diagnosticsOpen) BuildDiagnostics(service);

        Section("关于");
        var about = new StackPanel { Orientation = Orientation.Horizontal };
        about.Children.Add(new Border
        {
            Width = 56,
            Height = 56,
            Background = Palette.Plate,
            Child = new BrandMark { Tone = MarkTone.OnDark, Margin = new Thickness(6) }
        });
        var aboutText = new StackPanel { Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        aboutText.Children.Add(Ui.Text("lorlarix", "T.Heading", null, 18));
        // Shows three version parts, such as 1.2.3, or "未知" when the assembly has no version.
        string version = "版本 " + (Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "未知");
        aboutText.Children.Add(new TextBlock
        {
            Text = version,
            FontFamily = DorroTia.Client.Visual.Type.Mono,
            FontSize = 11.5,
            Margin = new Thickness(0, 6, 0, 0)
        });
        about.Children.Add(aboutText);
        body.Children.Add(about);
    }

    /// <summary>
    /// Runs in the middle of Refresh, so its controls land between the diagnostics toggle and the
    /// About section. It adds the service facts and the read button, then a failure notice, an
    /// empty note or the record list.
    /// </summary>
    void BuildDiagnostics(ServiceSnapshot service)
    {
        var status = new StackPanel { Margin = new Thickness(0, 8, 0, 12) };
        var localService = new FactRow("本机服务", false);
        localService.Set(!service.Checked ? "尚未检查" : service.Reachable ? "有响应" : "没有响应");
        var serviceVersion = new FactRow("服务版本", false);
        serviceVersion.Set(service.Version);
        var networking = new FactRow("受管网络", false);
        // Networking support is shown only when the service is reachable; otherwise the fact gets
        // null.
        networking.Set(!service.Reachable ? null : service.ManagedNetworkingSupported ? "支持" : "不支持");
        var state = new FactRow("服务状态", false);
        state.Set(service.State);
        foreach (FactRow fact in new[] { localService, serviceVersion, networking, state })
            status.Children.Add(fact);
        body.Children.Add(status);

        // The label follows the state: loading, already read (re-read), or not yet read.
        Button read = Action(diagnosticsLoading ? "读取中…" : diagnosticsRead ? "重新读取" : "读取记录",
            "B.Ghost", "list");
        read.HorizontalAlignment = HorizontalAlignment.Left;
        read.IsEnabled = !diagnosticsLoading;
        read.Click += async (_, _) => await ReadDiagnosticsAsync();
        body.Children.Add(read);
        // Before the first read, only the status facts and the button are shown.
        if (!diagnosticsRead) return;
        // After a read, null means the controller returned no list, which is shown as a failure.
        if (diagnostics == null)
        {
            body.Children.Add(Ui.Message(NoticeTone.Attention, "读取失败", "本机服务没有响应。")
                .With(block => block.Margin = new Thickness(0, 12, 0, 0)));
            return;
        }
        if (diagnostics.Count == 0)
        {
            body.Children.Add(Ui.Text("没有记录。", "T.Body", null, 12.5, new Thickness(0, 12, 0, 0)));
            return;
        }
        var records = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
        foreach (DorroTia.Client.Contracts.DiagnosticEvent evidence in diagnostics)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            // UTC timestamps are converted to local time and formatted with the invariant culture,
            // so the digits and offset don't depend on regional settings.
            row.Children.Add(Ui.Text(evidence.AtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss zzz",
                System.Globalization.CultureInfo.InvariantCulture), "T.Mono", Palette.InkFaint, 11, new Thickness(0, 0, 12, 0)));
            row.Children.Add(Ui.Text(evidence.Message, "T.Mono", Palette.InkSoft, 11.5, wrap: true).In(1, 0, 1, 1));
            records.Children.Add(row);
        }
        body.Children.Add(records);
    }

    async Task ReadDiagnosticsAsync()
    {
        // Re-entry is ignored while a read is in flight.
        if (diagnosticsLoading) return;
        diagnosticsLoading = true;
        // Loading is part of the signature, so this Refresh shows "读取中…" on a disabled button.
        Refresh();
        // The controller is captured so that a result arriving after the page was re-attached to a
        // different controller is discarded. The loading flag is cleared in either case.
        ShellController controller = Controller;
        IReadOnlyList<DorroTia.Client.Contracts.DiagnosticEvent>? result = await controller.ReadDiagnosticsAsync();
        diagnosticsLoading = false;
        if (!ReferenceEquals(controller, Controller)) return;
        diagnostics = result;
        diagnosticsRead = true;
        Refresh();
    }

    async Task AddManualAsync()
    {
        var dialog = new OpenFileDialog { Filter = "程序 (*.exe)|*.exe", CheckFileExists = true, Title = "选择程序" };
        // ShowDialog returns a nullable bool, and only an explicit true counts as a selection.
        string? chosen = dialog.ShowDialog(Host.Window) == true ? dialog.FileName : null;
        await Task.CompletedTask;
        if (chosen == null) return;
        // When AddManualApplication rejects the path, a toast explains that only .exe files can be
        // added and not during acceleration.
        if (!Controller.AddManualApplication(chosen))
            Host.Toast(new MessageText(NoticeTone.Attention, "没有添加", "只能添加 .exe，加速中不能修改。"));
    }

    void Section(string title, string? lead = null)
    {
        // Each section starts with a rule and a heading. When there is no lead text, a 14-unit
        // spacer keeps the gap before the first row the same.
        body.Children.Add(Ui.Rule(new Thickness(0, 30, 0, 18)));
        body.Children.Add(Ui.Text(title, "T.Heading", null, 16));
        if (lead != null) body.Children.Add(Ui.Text(lead, "T.Body", null, 12.5, new Thickness(0, 8, 0, 14)));
        else body.Children.Add(new Border { Height = 14 });
    }

    /// <summary>一行设置：左文字，右控件。</summary>
    void Row(string title, string detail, FrameworkElement control)
    {
        var row = new Grid { Margin = new Thickness(0, 0, 0, 16) };
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var text = new StackPanel { Margin = new Thickness(0, 0, 24, 0), VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Ui.Text(title, "T.Strong", null, 13.5, wrap: true));
        if (detail.Length > 0) text.Children.Add(Ui.Text(detail, "T.Body", null, 12.5, new Thickness(0, 3, 0, 0)));
        row.Children.Add(text);
        control.VerticalAlignment = VerticalAlignment.Center;
        // Switches have no content, so the row title becomes their automation name for screen
        // readers.
        if (control is CheckBox { Content: null }) AutomationProperties.SetName(control, title);
        // The control goes in the auto-width second column, and the text takes the remaining
        // width.
        row.Children.Add(control.In(1, 0));
        body.Children.Add(row);
    }

    CheckBox Switch(bool value, Action<bool> changed)
    {
        var box = new CheckBox { Style = Look("C.Switch"), IsChecked = value };
        // The signature is cleared before the change is passed on, so the next Refresh rebuilds
        // and the switch shows the controller's resulting state even if no tracked value changed.
        box.Checked += (_, _) => { signature = ""; changed(true); };
        box.Unchecked += (_, _) => { signature = ""; changed(false); };
        return box;
    }
}
