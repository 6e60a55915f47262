/*
 * Starts a separate helper process that handles power recovery, and watches over it using one JSON
 * object per line on its standard input and output. EnsureStartedAsync launches the child and
 * starts ReadRepliesAsync as the background completion task. It then sends the parent's process id
 * and start time, and waits up to the startup timeout for a "ready" reply before marking the host
 * ready. ReadRepliesAsync takes the message after that reply as the final result, closes the
 * child's input, waits for the child to exit and stores LastResult. StopAsync closes input and
 * waits for that completion within the stop timeout. The host never kills the child, and a new
 * child starts only after the previous one's exit was confirmed.
 */
using System.Diagnostics;
using System.Text.Json;

namespace DorroTia.Client.Product.GameAssistant;

/// <summary>Supervises an independent power recovery process. The child remains responsible for recovery when the UI exits.</summary>
public sealed class PowerRecoveryHost : IAssistantPowerRecoveryHost
{
    /// <summary>
    /// Stop deadline used when the internal constructor gets no stopTimeout.
    /// </summary>
    public static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(20);
    private readonly Func<IAssistantPowerRecoveryChild> startChild;
    private readonly Func<AssistantPowerRecoveryRequest> parentIdentity;
    private readonly TimeSpan startupTimeout;
    private readonly TimeSpan stopTimeout;
    /// <summary>
    /// One-slot lock that keeps EnsureStartedAsync and StopAsync from overlapping; ReadRepliesAsync
    /// runs outside it and still writes inputClosed, exitConfirmed and LastResult.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private IAssistantPowerRecoveryChild? child;
    private Task<AssistantActionResult>? completion;
    /// <summary>
    /// Set only after a handshake passed every check in EnsureStartedAsync.
    /// </summary>
    private bool ready;
    private bool inputClosed;
    /// <summary>
    /// Set only when WaitForExitAsync returned normally; until then, completion is kept and new
    /// starts are refused.
    /// </summary>
    private bool exitConfirmed;
    /// <summary>
    /// Starts DorroTia.DisplayPreview.exe beside this program for the given journal, and names this
    /// process instance as its parent.
    /// </summary>
    public PowerRecoveryHost(string recoveryPath)
        : this(() => ProcessChild.Start(recoveryPath, null), CurrentParent) { }
    /// <summary>The helper in one of its two modes: no window, all three standard streams redirected.</summary>
    internal static ProcessStartInfo HelperStartInfo(string helper, string mode, string recoveryPath)
    {
        var startInfo = new ProcessStartInfo(helper)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        startInfo.ArgumentList.Add(mode);
        // The journal path is made absolute so the child gets the same file whatever its own
        // working directory.
        startInfo.ArgumentList.Add(Path.GetFullPath(recoveryPath));
        return startInfo;
    }
    /// <summary>
    /// Pairs the process id with the process start time in UTC ticks, so the pair tells this
    /// instance apart from a later process that reuses the same id.
    /// </summary>
    internal static AssistantPowerRecoveryRequest CurrentParent()
    {
        using var self = Process.GetCurrentProcess();
        return new(Environment.ProcessId, self.StartTime.ToUniversalTime().Ticks);
    }
    internal PowerRecoveryHost(
        Func<IAssistantPowerRecoveryChild> startChild,
        Func<AssistantPowerRecoveryRequest> parentIdentity,
        TimeSpan? startupTimeout = null,
        TimeSpan? stopTimeout = null)
    {
        this.startChild = startChild;
        this.parentIdentity = parentIdentity;
        // Defaults: 10 seconds for the handshake, 20 seconds (StopTimeout) for stopping.
        this.startupTimeout = startupTimeout ?? TimeSpan.FromSeconds(10);
        this.stopTimeout = stopTimeout ?? StopTimeout;
    }
    public AssistantActionResult? LastResult { get; private set; }
    internal Task<AssistantActionResult>? Completion => completion;
    public async Task EnsureStartedAsync(CancellationToken token = default)
    {
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // With a previous child present, there are three cases: it finished and its exit was
            // confirmed, so its state is cleared and a new one starts; it is ready, its input is
            // open and it is still running, so this returns at once; anything else throws.
            if (completion is not null)
            {
                if (completion.IsCompleted && exitConfirmed) ClearCompletedChild();
                else if (!inputClosed && ready && !completion.IsCompleted && child?.HasExited == false) return;
                else throw new IOException("电源恢复进程正在退出或尚未确认退出；禁止新的电源写入。" + LastResult?.Summary);
            }
            // The identity is taken before the child is launched and is sent as the first line of
            // its input.
            var identity = parentIdentity();
            child = startChild();
            inputClosed = false; ready = false; exitConfirmed = false;
            // Continuations run asynchronously, so TrySetResult in the reader loop does not run
            // the handshake code inline on the reader's thread.
            var started = new TaskCompletionSource<AssistantPowerRecoveryReply>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Reading starts before the request is sent, so the reader is already waiting when a
            // reply or an early exit arrives.
            completion = ReadRepliesAsync(child, started);
            try
            {
                using var handshake = CancellationTokenSource.CreateLinkedTokenSource(token);
                // One timer covers both sending the request and waiting for the first reply.
                handshake.CancelAfter(startupTimeout);
                await child.SendAsync(identity, handshake.Token).ConfigureAwait(false);
                var first = await started.Task.WaitAsync(handshake.Token).ConfigureAwait(false);
                // If the reader ended first, the first reply is the "finished" reply it built, so
                // its failure summary becomes the message here.
                if (first.Event != "ready") throw new IOException(first.Result?.Summary ?? "电源恢复程序未就绪。");
                token.ThrowIfCancellationRequested();
                // The reader may have ended between the reply and this point, so the child's state
                // is checked again before ready is set.
                if (inputClosed || completion.IsCompleted || child.HasExited) throw new IOException("电源恢复程序在握手期间退出，禁止电源写入。");
                ready = true;
            }
            catch (OperationCanceledException ex) when (!token.IsCancellationRequested)
            {
                CloseInput();
                throw new IOException("电源恢复握手超时，禁止电源写入；子进程继续负责可能的恢复。", ex);
            }
            catch
            {
                // Any failed handshake closes the child's input but keeps completion, so later
                // starts are refused until the child's exit is confirmed.
                CloseInput();
                throw;
            }
        }
        finally { gate.Release(); }
    }
    public async Task StopAsync(CancellationToken token = default)
    {
        // One deadline covers both waiting for the lock and waiting for the child's result.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(stopTimeout);
        bool entered = false;
        try
        {
            await gate.WaitAsync(deadline.Token).ConfigureAwait(false);
            // Records that the lock was taken, so finally releases it only in that case.
            entered = true;
            // No child was started, or the last one was already cleared.
            if (completion == null) return;
            CloseInput();
            var result = await completion.WaitAsync(deadline.Token).ConfigureAwait(false);
            // If the exit was not confirmed, the state stays in place and the next
            // EnsureStartedAsync throws.
            if (exitConfirmed) ClearCompletedChild();
            if (!result.Success) throw new IOException(result.Summary);
        }
        catch (OperationCanceledException ex) when (!token.IsCancellationRequested)
        {
            throw new IOException("等待独立电源恢复超时；恢复结果尚未确认，子进程继续负责恢复，请保留恢复记录。", ex);
        }
        finally { if (entered) gate.Release(); }
    }
    /// <summary>
    /// Accepts at most one "ready" reply with no result, and only as the first message; the next
    /// message must be "finished" with a result. Example: ready then finished(Success) yields that
    /// result; ready then ready counts the second as final and fails; end of output yields a
    /// failure result.
    /// </summary>
    private async Task<AssistantActionResult> ReadRepliesAsync(IAssistantPowerRecoveryChild process, TaskCompletionSource<AssistantPowerRecoveryReply> started)
    {
        AssistantActionResult result;
        try
        {
            bool sawReady = false;
            AssistantPowerRecoveryReply? finished;
            while (true)
            {
                var message = await process.ReadReplyAsync().ConfigureAwait(false);
                if (message is null) throw new IOException("电源恢复进程未返回完成结果；恢复记录须在下次启动核对。");
                if (message.Event == "ready" && message.Result is null && !sawReady)
                {
                    sawReady = true;
                    started.TrySetResult(message);
                    continue;
                }
                finished = message;
                break;
            }
            if (finished.Event == "finished" && finished.Result is not null) result = finished.Result;
            else throw new IOException("电源恢复进程返回了无效握手消息。");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        {
            result = PowerRecoveryWatchdog.Failure("无法确认独立电源恢复结果。" + ex.Message);
        }
        LastResult = result;
        // Unblocks a handshake still waiting when no "ready" came; if "ready" was already
        // delivered, this call has no effect.
        started.TrySetResult(new("finished", result));
        CloseInput();
        try
        {
            await process.WaitForExitAsync().ConfigureAwait(false);
            exitConfirmed = true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        {
            // A failed wait for exit replaces even a successful recovery result, and exitConfirmed
            // stays false.
            result = PowerRecoveryWatchdog.Failure("无法确认电源恢复进程已退出。" + ex.Message);
        }
        finally { process.Dispose(); }
        // Stored again because the exit check may have replaced the result.
        LastResult = result;
        return result;
    }
    private void ClearCompletedChild()
    {
        completion = null;
        child = null;
        ready = inputClosed = exitConfirmed = false;
    }
    private void CloseInput()
    {
        // The flag is set before closing, so the host counts input as closed even when Close
        // throws one of the two ignored exception types.
        inputClosed = true;
        try { child?.CloseInput(); }
        catch (Exception ex) when (ex is IOException or InvalidOperationException) { }
    }
    private sealed class ProcessChild(Process process) : IAssistantPowerRecoveryChild
    {
        public bool HasExited => process.HasExited;
        public static ProcessChild Start(string recoveryPath, string? helperPath)
        {
            var helper = Path.GetFullPath(helperPath ?? Path.Combine(AppContext.BaseDirectory, "DorroTia.DisplayPreview.exe"));
            // Besides the executable, the .dll, .runtimeconfig.json and .deps.json files that a
            // framework-dependent .NET app needs must sit next to it.
            if (!File.Exists(helper) || !File.Exists(Path.ChangeExtension(helper, ".dll"))
                || !File.Exists(Path.ChangeExtension(helper, ".runtimeconfig.json"))
                || !File.Exists(Path.ChangeExtension(helper, ".deps.json")))
                throw new IOException("没有可用的独立电源恢复程序，禁止电源写入。");
            var startInfo = HelperStartInfo(helper, "--power-recovery", recoveryPath);
            var process = Process.Start(startInfo) ?? throw new IOException("无法启动独立电源恢复程序。");
            // Standard error is read to its end and never awaited, so the child cannot block on a
            // full error pipe.
            process.StandardError.ReadToEndAsync();
            return new(process);
        }
        public async Task SendAsync(AssistantPowerRecoveryRequest request, CancellationToken token)
        {
            await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(request).AsMemory(), token).ConfigureAwait(false);
            await process.StandardInput.FlushAsync(token).ConfigureAwait(false);
        }
        public async Task<AssistantPowerRecoveryReply?> ReadReplyAsync()
        {
            var line = await process.StandardOutput.ReadLineAsync().ConfigureAwait(false);
            // End of output gives null, while a line holding JSON null throws.
            return line is null ? null : JsonSerializer.Deserialize<AssistantPowerRecoveryReply>(line) ?? throw new IOException("电源恢复程序返回空消息。");
        }
        public void CloseInput() => process.StandardInput.Close();
        public Task WaitForExitAsync() => process.WaitForExitAsync();
        public void Dispose() => process.Dispose();
    }
}
