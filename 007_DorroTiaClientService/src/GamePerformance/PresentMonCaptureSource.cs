using System.Diagnostics;
using System.Threading.Channels;
using DorroTia.Client.Contracts;

namespace DorroTia.Client.Service.GamePerformance;

/// <summary>
/// Runs one PresentMon per binding on the bound process, with its own ETW session
/// "DorroTia-&lt;guid N&gt;" and the v1 CSV on standard output. A reader parses each row with
/// PresentMonCsvReader into a bounded queue and signals that data is available; UpdateAsync hands
/// the queued rows and losses to its callbacks, so every submission runs on the caller's path.
/// </summary>
internal sealed class PresentMonCaptureSource : IGameFrameCaptureSource
{
    private readonly string executable;
    private readonly IMonitoringCaptureRuntime runtime;
    private readonly SemaphoreSlim updates = new(1, 1);
    private readonly Dictionary<PerformanceCaptureBinding, Capture> captures = [];
    private readonly HashSet<Capture> stopping = [];
    private readonly object gate = new();
    private Action? wake;
    private string? error;

    internal PresentMonCaptureSource(string executable, IMonitoringCaptureRuntime? runtime = null)
    {
        this.executable = executable;
        this.runtime = runtime ?? new MonitoringCaptureRuntime();
    }

    public string? Error { get { lock (gate) return error; } }

    public IReadOnlyCollection<Guid> RetainedRecordingIds
    {
        get { lock (gate) return [.. captures.Keys.Select(static b => b.RecordingId).Concat(stopping.Select(static c => c.Binding.RecordingId)).Distinct()]; }
    }

    public void SetDataAvailable(Action wake) => this.wake = wake;

    public async Task UpdateAsync(IReadOnlyList<PerformanceCaptureBinding> bindings,
        Action<PerformanceCaptureBinding, PresentMonInput> submit, Action<PerformanceCaptureBinding, string> lost,
        CancellationToken token, IReadOnlyCollection<Guid>? liveRecordings = null)
    {
        // Calls run one at a time, so a later call always sees what an earlier one retired.
        await updates.WaitAsync(token);
        try
        {
            string? failure = null;
            lock (gate)
                foreach (var retired in captures.Keys.Where(b => !bindings.Contains(b)).ToArray())
                    Retire(retired);
            foreach (var binding in bindings)
            {
                bool running;
                lock (gate) running = captures.ContainsKey(binding);
                if (running) continue;
                if (Start(binding) is { } reason)
                {
                    failure ??= reason;
                    lost(binding, reason);
                }
            }
            Capture[] active;
            lock (gate) active = [.. captures.Values];
            foreach (var capture in active)
            {
                while (capture.Queue.Reader.TryRead(out var item))
                {
                    if (item.Lost is { } reason)
                    {
                        failure ??= reason;
                        lock (gate) Retire(capture.Binding);
                        lost(capture.Binding, reason);
                        break;
                    }
                    if (item.Input!.GapReason is { } gap) failure ??= "PresentMonInvalidCsv:" + gap;
                    submit(capture.Binding, item.Input);
                }
                // ETW losses of the capture's own session are noted at most once a second.
                if (Stopwatch.GetElapsedTime(capture.DiagnosticAt) >= TimeSpan.FromSeconds(1) && !capture.Stopped)
                {
                    capture.DiagnosticAt = Stopwatch.GetTimestamp();
                    if (capture.Process.ReadDiagnostic() is { Length: > 0 } diagnostic)
                        submit(capture.Binding, new PresentMonInput(null, diagnostic, capture.Lines));
                }
            }
            lock (gate) error = failure ?? (error == "PresentMonCleanupNotEstablished" ? error : null);
        }
        finally { updates.Release(); }
    }

    /// <summary>
    /// Returns the failure reason, or null once the capture runs.
    /// </summary>
    private string? Start(PerformanceCaptureBinding binding)
    {
        if (!runtime.IsAvailable(executable)) return "PresentMonUnavailable:PackageMissing";
        IMonitoringTargetProcess? target = null;
        try
        {
            // The target stays open while PresentMon runs, so its pid cannot pass to another
            // process that PresentMon would then measure.
            target = runtime.OpenTarget(binding.Process);
            if (!target.Matches(binding.Process))
            {
                target.Dispose();
                return "PresentMonStartFailed:TargetUnavailable";
            }
            var session = "DorroTia-" + Guid.NewGuid().ToString("N");
            var process = runtime.Start(executable,
                ["--process_id", binding.Process.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                 "--output_stdout", "--v1_metrics", "--no_console_stats", "--session_name", session,
                 "--stop_existing_session", "--terminate_on_proc_exit"], session);
            var capture = new Capture(binding, target, process);
            lock (gate) captures[binding] = capture;
            capture.Reading = Task.Run(() => ReadAsync(capture));
            return null;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            target?.Dispose();
            return "PresentMonStartFailed:" + e.GetType().Name;
        }
    }

