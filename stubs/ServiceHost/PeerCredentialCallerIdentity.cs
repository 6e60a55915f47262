// Stands in for WindowsPipeCallerIdentityProvider, which asks Windows for the pipe client's process id, a handle
// to that process and its token. Here the pipe is a Unix socket: the caller's process id and user come from the
// socket's peer credentials (SO_PEERCRED), the process is told apart by its start time in /proc, and the caller
// counts as an interactive user (user "S-1-22-1-<uid>", session the process's Linux session id).
using System.ComponentModel;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using DorroTia.Client.Service;

namespace DorroTia.Stubs.ServiceHost;

sealed class PeerCredentialCallerIdentity : IPipeCallerIdentityProvider, IPipeProcessIdentityProvider
{
    const int SolSocket = 1, SoPeerCred = 17;
    // Linux keeps a start time in clock ticks since boot; each process turns it into a wall-clock time with its
    // own reading of the boot time, a few milliseconds apart, so a claim within a second matches.
    const long ClaimTolerance = TimeSpan.TicksPerSecond;

    public PipeCallerIdentity GetIdentity(NamedPipeServerStream pipe)
    {
        using var pin = CaptureProcess(pipe);
        return AuthenticateAfterRead(pipe, pin, null);
    }

    public IPipeProcessPin CaptureProcess(NamedPipeServerStream pipe)
    {
        var peer = Peer(pipe);
        var process = LinuxProcess.Read(peer.Pid) ?? throw new IOException("CALLER_PROCESS_UNAVAILABLE");
        return new ProcessPin(new PipeProcessInstance(Sid(peer.Uid), process.Session, peer.Pid, process.Born));
    }

    public PipeCallerIdentity AuthenticateAfterRead(NamedPipeServerStream pipe, IPipeProcessPin pin, long? birthClaim)
    {
        var peer = Peer(pipe);
        var facts = new PipeCallerIdentity(false, false, true, Sid(peer.Uid), LinuxProcess.Read(peer.Pid)?.Session, null);
        if (birthClaim is { } claimed && Math.Abs(claimed - pin.Instance.CreationTimeFileTime) > ClaimTolerance) return facts;
        try
        {
            return new PipeCallerIdentity(false, false, true, facts.UserSid, facts.SessionId, pin.Authenticate(facts));
        }
        catch (UnauthorizedAccessException)
        {
            return facts;
        }
    }

    internal static string Sid(uint uid) => "S-1-22-1-" + uid;

    static PeerCredentials Peer(NamedPipeServerStream pipe)
    {
        var length = (uint)Marshal.SizeOf<PeerCredentials>();
        if (getsockopt(pipe.SafePipeHandle.DangerousGetHandle(), SolSocket, SoPeerCred, out var peer, ref length) != 0)
            throw new Win32Exception(Marshal.GetLastPInvokeError());
        return peer;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct PeerCredentials
    {
        public int Pid;
        public uint Uid;
        public uint Gid;
    }

    [DllImport("libc", SetLastError = true)]
    static extern int getsockopt(nint socket, int level, int option, out PeerCredentials value, ref uint length);

    /// <summary>A process as /proc/&lt;pid&gt;/stat shows it; null once it is gone or a zombie.</summary>
    sealed record LinuxProcess(uint Session, long Born)
    {
        const long TicksPerClockTick = TimeSpan.TicksPerSecond / 100; // USER_HZ, 100 on Linux
        static readonly long BootFileTime = DateTime.UtcNow.ToFileTimeUtc() -
            (long)(double.Parse(File.ReadAllText("/proc/uptime").Split(' ')[0], System.Globalization.CultureInfo.InvariantCulture) * TimeSpan.TicksPerSecond);

        internal static LinuxProcess? Read(int pid)
        {
            string stat;
            try { stat = File.ReadAllText($"/proc/{pid}/stat"); }
            catch (IOException) { return null; }
            // After the name in parentheses: state, ppid, pgrp, session, ... starttime (the 20th).
            var fields = stat[(stat.LastIndexOf(')') + 2)..].Split(' ');
            if (fields[0] is "Z" or "X") return null;
            return new(uint.Parse(fields[3]), BootFileTime + long.Parse(fields[19]) * TicksPerClockTick);
        }
    }

    sealed class ProcessPin(PipeProcessInstance instance) : IPipeProcessPin
    {
        public PipeProcessInstance Instance => instance;

        public PipeProcessState ReadState() =>
            LinuxProcess.Read(instance.ProcessId)?.Born == instance.CreationTimeFileTime ? PipeProcessState.Alive : PipeProcessState.Exited;

        public IPipeProcessPin Authenticate(PipeCallerIdentity token)
        {
            if (token.UserSid != instance.UserSid || token.SessionId != instance.SessionId)
                throw new UnauthorizedAccessException("CALLER_TOKEN_PROCESS_MISMATCH");
            return Retain();
        }

        public IPipeProcessPin Retain() => new ProcessPin(instance);

        /// <summary>The callback runs once, on a pool thread, when the process is seen gone (looked at every 250 ms).</summary>
        public IAsyncDisposable WatchExit(Action onExit) => new ExitWatch(this, onExit);

        public void Dispose() { }
    }

    sealed class ExitWatch : IAsyncDisposable
    {
        readonly CancellationTokenSource stop = new();
        readonly Task watching;

        internal ExitWatch(ProcessPin pin, Action onExit) => watching = Task.Run(() => WatchAsync(pin, onExit, stop.Token));

        static async Task WatchAsync(ProcessPin pin, Action onExit, CancellationToken token)
        {
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(250));
            try
            {
                while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
                    if (pin.ReadState() == PipeProcessState.Exited) { onExit(); return; }
            }
            catch (OperationCanceledException) { }
        }

        public async ValueTask DisposeAsync()
        {
            stop.Cancel();
            await watching.ConfigureAwait(false);
            stop.Dispose();
        }
    }
}
