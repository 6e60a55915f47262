using System.ComponentModel;
using System.Runtime.InteropServices;

namespace DorroTia.Client.Product.GameAssistant;

/// <summary>
/// Win32 leaf of the assistant: AC supply, the user-configured AC power mode overlay, and display
/// modes through the GDI display-settings API. A display is addressed by its device name and
/// checked against its monitor interface identity on every call, so a reconnected or swapped
/// monitor is never written. Mode writes compare the live (or saved) mode with the expected one
/// first; a live write is dynamic, a persisted write updates only the saved configuration.
/// </summary>
internal sealed class AssistantWindowsNative : IAssistantWindowsNative
{
    private const int EnumCurrentSettings = -1, EnumRegistrySettings = -2;
    private const uint AttachedToDesktop = 0x1, GetDeviceInterfaceName = 0x1;
    private const uint UpdateRegistry = 0x1, NoReset = 0x10000000;
    private const uint DisplayModeFields = 0x20 | 0x80 | 0x40000 | 0x80000 | 0x100000 | 0x200000 | 0x400000 | 0x20000000;

    public bool? ReadAcPower()
    {
        if (!WindowsPowerObservation.GetSystemPowerStatus(out var status)) throw new Win32Exception(Marshal.GetLastWin32Error());
        return status.AcLineStatus switch { 1 => true, 0 => false, _ => null };
    }

    public Guid ReadAcMode()
    {
        var result = PowerGetUserConfiguredACPowerMode(out var mode);
        if (result != 0) throw new Win32Exception((int)result);
        return mode;
    }

    public void SetAcMode(Guid value)
    {
        var result = PowerSetUserConfiguredACPowerMode(ref value);
        if (result != 0) throw new Win32Exception((int)result);
    }

    public IReadOnlyList<AssistantDisplayState> InspectDisplays(CancellationToken token)
    {
        var displays = new List<AssistantDisplayState>();
        foreach (var (device, identity) in Adapters())
        {
            token.ThrowIfCancellationRequested();
            if (identity is null || !TryRead(device, EnumCurrentSettings, out var current)) continue;
            var modes = new List<AssistantDisplayMode>();
            for (var index = 0; TryRead(device, index, out var mode); index++)
                if (!modes.Contains(mode)) modes.Add(mode);
            var persisted = TryRead(device, EnumRegistrySettings, out var saved) ? saved : null;
            displays.Add(new(device, identity, current, modes, "当前显示模式：" + current + "。", persisted));
        }
        return displays;
    }

    public AssistantDisplayMode ReadDisplayMode(AssistantDisplayTarget target, bool persisted = false)
    {
        RequireTarget(target);
        return TryRead(target.DeviceName, persisted ? EnumRegistrySettings : EnumCurrentSettings, out var mode)
            ? mode : throw new IOException("无法读取显示模式。");
    }

    public void SetDisplayMode(AssistantDisplayTarget target, AssistantDisplayMode expected,
        AssistantDisplayMode value, bool persistOnly = false)
    {
        if (ReadDisplayMode(target, persistOnly) != expected)
            throw new AssistantWriteNotStartedException("显示模式已变化；请重新检查。");
        var mode = NewDevMode();
        mode.dmFields = DisplayModeFields;
        mode.dmPelsWidth = (uint)value.Width; mode.dmPelsHeight = (uint)value.Height;
        mode.dmDisplayOrientation = (uint)value.Orientation; mode.dmBitsPerPel = (uint)value.BitsPerPixel;
        mode.dmDisplayFrequency = (uint)value.Frequency; mode.dmDisplayFlags = (uint)value.Flags;
        mode.dmDisplayFixedOutput = (uint)value.FixedOutput;
        mode.dmPositionX = value.PositionX; mode.dmPositionY = value.PositionY;
        var result = ChangeDisplaySettingsExW(target.DeviceName, ref mode, 0, persistOnly ? UpdateRegistry | NoReset : 0, 0);
        if (result != 0) throw new IOException("Windows 拒绝了显示模式切换（" + result + "）。");
    }

    /// <summary>A failed DXGI/DXCore call surfaces as a platform failure, which leaves the GPU state unknown.</summary>
    public AssistantDesktopGpuState? InspectDesktopGpu()
    {
        try
        {
            using var inventory = new GameGpuAdapterInventory(includeOutputs: true);
            return new(inventory.Inventory.Adapters, inventory.Outputs.ToArray(), inventory.Inventory.Complete);
        }
        catch (COMException exception) { throw new Win32Exception(exception.HResult, exception.Message); }
    }

    private static void RequireTarget(AssistantDisplayTarget target)
    {
        if (!Adapters().Any(a => a.Device == target.DeviceName && a.Identity == target.Identity))
            throw new InvalidOperationException("显示器连接已变化，请重新检查。");
    }

    /// <summary>Desktop-attached display adapters with the interface name of their first monitor.</summary>
    private static IEnumerable<(string Device, string? Identity)> Adapters()
    {
        for (uint index = 0; ; index++)
        {
            var adapter = NewDisplayDevice();
            if (!EnumDisplayDevicesW(null, index, ref adapter, 0)) yield break;
            if ((adapter.StateFlags & AttachedToDesktop) == 0) continue;
            var monitor = NewDisplayDevice();
            var identity = EnumDisplayDevicesW(adapter.DeviceName, 0, ref monitor, GetDeviceInterfaceName)
                && monitor.DeviceID.Length > 0 ? monitor.DeviceID : null;
            yield return (adapter.DeviceName, identity);
        }
    }

    private static bool TryRead(string device, int index, out AssistantDisplayMode mode)
    {
        var raw = NewDevMode();
        if (!EnumDisplaySettingsExW(device, index, ref raw, 0)) { mode = null!; return false; }
        mode = new((int)raw.dmPelsWidth, (int)raw.dmPelsHeight, (int)raw.dmDisplayOrientation, (int)raw.dmBitsPerPel,
            (int)raw.dmDisplayFrequency, (int)raw.dmDisplayFlags, (int)raw.dmDisplayFixedOutput, raw.dmPositionX, raw.dmPositionY);
        return true;
    }

    private static DevMode NewDevMode() => new() { dmDeviceName = "", dmFormName = "", dmSize = (ushort)Marshal.SizeOf<DevMode>() };
    private static DisplayDevice NewDisplayDevice() => new() { cb = (uint)Marshal.SizeOf<DisplayDevice>(), DeviceName = "", DeviceString = "", DeviceID = "", DeviceKey = "" };

    [DllImport("powrprof.dll")]
    private static extern uint PowerGetUserConfiguredACPowerMode(out Guid mode);
    [DllImport("powrprof.dll")]
    private static extern uint PowerSetUserConfiguredACPowerMode(ref Guid mode);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplayDevicesW(string? device, uint index, ref DisplayDevice displayDevice, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettingsExW(string device, int mode, ref DevMode devMode, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ChangeDisplaySettingsExW(string device, ref DevMode devMode, nint window, uint flags, nint parameter);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DisplayDevice
    {
        public uint cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public uint StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    /// <summary>DEVMODEW with the display fields of its union.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public ushort dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        public uint dmFields;
        public int dmPositionX, dmPositionY;
        public uint dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public ushort dmLogPixels;
        public uint dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        public uint dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
    }
}
