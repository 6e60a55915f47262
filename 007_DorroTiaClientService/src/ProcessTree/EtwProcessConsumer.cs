/*
 * Turns process start, stop, rundown and lost-event notifications from an event source into
 * ProcessObservation records enqueued on a pipeline, all stamped with the generation current when
 * the event arrives. A start is keyed by process sequence number (PSN) only when resolver evidence
 * and event agree on it; otherwise it is keyed by its UTC creation time, and a start with neither
 * is dropped. A child is held as a pending orphan when its parent PID has no live node and no
 * resolver tuple born earlier, and it carries a parent PSN. A later start from that PID with the
 * expected PSN and an earlier birth then enqueues a second, linked start for the child. The orphan
 * indexes are guarded by _pendingOrphansLock and emptied on rundown begin, lost events, pipeline
 * rebuild and disposal, while Start, Stop and Dispose serialize on _lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorroTia.Client.Service.ProcessTree
{
    /// <summary>
    /// Bridges raw ETW events into the ProcessTreeIngestionPipeline.
    /// </summary>
    public sealed class EtwProcessConsumer : IDisposable
    {
        /// <summary>
        /// A child start that could not be linked to its parent yet: the parent PID and PSN it
        /// waits for, the image data to replay in the linked start, and the generation it was
        /// recorded in, so that entries from another generation are discarded instead of linked.
        /// </summary>
        private sealed class PendingChildOrphan
        {
            public ProcessInstanceKey ChildKey { get; }
            public uint ExpectedParentPid { get; }
            public ulong ExpectedParentPsn { get; }
            public DateTime ChildCreateTimeUtc { get; }
            public string ImageName { get; }
            public string ImagePath { get; }
            public string? CommandLine { get; }
            public uint Generation { get; }
            /// <summary>
            /// True when the image fields came from resolver evidence that matched the child's key;
            /// merging keeps such fields over later event-only values.
            /// </summary>
            public bool HasResolverMetadata { get; }

            public PendingChildOrphan(ProcessInstanceKey childKey, uint expectedParentPid, ulong expectedParentPsn, DateTime childCreateTimeUtc, string imageName, string imagePath, string? commandLine, uint generation, bool hasResolverMetadata = false)
            {
                ChildKey = childKey;
                ExpectedParentPid = expectedParentPid;
                ExpectedParentPsn = expectedParentPsn;
                ChildCreateTimeUtc = childCreateTimeUtc;
                ImageName = imageName;
                ImagePath = imagePath;
                CommandLine = commandLine;
                Generation = generation;
                HasResolverMetadata = hasResolverMetadata;
            }
        }

        private readonly IEtwEventSource _eventSource;
        private readonly ProcessTreeIngestionPipeline _pipeline;
        private readonly IProcessIdentityResolver? _identityResolver;
        private readonly object _lock = new();
        /// <summary>
        /// Primary orphan index; each entry also sits in the set under its ExpectedParentPid in
        /// _pendingOrphansByParentPid, and RemovePendingOrphanChild keeps both in step.
        /// </summary>
        private readonly Dictionary<ProcessInstanceKey, PendingChildOrphan> _pendingOrphansByChildKey = new();
        /// <summary>
        /// Reverse index so a parent's start finds its waiting children by PID in one lookup; sets
        /// that become empty are removed rather than kept.
        /// </summary>
        private readonly Dictionary<uint, HashSet<ProcessInstanceKey>> _pendingOrphansByParentPid = new();
        /// <summary>
        /// Separate from _lock so event handlers don't contend with Start and Stop; Dispose takes
        /// it while holding _lock, through ClearPendingOrphans.
        /// </summary>
        private readonly object _pendingOrphansLock = new();
        private bool _disposed;
        /// <summary>
        /// Changed only under _lock but read by the event handlers without it, so an event already
        /// in flight can still be processed just after Stop or Dispose.
        /// </summary>
        private bool _isRunning;

        public IEtwEventSource EventSource => _eventSource;
        public bool IsRunning => _isRunning;

        /// <summary>
        /// Handlers are attached here, yet every event is ignored until Start sets _isRunning;
        /// Dispose detaches all three.
        /// </summary>
        public EtwProcessConsumer(IEtwEventSource eventSource, ProcessTreeIngestionPipeline pipeline, IProcessIdentityResolver? identityResolver = null)
        {
            _eventSource = eventSource ?? throw new ArgumentNullException(nameof(eventSource));
            _pipeline = pipeline ?? throw new ArgumentNullException(nameof(pipeline));
            _identityResolver = identityResolver;

            _eventSource.ProcessEventReceived += OnProcessEventReceived;
            _eventSource.EventsLostReceived += OnEventsLostReceived;

            // Generation rebuild must not preserve orphans from a prior generation.
            _pipeline.RebuildStarting += OnRebuildStarting;
        }

        /// <summary>
        /// Idempotent; throws after Dispose. The flag is set before the source starts so events
        /// raised during startup pass the _isRunning check.
        /// </summary>
        public void Start()
        {
            lock (_lock)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(EtwProcessConsumer));
                if (_isRunning) return;
                _isRunning = true;
                _eventSource.Start();
            }
        }

        /// <summary>
        /// Pending orphans survive Stop, so a later Start resumes with whatever orphans were held;
        /// after Dispose _isRunning is false and this returns at once.
        /// </summary>
        public void Stop()
        {
            lock (_lock)
            {
                if (!_isRunning) return;
                _isRunning = false;
                _eventSource.Stop();
            }
        }

        private void OnProcessEventReceived(EtwProcessEvent evt)
        {
            // Events that arrive while not running produce no observation and touch no orphan
            // state.
            if (!_isRunning) return;

            // Read once per event so every observation produced by this event, including linked
            // child starts, carries the same generation; event types not listed below are ignored.
            uint generation = _pipeline.Manager.Generation;

            switch (evt.Type)
            {
                case EtwProcessEventType.Start:
                    HandleStartEvent(evt, generation);
                    break;
                case EtwProcessEventType.Stop:
                    HandleStopEvent(evt, generation);
                    break;
                case EtwProcessEventType.RundownBegin:
                    // Stale orphan entries must not bridge across generations.
                    ClearPendingOrphans();
                    _pipeline.TryEnqueue(ProcessObservation.CreateRundownBegin(generation));
                    break;
                case EtwProcessEventType.RundownEnd:
                    _pipeline.TryEnqueue(ProcessObservation.CreateRundownEnd(generation));
                    break;
            }
        }

        /// <summary>
        /// Builds the child's key, drops replayed older starts, chooses image fields and a parent
        /// key, records or merges an orphan when the parent can't be linked, enqueues the start,
        /// then links any children that were waiting for this process as their parent.
        /// </summary>
        private void HandleStartEvent(EtwProcessEvent evt, uint generation)
        {
            ProcessInstanceKey? key = null;
            bool qualified = false;

            ProcessIdentityEvidence? evidence = null;
            if (_identityResolver != null)
            {
                // The resolver is queried by PID alone, so the evidence may describe another
                // process now holding this PID; the checks below decide when to trust it.
                evidence = _identityResolver.ResolveProcessIdentity(evt.ProcessId);
            }

            // Prefer PSN-qualified identity when the ETW event carried PSN and
            // the snapshot resolver confirms the same PID/PSN generation match.
            if (evt.ProcessSequenceNumber > 0 && evidence != null && evidence.CandidatePsn.HasValue && evidence.CandidatePsn.Value == evt.ProcessSequenceNumber && evt.ProcessSequenceNumber != 0)
            {
                // When both creation times are known they must also lie within 2 seconds; e.g.
                // resolver 10:00:03.5 against event 10:00:01 differs by 2.5 s, so the PSN key is
                // refused and the creation-time fallback below is used.
                bool qualify = true;
                if (evidence.CreationTimeUtc.HasValue && evt.CreateTimeUtc != default)
                {
                    var timeDiff = evidence.CreationTimeUtc.Value - evt.CreateTimeUtc;
                    if (timeDiff.Duration() > TimeSpan.FromSeconds(2))
                    {
                        qualify = false;
                    }
                }

                if (qualify)
                {
                    key = ProcessInstanceKey.FromPsn(evt.ProcessId, evt.ProcessSequenceNumber, evt.CreateTimeUtc);
                    qualified = true;
                }
            }

            // Fallback to creation-time identity when available.
            if (!qualified)
            {
                // The creation time must be set and of UTC kind; a Local or Unspecified time
                // returns without any observation or orphan change.
                if (evt.CreateTimeUtc != default && evt.CreateTimeUtc.Kind == DateTimeKind.Utc)
                {
                    key = ProcessInstanceKey.FromCreationTime(evt.ProcessId, evt.CreateTimeUtc);
                }
                else
                {
                    return; // Missing identity, cannot track safely
                }
            }

            // Latest known birth time for the instance currently observed at this PID,
            // taken from the pending start and the live snapshot.
            var existingPending = _pipeline.PendingStart(generation, evt.ProcessId);
            // Ends up as the later of the pending start's time and the live snapshot's birth time
            // for this PID.
            DateTime? effectiveStartTime = existingPending?.CreateTimeUtc;

            if (_pipeline.Manager.CurrentSnapshot.TryGetLiveInstance(evt.ProcessId, out var liveEntry)
                && liveEntry.CreateTimeUtc.HasValue)
            {
                var snapshotBirth = liveEntry.CreateTimeUtc.Value;
                if (!effectiveStartTime.HasValue || snapshotBirth > effectiveStartTime.Value)
                    effectiveStartTime = snapshotBirth;
            }

            // key is always set here, since both paths above either assign it or return. E.g. a
            // live instance at this PID born 10:05 and an event key of 10:00 means the event is
            // older, so nothing is enqueued.
            if (key.Value.CreateTimeUtc != default && effectiveStartTime.HasValue && effectiveStartTime.Value > key.Value.CreateTimeUtc)
            {
                // This start event belongs to a prior generation for this PID (e.g. late
                // monitor start replaying a fast-exiting child). It must not attach a new
                // graph node or clear the newer generation's pending orphan links.
                return;
            }

            // A verified child generation supersedes any prior-generation
            // orphan link for the same PID.
            lock (_pendingOrphansLock)
            {
                // Drops orphans recorded for earlier instances of this PID in its role as a child;
                // ToArray copies the keys because RemovePendingOrphanChild mutates the dictionary,
                // and its nested lock is re-entrant on the same thread.
                foreach (var prior in _pendingOrphansByChildKey.Keys
                    .Where(prior => prior.ProcessId == key.Value.ProcessId
                        && prior.CreateTimeUtc != default
                        && prior.CreateTimeUtc < key.Value.CreateTimeUtc)
                    .ToArray())
                {
                    RemovePendingOrphanChild(prior);
                }
            }

            // Only use the resolved evidence fields when the identity check also matched; otherwise
            // the resolved evidence belongs to a different process generation at this PID and
            // its image fields would mislabel the ETW child.
            bool qualityMatched = qualified || (evidence?.Key.HasValue == true && evidence.Key.Value == key.Value);
            // A non-empty resolver name is used only when the identity matched; otherwise the
            // event name, or an empty string when that is null.
            string imageName = qualityMatched && !string.IsNullOrEmpty(evidence?.ImageName)
                ? evidence!.ImageName!
                : evt.ImageName ?? string.Empty;
            // When matched, the resolver path wins unless it is null, in which case the event path
            // is used.
            string imagePath = qualityMatched
                ? evidence?.ImagePath ?? evt.ImagePath
                : evt.ImagePath;

            // Real PID 0 means absent/ambiguous parent, not a self-parent edge.
            uint? resolvedParentPid = evt.ParentProcessId == 0 ? null : evt.ParentProcessId;

            // parentKey stays null unless one of three checks links the parent: a live PSN node
            // whose PSN matches, a live creation-time node that the resolver still reports and
            // that was born before the child, or a resolver tuple born before the child when no
            // live node exists.
            ProcessInstanceKey? parentKey = null;
            if (evt.ParentProcessId != 0)
            {
                if (_pipeline.Manager.CurrentSnapshot.TryGetLiveInstance(evt.ParentProcessId, out var resolvedParent))
                {
                    if (resolvedParent.Key.Source == ProcessIdentitySource.QualifiedPsn
                        && evt.ParentProcessSequenceNumber > 0
                        && resolvedParent.Key.ProcessSequenceNumber == evt.ParentProcessSequenceNumber)
                    {
                        parentKey = resolvedParent.Key;
                    }
                    else if (resolvedParent.Key.Source == ProcessIdentitySource.CreationTimeFallback && _identityResolver != null)
                    {
                        // The resolver is queried again to confirm the live creation-time node
                        // still matches the process at that PID, and that it was born strictly
                        // before the child.
                        var freshTuple = _identityResolver.ResolveProcessIdentity(evt.ParentProcessId);
                        if (freshTuple.Outcome == ProcessIdentityResolutionOutcome.CreationTimeFallback
                            && freshTuple.Key.HasValue
                            && freshTuple.Key.Value == resolvedParent.Key
                            && resolvedParent.Key.CreateTimeUtc != default
                            && key.Value.CreateTimeUtc != default
                            && resolvedParent.Key.CreateTimeUtc < key.Value.CreateTimeUtc)
                        {
                            parentKey = resolvedParent.Key;
                        }
                    }
                }
                else
                {
                    // The parent PID has no live node. Only link when the current
                    // resolver-visible tuple was born before this child; anything else
                    // is a PID recycled into a different generation.
                    if (_identityResolver != null)
                    {
                        // Only a CreationTimeFallback outcome can link here; a PSN-qualified
                        // outcome leaves parentKey null and lets the orphan path below take over.
                        var freshTuple = _identityResolver.ResolveProcessIdentity(evt.ParentProcessId);
                        if (freshTuple.Outcome == ProcessIdentityResolutionOutcome.CreationTimeFallback
                            && freshTuple.Key.HasValue
                            && freshTuple.CreationTimeUtc.HasValue
                            && key.Value.CreateTimeUtc != default
                            && freshTuple.CreationTimeUtc.Value < key.Value.CreateTimeUtc)
                        {
                            parentKey = freshTuple.Key.Value;
                        }
                    }

                    // Keep this private orphan until the parent's start is observed
                    // with a matching PSN.
                    if (!parentKey.HasValue && evt.ParentProcessSequenceNumber > 0 && key.Value.CreateTimeUtc != default)
                    {
                        lock (_pendingOrphansLock)
                        {
                            // A repeated start for an already pending child merges when it expects
                            // the same parent PID and PSN; if it expects another parent, the old
                            // orphan is removed from both indexes and no new one is recorded for
                            // this start.
                            if (_pendingOrphansByChildKey.TryGetValue(key.Value, out var existingOrphan))
                            {
                                if (existingOrphan.ExpectedParentPid == evt.ParentProcessId
                                    && existingOrphan.ExpectedParentPsn == evt.ParentProcessSequenceNumber)
                                {
                                    // A resolver-backed orphan keeps its image metadata; a
                                    // repeated start for the same generation must not
                                    // overwrite it with empty fields.
                                    bool useEvt = qualityMatched || !existingOrphan.HasResolverMetadata;
                                    // E.g. with useEvt true, a non-empty new name replaces the old
                                    // one; with it false, the old name is kept unless it is empty.
                                    string mergedImageName = useEvt
                                        ? (!string.IsNullOrEmpty(imageName) ? imageName : existingOrphan.ImageName)
                                        : (string.IsNullOrEmpty(existingOrphan.ImageName) ? imageName : existingOrphan.ImageName);
                                    // With useEvt true, the new path wins unless null; otherwise
                                    // the old path is kept unless null or empty.
                                    string mergedImagePath = useEvt
                                        ? (imagePath ?? existingOrphan.ImagePath)
                                        : (string.IsNullOrEmpty(existingOrphan.ImagePath) ? imagePath : existingOrphan.ImagePath);
                                    // Once an orphan is resolver-backed it stays so through later
                                    // merges.
                                    bool mergedQuality = existingOrphan.HasResolverMetadata || qualityMatched;
                                    // The expected parent, the child's birth time and the
                                    // generation are carried over unchanged; the command line is
                                    // replaced only when this event has one.
                                    _pendingOrphansByChildKey[key.Value] = new PendingChildOrphan(key.Value, existingOrphan.ExpectedParentPid, existingOrphan.ExpectedParentPsn, existingOrphan.ChildCreateTimeUtc, mergedImageName, mergedImagePath, evt.CommandLine ?? existingOrphan.CommandLine, existingOrphan.Generation, mergedQuality);
                                }
                                else
                                {
                                    _pendingOrphansByChildKey.Remove(key.Value);
                                    if (_pendingOrphansByParentPid.TryGetValue(existingOrphan.ExpectedParentPid, out var staleSet))
                                    {
                                        staleSet.Remove(key.Value);
                                        if (staleSet.Count == 0)
                                            _pendingOrphansByParentPid.Remove(existingOrphan.ExpectedParentPid);
                                    }
                                }
                            }
                            else
                            {
                                // The orphan records the current generation, so a parent start
                                // seen in a later generation discards it instead of linking.
                                var orphan = new PendingChildOrphan(key.Value, evt.ParentProcessId, evt.ParentProcessSequenceNumber, key.Value.CreateTimeUtc, imageName, imagePath, evt.CommandLine, generation, qualityMatched);
                                _pendingOrphansByChildKey[key.Value] = orphan;
                                // The set for a parent PID is created on first use.
                                if (!_pendingOrphansByParentPid.TryGetValue(evt.ParentProcessId, out var set))
                                {
                                    set = new HashSet<ProcessInstanceKey>();
                                    _pendingOrphansByParentPid[evt.ParentProcessId] = set;
                                }
                                set.Add(key.Value);
                            }
                        }
                    }
                }
            }

            // The child's start is enqueued whether or not a parent was linked; resolvedParentPid
            // still passes the raw parent PID when parentKey is null.
            var observation = ProcessObservation.CreateStart(
                generation,
                key.Value,
                parentKey,
                resolvedParentPid,
                imageName,
                imagePath,
                evt.CommandLine,
                evt.CreateTimeUtc,
                hasResolverMetadata: qualityMatched
            );

            // The enqueue result is not checked; orphan linking below proceeds even if this
            // observation was not accepted.
            _pipeline.TryEnqueue(observation);

            // With this process's start enqueued, look for children that were waiting on this PID
            // as their parent.
            List<PendingChildOrphan>? linkedOrphans = null;
            lock (_pendingOrphansLock)
            {
                if (_pendingOrphansByParentPid.TryGetValue(evt.ProcessId, out var orphanedChildren))
                {
                    List<ProcessInstanceKey>? linked = null;
                    foreach (var childKey in orphanedChildren)
                    {
                        if (_pendingOrphansByChildKey.TryGetValue(childKey, out var orphan))
                        {
                            if (orphan.Generation != generation)
                            {
                                // Orphan is from a prior generation; a stale
                                // edge must not survive in the new graph.
                                linked ??= new List<ProcessInstanceKey>();
                                linked.Add(childKey);
                            }
                            else if (evt.ProcessSequenceNumber > 0 && evt.ProcessSequenceNumber == orphan.ExpectedParentPsn && key.Value.CreateTimeUtc != default && orphan.ChildCreateTimeUtc != default && key.Value.CreateTimeUtc < orphan.ChildCreateTimeUtc)
                            {
                                // Same-generation orphans link only when this event's PSN equals
                                // the orphan's expected parent PSN and the parent was born
                                // strictly before the child; e.g. parent 10:00:00 and child
                                // 10:00:02 link, while one that fails stays pending.
                                linkedOrphans ??= new List<PendingChildOrphan>();
                                linkedOrphans.Add(orphan);
                                linked ??= new List<ProcessInstanceKey>();
                                linked.Add(childKey);
                            }
                        }
                    }

                    // Removal is deferred until enumeration ends because the HashSet can't be
                    // changed while it is being iterated.
                    if (linked != null)
                    {
                        foreach (var childKey in linked)
                        {
                            orphanedChildren.Remove(childKey);
                            _pendingOrphansByChildKey.Remove(childKey);
                        }
                    }

                    if (orphanedChildren.Count == 0)
                        _pendingOrphansByParentPid.Remove(evt.ProcessId);
                }
            }

            // Linked starts are enqueued outside the lock; each re-emits the child's start with
            // this process's key and PID as its parent.
            if (linkedOrphans != null)
            {
                foreach (var orphan in linkedOrphans)
                {
                    var linkedObservation = ProcessObservation.CreateStart(
                        generation,
                        orphan.ChildKey,
                        key.Value,
                        evt.ProcessId,
                        orphan.ImageName ?? string.Empty,
                        orphan.ImagePath,
                        orphan.CommandLine,
                        orphan.ChildCreateTimeUtc,
                        hasResolverMetadata: orphan.HasResolverMetadata);
                    _pipeline.TryEnqueue(linkedObservation);
                }
            }
        }

        /// <summary>
        /// PID 0 is ignored. A stop with a PSN or a valid create time becomes stop evidence;
        /// otherwise a plain stop is sent only when the fallback can name a known instance.
        /// </summary>
        private void HandleStopEvent(EtwProcessEvent evt, uint generation)
        {
            if (evt.ProcessId == 0)
                return;

            // Default, MaxValue and non-UTC create times all count as missing.
            bool hasCreateTime = evt.CreateTimeUtc != default && evt.CreateTimeUtc != DateTime.MaxValue && evt.CreateTimeUtc.Kind == DateTimeKind.Utc;

            ProcessInstanceKey? cleanupTarget = null;

            if (evt.ProcessSequenceNumber != 0 || hasCreateTime)
            {
                // Try to resolve stop to last known start of the same generation
                ProcessInstanceKey? lastKnown = hasCreateTime ? null : KnownCausalFallbackStop(evt, generation);
                DateTime? cleanupBirth = hasCreateTime
                    ? evt.CreateTimeUtc
                    : lastKnown.HasValue ? lastKnown.Value.CreateTimeUtc : null;
                // As a last resort, the birth time is taken from a snapshot entry found under this
                // PID and PSN.
                if (!cleanupBirth.HasValue && evt.ProcessSequenceNumber != 0 &&
                    _pipeline.Manager.CurrentSnapshot.Entries.TryGetValue(
                        ProcessInstanceKey.FromPsn(evt.ProcessId, evt.ProcessSequenceNumber), out var snapshotTarget))
                {
                    cleanupBirth = snapshotTarget.CreateTimeUtc;
                }

                // This generation-qualified stop must not remove a newer live
                // generation. PID reuse can leave the prior generation's snapshot
                // tuple stale while the replacement process is already present
                // at the same PID.
                if (cleanupBirth.HasValue && _pipeline.Manager.CurrentSnapshot.TryGetLiveInstance(evt.ProcessId, out var currentLive)
                    && currentLive.Key.Source == ProcessIdentitySource.QualifiedPsn
                    && currentLive.CreateTimeUtc == cleanupBirth
                    && currentLive.Key.ProcessSequenceNumber != evt.ProcessSequenceNumber)
                {
                    // With no birth time, only PSN-keyed orphans for this PID can be removed
                    // below.
                    cleanupBirth = null;
                }

                // A stop for this exact generation supersedes any pending
                // orphan link.
                lock (_pendingOrphansLock)
                {
                    // Removes orphans that are this stopping process in its role as a child: PSN
                    // keys match on PSN, creation-time keys match on birth time; ToArray lets the
                    // dictionary be changed inside the loop.
                    foreach (var child in _pendingOrphansByChildKey.Keys
                        .Where(child => child.ProcessId == evt.ProcessId
                            && (child.Source == ProcessIdentitySource.QualifiedPsn
                                ? child.ProcessSequenceNumber == evt.ProcessSequenceNumber
                                : cleanupBirth.HasValue && child.CreateTimeUtc == cleanupBirth.Value))
                        .ToArray())
                    {
                        RemovePendingOrphanChild(child);
                    }
                }

                // Sent even when no orphan was removed; the create time is included only when
                // valid, and lastKnown is passed as a hint for the pipeline.
                _pipeline.TryEnqueue(ProcessObservation.CreateStopEvidence(
                    generation,
                    evt.ProcessId,
                    evt.ProcessSequenceNumber,
                    hasCreateTime ? evt.CreateTimeUtc : null,
                    exitTimeUtc: evt.ExitTimeUtc,
                    causalFallbackKey: lastKnown
                ));
            }
            else
            {
                // With no PSN and no create time, the stop is dropped unless a known instance can
                // be named.
                var resolved = KnownCausalFallbackStop(evt, generation);
                if (resolved.HasValue)
                {
                    var key = resolved.Value;
                    RemovePendingOrphanChild(key);
                    _pipeline.TryEnqueue(ProcessObservation.CreateStop(generation, key, evt.ExitTimeUtc));
                }
            }
        }

        /// <summary>
        /// Picks the pending start for this PID if there is one, else the live snapshot instance,
        /// and returns its key only if it is creation-time keyed and born at or before a valid UTC
        /// exit time; e.g. born 10:00 with exit 10:05 returns the key, exit 09:59 returns null.
        /// PSN-keyed candidates never qualify.
        /// </summary>
        private ProcessInstanceKey? KnownCausalFallbackStop(EtwProcessEvent evt, uint generation)
        {
            if (evt.CreateTimeUtc != default && evt.CreateTimeUtc.Kind == DateTimeKind.Utc)
                return null;

            ProcessSnapshotEntry? candidate = null;
            if (_pipeline.Manager.CurrentSnapshot.TryGetLiveInstance(evt.ProcessId, out var live))
            {
                candidate = live;
            }

            var pending = _pipeline.PendingStart(generation, evt.ProcessId);
            if (pending != null && pending.Key.HasValue)
            {
                var pendingKey = pending.Key.Value;
                // Wraps the pending start as a snapshot entry so that one acceptance test below
                // covers either source.
                candidate = new ProcessSnapshotEntry(
                    pendingKey,
                    pending.ParentKey,
                    pending.ImageName ?? string.Empty,
                    pending.ImagePath,
                    pending.CommandLine,
                    pending.CreateTimeUtc,
                    null,
                    true,
                    true,
                    false);
            }

            if (candidate != null &&
                candidate.Key.Source == ProcessIdentitySource.CreationTimeFallback &&
                candidate.CreateTimeUtc.HasValue &&
                candidate.CreateTimeUtc.Value != default &&
                evt.ExitTimeUtc != default &&
                evt.ExitTimeUtc.Kind == DateTimeKind.Utc &&
                candidate.CreateTimeUtc.Value <= evt.ExitTimeUtc)
            {
                return candidate.Key;
            }

            return null;
        }

        /// <summary>
        /// Removes a child from both indexes and drops its parent set once it is empty; an absent
        /// key is a no-op.
        /// </summary>
        private void RemovePendingOrphanChild(ProcessInstanceKey childKey)
        {
            lock (_pendingOrphansLock)
            {
                if (_pendingOrphansByChildKey.Remove(childKey, out var orphan) &&
                    _pendingOrphansByParentPid.TryGetValue(orphan.ExpectedParentPid, out var set))
                {
                    set.Remove(childKey);
                    if (set.Count == 0)
                        _pendingOrphansByParentPid.Remove(orphan.ExpectedParentPid);
                }
            }
        }

        private void ClearPendingOrphans()
        {
            lock (_pendingOrphansLock)
            {
                _pendingOrphansByChildKey.Clear();
                _pendingOrphansByParentPid.Clear();
            }
        }

        private void OnRebuildStarting(uint nextGen)
        {
            // A rebuild drops every orphan so none is paired into the next generation.
            ClearPendingOrphans();
        }

        /// <summary>
        /// Ignored while not running; otherwise clears all orphans before reporting the loss to the
        /// pipeline.
        /// </summary>
        private void OnEventsLostReceived()
        {
            if (!_isRunning) return;

            // Lost events can hide which ordering changed; do not preserve cross-event
            // orphan pairing across the degraded interval.
            ClearPendingOrphans();

            // ETW events lost — current graph may be incomplete.
            uint generation = _pipeline.Manager.Generation;
            _pipeline.TryEnqueue(ProcessObservation.CreateEventsLost(generation, 1));
        }

        /// <summary>
        /// Idempotent. It detaches the handlers before disposing the event source, which this
        /// consumer takes ownership of; Stop is not called first.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                if (_disposed) return;
                _disposed = true;
                _isRunning = false;

                ClearPendingOrphans();

                _eventSource.ProcessEventReceived -= OnProcessEventReceived;
                _eventSource.EventsLostReceived -= OnEventsLostReceived;
                _pipeline.RebuildStarting -= OnRebuildStarting;

                _eventSource.Dispose();
            }
        }
    }
}
