/*
 * Applies and later undoes per-process resource changes (CPU priority, execution QoS, and CPU sets
 * limited to performance cores) for processes of one owner, keyed by process identity and resource
 * kind. Reconcile first restores changes that are no longer wanted, then applies each enabled kind
 * once to each eligible process. Stop and Recover undo whatever is still held. Each change is
 * saved to the recovery store before it is written, so a record left after a crash is loaded by
 * the next coordinator and restored on its first Reconcile. Each key keeps only its latest outcome
 * string, exposed through a cached snapshot.
 */
using DorroTia.Client.Contracts;
using System.ComponentModel;
using System.Text.Json;

namespace DorroTia.Client.Service.GameOptimization;

internal sealed class GameResourceCoordinator
{
    /// <summary>
    /// Undo records for writes that may still be in effect. A key stays here until Complete drops
    /// it, so PendingRecoveryCount counts it until then.
    /// </summary>
    private readonly Dictionary<(ResourceProcess Process, GameResourceKind Kind), ResourceChange> changes = [];
    /// <summary>
    /// Keys already tried, so Reconcile applies each kind to a process only once; the apply paths
    /// remove the key again when the lifetime reads as Unknown, so a later pass retries.
    /// </summary>
    private readonly HashSet<(ResourceProcess Process, GameResourceKind Kind)> attempted = [];
    /// <summary>
    /// Keys whose change the next Reconcile restores whatever the policy says: records loaded at
    /// startup, unconfirmed or failed affinity writes, and everything held at Stop.
    /// </summary>
    private readonly HashSet<(ResourceProcess Process, GameResourceKind Kind)> retiring = [];
    /// <summary>
    /// Last reported state per key.
    /// </summary>
    private readonly Dictionary<(ResourceProcess Process, GameResourceKind Kind), ResourceActionReport> reports = [];
    private readonly IProcessResourceAdapter adapter;
    private readonly IResourceRecoveryStore recovery;
    private readonly OptimizationOwner owner;
    /// <summary>
    /// Copy of reports.Values, rebuilt on first read after Report clears it, so readers get a
    /// stable list between state changes.
    /// </summary>
    private IReadOnlyList<ResourceActionReport>? reportSnapshot;
    internal IReadOnlyList<ResourceActionReport> Reports => reportSnapshot ??= [.. reports.Values];
    internal int PendingRecoveryCount => changes.Count;
    /// <summary>
    /// A held change counts as unresolved if it is retiring, carries a completion state, has no
    /// report, or its last report is anything but "Applied", such as "ApplyUnconfirmed".
    /// </summary>
    internal int UnresolvedRecoveryCount => changes.Count(c => retiring.Contains(c.Key) || c.Value.CompletionState is not null || !reports.TryGetValue(c.Key, out var report) || report.State is not "Applied");

    internal GameResourceCoordinator(OptimizationOwner owner, IProcessResourceAdapter adapter, IResourceRecoveryStore recovery)
    {
        // Owner checks below compare this record by value, so it needs a SID and a non-negative
        // session.
        if (string.IsNullOrWhiteSpace(owner.UserSid) || owner.WindowsSessionId < 0)
            throw new ArgumentException("OPTIMIZATION_OWNER_REQUIRED");
        this.owner = owner;
        this.adapter = adapter;
        this.recovery = recovery;
        // Records from an earlier run are replayed. One belonging to another owner aborts
        // construction, completed ones are only removed and reported, and the rest are held and
        // marked retiring so the first Reconcile undoes them.
        foreach (var change in recovery.Load())
        {
            if (change.Owner != owner)
                throw new InvalidDataException("RESOURCE_RECOVERY_OWNER_MISMATCH");
            if (change.CompletionState is not null)
            {
                // A stored completion state means the record's removal did not go through last
                // time; removing it now and reporting the saved state avoids a second restore.
                RemoveCompleted(change);
                Report(change.Process, change.Kind, change.CompletionState);
                continue;
            }
            changes.Add((change.Process, change.Kind), change);
            retiring.Add((change.Process, change.Kind));
        }
    }

