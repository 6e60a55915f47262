/*
 * Uses WMI to detect a Lenovo or Dell/Alienware power-mode interface, report its current and
 * performance modes, and switch modes. Each public call opens a new IOemWmi, probes the device
 * again and disposes the connection, so no state carries over between calls. Read and Write go
 * ahead only when the new probe's target and current raw value still match what the caller
 * recorded. Write then confirms the switch by reading the mode back.
 */
using System.Globalization;

namespace DorroTia.Client.Product.GameAssistant;

internal sealed record OemMachine(string Manufacturer, string Model, string Bios);

internal sealed class OemPowerModes(Func<IOemWmi> open) : IAssistantOemPower
{
    private static readonly Dictionary<int, string> LenovoModes = new() { [1] = "静音", [2] = "平衡", [3] = "性能" };
    /// <summary>
    /// Codes 150–153 and 160–165 form two numbering groups, and ProbeDevice refuses a device that
    /// reports codes from both.
    /// </summary>
    private static readonly Dictionary<int, string> DellModes = new()
    {
        [150] = "静音", [151] = "平衡", [152] = "平衡性能", [153] = "性能",
        [160] = "平衡", [161] = "平衡性能", [162] = "凉爽", [163] = "静音", [164] = "性能", [165] = "低功耗",
    };
    private const string Lenovo = "LENOVO_GAMEZONE_DATA";
    private const string Dell = "AWCCWmiMethodFunction";

    public AssistantOemPowerState Inspect() { using var wmi = open(); return ProbeDevice(wmi).State; }
    public AssistantValue Read(string target)
    {
        using var wmi = open();
        var probe = ProbeDevice(wmi);
        // Throws instead of returning a stale value when the target has changed or the mode is no
        // longer restorable.
        return probe.State.Target == target && probe.State.CanRestore && probe.State.Current is { } current ? current : throw new NotSupportedException("厂商模式或设备状态已变化，无法准确恢复。");
    }

    public void Write(string target, AssistantValue expected, AssistantValue value)
    {
        using var wmi = open();
        var probe = ProbeDevice(wmi);
        // Every check runs before any WMI write, so AssistantWriteNotStartedException means the
        // device was left untouched. NumberStyles.None rejects signs and whitespace, so "+3"
        // fails.
        if (probe.State.Target != target || !probe.State.CanRestore || probe.State.Current?.RawValue != expected.RawValue || !int.TryParse(value.RawValue, NumberStyles.None, CultureInfo.InvariantCulture, out var raw) || !probe.Supported.Contains(raw))
            throw new AssistantWriteNotStartedException("厂商模式已变化或不支持此标准预设。");
        // On Dell, the mode goes in the upper byte with operation 1 in the low byte, so raw 164
        // gives 1 | 41984 = 41985.
        var hr = probe.DellLayout ? wmi.Call(probe.Class, probe.Set, "argr", "arg2", checked((uint)(1 | raw << 8))) : wmi.Call(probe.Class, probe.Set, "Data", "Data", checked((uint)raw));
        // Only the Dell result code is checked; Lenovo's return value is ignored, and success
        // there depends on the read-back below.
        if (probe.DellLayout && hr != 0) throw new IOException("厂商未确认切换，保留恢复记录。");
        if (Current(wmi, probe.Class, probe.Get, probe.DellLayout) != raw) throw new IOException("厂商模式读回不一致，保留恢复记录。");
    }

