/*
 * Runs the product's setup UI in one of two modes: install, or uninstall when an uninstall root is
 * passed in. The constructor loads embedded resources and build metadata, then wires every button.
 * Install and uninstall both build a PowerShell command line and hand it to RunElevated on a
 * worker thread. RunElevated polls the script's log for progress markers until the process exits.
 * Afterwards the log is copied to the setup logs folder and scanned for result lines, and the
 * outcome goes into the status text and a dialog. _installing, _completed and _allowClose are
 * shared across the handlers and decide which buttons work and whether the window may close.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Text.Json;
using Microsoft.Win32;
using DorroTia.Client.Contracts;
using DorroTia.Setup.Core;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DorroTia.Setup.Windows;

public partial class SetupWindow : Window
{
    /// <summary>
    /// Hash read from build metadata, passed to the install script as -DeploymentSha256 next to the
    /// deployment manifest path.
    /// </summary>
    private readonly string _deploymentManifestSha256;
    /// <summary>
    /// Install record found at the current path box value, refreshed by UpdateInstallChoice;
    /// ApplyStartupChoice uses its root to recognise an existing startup shortcut as ours.
    /// </summary>
    private InstalledDorroTia? _current;
    /// <summary>
    /// Remembers whether the custom options panel was showing, so SetWorking can bring back the
    /// same view after a failed install.
    /// </summary>
    private bool _customShown;
    /// <summary>
    /// True from SetWorking(true) to SetWorking(false); it blocks re-entry into InstallAsync and
    /// UninstallAsync, keeps the install buttons disabled and cancels any close attempt.
    /// </summary>
    private bool _installing;
    /// <summary>
    /// Set only when the script exits with code 0; it changes the finish button to closing, lets
    /// the window close without confirmation and drives the final 98/100% progress steps.
    /// </summary>
    private bool _completed;
    /// <summary>
    /// Set by dialog actions just before they call Close, so OnClosing lets that close through
    /// instead of asking again.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// Disk size from build metadata in bytes, shown in UpdateSpace rounded up to whole MB.
    /// </summary>
    private long _requiredBytes;
    private bool _onlineInstall;
    /// <summary>
    /// Callback for the dialog's primary button; null means the button only hides the dialog.
    /// </summary>
    private Action? _dialogAction;
    /// <summary>
    /// Non-null puts the window in uninstall mode and is passed to the script as -VersionRoot.
    /// </summary>
    private readonly string? _uninstallRoot;
    public SetupWindow(string? uninstallRoot = null)
    {
        _uninstallRoot = uninstallRoot;
        InitializeComponent();
        // The icon is optional: without the resource the window keeps its default icon.
        using (var iconStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("DorroTia.Setup.Icon.ico"))
        {
            if (iconStream is not null)
            {
                Icon = BitmapFrame.Create(iconStream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }
        }
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("DorroTia.Setup.Mark.png");
        var mark = new BitmapImage();
        mark.BeginInit();
        // OnLoad makes the bitmap decode fully during EndInit, so the stream can be disposed when
        // the constructor returns.
        mark.CacheOption = BitmapCacheOption.OnLoad;
        mark.StreamSource = stream;
        mark.EndInit();
        _brandMark.Source = mark;
        _heroMark.Source = mark;
        // Build metadata is required; without it the constructor throws and no window is shown.
        using var buildInfoStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("DorroTia.Setup.BuildInfo.json")
            ?? throw new InvalidDataException("Build metadata resource is missing.");
        var buildInfo = JsonSerializer.Deserialize<BuildInfo>(buildInfoStream, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
        })!;
        _deploymentManifestSha256 = buildInfo.DeploymentManifestSha256!;
        Title = $"星渡安装 {buildInfo.PackageVersion}";
        _releaseVersion.Text = $"DORROTIA {buildInfo.PackageVersion}  /  WINDOWS";
        // A package built without server configuration is rejected here, before any event handler
        // is wired.
        if (!buildInfo.ServerConfigured)
        {
            throw new InvalidDataException("安装包缺少内置服务器配置。");
        }
        _requiredBytes = buildInfo.RequiredDiskBytes;
        _onlineInstall = buildInfo.OnlineInstall;
        _installPath.Text = InstalledDorroTia.LocateInstallRoot();
        // Reads any existing install at the default location so the first install attempt knows
        // about it.
        _current = ReadCurrentInstall();
        _startup.IsChecked = false;
        // Both install buttons run the same method; everything they differ in comes from the
        // controls' current state.
        _install.Click += async (_, _) => await InstallAsync();
        _installCustom.Click += async (_, _) => await InstallAsync();
        // In uninstall mode the finish button first starts the uninstall, and after a success it
        // closes the window; in install mode it only closes.
        _finish.Click += async (_, _) =>
        {
            if (_uninstallRoot is not null && !_completed)
            {
                await UninstallAsync();
            }
            else
            {
                Close();
            }
        };
        _custom.Click += (_, _) => ShowCustom(true);
        _back.Click += (_, _) => ShowCustom(false);
        _browse.Click += (_, _) => BrowseInstallPath();
        _choosePath.Click += (_, _) => BrowseInstallPath();
        _installPath.TextChanged += (_, _) => UpdateSpace();
        _agreement.Checked += (_, _) => UpdateInstallChoice();
        _agreement.Unchecked += (_, _) => UpdateInstallChoice();
        _license.Click += (_, _) => ShowLicense();
        _minimize.Click += (_, _) => WindowState = WindowState.Minimized;
        _close.Click += (_, _) => Close();
        // The action is captured and run after HideDialog, so an action that opens another dialog
        // keeps it visible.
        _dialogPrimary.Click += (_, _) => { var action = _dialogAction; HideDialog(); action?.Invoke(); };
        _dialogSecondary.Click += (_, _) => HideDialog();
        Closing += OnClosing;
        SizeChanged += (_, _) => UpdateResponsiveLayout();
        // SourceInitialized is the first point where the window handle exists, which FitToMonitor
        // needs for MonitorFromWindow.
        SourceInitialized += (_, _) => FitToMonitor();
        // Fills the space text and the install button state before the window is first shown.
        UpdateSpace();
        UpdateInstallChoice();
        // Uninstall mode hides the choice panels and reuses the working panel, with the finish
        // button as the start trigger; progress stays hidden until SetWorking(true).
        if (_uninstallRoot is not null)
        {
            Closed += (_, _) => CleanUninstallUiStage();
            Title = $"卸载星渡 {buildInfo.PackageVersion}";
            _quick.Visibility = _options.Visibility = _choices.Visibility = Visibility.Collapsed;
            _working.Visibility = _finish.Visibility = Visibility.Visible;
            _percentage.Visibility = _progress.Visibility = Visibility.Collapsed;
            _workTitle.Text = "卸载星渡";
            _status.Text = "将移除星渡程序、后台服务和快捷方式。\n个人设置、登录信息和历史报告会保留。\n\n请先从系统托盘退出星渡，再开始卸载。";
            _finish.Content = "卸载星渡";
        }
    }

    /// <summary>
    /// Starts the uninstall script from this app's own folder, without elevation, with this
    /// process's ID as -CleanupProcessId, and does not wait. The child's working directory is the
    /// temp folder rather than the app folder. If PowerShell cannot start, the Win32Exception is
    /// swallowed so closing goes on.
    /// </summary>
    private static void CleanUninstallUiStage()
    {
        // BaseDirectory ends with a separator; trimming it gives a plain folder path to combine
        // with the script name.
        var stageRoot = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        try
        {
            var arguments = new[]
            {
                "-NoProfile", "-ExecutionPolicy", "Bypass", "-File",
                Path.Combine(stageRoot, "uninstall-dorrotia.ps1"),
                "-CleanupProcessId", Environment.ProcessId.ToString(CultureInfo.InvariantCulture),
            };
            // Each argument is quoted on its own by QuoteWindowsArgument and then joined with
            // spaces into one command line.
            Process.Start(new ProcessStartInfo(
                Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"),
                string.Join(" ", arguments.Select(SetupPlanner.QuoteWindowsArgument)))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetTempPath(),
            });
        }
        catch (System.ComponentModel.Win32Exception)
        {
        }
    }

    /// <summary>
    /// Elevated uninstall of _uninstallRoot. The script log goes to uninstall.log in the app
    /// folder, is polled for progress, then copied and searched for an UNINSTALL_ERROR line. Any
    /// exception ends up in the status text, and the finally block always resets the working state.
    /// </summary>
    private async Task UninstallAsync()
    {
        // A second click while a run is active does nothing.
        if (_installing)
        {
            return;
        }
        var log = Path.Combine(AppContext.BaseDirectory, "uninstall.log");
        try
        {
            SetWorking(true);
            SetProgress(0, "等待管理员授权\n请在 Windows 提示中允许卸载");
            var arguments = new List<string>
            {
                "-NoProfile", "-ExecutionPolicy", "Bypass", "-File",
                Path.Combine(AppContext.BaseDirectory, "uninstall-dorrotia.ps1"),
                "-VersionRoot", _uninstallRoot!,
                "-InstallLogPath", log,
                "-SetupWorker",
            };
            // The startup shortcut path is passed only when the Startup folder is known;
            // StartupLink is empty otherwise.
            if (!string.IsNullOrEmpty(StartupLink))
            {
                arguments.AddRange(new[] { "-StartupLinkPath", StartupLink });
            }
            var command = string.Join(" ", arguments.Select(SetupPlanner.QuoteWindowsArgument));
            var progress = new Progress<(int Percent, string Text)>(value => SetProgress(value.Percent, value.Text));
            // The blocking wait runs on a worker thread; progress was created on the UI thread, so
            // its reports update the controls there.
            var (cancelled, exitCode) = await Task.Run(() => RunElevated(command, AppContext.BaseDirectory, log, progress));
            string? savedLog;
            // If copying the log fails, the message points at the original log path instead.
            try
            {
                savedLog = SaveLog(log);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                savedLog = log;
            }
            // Cancelling the UAC prompt is reported in normal colour, not as an error.
            if (cancelled)
            {
                SetStatus("已取消管理员授权，未卸载星渡。");
                return;
            }
            if (exitCode == 0)
            {
                _completed = true;
                SetProgress(100, "星渡程序、服务和驱动已移除。\n个人设置、登录信息和历史报告已保留。");
                return;
            }
            // Exit code 3010 gets its own message asking for a Windows restart before retrying.
            if (exitCode == 3010)
            {
                SetStatus("卸载尚未完成。请重启 Windows 后再次运行卸载；完成前请勿安装新版本。", true);
                return;
            }
            // Uses the last UNINSTALL_ERROR= line, so a log with two such lines shows the second;
            // a missing log yields null and no detail line.
            var detail = Regex.Matches(File.Exists(log) ? File.ReadAllText(log) : "", "(?m)^UNINSTALL_ERROR=(.+)$")
                .LastOrDefault()?.Groups[1].Value.Trim();
            // This one script message, matched by its English prefix, is replaced with the
            // localized tray-exit instruction.
            if (detail?.StartsWith("Exit DorroTia from the system tray", StringComparison.Ordinal) == true)
            {
                detail = "请先从系统托盘退出星渡，再点击“重试卸载”。";
            }
            SetStatus(
                $"卸载未完成（退出代码 {exitCode}）。"
                + (detail is null ? "" : "\n" + detail)
                + (savedLog is null ? "" : "\n日志：" + savedLog),
                true);
        }
        catch (Exception error)
        {
            // Unexpected failures are written to local diagnostics and shown in error colour; the
            // finally block then shows the retry button and dialog.
            LocalDiagnostics.Error("setup.uninstall", "Uninstall failed", error);
            SetStatus("卸载未完成：" + error.Message, true);
        }
        finally
        {
            SetWorking(false);
        }
    }

    /// <summary>
    /// Installs into the folder in the path box. It refuses to run over an existing install record
    /// and stages a private temp folder for the log. The script runs elevated, its result is read
    /// from the exit code and log markers, and on success the client is started. The stage folder
    /// is always removed at the end, on a worker thread.
    /// </summary>
    private async Task InstallAsync()
    {
        // Runs only when the agreement is checked and no other run is active.
        if (_installing || _agreement.IsChecked != true)
        {
            return;
        }
        string? stage = null;
        string? savedLog = null;
        try
        {
            // Refreshes _current from the path box before the existing-install check below.
            UpdateInstallChoice();
            // GetFullPath turns a relative path into an absolute one; invalid text throws into the
            // general catch before any work starts.
            var selectedRoot = Path.GetFullPath(_installPath.Text);
            // An existing install at the selected path stops the run; the dialog's button sets
            // _allowClose so the window closes without the exit confirmation.
            if (ReadCurrentInstall() is not null)
            {
                ShowDialog("请先卸载星渡", "请完成现有星渡的卸载，再运行此安装器。", "关闭", () =>
                {
                    _allowClose = true;
                    Close();
                });
                return;
            }
            SetWorking(true);
            SetProgress(0, "正在准备安装文件");
            // Names the stage with 32 hex digits of a new GUID directly under LocalAppData\Temp,
            // which is exactly the shape SafeDeleteSetupStage accepts for deletion.
            stage = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Temp",
                "DorroTiaSetup-" + Guid.NewGuid().ToString("N"));
            // The restricted ACL is applied before anything is written into the stage.
            CreatePrivateSetupStage(stage);
            // The package root is the parent of the app folder: trimming "X:\pkg\app\" gives
            // "X:\pkg\app", whose parent "X:\pkg" holds the script and the setup\deployment
            // folder.
            var packageRoot = Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar))!;
            // The log lives in the stage, where RunElevated polls it and SaveLog copies it from.
            var logPath = Path.Combine(stage, "install.log");
            var arguments = new List<string>
            {
                "-NoProfile", "-ExecutionPolicy", "Bypass", "-File",
                Path.Combine(packageRoot, "install-dorrotia.ps1"),
                "-SetupWorker",
                "-InstallLogPath", logPath,
                "-InstallationRoot", selectedRoot,
            };
            // The desktop shortcut is opt-out: the flag is added only when the box is unchecked.
            if (_desktop.IsChecked != true)
            {
                arguments.Add("-NoDesktopShortcut");
            }
            arguments.Add("-DeploymentManifest");
            arguments.Add(Path.Combine(packageRoot, "setup", "deployment", "deployment.json"));
            arguments.Add("-DeploymentSha256");
            arguments.Add(_deploymentManifestSha256);
            var commandLine = string.Join(" ", arguments.Select(SetupPlanner.QuoteWindowsArgument));
            SetProgress(35, "等待管理员授权\r\n请在 Windows 提示中允许安装");
            var installProgress = new Progress<(int Percent, string Text)>(update => SetProgress(update.Percent, update.Text));
            // Runs the blocking wait on a worker thread. Progress&lt;T&gt; was created on the UI
            // thread, so its reports update the controls there.
            var (cancelled, exitCode) = await Task.Run(() => RunElevated(commandLine, packageRoot, logPath, installProgress));
            // Holds the first log problem only; later ??= assignments keep an earlier notice.
            string? logNotice = null;
            try
            {
                savedLog = SaveLog(logPath);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                logNotice = "安装日志未保存：" + error.Message;
            }
            if (cancelled)
            {
                SetStatus("已取消管理员授权，未完成安装。");
                return;
            }
            // Success path: desktop warning, startup choice and client launch each add their own
            // line to the final status.
            if (exitCode == 0)
            {
                _completed = true;
                string? desktopWarning = null;
                try
                {
                    // The last SETUP_DESKTOP_WARNING= line, if any, becomes an extra status line.
                    desktopWarning = Regex.Matches(File.ReadAllText(logPath), "(?m)^SETUP_DESKTOP_WARNING=(.+)$")
                        .LastOrDefault()?.Groups[1].Value.Trim();
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                    logNotice ??= "安装日志未能读取：" + error.Message;
                }
                try
                {
                    // The install record is read again from the new root; if it cannot be read,
                    // the IOException lands in the catch below with the "installed but not opened"
                    // message.
                    var installed = InstalledDorroTia.Read(selectedRoot) ?? throw new IOException("安装记录未能读取。");
                    string? startupNotice = null;
                    try
                    {
                        // A failed startup-shortcut change is reported but does not stop the
                        // client from being launched.
                        ApplyStartupChoice(installed);
                    }
                    catch (Exception error)
                    {
                        startupNotice = "开机启动设置未完成：" + error.Message;
                    }
                    var client = Path.Combine(installed.Root, "client", "DorroTia.exe");
                    // The client is started through the shell with its own folder as working
                    // directory.
                    Process.Start(new ProcessStartInfo(client)
                    {
                        UseShellExecute = true,
                        WorkingDirectory = Path.GetDirectoryName(client),
                    });
                    SetStatus(
                        "星渡已安装，正在打开客户端。"
                        + (desktopWarning is null ? "" : "\r\n" + desktopWarning)
                        + (startupNotice is null ? "" : "\r\n" + startupNotice)
                        + (logNotice is null ? "" : "\r\n" + logNotice));
                }
                catch (Exception error)
                {
                    // The install counts as complete here; only the launch failed, and the message
                    // says so in error colour.
                    LocalDiagnostics.Error("setup.launch", "Installed client could not start", error);
                    SetStatus(
                        "星渡已安装，但未能自动打开客户端：\r\n" + error.Message
                        + (desktopWarning is null ? "" : "\r\n" + desktopWarning)
                        + (logNotice is null ? "" : "\r\n" + logNotice),
                        true);
                }
                return;
            }
            // Failure path: an unreadable log stays an empty string, so the SETUP_ERROR search
            // below finds nothing and no reason line is added.
            var installLog = "";
            try
            {
                installLog = File.ReadAllText(logPath);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                logNotice ??= "安装日志未能读取：" + error.Message;
            }
            var failure = Regex.Matches(installLog, "(?m)^SETUP_ERROR=(.+)$").LastOrDefault()?.Groups[1].Value.Trim();
            SetStatus(
                $"安装未完成（退出代码 {exitCode}）。"
                + (failure is null ? "" : "\r\n" + failure)
                + (savedLog is null ? "" : "\r\n日志：" + savedLog)
                + (logNotice is null ? "" : "\r\n" + logNotice),
                true);
        }
        catch (System.ComponentModel.Win32Exception error) when (SetupPlanner.IsUacCancelled(error.NativeErrorCode))
        {
            // Catches UAC cancellation raised outside RunElevated, which handles its own; nothing
            // was started, so the message is in normal colour.
            SetStatus("已取消管理员授权，未开始安装。");
        }
        catch (Exception error)
        {
            LocalDiagnostics.Error("setup.install", "Install failed", error);
            SetStatus("安装未完成：" + error.Message + (savedLog is null ? "" : "\r\n日志：" + savedLog), true);
            // If the failure came before SetWorking(true), the finally block will not show the
            // dialog, so it is shown here.
            if (!_installing)
            {
                ShowDialog("安装未完成", _status.Text, "关闭");
            }
        }
        finally
        {
            // Progress holds at 98% while the stage is deleted and reaches 100% only after the
            // deletion has run.
            if (_completed)
            {
                _progress.Value = 98;
                _percentage.Text = "98%";
            }
            if (stage is not null)
            {
                var stageToDelete = stage;
                await Task.Run(() => SafeDeleteSetupStage(stageToDelete));
            }
            if (_completed)
            {
                _progress.Value = 100;
                _percentage.Text = "100%";
            }
            // Working state is reset only if it was set, which is what shows the failure dialog or
            // the finish button.
            if (_installing)
            {
                SetWorking(false);
            }
        }
    }

    /// <summary>
    /// Empty string when Windows reports no Startup folder; File.Exists("") is false, so ownership
    /// checks then return false.
    /// </summary>
    private static string StartupLink
    {
        get
        {
            var startup = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            return string.IsNullOrEmpty(startup) ? "" : Path.Combine(startup, "DorroTia.lnk");
        }
    }

    /// <summary>
    /// Ownership means the shortcut target equals root\client\DorroTia.exe, ignoring case. With no
    /// root, no file, or a COM failure, the shortcut is treated as not ours.
    /// </summary>
    private static bool IsOwnedStartupLink(string? root)
    {
        if (root is null || !File.Exists(StartupLink))
        {
            return false;
        }
        try
        {
            // Both COM objects are released in nested finally blocks, shortcut before shell, so a
            // failed compare still frees them at once rather than at garbage collection.
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
            try
            {
                dynamic shortcut = shell.CreateShortcut(StartupLink);
                try
                {
                    return string.Equals(
                        (string)shortcut.TargetPath,
                        Path.Combine(root, "client", "DorroTia.exe"),
                        StringComparison.OrdinalIgnoreCase);
                }
                finally
                {
                    Marshal.FinalReleaseComObject(shortcut);
                }
            }
            finally
            {
                Marshal.FinalReleaseComObject(shell);
            }
        }
        catch (COMException)
        {
            return false;
        }
    }

    /// <summary>
    /// Treats the startup shortcut as ours if it points at the previous install root or the new
    /// one. Unchecked: removes only our own shortcut. Checked: refuses to replace a shortcut owned
    /// by something else, otherwise creates or overwrites it. Exceptions go back to InstallAsync as
    /// a startup notice.
    /// </summary>
    private void ApplyStartupChoice(InstalledDorroTia installed)
    {
        var owned = IsOwnedStartupLink(_current?.Root) || IsOwnedStartupLink(installed.Root);
        if (_startup.IsChecked != true)
        {
            if (owned)
            {
                File.Delete(StartupLink);
            }
            return;
        }
        if (File.Exists(StartupLink) && !owned)
        {
            throw new IOException("开机启动位置已被其他程序占用。");
        }
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
        try
        {
            dynamic shortcut = shell.CreateShortcut(StartupLink);
            try
            {
                shortcut.TargetPath = Path.Combine(installed.Root, "client", "DorroTia.exe");
                shortcut.WorkingDirectory = Path.Combine(installed.Root, "client");
                shortcut.Save();
            }
            finally
            {
                Marshal.FinalReleaseComObject(shortcut);
            }
        }
        finally
        {
            Marshal.FinalReleaseComObject(shell);
        }
    }

    /// <summary>
    /// Starts Windows PowerShell through the shell with the runas verb, so Windows shows the UAC
    /// prompt, and waits for it to exit. Shell execution cannot redirect output, so progress is
    /// read from the log file the script writes. Returns the exit code, or (true, 1223) when the
    /// prompt is cancelled; callers check Cancelled first.
    /// </summary>
    private static (bool Cancelled, int ExitCode) RunElevated(
        string arguments,
        string workingDirectory,
        string logPath,
        IProgress<(int Percent, string Text)> progress)
    {
        var startInfo = new ProcessStartInfo(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"))
        {
            Arguments = arguments,
            WorkingDirectory = workingDirectory,
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        try
        {
            using var process = Process.Start(startInfo)
                ?? throw new InvalidOperationException("Windows did not start the elevated installer.");
            // Starts at -1 so a first marker of 0 is still reported.
            var reported = -1;
            // In a do-while, continue jumps to the WaitForExit(250) condition, so every skipped
            // pass still waits 250 ms before polling again.
            do
            {
                if (!File.Exists(logPath))
                {
                    continue;
                }
                string log;
                try
                {
                    // FileShare.ReadWrite lets the log be read while the elevated script still has
                    // it open for writing.
                    using var logStream = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    using var reader = new StreamReader(logStream);
                    log = reader.ReadToEnd();
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                    continue;
                }
                // Takes the last marker of the form SETUP_PROGRESS=40|copy, giving 40 and "copy";
                // the stage name may hold only lowercase letters and hyphens.
                var match = Regex.Matches(log, @"(?m)^SETUP_PROGRESS=(\d+)\|([a-z-]+)\s*$").LastOrDefault();
                // Only rising values below 100 are reported: with reported at 40, a repeated 40 is
                // skipped and 100 is ignored, since completion is shown by the caller.
                if (match is null
                    || !int.TryParse(match.Groups[1].Value, out var percent)
                    || percent <= reported
                    || percent >= 100)
                {
                    continue;
                }
                // Maps each stage key to UI text; any unknown key shows the generic installing
                // text.
                var text = match.Groups[2].Value switch
                {
                    "package" => "正在准备安装程序",
                    "dependencies" => "正在下载并安装 Microsoft VC++ 运行库",
                    "prepare" => "正在准备安装位置",
                    "copy" => "正在复制程序文件",
                    "configure" => "正在写入服务器配置",
                    "rules" => "正在复制游戏规则",
                    "service" => "正在安装并启动服务",
                    "shortcuts" => "正在创建快捷方式",
                    "finish" => "正在完成安装",
                    "uninstall-service" => "正在移除后台服务",
                    "uninstall-driver" => "正在释放并移除网络驱动",
                    "uninstall-files" => "正在移除程序文件和快捷方式",
                    _ => "正在安装",
                };
                reported = percent;
                progress.Report((percent, text));
            }
            while (!process.WaitForExit(250));
            // ExitCode is read only after WaitForExit has returned true, when it is available.
            return (false, process.ExitCode);
        }
        catch (System.ComponentModel.Win32Exception error) when (SetupPlanner.IsUacCancelled(error.NativeErrorCode))
        {
            return (true, 1223);
        }
    }

    /// <summary>
    /// Creates the stage and replaces its ACL: inherited rules are removed and not copied, then the
    /// current user and SYSTEM get full control and Administrators get Modify. All three rules pass
    /// down to child files and folders.
    /// </summary>
    private static void CreatePrivateSetupStage(string path)
    {
        Directory.CreateDirectory(path);
        var user = WindowsIdentity.GetCurrent().User
            ?? throw new InvalidOperationException("Cannot identify the current user for temporary staging.");
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(true, false);
        security.SetOwner(user);
        var inheritance = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        security.AddAccessRule(new FileSystemAccessRule(
            user, FileSystemRights.FullControl, inheritance, PropagationFlags.None, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            FileSystemRights.Modify, inheritance, PropagationFlags.None, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            FileSystemRights.FullControl, inheritance, PropagationFlags.None, AccessControlType.Allow));
        new DirectoryInfo(path).SetAccessControl(security);
    }

    /// <summary>
    /// Copies a log into the setup logs folder and returns the copy's path, or null when the source
    /// does not exist. Files matching DorroTia-*.log last written more than 7 days ago are deleted
    /// first. The copy is named DorroTia-yyyyMMdd-HHmmss-&lt;32 hex&gt;.log in UTC; I/O exceptions
    /// go to the callers.
    /// </summary>
    private static string? SaveLog(string source)
    {
        if (!File.Exists(source))
        {
            return null;
        }
        var logsRoot = DorroTiaProductPaths.SetupLogsRoot;
        Directory.CreateDirectory(logsRoot);
        foreach (var oldLog in Directory.EnumerateFiles(logsRoot, "DorroTia-*.log"))
        {
            if (File.GetLastWriteTimeUtc(oldLog) < DateTime.UtcNow.AddDays(-7))
            {
                File.Delete(oldLog);
            }
        }
        var target = Path.Combine(
            logsRoot,
            "DorroTia-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N") + ".log");
        File.Copy(source, target, false);
        return target;
    }

    /// <summary>
    /// Deletes a stage folder only when it sits directly under LocalAppData\Temp, is named
    /// DorroTiaSetup-*, and is not a reparse point. Any failure is ignored, so the install result
    /// is never replaced by a cleanup error.
    /// </summary>
    private static void SafeDeleteSetupStage(string stage)
    {
        // The trailing separator makes the prefix test exact: a folder under "Temp2" does not
        // start with "...\Temp\".
        var tempRoot = Path.GetFullPath(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp")) + Path.DirectorySeparatorChar;
        var fullStage = Path.GetFullPath(stage);
        if (!fullStage.StartsWith(tempRoot, StringComparison.OrdinalIgnoreCase)
            || !Path.GetFileName(fullStage).StartsWith("DorroTiaSetup-", StringComparison.Ordinal)
            || !Directory.Exists(fullStage))
        {
            return;
        }
        try
        {
            // A junction or symbolic link is left alone, so the recursive delete never follows it
            // out of the temp folder.
            if ((File.GetAttributes(fullStage) & FileAttributes.ReparsePoint) != 0)
            {
                return;
            }
            Directory.Delete(fullStage, true);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Switches to a compact layout when the window is narrower than 760 or shorter than 470; at
    /// 800x460 it is compact because of the height. The dialog's maximum height tracks the window
    /// height with a floor of 120. The clip rounds the corners with radius 15 and is kept
    /// non-negative before the first layout.
    /// </summary>
    private void UpdateResponsiveLayout()
    {
        var compact = ActualWidth < 760 || ActualHeight < 470;
        _brand.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        _brandColumn.Width = new GridLength(compact ? 0 : 330);
        _compactBrand.Visibility = compact ? Visibility.Visible : Visibility.Collapsed;
        _content.Margin = new Thickness(compact ? 24 : 40, compact ? 16 : 26, compact ? 24 : 40, 24);
        _dialog.Margin = new Thickness(compact ? 12 : 24);
        _dialog.Padding = new Thickness(compact ? 16 : 28);
        _dialogTitle.FontSize = compact ? 16 : 20;
        _dialogTitle.Margin = new Thickness(0, 0, 0, compact ? 12 : 20);
        _dialog.MaxHeight = Math.Max(120, ActualHeight - (compact ? 24 : 48));
        _root.Clip = new RectangleGeometry(
            new Rect(0, 0, Math.Max(0, ActualWidth - 2), Math.Max(0, ActualHeight - 2)),
            15,
            15);
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        // Refits after the current DPI change has been processed, so the new scale is what
        // FitToMonitor reads.
        Dispatcher.BeginInvoke(new Action(FitToMonitor));
    }

    /// <summary>
    /// Fits the window to its monitor's work area, converted from device pixels to DIPs, minus a 24
    /// margin. Example: a 1366x728 work area at scale 1.5 gives maxima 886.7 and 461.3, so Width is
    /// 880 and Height 461.3, which is compact. MaxWidth has a floor of 240 and MaxHeight a floor of
    /// 220.
    /// </summary>
    private void FitToMonitor()
    {
        var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        // Flag 2 asks for the nearest monitor, so a window partly off-screen still gets one.
        var monitor = MonitorFromWindow(new WindowInteropHelper(this).Handle, 2);
        if (!GetMonitorInfo(monitor, ref info)) return;
        var dpi = VisualTreeHelper.GetDpi(this);
        MaxWidth = Math.Max(240, (info.Work.Right - info.Work.Left) / dpi.DpiScaleX - 24);
        MaxHeight = Math.Max(220, (info.Work.Bottom - info.Work.Top) / dpi.DpiScaleY - 24);
        Width = Math.Min(880, MaxWidth);
        Height = Math.Min(570, MaxHeight);
        UpdateResponsiveLayout();
    }

    private void DragTitle(object sender, MouseButtonEventArgs e)
    {
        // DragMove requires the left button to be down, hence the check.
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    /// <summary>
    /// Switches between the quick and custom panels and always hides the working panel. The custom
    /// and back buttons swap visibility with it.
    /// </summary>
    private void ShowCustom(bool show)
    {
        _customShown = show;
        _quick.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
        _options.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        _working.Visibility = Visibility.Collapsed;
        _choices.Visibility = Visibility.Visible;
        _custom.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
        _back.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        UpdateSpace();
    }

    private void BrowseInstallPath()
    {
        var dialog = new OpenFolderDialog
        {
            Title = "选择安装位置",
            InitialDirectory = Path.GetDirectoryName(_installPath.Text) ?? "",
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        // Appends a DorroTia folder unless the chosen folder already has that name. For example,
        // D:\Apps becomes D:\Apps\DorroTia, while D:\Apps\dorrotia is kept as is.
        _installPath.Text = Path.GetFileName(dialog.FolderName)
            .Equals("DorroTia", StringComparison.OrdinalIgnoreCase)
            ? dialog.FolderName
            : Path.Combine(dialog.FolderName, "DorroTia");
        UpdateInstallChoice();
    }

    /// <summary>
    /// Shows required and free space for the drive of the path box. Required space is rounded up to
    /// whole MB, so 157286400 bytes shows as 150 MB. Free space is in GB with one decimal. Any path
    /// that cannot be resolved shows the unavailable text instead. It runs on every keystroke in
    /// the path box.
    /// </summary>
    private void UpdateSpace()
    {
        string available;
        try
        {
            available = $"{new DriveInfo(Path.GetPathRoot(Path.GetFullPath(_installPath.Text))!).AvailableFreeSpace / 1_073_741_824.0:0.0} GB";
        }
        catch (Exception error) when (error is IOException or ArgumentException or UnauthorizedAccessException)
        {
            available = "不可用";
        }
        _space.Text = $"所需空间：约 {Math.Ceiling(_requiredBytes / 1_048_576.0):N0} MB  ·  剩余空间：{available}";
        if (_onlineInstall)
        {
            _space.Text += "\n运行库与游戏资源按需下载，另占空间。";
        }
        _optionSpace.Text = _space.Text;
        _pathSummary.Text = _installPath.Text;
    }

    /// <summary>
    /// Rereads the install record and enables both install buttons only when the agreement is
    /// checked and nothing is running.
    /// </summary>
    private void UpdateInstallChoice()
    {
        _current = ReadCurrentInstall();
        var canInstall = _agreement.IsChecked == true && !_installing;
        _installCustom.IsEnabled = canInstall;
        _install.IsEnabled = canInstall;
    }

    /// <summary>
    /// Reads the record at the raw path box text, not the full path InstallAsync computes.
    /// </summary>
    private InstalledDorroTia? ReadCurrentInstall() => InstalledDorroTia.Read(_installPath.Text);

    /// <summary>
    /// Error text is also written to local diagnostics and shown in the error colour; other text
    /// uses the muted colour.
    /// </summary>
    private void SetStatus(string text, bool error = false)
    {
        if (error)
        {
            LocalDiagnostics.Error("setup.operation", text, null);
        }
        _status.Text = text;
        _status.Foreground = (Brush)new BrushConverter().ConvertFromString(error ? "#A14125" : "#777A72")!;
    }

    private void SetProgress(int percent, string text)
    {
        _progress.Value = percent;
        _percentage.Text = $"{percent}%";
        SetStatus(text);
    }

    /// <summary>
    /// On start it hides the choice panels, shows progress and disables close. On stop the result
    /// decides the view: completion shows the finish button, a failed uninstall offers retry, and a
    /// failed install returns to the previous choice view. Both failure cases show the status text
    /// in a dialog.
    /// </summary>
    private void SetWorking(bool working)
    {
        _installing = working;
        _close.IsEnabled = !working;
        _install.IsEnabled = _installCustom.IsEnabled = !working && _agreement.IsChecked == true;
        if (working)
        {
            _quick.Visibility = _options.Visibility = _choices.Visibility = Visibility.Collapsed;
            _working.Visibility = Visibility.Visible;
            _workTitle.Text = _uninstallRoot is null ? "正在安装星渡" : "正在卸载星渡";
            _finish.Visibility = Visibility.Collapsed;
            _percentage.Visibility = _progress.Visibility = Visibility.Visible;
            return;
        }
        if (_completed)
        {
            _workTitle.Text = _uninstallRoot is null ? "安装完成" : "卸载完成";
            _finish.Content = "完成";
            _finish.Visibility = Visibility.Visible;
            return;
        }
        if (_uninstallRoot is not null)
        {
            _finish.Content = "重试卸载";
            _finish.Visibility = Visibility.Visible;
            ShowDialog("卸载未完成", _status.Text!, "关闭");
            return;
        }
        // Taken before ShowCustom so the dialog shows the failure text that was in the status.
        var failure = _status.Text!;
        ShowCustom(_customShown);
        ShowDialog("安装未完成", failure, "关闭");
    }

    /// <summary>
    /// Closing is always refused while a run is active. It is allowed after completion, after a
    /// confirmed exit and in uninstall mode. In any other case the close is cancelled and a
    /// confirmation dialog with a secondary cancel button is shown.
    /// </summary>
    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_installing)
        {
            e.Cancel = true;
            return;
        }
        if (_completed || _allowClose || _uninstallRoot is not null)
        {
            return;
        }
        e.Cancel = true;
        ShowDialog("退出安装", "确定退出星渡安装？", "退出", () =>
        {
            _allowClose = true;
            Close();
        }, true);
    }

    /// <summary>
    /// Fills the dialog and disables the main content behind the overlay until HideDialog. Text is
    /// scrolled to the top and focus moves to the primary button.
    /// </summary>
    private void ShowDialog(string title, string text, string primary, Action? action = null, bool secondary = false)
    {
        _dialogTitle.Text = title;
        _dialogText.Text = text;
        _dialogPrimary.Content = primary;
        _dialogAction = action;
        _dialogSecondary.Visibility = secondary ? Visibility.Visible : Visibility.Collapsed;
        _overlay.Visibility = Visibility.Visible;
        _main.IsEnabled = false;
        _dialogScroll.ScrollToTop();
        _dialogPrimary.Focus();
    }

    private void HideDialog()
    {
        _overlay.Visibility = Visibility.Collapsed;
        _main.IsEnabled = true;
    }

    private void ShowLicense()
    {
        // The agreement text comes from an embedded resource and is shown in the shared dialog.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("DorroTia.Setup.Eula.txt")!;
        using var reader = new StreamReader(stream);
        ShowDialog("星渡软件许可协议 · 待确认草案", reader.ReadToEnd(), "关闭");
    }

    /// <summary>
    /// Win32 calls used by FitToMonitor to find the monitor and its work area.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern nint MonitorFromWindow(nint window, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);

    /// <summary>
    /// Case-insensitive JSON target for the embedded build metadata read in the constructor.
    /// </summary>
    private sealed class BuildInfo
    {
        public string PackageVersion { get; set; } = "";
        public string SourceCommit { get; set; } = "";
        public long RequiredDiskBytes { get; set; }
        public bool OnlineInstall { get; set; }
        public bool ServerConfigured { get; set; }
        public string? DeploymentManifestSha256 { get; set; }
    }

    /// <summary>
    /// Win32 MONITORINFO layout; Size must be set to the struct size before GetMonitorInfo is
    /// called.
    /// </summary>
    private struct MonitorInfo
    {
        public int Size;
        public NativeRect Monitor;
        public NativeRect Work;
        public uint Flags;
    }

    /// <summary>
    /// Win32 RECT in device pixels; FitToMonitor divides its sizes by the DPI scale.
    /// </summary>
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
