/*
 * Keeps an in-memory model of processes keyed by ProcessInstanceKey. It holds a parent/child
 * graph, a map from each PID to its live instance, and an index of QualifiedPsn nodes by PID and
 * birth time. AddOrUpdate merges observations into existing nodes or inserts new ones; when
 * another instance owns the same PID it first tries to reconcile a CreationTimeFallback key with a
 * QualifiedPsn key whose birth time matches, and otherwise tombstones the older instance. Dead or
 * non-current nodes without children are removed bottom-up, and each removal is reported through
 * the retirement callback. Removal is deferred inside input batches, and during an observation
 * rebuild it waits for FinishObservationRebuild.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace DorroTia.Client.Service.ProcessTree;

/// <summary>
/// Thread-unsafe dictionary-based O(1) flat process tree for managing process lifecycle.
/// </summary>
public sealed class FlatProcessTree
{
    /// <summary>
    /// Invoked with each key that RetireUnused removes; it is null when the public parameterless
    /// constructor is used, so retirements are then not reported.
    /// </summary>
    private readonly Action<ProcessInstanceKey>? _instanceRetired;
    /// <summary>
    /// Set between BeginObservationRebuild and FinishObservationRebuild; while it is set, Tombstone
    /// neither retires nor queues nodes, and FinishInputBatch discards its queue.
    /// </summary>
    private bool _rebuilding;
    /// <summary>
    /// Nesting depth of BeginInputBatch calls; while it is above zero, Tombstone queues nodes in
    /// _batchRetirements instead of retiring them at once.
    /// </summary>
    private int _inputBatchDepth;
    internal FlatProcessTree(Action<ProcessInstanceKey> instanceRetired)
    {
        _instanceRetired = instanceRetired;
    }
    /// <summary>
    /// True only when a different instance currently owns key's PID in the live map and that
    /// instance has no children; false when the PID has no live owner or the owner is key itself.
    /// </summary>
    internal bool CanRetireForPidReuse(ProcessInstanceKey key)
    {
        var current = FindLiveByPid(key.ProcessId);
        return current is not null
            && current.Key != key
            && current.Children.Count == 0;
    }
    /// <summary>
    /// Primary store of every tracked node by exact instance key, tombstoned nodes included until
    /// they are retired.
    /// </summary>
    private readonly Dictionary<ProcessInstanceKey, ProcessNode> _nodes = [];
    /// <summary>
    /// At most one key per PID, so inserting a new instance for a reused PID replaces the previous
    /// entry.
    /// </summary>
    private readonly Dictionary<uint, ProcessInstanceKey> _livePidMap = [];
    /// <summary>
    /// Lets a CreationTimeFallback key find its QualifiedPsn counterpart; a bucket holding more
    /// than one node makes that birth ambiguous.
    /// </summary>
    private readonly Dictionary<(uint ProcessId, DateTime BirthUtc), HashSet<ProcessNode>>
         _qualifiedBirthIndex = [];

    public FlatProcessTree()
    {
    }

    /// <summary>Total count of nodes currently tracked in the tree (including dead historical nodes).</summary>
    public int Count => _nodes.Count;

    /// <summary>Count of live (non-exited) nodes.</summary>
    public int LiveCount => _livePidMap.Count;

    /// <summary>Read-only view of all currently tracked nodes. Use with caution as it contains tombstoned nodes.</summary>
    public IReadOnlyCollection<ProcessNode> AllNodes => _nodes.Values;
    /// <summary>
    /// Nodes tombstoned while a batch is open; they are retired together when the outermost batch
    /// finishes with a drained queue.
    /// </summary>
    private readonly List<ProcessNode> _batchRetirements = [];


    /// <summary>
    /// Resets the entire process tree, clearing all tracked nodes and PID mappings.
    /// </summary>
    public void Clear()
    {
        // Ends any rebuild and drops queued retirements without invoking the callback;
        // _inputBatchDepth is not reset.
        _rebuilding = false;
        _batchRetirements.Clear();
        _nodes.Clear();
        _qualifiedBirthIndex.Clear();
        _livePidMap.Clear();
    }
    /// <summary>
    /// Only nodes that AddOrUpdate sees again before FinishObservationRebuild become current and
    /// reclaim their PID in the live map; the rest are candidates for retirement.
    /// </summary>
    internal void BeginObservationRebuild()
    {
        _rebuilding = true;
        _livePidMap.Clear();
        foreach (var node in _nodes.Values)
            node.IsCurrent = false;
    }
    /// <summary>
    /// Every node that was not re-observed, or that has exited, goes to RetireUnused; childless
    /// ones go at once, and that may free their parents in turn.
    /// </summary>
    internal void FinishObservationRebuild()
    {
        _rebuilding = false;
        // ToArray takes a copy first because RetireUnused removes entries from _nodes, which would
        // break enumerating the dictionary directly.
        foreach (var node in _nodes.Values.Where(n => !n.IsCurrent || !n.IsAlive).ToArray())
            RetireUnused(node);
    }
    /// <summary>
    /// Each call must be paired with FinishInputBatch.
    /// </summary>
    internal void BeginInputBatch() => _inputBatchDepth++;
    /// <summary>
    /// Returns true only when the outermost finish, with a drained queue, removed at least one
    /// node. Example: Begin, Begin, Finish(true) leaves depth 1 and returns false; a later
    /// Finish(false) reaches depth 0 but still returns false and keeps the queue.
    /// </summary>
    internal bool FinishInputBatch(bool queueDrained)
    {
        if (--_inputBatchDepth != 0 || !queueDrained)
            return false;
        var before = _nodes.Count;
        // During a rebuild the queued nodes are dropped here; because they are not alive,
        // FinishObservationRebuild retires them anyway.
        if (!_rebuilding)
            foreach (var node in _batchRetirements)
                RetireUnused(node);
        _batchRetirements.Clear();
        return before != _nodes.Count;
    }
    /// <summary>
    /// Removes the node while it is dead or not current, has no children and is still the exact
    /// object stored under its key, then repeats on its parent. Example: dead A is the parent of
    /// dead B, which is the parent of dead leaf C; retiring C removes C, then B, then A. The loop
    /// stops at the first node that is alive and current or that still has children.
    /// </summary>
    private void RetireUnused(ProcessNode node)
    {
        // ReferenceEquals keeps this from removing a different object stored under the same key.
        while ((!node.IsAlive || !node.IsCurrent)
               && node.Children.Count == 0
               && _nodes.TryGetValue(node.Key, out var existing)
               && ReferenceEquals(existing, node)
               && _nodes.Remove(node.Key))
        {
            // The index entry is removed before the callback runs, so the callback sees the node
            // already gone from the index.
            UnindexBirth(node);
            _instanceRetired?.Invoke(node.Key);
            // Stops when the node has no parent key or the parent is no longer tracked.
            if (node.ParentKey is not { } parentKey
                || !_nodes.TryGetValue(parentKey, out var parent))
                break;
            parent.RemoveChild(node.Key);
            node = parent;
        }
    }
    /// <summary>
    /// Since &amp;&amp; binds tighter than ||, this reads as: the keys are equal, or they share a
    /// PID, come from different sources and both carry the same non-default birth time. Example:
    /// PID 42 as QualifiedPsn born T and PID 42 as CreationTimeFallback born T gives true; if one
    /// birth is null it gives false.
    /// </summary>
    internal static bool SameBirth(ProcessInstanceKey a, DateTime? at, ProcessInstanceKey b, DateTime? bt)
        => a == b || a.ProcessId == b.ProcessId
           && a.Source != b.Source && at.HasValue && bt.HasValue
           && at.Value != default && at.Value == bt.Value;
    /// <summary>
    /// Only QualifiedPsn nodes with a known creation time are indexed; because the bucket is a
    /// HashSet, indexing the same node again on every update adds nothing.
    /// </summary>
    private void IndexBirth(ProcessNode node)
    {
        if (node.Key.Source != ProcessIdentitySource.QualifiedPsn
            || node.CreateTimeUtc is not { } birth)
            return;
        var identity = (node.ProcessId, birth);
        if (!_qualifiedBirthIndex.TryGetValue(identity, out var nodes))
            _qualifiedBirthIndex[identity] = nodes = [];
        nodes.Add(node);
    }
    private void UnindexBirth(ProcessNode node)
    {
        // Uses the same test as IndexBirth so that only nodes that could have been indexed are
        // looked up.
        if (node.Key.Source != ProcessIdentitySource.QualifiedPsn
            || node.CreateTimeUtc is not { } birth)
            return;
        var identity = (node.ProcessId, birth);
        if (!_qualifiedBirthIndex.TryGetValue(identity, out var nodes))
            return;
        nodes.Remove(node);
        // Empty buckets are removed so they do not collect in the index.
        if (nodes.Count == 0)
            _qualifiedBirthIndex.Remove(identity);
    }
    /// <summary>
    /// True when a fallback key's birth matches more than one QualifiedPsn node with the same PID,
    /// so it cannot be tied to one qualified instance.
    /// </summary>
    internal bool HasAmbiguousFallbackBirth(ProcessInstanceKey key, DateTime? born)
        => key.Source == ProcessIdentitySource.CreationTimeFallback && born is { } at
           && _qualifiedBirthIndex.TryGetValue(
               (key.ProcessId, at), out var nodes) && nodes.Count > 1;
    /// <summary>
    /// An exact key match wins. Otherwise a usable UTC birth time is required: a QualifiedPsn key
    /// looks up the fallback key built from its PID and birth, and any other source gets the single
    /// qualified node indexed under that PID and birth, or null when there is none or more than
    /// one.
    /// </summary>
    internal ProcessNode? IdentityCandidate(ProcessInstanceKey key, DateTime? born)
    {
        if (_nodes.TryGetValue(key, out var node))
            return node;
        // Default, MaxValue and non-UTC birth times cannot identify an instance.
        if (born is not { } at
            || at == default || at == DateTime.MaxValue
            || at.Kind != DateTimeKind.Utc)
            return null;
        if (key.Source == ProcessIdentitySource.QualifiedPsn)
            return _nodes.GetValueOrDefault(ProcessInstanceKey.FromCreationTime(key.ProcessId, at));
        return _qualifiedBirthIndex.TryGetValue((key.ProcessId, at), out var stable) && stable.Count == 1
            ? stable.First()
            : null;
    }
    /// <summary>
    /// Decides, without changing anything, whether newKey may take over an existing node. An exact
    /// match passes. Otherwise only a fallback-to-qualified or qualified-to-fallback change is
    /// allowed, and both sides must resolve to the same birth time.
    /// </summary>
    public bool CanReconcile(ProcessInstanceKey newKey, DateTime? createTimeUtc, out ProcessNode? prospectiveNode)
    {
        prospectiveNode = null;
        if (!newKey.IsValid)
            return false;

        var oldNode = IdentityCandidate(newKey, createTimeUtc);
        if (oldNode == null)
            return false;

        var oldKey = oldNode.Key;
        if (oldKey == newKey)
        {
            prospectiveNode = FindByKey(oldKey);
            return true;
        }
        if (!_nodes.TryGetValue(oldKey, out var node))
            return false;

        // Only allow reconciliation in allowed transitions
        bool isCreationTimeUpgrade = oldKey.Source == ProcessIdentitySource.CreationTimeFallback && newKey.Source == ProcessIdentitySource.QualifiedPsn;
        bool isQualifiedDowngrade = oldKey.Source == ProcessIdentitySource.QualifiedPsn && newKey.Source == ProcessIdentitySource.CreationTimeFallback;

        if (!isCreationTimeUpgrade && !isQualifiedDowngrade)
        {
            return false;
        }
        // The stored side prefers the node's CreateTimeUtc over the old key's birth; the incoming
        // side prefers the supplied time over newKey's; default counts as unknown. Example: a node
        // with no time, an old key born T, no supplied time and a new key born T gives a match.
        var storedTime = node.CreateTimeUtc ?? (oldKey.CreateTimeUtc == default ? (DateTime?)null : oldKey.CreateTimeUtc);
        var incomingTime = createTimeUtc is { } incoming && incoming != default
            ? incoming
            : (newKey.CreateTimeUtc == default ? (DateTime?)null : newKey.CreateTimeUtc);
        // An unknown birth on either side refuses reconciliation rather than guessing.
        if (!storedTime.HasValue || !incomingTime.HasValue || storedTime.Value != incomingTime.Value)
        {
            return false;
        }
        prospectiveNode = node;
        return true;
    }
    /// <summary>
    /// Throws if oldKey is not tracked. Only an upgrade from fallback to qualified changes
    /// anything; equal keys and a downgrade return the node untouched, so a qualified key is kept.
    /// On an upgrade the node is rekeyed in _nodes, the live map, the birth index, its children's
    /// parent keys and its parent's child set.
    /// </summary>
    public ProcessNode CommitReconciliation(ProcessInstanceKey oldKey, ProcessInstanceKey newKey, DateTime? createTimeUtc)
    {
        if (!_nodes.TryGetValue(oldKey, out var node))
        {
            throw new KeyNotFoundException($"Process instance {oldKey} not found for reconciliation.");
        }

        if (oldKey == newKey)
        {
            return node;
        }

        // Only allow reconciliation in allowed transitions: CreationTimeFallback -> QualifiedPsn
        bool isCreationTimeUpgrade = oldKey.Source == ProcessIdentitySource.CreationTimeFallback && newKey.Source == ProcessIdentitySource.QualifiedPsn;
        bool isQualifiedDowngrade = oldKey.Source == ProcessIdentitySource.QualifiedPsn && newKey.Source == ProcessIdentitySource.CreationTimeFallback;

        if (isQualifiedDowngrade)
        {
            return node;
        }

        if (!isCreationTimeUpgrade)
        {
            return node;
        }

        // Update dictionary mappings for the key rename
        _nodes.Remove(oldKey);
        node.Key = newKey;
        _nodes[newKey] = node;

        // Only a node that currently owns its PID is re-pointed in the live map, under newKey's
        // PID.
        if (node.IsCurrent && node.IsAlive)
            _livePidMap[newKey.ProcessId] = newKey;

        // The birth time is filled only when it is unknown, preferring the supplied time over the
        // key's.
        var createTime = createTimeUtc is { } supplied && supplied != default
            ? supplied
            : (newKey.CreateTimeUtc == default ? (DateTime?)null : newKey.CreateTimeUtc);
        if (createTime.HasValue && node.CreateTimeUtc is null)
            node.CreateTimeUtc = createTime.Value;
        // The node is now QualifiedPsn, so it enters the birth index.
        IndexBirth(node);

        // Update children parent keys
        foreach (var childKey in node.Children)
        {
            // Children that are no longer tracked are skipped.
            if (_nodes.TryGetValue(childKey, out var child))
            {
                child.ParentKey = newKey;
            }
        }

        // Update parent's children collection
        if (node.ParentKey.HasValue)
        {
            if (_nodes.TryGetValue(node.ParentKey.Value, out var parent))
            {
                // The parent's child set swaps the old key for the new one, so upward and downward
                // links stay consistent.
                parent.RemoveChild(oldKey);
                parent.AddChild(newKey);
            }
        }

        return node;
    }
    /// <summary>
    /// Runs CanReconcile, then repeats the candidate lookup to get the old key and commits. It also
    /// returns true when the commit changes nothing, as for an exact match or a downgrade.
    /// </summary>
    public bool TryReconcile(ProcessInstanceKey newKey, DateTime? createTimeUtc, out ProcessNode? node)
    {
        node = null;
        if (!CanReconcile(newKey, createTimeUtc, out _))
            return false;

        var oldNode = IdentityCandidate(newKey, createTimeUtc);
        if (oldNode == null)
            return false;

        var oldKey = oldNode.Key;

        node = CommitReconciliation(oldKey, newKey, createTimeUtc);
        return true;
    }
    /// <summary>
    /// Adds or updates a process node.
    /// </summary>
    public ProcessNode AddOrUpdate(
        ProcessInstanceKey key,
        ProcessInstanceKey? parentKey,
        uint? parentPidHint,
        string imageName,
        string? imagePath = null,
        string? commandLine = null,
        DateTime? createTimeUtc = null)
        => AddOrUpdate(
            key, parentKey, parentPidHint, imageName, imagePath, commandLine, createTimeUtc, out _);
    public ProcessNode AddOrUpdate(
        ProcessInstanceKey key,
        ProcessInstanceKey? parentKey,
        uint? parentPidHint,
        string imageName,
        string? imagePath,
        string? commandLine,
        DateTime? createTimeUtc,
        out bool modified,
        bool hasResolverMetadata = false)
    {
        // modified reports whether any tracked state changed.
        modified = false;
        if (!key.IsValid)
        {
            throw new ArgumentException("Key must be valid.", nameof(key));
        }

        // Validate contradictions against ProcessInstanceKey creation time
        if (createTimeUtc.HasValue)
        {
            // default equals DateTime.MinValue, so both checks reject the same value.
            if (createTimeUtc.Value == default || createTimeUtc.Value == DateTime.MinValue || createTimeUtc.Value == DateTime.MaxValue)
            {
                throw new ArgumentException("When provided, creation time must be a valid timestamp.", nameof(createTimeUtc));
            }
            if (createTimeUtc.Value.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException("When provided, creation time must have DateTimeKind.Utc.", nameof(createTimeUtc));
            }

            // A key that carries its own birth time fixes it; a supplied time must agree with it.
            if (key.CreateTimeUtc != default && key.CreateTimeUtc != createTimeUtc.Value)
            {
                throw new ArgumentException("Provided creation time cannot contradict the creation time already carried by the ProcessInstanceKey.", nameof(createTimeUtc));
            }
        }

        // Existing node: contradictions in birth time or parent throw, then missing data is filled
        // in.
        if (_nodes.TryGetValue(key, out var existingNode))
        {
            // Defensive validation: ensure key's creation time matches existing node's creation time if both available
            if (key.CreateTimeUtc != default)
            {
                if (existingNode.CreateTimeUtc.HasValue && existingNode.CreateTimeUtc.Value != key.CreateTimeUtc)
                {
                    throw new ArgumentException("Incoming key creation timestamp contradicts existing node creation time.", nameof(key));
                }
            }

            if (createTimeUtc.HasValue)
            {
                if (existingNode.CreateTimeUtc.HasValue && existingNode.CreateTimeUtc.Value != createTimeUtc.Value)
                {
                    throw new ArgumentException("Provided creation time contradicts the existing node creation time.", nameof(createTimeUtc));
                }
            }

            // Defensive validation of parentKey
            if (parentKey.HasValue)
            {
                // A parent can be set only once; a different parent throws instead of re-parenting
                // the node.
                if (existingNode.ParentKey.HasValue)
                {
                    if (existingNode.ParentKey.Value != parentKey.Value)
                    {
                        throw new ArgumentException("Provided parent key contradicts existing node parent.", nameof(parentKey));
                    }
                }
                else
                {
                    if (parentKey.Value == key)
                    {
                        throw new ArgumentException("A process cannot be its own parent.", nameof(parentKey));
                    }
                    // The cycle check applies only to a tracked parent; an untracked parent is
                    // later ignored, at the attach step.
                    if (_nodes.ContainsKey(parentKey.Value))
                    {
                        // Prospective cycle check if we attach parentKey -> key
                        if (IsDescendantOf(parentKey.Value, key))
                        {
                            throw new ArgumentException("Attaching parent would create an ancestry cycle.", nameof(parentKey));
                        }
                    }
                }
            }

            // A node left non-current by a rebuild becomes current again and reclaims its PID; a
            // tombstoned node is not revived.
            if (existingNode.IsAlive && !existingNode.IsCurrent)
            {
                existingNode.IsCurrent = true;
                _livePidMap[existingNode.ProcessId] = existingNode.Key;
                modified = true;
            }

            // Update creation time if resolver had it and node didn't
            if (key.CreateTimeUtc != default)
            {
                if (!existingNode.CreateTimeUtc.HasValue)
                {
                    existingNode.CreateTimeUtc = key.CreateTimeUtc;
                    modified = true;
                }
            }
            else if (createTimeUtc.HasValue)
            {
                if (!existingNode.CreateTimeUtc.HasValue)
                {
                    existingNode.CreateTimeUtc = createTimeUtc.Value;
                    modified = true;
                }
            }

            // An update with resolver metadata, or one for a node that has none, overwrites the
            // image fields with any non-empty value; otherwise only empty fields are filled, so
            // values from the resolver are kept.
            if (hasResolverMetadata || !existingNode.HasResolverMetadata)
            {
                if (!string.IsNullOrEmpty(imageName) && existingNode.ImageName != imageName)
                {
                    existingNode.ImageName = imageName;
                    modified = true;
                }
                if (!string.IsNullOrEmpty(imagePath) && existingNode.ImagePath != imagePath)
                {
                    existingNode.ImagePath = imagePath;
                    modified = true;
                }
            }
            else
            {
                if (string.IsNullOrEmpty(existingNode.ImageName) && !string.IsNullOrEmpty(imageName))
                {
                    existingNode.ImageName = imageName;
                    modified = true;
                }
                if (string.IsNullOrEmpty(existingNode.ImagePath) && !string.IsNullOrEmpty(imagePath))
                {
                    existingNode.ImagePath = imagePath;
                    modified = true;
                }
            }
            // Once set, the flag is never cleared here.
            if (hasResolverMetadata)
                existingNode.HasResolverMetadata = true;

            // The command line is replaced by any different non-empty value, whatever the metadata
            // flag.
            if (!string.IsNullOrEmpty(commandLine) && existingNode.CommandLine != commandLine)
            {
                existingNode.CommandLine = commandLine;
                modified = true;
            }

            // Late attachment: a node without a parent is linked once that parent becomes tracked.
            if (parentKey.HasValue && existingNode.ParentKey == null && _nodes.ContainsKey(parentKey.Value))
            {
                if (AttachChild(parentKey.Value, key))
                {
                    modified = true;
                }
            }
            // Re-indexed in case this call just filled in the birth time.
            IndexBirth(existingNode);
            return existingNode;
        }

        // New key: the parent checks match the existing-node path.
        if (parentKey.HasValue)
        {
            if (parentKey.Value == key)
            {
                throw new ArgumentException("A process cannot be its own parent.", nameof(parentKey));
            }
            if (_nodes.ContainsKey(parentKey.Value))
            {
                if (IsDescendantOf(parentKey.Value, key))
                {
                    throw new ArgumentException("Attaching parent would create an ancestry cycle.", nameof(parentKey));
                }
            }
        }

        // Handle a live PID already mapped to a different instance key
        if (_livePidMap.TryGetValue(key.ProcessId, out var existingLiveKey) && existingLiveKey != key)
        {
            // Try reconciling first in case the resolver provided creation time in createTimeUtc but not in key.
            if (TryReconcile(key, createTimeUtc, out var reconciledNode))
            {
                // After reconciliation only empty fields are filled; parentKey and
                // hasResolverMetadata are not applied on this path.
                if (!string.IsNullOrEmpty(imageName) && string.IsNullOrEmpty(reconciledNode.ImageName))
                {
                    reconciledNode.ImageName = imageName;
                    modified = true;
                }

                if (!string.IsNullOrEmpty(imagePath) && string.IsNullOrEmpty(reconciledNode.ImagePath))
                {
                    reconciledNode.ImagePath = imagePath;
                    modified = true;
                }

                if (!string.IsNullOrEmpty(commandLine) && string.IsNullOrEmpty(reconciledNode.CommandLine))
                {
                    reconciledNode.CommandLine = commandLine;
                    modified = true;
                }

                return reconciledNode;
            }
            else
            {
                Tombstone(existingLiveKey);
            }
        }

        // A parent that is not tracked is not linked; only parentPidHint reaches the node.
        ProcessInstanceKey? attachParentKey = null;
        if (parentKey.HasValue && _nodes.ContainsKey(parentKey.Value))
        {
            attachParentKey = parentKey.Value;
        }

        var newNode = new ProcessNode(
            key,
            null,
            parentPidHint,
            imageName,
            imagePath,
            commandLine,
            createTimeUtc,
            hasResolverMetadata);
        // The new node enters all three structures and becomes the live owner of its PID.
        _nodes[key] = newNode;
        IndexBirth(newNode);
        _livePidMap[key.ProcessId] = key;

        if (attachParentKey.HasValue)
        {
            AttachChild(attachParentKey.Value, key);
        }

        modified = true;
        return newNode;
    }

    /// <summary>
    /// Marks a process instance as exited (tombstone) and removes it from the live PID mapping.
    /// </summary>
    public bool Tombstone(ProcessInstanceKey key)
    {
        // Unknown keys return false.
        if (!_nodes.TryGetValue(key, out var node))
            return false;

        // An already-dead node returns false, so its exit time is not reset.
        if (!node.IsAlive)
            return false;

        node.IsAlive = false;
        node.IsCurrent = false;
        // The exit time is the moment Tombstone is called, not a time taken from any event.
        node.ExitTimeUtc = DateTime.UtcNow;

        // Remove from live pid mapping if currently mapped to this exact key
        if (_livePidMap.TryGetValue(key.ProcessId, out var liveKey) && liveKey == key)
        {
            _livePidMap.Remove(key.ProcessId);
        }

        // No retirement during a rebuild, queued inside a batch, immediate otherwise.
        if (!_rebuilding)
            if (_inputBatchDepth > 0)
                _batchRetirements.Add(node);
            else
                RetireUnused(node);
        return true;
    }

    /// <summary>
    /// Checks if the node with given ProcessInstanceKey is a descendant of the candidate ancestor.
    /// Ensures no cycles during checks.
    /// </summary>
    public bool IsDescendantOf(ProcessInstanceKey nodeKey, ProcessInstanceKey candidateAncestor)
    {
        // A node counts as its own descendant, which is how callers reject self-parenting.
        if (nodeKey == candidateAncestor)
        {
            return true;
        }

        // Walks parent keys upward from nodeKey; the visited set ends the walk on a cycle, and an
        // untracked node ends it with false.
        var visited = new HashSet<ProcessInstanceKey> { nodeKey };
        var current = FindByKey(nodeKey);
        while (current != null && current.ParentKey.HasValue)
        {
            var parentKey = current.ParentKey.Value;
            if (parentKey == candidateAncestor)
            {
                return true;
            }

            if (!visited.Add(parentKey))
            {
                break; // Cycle detected
            }
            current = FindByKey(parentKey);
        }

        return false;
    }

    /// <summary>
    /// Attaches a child to a parent, validating cycle-freedom.
    /// </summary>
    public bool AttachChild(ProcessInstanceKey parentKey, ProcessInstanceKey childKey)
    {
        // Both ends must be tracked.
        if (!_nodes.TryGetValue(parentKey, out var parent) || !_nodes.TryGetValue(childKey, out var child))
        {
            return false;
        }

        if (childKey == parentKey)
        {
            return false;
        }

        // Check if child already has a parent
        if (child.ParentKey.HasValue)
        {
            // Same parent but missing from the parent's child set: the link is repaired and true
            // is returned.
            if (child.ParentKey.Value == parentKey)
            {
                // Already attached
                if (!parent.Children.Contains(childKey))
                {
                    parent.AddChild(childKey);
                    return true;
                }
                return false;
            }
            else
            {
                // Already attached to another parent, don't re-parent implicitly
                return false;
            }
        }

        // Cycle check: parent cannot be a descendant of the child
        if (IsDescendantOf(parentKey, childKey))
        {
            // Rejects the link when the parent is the child or lies below it.
            return false;
        }

        // Both directions are set, so ParentKey and Children stay consistent.
        child.ParentKey = parentKey;
        parent.AddChild(childKey);
        return true;
    }
    /// <summary>
    /// Find a process by exact composite key.
    /// </summary>
    public ProcessNode? FindByKey(ProcessInstanceKey key)
    {
        // Tombstoned nodes are found too; an unknown key gives null.
        _nodes.TryGetValue(key, out var node);
        return node;
    }

    /// <summary>
    /// Find the current live process for a given PID.
    /// </summary>
    public ProcessNode? FindLiveByPid(uint pid)
    {
        // Returns only the instance that currently owns the PID.
        if (_livePidMap.TryGetValue(pid, out var key))
        {
            return FindByKey(key);
        }
        return null;
    }

    /// <summary>
    /// Traverses up the ancestry chain from the given node up to 'maxHops' parents.
    /// </summary>
    public IReadOnlyList<ProcessNode> GetAncestors(ProcessInstanceKey key, int maxHops = int.MaxValue)
    {
        // Returns the nearest parent first and stops at maxHops, at an untracked parent or at a
        // repeated key. Example: with a chain C, B, A and maxHops 2, asking for C returns [B, A];
        // a maxHops of 0 or less returns an empty list.
        var ancestors = new List<ProcessNode>();
        var current = FindByKey(key);
        var visited = new HashSet<ProcessInstanceKey> { key };

        while (current != null && current.ParentKey.HasValue && ancestors.Count < maxHops)
        {
            var parentKey = current.ParentKey.Value;
            if (!visited.Add(parentKey))
            {
                break; // Cycle detected
            }

            if (_nodes.TryGetValue(parentKey, out var parentNode))
            {
                ancestors.Add(parentNode);
                current = parentNode;
            }
            else
            {
                break;
            }
        }

        return ancestors;
    }
}
