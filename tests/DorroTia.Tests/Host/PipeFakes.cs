using System.IO.Pipes;
using DorroTia.Client.Service;

namespace DorroTia.Tests.Host;

/// <summary>
/// A caller process for the pipe seam: pins share one process, count how many are open, and
/// their exit watches fire when the test ends the process.
/// </summary>
sealed class FakeProcess(PipeProcessInstance instance)
{
    readonly List<Action> watchers = [];
    public PipeProcessInstance Instance { get; } = instance;
    public bool Exited { get; private set; }
    public int OpenPins;

    public static FakeProcess Any(int processId = 4242) =>
        new(new PipeProcessInstance("S-1-5-21-1-2-3-1001", 1, processId, 133_000_000_000_000_000 + processId));

    internal IPipeProcessPin Capture() => new ProcessPin(this);

    /// <summary>This process asking as an interactive user, with a user and session in its token.</summary>
    internal PipeCallerIdentity Caller() => new(false, false, true, Instance.UserSid, Instance.SessionId, Capture());

    public void Exit()
    {
        Action[] fire;
        lock (watchers) { Exited = true; fire = [.. watchers]; }
        foreach (var watcher in fire) watcher();
    }

    sealed class ProcessPin : IPipeProcessPin
    {
        readonly FakeProcess process;
        bool disposed;
        public ProcessPin(FakeProcess process) { this.process = process; Interlocked.Increment(ref process.OpenPins); }
        public PipeProcessInstance Instance => process.Instance;
        public PipeProcessState ReadState() => process.Exited ? PipeProcessState.Exited : PipeProcessState.Alive;
        public IPipeProcessPin Authenticate(PipeCallerIdentity token) => Retain();
        public IPipeProcessPin Retain() => new ProcessPin(process);
        public IAsyncDisposable WatchExit(Action onExit)
        {
            lock (process.watchers) process.watchers.Add(onExit);
            return new Watch(() => { lock (process.watchers) process.watchers.Remove(onExit); });
        }
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            Interlocked.Decrement(ref process.OpenPins);
        }
    }

    sealed class Watch(Action remove) : IAsyncDisposable
    {
        public ValueTask DisposeAsync() { remove(); return ValueTask.CompletedTask; }
    }
}

/// <summary>The Windows identity seam: every pipe client is the given process with the given token facts.</summary>
sealed class FakeCallerIdentity(FakeProcess process, bool interactive = true, bool administrator = false)
    : IPipeCallerIdentityProvider, IPipeProcessIdentityProvider
{
    public PipeCallerIdentity GetIdentity(NamedPipeServerStream pipe) => throw new NotSupportedException();
    IPipeProcessPin IPipeProcessIdentityProvider.CaptureProcess(NamedPipeServerStream pipe) => process.Capture();
    PipeCallerIdentity IPipeProcessIdentityProvider.AuthenticateAfterRead(NamedPipeServerStream pipe, IPipeProcessPin pin, long? birthClaim)
    {
        var token = new PipeCallerIdentity(false, administrator, interactive, process.Instance.UserSid, process.Instance.SessionId, null);
        return new PipeCallerIdentity(false, administrator, interactive, process.Instance.UserSid, process.Instance.SessionId, pin.Authenticate(token));
    }
}