    /// <summary>
    /// retained lists processes whose changes may stay, and eligible lists processes to apply to.
    /// Restoring runs first, so a disabled kind or a departed process is undone before any new
    /// write.
    /// </summary>
    internal void Reconcile(IReadOnlySet<ResourceProcess> retained, IReadOnlySet<ResourceProcess> eligible, GameResourcePolicy policy)
    {
        // ToArray is needed because Restore removes entries from changes during the loop.
        foreach (var change in changes.Values.ToArray())
            if (change.CompletionState is not null || retiring.Contains((change.Process, change.Kind)) || !retained.Contains(change.Process) || !Enabled(change.Kind, policy))
                Restore(change);
        // Forgets attempts for departed processes or disabled kinds, so re-enabling applies again.
        // Keys that still have a held change keep their marker.
        attempted.RemoveWhere(k => (!retained.Contains(k.Process) || !Enabled(k.Kind, policy)) && !changes.ContainsKey(k));
        // attempted.Add returns false for keys already tried, which limits each kind to one apply
        // per process.
        foreach (var process in eligible)
            foreach (var kind in Enum.GetValues<GameResourceKind>())
                if (Enabled(kind, policy) && !changes.ContainsKey((process, kind)) && attempted.Add((process, kind)))
                    Apply(process, kind);
    }

    /// <summary>
    /// CpuAffinity is enabled only under PreferPerformanceCores; any other kind value is never
    /// enabled.
    /// </summary>
    private static bool Enabled(GameResourceKind kind, GameResourcePolicy policy) => kind switch
    {
        GameResourceKind.CpuPriority => policy.CpuPriority,
        GameResourceKind.ExecutionQos => policy.ExecutionQos,
        GameResourceKind.CpuAffinity => policy.CpuAffinity == GameCpuAffinityPolicy.PreferPerformanceCores,
        _ => false
    };

    private void Apply(ResourceProcess process, GameResourceKind kind)
    {
        // Affinity works on lists of CPU-set ids rather than one number, so it has its own path.
        if (kind is GameResourceKind.CpuAffinity)
        {
            ApplyCpuAffinity(process);
            return;
        }
        try
        {
            using var handle = adapter.Open(process);
            var before = handle.Read();
            // An Unknown lifetime frees the attempt for a retry, while Exited and other non-Alive
            // states stay attempted and are only reported.
            if (before.Lifetime is ResourceLifetime.Unknown) attempted.Remove((process, kind));
            if (before.Lifetime is not ResourceLifetime.Alive) { Report(process, kind, before.Lifetime.ToString()); return; }
            if (before.Owner != owner) { Report(process, kind, "OwnerMismatch"); return; }
            if (before.Value(kind) is not { } original) { Report(process, kind, "UnreadableOrUnsupported"); return; }
            // Priority is raised only from 0x20 to 0x8000, and any other starting priority is
            // reported as "Preserved". Other kinds target 1 and are preserved when already at 1.
            var desired = kind is GameResourceKind.CpuPriority ? 0x8000u : 1u;
            if ((kind is GameResourceKind.CpuPriority && original != 0x20u) || original == desired) { Report(process, kind, "Preserved"); return; }
            var change = new ResourceChange(Guid.NewGuid(), process, owner, kind, original, desired);
            // The record is saved and held before the write, so a crash or exception after this
            // point still leaves something for Restore to undo.
            recovery.Save(change);
            changes.Add((process, kind), change);
            // The write is passed the value read earlier; Conflict ends the record at once through
            // Complete, with nothing to undo.
            var write = handle.Write(kind, original, desired);
            if (write is ResourceWrite.Conflict) { Complete(change, "ApplyConflict"); return; }
            var after = handle.Read();
            // "Applied" needs a live, same-owner process, a read-back equal to desired, and an
            // Applied write; otherwise the change stays held and is reported as
            // "ApplyUnconfirmed".
            if (after.Lifetime is ResourceLifetime.Alive && after.Owner == owner && after.Value(kind) == desired && write is ResourceWrite.Applied) Report(process, kind, "Applied");
            else Report(process, kind, "ApplyUnconfirmed");
        }
        catch (Exception ex) when (Recoverable(ex)) { Report(process, kind, "ApplyFailed:" + ex.GetType().Name); }
    }

