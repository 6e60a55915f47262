/*
 * Runs a temporary display refresh-rate preview and then either saves it as the persisted mode or
 * rolls it back. RunAsync validates the request, takes the journal store's lease, checks the live
 * display against the request, and records a journal entry before each write so an unfinished
 * change stays visible to recovery. After the live write it publishes the preview and waits for a
 * decision from the control channel. A timely confirmation leads to a persisted-mode write under a
 * second journal entry. Any other outcome or failure runs the nested Restore, and a "finished"
 * reply is always attempted before returning.
 */
using System.Text.Json;

namespace DorroTia.Client.Product.GameAssistant;

public sealed class DisplayPreviewWatchdog
{
    /// <summary>
    /// Bounds the decision wait, sets the expiry shown to the client, and is checked again against
    /// a monotonic timestamp after a Confirmed decision arrives.
    /// </summary>
    public static readonly TimeSpan ConfirmationTimeout = TimeSpan.FromSeconds(15);
    private readonly IAssistantSystem system;
    private readonly IAssistantJournalStore store;
    private readonly IAssistantDisplayControl control;
    /// <summary>
    /// When null, RunAsync falls back to TimeProvider.System.
    /// </summary>
    private readonly TimeProvider? clock;

    public DisplayPreviewWatchdog(IAssistantSystem system, IAssistantJournalStore store, IAssistantDisplayControl control, TimeProvider? clock = null)
    {
        this.system = system;
        this.store = store;
        this.control = control;
        this.clock = clock;
    }

