/*
 * Reports per-adapter GPU load, dedicated memory use, temperature and node-0 clock by joining
 * three sources. DXGI enumeration supplies the adapters and their LUIDs, a PDH query supplies
 * engine utilization and dedicated-usage instances named by LUID text, and D3DKMT handles supply
 * temperature and clock. Read drives it all: it opens the PDH query on first use, collects it on
 * each call, rebuilds the adapter list when needed, then matches counter instances to each adapter
 * through a formatted LUID id. The query, factory, device handles and sampled flag persist between
 * calls until Dispose releases them, and each value that cannot be read adds a diagnostic string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using DorroTia.Client.Contracts;

namespace DorroTia.Client.Service.GamePerformance;

internal sealed partial class MonitoringGpuTelemetry : IDisposable
{
    internal const string EngineCounter = "\\GPU Engine(*)\\Utilization Percentage";
    private const string MemoryCounter = "\\GPU Adapter Memory(*)\\Dedicated Usage";
    private const int DxgiNotFound = unchecked((int)0x887A0002);
    private const uint PdhMoreData = 0x800007D2;
    private const int PhysicalAdapterCountType = 30;
    private const int NodePerfType = 61;
    private const int AdapterPerfType = 62;

    /// <summary>
    /// PDH query handle and its two counter handles; a counter handle stays zero when its counter
    /// could not be added, and ReadCounter then yields null.
    /// </summary>
    private nint query;
    private nint engines;
    private nint memory;
    private nint factory;
    /// <summary>
    /// Set before the open is attempted, so a failed PDH open is not retried until Dispose clears
    /// it.
    /// </summary>
    private bool initialized;
    /// <summary>
    /// True once a collection has succeeded, which gates engine utilization on the next call.
    /// </summary>
    private bool sampled;

    /// <summary>
    /// Null on the first successful collection, after a failed one, or after an API failure.
    /// </summary>
    internal IReadOnlyList<MonitoringCounterValue>? EngineSamples { get; private set; }
    /// <summary>
    /// Handle is zero when D3DKMT could not open the adapter or the adapter did not report exactly
    /// one physical adapter.
    /// </summary>
    private readonly List<(AdapterDescription Description, uint Handle)> devices = [];

    internal IReadOnlyList<GpuTelemetry> Read(List<string> diagnostics)
    {
        try
        {
            if (!initialized)
            {
                initialized = true;
                if (PdhOpenQueryW(null, UIntPtr.Zero, out query) == 0)
                {
                    if (PdhAddEnglishCounterW(query, EngineCounter, UIntPtr.Zero, out engines) != 0)
                        engines = IntPtr.Zero;
                    if (PdhAddEnglishCounterW(query, MemoryCounter, UIntPtr.Zero, out memory) != 0)
                        memory = IntPtr.Zero;
                }
            }
            var queryValid = query != IntPtr.Zero && PdhCollectQueryData(query) == 0;
            // Engine samples are read only when the previous call also collected successfully, so
            // the first Read reports no load and emits the warming-up diagnostic; memory usage is
            // read on the first collection.
            EngineSamples = queryValid && sampled ? ReadCounter(engines) : null;
            var engineSamples = EngineSamples ?? [];
            var memorySamples = queryValid ? ReadCounter(memory) : null;
            memorySamples ??= [];

            sampled = queryValid;

            var values = new List<GpuTelemetry>();
            // The list is rebuilt when no factory exists or when the factory method in slot 13
            // returns zero.
            if (factory == IntPtr.Zero || Method<FactoryCurrent>(factory, 13)(factory) == 0)
                OpenAdapters(diagnostics);
            foreach (var device in devices)
            {
                var d = device.Description;
                // Builds the same text PDH uses in instance names, for example High 0 and Low
                // 0xabcd give "luid_0x00000000_0x0000abcd".
                var id = $"luid_0x{(uint)d.Luid.High:x8}_0x{d.Luid.Low:x8}";
                var nodePerformance = ReadPerformance(device.Handle);
                var load = BusiestEngine(id, engineSamples);
                var usage = DedicatedUsage(id, memorySamples);
                // The native size is unsigned, so values above long.MaxValue become null instead
                // of wrapping negative.
                var memory = d.DedicatedVideoMemory > long.MaxValue ? (long?)null : (long)d.DedicatedVideoMemory;
                values.Add(new(id, d.Description, load, nodePerformance.Temperature, nodePerformance.Node0Mhz, usage, memory,
                    "DXGI:GetDesc1;PDH:GPU Engine(max summed engine)/GPU Adapter Memory(Dedicated Usage);WDDM:D3DKMTAdapterPerfData(physical0)/NodePerfData(node0);AdapterWide;PidAttribution=Unknown"));
                if (load is null) diagnostics.Add("Gpu:" + id + ":UsageUnavailableOrWarmingUp");
                if (usage is null) diagnostics.Add("Gpu:" + id + ":DedicatedUsageUnavailable");
                if (nodePerformance.Temperature is null) diagnostics.Add("Gpu:" + id + ":TemperatureUnavailable");
                if (nodePerformance.Node0Mhz is null) diagnostics.Add("Gpu:" + id + ":Node0ClockUnavailable");
            }
            return values;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or COMException or OverflowException)
        {
            EngineSamples = null;
            CloseAdapters();
            diagnostics.Add("Gpu:WindowsApiUnavailable:" + e.GetType().Name);
            return [];
        }
    }

    private void OpenAdapters(List<string> diagnostics)
    {
        // Releases old handles and the old factory first, so repeated rebuilds do not leak them.
        CloseAdapters();
        var iid = Guid.Parse("770aae78-f26f-4dba-a829-253c83d1b387");
        if (CreateDXGIFactory1(ref iid, out factory) < 0)
        {
            diagnostics.Add("Gpu:DXGIEnumerationUnavailable");
            return;
        }

        var enumAdapters = Method<EnumAdapters>(factory, 12);
        for (uint index = 0; ; index++)
        {
            var result = enumAdapters(factory, index, out var adapter);
            // The not-found result marks the end of the list; any other failure leaves the devices
            // already added and reports an incomplete enumeration.
            if (result == DxgiNotFound)
                break;
            if (result < 0)
            {
                diagnostics.Add("Gpu:DXGIEnumerationIncomplete");
                return;
            }
            try
            {
                // Adapters whose description fails or whose flag bit 0x2 is set are skipped; the
                // finally block still releases the adapter.
                if (Method<GetDescription>(adapter, 10)(adapter, out var description) < 0 || (description.Flags & 0x2) != 0)
                    continue;
                var open = new OpenAdapter { Luid = description.Luid };
                var handle = D3DKMTOpenAdapterFromLuid(ref open) >= 0 ? open.Handle : 0;
                // A handle is kept only for single-physical-adapter devices. Otherwise it is
                // closed, and the device is still listed with handle zero, so it gets load and
                // memory but no temperature or clock.
                if (handle != 0 && (!Query(handle, PhysicalAdapterCountType, out PhysicalAdapterCount physical) || physical.Count != 1))
                {
                    var close = new CloseAdapter { Handle = handle };
                    D3DKMTCloseAdapter(ref close);
                    handle = 0;
                }
                devices.Add((description, handle));
            }
            finally { Marshal.Release(adapter); }
        }
    }

    private void CloseAdapters()
    {
        foreach (var device in devices)
            if (device.Handle != 0)
            {
                var close = new CloseAdapter { Handle = device.Handle };
                D3DKMTCloseAdapter(ref close);
            }

        devices.Clear();
        if (factory != IntPtr.Zero)
        {
            Marshal.Release(factory);
            factory = IntPtr.Zero;
        }
    }

    /// <summary>
    /// Sums every matching instance per physical:engine pair, then returns the largest sum clamped
    /// to 0..100. For example, two instances on engine 0:3 at 20 and 15 plus engine 0:0 at 30 give
    /// 35. Invalid, non-finite or negative samples and other LUIDs are ignored; with no match it
    /// returns null.
    /// </summary>
    internal static double? BusiestEngine(string id, IReadOnlyList<MonitoringCounterValue> values)
    {
        var usage = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var value in values)
        {
            var match = EnginePattern.Match(value.Name);
            if (!value.Valid || !double.IsFinite(value.Value) || value.Value < 0 || !match.Success ||
                !match.Groups["id"].Value.Equals(id, StringComparison.OrdinalIgnoreCase)) continue;
            var key = match.Groups["physical"].Value + ":" + match.Groups["engine"].Value;
            usage[key] = usage.GetValueOrDefault(key) + value.Value;
        }
        return usage.Count == 0 ? null : Math.Clamp(usage.Values.Max(), 0, 100);
    }

    /// <summary>
    /// Sums the dedicated usage of every instance whose name starts with the id followed by
    /// "_phys_". Each value and the total must stay below the bound so the cast to long stays in
    /// range; otherwise, or with no matches, it returns null.
    /// </summary>
    internal static long? DedicatedUsage(string id, IReadOnlyList<MonitoringCounterValue> values)
    {
        var nodes = values.Where(v => v.Valid && double.IsFinite(v.Value) && v.Value >= 0 && v.Value < 9.223372036854776E18 &&
            v.Name.StartsWith(id + "_phys_", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (nodes.Length == 0) return null;
        var sum = nodes.Sum(v => v.Value);
        return sum < 9.223372036854776E18 ? (long)sum : null;
    }

    internal static IReadOnlyList<MonitoringCounterValue>? ReadCounter(IntPtr counter)
    {
        if (counter == IntPtr.Zero) return null;
        const uint format = 0x00000200 | 0x00008000;
        uint bytes = 0, count = 0;
        // Anything but the more-data status or a zero size on the sizing call means there is
        // nothing to read.
        if (PdhGetFormattedCounterArrayW(counter, format, ref bytes, ref count, IntPtr.Zero) != PdhMoreData || bytes == 0)
            return null;
        // The checked cast throws OverflowException for sizes above int.MaxValue, which Read
        // catches.
        var buffer = Marshal.AllocHGlobal(checked((int)bytes));
        try
        {
            var allocated = bytes;
            // Rejects a second call that reports more bytes than were allocated, or an item count
            // whose array would not fit in the buffer.
            if (PdhGetFormattedCounterArrayW(counter, format, ref bytes, ref count, buffer) != 0 || bytes > allocated ||
                (ulong)count * (uint)Marshal.SizeOf<CounterItem>() > allocated)
                return null;
            var values = new List<MonitoringCounterValue>();
            for (var i = 0; i < (long)count; i++)
            {
                var item = Marshal.PtrToStructure<CounterItem>(buffer + i * Marshal.SizeOf<CounterItem>());
                // Item name pointers point into the same buffer, so names are copied to managed
                // strings before the finally frees it. Only statuses 0 and 1 are marked valid.
                values.Add(new(Marshal.PtrToStringUni(item.Name) ?? "", item.Value.Number,
                    item.Value.Status is 0 or 1));
            }
            return values;
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    private static (double? Temperature, double? Node0Mhz) ReadPerformance(uint handle)
    {
        if (handle == 0) return (null, null);
        // The raw temperature is accepted only between 1 and 1999 and divided by ten, so 655
        // becomes 65.5.
        double? temperature = Query(handle, AdapterPerfType, out AdapterPerformance adapter) &&
            adapter.Temperature is > 0 and < 2000 ? adapter.Temperature / 10.0 : null;
        // The frequency is divided by one million for the MHz field, so 1_950_000_000 becomes
        // 1950.
        double? node0 = Query(handle, NodePerfType, out NodePerformance node) && node.Frequency is > 0 and < 100_000_000_000
            ? node.Frequency / 1_000_000.0 : null;
        return (temperature, node0);
    }

    /// <summary>
    /// Zero-fills an unmanaged buffer the size of T, passes it to the driver query, and copies it
    /// back into T only on a non-negative status.
    /// </summary>
    private static bool Query<T>(uint handle, int type, out T result) where T : struct
    {
        var size = Marshal.SizeOf<T>();
        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            Marshal.Copy(new byte[size], 0, buffer, size);
            var query = new QueryAdapter { Handle = handle, Type = type, Data = buffer, Size = (uint)size };
            if (D3DKMTQueryAdapterInfo(ref query) < 0) { result = default; return false; }
            result = Marshal.PtrToStructure<T>(buffer);
            return true;
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>
    /// Clears initialized and sampled so a later Read opens a new query and starts warming up
    /// again.
    /// </summary>
    public void Dispose()
    {
        if (query != IntPtr.Zero) PdhCloseQuery(query);
        engines = memory = query = IntPtr.Zero;
        initialized = sampled = false;
        EngineSamples = null;
        CloseAdapters();
    }

    /// <summary>
    /// Reads the vtable pointer stored at the object address, then the function pointer at the
    /// given slot, and wraps it as a delegate of type T.
    /// </summary>
    private static T Method<T>(nint obj, int slot) where T : Delegate =>
        Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(Marshal.ReadIntPtr(obj) + slot * IntPtr.Size));

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct AdapterDescription
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] internal string Description;
        internal uint VendorId, DeviceId, SubSystemId, Revision;
        internal nuint DedicatedVideoMemory, DedicatedSystemMemory, SharedSystemMemory;
        internal Luid Luid;
        internal uint Flags;
    }
    private struct Luid { internal uint Low; internal int High; }
    private struct OpenAdapter { internal Luid Luid; internal uint Handle; }
    private struct CloseAdapter { internal uint Handle; }
    private struct QueryAdapter { internal uint Handle; internal int Type; internal nint Data; internal uint Size; }
    private struct PhysicalAdapterCount { internal uint Count; }
    private struct AdapterPerformance { internal uint PhysicalAdapterIndex; internal ulong MemoryFrequency, MaxMemoryFrequency, MaxMemoryFrequencyOc, MemoryBandwidth, PcieBandwidth; internal uint FanRpm, Power, Temperature; internal byte PowerStateOverride; }
    private struct NodePerformance { internal uint NodeOrdinal, PhysicalAdapterIndex; internal ulong Frequency, MaxFrequency, MaxFrequencyOc; internal uint Voltage, VoltageMax, VoltageMaxOc; internal ulong MaxTransitionLatency; }
    /// <summary>
    /// Explicit layout puts the status at offset 0 and the double at offset 8, which ReadCounter
    /// reads as the sample value.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 16)] private struct CounterNumber { [FieldOffset(0)] internal uint Status; [FieldOffset(8)] internal double Number; }
    private struct CounterItem { internal nint Name; internal CounterNumber Value; }
}