    internal void Recover()
    {
        // Changes that cannot be confirmed stay in changes with a pending or failed report, and
        // are retried on the next call.
        foreach (var change in changes.Values.ToArray())
            Restore(change);
    }

    internal void Stop()
    {
        // Marking keys retiring first means any change Recover cannot finish is restored by a
        // later Reconcile, even while the policy still enables it.
        foreach (var item in changes.Keys)
            retiring.Add(item);
        Recover();
        // A later Reconcile can then apply afresh.
        attempted.Clear();
    }

    private void Restore(ResourceChange change)
    {
        if (change.Kind is GameResourceKind.CpuAffinity)
        {
            RestoreCpuAffinity(change);
            return;
        }
        try
        {
            // A record can be held with a completion state when Complete's save threw; retrying
            // Complete finishes it without touching the process.
            if (change.CompletionState is { } completion)
            {
                Complete(change, completion);
                return;
            }
            using var handle = adapter.Open(change.Process);
            var current = handle.Read();
            if (current.Lifetime is ResourceLifetime.Exited) { Complete(change, "Expired"); return; }
            // A live process that is unreadable or owned by someone else keeps its record for a
            // later retry.
            if (current.Lifetime is not ResourceLifetime.Alive || current.Owner != owner || current.Value(change.Kind) is not { } value)
            { Report(change.Process, change.Kind, "RecoveryPending"); return; }
            if (value == change.Original) { Complete(change, "Restored"); return; }
            // A value that is neither original nor applied was changed by someone else and is left
            // alone. For example, original 0x20, applied 0x8000, now 0x4000 closes as
            // "ExternalChangePreserved".
            if (value != change.Applied)
            { Complete(change, "ExternalChangePreserved"); return; }
            // The write expects the applied value and puts back the original. Only a read-back of
            // the original on a live, same-owner process closes the record as "Restored".
            var write = handle.Write(change.Kind, change.Applied, change.Original);
            ProcessResources after = handle.Read();
            if (after.Lifetime is ResourceLifetime.Exited) Complete(change, "Expired");
            else if (write is ResourceWrite.Applied && after.Lifetime is ResourceLifetime.Alive && after.Owner == owner && after.Value(change.Kind) == change.Original) Complete(change, "Restored");
            else Report(change.Process, change.Kind, "RecoveryPending");
        }
        catch (Exception ex) when (Recoverable(ex)) { Report(change.Process, change.Kind, "RecoveryFailed:" + ex.GetType().Name); }
    }