    private static Probe ProbeDevice(IOemWmi wmi)
    {
        var machine = wmi.Machine();
        // The target includes the escaped model and BIOS, so a record taken on another model or
        // BIOS no longer matches in Read or Write.
        string Scope(string provider) => provider + "/" + Uri.EscapeDataString(machine.Model) + "/" + Uri.EscapeDataString(machine.Bios);
        if (machine.Manufacturer.Contains("LENOVO", StringComparison.OrdinalIgnoreCase))
        {
            var target = Scope("Lenovo");
            if (!wmi.HasMethod(Lenovo, "IsSupportSmartFan") || !wmi.HasMethod(Lenovo, "GetSmartFanMode") || wmi.Call(Lenovo, "IsSupportSmartFan", "Data", null, 0) != 1)
                return Unavailable("Lenovo", target, "未确认厂商模式接口。");
            var raw = wmi.Call(Lenovo, "GetSmartFanMode", "Data", null, 0);
            var known = LenovoModes.ContainsKey(raw);
            bool? fit = null;
            // If the method is missing, a call fails with an exception accepted by Failure, or the
            // result is neither 0 nor 1, fit stays null.
            if (wmi.HasMethod(Lenovo, "IsACFitForOC")) try { fit = wmi.Call(Lenovo, "IsACFitForOC", "Data", null, 0) switch { 0 => false, 1 => true, _ => null }; } catch (Exception ex) when (Failure(ex)) { }
            // The Lenovo performance value is always mode 3. Restore is offered only when the
            // current mode is known and SetSmartFanMode exists.
            return new Probe(new AssistantOemPowerState("Lenovo", target, known ? Value(raw, LenovoModes) : null, known ? Value(3, LenovoModes) : null, known && wmi.HasMethod(Lenovo, "SetSmartFanMode"), fit, known ? "厂商模式：" + LenovoModes[raw] : "自定义或未知档位，未提供自动切换。"), Lenovo, "GetSmartFanMode", "SetSmartFanMode", false, LenovoModes.Keys.ToHashSet());
        }
        if (machine.Manufacturer.Contains("Dell", StringComparison.OrdinalIgnoreCase) || machine.Manufacturer.Contains("Alienware", StringComparison.OrdinalIgnoreCase))
        {
            // When the classic method pair is missing, the V2 pair is assumed, and the target
            // suffix keeps the two layouts apart.
            var classic = wmi.HasMethod(Dell, "Thermal_Information") && wmi.HasMethod(Dell, "Thermal_Control");
            var get = classic ? "Thermal_Information" : "SetThermalControl2";
            var set = classic ? "Thermal_Control" : "TccControl";
            var target = Scope("Dell") + (classic ? "/Classic" : "/V2");
            if (!wmi.HasMethod(Dell, get) || !wmi.HasMethod(Dell, set))
                return Unavailable("Dell", target, "未确认 AWCC 模式接口。");
            var supported = new HashSet<int>();
            var complete = false;
            // Lists modes by putting the selector in the upper byte with operation 3, so selector
            // 2 sends 515. A result of 0 or less ends the list; 256 replies without one leave it
            // incomplete.
            for (var selector = 0; selector < 256; selector++)
            {
                var raw = wmi.Call(Dell, get, "argr", "arg2", unchecked((uint)(3 | selector << 8)));
                if (raw <= 0) { complete = true; break; }
                if (DellModes.ContainsKey(raw)) supported.Add(raw);
            }
            var current = Current(wmi, Dell, get, true);
            // Game Shift counts as off when the method is absent or returns 0.
            var gameShift = !wmi.HasMethod(Dell, "GameShiftStatus") || wmi.Call(Dell, "GameShiftStatus", "argr", "arg2", 2) == 0;
            // Ready requires a complete list from a single numbering group, Game Shift off, and
            // the current mode in that list.
            var ready = complete && !(supported.Any(x => x < 160) && supported.Any(x => x >= 160)) && gameShift && supported.Contains(current);
            // 164 is preferred over 153; -1 means no performance preset, so Performance stays
            // null.
            var performance = supported.Contains(164) ? 164 : supported.Contains(153) ? 153 : -1;
            return new Probe(new AssistantOemPowerState("Dell", target, DellModes.ContainsKey(current) ? Value(current, DellModes) : null, ready && performance >= 0 ? Value(performance, DellModes) : null, ready, null, ready ? "厂商模式：" + DellModes[current] : "档位、Game Shift 或可恢复状态未确认。"), Dell, get, set, true, supported);
        }
        return Unavailable("Unknown", "", "此厂商尚无已支持的模式适配器。");
    }

    /// <summary>
    /// CanRestore false and an empty supported set make Read and Write reject this device.
    /// </summary>
    private static Probe Unavailable(string provider, string target, string detail) => new(new AssistantOemPowerState(provider, target, null, null, false, null, detail), "", "", "", false, new HashSet<int>());
    /// <summary>
    /// Dell asks for the current mode with argument 11; Lenovo passes 0.
    /// </summary>
    private static int Current(IOemWmi wmi, string cls, string method, bool dell) => dell ? wmi.Call(cls, method, "argr", "arg2", 11) : wmi.Call(cls, method, "Data", null, 0);
    private static AssistantValue Value(int raw, IReadOnlyDictionary<int, string> modes) => new(raw.ToString(CultureInfo.InvariantCulture), modes[raw]);
    /// <summary>
    /// Exception types that are swallowed when an optional query fails.
    /// </summary>
    internal static bool Failure(Exception ex) => ex is IOException or UnauthorizedAccessException or NotSupportedException or System.Runtime.InteropServices.COMException or System.ComponentModel.Win32Exception or InvalidOperationException or ArgumentException;
    private sealed record Probe(AssistantOemPowerState State, string Class, string Get, string Set, bool DellLayout, IReadOnlySet<int> Supported);
}
