using System.ComponentModel;
using System.Runtime.InteropServices;

namespace DorroTia.Client.Shell;

/// <summary>
/// Keeps Windows from sleeping on idle while asked to, through SetThreadExecutionState on the
/// interface thread that calls it. The display may still turn off. Error holds why the last
/// change did not take effect; it is null once one does.
/// </summary>
public sealed class IdleSleepPreference : IDisposable
{
    private const uint Continuous = 0x80000000, SystemRequired = 0x00000001;
    private bool? applied;

    public string? Error { get; private set; }

    public void Apply(bool keepAwake)
    {
        if (applied == keepAwake) return;
        try
        {
            if (SetThreadExecutionState(keepAwake ? Continuous | SystemRequired : Continuous) == 0)
                throw new Win32Exception(Marshal.GetLastPInvokeError());
            applied = keepAwake;
            Error = null;
        }
        catch (Exception exception) when (exception is Win32Exception or DllNotFoundException or EntryPointNotFoundException)
        {
            // Not remembered as applied, so the next refresh tries again.
            Error = keepAwake ? "未能阻止空闲睡眠" : "未能恢复空闲睡眠";
        }
    }

    public void Dispose() => Apply(false);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint SetThreadExecutionState(uint flags);
}
