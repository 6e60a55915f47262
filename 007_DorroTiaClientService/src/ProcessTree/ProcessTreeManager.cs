/*
 * Keeps an in-memory tree of process instances built from start and stop events, parent
 * resolutions and on-demand identity lookups, and hands out snapshots that are rebuilt only when a
 * read finds them dirty. Every mutator takes one lock and ignores input stamped with a generation
 * other than the current one. Contradictions do not throw; they set the degraded and
 * rebuild-required flags and bump a fault counter. A child whose parent is not in the tree yet
 * waits in the orphan indexes and is attached when that parent starts. A rebuild runs
 * BeginRebuild, then events, then FinishRebuild or AbandonObservationRebuild, and the fault
 * counter decides whether the pass ended clean; lifetime watches follow an instance from a
 * creation-time fallback key to its qualified key and record its exit.
 */
using System.Runtime.CompilerServices;
using DorroTia.Client.Service;

namespace DorroTia.Client.Service.ProcessTree;

public sealed class ProcessTreeManager
{
    /// <summary>
    /// Node storage; the manager's own lookups, cycle checks and reconciliation calls all go to it,
    /// and it receives RemoveOrphanRecord so it can drop a child's orphan bookkeeping itself.
    /// </summary>
    private readonly FlatProcessTree _tree;
    /// <summary>
    /// Guards the tree, the orphan indexes, the flags, the counters and the watch set;
    /// ProcessLifetimeWatch locks it too. Monitor locks are reentrant, which lets
    /// HandleStopEvidence, ResolveProcessNow and ResolveUnresolvedParents call other locked methods
    /// while holding it.
    /// </summary>
    private readonly object _lock = new();

    // Reverse-index dictionaries
    private readonly Dictionary<ProcessInstanceKey, OrphanRecord> _orphansByChildKey = [];
    /// <summary>
    /// Expected parent key to the children waiting for it; DrainOrphansFor reads it when that
    /// parent starts, and HandleStart checks it for cycles before attaching.
    /// </summary>
    private readonly Dictionary<ProcessInstanceKey, HashSet<ProcessInstanceKey>> _orphansByParentKey = [];
    /// <summary>
    /// Parent PID to children that know their parent only by PID; HandleStart's localized
    /// self-parent check asks whether the incoming PID appears here.
    /// </summary>
    private readonly Dictionary<uint, HashSet<ProcessInstanceKey>> _orphansByParentPidHint = [];
    /// <summary>
    /// Holds "caller:line:contradiction=..." from the last SetDegradedLocked call; a parent
    /// mismatch in HandleStart appends the conflicting keys to it.
    /// </summary>
    private string _lastFaultSite = "none";

    /// <summary>
    /// Events stamped with another generation are dropped; BeginRebuild and Reset accept only a
    /// strictly larger value.
    /// </summary>
    private uint _generation;
    /// <summary>
    /// Raised by every MarkDirtyLocked, set back to 0 when a new generation starts, and copied into
    /// each published snapshot.
    /// </summary>
    private long _version;
    private bool _isDegraded;
    private bool _rebuildRequired;
    private bool _isContinuousSourceUnavailable;
    /// <summary>
    /// Raised on every SetDegradedLocked call, contradiction or not; nothing shown resets it, Reset
    /// included, so it can be compared across generations.
    /// </summary>
    private long _faultVersion;
    /// <summary>
    /// Raised only for faults flagged as contradictions, alongside _faultVersion.
    /// </summary>
    private long _contradictionVersion;
    /// <summary>
    /// The _faultVersion value captured by BeginRebuild; FinishRebuild and TryFinishSourceRecovery
    /// treat any difference as a fault during the pass.
    /// </summary>
    private long _rebuildFaultVersion;

    /// <summary>
    /// Set by MarkDirtyLocked; GetCurrentSnapshot republishes on the next read only when it is set,
    /// so a burst of changes costs one rebuild.
    /// </summary>
    private bool _snapshotDirty;
    private ProcessTreeSnapshot _currentSnapshot;

    /// <summary>
    /// The default generation is 1; callers must use larger values for later BeginRebuild or Reset
    /// calls.
    /// </summary>
    public ProcessTreeManager(uint initialGeneration = 1)
    {
        _generation = initialGeneration;
        // The lambda gives the tree a way back into the orphan indexes; FlatProcessTree decides
        // when to call it.
        _tree = new FlatProcessTree(child => RemoveOrphanRecord(child));
        _currentSnapshot = ProcessTreeSnapshot.Empty(_generation);
    }

    /// <summary>
    /// Flag and counter accessors; the internal ones below read under the lock.
    /// </summary>
    public uint Generation { get { return _generation; } }
    public long Version { get { return _version; } }
    public bool IsDegraded { get { return _isDegraded; } }
    public bool RebuildRequired { get { return _rebuildRequired; } }
    internal long FaultVersion { get { lock (_lock) return _faultVersion; } }
    internal string LastFaultSite { get { lock (_lock) return _lastFaultSite; } }