    private void ApplyCpuAffinity(ResourceProcess process)
    {
        try
        {
            using var handle = adapter.OpenCpuSets(process);
            var before = handle.Read();
            if (before.Lifetime is ResourceLifetime.Unknown)
                attempted.Remove((process, GameResourceKind.CpuAffinity));
            if (before.Lifetime is not ResourceLifetime.Alive)
            {
                Report(process, GameResourceKind.CpuAffinity, before.Lifetime.ToString());
                return;
            }
            if (before.Owner != owner)
            {
                Report(process, GameResourceKind.CpuAffinity, "OwnerMismatch");
                return;
            }
            var original = handle.ReadCpuSets();
            if (original is null)
            {
                Report(process, GameResourceKind.CpuAffinity, "UnreadableOrUnsupported");
                return;
            }
            // The target is the performance CPU-set ids; when that list is null or empty, the
            // adapter's reason is reported instead.
            var performance = handle.PerformanceCpuSets();
            var desired = performance.Ids;
            if (desired is not { Length: > 0 })
            {
                Report(process, GameResourceKind.CpuAffinity, performance.UnavailableReason ?? "CpuTopologyUnavailable");
                return;
            }
            // Order and duplicates are ignored, so an original of [4,2] against a desired [2,4,4]
            // is "Preserved".
            if (SameCpuSets(original, desired))
            {
                Report(process, GameResourceKind.CpuAffinity, "Preserved");
                return;
            }
            // For affinity the numeric Original and Applied are 0, and the undo data lives in the
            // two sets, copied into new arrays.
            var change = new ResourceChange(Guid.NewGuid(), process, owner, GameResourceKind.CpuAffinity, 0, 0)
            {
                OriginalCpuSets = [.. original],
                AppliedCpuSets = [.. desired]
            };
            recovery.Save(change);
            changes.Add((process, GameResourceKind.CpuAffinity), change);
            var write = handle.WriteCpuSets(original, desired);
            if (write is ResourceWrite.Conflict)
            {
                Complete(change, "ApplyConflict");
                return;
            }
            var after = handle.Read();
            if (write is ResourceWrite.Applied && after.Lifetime is ResourceLifetime.Alive && after.Owner == owner && SameCpuSets(handle.ReadCpuSets(), desired))
                Report(process, GameResourceKind.CpuAffinity, "Applied");
            else
            {
                // An unconfirmed affinity write is marked retiring, so the next Reconcile restores
                // it.
                retiring.Add((process, GameResourceKind.CpuAffinity));
                Report(process, GameResourceKind.CpuAffinity, "ApplyUnconfirmed");
            }
        }
        catch (Exception ex) when (Recoverable(ex))
        {
            // Marks retiring only when the record was already held; an exception before the save
            // leaves nothing to undo.
            if (changes.ContainsKey((process, GameResourceKind.CpuAffinity)))
                retiring.Add((process, GameResourceKind.CpuAffinity));
            Report(process, GameResourceKind.CpuAffinity, "ApplyFailed:" + ex.GetType().Name);
        }
    }

    private void RestoreCpuAffinity(ResourceChange change)
    {
        try
        {
            if (change.CompletionState is { } completion)
            {
                Complete(change, completion);
                return;
            }
            using var handle = adapter.OpenCpuSets(change.Process);
            var current = handle.Read();
            if (current.Lifetime is ResourceLifetime.Exited) { Complete(change, "Expired"); return; }
            // Sets are read only for a live, same-owner process whose record has both stored sets.
            // Otherwise value stays null and the record waits.
            var value = current.Lifetime is ResourceLifetime.Alive && current.Owner == owner && change.OriginalCpuSets is not null && change.AppliedCpuSets is not null ? handle.ReadCpuSets() : null;
            if (value is null)
            {
                Report(change.Process, change.Kind, "RecoveryPending");
                return;
            }
            if (SameCpuSets(value, change.OriginalCpuSets))
            {
                Complete(change, "Restored");
                return;
            }
            if (!SameCpuSets(value, change.AppliedCpuSets))
            {
                Complete(change, "ExternalChangePreserved");
                return;
            }
            var write = handle.WriteCpuSets(change.AppliedCpuSets!, change.OriginalCpuSets!);
            var after = handle.Read();
            // On restore, a Conflict means the sets moved meanwhile, so they are kept and the
            // record is closed.
            if (after.Lifetime is ResourceLifetime.Exited) Complete(change, "Expired");
            else if (write is ResourceWrite.Conflict) Complete(change, "ExternalChangePreserved");
            else if (write is ResourceWrite.Applied && after.Lifetime is ResourceLifetime.Alive && after.Owner == owner && SameCpuSets(handle.ReadCpuSets(), change.OriginalCpuSets))
                Complete(change, "Restored");
            else Report(change.Process, change.Kind, "RecoveryPending");
        }
        catch (Exception ex) when (Recoverable(ex)) { Report(change.Process, change.Kind, "RecoveryFailed:" + ex.GetType().Name); }
    }

