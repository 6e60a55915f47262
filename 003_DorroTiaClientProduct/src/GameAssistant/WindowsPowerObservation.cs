using System.ComponentModel;
using System.Runtime.InteropServices;

namespace DorroTia.Client.Product.GameAssistant;

/// <summary>
/// One Windows power observation: platform role, battery and supply from the power APIs, and the
/// effective power mode from the first effective-power-mode notification (sent on registration).
/// </summary>
internal sealed class WindowsPowerObservation : IAssistantPowerProbe
{
    private const uint PlatformRoleVersion2 = 2, PlatformRoleMobile = 2, PlatformRoleSlate = 8;
    private const int SystemBatteryState = 5;
    private static readonly TimeSpan ModeWait = TimeSpan.FromSeconds(1);
    private readonly IEffectivePowerNotifications notifications;

    public WindowsPowerObservation() : this(new EffectivePowerNotifications()) { }
    internal WindowsPowerObservation(IEffectivePowerNotifications notifications) => this.notifications = notifications;

    public async Task<AssistantPowerObservation> InspectAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var role = PowerDeterminePlatformRoleEx(PlatformRoleVersion2);
        if (!GetSystemPowerStatus(out var status)) throw new Win32Exception(Marshal.GetLastWin32Error());
        var result = CallNtPowerInformation(SystemBatteryState, 0, 0, out var battery, (uint)Marshal.SizeOf<BatteryState>());
        if (result != 0) throw new Win32Exception(result);
        var supply = battery.AcOnLine == 0 ? AssistantPowerSupply.NotPresent
            : battery.Discharging != 0 ? AssistantPowerSupply.DischargingOnSupply : AssistantPowerSupply.Adequate;
        int? mode = null;
        var first = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        using (notifications.Register(value => first.TrySetResult(value)))
        {
            try { mode = await first.Task.WaitAsync(ModeWait, token).ConfigureAwait(false); }
            catch (TimeoutException) { }
        }
        return new(role is PlatformRoleMobile or PlatformRoleSlate, battery.BatteryPresent != 0,
            status.SystemStatusFlag == 1, supply, mode);
    }

    [DllImport("powrprof.dll")]
    private static extern uint PowerDeterminePlatformRoleEx(uint version);
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool GetSystemPowerStatus(out SystemPowerStatus status);
    [DllImport("powrprof.dll")]
    private static extern int CallNtPowerInformation(int level, nint input, uint inputLength, out BatteryState output, uint outputLength);

    [StructLayout(LayoutKind.Sequential)]
    internal struct SystemPowerStatus
    {
        public byte AcLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
        public uint BatteryLifeTime, BatteryFullLifeTime;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BatteryState
    {
        public byte AcOnLine, BatteryPresent, Charging, Discharging, Spare1, Spare2, Spare3, Tag;
        public uint MaxCapacity, RemainingCapacity, Rate, EstimatedTime, DefaultAlert1, DefaultAlert2;
    }

    /// <summary>EFFECTIVE_POWER_MODE_V2 notifications; the callback is kept alive until unregistered.</summary>
    private sealed class EffectivePowerNotifications : IEffectivePowerNotifications
    {
        private delegate void Callback(int mode, nint context);
        [DllImport("powrprof.dll")]
        private static extern int PowerRegisterForEffectivePowerModeNotifications(uint version, Callback callback, nint context, out nint handle);
        [DllImport("powrprof.dll")]
        private static extern int PowerUnregisterFromEffectivePowerModeNotifications(nint handle);

        public IDisposable Register(Action<int> receive) => new Registration(receive);

        private sealed class Registration : IDisposable
        {
            private readonly Callback callback;
            private nint handle;
            public Registration(Action<int> receive)
            {
                callback = (mode, _) => receive(mode);
                var result = PowerRegisterForEffectivePowerModeNotifications(2, callback, 0, out handle);
                if (result != 0) throw new Win32Exception(result);
            }
            public void Dispose()
            {
                if (handle != 0) PowerUnregisterFromEffectivePowerModeNotifications(handle);
                handle = 0;
                GC.KeepAlive(callback);
            }
        }
    }
}