    /// <summary>
    /// The store lease is held from just after validation until the finally block, including the
    /// whole wait for the user's decision.
    /// </summary>
    public async Task<AssistantActionResult> RunAsync(AssistantDisplayRequest request, CancellationToken token = default)
    {
        AssistantJournal? journal = null;
        AssistantJournalEntry? entry = null;
        AssistantJournalEntry? persistentEntry = null;
        // These flags tell Restore whether a write was started for each entry. An entry whose
        // write never began is only marked Restored, not written back.
        bool attempted = false, persistenceAttempted = false;
        IDisposable? lease = null;
        var timer = clock ?? TimeProvider.System;
        try
        {
            Validate(request);
            lease = store.Acquire();
            journal = store.Load();
            // Refuses to start while the journal still holds a recovery entry for the same target,
            // so one display never has two pending rollbacks.
            if (GameAssistantActions.RecoveryEntries(journal).Any(e => e.Setting.Target == request.Setting.Target))
                throw new InvalidOperationException("该显示器已有未完成恢复记录。");
            var state = await system.InspectAsync(request.SelectedExecutablePath, token).ConfigureAwait(false);
            // Some inspections report only a single Display rather than a list, so that single one
            // is searched instead.
            IReadOnlyList<AssistantDisplayState> inspection = state.Displays.Count > 0 ? state.Displays : [state.Display];
            // Matches by rebuilding the serialized target from the device name and identity and
            // comparing the whole setting with the request's.
            var display = inspection.FirstOrDefault(d => d.DeviceName is not null && d.Identity is not null &&
                DisplaySetting(d) == request.Setting);
            if (display?.CurrentMode is null || DisplayValue(display.CurrentMode).RawValue != request.Original.RawValue)
                throw new InvalidOperationException("显示器连接或当前模式已变化，请重新检查。");
            var requested = ParseMode(request.Written);
            if (!display!.Modes.Contains(requested)) throw new InvalidOperationException("所选模式已不在系统枚举列表中。");
            if (display.PersistedMode is null || DisplayValue(display.PersistedMode).RawValue != request.OriginalPersisted.RawValue)
                throw new InvalidOperationException("持久显示配置已经改变，请重新检查。");
            // A direct read of the live setting gives a second check besides the inspection
            // snapshot, just before anything is written.
            if ((await system.ReadAsync(request.Setting, token).ConfigureAwait(false)).RawValue != request.Original.RawValue)
                throw new InvalidOperationException("显示状态在预览前改变。");
            token.ThrowIfCancellationRequested();
            entry = new AssistantJournalEntry(request.PreviewId, request.ActionId, request.Setting, request.Original, request.Written, "Prepared");
            // Entries already in the Restored state are pruned while the new Prepared entry is
            // appended, so the journal does not grow with finished previews.
            journal = journal with { Entries = journal.Entries.Where(e => e.State != "Restored").Append(entry).ToArray() };
            store.Save(journal);
            // The expiry uses wall-clock time for display. The elapsed check uses GetTimestamp, so
            // a clock change cannot lengthen the window.
            var expires = timer.GetUtcNow() + ConfirmationTimeout;
            var began = timer.GetTimestamp();
            // The decision task is started before the "armed" reply is published. If it has
            // already completed afterwards, the run stops before any write.
            var decision = control.WaitForDecisionAsync(ConfirmationTimeout, token);
            await control.PublishAsync(new AssistantDisplayReply("armed", Result(false, "独立恢复进程已就绪。",
                AssistantOutcomeStatus.PreviewStarted)), token).ConfigureAwait(false);
            if (decision.IsCompleted) throw new InvalidOperationException("预览开始前控制连接已经结束。");
            attempted = true;
            // From here on CancellationToken.None is passed, so caller cancellation cannot
            // interrupt a write, readback or rollback halfway.
            await system.WriteAsync(entry.Setting, entry.Original, entry.Written, CancellationToken.None).ConfigureAwait(false);
            if ((await system.ReadAsync(entry.Setting, CancellationToken.None).ConfigureAwait(false)).RawValue != entry.Written.RawValue)
                throw new IOException("显示写入后读回不一致。");
            entry = entry with { State = "Applied" };
            journal = Replace(journal, entry); store.Save(journal);
            var preview = new AssistantDisplayPreview(entry.Id, entry.ActionId, expires, entry.Original.DisplayValue, entry.Written.DisplayValue);
            await control.PublishAsync(new AssistantDisplayReply("preview", new AssistantActionResult(true,
                "临时预览已生效，15 秒内确认，否则自动恢复。",
                [new AssistantActionOutcome(entry.ActionId, AssistantOutcomeStatus.PreviewStarted,
                    "预览期间仅临时模式；确认后才保存持久配置。")],
                true, preview)), CancellationToken.None).ConfigureAwait(false);
            var choice = await decision.ConfigureAwait(false);
            // A Confirmed decision that arrives after 15 seconds or more since began is still
            // treated as a stop. Its reason text then falls through to the last branch of the
            // conditional.
            if (choice != AssistantPreviewDecision.Confirmed || timer.GetElapsedTime(began) >= ConfirmationTimeout)
            {
                var stopped = await Restore(choice == AssistantPreviewDecision.Abandoned ? "客户端退出或连接关闭"
                    : choice == AssistantPreviewDecision.Expired ? "确认超时" : "用户取消").ConfigureAwait(false);
                await PublishFinishedAsync(stopped).ConfigureAwait(false);
                return stopped;
            }
            // The live mode must still equal the written one. Otherwise the throw sends control to
            // the catch, and Restore finds a third value and keeps the entry as a conflict.
            if ((await system.ReadAsync(entry.Setting, CancellationToken.None).ConfigureAwait(false)).RawValue != entry.Written.RawValue)
                throw new IOException("确认前显示模式已改变，未保留预览。");
            var persistedSetting = entry.Setting with { Kind = AssistantSettingKind.DisplayRegistryMode };
            if ((await system.ReadAsync(persistedSetting, CancellationToken.None).ConfigureAwait(false)).RawValue != request.OriginalPersisted.RawValue)
                throw new InvalidOperationException("确认前持久显示配置已被外部改变，未覆盖。");
            // The persisted entry gets the preview id plus a suffix and is saved as Prepared
            // before its write. A crash mid-write then leaves a record that says what to restore.
            persistentEntry = new AssistantJournalEntry(entry.Id + "-saved", entry.ActionId, persistedSetting,
                request.OriginalPersisted, entry.Written, "Prepared");
            journal = journal with { Entries = journal.Entries.Append(persistentEntry).ToArray() };
            store.Save(journal);
            persistenceAttempted = true;
            await system.WriteAsync(persistedSetting, persistentEntry.Original, persistentEntry.Written,
                CancellationToken.None).ConfigureAwait(false);
            if ((await system.ReadAsync(persistedSetting, CancellationToken.None).ConfigureAwait(false)).RawValue != persistentEntry.Written.RawValue)
                throw new IOException("持久显示配置写入后读回不一致。");
            // After both writes read back correctly, both entries are removed, so no recovery
            // record remains for a confirmed preview.
            var updated = journal with { Entries = journal.Entries.Where(e => e.Id != entry.Id && e.Id != persistentEntry.Id).ToArray() };
            store.Save(updated); journal = updated;
            var result = Result(true,
                "已确认并永久保存显示刷新率；之后由用户在系统设置中修改。", AssistantOutcomeStatus.Confirmed);
            await PublishFinishedAsync(result).ConfigureAwait(false);
            return result;
        }
        catch (Exception restoreEx) when (restoreEx is not OutOfMemoryException and not StackOverflowException)
        {
            // If the failure came before the Prepared entry existed (entry or journal still null),
            // there is nothing to roll back. A null journal reports recovery pending, since its
            // state is unknown.
            var restored = entry is null || journal is null
                ? new AssistantActionResult(false, "显示预览未开始。", [new AssistantActionOutcome(request.ActionId, AssistantOutcomeStatus.Failed, restoreEx.Message)],
                    journal is null || GameAssistantActions.RecoveryEntries(journal).Any(), null)
                : await Restore("预览失败：" + restoreEx.Message).ConfigureAwait(false);
            // Success is forced to false even when Restore put everything back, because the
            // preview itself did not complete.
            restored = restored with { Success = false, Summary = "预览失败；" + restored.Summary };
            await PublishFinishedAsync(restored).ConfigureAwait(false);
            return restored;
        }
        finally { lease?.Dispose(); }

        // The final flag is true only when a journal is loaded and RecoveryEntries returns at
        // least one entry for it.
        AssistantActionResult Result(bool success, string message, AssistantOutcomeStatus status) =>
            new(success, message, [new AssistantActionOutcome(request.ActionId, status, message)],
                journal is not null && GameAssistantActions.RecoveryEntries(journal).Any(), null);

        async Task<AssistantActionResult> Restore(string reason)
        {
            var failures = new List<string>();
            var conflict = false;
            // The persisted entry is undone before the live one, in the reverse order of how they
            // were applied.
            if (persistentEntry is not null) await RestoreEntry(persistentEntry, persistenceAttempted).ConfigureAwait(false);
            if (entry is not null) await RestoreEntry(entry, attempted).ConfigureAwait(false);
            return failures.Count == 0
                ? Result(true, reason + "；已恢复原显示模式。", AssistantOutcomeStatus.Restored)
                : Result(false, reason + "；" + string.Join(" ", failures), conflict
                    ? AssistantOutcomeStatus.ConflictRetained : AssistantOutcomeStatus.Blocked);

            // Errors stay inside each call and are added to failures, so a failed persisted
            // rollback still lets the live entry be tried.
            async Task RestoreEntry(AssistantJournalEntry item, bool wasAttempted)
            {
                try
                {
                    if (wasAttempted)
                    {
                        var current = await system.ReadAsync(item.Setting, CancellationToken.None).ConfigureAwait(false);
                        // If the read value already equals Original, nothing is written and the
                        // entry is just marked Restored.
                        if (current.RawValue != item.Original.RawValue)
                        {
                            // A value that is neither Original nor Written was set by someone
                            // else. It is left alone, conflict is set, and the entry stays in the
                            // journal.
                            if (current.RawValue != item.Written.RawValue)
                            {
                                conflict = true;
                                failures.Add("当前显示值已外部改变，保留外部修改和恢复记录。");
                                return;
                            }
                            item = item with { State = "Restoring" };
                            journal = Replace(journal!, item);
                            // A failed save of the Restoring state is ignored for IO or access
                            // errors, so the rollback write is still tried.
                            try { store.Save(journal); }
                            catch (Exception recordEx)
                                when (recordEx is IOException or UnauthorizedAccessException) { }
                            await system.WriteAsync(item.Setting, item.Written, item.Original, CancellationToken.None).ConfigureAwait(false);
                            if ((await system.ReadAsync(item.Setting, CancellationToken.None).ConfigureAwait(false)).RawValue != item.Original.RawValue)
                                throw new IOException("恢复显示模式后读回不一致。");
                        }
                    }
                    // Reached when no write was attempted, the value was already Original, or the
                    // write-back was verified. Saving Restored keeps the entry out of later
                    // recovery.
                    item = item with { State = "Restored" };
                    var updated = Replace(journal!, item);
                    store.Save(updated);
                    journal = updated;
                }
                catch (Exception itemEx) when (itemEx is not OutOfMemoryException and not StackOverflowException)
                {
                    failures.Add("自动恢复未确认：" + itemEx.Message + "。恢复记录已保留。");
                }
            }
        }
    }

