/*
 * Connects an assistant to its parent process over standard input and output. The power adapter
 * waits until the parent exits or stdin closes, then reports readiness and results. The display
 * adapter waits for a confirmation line for one preview id, a timeout, or the parent's exit. All
 * replies are written as one JSON object per line.
 */
using System.Diagnostics;
using DorroTia.Client.Product;
using DorroTia.Client.Product.GameAssistant;

sealed class StdioPowerLifetimeControl(Process parent) : IAssistantPowerLifetimeControl
{
    public async Task WaitForParentExitOrDisconnectAsync(CancellationToken token)
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The wait ends at the first of parent exit, stdin end of stream or caller cancellation,
        // and an IOException from stdin counts as a disconnect.
        try { await (await Task.WhenAny(parent.WaitForExitAsync(stop.Token), Task.Run(async () => { while (await Console.In.ReadLineAsync().ConfigureAwait(false) is not null) { } })).WaitAsync(token).ConfigureAwait(false)).ConfigureAwait(false); }
        catch (IOException) { }
        finally { stop.Cancel(); }
    }
    public Task PublishReadyAsync(CancellationToken token) => PublishAsync(new("ready", null), token);
    public Task PublishResultAsync(AssistantActionResult result, CancellationToken token) => PublishAsync(new("finished", result), token);
    private static async Task PublishAsync(AssistantPowerRecoveryReply reply, CancellationToken token)
    {
        await Console.Out.WriteLineAsync(System.Text.Json.JsonSerializer.Serialize(reply).AsMemory(), token).ConfigureAwait(false);
        // Flushing right away lets the parent read each line as soon as it is written.
        await Console.Out.FlushAsync(token).ConfigureAwait(false);
    }
}
sealed class StdioDisplayControl(Process parent, string previewId) : IAssistantDisplayControl
{
    public async Task<AssistantPreviewDecision> WaitForDecisionAsync(TimeSpan timeout, CancellationToken token)
    {
        // The finally block cancels this source, which stops the delay and the exit wait once a
        // result is known.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(token);
        var began = Stopwatch.GetTimestamp();
        var command = Task.Run(Console.In.ReadLine);
        var deadline = Task.Delay(timeout, stop.Token);
        var gone = parent.WaitForExitAsync(stop.Token);
        try
        {
            var winner = await Task.WhenAny(command, deadline, gone);
            // Cancellation and parent exit are checked first, so they give Abandoned even if the
            // timer also fired.
            if (token.IsCancellationRequested || winner == gone || parent.HasExited)
                return AssistantPreviewDecision.Abandoned;
            // The elapsed-time check turns a line that arrived too late into Expired.
            if (winner == deadline || Stopwatch.GetElapsedTime(began) >= timeout)
                return AssistantPreviewDecision.Expired;
            var line = await command;
            // With previewId "abc", only "confirm:abc" confirms, any other line cancels, and a
            // null line (stdin closed) abandons.
            return line is null ? AssistantPreviewDecision.Abandoned : line == "confirm:" + previewId ? AssistantPreviewDecision.Confirmed : AssistantPreviewDecision.Cancelled;
        }
        catch (IOException) { return AssistantPreviewDecision.Abandoned; }
        finally { stop.Cancel(); }
    }
    public async Task PublishAsync(AssistantDisplayReply reply, CancellationToken token)
    {
        await Console.Out.WriteLineAsync(System.Text.Json.JsonSerializer.Serialize(reply).AsMemory(), token);
        await Console.Out.FlushAsync(token);
    }
}
