/*
 * Runs a second copy of the current executable as a DNS worker and exchanges one JSON message per
 * line with it over redirected standard input and output. StartAsync launches the child, ties it
 * to a job, starts the output reader and sends a configure message. ReadAsync routes probe, start
 * and done messages to the progress tracker, and hands each query to ResolveAsync, which asks the
 * coordinator and writes back an answer. Callers poll CheckProgressAsync to detect a dead worker
 * and to send probes. DisposeAsync asks the child to stop, waits while still checking progress,
 * then cancels everything and drains both readers.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;
using DorroTia.Client.Service.Rules;
using DorroTia.Client.Service.Traffic;
namespace DorroTia.Client.Service.DirectedDns;
internal sealed class DnsWorkerProcess : IAsyncDisposable
{
    readonly DnsWorkerJob job;
    readonly Process child;
    readonly DirectedDnsConfiguration config;
    readonly ManagedTunnelCoordinator coordinator;
    readonly DnsWorkerProgress progress;
    /// <summary>
    /// Serializes writes to the child's input so that answer, probe and stop lines sent from
    /// different tasks never interleave.
    /// </summary>
    readonly SemaphoreSlim output = new(1, 1);
    /// <summary>
    /// Cancelled during disposal; this ends the read loop, pending resolves and pending sends.
    /// </summary>
    readonly CancellationTokenSource lifetime = new();
    bool terminated;
    Task read = Task.CompletedTask;
    Task errors = Task.CompletedTask;
    DnsWorkerProcess(DnsWorkerJob job, Process child, DirectedDnsConfiguration config, ManagedTunnelCoordinator coordinator)
    {
        this.job = job; this.child = child; this.config = config; this.coordinator = coordinator;
        // The progress tracker receives Terminate as a callback.
        progress = new(Terminate, null);
    }
    internal static async Task<DnsWorkerProcess> StartAsync(DirectedDnsConfiguration config, ManagedTunnelCoordinator coordinator, CancellationToken token)
    {
        DnsWorkerJob job = new();
        ProcessStartInfo start = new(Environment.ProcessPath!)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        start.ArgumentList.Add("--directed-dns-worker");
        Process? child = null;
        try
        {
            child = Process.Start(start) ?? throw new IOException("DNS child did not start");
            job.Assign(child);
            DnsWorkerProcess owner = new(job, child, config, coordinator);
            owner.read = owner.ReadAsync();
            // Standard error is read to the end in the background so the child cannot block on a
            // full pipe.
            owner.errors = child.StandardError.ReadToEndAsync();
            await owner.SendAsync(new("configure", 0, null, 0, config), token);
            return owner;
        }
        catch
        {
            // On any failure the job is disposed and a still-running child is killed before the
            // exception is rethrown. An InvalidOperationException from the exit check is ignored.
            job.Dispose();
            if (child is not null)
                try { if (!child.HasExited) child.Kill(); }
                catch (InvalidOperationException) { }
            child?.Dispose();
            throw;
        }
    }
    async Task SendAsync(DnsWorkerMessage message, CancellationToken token)
    {
        using CancellationTokenSource wait = CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token);
        // A send fails if the caller cancels, disposal begins, or InitialResponseWait passes,
        // whichever comes first.
        wait.CancelAfter(MtuProbeSearch.InitialResponseWait);
        await output.WaitAsync(wait.Token).ConfigureAwait(false);
        try
        {
            await child.StandardInput.WriteLineAsync(JsonSerializer.Serialize(message).AsMemory(), wait.Token).ConfigureAwait(false);
            await child.StandardInput.FlushAsync(wait.Token).ConfigureAwait(false);
        }
        finally { output.Release(); }
    }
    async Task ReadAsync()
    {
        // The loop ends when the child closes its output and ReadLineAsync returns null. This
        // completes the read task, which CheckProgressAsync treats as worker exit.
        while (await child.StandardOutput.ReadLineAsync(lifetime.Token).ConfigureAwait(false) is { } line)
        {
            // A line holding JSON null faults the read task. Message kinds other than the four
            // below are ignored.
            DnsWorkerMessage? message = JsonSerializer.Deserialize<DnsWorkerMessage>(line) ?? throw new IOException("DNS child protocol ended");
            switch (message.Kind)
            {
                case "probe": progress.Acknowledge(message.Id); break;
                case "start": progress.Start(message.Id, message.TimeoutMs); break;
                case "done": progress.Complete(message.Id); break;
                // Queries run off the read loop, so a slow resolve does not delay handling of
                // later probe, start and done lines.
                case "query": _ = Task.Run(() => ResolveAsync(message)); break;
            }
        }
    }
    async Task ResolveAsync(DnsWorkerMessage message)
    {
        // If the exchange fails or times out, answer stays null, and an answer message with the
        // same Id is still sent.
        byte[]? answer = null;
        try
        {
            using CancellationTokenSource wait = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            // The child sets the deadline; a TimeoutMs of 2000 cancels the exchange after two
            // seconds.
            wait.CancelAfter(TimeSpan.FromMilliseconds(message.TimeoutMs));
            answer = await coordinator.ExchangeDirectedDnsAsync(config, message.Packet!, wait.Token).ConfigureAwait(false);
        }
        catch (Exception error) when (error is not OutOfMemoryException) { }
        try { await SendAsync(new("answer", message.Id, answer, 0, null), lifetime.Token).ConfigureAwait(false); }
        catch (Exception error) when (error is not OutOfMemoryException) { }
    }
    internal async Task CheckProgressAsync(CancellationToken token)
    {
        // Checking read as well catches a closed output stream before the process is seen as
        // exited.
        if (child.HasExited || read.IsCompleted) throw new IOException("DNS worker exited");
        progress.Check();
        if (progress.TryProbe(out long id))
            await SendAsync(new("probe", id, null, 0, null), token).ConfigureAwait(false);
    }
    internal int? ObservedExitCode => child.HasExited ? child.ExitCode : null;
    internal void Terminate()
    {
        // Setting this flag makes DisposeAsync skip the graceful stop request.
        terminated = true;
        job.Dispose();
    }
    public async ValueTask DisposeAsync()
    {
        try
        {
            if (!terminated && !child.HasExited)
            {
                await SendAsync(new("stop", 0, null, 0, null), CancellationToken.None).ConfigureAwait(false);
                long started = Stopwatch.GetTimestamp();
                Task exited = child.WaitForExitAsync();
                while (!exited.IsCompleted)
                {
                    // Wakes at least every FrozenTickCadence. CheckProgressAsync throws if the
                    // worker died, and the catch below absorbs that throw.
                    await Task.WhenAny(exited, Task.Delay(BoringTunHost.FrozenTickCadence)).ConfigureAwait(false);
                    if (exited.IsCompleted) break;
                    await CheckProgressAsync(CancellationToken.None).ConfigureAwait(false);
                    // Caps the whole drain at LineFailureTimeout plus InitialResponseWait.
                    if (Stopwatch.GetElapsedTime(started) > ManagedTunnelCoordinator.LineFailureTimeout + MtuProbeSearch.InitialResponseWait)
                        throw new TimeoutException("DNS drain did not finish");
                }
            }
        }
        catch (Exception error) when (error is not OutOfMemoryException) { }
        finally
        {
            job.Dispose();
            lifetime.Cancel();
            // This wait runs after the job is disposed and lifetime is cancelled, so the reader
            // tasks awaited next can finish.
            try { await child.WaitForExitAsync().ConfigureAwait(false); } catch (InvalidOperationException) { }
            try { await Task.WhenAll(read, errors).ConfigureAwait(false); }
            catch (Exception error) when (error is not OutOfMemoryException) { }
            child.Dispose();
            lifetime.Dispose();
            output.Dispose();
        }
    }
}
