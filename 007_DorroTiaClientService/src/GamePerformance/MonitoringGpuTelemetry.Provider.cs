/*
 * Declares the native entry points used by GPU telemetry: a regex for PDH engine instance names,
 * delegate shapes for calling COM methods through vtable slots, and P/Invoke bindings for DXGI,
 * D3DKMT in gdi32 and PDH. Every library is searched only in System32. The delegates match methods
 * on pointers returned by CreateDXGIFactory1 and are bound at call time by Method<T>.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace DorroTia.Client.Service.GamePerformance;

internal sealed partial class MonitoringGpuTelemetry
{
    /// <summary>
    /// Captures the LUID text, physical adapter index and engine index from an instance name. The
    /// id must start the name or follow an underscore, and the engine number must end the name or
    /// be followed by an underscore, so "pid_4_luid_0x00000000_0x0000abcd_phys_0_eng_3_engtype_3D"
    /// matches with physical 0 and engine 3.
    /// </summary>
    private static readonly Regex EnginePattern = new(
        @"(?:^|_)(?<id>luid_0x[0-9a-f]{8}_0x[0-9a-f]{8})_phys_(?<physical>\d+)_eng_(?<engine>\d+)(?:_|$)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Takes only the COM this pointer and returns an HRESULT; Read treats a zero return as the cue
    /// to re-enumerate adapters.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int FactoryCurrent(nint self);
    /// <summary>
    /// Index-based enumeration; the caller must release the returned adapter pointer.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int EnumAdapters(nint self, uint index, out nint adapter);
    /// <summary>
    /// Fills the managed AdapterDescription layout directly, so that struct must match the native
    /// description field for field.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int GetDescription(nint self, out AdapterDescription description);
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)][DllImport("dxgi.dll", SetLastError = false)] private static extern int CreateDXGIFactory1(ref Guid iid, out nint factory);
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)][DllImport("gdi32.dll", SetLastError = false)] private static extern int D3DKMTOpenAdapterFromLuid(ref OpenAdapter adapter);
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)][DllImport("gdi32.dll", SetLastError = false)] private static extern int D3DKMTCloseAdapter(ref CloseAdapter adapter);
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)][DllImport("gdi32.dll", SetLastError = false)] private static extern int D3DKMTQueryAdapterInfo(ref QueryAdapter query);
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)][DllImport("pdh.dll", CharSet = CharSet.Unicode, SetLastError = false)] internal static extern uint PdhOpenQueryW(string? source, nuint data, out nint query);
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)][DllImport("pdh.dll", CharSet = CharSet.Unicode, SetLastError = false)] internal static extern uint PdhAddEnglishCounterW(nint query, string path, nuint data, out nint counter);
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)][DllImport("pdh.dll", SetLastError = false)] internal static extern uint PdhCollectQueryData(nint query);
    /// <summary>
    /// Called twice by ReadCounter: once with a zero buffer to learn the byte size, then with an
    /// allocated buffer.
    /// </summary>
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)][DllImport("pdh.dll", SetLastError = false)] private static extern uint PdhGetFormattedCounterArrayW(nint counter, uint format, ref uint bytes, ref uint count, nint buffer);
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)][DllImport("pdh.dll", SetLastError = false)] internal static extern uint PdhCloseQuery(nint query);
}