    private async Task ReadAsync(Capture capture)
    {
        var token = capture.Stop.Token;
        string? lost;
        try
        {
            _ = capture.Process.StandardError.ReadToEndAsync(token);
            var header = await capture.Process.StandardOutput.ReadLineAsync(token);
            capture.Lines = 1;
            PresentMonCsvReader.Parser? parser = null;
            try { if (header is not null) parser = new(header, capture.Binding); }
            catch (InvalidDataException) { }
            if (parser is null) lost = header is null ? "PresentMonTailCoverageNotEstablished:CaptureExited" : "PresentMonInvalidHeader";
            else
            {
                for (var line = await capture.Process.StandardOutput.ReadLineAsync(token); line is not null;
                     line = await capture.Process.StandardOutput.ReadLineAsync(token))
                {
                    capture.Lines++;
                    if (parser.ReadLine(line) is not { } input) continue;
                    await capture.Queue.Writer.WriteAsync(new(input, null), token);
                    // Only the row that finds the queue empty wakes the drain; later rows ride along.
                    if (capture.Queue.Reader.Count == 1) wake?.Invoke();
                }
                // PresentMon ends with its target; every row up to the exit has then been read.
                lost = capture.Target.Matches(capture.Binding.Process) ? "PresentMonTailCoverageNotEstablished:CaptureExited" : null;
            }
        }
        catch (OperationCanceledException) { return; }
        catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException)
        {
            lost = "PresentMonTailCoverageNotEstablished:" + e.GetType().Name;
        }
        if (lost is null) return;
        try { await capture.Queue.Writer.WriteAsync(new(null, lost), token); wake?.Invoke(); }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Call under gate. The capture leaves the active set at once and is stopped in the background;
    /// its recording stays retained until PresentMon and its trace session are gone.
    /// </summary>
    private void Retire(PerformanceCaptureBinding binding)
    {
        if (!captures.Remove(binding, out var capture)) return;
        stopping.Add(capture);
        capture.Stopped = true;
        capture.Stopping = Task.Run(async () =>
        {
            try { await StopAsync(capture); }
            finally { lock (gate) stopping.Remove(capture); }
        });
    }

    private async Task StopAsync(Capture capture)
    {
        await capture.Stop.CancelAsync();
        try
        {
            await capture.Process.DisposeAsync();
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or System.ComponentModel.Win32Exception)
        {
            lock (gate) error = "PresentMonCleanupNotEstablished";
        }
        finally
        {
            capture.Target.Dispose();
            try { await (capture.Reading ?? Task.CompletedTask); } catch (Exception e) when (e is OperationCanceledException) { }
            capture.Stop.Dispose();
        }
    }

    public async ValueTask DisposeAsync()
    {
        await updates.WaitAsync();
        try
        {
            Task[] all;
            lock (gate)
            {
                foreach (var binding in captures.Keys.ToArray()) Retire(binding);
                all = [.. stopping.Select(static c => c.Stopping!)];
            }
            await Task.WhenAll(all);
        }
        finally { updates.Release(); }
    }

    private sealed record Item(PresentMonInput? Input, string? Lost);

    private sealed class Capture(PerformanceCaptureBinding binding, IMonitoringTargetProcess target, IMonitoringCaptureProcess process)
    {
        internal readonly PerformanceCaptureBinding Binding = binding;
        internal readonly IMonitoringTargetProcess Target = target;
        internal readonly IMonitoringCaptureProcess Process = process;
        internal readonly CancellationTokenSource Stop = new();
        /// <summary>
        /// Bounded: when the service falls behind, the reader waits and PresentMon's own pipe
        /// fills, which PresentMon reports as lost events.
        /// </summary>
        internal readonly Channel<Item> Queue = Channel.CreateBounded<Item>(8192);
        internal Task? Reading, Stopping;
        internal long DiagnosticAt = Stopwatch.GetTimestamp();
        internal volatile int Lines;
        internal volatile bool Stopped;
    }
}

/// <summary>
/// Starts PresentMon as a child process and checks targets through System.Diagnostics. The ETW
/// session PresentMon owns is queried for losses and stopped through MonitoringOwnedTrace, which
/// is Windows only.
/// </summary>
internal sealed class MonitoringCaptureRuntime : IMonitoringCaptureRuntime
{
    public bool IsAvailable(string executablePath) => File.Exists(executablePath);

    public IMonitoringTargetProcess OpenTarget(ProcessInstanceIdentity identity)
    {
        try { return new Target(Process.GetProcessById(checked((int)identity.ProcessId))); }
        catch (ArgumentException) { return new Target(null); }
    }

    public IMonitoringCaptureProcess Start(string executablePath, IReadOnlyList<string> arguments, string sessionName)
    {
        var start = new ProcessStartInfo(executablePath)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        return new CaptureProcess(Process.Start(start) ?? throw new InvalidOperationException("PRESENTMON_NOT_STARTED"), sessionName);
    }

    private sealed class Target(Process? process) : IMonitoringTargetProcess
    {
        public bool Matches(ProcessInstanceIdentity identity)
        {
            try
            {
                if (process is null) return false;
                process.Refresh();
                return !process.HasExited && process.StartTime.ToUniversalTime().Ticks == identity.CreationTimeUtcTicks;
            }
            catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException) { return false; }
        }

        public void Dispose() => process?.Dispose();
    }

    private sealed class CaptureProcess(Process process, string session) : IMonitoringCaptureProcess
    {
        private (uint EventsLost, uint LogBuffersLost, uint RealTimeBuffersLost) losses;
        public TextReader StandardOutput => process.StandardOutput;
        public TextReader StandardError => process.StandardError;

        public string ReadDiagnostic() => OperatingSystem.IsWindows() ? MonitoringOwnedTrace.ReadDiagnostic(session, ref losses) ?? "" : "";

        public async ValueTask DisposeAsync()
        {
            try
            {
                if (!process.HasExited) process.Kill(entireProcessTree: true);
                await process.WaitForExitAsync();
            }
            finally
            {
                process.Dispose();
                // A killed PresentMon leaves its trace session running; stopping it is what ends the capture.
                if (OperatingSystem.IsWindows()) MonitoringOwnedTrace.Stop(session);
            }
        }
    }
}
