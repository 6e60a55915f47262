// Stands in for WindowsKernelProcessEventSource, the real-time ETW session on which Windows' kernel reports each
// process start and exit. Here /proc is looked at every 250 ms from Start to Stop: a process not there before is
// reported started, with its parent, birth, image name and path as ProcIdentityResolver reads them, and one gone
// is reported exited. A new process is reported once two looks in a row find the same image, so one seen between
// fork and exec, which still shows its parent's image, is not reported with it. What runs at Start is the
// rundown's to list (ProcRundown).
using DorroTia.Client.Service.ProcessTree;

namespace DorroTia.Stubs.ServiceHost;

sealed class ProcEventSource : IEtwEventSource
{
    static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(250);
    readonly object gate = new();
    TaskCompletionSource<bool> initialization = NewInitialization();
    CancellationTokenSource? running;

    static TaskCompletionSource<bool> NewInitialization() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    public bool IsRunning { get { lock (gate) return running is not null; } }

    public Task<bool> Initialization { get { lock (gate) return initialization.Task; } }

    public event Action<EtwProcessEvent>? ProcessEventReceived;
    public event Action? EventsLostReceived;

    public bool ConfirmInitialized(Task<bool> lifetime, Func<bool> commit)
    {
        // Only the current Start's lifetime confirms, as the Windows source has it.
        lock (gate) return ReferenceEquals(lifetime, initialization.Task) && running is not null &&
            lifetime.IsCompletedSuccessfully && lifetime.Result && commit();
    }

    public void Start()
    {
        lock (gate)
        {
            if (running is not null) return;
            running = new CancellationTokenSource();
            initialization = NewInitialization();
            _ = Task.Run(() => WatchAsync(running.Token, initialization));
        }
    }

    public void Stop()
    {
        lock (gate)
        {
            running?.Cancel();
            running = null;
            initialization.TrySetResult(false);
        }
    }

    public void Dispose() => Stop();

    async Task WatchAsync(CancellationToken token, TaskCompletionSource<bool> started)
    {
        try
        {
            var reported = LinuxProcess.Ids().Select(LinuxProcess.Read).OfType<LinuxProcess>().ToDictionary(p => p.Id);
            var unsettled = new Dictionary<uint, LinuxProcess>();
            started.TrySetResult(true);
            using var timer = new PeriodicTimer(Interval);
            while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
            {
                var ids = LinuxProcess.Ids().ToHashSet();
                foreach (var gone in reported.Values.Where(p => !ids.Contains(p.Id) || LinuxProcess.Stat(p.Id)?.Born != p.Born).ToArray())
                {
                    reported.Remove(gone.Id);
                    Raise(EtwProcessEvent.CreateStop(gone.Id, DateTime.UtcNow, createTimeUtc: gone.Born), token);
                }
                var seen = new Dictionary<uint, LinuxProcess>();
                foreach (var id in ids.Where(id => !reported.ContainsKey(id)))
                {
                    if (LinuxProcess.Read(id) is not { } process) continue;
                    if (unsettled.GetValueOrDefault(id) != process) { seen[id] = process; continue; }
                    reported[id] = process;
                    Raise(EtwProcessEvent.CreateStart(id, process.ParentId, 0, process.Born, process.ImageName, process.ImagePath), token);
                }
                unsettled = seen;
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or FormatException)
        {
            // /proc could not be read: the source ends as a failed ETW session does, and says so.
            bool current;
            lock (gate)
            {
                current = initialization == started;
                if (current) running = null;
                started.TrySetResult(false);
            }
            if (current) EventsLostReceived?.Invoke();
        }
    }

    void Raise(EtwProcessEvent processEvent, CancellationToken token)
    {
        if (!token.IsCancellationRequested) ProcessEventReceived?.Invoke(processEvent);
    }
}
