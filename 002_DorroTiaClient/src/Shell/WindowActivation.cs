using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace DorroTia.Client.Shell;

/// <summary>
/// The running copy's half of the single-instance rule: the first copy waits on a named event,
/// a second copy (App refuses it by the <c>Local\DorroTia.Client</c> mutex) signals it, and the
/// first brings its window back, from the tray too.
/// </summary>
public static class WindowActivation
{
    private const string EventName = @"Local\DorroTia.Client.Activate";
    private static EventWaitHandle? signal;
    private static RegisteredWaitHandle? registration;

    /// <summary>Runs onActivateRequest on the window's thread each time another copy starts.</summary>
    public static void Attach(Window window, Action onActivateRequest)
    {
        try
        {
            signal = new EventWaitHandle(false, EventResetMode.AutoReset, EventName);
            registration = ThreadPool.RegisterWaitForSingleObject(signal,
                (_, _) => window.Dispatcher.InvokeAsync(onActivateRequest), null, Timeout.Infinite, executeOnlyOnce: false);
            window.Closed += (_, _) => { registration?.Unregister(null); signal?.Dispose(); };
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or WaitHandleCannotBeOpenedException or PlatformNotSupportedException)
        {
            // Without the event a second copy still exits; it just cannot bring this one forward.
            Console.Error.WriteLine(exception);
        }
    }

    /// <summary>Asks the running copy to show its window, and lets it take the foreground.</summary>
    public static void OpenExisting()
    {
        try
        {
            if (!EventWaitHandle.TryOpenExisting(EventName, out var existing)) return;
            using (existing)
            {
                AllowSetForegroundWindow(AnyProcess);
                existing.Set();
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or PlatformNotSupportedException or DllNotFoundException or EntryPointNotFoundException)
        {
            Console.Error.WriteLine(exception);
        }
    }

    /// <summary>Shows the window in the given state, in front and focused.</summary>
    public static void BringToFront(Window window, WindowState restore)
    {
        if (!window.IsVisible) window.Show();
        if (window.WindowState == WindowState.Minimized)
            window.WindowState = restore == WindowState.Minimized ? WindowState.Normal : restore;
        window.Activate();
        var handle = new WindowInteropHelper(window).Handle;
        if (handle != IntPtr.Zero) SetForegroundWindow(handle);
    }

    private const int AnyProcess = -1;

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr window);
}
