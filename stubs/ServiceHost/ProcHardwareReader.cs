// Stands in for MonitoringWindowsHardwareReader, which reads CPU times, memory, the CPU clock and each process's
// CPU time from kernel32 and powrprof and the GPUs from Windows' counters, which only Windows has. Here the machine
// is read plainly from /proc: the logical processors, the idle/kernel/user times of /proc/stat, memory used and
// total from /proc/meminfo, and each process of /proc in the asked session (its Linux session id, the session
// PeerCredentialCallerIdentity gives a caller) with its CPU ticks; no GPU and no clock figure. ProcHardwareMonitoring
// puts it in place of WindowsGameMonitoringFactory, keeping that factory's report store and PresentMon capture.
using System.Diagnostics;
using DorroTia.Client.Contracts;
using DorroTia.Client.Service.GameMonitoring;
using DorroTia.Client.Service.GamePerformance;

namespace DorroTia.Stubs.ServiceHost;

/// <summary>WindowsGameMonitoringFactory over this reader: Store and Frames as Program.ConfigureServices makes them.</summary>
sealed class ProcHardwareMonitoring : IGameMonitoringFactory
{
    public IMonitoringReportStore Store(string userSid) =>
        new MonitoringReportStore(Path.Combine(DorroTiaProductPaths.DataRoot, "GameMonitoring", userSid));

    public IHardwareTelemetrySource Hardware(uint windowsSessionId) =>
        new WindowsHardwareTelemetry(checked((int)windowsSessionId), new ProcHardwareReader(), null);

    public IGameFrameCaptureSource Frames() =>
        new PresentMonCaptureSource(Path.Combine(AppContext.BaseDirectory, "tools", "presentmon", "PresentMon.exe"));
}

sealed class ProcHardwareReader : IMonitoringHardwareReader
{
    const ulong TicksPerClockTick = TimeSpan.TicksPerSecond / 100; // USER_HZ, 100 on Linux

    public MonitoringHardwareSnapshot Read(int windowsSessionId)
    {
        var stat = File.ReadAllLines("/proc/stat");
        // cpu  user nice system idle iowait irq softirq ...; as in GetSystemTimes, the kernel time includes the idle time.
        var cpu = stat[0].Split(' ', StringSplitOptions.RemoveEmptyEntries)[1..8].Select(ulong.Parse).ToArray();
        var idle = cpu[3] + cpu[4];
        var times = new MonitoringSystemTimes(idle * TicksPerClockTick, (cpu[2] + cpu[5] + cpu[6] + idle) * TicksPerClockTick,
            (cpu[0] + cpu[1]) * TicksPerClockTick);
        var boot = DateTime.UnixEpoch.AddSeconds(long.Parse(stat.First(line => line.StartsWith("btime ")).Split(' ')[1])).Ticks;
        // "MemTotal:  16316412 kB"
        var memory = File.ReadLines("/proc/meminfo").Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .ToDictionary(fields => fields[0].TrimEnd(':'), fields => long.Parse(fields[1]) * 1024);
        var samples = new List<MonitoringProcessSample>();
        foreach (var directory in Directory.EnumerateDirectories("/proc"))
        {
            if (!uint.TryParse(Path.GetFileName(directory), out var pid)) continue;
            string line;
            try { line = File.ReadAllText(Path.Combine(directory, "stat")); }
            catch (IOException) { continue; }
            // After the name in parentheses: state, ppid, pgrp, session, ... utime and stime (the 12th and 13th),
            // starttime (the 20th).
            var fields = line[(line.LastIndexOf(')') + 2)..].Split(' ');
            if (fields[0] is "Z" or "X" || int.Parse(fields[3]) != windowsSessionId) continue;
            samples.Add(new(pid, boot + long.Parse(fields[19]) * (long)TicksPerClockTick, windowsSessionId,
                line[(line.IndexOf('(') + 1)..line.LastIndexOf(')')],
                (long.Parse(fields[11]) + long.Parse(fields[12])) * (long)TicksPerClockTick, false));
        }
        return new MonitoringHardwareSnapshot(DateTimeOffset.UtcNow, Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency,
            Environment.ProcessorCount, times, null, memory["MemTotal"] - memory["MemAvailable"], memory["MemTotal"],
            samples, true, false, [], []);
    }

    public void Dispose() { }
}
