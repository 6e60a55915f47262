using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DorroTia.Client.Service.GameOptimization;

/// <summary>
/// A process's default CPU sets and the system's performance-core sets (Windows 10 and later).
/// </summary>
internal static class WindowsCpuSets
{
    private const int InsufficientBuffer = 122;

    /// <summary>
    /// The process's default CPU set ids; empty when none is assigned, null when unreadable.
    /// </summary>
    internal static uint[]? Read(SafeProcessHandle process)
    {
        if (GetProcessDefaultCpuSets(process, null, 0, out var required)) return [];
        if (Marshal.GetLastWin32Error() != InsufficientBuffer || required == 0) return null;
        var ids = new uint[required];
        return GetProcessDefaultCpuSets(process, ids, required, out required) ? ids[..(int)Math.Min(required, (uint)ids.Length)] : null;
    }

    /// <summary>
    /// The CPU sets of the highest efficiency class, which are the performance cores of a hybrid
    /// processor. A processor with one class has no performance cores to prefer.
    /// </summary>
    internal static CpuSetPreference PerformancePreference(SafeProcessHandle process)
    {
        GetSystemCpuSetInformation(IntPtr.Zero, 0, out var length, process, 0);
        if (length == 0) return new(null!, "UnreadableOrUnsupported");
        var buffer = Marshal.AllocHGlobal((int)length);
        try
        {
            if (!GetSystemCpuSetInformation(buffer, length, out length, process, 0)) return new(null!, "UnreadableOrUnsupported");
            // Entries are SYSTEM_CPU_SET_INFORMATION: Size at 0, Type at 4 (0 = CPU set), Id at 8
            // and EfficiencyClass at 18. Each entry says its own size.
            var sets = new List<(uint Id, byte Class)>();
            for (var offset = 0; offset + 20 <= length;)
            {
                var size = Marshal.ReadInt32(buffer, offset);
                if (size <= 0) break;
                if (Marshal.ReadInt32(buffer, offset + 4) == 0)
                    sets.Add(((uint)Marshal.ReadInt32(buffer, offset + 8), Marshal.ReadByte(buffer, offset + 18)));
                offset += size;
            }
            if (sets.Count == 0) return new(null!, "UnreadableOrUnsupported");
            var highest = sets.Max(s => s.Class);
            if (sets.All(s => s.Class == highest)) return new(null!, "NoHybridCpuTopology");
            return new([.. sets.Where(s => s.Class == highest).Select(s => s.Id)]);
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>
    /// An empty list clears the assignment, so the process may run on every CPU again.
    /// </summary>
    internal static bool Write(SafeProcessHandle process, uint[] ids) =>
        SetProcessDefaultCpuSets(process, ids.Length == 0 ? null : ids, (uint)ids.Length);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessDefaultCpuSets(SafeProcessHandle process, uint[]? ids, uint count, out uint required);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetProcessDefaultCpuSets(SafeProcessHandle process, uint[]? ids, uint count);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemCpuSetInformation(IntPtr information, uint length, out uint returned, SafeProcessHandle process, uint flags);
}
