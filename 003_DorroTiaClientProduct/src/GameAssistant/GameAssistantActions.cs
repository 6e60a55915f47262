/*
 * Coordinates two out-of-process adjustments for the game assistant. AutomaticGamePower is polled
 * with a power policy and game session snapshots. It first finishes any power recovery left from a
 * previous run. It then either restores power when no session is running or applies the policy
 * once for the first running session, keeping a status message throughout. DisplayPreviewHost runs
 * a separate display helper, sends it one JSON request line, reads JSON reply lines from its
 * output, and forwards confirm or revert decisions as text lines keyed by the preview id.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security;
using System.Text.Json;
using DorroTia.Client.Contracts;
namespace DorroTia.Client.Product.GameAssistant;

/// <summary>
/// Serialized whole as the single JSON line that starts a display helper; BeginAsync overwrites
/// both parent fields with the current process's values before sending, so callers' values for them
/// are discarded.
/// </summary>
public sealed record AssistantDisplayRequest(
    string PreviewId,
    string ActionId,
    string? SelectedExecutablePath,
    AssistantSetting Setting,
    AssistantValue Original,
    AssistantValue Written,
    int ParentProcessId,
    long ParentStartTimeUtcTicks,
    AssistantValue? OriginalPersisted = null);

/// <summary>
/// One JSON line of helper output; ReadRepliesAsync acts only on Event values "preview" and
/// "finished" and skips any other line that parses.
/// </summary>
public sealed record AssistantDisplayReply(string Event, AssistantActionResult Result);

/// <summary>
/// Keeps the product-level at-most-once decision and status text beside its observation ordering.
/// </summary>
public sealed class AutomaticGamePower(GameAssistantActions actions)
{
    private GameAssistantActions actions = actions;
    /// <summary>
    /// Set once startup recovery leaves no previous-run record; until then UpdateAsync does nothing
    /// but retry that recovery.
    /// </summary>
    private bool recovered;
    /// <summary>
    /// True after a completed automatic apply or SuspendCurrentCycle, so later polls with running
    /// sessions skip applying until a restore branch clears it.
    /// </summary>
    private bool attempted;
    /// <summary>
    /// Set when the no-session restore still left a recovery record, making the next poll retry the
    /// restore before anything else.
    /// </summary>
    private bool retryRestore;

    public string Message { get; private set; } = "已关闭";

    public async Task<AssistantActionResult?> RecoverAsync(CancellationToken token = default)
    {
        if (recovered) return null;
        AssistantActionResult result = await actions.RecoverPowerAfterRestartAsync(token).ConfigureAwait(false);
        // Recovery counts as done only when no previous record is left, so a failed attempt is
        // retried on each later call.
        recovered = !actions.HasPreviousPowerRecovery;
        if (!recovered) Message = "上次电源调整待恢复。";
        return result;
    }

    public async Task<AssistantActionResult?> UpdateAsync(
        AssistantPowerPolicy policy,
        IReadOnlyList<GameSessionSnapshot> snapshots,
        CancellationToken token = default)
    {
        AssistantActionResult? recoveryFinalization = await RecoverAsync(token).ConfigureAwait(false);
        // RecoverAsync returns null only when already recovered, so this returns the fresh
        // recovery result.
        if (!recovered) return recoveryFinalization;
        if (retryRestore)
        {
            AssistantActionResult retryResult = await actions.RestoreAutomaticPowerAsync(token).ConfigureAwait(false);
            // A restore that still leaves a record ends the cycle here, so nothing new is applied
            // over it.
            if (actions.HasPowerRecovery) { Message = "上次电源调整待恢复。"; return retryResult; }
            retryRestore = false;
        }
        if (!policy.Enabled)
        {
            AssistantActionResult result = await actions.RestoreAutomaticPowerAsync(token).ConfigureAwait(false);
            // Clearing attempted lets the policy be applied again once it is re-enabled and a
            // session runs.
            attempted = false;
            Message = actions.HasPowerRecovery ? "电源调整待恢复。" : "已关闭";
            await actions.ReleasePowerRecoveryHostIfIdleAsync(token).ConfigureAwait(false);
            return result;
        }
        // Flattens running sessions across all snapshots, tagging each with its snapshot's
        // recognition id; only sessions with current running evidence count.
        AssistantSessionBinding[] sessions = snapshots
            .SelectMany(s => s.Sessions.Where(x => s.HasCurrentRunningEvidence(x))
                .Select(x => new AssistantSessionBinding(s.RecognitionId, x.SessionId)))
            .ToArray();
        if (sessions.Length == 0)
        {
            // Restoring is deferred unless every observation is complete and shows only ended
            // sessions and no pending or ambiguous launch; an empty snapshot list also waits. For
            // example, one complete snapshot whose single session is complete and "Ended", with no
            // pending launch, falls through to restore.
            if (snapshots.Count == 0
                || snapshots.Any(s => !s.ObservationComplete
                    || s.Sessions.Any(x => !x.ObservationComplete || x.State != "Ended")
                    || s.Launches.Any(x => x.State is "Pending" or "Ambiguous")))
            {
                Message = "等待确认游戏会话。";
                return null;
            }
            AssistantActionResult result = await actions.RestoreAutomaticPowerAsync(token).ConfigureAwait(false);
            attempted = false;
            retryRestore = actions.HasPowerRecovery;
            Message = actions.HasPowerRecovery ? "电源调整待恢复。" : "已待命";
            await actions.ReleasePowerRecoveryHostIfIdleAsync(token).ConfigureAwait(false);
            return result;
        }
        if (attempted) return null;
        if (actions.HasPowerRecovery) { Message = "已有电源调整，等待恢复。"; return null; }
        // Only the first running session is bound, so with two running sessions the policy targets
        // sessions[0].
        AssistantAutomaticPowerResult automatic = await actions.ApplyAutomaticPowerAsync(policy, sessions[0], token).ConfigureAwait(false);
        // An incomplete apply leaves attempted false, so the next poll tries again.
        attempted = automatic.Completed;
        Message = automatic.Message;
        return automatic.Actions;
    }

    /// <summary>
    /// Marks the cycle as attempted without applying; it stays blocked until a restore branch in
    /// UpdateAsync resets the flag.
    /// </summary>
    public void SuspendCurrentCycle() => attempted = true;
}

/// <summary>
/// Owns asynchronous stdio ordering and recovery cleanup for one helper operation.  An I/O,
/// cancellation, or decoding failure closes the helper's input and awaits its own restore.
/// </summary>
public sealed class DisplayPreviewHost : IAssistantDisplayPreviewHost
{
    private readonly string executable;
    private readonly string recovery;
    private Process? child;
    private string? activeId;
    private Task<AssistantActionResult>? completion;

    public DisplayPreviewHost(string recoveryPath, string? helperPath = null)
    {
        // Both paths are made absolute; the helper defaults to an executable beside the
        // application.
        executable = Path.GetFullPath(helperPath ?? Path.Combine(AppContext.BaseDirectory, "DorroTia.DisplayPreview.exe"));
        recovery = Path.GetFullPath(recoveryPath);
    }

    /// <summary>
    /// Starts the helper with "--display-preview" and the journal path, sends the request as one
    /// JSON line with this process as the parent, and returns the helper's first "preview" reply,
    /// or its final result when it ends before one.
    /// </summary>
    public async Task<AssistantActionResult> BeginAsync(AssistantDisplayRequest request, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Only one helper runs at a time: an unfinished reader task means a preview is still open.
        if (completion is { IsCompleted: false })
            return Failure("已有显示预览正在进行。", request.ActionId, hasRecovery: true);
        if (!File.Exists(executable))
            return Failure("没有可用的独立显示恢复程序，未修改显示器。", request.ActionId, hasRecovery: false);
        var parent = PowerRecoveryHost.CurrentParent();
        request = request with { ParentProcessId = parent.ParentProcessId, ParentStartTimeUtcTicks = parent.ParentStartTimeUtcTicks };
        var startInfo = PowerRecoveryHost.HelperStartInfo(executable, "--display-preview", recovery);
        Process process;
        try { process = Process.Start(startInfo) ?? throw new IOException("无法启动独立显示恢复程序。"); }
        catch (Exception exception) when (exception is Win32Exception or IOException or InvalidOperationException)
        {
            return Failure("无法启动独立显示恢复程序：" + exception.Message, request.ActionId, hasRecovery: false);
        }
        // Continuations run asynchronously so setting the result from the reader loop does not run
        // BeginAsync's remaining code on the reader's thread.
        var started = new TaskCompletionSource<AssistantActionResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        child = process;
        activeId = request.PreviewId;
        // The reader is started before the request is written, and child, activeId and completion
        // are set first so DecideAsync can match this preview.
        completion = ReadRepliesAsync(process, started, request.ActionId);
        try
        {
            await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(request).AsMemory(), token).ConfigureAwait(false);
            await process.StandardInput.FlushAsync(token).ConfigureAwait(false);
            // Resolves on the first "preview" reply, or with the reader's final result when the
            // helper finishes first.
            return await started.Task.WaitAsync(token).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or OperationCanceledException)
        {
            // Closing input makes the helper restore whatever it applied and report "finished".
            CloseInput(process);
            return await completion.ConfigureAwait(false);
        }
    }

    public Task<AssistantActionResult> ConfirmAsync(string previewId, CancellationToken token)
        => DecideAsync(previewId, "confirm", token);

    public Task<AssistantActionResult> RevertAsync(string previewId, CancellationToken token)
        => DecideAsync(previewId, "revert", token);

    private async Task<AssistantActionResult> DecideAsync(string id, string decision, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        Task<AssistantActionResult>? pending = completion;
        Process? process = child;
        // A stale or unknown id is refused without writing anything to the helper.
        if (id != activeId || pending is null || process is null)
            return Failure("预览标识不匹配，未操作显示器。", id, hasRecovery: true);
        // If the helper already finished, its final result is returned instead of sending a
        // decision.
        if (pending.IsCompleted) return await pending.ConfigureAwait(false);
        try
        {
            // Decisions go out as a plain text line of the form decision:id, e.g. "confirm:p1" for
            // preview id p1.
            await process.StandardInput.WriteLineAsync((decision + ":" + id).AsMemory(), token).ConfigureAwait(false);
            await process.StandardInput.FlushAsync(token).ConfigureAwait(false);
            // The final result comes from the reader task once the helper reports "finished" or
            // ends; waiting here is capped at 20 seconds.
            return await pending.WaitAsync(TimeSpan.FromSeconds(20), token).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or TimeoutException or OperationCanceledException)
        {
            // On timeout or cancellation, input is closed and the reader's own result is awaited
            // with no further limit.
            CloseInput(process);
            return await pending.ConfigureAwait(false);
        }
    }

    private async Task<AssistantActionResult> ReadRepliesAsync(
        Process process,
        TaskCompletionSource<AssistantActionResult> started,
        string actionId)
    {
        AssistantActionResult? terminal = null;
        Task<string>? errors = null;
        string? line;
        try
        {
            // Standard error is read to the end in parallel with the stdout loop and only awaited
            // after exit.
            errors = process.StandardError.ReadToEndAsync();
            do
            {
                line = await process.StandardOutput.ReadLineAsync().ConfigureAwait(false);
                if (line is null) break;
                AssistantDisplayReply reply = JsonSerializer.Deserialize<AssistantDisplayReply>(line)
                    ?? throw new IOException("显示恢复程序返回空消息。");
                // TrySetResult lets only the first preview reply reach BeginAsync; later ones
                // change nothing.
                if (reply.Event == "preview") started.TrySetResult(reply.Result);
                else if (reply.Event == "finished") { terminal = reply.Result; break; }
            } while (true);
            // Reaching end of output with no "finished" event is reported as a failure that may
            // still have something to recover.
            terminal ??= Failure("独立显示进程提前退出；请使用恢复按钮核对记录。", actionId, hasRecovery: true);
        }
        catch (Exception exception) when (exception is IOException or JsonException or InvalidOperationException)
        {
            terminal = Failure("无法确认显示进程结果：" + exception.Message, actionId, hasRecovery: true);
        }
        // Input is closed before waiting for exit, whether or not a finished event arrived.
        CloseInput(process);
        try { await process.WaitForExitAsync().ConfigureAwait(false); }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
        {
            // A failed exit wait replaces even a successful terminal result.
            terminal = Failure("无法确认显示进程已退出：" + exception.Message, actionId, hasRecovery: true);
        }
        finally
        {
            // Error output is awaited only so its read completes before disposal; its text and any
            // read failure are discarded.
            try { if (errors is not null) await errors.ConfigureAwait(false); }
            catch (Exception exception) when (exception is IOException or InvalidOperationException) { }
            finally { process.Dispose(); }
        }
        // Completes BeginAsync's wait when no preview reply ever arrived.
        started.TrySetResult(terminal);
        return terminal;
    }

    private static void CloseInput(Process process)
    {
        // Closing can fail when the pipe is already broken or the process disposed; both cases are
        // ignored.
        try { process.StandardInput.Close(); }
        catch (Exception exception) when (exception is IOException or InvalidOperationException) { }
    }

    /// <summary>
    /// Builds an unsuccessful result with one Failed outcome for the given id; hasRecovery defaults
    /// to true.
    /// </summary>
    private static AssistantActionResult Failure(string message, string id, bool hasRecovery = true) =>
        new(false, message, [new AssistantActionOutcome(id, AssistantOutcomeStatus.Failed, message)], hasRecovery);
}