    /// <summary>
    /// Compares as sets, and a null left gives false. For example, [1,3,3] and [3,1] are equal.
    /// </summary>
    internal static bool SameCpuSets(uint[]? left, uint[]? right) => left is not null && left.ToHashSet().SetEquals(right!);
    /// <summary>
    /// The completed record is stored first, then removed, then dropped from memory. If Save
    /// throws, it stays in changes for Restore to retry; if removal fails, the constructor clears
    /// the stored completed record on the next load.
    /// </summary>
    private void Complete(ResourceChange change, string state)
    {
        var completed = change with { CompletionState = state };
        changes[(change.Process, change.Kind)] = completed;
        recovery.Save(completed);
        RemoveCompleted(change);
        changes.Remove((change.Process, change.Kind));
        retiring.Remove((change.Process, change.Kind));
        Report(change.Process, change.Kind, state);
    }
    private void RemoveCompleted(ResourceChange change)
    {
        // Failures are ignored because the completion state was already saved.
        try { recovery.Remove(change.Id); }
        catch (Exception e) when (Recoverable(e)) { }
    }
    private void Report(ResourceProcess process, GameResourceKind kind, string state)
    {
        var key = (process, kind);
        // A repeated state neither replaces the report nor clears the snapshot.
        if (reports.TryGetValue(key, out var previous) && previous.State == state) return;
        reports[key] = new(process, kind, state);
        reportSnapshot = null;
    }
    /// <summary>
    /// The apply and restore paths turn only these exception types into reports; any other
    /// propagates to the caller.
    /// </summary>
    private static bool Recoverable(Exception e) => e is IOException or UnauthorizedAccessException or InvalidOperationException or Win32Exception or JsonException;
}

/// <summary>
/// Owner checks compare SID and session by record value equality.
/// </summary>
internal sealed record OptimizationOwner(string UserSid, int WindowsSessionId);

/// <summary>
/// Identity includes birth time and image path, so a reused PID for a new process forms a different
/// key.
/// </summary>
internal sealed record ResourceProcess(uint Pid, long BirthUtcTicks, string ImagePath)
{
    internal static ResourceProcess From(uint pid, long birth, string path)
    {
        // Rejects pid 0 and any birth tick not strictly between the Unix epoch and
        // DateTime.MaxValue.
        if (pid is 0 || birth <= DateTime.UnixEpoch.Ticks || birth >= DateTime.MaxValue.Ticks) throw new ArgumentException("PROCESS_BIRTH_REQUIRED");
        // Upper-casing the normalized path makes paths that differ only in case produce equal
        // records.
        return new(pid, birth, DorroTia.Client.Product.Discovery.DiscoveryPath.Normalize(path).ToUpperInvariant());
    }
}

internal sealed record ExecutionQos(uint Version, uint ControlMask, uint StateMask)
{
    /// <summary>
    /// Only version 1 with no bits outside 0 and 2 (mask 5) in either mask counts as supported. For
    /// example, ControlMask 4 passes and ControlMask 2 fails.
    /// </summary>
    internal bool Supported => Version is 1 && ((ControlMask | StateMask) & ~5u) is 0;
    /// <summary>
    /// Packs bit 0 of ControlMask into bit 0 and bit 0 of StateMask into bit 1. For example,
    /// Control 1 and State 0 give 1, and both 1 give 3.
    /// </summary>
    internal uint ExecutionBits => (ControlMask & 1) | ((StateMask & 1) << 1);
    /// <summary>
    /// Reverses ExecutionBits and keeps all other bits. For example, Control 5 and State 4 with
    /// bits 2 become Control 4 and State 5.
    /// </summary>
    internal ExecutionQos WithExecution(uint bits) => this with
    {
        ControlMask = (ControlMask & ~1u) | (bits & 1),
        StateMask = (StateMask & ~1u) | ((bits >> 1) & 1)
    };
}
