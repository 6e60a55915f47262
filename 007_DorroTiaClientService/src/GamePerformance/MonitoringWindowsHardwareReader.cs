using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using DorroTia.Client.Service.ProcessTree;

namespace DorroTia.Client.Service.GamePerformance;

/// <summary>
/// Reads machine CPU times, memory and the OS-reported CPU clock, the CPU time of every live process
/// of the process tree in the asked Windows session, and the GPUs through MonitoringGpuTelemetry.
/// Each sample's GPU engine counters are published to the session's GpuCounterFeed, so a GPU check
/// running meanwhile reads them instead of opening its own query.
/// </summary>
internal sealed class MonitoringWindowsHardwareReader(Func<ProcessTreeSnapshot> processes, GpuCounterFeed? feed = null) : IMonitoringHardwareReader
{
    private readonly object gate = new();
    private readonly MonitoringGpuTelemetry gpu = new();
    private GpuCounterFeed.Producer? producer;
    private int producerSession = -1;

    public MonitoringHardwareSnapshot Read(int windowsSessionId)
    {
        lock (gate)
        {
            var diagnostics = new List<string>();
            MonitoringSystemTimes? times = GetSystemTimes(out var idle, out var kernel, out var user) ? new(idle, kernel, user) : null;
            if (times is null) diagnostics.Add("CpuTimes:Unavailable");
            var memory = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
            var memoryRead = GlobalMemoryStatusEx(ref memory) && memory.TotalPhysical is > 0 and <= long.MaxValue;
            if (!memoryRead) diagnostics.Add("Memory:Unavailable");
            var snapshot = processes();
            var samples = new List<MonitoringProcessSample>();
            foreach (var entry in snapshot.Entries.Values)
            {
                if (!entry.IsAlive || entry.CreateTimeUtc is not { } born || !ProcessIdToSessionId(entry.ProcessId, out var session) ||
                    session != windowsSessionId) continue;
                samples.Add(new(entry.ProcessId, born.Ticks, (int)session, entry.ImageName, CpuTicks(entry.ProcessId, born.Ticks), false));
            }
            var gpus = gpu.Read(diagnostics);
            if (feed is not null)
            {
                if (producerSession != windowsSessionId)
                {
                    producer?.Dispose();
                    producer = feed.Start(windowsSessionId);
                    producerSession = windowsSessionId;
                }
                if (gpu.EngineSamples is { } engines) producer!.Publish(engines);
            }
            return new MonitoringHardwareSnapshot(DateTimeOffset.UtcNow, Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency,
                Environment.ProcessorCount, times!, CpuClock(),
                memoryRead ? (long)(memory.TotalPhysical - memory.AvailablePhysical) : null,
                memoryRead ? (long)memory.TotalPhysical : null,
                samples, !snapshot.IsDegraded && !snapshot.RebuildRequired, false, gpus, diagnostics);
        }
    }

    /// <summary>
    /// Kernel plus user time in 100 ns ticks, or null when the process cannot be opened or its pid
    /// now belongs to a process of another birth.
    /// </summary>
    private static long? CpuTicks(uint pid, long birthTicks)
    {
        using var process = OpenProcess(0x1000, false, pid);
        if (process.IsInvalid || !GetProcessTimes(process, out var created, out _, out var kernel, out var user) ||
            DateTime.FromFileTimeUtc(created).Ticks != birthTicks) return null;
        return kernel + user;
    }

    /// <summary>
    /// The mean CurrentMhz of every logical processor, as CallNtPowerInformation reports it.
    /// </summary>
    private static double? CpuClock()
    {
        // PROCESSOR_POWER_INFORMATION is six 4-byte fields; CurrentMhz is the third.
        var count = Environment.ProcessorCount;
        var size = count * 24;
        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            if (CallNtPowerInformation(11, IntPtr.Zero, 0, buffer, (uint)size) != 0) return null;
            var sum = 0.0;
            for (var i = 0; i < count; i++) sum += (uint)Marshal.ReadInt32(buffer, i * 24 + 8);
            return sum > 0 ? sum / count : null;
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>
    /// Releases the GPU counters and the feed between samples; the next Read sets them up again.
    /// </summary>
    public void Pause()
    {
        lock (gate)
        {
            producer?.Dispose();
            producer = null;
            producerSession = -1;
            gpu.Dispose();
        }
    }

    public void Dispose() => Pause();

    private struct MemoryStatus
    {
        internal uint Length, MemoryLoad;
        internal ulong TotalPhysical, AvailablePhysical, TotalPageFile, AvailablePageFile, TotalVirtual, AvailableVirtual, AvailableExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out ulong idle, out ulong kernel, out ulong user);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ProcessIdToSessionId(uint pid, out uint session);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessTimes(SafeProcessHandle process, out long created, out long exited, out long kernel, out long user);
    [DllImport("powrprof.dll")]
    private static extern int CallNtPowerInformation(int level, IntPtr input, uint inputLength, IntPtr output, uint outputLength);
}
