// Stands in for Win32ResourceApi, which opens a process by pid (OpenProcess) and reads and writes its priority
// class, EcoQoS and default CPU sets. Here the process is its /proc entry: alive with the birth and the Z:\ image
// ProcIdentityResolver reads, owned as PeerCredentialCallerIdentity names a caller (S-1-22-1-<uid>, its Linux
// session), and exited once it is gone or its pid holds another birth. Its priority class is its nice value
// (libc getpriority and setpriority), one nice value for each class; EcoQoS and CPU sets have no counterpart here
// and read as unsupported.
using System.Runtime.InteropServices;
using DorroTia.Client.Service.GameOptimization;

namespace DorroTia.Stubs.ServiceHost;

sealed class NiceResourceApi : IWindowsResourceApi
{
    public INativeResourceProcess Open(uint pid) => new NiceProcess(pid, LinuxProcess.Read(pid)?.Born);

    public INativeResourceProcess OpenCpuSets(uint pid) => Open(pid);

    /// <summary>A pid with no process when it was opened (born null) reads as exited.</summary>
    sealed class NiceProcess(uint pid, DateTime? born) : INativeResourceProcess
    {
        const int PrioProcess = 0;
        static readonly (ResourcePriority Class, int Nice)[] Classes =
        [
            (ResourcePriority.Idle, 19), (ResourcePriority.BelowNormal, 10), (ResourcePriority.Normal, 0),
            (ResourcePriority.AboveNormal, -5), (ResourcePriority.High, -10), (ResourcePriority.Realtime, -20)
        ];

        public NativeResourceIdentity Identity()
        {
            if (LinuxProcess.Read(pid) is not { } process || process.Born != born || Uid() is not { } uid)
                return new(ResourceLifetime.Exited, 0, null, null);
            return new(ResourceLifetime.Alive, process.Born.Ticks, process.ImagePath,
                new OptimizationOwner(PeerCredentialCallerIdentity.Sid(uid), (int)process.Session));
        }

        /// <summary>The class whose nice value the process's nice value reaches, counting away from Normal's 0.</summary>
        public ResourcePriority? Priority()
        {
            if (!Alive()) return null;
            var nice = getpriority(PrioProcess, pid);
            if (nice == -1 && Marshal.GetLastPInvokeError() != 0) return null;
            return Classes.Where(c => c.Nice == 0 || (c.Nice > 0 ? nice >= c.Nice : nice <= c.Nice)).MaxBy(c => Math.Abs(c.Nice)).Class;
        }

        public bool SetPriority(ResourcePriority value) =>
            Alive() && setpriority(PrioProcess, pid, Classes.Single(c => c.Class == value).Nice) == 0;

        public ExecutionQos? Qos() => null;

        public bool SetQos(ExecutionQos value) => false;

        public void Dispose() { }

        bool Alive() => LinuxProcess.Stat(pid)?.Born is { } now && now == born;

        /// <summary>The effective user of /proc/&lt;pid&gt;/status, which a socket's peer credentials name.</summary>
        uint? Uid()
        {
            try { return uint.Parse(File.ReadLines($"/proc/{pid}/status").First(line => line.StartsWith("Uid:")).Split('\t')[2]); }
            catch (IOException) { return null; }
        }

        [DllImport("libc", SetLastError = true)]
        static extern int getpriority(int which, uint who);

        [DllImport("libc", SetLastError = true)]
        static extern int setpriority(int which, uint who, int priority);
    }
}
