/*
 * Starts the WPF client. It sets up diagnostics, the dispatcher exception handler and the
 * PasswordBox and button class handlers, and it refuses to run elevated. It then claims named
 * mutexes so only one instance runs. A later launch releases whatever it claimed, activates the
 * existing window and exits. The first launch must start and attach to the installed service
 * before the shell window is built, and exits with code 4 if that fails. The mutexes stay in held
 * until OnExit ends the process.
 */
using System;
using System.ComponentModel;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using DorroTia.Client.Contracts;
using DorroTia.Client.Core;
using DorroTia.Client.Product;
using DorroTia.Client.Product.GameAssistant;
using DorroTia.Client.Product.Services;
using DorroTia.Client.Shell;
using DorroTia.Client.Visual;
using GameActions = DorroTia.Client.Product.GameAssistant.GameAssistantActions;

namespace DorroTia.Client
{
    public partial class App : System.Windows.Application
    {
        public bool LiveUnavailable { get; private set; }

        // Retained for the whole application lifetime.
        private readonly System.Collections.Generic.List<System.Threading.Mutex> held = new();

        protected override async void OnStartup(System.Windows.StartupEventArgs e)
        {
            base.OnStartup(e);
            LocalDiagnostics.Initialize("client", System.IO.Path.Combine(DorroTiaProductPaths.UserRoot, "Diagnostics"));
            // Subscribed before the first await, so an exception on the dispatcher during startup
            // reaches OnUnhandled, which shuts down with code 3 while no shell window is loaded.
            DispatcherUnhandledException += OnUnhandled;
            // Installs class handlers for every PasswordBox and button, so it runs before any
            // window or control is created.
            Field.Register();
            var options = LaunchOptions.Parse(e.Args);

            // Only the installer needs administrator rights.
            if (new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
            {
                System.Windows.MessageBox.Show(
                    "请以普通用户权限启动星渡。只有安装程序需要管理员权限。",
                    "星渡", MessageBoxButton.OK, MessageBoxImage.Information);
                Shutdown();
                return;
            }

            // A second launch activates the existing window instead of opening another.
            var exclusive = SimulationOnly(options) && !RealMachine(options)
                ? System.Array.Empty<string>()
                : ExclusiveNames;
            var first = true;
            foreach (var name in exclusive)
            {
                // Passing true requests initial ownership, and created reports whether this call
                // made the mutex; false means another process already holds the name.
                var mutex = new System.Threading.Mutex(true, name, out var created);
                if (created)
                {
                    held.Add(mutex);
                }
                else
                {
                    // Ownership is granted only to the creator, so this handle is disposed without
                    // ReleaseMutex.
                    mutex.Dispose();
                    first = false;
                }
            }

            if (!first)
            {
                // The names this launch did create are owned by this thread, so they are released
                // before the process exits.
                foreach (var mutex in held)
                {
                    mutex.ReleaseMutex();
                    mutex.Dispose();
                }
                held.Clear();
                WindowActivation.OpenExisting();
                Shutdown();
                return;
            }

            // Ensure the installed service, then attach.
            try
            {
                // Must complete before CreateEnvironment and the window, which assume an attached
                // service.
                await InstalledServiceStartup.StartAndAttachAsync();
            }
            catch (Exception exception)
                when (exception is Win32Exception or ClientServiceUnavailableException
                    or LocalIpcProtocolException or LocalIpcRequestFailedException
                    or OperationCanceledException)
            {
                Console.Error.WriteLine(exception);
                LocalDiagnostics.Error("service.attach", "Starting and attaching to the installed service failed", exception);
                System.Windows.MessageBox.Show(
                    $"无法启动星渡后台服务：{exception.Message}\n请使用当前版本安装程序修复安装。",
                    "星渡", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(4);
                return;
            }

            var environment = CreateEnvironment(simulated: false, options);
            var window = new ShellWindow(options, environment, !LiveUnavailable && !SimulationOnly(options));
            MainWindow = window;
            await Task.CompletedTask;
            window.Show();
        }


        internal static IShellEnvironment CreateEnvironment(bool simulated, LaunchOptions options)
            => new LiveEnvironment(null!, null!, null!);

        internal static CatalogPresentation PresentationOf(IShellEnvironment environment)
            => CatalogPresentation.CreateCurrent(environment.CurrentImagesDirectory, deferArtwork: true);

        internal static GameActions AssistantOf(IShellEnvironment environment)
            => new(ShellController.AssistantRecoveryPath);

        /// <summary>Refuses a second copy.</summary>
        private static readonly string[] ExclusiveNames =
        [
            @"Local\DorroTia.Client",
        ];

        private void OnUnhandled(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            LocalDiagnostics.Error("ui.dispatch", "UI operation failed", e.Exception);
            // Marking the exception handled keeps the app alive. A loaded shell only shows the
            // exception's type name. Before the shell has loaded, the app shuts down with code 3.
            e.Handled = true;
            Console.Error.WriteLine(e.Exception);
            if (MainWindow is ShellWindow shell && MainWindow.IsLoaded)
            {
                shell.ReportUnexpected(e.Exception.GetType().Name);
            }
            else
            {
                Shutdown(3);
            }
        }

        private static bool SimulationOnly(LaunchOptions options) => false;

        private static bool RealMachine(LaunchOptions options) => true;

        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);
            // Deliberately not a normal exit; the held mutexes stay rooted until the process goes.
            GC.KeepAlive(held);
            // Forwards the same exit code, such as 3 or 4 from the paths above, as the process
            // exit code.
            Environment.Exit(e.ApplicationExitCode);
        }
    }
}
