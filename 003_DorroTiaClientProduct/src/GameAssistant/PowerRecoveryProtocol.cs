/*
 * Defines the two JSON messages passed between host and helper, and the watchdog that runs inside
 * the helper. The watchdog takes an exclusive lock file beside the recovery journal and tells the
 * parent it is ready. It then waits until the parent exits or the control connection ends, runs
 * the restore delegate, and publishes the result back through the control.
 */
namespace DorroTia.Client.Product.GameAssistant;

public sealed record AssistantPowerRecoveryRequest(int ParentProcessId, long ParentStartTimeUtcTicks);
public sealed record AssistantPowerRecoveryReply(string Event, AssistantActionResult? Result = null);

/// <summary>Owns recovery only for the parent instance which launched this child.</summary>
public sealed class PowerRecoveryWatchdog(string recoveryPath, IAssistantPowerLifetimeControl control,
    Func<CancellationToken, Task<AssistantActionResult>> restore)
{
    public AssistantActionResult? LastResult { get; private set; }
    public async Task<AssistantActionResult> RunAsync(CancellationToken token = default)
    {
        IDisposable? owner = null;
        using var observation = CancellationTokenSource.CreateLinkedTokenSource(token);
        bool readyAttempted = false;
        AssistantActionResult result;
        try
        {
            token.ThrowIfCancellationRequested();
            // The lock file is opened with FileShare.None, so a second watchdog for the same
            // journal fails here and never reports ready.
            var ownerPath = Path.GetFullPath(recoveryPath) + ".power-owner";
            Directory.CreateDirectory(Path.GetDirectoryName(ownerPath)!);
            try { owner = new FileStream(ownerPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException ex) { throw new IOException("未取得电源独占所有权；另一窗口或旧恢复进程可能仍在管理电源，禁止新的电源写入。", ex); }
            var ended = control.WaitForParentExitOrDisconnectAsync(observation.Token);
            // If the wait already ended, awaiting it raises its own exception if it has one;
            // otherwise the watchdog refuses to report ready.
            if (ended.IsCompleted) { await ended.ConfigureAwait(false); throw new IOException("父进程或控制连接已结束，电源恢复程序未就绪。"); }
            token.ThrowIfCancellationRequested();
            // Once ready may have reached the parent, every failure path below still runs restore;
            // before that, a failure result is only reported.
            readyAttempted = true;
            await control.PublishReadyAsync(token).ConfigureAwait(false);
            await ended.ConfigureAwait(false);
            result = await RestoreAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (Recoverable(ex))
        {
            result = readyAttempted ? await RestoreAsync().ConfigureAwait(false) : Failure("电源恢复程序未就绪。" + ex.Message);
        }
        try
        {
            LastResult = result;
            // The result is published without cancellation and publishing errors are ignored, so
            // the result is still returned.
            try { await control.PublishResultAsync(result, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception ex) when (Recoverable(ex)) { }
            return result;
        }
        finally
        {
            // Cancelling the observation stops the parent wait, and the lock file is released
            // last, even if Cancel throws.
            try { observation.Cancel(); }
            finally { owner?.Dispose(); }
        }
    }
    private async Task<AssistantActionResult> RestoreAsync()
    {
        // Restore always gets CancellationToken.None, so the caller's token cannot cut it short.
        try { return await restore(CancellationToken.None).ConfigureAwait(false); }
        catch (Exception ex) when (Recoverable(ex))
        {
            return Failure("电源恢复未完成；保留恢复记录供下次启动核对。" + ex.Message);
        }
    }
    /// <summary>
    /// Builds an unsuccessful result holding a single failed "power-recovery" outcome that carries
    /// the same message.
    /// </summary>
    internal static AssistantActionResult Failure(string message) => new(false, message,
        [new AssistantActionOutcome("power-recovery", AssistantOutcomeStatus.Failed, message)], true);
    private static bool Recoverable(Exception ex) => ex is not OutOfMemoryException and not StackOverflowException;
}