    /// <summary>
    /// Accepts a process start and returns true when it was taken, even if nothing changed, or
    /// false when it was refused. Checks run in a fixed order: key validity and generation,
    /// ambiguous birth, fallback-to-qualified identity, same-PID conflicts, birth validation,
    /// consistency with the stored node, parent upgrade, self and cycle checks, and orphan
    /// expectations. Only then does it reconcile, store, attach or track an orphan and drain
    /// waiting children. Most refusals also degrade the tree; an invalid key, a stale generation,
    /// an ambiguous birth or a stale same-PID start return false quietly.
    /// </summary>
    public bool HandleStart(uint eventGeneration, ProcessInstanceKey key, ProcessInstanceKey? parentKey, uint? parentPidHint, string imageName, string? imagePath = null, string? commandLine = null, DateTime? createTimeUtc = null, bool hasResolverMetadata = false, bool parentQuerySucceeded = false, bool localizeUnrelatedLiveFailure = false)
    {
        // Checked before taking the lock; an invalid key neither degrades nor bumps the fault
        // counter.
        if (!key.IsValid) return false;

        lock (_lock)
        {
            // Events from an earlier or later generation belong to another pass and are dropped
            // without side effects.
            if (eventGeneration != _generation) return false;

            // An explicit createTimeUtc takes precedence over the birth carried in the key, here
            // and in every later "?? key.CreateTimeUtc". An unknown key whose birth the tree finds
            // ambiguous is refused without degrading.
            if (_tree.FindByKey(key) == null && _tree.HasAmbiguousFallbackBirth(
                key, createTimeUtc ?? key.CreateTimeUtc))
            {
                return false;
            }

            // Reconciliation check upfront
            if (_tree.FindByKey(key) == null && key.Source == ProcessIdentitySource.CreationTimeFallback)
            {
                // A fallback key not in the tree is replaced by a qualified-PSN node the tree
                // holds for the same birth, so the event updates that node instead of adding a
                // second node for the same instance.
                var reconciledCandidate = _tree.IdentityCandidate(key, createTimeUtc ?? key.CreateTimeUtc);
                if (reconciledCandidate != null && reconciledCandidate.Key.Source == ProcessIdentitySource.QualifiedPsn &&
                    FlatProcessTree.SameBirth(reconciledCandidate.Key, reconciledCandidate.CreateTimeUtc, key, createTimeUtc ?? key.CreateTimeUtc))
                {
                    key = reconciledCandidate.Key;
                }
            }

            var existingNode = _tree.FindByKey(key);
            // An existing node that is alive but not current, such as one left after
            // BeginObservationRebuild, is not revived when a different key currently owns its PID
            // live.
            if (existingNode != null && !existingNode.IsCurrent && existingNode.IsAlive)
            {
                var liveNode = _tree.FindLiveByPid(key.ProcessId);
                if (liveNode != null && liveNode.Key != key) return false;
            }

            if (existingNode == null)
            {
                var liveNode = _tree.FindLiveByPid(key.ProcessId);
                // For a new key, a live owner of the PID with a later birth wins. Example: live
                // birth 10:00:05 and incoming key birth 10:00:01 gives false. A key birth of
                // MinValue means unknown and skips this test.
                if (liveNode != null && liveNode.CreateTimeUtc.HasValue)
                {
                    var existingBirth = liveNode.CreateTimeUtc.Value;
                    if (key.CreateTimeUtc > DateTime.MinValue && key.CreateTimeUtc < existingBirth) return false;
                }
            }

            // Reconciliation check upfront
            bool didReconcile = false;
            // Stays default unless CanReconcile finds the node under another key; later steps
            // check and migrate both identities.
            ProcessInstanceKey reconcileOldKey = default;
            if (existingNode == null)
            {
                // The candidate is the same instance stored under a different key. It becomes
                // existingNode, so the consistency checks below apply to it, and its old key is
                // kept for cycle checks and migration.
                if (_tree.CanReconcile(key, createTimeUtc ?? key.CreateTimeUtc, out var candidateNode) && candidateNode != null)
                {
                    didReconcile = true;
                    reconcileOldKey = candidateNode.Key;
                    existingNode = candidateNode;
                }
            }

            if (createTimeUtc.HasValue)
            {
                // MinValue and MaxValue are rejected as births, as is a non-UTC Kind. A known key
                // birth that differs from createTimeUtc is a contradiction; a key birth of
                // MinValue is treated as unknown.
                if (createTimeUtc.Value == DateTime.MinValue || createTimeUtc.Value == DateTime.MaxValue)
                {
                    SetDegradedLocked();
                    return false;
                }
                if (createTimeUtc.Value.Kind != DateTimeKind.Utc)
                {
                    SetDegradedLocked();
                    return false;
                }
                if (key.CreateTimeUtc != DateTime.MinValue && key.CreateTimeUtc != createTimeUtc.Value)
                {
                    SetDegradedLocked();
                    return false;
                }
            }

            if (existingNode != null)
            {
                // A node already marked as having no parent contradicts any incoming parent key or
                // any positive PID hint; a hint of 0 counts as no hint.
                if (existingNode.HasKnownNoParent && (parentKey.HasValue || (parentPidHint.HasValue && parentPidHint.Value > 0)))
                {
                    SetDegradedLocked();
                    return false;
                }

                // The stored birth must agree with both the key's birth and the explicit birth
                // when each is known, so one instance cannot gain a second birth.
                if (key.CreateTimeUtc != DateTime.MinValue && existingNode.CreateTimeUtc != null && existingNode.CreateTimeUtc.Value != key.CreateTimeUtc)
                {
                    SetDegradedLocked();
                    return false;
                }

                if (createTimeUtc.HasValue && existingNode.CreateTimeUtc != null && existingNode.CreateTimeUtc.Value != createTimeUtc.Value)
                {
                    SetDegradedLocked();
                    return false;
                }
            }

            // Upgrade fallback parentKey to qualified if it reconciles
            if (parentKey.HasValue)
            {
                // A fallback parent key missing from the tree is replaced only by a qualified-PSN
                // candidate; any other candidate leaves the fallback key in place, and the parent
                // may then be tracked as an orphan under it.
                var p = parentKey.Value;
                if (p.Source == ProcessIdentitySource.CreationTimeFallback && _tree.FindByKey(p) == null)
                {
                    if (_tree.CanReconcile(p, p.CreateTimeUtc, out var pCandidate) && pCandidate != null)
                    {
                        if (pCandidate.Key.Source == ProcessIdentitySource.QualifiedPsn)
                        {
                            parentKey = pCandidate.Key;
                        }
                    }
                }
            }

            if (parentKey.HasValue)
            {
                // A process named as its own parent, including under its pre-reconciliation key,
                // is always refused.
                if (parentKey.Value == key || (didReconcile && parentKey.Value == reconcileOldKey))
                {
                    // Degrading is skipped only when the caller asks for it and the event touches
                    // nothing already recorded: no stored node, no reconciliation, no live owner
                    // of the PID, and no orphan waiting on this key or PID.
                    if (!(localizeUnrelatedLiveFailure &&
                        existingNode is null &&
                        !didReconcile &&
                        _tree.FindLiveByPid(key.ProcessId) is null &&
                        !_orphansByParentKey.ContainsKey(key) &&
                        !_orphansByParentPidHint.ContainsKey(key.ProcessId)))
                    {
                        SetDegradedLocked();
                    }
                    return false;
                }
                // The tree still stores a reconciled node under its old key until
                // CommitReconciliation runs, so the ancestry walk has to start from that key.
                var childIdentityForCycle = didReconcile && reconcileOldKey.IsValid ? reconcileOldKey : key;
                // Refuses a parent the tree reports as a descendant of this child, since the new
                // edge would close a loop; a parent not yet in the tree is skipped here and
                // checked by TrackOrphan.
                if (_tree.FindByKey(parentKey.Value) != null && _tree.IsDescendantOf(parentKey.Value, childIdentityForCycle))
                {
                    SetDegradedLocked();
                    return false;
                }
            }

            // Orphans may be waiting under either identity of a reconciled node, so both keys are
            // checked.
            var childKeys = new List<ProcessInstanceKey> { key };
            if (didReconcile && reconcileOldKey.IsValid)
            {
                childKeys.Add(reconcileOldKey);
            }

            foreach (var ck in childKeys)
            {
                // Children already waiting for this process as their parent. If the incoming child
                // is among them, or its parent is one of them or sits below one, attaching would
                // form a cycle once DrainOrphansFor runs.
                if (_orphansByParentKey.TryGetValue(ck, out var childIdsExpectingThis))
                {
                    foreach (var childKeyExpecting in childIdsExpectingThis)
                    {
                        if (childKeyExpecting == key || (didReconcile && childKeyExpecting == reconcileOldKey))
                        {
                            SetDegradedLocked();
                            return false;
                        }
                        if (parentKey.HasValue)
                        {
                            if (parentKey.Value == childKeyExpecting || (_tree.FindByKey(parentKey.Value) != null && _tree.IsDescendantOf(parentKey.Value, childKeyExpecting)))
                            {
                                SetDegradedLocked();
                                return false;
                            }
                        }
                    }
                }
            }

            // A stored parent edge is authoritative. A different incoming parent degrades; a
            // matching or missing one reuses the stored edge and clears the PID hint, so the hint
            // branch further down is not taken.
            if (existingNode != null && existingNode.ParentKey != null)
            {
                if (parentKey != null)
                {
                    if (parentKey.Value != existingNode.ParentKey.Value)
                    {
                        SetDegradedLocked();
                        // Appended after SetDegradedLocked wrote the site, so it reads caller,
                        // line and contradiction flag followed by both parents' keys and births in
                        // round-trip ("O") format.
                        _lastFaultSite += $":generation={_generation}:version={_version}:child={key}:storedParent={existingNode.ParentKey.Value}:storedCreated={existingNode.ParentKey.Value.CreateTimeUtc:O}:incomingParent={parentKey.Value}:incomingCreated={parentKey.Value.CreateTimeUtc:O}";
                        return false;
                    }
                }
                parentPidHint = null;
                parentKey = existingNode.ParentKey;
            }

            // The orphan record is looked up under the new key first, then under the old key,
            // because MigrateOrphanKey has not run yet.
            OrphanRecord? existingOrphan = null;
            if (_orphansByChildKey.TryGetValue(key, out var orphanRecordCurrent))
            {
                existingOrphan = orphanRecordCurrent;
            }
            else if (didReconcile && _orphansByChildKey.TryGetValue(reconcileOldKey, out var orphanRecordOld))
            {
                existingOrphan = orphanRecordOld;
            }

            if (existingOrphan != null)
            {
                // A parent arriving now must match what the waiting orphan record expected: the
                // exact key when known, and the PID when only a hint was recorded.
                if (parentKey != null)
                {
                    if (existingOrphan.ExpectedParentKey.HasValue)
                    {
                        if (existingOrphan.ExpectedParentKey.Value != parentKey.Value)
                        {
                            SetDegradedLocked();
                            return false;
                        }
                    }
                    if (existingOrphan.ExpectedParentPidHint.HasValue)
                    {
                        if (parentKey.Value.ProcessId != existingOrphan.ExpectedParentPidHint.Value)
                        {
                            SetDegradedLocked();
                            return false;
                        }
                    }
                }
            }
            else if (existingNode is not null && existingNode.ParentPidHint.HasValue)
            {
                if (existingNode.ParentKey == null && parentKey != null)
                {
                    if (parentKey.Value.ProcessId != existingNode.ParentPidHint.Value)
                    {
                        SetDegradedLocked();
                        return false;
                    }
                }
            }

            // Moving a node to its new key counts as a change even if AddOrUpdate then reports
            // none.
            var treeChanged = didReconcile;

            if (didReconcile)
            {
                // The node moves to the new key first; open watches and orphan records tied to the
                // old key then follow it, so later lookups under the new key find all three.
                var migratedNode = _tree.CommitReconciliation(reconcileOldKey, key, createTimeUtc);
                ReconcileRecognitionWatchesLocked(
                    reconcileOldKey, migratedNode.Key, migratedNode.CreateTimeUtc);
                MigrateOrphanKey(reconcileOldKey, key);
            }

            try
            {
                bool metadataChanged;
                // AddOrUpdate reports through metadataChanged whether stored facts changed. If it
                // throws, the tree is degraded and the start refused.
                var node = _tree.AddOrUpdate(
                    key, parentKey, parentPidHint, imageName, imagePath,
                    commandLine, createTimeUtc, out metadataChanged,
                    hasResolverMetadata);
                if (metadataChanged) treeChanged = true;
                // HasKnownNoParent is set only when the resolver's parent query succeeded and
                // neither the event nor the stored node supplies any parent key or hint.
                if (parentQuerySucceeded && parentKey is null && parentPidHint is null &&
                    node.ParentKey is null && node.ParentPidHint is null &&
                    !node.HasKnownNoParent)
                {
                    // A successful root-parent query establishes
                    // topology authority; it does not create instance
                    // identity.
                    node.HasKnownNoParent = true;
                    treeChanged = true;
                }
            }
            catch (Exception)
            {
                SetDegradedLocked();
                return false;
            }

            if (parentKey.HasValue)
            {
                // A parent already in the tree gets the edge now and any orphan record for the
                // child is dropped. Otherwise the child is tracked as waiting for that key;
                // TrackOrphan returns false only after degrading itself.
                if (_tree.FindByKey(parentKey.Value) != null)
                {
                    if (_tree.AttachChild(parentKey.Value, key)) treeChanged = true;
                    RemoveOrphanRecord(key);
                }
                else
                {
                    if (!TrackOrphan(key, parentKey.Value, parentPidHint))
                    {
                        SetDegradedLocked();
                        return false;
                    }
                }
            }
            else if (parentPidHint.HasValue && parentPidHint.Value > 0)
            {
                var node = _tree.FindByKey(key);
                if (node is null || node.ParentKey is null)
                {
                    if (!TrackOrphan(key, null, parentPidHint.Value))
                    {
                        SetDegradedLocked();
                        return false;
                    }
                }
            }

            // This process may be the parent other records are waiting for; attaching any of them
            // counts as a change.
            if (DrainOrphansFor(key) > 0) treeChanged = true;

            // The version rises at most once per accepted start, and only when something changed.
            if (treeChanged) MarkDirtyLocked();

            return true;
        }
    }