    /// <summary>
    /// Errors from this final publish are swallowed, so a closed control connection cannot change
    /// the result returned to the caller.
    /// </summary>
    private async Task PublishFinishedAsync(AssistantActionResult result)
    {
        try
        {
            await control.PublishAsync(new AssistantDisplayReply("finished", result),
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception publishEx)
            when (publishEx is not OutOfMemoryException and not StackOverflowException) { }
    }

    private static void Validate(AssistantDisplayRequest request)
    {
        // Only live DisplayMode settings with a 32-digit hex GUID preview id (format "N") are
        // accepted.
        if (request.Setting.Kind != AssistantSettingKind.DisplayMode || !Guid.TryParseExact(request.PreviewId, "N", out _))
            throw new InvalidDataException("无效显示预览请求。");
        var original = ParseMode(request.Original); var written = ParseMode(request.Written);
        // The original, persisted and written modes must share geometry, the original rate must be
        // above 1, and the new rate must be higher. For example, 60 to 120 passes, while 60 to 60
        // or 120 to 60 fails.
        if (request.OriginalPersisted is null || !ParseMode(request.OriginalPersisted).SameGeometry(original) ||
            !original.SameGeometry(written) || original.Frequency <= 1 || written.Frequency <= original.Frequency)
            throw new InvalidDataException("只允许同分辨率、方向、色深、位置和扫描模式下提高刷新率。");
        // Parsing the target here means a malformed target JSON fails validation before the lease
        // is taken.
        ParseTarget(request.Setting);
    }

    public static AssistantSetting DisplaySetting(AssistantDisplayState state) => new(AssistantSettingKind.DisplayMode,
        JsonSerializer.Serialize(new AssistantDisplayTarget(state.DeviceName, state.Identity)));

    /// <summary>
    /// RawValue holds the JSON used for comparisons and writes. The second value is the mode's
    /// ToString text for display.
    /// </summary>
    public static AssistantValue DisplayValue(AssistantDisplayMode mode) => new(JsonSerializer.Serialize(mode), mode.ToString());
    public static AssistantDisplayMode ParseMode(AssistantValue value) =>
        JsonSerializer.Deserialize<AssistantDisplayMode>(value.RawValue) ?? throw new InvalidDataException("无效显示模式。");

    public static AssistantDisplayTarget ParseTarget(AssistantSetting setting) =>
        JsonSerializer.Deserialize<AssistantDisplayTarget>(setting.Target) ?? throw new InvalidDataException("无效显示器身份。");

    /// <summary>
    /// Replaces by Id only. If no entry has that Id, the journal comes back with the same entries.
    /// </summary>
    private static AssistantJournal Replace(AssistantJournal journal, AssistantJournalEntry entry) =>
        journal with { Entries = journal.Entries.Select(e => e.Id == entry.Id ? entry : e).ToArray() };
}
