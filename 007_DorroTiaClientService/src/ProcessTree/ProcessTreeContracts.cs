/*
 * A read-only snapshot of the process tree, filled by its publisher and afterwards only read.
 * Entries are keyed by exact process instance and hold both live and exited processes, while a
 * separate PID map points each live PID at its current instance key. PID lookups go through that
 * map into the entries, the ancestor walk follows ParentKey links from entry to entry, and the
 * descendant test is built on the ancestor walk.
 */
using System;
using System.Collections.Generic;

namespace DorroTia.Client.Service.ProcessTree;

internal sealed record ProcessLifetimeEvidence(
    ProcessLifetimeState State,
    ProcessSnapshotEntry Entry);

public sealed class ProcessSnapshotEntry
{
    public ProcessInstanceKey Key { get; }
    /// <summary>
    /// Derived from Key, so it always matches the instance identity.
    /// </summary>
    public uint ProcessId => Key.ProcessId;

    public ProcessInstanceKey? ParentKey { get; }
    public string ImageName { get; }
    public string ImagePath { get; }
    public string CommandLine { get; }

    public DateTime? CreateTimeUtc { get; }
    public DateTime? ExitTimeUtc { get; }

    public bool IsAlive { get; }

    public bool IsCurrent { get; }

    /// <summary>
    /// Lets GetAncestors tell a true root from an entry whose parent is merely unknown, since both
    /// have a null ParentKey.
    /// </summary>
    public bool HasKnownNoParent { get; }

    public ProcessSnapshotEntry(
        ProcessInstanceKey key,
        ProcessInstanceKey? parentKey,
        string imageName,
        string imagePath,
        string commandLine,
        DateTime? createTimeUtc,
        DateTime? exitTimeUtc,
        bool isAlive,
        bool isCurrent = true,
        bool hasKnownNoParent = false)
    {
        Key = key;
        ParentKey = parentKey;
        ImageName = imageName;
        ImagePath = imagePath;
        CommandLine = commandLine;
        CreateTimeUtc = createTimeUtc;
        ExitTimeUtc = exitTimeUtc;
        IsAlive = isAlive;
        IsCurrent = isCurrent;
        HasKnownNoParent = hasKnownNoParent;
    }
}

/// <summary>
/// 不可变的进程树快照，读端零锁。
/// </summary>
public sealed class ProcessTreeSnapshot
{
    private readonly IReadOnlyDictionary<ProcessInstanceKey, ProcessSnapshotEntry> _entries;
    /// <summary>
    /// Maps a PID only to its current live instance; TryGetLiveInstance also needs the mapped key
    /// to exist in the entries.
    /// </summary>
    private readonly IReadOnlyDictionary<uint, ProcessInstanceKey> _livePidMap;

    public uint Generation { get; }
    public long Version { get; }
    public DateTime PublishedAtUtc { get; }
    public bool IsDegraded { get; }
    public bool RebuildRequired { get; }

    public IReadOnlyDictionary<ProcessInstanceKey, ProcessSnapshotEntry> Entries => _entries;

    public int TotalTrackedCount => _entries.Count;
    /// <summary>
    /// Counts PID map entries, not entries whose IsAlive flag is set.
    /// </summary>
    public int LiveCount => _livePidMap.Count;

    /// <summary>
    /// 发布方构造函数。调用方负责填充不可变集合并在发布后永不修改。
    /// </summary>
    public ProcessTreeSnapshot(
        uint generation,
        long version,
        DateTime publishedAtUtc,
        bool isDegraded,
        bool rebuildRequired,
        IReadOnlyDictionary<ProcessInstanceKey, ProcessSnapshotEntry> entries,
        IReadOnlyDictionary<uint, ProcessInstanceKey> livePidMap)
    {
        Generation = generation;
        Version = version;
        PublishedAtUtc = publishedAtUtc;
        IsDegraded = isDegraded;
        RebuildRequired = rebuildRequired;
        _entries = entries;
        _livePidMap = livePidMap;
    }

    /// <summary>
    /// Uses version 0 and the current time, backed by new empty dictionaries.
    /// </summary>
    public static ProcessTreeSnapshot Empty(uint generation = 0) => new(
        generation,
        0,
        DateTime.UtcNow,
        false,
        false,
        new Dictionary<ProcessInstanceKey, ProcessSnapshotEntry>(),
        new Dictionary<uint, ProcessInstanceKey>());

    /// <summary>
    /// 通过 PID 查找当前存活的实例。
    /// </summary>
    public bool TryGetLiveInstance(uint pid, out ProcessSnapshotEntry? entry)
    {
        if (_livePidMap.TryGetValue(pid, out var key))
        {
            // If the mapped key is missing from the entries, this returns false with entry null.
            return _entries.TryGetValue(key, out entry);
        }

        entry = null;
        return false;
    }

    /// <summary>
    /// 通过精确身份查找实例（含已死亡的）。
    /// </summary>
    public bool TryGetInstance(ProcessInstanceKey key, out ProcessSnapshotEntry? entry) =>
        _entries.TryGetValue(key, out entry);

    public IReadOnlyList<ProcessSnapshotEntry> GetAncestors(
        ProcessInstanceKey key,
        int maxHops = int.MaxValue) =>
        GetAncestors(key, out _, maxHops);

    /// <summary>
    /// Returns ancestors nearest first. Example: for a chain A to B to C, where C has a null parent
    /// and HasKnownNoParent, starting at A yields [B, C] with complete true; with maxHops 1 it
    /// yields [B] and complete stays false.
    /// </summary>
    public IReadOnlyList<ProcessSnapshotEntry> GetAncestors(
        ProcessInstanceKey key,
        out bool complete,
        int maxHops = int.MaxValue)
    {
        complete = false;
        var ancestors = new List<ProcessSnapshotEntry>();
        var cur = key;
        var visited = new HashSet<ProcessInstanceKey> { key }; // 防环路

        // A start key absent from the entries gives an empty list with complete false.
        while (ancestors.Count < maxHops && _entries.TryGetValue(cur, out var entry))
        {
            if (entry.ParentKey is not { } parentKey)
            {
                complete = entry.HasKnownNoParent;
                break;
            }

            // A repeated key means a cycle, so the walk stops without claiming completeness.
            if (!visited.Add(parentKey))
            {
                break;
            }

            if (!_entries.TryGetValue(parentKey, out var parentEntry))
            {
                // 父进程已死亡或尚不可见；返回已知真实父历史，但不宣称链完整。
                break;
            }

            ancestors.Add(parentEntry);
            cur = parentKey;
        }

        return ancestors;
    }

    public bool IsDescendantOf(ProcessInstanceKey candidateChild, ProcessInstanceKey root, int maxHops = int.MaxValue)
    {
        // A key counts as its own descendant, even when it is not in the snapshot.
        if (candidateChild == root)
        {
            return true;
        }

        // If the walk stops early at a missing parent, a cycle or maxHops, a root beyond that
        // point is not found and the result is false.
        var ancestors = GetAncestors(candidateChild, maxHops);
        foreach (var ancestor in ancestors)
        {
            if (ancestor.Key == root)
            {
                return true;
            }
        }

        return false;
    }
}