    /// <summary>
    /// Tombstones one exact instance and confirms exit on every watch that matches it; false means
    /// a stale generation, an invalid key, or no change reported by the tree.
    /// </summary>
    public bool HandleStop(uint eventGeneration, ProcessInstanceKey key)
    {
        if (!key.IsValid) return false;
        lock (_lock)
        {
            if (eventGeneration != _generation) return false;
            // The birth is read before Tombstone so watches can be matched on key and birth.
            var stoppedBirth = _tree.FindByKey(key)?.CreateTimeUtc;
            if (_tree.Tombstone(key))
            {
                RecordRecognitionExitLocked(key, stoppedBirth);
                MarkDirtyLocked();
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Links two nodes that are both already in the tree. A missing node returns false without
    /// degrading, and a repeat of the parent already stored returns true without bumping the
    /// version. Known-no-parent, a self edge, a cycle, a different stored parent or a mismatch with
    /// the orphan or node expectation all degrade.
    /// </summary>
    public bool ResolveParent(uint eventGeneration, ProcessInstanceKey childKey, ProcessInstanceKey parentKey)
    {
        if (!childKey.IsValid || !parentKey.IsValid) return false;

        lock (_lock)
        {
            if (eventGeneration != _generation) return false;

            var child = _tree.FindByKey(childKey);
            var parent = _tree.FindByKey(parentKey);

            if (child is null || parent is null) return false;

            if (child.HasKnownNoParent)
            {
                SetDegradedLocked();
                return false;
            }

            if (childKey == parentKey)
            {
                SetDegradedLocked();
                return false;
            }

            if (_tree.IsDescendantOf(parentKey, childKey))
            {
                SetDegradedLocked();
                return false;
            }

            if (child.ParentKey.HasValue)
            {
                if (child.ParentKey.Value == parentKey)
                    return true;
                else
                {
                    SetDegradedLocked();
                    return false;
                }
            }

            // PID-only mismatch validation
            if (_orphansByChildKey.TryGetValue(childKey, out var orphan))
            {
                if (orphan.ExpectedParentKey.HasValue)
                {
                    if (orphan.ExpectedParentKey.Value != parentKey)
                    {
                        SetDegradedLocked();
                        return false;
                    }
                }
                else if (orphan.ExpectedParentPidHint.HasValue)
                {
                    if (parentKey.ProcessId != orphan.ExpectedParentPidHint.Value)
                    {
                        SetDegradedLocked();
                        return false;
                    }
                }
            }
            else if (child.ParentPidHint.HasValue)
            {
                if (parentKey.ProcessId != child.ParentPidHint.Value)
                {
                    SetDegradedLocked();
                    return false;
                }
            }

            // The orphan record is dropped only when the tree reports the edge as newly attached.
            if (_tree.AttachChild(parentKey, childKey))
            {
                RemoveOrphanRecord(childKey);
                MarkDirtyLocked();
                return true;
            }
            return false;
        }
    }

    public ProcessTreeSnapshot CurrentSnapshot
    {
        get { return GetCurrentSnapshot(); }
    }

    /// <summary>
    /// Publishes lazily: the snapshot is rebuilt only if something marked it dirty since the last
    /// read, and otherwise the same snapshot object is returned.
    /// </summary>
    public ProcessTreeSnapshot GetCurrentSnapshot()
    {
        lock (_lock)
        {
            if (_snapshotDirty)
            {
                PublishSnapshotLocked();
                _snapshotDirty = false;
            }
            return _currentSnapshot;
        }
    }

    /// <summary>
    /// Starts a generation-scoped observation pass. Existing tombstones
    /// are retained but cleared of current/facts/index participation so any
    /// survivor discovered by the native enumeration becomes current again.
    /// </summary>
    public void BeginRebuild(uint nextGeneration)
    {
        lock (_lock)
        {
            // Throws before changing anything when the next generation is not strictly larger.
            if (nextGeneration <= _generation)
                throw new ArgumentException("Next generation must be strictly monotonic.", nameof(nextGeneration));

            _generation = nextGeneration;
            // Faults after this point make _faultVersion differ from this baseline, which
            // FinishRebuild reads as an unclean pass.
            _rebuildFaultVersion = _faultVersion;
            _version = 0;
            _tree.BeginObservationRebuild();
            // The flags are set directly and the fault counter is not bumped, so starting a
            // rebuild does not count against the rebuild itself.
            _isDegraded = true;
            _rebuildRequired = true;
            _snapshotDirty = false;
            // Published right away as an empty, degraded snapshot for the new generation; later
            // events mark it dirty and reads then publish the partly surveyed tree with the flags
            // still raised.
            _currentSnapshot = new ProcessTreeSnapshot(
                _generation,
                _version,
                DateTime.UtcNow,
                _isDegraded,
                _rebuildRequired,
                new Dictionary<ProcessInstanceKey, ProcessSnapshotEntry>(),
                new Dictionary<uint, ProcessInstanceKey>());
        }
    }

    /// <summary>
    /// Setting the flag degrades the tree without counting a contradiction. Clearing it leaves the
    /// degraded flags as they are; they clear only through FinishRebuild or
    /// TryFinishSourceRecovery.
    /// </summary>
    public void MarkContinuousSourceUnavailable(bool unavailable)
    {
        lock (_lock)
        {
            _isContinuousSourceUnavailable = unavailable;
            if (unavailable)
            {
                SetDegradedLocked(contradiction: false);
            }
        }
    }

    internal bool ContinuousSourceUnavailable
    {
        get { lock (_lock) return _isContinuousSourceUnavailable; }
    }

    /// <summary>
    /// True only when the source is available and the tree is neither degraded nor waiting for a
    /// rebuild.
    /// </summary>
    internal bool ObserverAvailable
    {
        get
        {
            lock (_lock)
            {
                return !_isContinuousSourceUnavailable && !_isDegraded && !_rebuildRequired;
            }
        }
    }

    /// <summary>
    /// Finishes a rebuild only for the generation and fault counter the caller captured, and only
    /// if no fault happened since BeginRebuild. It clears the unavailable flag, runs FinishRebuild
    /// under the reentrant lock, and returns whether the tree came out clean.
    /// </summary>
    internal bool TryFinishSourceRecovery(uint generation, long faultVersion)
    {
        lock (_lock)
        {
            if (_generation != generation ||
                _faultVersion != faultVersion ||
                _rebuildFaultVersion != faultVersion)
            {
                return false;
            }

            _isContinuousSourceUnavailable = false;
            FinishRebuild();
            return !_isDegraded && !_rebuildRequired;
        }
    }

    /// <summary>
    /// Lets a caller check, without changing anything, that the recovery it observed is still the
    /// latest state and left the tree clean.
    /// </summary>
    internal bool IsRecoveryCurrent(uint generation, long faultVersion)
    {
        lock (_lock)
        {
            return _generation == generation &&
                _faultVersion == faultVersion &&
                !_isContinuousSourceUnavailable &&
                !_isDegraded &&
                !_rebuildRequired;
        }
    }

    /// <summary>
    /// Completes a generation that was surveyed without gaps. The same terminal
    /// path retains losses or exits accumulated during the survey, and it clears
    /// authority when any native probe left the generation contradicted.
    /// </summary>
    public void FinishRebuild()
    {
        lock (_lock)
        {
            // No generation is checked here. The tree stays degraded if the source is still
            // unavailable or any fault happened during the pass. Example: baseline 4, one
            // contradiction during the survey makes 5, which differs from 4, so both flags stay
            // set.
            _tree.FinishObservationRebuild();
            _isDegraded = _isContinuousSourceUnavailable || _faultVersion != _rebuildFaultVersion;
            _rebuildRequired = _isDegraded;
            // Published immediately so readers see the final flags without waiting for another
            // change.
            PublishSnapshotLocked();
        }
    }

    /// <summary>
    /// Ends an observation pass whose source could not complete it. The affected
    /// generation stays degraded and requires a rebuild.
    /// </summary>
    internal void AbandonObservationRebuild(uint expectedGeneration)
    {
        lock (_lock)
        {
            // A late abandon for a generation that was already replaced does nothing.
            if (_generation != expectedGeneration)
            {
                return;
            }

            _tree.FinishObservationRebuild();
            // Counted as a fault without a contradiction, so a later FinishRebuild for this
            // generation also sees it and keeps the tree degraded.
            SetDegradedLocked(contradiction: false);
            MarkDirtyLocked();
        }
    }

    public void Reset(uint nextGeneration)
    {
        lock (_lock)
        {
            // Tree, orphan indexes and flags are cleared, except that a still unavailable source
            // keeps the tree degraded. Lifetime watches, fault counters and the
            // fault site are kept.
            if (nextGeneration <= _generation)
                throw new ArgumentException("Next generation must be strictly monotonic.", nameof(nextGeneration));
            _generation = nextGeneration;
            _version = 0;
            _tree.Clear();
            _orphansByChildKey.Clear();
            _orphansByParentKey.Clear();
            _orphansByParentPidHint.Clear();

            _isDegraded = _isContinuousSourceUnavailable;
            _rebuildRequired = _isDegraded;
            // When the source is still unavailable, the snapshot is marked dirty so the next read
            // republishes it with the current degraded flags.
            _snapshotDirty = _isDegraded;
            _currentSnapshot = ProcessTreeSnapshot.Empty(_generation);
        }
    }

    /// <summary>
    /// Runs under the caller's lock. It records or updates what the child expects as its parent,
    /// either an exact key or a PID hint, and keeps both reverse indexes in step. It returns false
    /// after degrading on a self edge, a cycle with a parent already in the tree, or a clash with
    /// an earlier expectation.
    /// </summary>
    private bool TrackOrphan(ProcessInstanceKey childKey, ProcessInstanceKey? expectedParentKey, uint? expectedParentPidHint)
    {
        if (expectedParentKey.HasValue)
        {
            if (expectedParentKey.Value == childKey)
            {
                SetDegradedLocked();
                return false;
            }
            if (_tree.FindByKey(expectedParentKey.Value) != null && _tree.IsDescendantOf(expectedParentKey.Value, childKey))
            {
                SetDegradedLocked();
                return false;
            }
        }

        // Example of an existing record: a record expecting PID 400 accepts a parent key with PID
        // 400, moves from the hint index to the key index and drops its hint; a parent key with
        // PID 401 degrades. A second, equal key is a no-op.
        if (_orphansByChildKey.TryGetValue(childKey, out var existing))
        {
            // An exact parent expectation must agree with any earlier expectation;
            // it replaces a PID-hint-only expectation.
            if (expectedParentKey.HasValue)
            {
                if (existing.ExpectedParentKey.HasValue)
                {
                    if (existing.ExpectedParentKey.Value != expectedParentKey.Value)
                    {
                        SetDegradedLocked();
                        return false;
                    }
                    return true;
                }

                if (existing.ExpectedParentPidHint.HasValue &&
                    expectedParentKey.Value.ProcessId != existing.ExpectedParentPidHint.Value)
                {
                    SetDegradedLocked();
                    return false;
                }

                existing.ExpectedParentKey = expectedParentKey.Value;
                if (!_orphansByParentKey.TryGetValue(expectedParentKey.Value, out var parentSet))
                {
                    parentSet = [];
                    _orphansByParentKey[expectedParentKey.Value] = parentSet;
                }
                parentSet.Add(childKey);

                if (existing.ExpectedParentPidHint is uint previousHint &&
                    _orphansByParentPidHint.TryGetValue(previousHint, out var previousHintSet))
                {
                    previousHintSet.Remove(childKey);
                    if (previousHintSet.Count == 0)
                    {
                        _orphansByParentPidHint.Remove(previousHint);
                    }
                    existing.ExpectedParentPidHint = null;
                }

                return true;
            }

            // A PID-hint-only expectation follows the latest hint.
            if (expectedParentPidHint.HasValue &&
                expectedParentPidHint.Value > 0 &&
                !existing.ExpectedParentKey.HasValue)
            {
                if (existing.ExpectedParentPidHint != expectedParentPidHint.Value)
                {
                    if (existing.ExpectedParentPidHint is uint existingHint &&
                        _orphansByParentPidHint.TryGetValue(existingHint, out var oldHintSet))
                    {
                        oldHintSet.Remove(childKey);
                        if (oldHintSet.Count == 0)
                        {
                            _orphansByParentPidHint.Remove(existingHint);
                        }
                    }
                    existing.ExpectedParentPidHint = expectedParentPidHint.Value;
                    if (!_orphansByParentPidHint.TryGetValue(expectedParentPidHint.Value, out var newHintSet))
                    {
                        newHintSet = [];
                        _orphansByParentPidHint[expectedParentPidHint.Value] = newHintSet;
                    }
                    newHintSet.Add(childKey);
                }
            }

            return true;
        }

        // A new record is indexed under its expected key when present, otherwise under a positive
        // hint; with neither it lives only in _orphansByChildKey.
        var record = new OrphanRecord(childKey, expectedParentKey, expectedParentPidHint);
        _orphansByChildKey[childKey] = record;

        if (expectedParentKey.HasValue)
        {
            if (!_orphansByParentKey.TryGetValue(expectedParentKey.Value, out var childrenSet))
            {
                childrenSet = [];
                _orphansByParentKey[expectedParentKey.Value] = childrenSet;
            }
            childrenSet.Add(childKey);
        }
        else if (expectedParentPidHint.HasValue && expectedParentPidHint.Value > 0)
        {
            if (!_orphansByParentPidHint.TryGetValue(expectedParentPidHint.Value, out var childrenSet))
            {
                childrenSet = [];
                _orphansByParentPidHint[expectedParentPidHint.Value] = childrenSet;
            }
            childrenSet.Add(childKey);
        }

        return true;
    }

    /// <summary>
    /// Attaches every child waiting for parentKey and returns how many new edges were made. A child
    /// whose attach would form a cycle degrades the tree and keeps its record. A child that fails
    /// to attach but already carries this parent loses its record, and any other failure leaves the
    /// record waiting.
    /// </summary>
    private int DrainOrphansFor(ProcessInstanceKey parentKey)
    {
        int attachedCount = 0;

        if (!_orphansByParentKey.TryGetValue(parentKey, out var children))
        {
            return 0;
        }

        // Stage and process deterministically to avoid mutating during iteration
        var toRemove = new List<ProcessInstanceKey>();
        foreach (var childKey in children)
        {
            if (_tree.IsDescendantOf(parentKey, childKey))
            {
                SetDegradedLocked();
                continue;
            }

            if (_tree.AttachChild(parentKey, childKey))
            {
                attachedCount++;
                toRemove.Add(childKey);
            }
            else
            {
                var childNode = _tree.FindByKey(childKey);
                if (childNode is not null && childNode.ParentKey == parentKey)
                {
                    toRemove.Add(childKey);
                }
            }
        }

        // Removal is staged because RemoveOrphanRecord edits the same set the loop above
        // enumerates.
        foreach (var childKey in toRemove)
        {
            RemoveOrphanRecord(childKey);
        }

        return attachedCount;
    }

    /// <summary>
    /// Does nothing for a child with no record. Otherwise it removes the child from both reverse
    /// indexes and drops sets that become empty, so ContainsKey checks reflect only real waiters.
    /// </summary>
    private void RemoveOrphanRecord(ProcessInstanceKey childKey)
    {
        if (!_orphansByChildKey.Remove(childKey, out var record)) return;

        if (record.ExpectedParentKey.HasValue)
        {
            if (_orphansByParentKey.TryGetValue(record.ExpectedParentKey.Value, out var children))
            {
                children.Remove(childKey);
                if (children.Count == 0)
                {
                    _orphansByParentKey.Remove(record.ExpectedParentKey.Value);
                }
            }
        }
        if (record.ExpectedParentPidHint.HasValue)
        {
            if (_orphansByParentPidHint.TryGetValue(record.ExpectedParentPidHint.Value, out var children))
            {
                children.Remove(childKey);
                if (children.Count == 0)
                {
                    _orphansByParentPidHint.Remove(record.ExpectedParentPidHint.Value);
                }
            }
        }
    }

    /// <summary>
    /// An external fault report: it degrades and bumps the fault counter without counting a
    /// contradiction.
    /// </summary>
    public void MarkDegraded()
    {
        lock (_lock)
        {
            SetDegradedLocked(contradiction: false);
        }
    }

    /// <summary>
    /// The caller name and line come from the caller-info attributes. The fault counter rises on
    /// every call, but the flags and the version change only when the tree was not already fully
    /// degraded, so repeated faults do not churn snapshot versions.
    /// </summary>
    private void SetDegradedLocked(bool contradiction = true, [CallerMemberName] string caller = "", [CallerLineNumber] int line = 0)
    {
        _lastFaultSite = $"{caller}:{line}:contradiction={contradiction}";
        _faultVersion++;
        if (contradiction)
        {
            _contradictionVersion++;
        }
        if (!_isDegraded || !_rebuildRequired)
        {
            _isDegraded = true;
            _rebuildRequired = true;
            MarkDirtyLocked();
        }
    }

    /// <summary>
    /// Every recorded change bumps the version and defers publication to the next read.
    /// </summary>
    private void MarkDirtyLocked()
    {
        _version++;
        _snapshotDirty = true;
    }

    private void PublishSnapshotLocked()
    {
        // Built as new dictionaries each time, sized from the tree's node and live counts, so an
        // earlier snapshot keeps its own maps.
        var dict = new Dictionary<ProcessInstanceKey, ProcessSnapshotEntry>(_tree.Count);
        var pids = new Dictionary<uint, ProcessInstanceKey>(_tree.LiveCount);

        // Every node, tombstones included, is published by its exact instance key;
        // only live current nodes are indexed by PID.
        foreach (var node in _tree.AllNodes)
        {
            var entry = new ProcessSnapshotEntry(
                node.Key, node.ParentKey, node.ImageName, node.ImagePath,
                node.CommandLine, node.CreateTimeUtc, node.ExitTimeUtc,
                node.IsAlive, node.IsCurrent, node.HasKnownNoParent);

            dict[node.Key] = entry;

            if ((node.IsAlive && node.IsCurrent))
            {
                pids[node.ProcessId] = node.Key;
            }
        }

        _currentSnapshot = new ProcessTreeSnapshot(
            _generation,
            _version,
            DateTime.UtcNow,
            _isDegraded,
            _rebuildRequired,
            dict,
            pids);
    }

    /// <summary>
    /// Resolves a process by PID, reconstructing its missing ancestry through the
    /// identity resolver. Parent hops are capped by maxHops, cycle-detected and
    /// require strictly older births. Nothing is added when the generation changed
    /// during resolution or a live same-PID node contradicts a resolved identity
    /// and cannot be reconciled.
    /// </summary>
    public ProcessNode? ResolveProcessNow(
        uint processId,
        IProcessIdentityResolver identityResolver,
        int maxHops = int.MaxValue)
    {
        // Rejects a null resolver and a hop limit below 1 before doing any work.
        ArgumentNullException.ThrowIfNull(identityResolver);
        if (maxHops < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(maxHops));
        }

        // Phase 1: admit only fresh evidence and discover the relation prefix to materialize.
        uint admittedGeneration;
        // Phase 1 only reads the tree under the lock; a PID that already has a live node is
        // returned at once without calling the resolver.
        lock (_lock)
        {
            admittedGeneration = _generation;
            var existingNode = _tree.FindLiveByPid(processId);
            if (existingNode is not null)
            {
                return existingNode;
            }
        }

        // Resolver calls run outside the lock, so the tree can change meanwhile; Phase 2 checks
        // all of it again.
        var subjectIdentity = identityResolver.ResolveProcessIdentity(processId);
        if (subjectIdentity.Key is not { IsValid: true } subjectKey)
        {
            return null;
        }

        var chain = new List<ProcessIdentityEvidence> { subjectIdentity };
        var visited = new HashSet<uint> { processId };
        ProcessInstanceKey? registeredParentKey = null;
        var current = subjectIdentity;

        // Walks up by parent PID. chain.Count includes the subject, so maxHops bounds the
        // ancestors added: with maxHops 1 the loop adds at most one parent. The walk stops at PID
        // 0, a repeated PID, a live node already in the tree, a failed resolution, or a parent
        // that is not strictly older than its child.
        while (chain.Count <= maxHops &&
               current.ParentPidHint is uint hostParentPid && hostParentPid != 0)
        {
            uint parentPid = hostParentPid;

            if (!visited.Add(parentPid))
            {
                break;
            }

            ProcessNode? registeredParent;
            lock (_lock)
            {
                registeredParent = _tree.FindLiveByPid(parentPid);
            }
            if (registeredParent is not null)
            {
                // A registered live parent becomes the top of the chain only if it is strictly
                // older than the current process; otherwise the chain's top is left without a
                // parent key.
                if (registeredParent.CreateTimeUtc is { } registeredParentBirth &&
                    current.CreationTimeUtc is { } currentBirth &&
                    registeredParentBirth < currentBirth)
                {
                    registeredParentKey = registeredParent.Key;
                }
                break;
            }

            var parentIdentity = identityResolver.ResolveProcessIdentity(parentPid);
            if (parentIdentity.Key is not { IsValid: true } parentKey ||
                parentIdentity.CreationTimeUtc is not { } parentBirth ||
                current.CreationTimeUtc is not { } childBirth ||
                parentBirth >= childBirth)
            {
                break;
            }

            chain.Add(parentIdentity);
            current = parentIdentity;
        }

        // Phase 2: publish only if no stopped or launched generation superseded discovery.
        lock (_lock)
        {
            // A rebuild or reset since Phase 1 makes the collected evidence stale, and nothing is
            // added.
            if (_generation != admittedGeneration)
            {
                return null;
            }

            // Every conflict with a live same-PID node is checked before any reconciliation, so a
            // failure leaves the tree untouched. The second loop then reconciles and retargets
            // watches.
            var observedSubject = _tree.FindLiveByPid(processId);
            if (observedSubject is not null &&
                observedSubject.Key != subjectIdentity.Key!.Value &&
                !_tree.CanReconcile(
                    subjectIdentity.Key!.Value,
                    subjectIdentity.CreationTimeUtc,
                    out _))
            {
                return null;
            }

            foreach (var observation in chain)
            {
                var observedKey = observation.Key!.Value;
                var observedLive = _tree.FindLiveByPid(observedKey.ProcessId);
                if (observedLive is not null &&
                    observedLive.Key != observedKey &&
                    !_tree.CanReconcile(
                        observedKey,
                        observation.CreationTimeUtc,
                        out _))
                {
                    return null;
                }
            }

            foreach (var observation in chain)
            {
                var observedKey = observation.Key!.Value;
                var observedLive = _tree.FindLiveByPid(observedKey.ProcessId);
                if (observedLive is not null &&
                    observedLive.Key != observedKey &&
                    !TryReconcileWithRecognitionLocked(
                        observedKey,
                        observation.CreationTimeUtc,
                        out _))
                {
                    return null;
                }
            }

            // The top of the chain hangs under the registered parent found in Phase 1, or under
            // nothing.
            ProcessInstanceKey? reconstructedParentKey = registeredParentKey;

            // Materialize top-down so every stored child already carries its stronger parent.
            for (int evidenceIndex = chain.Count - 1; evidenceIndex >= 0; evidenceIndex--)
            {
                var observation = chain[evidenceIndex];
                var observedKey = observation.Key!.Value;

                // A node already stored under the resolved key is reused and becomes the parent of
                // the next entry down.
                var existing = _tree.FindByKey(observedKey);
                if (existing is not null)
                {
                    reconstructedParentKey = existing.Key;
                    continue;
                }

                var nodeImageName = observation.ImageName ?? string.Empty;
                // Its result is not checked. The next entry names this key as parent either way,
                // and if the key is absent from the tree HandleStart tracks that child as an
                // orphan of it.
                HandleStart(
                    _generation,
                    observedKey,
                    reconstructedParentKey,
                    observation.ParentPidHint,
                    nodeImageName,
                    imagePath: observation.ImagePath,
                    commandLine: null,
                    createTimeUtc: observation.CreationTimeUtc,
                    hasResolverMetadata: true,
                    parentQuerySucceeded: observation.ParentQuerySucceeded);

                reconstructedParentKey = observedKey;
            }

            // Returns null if the subject's own start was refused.
            return _tree.FindByKey(subjectIdentity.Key.Value);
        }
    }

    internal void BeginInputBatch()
    {
        lock (_lock)
        {
            _tree.BeginInputBatch();
        }
    }

    /// <summary>
    /// The tree reports whether closing the batch changed anything; only then is the snapshot
    /// marked dirty.
    /// </summary>
    internal void FinishInputBatch(bool queueDrained)
    {
        lock (_lock)
        {
            if (_tree.FinishInputBatch(queueDrained))
            {
                MarkDirtyLocked();
            }
        }
    }

    /// <summary>
    /// Maps raw stop evidence to a stored instance. It tries the PSN key first, then a
    /// creation-time key built from a usable UTC birth, then a caller-supplied fallback key, but
    /// only when no birth was given and the fallback key's PID matches.
    /// </summary>
    internal bool HandleStopEvidence(
        uint generation,
        uint pid,
        ulong psn,
        DateTime? born,
        ProcessInstanceKey? causalFallbackKey = null)
    {
        lock (_lock)
        {
            if (generation != _generation || pid == 0) return false;
            ProcessNode? existing = null;
            if (psn != 0) existing = _tree.FindByKey(ProcessInstanceKey.FromPsn(pid, psn));
            if (existing == null && born.HasValue &&
                born.GetValueOrDefault() is { } birth &&
                birth != default && birth != DateTime.MaxValue &&
                birth.Kind == DateTimeKind.Utc)
            {
                existing = _tree.FindByKey(ProcessInstanceKey.FromCreationTime(pid, birth));
            }
            if (existing == null && !born.HasValue && causalFallbackKey is { } fallbackKey &&
                fallbackKey.Source == ProcessIdentitySource.CreationTimeFallback &&
                fallbackKey.ProcessId == pid)
            {
                existing = _tree.FindByKey(fallbackKey);
            }
            // A qualified node must carry the same PSN as the evidence before HandleStop runs
            // under the reentrant lock.
            return existing != null && (existing.Key.Source != ProcessIdentitySource.QualifiedPsn || existing.Key.ProcessSequenceNumber == psn) && HandleStop(generation, existing.Key);
        }
    }

    internal void ResolveUnresolvedParents(IProcessIdentityResolver resolver)
    {
        // Live nodes without a parent edge are attached to a resolved, strictly
        // older live parent. Resolution runs outside the lock; every result is
        // revalidated against the tree before it is used.
        uint resolvingGeneration;
        (ProcessInstanceKey Key, DateTime? CreateTime)[] unresolved;
        // Candidates are copied under the lock; each is resolved outside it and checked again
        // before any change.
        lock (_lock)
        {
            resolvingGeneration = _generation;
            unresolved = _tree.AllNodes
                .Where(n => n.IsCurrent && n.IsAlive && n.ParentKey is null &&
                            !n.HasKnownNoParent)
                .Select(n => (n.Key, n.CreateTimeUtc))
                .ToArray();
        }

        foreach (var (key, provenanceBirth) in unresolved)
        {
            var evidence = resolver.ResolveProcessIdentity(key.ProcessId);
            // Evidence whose birth does not match the stored instance describes a different
            // process and is skipped.
            if (evidence.Key is not { } observationKey ||
                evidence.CreationTimeUtc is not { } observedBirth ||
                !FlatProcessTree.SameBirth(key, provenanceBirth, observationKey, observedBirth))
            {
                continue;
            }
            ProcessIdentityEvidence? hostParentEvidence =
                evidence.ParentPidHint is { } hostPid && hostPid != 0
                    ? resolver.ResolveProcessIdentity(hostPid)
                    : null;
            lock (_lock)
            {
                // A generation change ends the whole pass, not just this entry.
                if (resolvingGeneration != _generation) break;
                var node = _tree.FindLiveByPid(key.ProcessId);
                // The live node for the PID must still have this birth and still lack a parent
                // edge, or the entry is skipped.
                if (node is null ||
                    !FlatProcessTree.SameBirth(key, observedBirth, node.Key, node.CreateTimeUtc) ||
                    node.CreateTimeUtc != observedBirth ||
                    node.ParentKey is not null) continue;
                // With no parent PID reported, a successful query marks the node as parentless,
                // but only if the node has no PID hint and is not already marked.
                if (evidence.ParentPidHint is null)
                {
                    if (evidence.ParentQuerySucceeded &&
                        node.ParentPidHint is null && !node.HasKnownNoParent)
                    {
                        // Asynchronous metadata completion may change the facts
                        // revision even when no edge or parent-tuple hypothesis
                        // exists to attach.
                        node.HasKnownNoParent = true;
                        MarkDirtyLocked();
                    }
                    continue;
                }
                ProcessInstanceKey? parentKey = hostParentEvidence?.Key;
                // The resolved parent must carry the reported PID and be strictly older than the
                // child.
                if (parentKey is not { } validParentKey ||
                    hostParentEvidence?.CreationTimeUtc is not { } parentBirth ||
                    validParentKey.ProcessId != evidence.ParentPidHint.Value ||
                    parentBirth >= observedBirth)
                {
                    continue;
                }

                var parent = _tree.FindLiveByPid(validParentKey.ProcessId);
                // Attaches only to the live node with exactly the resolved parent birth;
                // ResolveParent still applies its own contradiction checks, which can degrade the
                // tree.
                if (parent is not null && parent.CreateTimeUtc == parentBirth &&
                    FlatProcessTree.SameBirth(parent.Key, parent.CreateTimeUtc, validParentKey, parentBirth))
                    ResolveParent(resolvingGeneration, node.Key, parent.Key);
            }
        }
    }

    /// <summary>
    /// Renames a key everywhere in the orphan indexes: as a child record, which gets a new
    /// OrphanRecord because ChildKey is read-only, as a member of any waiting set, and as an
    /// expected parent key. Equal keys return at once.
    /// </summary>
    private void MigrateOrphanKey(ProcessInstanceKey oldKey, ProcessInstanceKey newKey)
    {
        if (oldKey == newKey) return;

        if (_orphansByChildKey.Remove(oldKey, out var record))
        {
            var newRecord = new OrphanRecord(newKey, record.ExpectedParentKey, record.ExpectedParentPidHint);
            _orphansByChildKey[newKey] = newRecord;

            if (record.ExpectedParentKey.HasValue)
            {
                if (_orphansByParentKey.TryGetValue(record.ExpectedParentKey.Value, out var children))
                {
                    children.Remove(oldKey);
                    children.Add(newKey);
                }
            }
            if (record.ExpectedParentPidHint.HasValue)
            {
                if (_orphansByParentPidHint.TryGetValue(record.ExpectedParentPidHint.Value, out var children))
                {
                    children.Remove(oldKey);
                    children.Add(newKey);
                }
            }
        }

        // These sweeps repeat the removals made above for the record's own sets; HashSet.Add
        // ignores duplicates, and only set contents change, so the dictionaries can be enumerated
        // while this runs.
        foreach (var kvp in _orphansByParentKey)
        {
            if (kvp.Value.Remove(oldKey))
            {
                kvp.Value.Add(newKey);
            }
        }

        foreach (var kvp in _orphansByParentPidHint)
        {
            if (kvp.Value.Remove(oldKey))
            {
                kvp.Value.Add(newKey);
            }
        }

        // If this was an expected parent for other child records, migrate that dictionary too
        if (_orphansByParentKey.Remove(oldKey, out var childrenSet))
        {
            _orphansByParentKey[newKey] = childrenSet;

            // Also update ExpectedParentKey in child records
            foreach (var childKey in childrenSet)
            {
                if (_orphansByChildKey.TryGetValue(childKey, out var childRecord))
                {
                    childRecord.ExpectedParentKey = newKey;
                }
            }
        }
    }

    /// <summary>
    /// Creates a lifetime watch for an exact process instance. When the tree holds
    /// a matching identity with the same birth, the watch follows that identity.
    /// </summary>
    internal ProcessLifetimeWatch WatchInstance(ProcessInstanceKey key, DateTime? born)
    {
        // Both checks throw before any lookup or registration happens.
        if (!key.IsValid)
        {
            throw new ArgumentException("PROCESS_IDENTITY_REQUIRED", nameof(key));
        }

        if (born.HasValue && (
            born.Value.Kind != DateTimeKind.Utc ||
            born.Value == default ||
            born.Value == DateTime.MaxValue ||
            (key.CreateTimeUtc != default && key.CreateTimeUtc != born.Value)))
        {
            throw new ArgumentException("PROCESS_BIRTH_INVALID", nameof(born));
        }

        lock (_lock)
        {
            // A key with default birth and no born value is looked up with no birth at all.
            var candidate = _tree.IdentityCandidate(key, born ?? (key.CreateTimeUtc == default ? default(DateTime?) : key.CreateTimeUtc));
            if (candidate is not null &&
                FlatProcessTree.SameBirth(key, born ?? key.CreateTimeUtc, candidate.Key, candidate.CreateTimeUtc))
            {
                // When the tree holds the same instance under a stronger key, the watch starts out
                // following that key and its stored birth.
                key = candidate.Key;
                born = candidate.CreateTimeUtc;
            }
            var watch = new ProcessLifetimeWatch(this, key, born);
            // The watch stays registered, and keeps receiving exits and retargets, until it is
            // disposed.
            recognitionWatches.Add(watch);
            return watch;
        }
    }

    /// <summary>
    /// Every registered watch matching this key and birth takes the exact key and birth and is
    /// marked exited; marking again is harmless.
    /// </summary>
    private void RecordRecognitionExitLocked(ProcessInstanceKey key, DateTime? born)
    {
        foreach (var watch in recognitionWatches)
        {
            if (watch.Matches(key, born))
            {
                watch.Key = key;
                watch.Born = born;
                watch.ExitConfirmed = true;
            }
        }
    }

    private void ReconcileRecognitionWatchesLocked(
        ProcessInstanceKey oldKey, ProcessInstanceKey newKey, DateTime? born)
    {
        // Only watches on exactly the old key that have not seen an exit move; an exited watch
        // keeps the identity it exited under.
        if (oldKey == newKey)
        {
            return;
        }
        foreach (var watch in recognitionWatches)
        {
            if (watch.Key == oldKey && !watch.ExitConfirmed)
            {
                watch.Key = newKey;
                watch.Born = born;
            }
        }
    }

    /// <summary>
    /// Reconciles the tree's candidate identity with the incoming key and, on
    /// success, retargets every open lifetime watch that followed the old identity; a node
    /// that moved to a new key takes its orphan records with it and marks the snapshot dirty.
    /// </summary>
    private bool TryReconcileWithRecognitionLocked(
        ProcessInstanceKey key, DateTime? born, out ProcessNode? node)
    {
        // The candidate key is read before TryReconcile because afterwards the node carries the
        // new key.
        ProcessInstanceKey? oldKey = _tree.IdentityCandidate(key, born)?.Key;
        bool reconciled = _tree.TryReconcile(key, born, out node);
        if (reconciled && oldKey is { } fallbackKey && node is not null)
        {
            ReconcileRecognitionWatchesLocked(
                fallbackKey, node.Key, node.CreateTimeUtc);
            if (fallbackKey != node.Key)
            {
                MigrateOrphanKey(fallbackKey, node.Key);
                MarkDirtyLocked();
            }
        }
        return reconciled;
    }

    /// <summary>
    /// Reports Exited once the watched instance is confirmed gone, Alive while its
    /// exact birth is still live and current (the watch then follows the node's
    /// key), and Unknown otherwise, which callers treat as no exit.
    /// </summary>
    private ProcessLifetimeEvidence ReadRecognitionLifetime(ProcessLifetimeWatch watch)
    {
        lock (_lock)
        {
            // A disposed watch always reports Unknown; a confirmed exit stays Exited on every
            // later read.
            if (watch.Disposed) return new ProcessLifetimeEvidence(ProcessLifetimeState.Unknown, null);
            if (watch.ExitConfirmed) return new ProcessLifetimeEvidence(ProcessLifetimeState.Exited, null);

            var exactNode = _tree.FindByKey(watch.Key);
            // A recognition row intentionally retains the fallback identity merely
            // because no qualified kernel PID exists yet.  A later exact observation
            // with the same birth must retarget that live lease; do not keep polling
            // the stale fallback tuple or declare a false exit.
            ProcessNode? node = exactNode ?? _tree.IdentityCandidate(watch.Key, watch.Born);
            if (node is not null && watch.Matches(node.Key, node.CreateTimeUtc))
            {
                // Exit needs both a dead node and a recorded exit time; a dead node without one
                // falls through to the PID check below.
                if (!node.IsAlive && node.ExitTimeUtc is not null)
                {
                    watch.ExitConfirmed = true;
                    return new ProcessLifetimeEvidence(ProcessLifetimeState.Exited, null);
                }
                // Alive also requires that the live PID index points to this same node; the
                // returned entry leaves out the command line.
                if (node.IsAlive && node.IsCurrent &&
                    _tree.FindLiveByPid(node.ProcessId)?.Key == node.Key)
                {
                    watch.Key = node.Key;
                    watch.Born = node.CreateTimeUtc;
                    return new ProcessLifetimeEvidence(ProcessLifetimeState.Alive, new ProcessSnapshotEntry(
                        node.Key, node.ParentKey, node.ImageName, node.ImagePath,
                        null, node.CreateTimeUtc, node.ExitTimeUtc,
                        true, true, node.HasKnownNoParent));
                }
            }

            // Current ownership of the same PID by a different birth proves that
            // the watched instance is gone.
            var live = _tree.FindLiveByPid(watch.Key.ProcessId);
            // Example: a watch on a qualified key for PID 900 reads Exited when another qualified
            // key owns PID 900 live. A fallback watch born 10:00:00 reads Exited when the live
            // owner was born 10:00:07. A fallback watch with no birth stays Unknown.
            if (live is not null && live.IsCurrent && live.IsAlive &&
                !watch.Matches(live.Key, live.CreateTimeUtc) &&
                // A fallback watch is an observer lease, not kernel process identity,
                // so same-PID live evidence cannot infer its exit. An exact PSN
                // contradiction is proof from the kernel and remains authoritative.
                (watch.Key.Source == ProcessIdentitySource.QualifiedPsn &&
                 live.Key.Source == ProcessIdentitySource.QualifiedPsn ||
                 (watch.Born is not null &&
                  live.CreateTimeUtc is not null &&
                  watch.Born != live.CreateTimeUtc)))
            {
                watch.ExitConfirmed = true;
                return new ProcessLifetimeEvidence(ProcessLifetimeState.Exited, null);
            }

            return new ProcessLifetimeEvidence(ProcessLifetimeState.Unknown, null);
        }
    }

    /// <summary>
    /// A handle on one watched instance whose key, birth and exit flag the manager rewrites under
    /// its lock as identities reconcile or exits arrive.
    /// </summary>
    internal sealed class ProcessLifetimeWatch : IDisposable
    {
        private readonly ProcessTreeManager owner;
        internal ProcessInstanceKey Key;
        internal DateTime? Born;
        internal bool ExitConfirmed;
        internal bool Disposed;

        internal ProcessLifetimeWatch(ProcessTreeManager owner, ProcessInstanceKey key, DateTime? born)
        {
            this.owner = owner;
            Key = key;
            // Without an explicit birth the key's birth is used, and a default key birth means the
            // birth is unknown.
            Born = born ?? (key.CreateTimeUtc == default ? default(DateTime?) : key.CreateTimeUtc);
        }

        /// <summary>
        /// Takes the owner's lock, which is reentrant when called from the manager's locked
        /// methods.
        /// </summary>
        internal bool Matches(ProcessInstanceKey key, DateTime? born)
        {
            lock (owner._lock)
            {
                return FlatProcessTree.SameBirth(Key, Born, key, born);
            }
        }

        internal ProcessLifetimeEvidence Read() => owner.ReadRecognitionLifetime(this);

        /// <summary>
        /// After disposal, reads report Unknown, and the watch no longer receives exits or
        /// retargets.
        /// </summary>
        public void Dispose()
        {
            lock (owner._lock)
            {
                Disposed = true;
                owner.recognitionWatches.Remove(this);
            }
        }
    }

    /// <summary>
    /// Open watches only; RecordRecognitionExitLocked and ReconcileRecognitionWatchesLocked walk
    /// every entry here.
    /// </summary>
    private readonly HashSet<ProcessLifetimeWatch> recognitionWatches = [];

    /// <summary>
    /// What a waiting child expects of its parent; the expectations can change in place, but a new
    /// child key needs a new record.
    /// </summary>
    private sealed class OrphanRecord
    {
        public ProcessInstanceKey ChildKey { get; }
        public ProcessInstanceKey? ExpectedParentKey { get; set; }
        public uint? ExpectedParentPidHint { get; set; }

        public OrphanRecord(ProcessInstanceKey childKey, ProcessInstanceKey? expectedParentKey, uint? expectedParentPidHint)
        {
            ChildKey = childKey;
            ExpectedParentKey = expectedParentKey;
            ExpectedParentPidHint = expectedParentPidHint;
        }
    }
}
