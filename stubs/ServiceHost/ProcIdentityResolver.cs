// Stands in for NativeProcessIdentityResolver, which reads a process's birth, image, parent and sequence number from
// Windows (OpenProcess, GetProcessTimes, QueryFullProcessImageName, NtQueryInformationProcess). Here they are read
// plainly from /proc: the birth is the boot time (btime of /proc/stat) plus the start time of /proc/<pid>/stat, the
// same value on every read; the parent comes from that line and the image from /proc/<pid>/exe. Linux has no process
// sequence number, so every key is the process id with its birth. Paths go in the Windows form the service reads:
// / stands as Z:\ (/opt/x/bin/a.exe is Z:\opt\x\bin\a.exe).
using DorroTia.Client.Service.ProcessTree;

namespace DorroTia.Stubs.ServiceHost;

sealed class ProcIdentityResolver : IProcessIdentityResolver
{
    public ProcessIdentityEvidence ResolveProcessIdentity(uint processId)
    {
        if (processId == 0) return new(ProcessIdentityResolutionOutcome.Unknown);
        if (LinuxProcess.Read(processId) is not { } process) return new(ProcessIdentityResolutionOutcome.ExitedOrRaced);
        return new(ProcessIdentityResolutionOutcome.CreationTimeFallback, process.Key, null, process.Born,
            process.ParentId == 0 ? null : process.ParentId, true,
            process.ImagePath is null ? null : process.ImageName, process.ImagePath);
    }
}

/// <summary>
/// A process as /proc shows it; ImagePath is null where its executable cannot be read (a kernel thread, another
/// user's process), and ImageName is then the name of /proc/&lt;pid&gt;/stat. Session is its Linux session id.
/// </summary>
sealed record LinuxProcess(uint Id, uint ParentId, DateTime Born, string ImageName, string? ImagePath, uint Session)
{
    const long TicksPerClockTick = TimeSpan.TicksPerSecond / 100; // USER_HZ, 100 on Linux
    static readonly long BootTicks = DateTime.UnixEpoch.AddSeconds(
        long.Parse(File.ReadLines("/proc/stat").First(line => line.StartsWith("btime ")).Split(' ')[1])).Ticks;

    internal ProcessInstanceKey Key => ProcessInstanceKey.FromCreationTime(Id, Born);

    internal static IEnumerable<uint> Ids() =>
        Directory.EnumerateDirectories("/proc").Select(Path.GetFileName).Select(name => uint.TryParse(name, out var id) ? id : 0)
            .Where(id => id != 0);

    /// <summary>Null once the process is gone or a zombie.</summary>
    internal static LinuxProcess? Read(uint pid)
    {
        if (Stat(pid) is not { } stat) return null;
        string? path = null;
        try { path = new FileInfo($"/proc/{pid}/exe").LinkTarget; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        // The process id may have passed to another process while the link was read.
        if (Stat(pid) is not { } again || again.Born != stat.Born) return null;
        return path is null ? stat : stat with { ImageName = Path.GetFileName(path), ImagePath = WindowsPath(path) };
    }

    /// <summary>The process without its image: what /proc/&lt;pid&gt;/stat says.</summary>
    internal static LinuxProcess? Stat(uint pid)
    {
        string line;
        try { line = File.ReadAllText($"/proc/{pid}/stat"); }
        catch (IOException) { return null; }
        // pid (name) state ppid pgrp session ... starttime (the 20th after the name)
        var fields = line[(line.LastIndexOf(')') + 2)..].Split(' ');
        if (fields[0] is "Z" or "X") return null;
        return new(pid, uint.Parse(fields[1]),
            new DateTime(BootTicks + long.Parse(fields[19]) * TicksPerClockTick, DateTimeKind.Utc),
            line[(line.IndexOf('(') + 1)..line.LastIndexOf(')')], null, uint.Parse(fields[3]));
    }

    internal static string WindowsPath(string path) => @"Z:" + path.Replace('/', '\\');
}
