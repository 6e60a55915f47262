/*
 * Keeps per-tuple flow authority for one data-plane generation. Each original packet tuple maps to
 * a record holding its endpoint epoch, its process attribution and, for selected flows, a
 * connection identity that lets it tunnel. Mutable state is guarded by the single reentrant _gate
 * lock, and the Locked helpers expect it to be held. Native endpoint events, snapshot rows and
 * classification work all end in RecordEstablished, which creates records, turns conflicting
 * endpoints into ambiguous records, or parks unavailable attribution as retries that a 50 ms timer
 * re-resolves. Lookup turns this state into an outcome, SubmitDirect commits direct sends, and
 * Close or RetireDirectSubmission end the table.
 */
using DorroTia.Client.Service.ProcessTree;
using DorroTia.Client.Service.Rules;
using DorroTia.Client.Service.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace DorroTia.Client.Service.Traffic;

/// <summary>Durable tuple to process authority on the data plane.</summary>
/// <remarks>Ensures process lookup failure is retryable and stale native reuse is detected.</remarks>
public sealed class FlowAuthorityTable : IDisposable
{
    /// <summary>
    /// Raised with an identity that no longer owns its tuple, from RecordDeleted,
    /// FinishClassification and CloseUdpBinding. A shared UDP composite is reported only once its
    /// tuple has no owners left.
    /// </summary>
    internal event Action<ConnectionIdentity>? FlowRetired;
    /// <summary>
    /// Raised with a UDP tuple after an owner decision is recorded for it, by the public
    /// RecordEstablished, by PublishClassification and by the retry poll. The argument is the
    /// tuple, not an identity.
    /// </summary>
    internal event Action<OriginalPacketTuple>? UdpOwnerObserved;
    /// <summary>
    /// Raised with either a ClassificationWork or a UdpBinding once that item is finished or
    /// retired, so listeners must test the object's type.
    /// </summary>
    internal event Action<object>? ClassificationCompleted;
    /// <summary>
    /// Set once by ConfigureConnectionObservation, before any record exists. It supplies the clock,
    /// the generation and version counters that date retries, and the resolve callbacks the poll
    /// uses. While it is null, suspended classification starts no timer.
    /// </summary>
    private ConnectionObservation? _connectionObservation;
    /// <summary>
    /// Created lazily by EnsureObservationTimerLocked. It is disposed when the poll finds nothing
    /// left to retry, on Close, or on RetireDirectSubmission.
    /// </summary>
    private System.Threading.ITimer? _observationTimer;
    /// <summary>
    /// Holds 0 or 1. Writers set it under the lock with Volatile, so HasSelectedPathUnavailable can
    /// read it without taking the lock.
    /// </summary>
    private int _hasSelectedPathUnavailable;
    /// <summary>
    /// Number of TCP entries in _records, kept in step by SetRecordLocked and RemoveRecordLocked
    /// and reset by RetireDirectSubmission. CaptureMaintenance uses it to skip the TCP scan when it
    /// is zero.
    /// </summary>
    private int _tcpRecordCount;
    /// <summary>
    /// Lower bound on DirectLastSeen among direct-committed UDP records. Removals do not raise it,
    /// so it can be older than any live record. CaptureMaintenance clears it once it has aged past
    /// the idle timeout and rebuilds it from the records that survive.
    /// </summary>
    private long? _oldestDirectUdpSeen;
    private readonly long _dataPlaneGeneration;
    /// <summary>
    /// Close sets _isClosed but keeps records, so Lookup still answers with non-tunnel outcomes.
    /// RetireDirectSubmission sets _directSubmissionRetired and clears everything, so Lookup
    /// returns Closed. Most mutators refuse when either flag is set.
    /// </summary>
    private bool _isClosed;
    private bool _directSubmissionRetired;
    private readonly object _gate = new();
    /// <summary>
    /// One record per original tuple. Replace and remove entries through SetRecordLocked and
    /// RemoveRecordLocked so the TCP count and the UDP deadline stay right.
    /// </summary>
    private readonly Dictionary<OriginalPacketTuple, FlowRecord> _records = [];
    /// <summary>
    /// Tuples refused by the new-flow admission callback, each with every endpoint seen for it
    /// since the refusal. While a tuple is here, Lookup reports SelectedPathUnavailable, and
    /// RecordDeleted drains the set endpoint by endpoint.
    /// </summary>
    private readonly Dictionary<OriginalPacketTuple, HashSet<FlowEndpoint>> _selectedDenied = [];
    /// <summary>
    /// Endpoints whose attribution is not yet known, grouped per tuple.
    /// RemovePendingClassificationLocked and ClearPendingTupleLocked keep this in step with
    /// _classificationRetry, and a set is removed whole once it is empty.
    /// </summary>
    private readonly Dictionary<OriginalPacketTuple, HashSet<FlowEndpoint>>
      _pendingClassificationEndpoints = [];
    /// <summary>
    /// Retry state per tuple and endpoint. Entries are compared by reference, so a caller holding
    /// an entry can act later only if that same object is still stored. The poll mutates each
    /// entry's Generation and Version in place.
    /// </summary>
    private readonly Dictionary<(OriginalPacketTuple Tuple, FlowEndpoint Endpoint),
      PendingClassification> _classificationRetry = [];
    /// <summary>
    /// In-flight native classification: at most one ClassificationWork per tuple and native
    /// endpoint value. BeginClassification registers it; FinishClassification, RecordDeleted, Close
    /// or retirement remove it.
    /// </summary>
    private readonly Dictionary<OriginalPacketTuple,
      Dictionary<ulong, ClassificationWork>> _classifying = [];
    /// <summary>
    /// UDP socket bindings grouped by local port. A port can hold several bindings, and Lookup
    /// trusts a tuple's binding only when exactly one matches.
    /// </summary>
    private readonly Dictionary<ushort, List<UdpBinding>> _udpBindings = [];
    /// <summary>
    /// Index of the same bindings by non-zero native endpoint, so BeginUdpBinding can reuse a
    /// binding and CloseUdpBinding can find one by endpoint.
    /// </summary>
    private readonly Dictionary<ulong, UdpBinding> _udpNativeBindings = [];
    /// <summary>
    /// True until FinishUdpStartupSnapshot runs; while it is true, CloseUdpBinding records each
    /// closure in _udpStartupClosed.
    /// </summary>
    private bool _udpStartupOpen = true;
    private readonly HashSet<(uint Address, ushort Port, uint ProcessId)>
      _udpStartupClosed = [];
    /// <summary>
    /// Composite SharedUdp identities for UDP tuples with more than one owner. Once added, a tuple
    /// keeps its composite until RetireSharedUdpLocked finds no owner left, or retirement clears
    /// the table.
    /// </summary>
    private readonly Dictionary<OriginalPacketTuple, ConnectionIdentity>
      _sharedUdp = [];
    /// <summary>
    /// Consulted when a new matched flow or a new composite would get tunnel authority; a false
    /// answer turns the tuple into a selected denial.
    /// </summary>
    private readonly Func<bool>? _newFlowAdmission;
    /// <summary>
    /// When true, tuples with no evidence look up as ClassificationPending instead of Unknown, and
    /// BeginPacketCapture fences off authority from before the capture.
    /// </summary>
    private readonly bool _requireObservedFlowAuthority;
    /// <summary>
    /// The capture start is kept as a clock timestamp and as a UTC FILETIME, so native event
    /// timestamps and snapshot creation epochs can each be compared with it.
    /// </summary>
    private long? _tcpCaptureStartedTimestamp;
    private ulong _tcpCaptureStartedFileTime;

    internal void ConfigureConnectionObservation(
      ConnectionObservation observation)
    {
        lock (_gate)
        {
            // Refuses once any record exists, on a second call, or after Close, so every record
            // and retry is dated by one observation source.
            if (_records.Count != 0 || _connectionObservation != null || _isClosed)
            { throw new InvalidOperationException(
                "Connection observation must be configured before publishing a generation."); }
            _connectionObservation = observation;
        }
    }

    /// <summary>
    /// Creates the tuple's endpoint set on first use; adding an endpoint already present changes
    /// nothing because it is a set. Always returns ClassificationUnavailable, so callers can return
    /// its result directly.
    /// </summary>
    private FlowLookupOutcome NotePendingEndpointLocked(
      OriginalPacketTuple tuple, FlowEndpoint endpoint)
    {
        if (!_pendingClassificationEndpoints.TryGetValue(
          tuple, out var endpoints))
        {
            _pendingClassificationEndpoints.Add(tuple,
              endpoints = []);
        }
        endpoints.Add(endpoint);
        return FlowLookupOutcome.ClassificationUnavailable;
    }

    /// <summary>
    /// Parks an endpoint whose decision was Unavailable. A zero endpoint cannot be retried later,
    /// so it is reported unavailable without storing any state. If the record already holds this
    /// exact endpoint, its existing authority stands and the lookup result is returned instead.
    /// </summary>
    private FlowLookupOutcome SuspendClassificationLocked(
      OriginalPacketTuple tuple, FlowEndpoint endpoint,
      AttributionDecision decision)
    {
        if (endpoint.Value == 0)
        { return FlowLookupOutcome.ClassificationUnavailable; }
        if (_records.TryGetValue(tuple, out var existing) &&
          existing.CurrentEndpoint == endpoint)
        { return Lookup(tuple).Outcome; }
        // The first suspension of a tuple and endpoint fixes the retry's key, generation and
        // version. Repeats keep that object, so references held elsewhere stay valid. The snapshot
        // epoch is stored only when the endpoint comes from a TCP owner snapshot.
        if (!_classificationRetry.ContainsKey((tuple, endpoint)))
        {
            _classificationRetry[(tuple, endpoint)] = new(
              decision.TargetKey,
              unchecked((uint)(_connectionObservation?.ReadGeneration() ?? 0)),
              decision.ProcessId, endpoint.IsSnapshot ? endpoint.Value : null,
              null, _connectionObservation?.ReadVersion?.Invoke() ?? 0, null);
        }
        // The timer starts only when an observation source exists; without one, the endpoint still
        // looks pending to Lookup.
        var observation = _connectionObservation;
        if (observation != null)
        { EnsureObservationTimerLocked(observation); }
        return NotePendingEndpointLocked(tuple, endpoint);
    }

    /// <summary>
    /// Copies the retries that carry a TCP snapshot epoch while holding the lock. The result has
    /// the array shape ReconcileTcpSnapshots takes as pending owners, so the caller can read the
    /// owner table without holding the lock.
    /// </summary>
    internal KeyValuePair<(OriginalPacketTuple Tuple, FlowEndpoint Endpoint),
      PendingClassification>[] CapturePendingTcpSnapshots()
    {
        lock (_gate)
        {
            return _classificationRetry.Count == 0
              ? Array.Empty<KeyValuePair<(OriginalPacketTuple,
                FlowEndpoint), PendingClassification>>()
              : _classificationRetry.Where(pair =>
                pair.Value.TcpSnapshotEpoch != null).ToArray();
        }
    }

    internal bool TryGetPendingTcpSnapshot(OriginalPacketTuple tuple,
      out PendingClassification? pending)
    {
        lock (_gate)
        {
            // When no snapshot retry matches, FirstOrDefault yields a default pair whose Value is
            // null. A found entry is still returned in the out parameter after Close or
            // retirement, but the result is then false.
            pending = _classificationRetry.FirstOrDefault(pair =>
              pair.Key.Tuple == tuple && pair.Key.Endpoint.IsSnapshot).Value;
            return !_isClosed && !_directSubmissionRetired && pending != null;
        }
    }

    /// <summary>Promotes a retained native endpoint without accepting stale work.</summary>
    internal PendingClassification? BeginPendingNativeObservation(
      OriginalPacketTuple tuple, ulong endpoint, uint processId,
      AttributionDecision decision,
      PendingClassification snapshotExpected,
      bool scheduleRecovery = true,
      ClassificationWork? classification = null)
    {
        // Records that a native endpoint has appeared for a tuple whose snapshot owner is
        // expected, and keeps that expectation on the native retry for
        // CompletePendingNativeObservation. Returns the stored retry, which the caller passes back
        // as the exact object to complete. Returns null when the work is stale, the endpoint is
        // zero, the table has ended, or recovery is requested without an observation source.
        lock (_gate)
        {
            var observation = _connectionObservation;
            if (classification != null &&
              !IsClassificationWorkCurrent(classification))
            { return null; }
            if (_isClosed || _directSubmissionRetired ||
              endpoint == 0 || (scheduleRecovery && observation == null))
            { return null; }
            var nativeEndpoint = new FlowEndpoint(endpoint,
              ProtocolEpochSource.NativeEndpoint);
            _classificationRetry.TryGetValue((tuple, nativeEndpoint), out var existing);
            // sameVersion holds when the existing retry is for the same process and the decision
            // either has no valid key or names the same key. Example: an existing retry for pid 40
            // and key K that already carries a snapshot expectation, with a decision for pid 40
            // and key K, keeps the stored object unchanged.
            var sameVersion = existing != null &&
              existing.ProcessId == processId &&
              (!decision.TargetKey.IsValid ||
              existing.Key == decision.TargetKey);
            if (existing == null || existing.ObservedTcpSnapshot == null ||
              !sameVersion)
            {
                // Otherwise a new retry replaces the entry. On the same version it keeps the old
                // key, generation and version, so a poll does not see it as new evidence; on a new
                // version it takes the decision's key and the current counters.
                _classificationRetry[(tuple, nativeEndpoint)] = new(
                  sameVersion ? existing!.Key : decision.TargetKey,
                  sameVersion ? existing!.Generation :
                  unchecked((uint)(observation?.ReadGeneration() ?? 0)),
                  processId, null, snapshotExpected,
                  sameVersion ? existing!.Version :
                    observation?.ReadVersion?.Invoke() ?? 0,
                  null);
            }
            NotePendingEndpointLocked(tuple, nativeEndpoint);
            // When scheduleRecovery is false no timer is needed, which is why observation may then
            // be null.
            if (scheduleRecovery)
            { EnsureObservationTimerLocked(observation!); }
            return _classificationRetry[(tuple, nativeEndpoint)];
        }
    }

    /// <summary>Claims the native endpoint already owned by the exact snapshot.</summary>
    internal PendingClassification? BeginResolvedSnapshotNativeObservation(
      OriginalPacketTuple tuple, ulong endpoint,
      AttributionDecision decision,
      FlowRecord? expected,
      ClassificationWork? classification = null)
    {
        // Accepts only the exact record instance the caller saw, still owned by a TCP snapshot and
        // with no native endpoint yet. It builds an expected snapshot from that record, with zero
        // generation and version and the current snapshot member as frozen witness. It then
        // delegates to BeginPendingNativeObservation without scheduling recovery; the nested lock
        // is reentrant.
        lock (_gate)
        {
            if (classification != null &&
              !IsClassificationWorkCurrent(classification))
            { return null; }
            if (_isClosed || _directSubmissionRetired ||
              !_records.TryGetValue(tuple, out var record) ||
              !ReferenceEquals(record, expected) ||
              !record.HasTcpSnapshotOwner || record.NativeEndpointObserved ||
              record.CurrentTcpSnapshotMember is not { } member ||
              record.TcpSnapshotEpoch is not { } snapshotEpoch)
            { return null; }
            var expectedSnapshot = new PendingClassification(record.ProcessKey,
              0, record.ProcessKey.ProcessId, snapshotEpoch, null, 0, member);
            return BeginPendingNativeObservation(tuple, endpoint,
              decision.ProcessId, decision, expectedSnapshot, false,
              classification);
        }
    }

    /// <summary>
    /// Decides whether a native endpoint takes over from the TCP snapshot owner it was expected to
    /// replace. PollConnectionObservation calls it with a recovery generation and with the owner
    /// table it read. Any snapshot member removed here is deleted after the lock is released,
    /// because RecordDeleted raises events.
    /// </summary>
    internal void CompletePendingNativeObservation(
      OriginalPacketTuple tuple, ulong endpoint,
      PendingClassification nativeExpected,
      AttributionDecision decision,
      IReadOnlyList<WindowsTcpConnectionSnapshot.Owner>? owners,
      uint? recoveryGeneration = null,
      long? observationVersion = null,
      ClassificationWork? classification = null)
    {
        CapturedTcpSnapshotMember? removedSnapshot = null;
        lock (_gate) {
        if (classification != null && !IsClassificationWorkCurrent(classification))
        { return; }
        var nativeEndpoint = new FlowEndpoint(endpoint,
          ProtocolEpochSource.NativeEndpoint);
        // Every check uses the exact retry object the caller began with. A newer
        // BeginPendingNativeObservation, a changed generation, or a missing snapshot expectation
        // makes this call do nothing.
        if (_isClosed || _directSubmissionRetired || endpoint == 0 ||
          !_classificationRetry.TryGetValue((tuple, nativeEndpoint),
            out var nativeRetry) ||
          !ReferenceEquals(nativeRetry, nativeExpected) ||
          (recoveryGeneration.HasValue &&
          _connectionObservation!.ReadGeneration() !=
            recoveryGeneration.Value) ||
          nativeExpected.ObservedTcpSnapshot is not { } snapshotExpected ||
          snapshotExpected.TcpSnapshotEpoch is not { } epoch)
        { return; }
        var snapshotEndpoint = new FlowEndpoint(epoch,
          ProtocolEpochSource.TcpOwnerSnapshot);
        // exactSnapshot means the owner table lists the tuple at all. exactOwner means it lists
        // the tuple with the expected process id and with a creation time equal to the epoch.
        // Example: a row of (tuple, pid 40, 1500) with epoch 1500 and pid 40 gives both; the same
        // tuple owned by pid 41 gives exactSnapshot only.
        var exactSnapshot = owners?.Any(row => row.Tuple == tuple) == true;
        // On a poll, a table that omits the tuple proves nothing either way, so the retry waits
        // for the next change.
        if (recoveryGeneration.HasValue && !exactSnapshot)
        { return; }
        var exactOwner = owners?.Any(row => row.Tuple == tuple &&
          row.ProcessId == snapshotExpected.ProcessId && row.CreatedFileTime == epoch) == true;
        // sameVersion requires the native retry, the decision and the snapshot to agree on the
        // process id, and their keys to match when both are valid.
        var sameVersion = nativeExpected.ProcessId == snapshotExpected.ProcessId &&
          decision.ProcessId == snapshotExpected.ProcessId &&
          (!snapshotExpected.Key.IsValid || !decision.TargetKey.IsValid ||
          snapshotExpected.Key == decision.TargetKey);
        _classificationRetry.TryGetValue((tuple, snapshotEndpoint), out var pendingSnapshot);
        // currentSnapshot holds when the snapshot's own retry is still pending with the same
        // process, epoch and key, and the expectation did not come from a resolved record, which
        // would carry a frozen member.
        var currentSnapshot = pendingSnapshot != null &&
          pendingSnapshot.ProcessId == snapshotExpected.ProcessId &&
          pendingSnapshot.TcpSnapshotEpoch == epoch &&
          pendingSnapshot.Key == snapshotExpected.Key &&
          snapshotExpected.ObservedFrozenMember == null;
        _records.TryGetValue(tuple, out var record);
        // exactRecord holds when the stored record is still owned by the expected snapshot: same
        // epoch and process, the same key when one was expected and, for an expectation from a
        // resolved record, the very same snapshot member object.
        var exactRecord = record?.HasTcpSnapshotOwner == true &&
          record.TcpSnapshotEpoch == epoch &&
          record.ProcessKey.ProcessId == snapshotExpected.ProcessId &&
          (!snapshotExpected.Key.IsValid || record.ProcessKey == snapshotExpected.Key) &&
          (snapshotExpected.ObservedFrozenMember == null ||
          ReferenceEquals(record.CurrentTcpSnapshotMember,
            snapshotExpected.ObservedFrozenMember));

        // First case: the snapshot has already resolved into a record and the owner is confirmed.
        // The record adopts the native endpoint in place, the native retry is dropped, and any
        // two-entry conflict collapses.
        if (exactOwner && sameVersion &&
          (!decision.TargetKey.IsValid ||
          record?.ProcessKey == decision.TargetKey) &&
          exactRecord && AdoptTcpSnapshotEndpoint(tuple, epoch, endpoint,
            decision, record))
        {
            RemovePendingClassificationLocked(tuple, nativeEndpoint,
              nativeExpected);
            if (_records.TryGetValue(tuple, out var adoptedRecord))
            { ResolveSingleEndpointLocked(adoptedRecord); }
            return;
        }
        // Second case: the snapshot is still pending. Its retry object is moved under the native
        // endpoint, so the pending work continues under the native key, and a decision that is not
        // Unavailable is recorded.
        if (exactOwner && sameVersion && currentSnapshot)
        {
            RemovePendingClassificationLocked(tuple, snapshotEndpoint,
              pendingSnapshot!);
            _classificationRetry[(tuple, nativeEndpoint)] = pendingSnapshot!;
            NotePendingEndpointLocked(tuple, nativeEndpoint);
            if (decision.Verdict != AttributionVerdict.Unavailable)
            { RecordEstablished(tuple, endpoint, decision); }
            return;
        }
        // Third case: the tuple is now owned by someone else, so the snapshot expectation is
        // stale. Its pending retry is dropped and, if the record still carries that snapshot, its
        // member is queued for deletion after the lock is released.
        if (exactSnapshot && !exactOwner)
        {
            if (currentSnapshot)
            {
                RemovePendingClassificationLocked(tuple, snapshotEndpoint,
                  pendingSnapshot!);
            }
            if (exactRecord)
            {
                removedSnapshot = new(tuple, record!.CurrentEndpoint!.Value,
                  record.CurrentTcpSnapshotMember!);
            }
        }
        // A generation retirement owns its current snapshot transition by
        // durable generation. Keeping the older frozen witness here would
        // resurrect a pre-retirement epoch after purge, while deleting it
        // generally could let one stale native event steal a newer witness.
        // Native observations without that retirement owner still retain it.
        if (!recoveryGeneration.HasValue)
        {
            _classificationRetry[(tuple, nativeEndpoint)] =
              nativeExpected with { ObservedTcpSnapshot = null };
        }
        // The native decision is then recorded. When a snapshot deletion was queued, the record
        // can briefly hold both endpoints as ambiguous; RecordDeleted then removes the snapshot
        // endpoint, and ResolveSingleEndpointLocked rebuilds the record from the native one.
        RecordEstablished(tuple, endpoint, decision);
        }
        // RecordDeleted checks again that the member is still current, so a change between
        // releasing the lock and this call makes it do nothing.
        if (removedSnapshot is { } snapshot)
        {
            RecordDeleted(snapshot.Tuple, snapshot.Endpoint.Value, null, snapshot);
        }
    }

    /// <summary>
    /// Drops a pending snapshot retry only if the stored object is the one given, then lets a
    /// record left with a single conflict entry collapse. Returns false when the retry was replaced
    /// or is already gone.
    /// </summary>
    internal bool RetirePendingTcpSnapshot(OriginalPacketTuple tuple,
      PendingClassification expected)
    {
        lock (_gate)
        {
            if (expected.TcpSnapshotEpoch is not { } epoch ||
              !RemovePendingClassificationLocked(tuple,
               new FlowEndpoint(epoch, ProtocolEpochSource.TcpOwnerSnapshot),
               expected))
            { return false; }
            if (_records.TryGetValue(tuple, out var record))
            { ResolveSingleEndpointLocked(record); }
            return true;
        }
    }

    /// <summary>
    /// Compare-and-remove: removes the retry only when the stored object is the expected reference.
    /// It also removes the endpoint from the pending set and drops the set once it is empty, so
    /// Lookup stops reporting the tuple as pending.
    /// </summary>
    private bool RemovePendingClassificationLocked(
      OriginalPacketTuple tuple, FlowEndpoint endpoint,
      PendingClassification expected)
    {
        if (!_classificationRetry.TryGetValue((tuple, endpoint), out var current) ||
          !ReferenceEquals(current, expected))
        { return false; }
        _classificationRetry.Remove((tuple, endpoint));
        if (_pendingClassificationEndpoints.TryGetValue(tuple, out var endpoints))
        {
            endpoints.Remove(endpoint);
            if (endpoints.Count == 0)
            { _pendingClassificationEndpoints.Remove(tuple); }
        }
        return true;
    }

    /// <summary>
    /// Starts one 50 ms periodic timer on the observation clock if none exists. The static callback
    /// receives the table as its state, so a substituted TimeProvider drives polling. Repeat calls
    /// leave a running timer alone.
    /// </summary>
    private void EnsureObservationTimerLocked(ConnectionObservation recovery)
    {
        _observationTimer ??= recovery.Clock.CreateTimer(static callbackState =>
          ((FlowAuthorityTable)callbackState!).PollConnectionObservation(),
          this, TimeSpan.FromMilliseconds(50), TimeSpan.FromMilliseconds(50));
    }

    /// <summary>
    /// Reads the initial-snapshot callback under the lock but invokes it after releasing the lock,
    /// so the callback's work does not hold the table lock.
    /// </summary>
    internal void PollInitialTcpSnapshot()
    {
        Action? poll;
        lock (_gate)
        {
            if (_isClosed || _directSubmissionRetired)
            { return; }
            poll = _connectionObservation?.ObserveInitialTcpSnapshot;
        }
        poll?.Invoke();
    }

    /// <summary>Reconciles retained exact-owner and native observations.</summary>
    internal void PollConnectionObservation()
    {
        // Timer callback. It runs the initial snapshot poll, selects the retries whose evidence
        // changed, and resolves them through external callbacks outside the lock. Each result is
        // applied under the lock only if its retry is unchanged.
        PollInitialTcpSnapshot();
        ConnectionObservation observation;
        KeyValuePair<(OriginalPacketTuple Tuple, FlowEndpoint Endpoint),
          PendingClassification>[] pending;
        uint generation;
        long version;
        // Each retry is stamped with the generation and version it is tried against, so it is
        // retried once per change. Example: a retry at generation 4 and version 10, seen while the
        // source reads 4 and 11, is retried and restamped to 11; the next tick at 11 skips it.
        lock (_gate)
        {
            if (_isClosed || _directSubmissionRetired ||
              _connectionObservation is not { } current)
            { return; }
            observation = current;
            generation = observation.ReadGeneration();
            version = observation.ReadVersion?.Invoke() ?? 0;
            pending = [.. _classificationRetry.Where(pair =>
              generation != pair.Value.Generation ||
              version != pair.Value.Version)];
            foreach (var item in pending)
            {
                item.Value.Generation = generation;
                item.Value.Version = version;
            }
        }
        PollUdpBindingClassification(observation, generation, version);
        IReadOnlyList<WindowsTcpConnectionSnapshot.Owner>? activeOwners = null;
        // The owner table is read only when a pending retry involves a TCP snapshot. A failed read
        // leaves it null, so snapshot retries stay unresolved until a later change.
        if (pending.Any(pair => pair.Value.TcpSnapshotEpoch != null ||
          pair.Value.ObservedTcpSnapshot != null))
        {
            try
            { activeOwners = observation.ReadTcpOwners?.Invoke(); }
            catch { activeOwners = null; }
        }

        // Between retries the lock is taken again to stop early if the table was closed meanwhile.
        foreach (var item in pending)
        {
            lock (_gate)
            {
                if (_isClosed || _directSubmissionRetired)
                { return; }
            }
            AttributionDecision? resolved = null;
            try
            {
                // A snapshot retry resolves only while the owner table still shows the same tuple,
                // creation time and process. Other retries with a valid key are resolved by a
                // same-process lookup. Callback failures are swallowed and leave the result null.
                if (item.Value.TcpSnapshotEpoch is { } snapshotEpoch)
                {
                    if (activeOwners != null && activeOwners.Any(row =>
                      row.Tuple == item.Key.Tuple &&
                      row.CreatedFileTime == snapshotEpoch &&
                      row.ProcessId == item.Value.ProcessId))
                    {
                        resolved = observation.ResolveTcpSnapshot?.Invoke(
                          item.Value.ProcessId, snapshotEpoch, item.Value.Key);
                    }
                }
                else if (item.Value.Key.IsValid)
                {
                    resolved = observation.ResolveSameProcess?.Invoke(
                      item.Value.Key);
                }
            }
            catch { }
            // A native retry that still carries a snapshot expectation, and has an available
            // result for the right key, goes to CompletePendingNativeObservation together with the
            // owner table and generation read above.
            if (!item.Key.Endpoint.IsSnapshot &&
              item.Value.ObservedTcpSnapshot != null &&
              resolved != null &&
              resolved.Verdict != AttributionVerdict.Unavailable &&
              resolved.TargetKey.IsValid &&
              (!item.Value.Key.IsValid ||
              resolved.TargetKey == item.Value.Key))
            {
                CompletePendingNativeObservation(item.Key.Tuple,
                  item.Key.Endpoint.Value, item.Value, resolved,
                  activeOwners, generation, version);
                continue;
            }
            var resolvedUdp = false;
            lock (_gate)
            {
                if (_isClosed || _directSubmissionRetired)
                { return; }
                // A result is applied only if the same retry object is still stored and the
                // generation has not moved, so stale resolutions are dropped. It must also be
                // available, have a valid key, and match the retry's key when the retry had one.
                if (!_classificationRetry.TryGetValue(item.Key, out var currentRetry) ||
                  !ReferenceEquals(currentRetry, item.Value) ||
                  observation.ReadGeneration() != generation)
                { continue; }
                if (resolved != null &&
                  resolved.Verdict != AttributionVerdict.Unavailable &&
                  resolved.TargetKey.IsValid &&
                  (!currentRetry.Key.IsValid ||
                  resolved.TargetKey == currentRetry.Key))
                {
                    // The retry's own endpoint source is kept, so a snapshot retry re-establishes
                    // a snapshot endpoint. RecordEstablished also drops the retry when its
                    // endpoint is still pending.
                    RecordEstablished(item.Key.Tuple,
                      item.Key.Endpoint.Value, resolved,
                      item.Key.Endpoint.Source);
                    resolvedUdp = item.Key.Tuple.Protocol == TransportProtocol.Udp;
                }
            }
            // The UDP owner event is raised after the lock is released.
            if (resolvedUdp)
            { UdpOwnerObserved?.Invoke(item.Key.Tuple); }
        }
        lock (_gate)
        {
            if (_isClosed || _directSubmissionRetired)
            { return; }
            // Maintenance here only expires idle direct UDP records; TCP capture is left to other
            // callers. The timer stops once no retry and no recoverable UDP binding remain, and
            // the next suspension starts it again.
            CaptureMaintenance(false);
            if (_classificationRetry.Count == 0 &&
              !HasRecoverableUdpBindingLocked())
            {
                _observationTimer?.Dispose();
                _observationTimer = null;
            }
        }
    }

    /// <summary>Locked FlowRecord mutators own record and TCP-count parity.</summary>
    private void SetRecordLocked(FlowRecord record)
    {
        // The TCP count rises only when a new TCP tuple is inserted; replacing a tuple's record
        // leaves it unchanged. The UDP idle deadline then moves earlier if this record is direct
        // and older than it.
        if (!_records.ContainsKey(record.Tuple) &&
            record.Tuple.Protocol == TransportProtocol.Tcp)
        {
            _tcpRecordCount++;
        }
        _records[record.Tuple] = record;
        IncludeDirectUdpDeadlineLocked(record);
    }

    private void RemoveRecordLocked(OriginalPacketTuple tuple)
    {
        // Decrements only when a TCP record was actually removed, so removing a missing tuple
        // leaves the count right.
        if (_records.Remove(tuple) && tuple.Protocol == TransportProtocol.Tcp)
        { _tcpRecordCount--; }
    }

    private void IncludeDirectUdpDeadlineLocked(FlowRecord record)
    {
        // Only direct-committed UDP records take part, and here the lower bound can only move
        // earlier.
        if (record.Tuple.Protocol == TransportProtocol.Udp &&
          record.DirectCommitted &&
          (_oldestDirectUdpSeen == null ||
          record.DirectLastSeen < _oldestDirectUdpSeen.Value))
        { _oldestDirectUdpSeen = record.DirectLastSeen; }
    }

    /// <summary>
    /// dataPlaneGeneration stamps every record and identity this table creates; SubmitDirect and
    /// SubmitControl refuse callers from another generation.
    /// </summary>
    public FlowAuthorityTable(long dataPlaneGeneration,
      Func<bool>? newFlowAdmission = null,
      bool requireObservedFlowAuthority = false)
    {
        _dataPlaneGeneration = dataPlaneGeneration;
        _newFlowAdmission = newFlowAdmission;
        _requireObservedFlowAuthority = requireObservedFlowAuthority;
    }

    public long DataPlaneGeneration => _dataPlaneGeneration;
    public bool IsClosed
    {
        get { lock (_gate) { return _isClosed; } }
    }

    public int Count
    {
        get { lock (_gate) { return _records.Count; } }
    }

    /// <summary>Conservative query for whether any selected-matched flow lost
    /// the shaper; unknown DNS or control-plane outcomes tunnel themselves.
    /// Valid-PID unselected smart exclusions are local bypass, not shaper loss.</summary>
    public bool HasSelectedPathUnavailable =>
      Volatile.Read(ref _hasSelectedPathUnavailable) != 0;

    /// <summary>
    /// When a shared UDP composite exists it decides alone: only that composite identity is
    /// current. Otherwise the record must be unambiguous and carry exactly this identity, and the
    /// table must be neither closed nor retired.
    /// </summary>
    internal bool IsExactCurrent(ConnectionIdentity identity)
    {
        lock (_gate)
        {
            return !_isClosed && !_directSubmissionRetired &&
              (_sharedUdp.TryGetValue(identity.ToOriginalTuple(), out var selected)
                ? selected == identity
                : _records.TryGetValue(identity.ToOriginalTuple(), out var record) &&
                !record.IsAmbiguous && record.Identity == identity);
        }
    }

    /// <summary>
    /// True when another identity now holds the tuple: a different shared composite, or a record
    /// with a different or missing identity. False when nothing holds the tuple. Unlike
    /// IsExactCurrent, it does not consult the closed flags.
    /// </summary>
    internal bool HasReplacement(ConnectionIdentity identity)
    {
        lock (_gate)
        {
            return _sharedUdp.TryGetValue(identity.ToOriginalTuple(), out var selected)
              ? selected != identity
              : _records.TryGetValue(identity.ToOriginalTuple(), out var record) &&
              record.Identity != identity;
        }
    }

    internal bool IsTcpSnapshot(ConnectionIdentity identity) =>
      GetTcpSnapshotMember(identity) != null;
    /// <summary>
    /// Returns the record's current snapshot member only when the record carries this exact
    /// identity and is still owned by a TCP snapshot.
    /// </summary>
    internal TcpSnapshotMember? GetTcpSnapshotMember(ConnectionIdentity identity)
    {
        lock (_gate)
        {
            return _records.TryGetValue(identity.ToOriginalTuple(), out var record)
              && record.Identity == identity && record.HasTcpSnapshotOwner
              ? record.CurrentTcpSnapshotMember : null;
        }
    }

    /// <summary>
    /// Admits a TCP owner-snapshot row as a new record only when the tuple has no record, the
    /// creation time is non-zero, and no native retry is pending for the tuple. Snapshot evidence
    /// therefore cannot displace native evidence here.
    /// </summary>
    internal void RecordTcpSnapshot(
      OriginalPacketTuple tuple, ulong created,
      AttributionDecision decision)
    {
        lock (_gate)
        {
            if (_isClosed || _directSubmissionRetired ||
              _records.ContainsKey(tuple) || created == 0 ||
              tuple.Protocol != TransportProtocol.Tcp ||
              _classificationRetry.Keys.Any(owner =>
                owner.Tuple == tuple && !owner.Endpoint.IsSnapshot))
            { return; }
            RecordEstablished(tuple, created, decision,
              ProtocolEpochSource.TcpOwnerSnapshot);
        }
    }

    /// <summary>Conservatively adopts a lost transition Snapshot without losing
    /// a prior admitted endpoint that still owns the tuple.</summary>
    internal void PreserveExistingTcpDirect(
      OriginalPacketTuple tuple, ulong epoch)
    {
        // Writes a direct, unmatched snapshot record for the tuple unless another endpoint already
        // holds it. The process key comes from the existing record, or else from a pending
        // snapshot retry. The record has no identity, is direct-committed, and clears every
        // pending retry for the tuple.
        lock (_gate)
        {
            if (_isClosed || _directSubmissionRetired)
            { return; }
            var snapshot = new FlowEndpoint(epoch,
              ProtocolEpochSource.TcpOwnerSnapshot);
            if (_records.TryGetValue(tuple, out var existing) &&
              existing.CurrentEndpoint != snapshot)
            { return; }
            var pending = _classificationRetry.GetValueOrDefault((tuple, snapshot));
            var processKey = existing?.ProcessKey ?? pending?.Key ?? default;
            var processId = existing?.ProcessKey.ProcessId ?? pending?.ProcessId ?? 0;
            var record = new FlowRecord(tuple, epoch, _dataPlaneGeneration,
              AttributionVerdict.NotMatched, processKey,
              existing?.PolicyVersion ?? 0, null,
              false)
            {
                CurrentEndpoint = snapshot,
                TcpSnapshotEpoch = epoch,
                CurrentTcpSnapshotMember = new(epoch, processId),
                DirectCommitted = true,
                DirectLastSeen = ObservationClock.GetTimestamp()
            };
            SetRecordLocked(record);
            ClearPendingTupleLocked(tuple);
        }
    }

    /// <summary>Bounds how far back the capture's directional TCP class can
    /// reach: accept/connect events or owner rows created before it are never
    /// generic starts, even when their tuple has no process authority.</summary>
    internal void BeginPacketCapture()
    {
        // Only a table that requires observed authority fences the capture; the two start marks
        // feed TcpEventPredatesCapture and TcpSnapshotPredatesCapture.
        lock (_gate)
        {
            if (_isClosed || _directSubmissionRetired ||
              !_requireObservedFlowAuthority)
            { return; }
            _tcpCaptureStartedTimestamp = ObservationClock.GetTimestamp();
            // FILETIME counts 100 ns ticks since 1601 UTC, the same domain as snapshot creation
            // epochs.
            _tcpCaptureStartedFileTime = (ulong)
              ObservationClock.GetUtcNow().UtcDateTime.ToFileTimeUtc();
            // Flow authority, recovery retry, and observed-start ownership are
            // capture state. A socket already known at generation start must
            // therefore fail closed instead of carrying a prior capture's
            // authority into a fresh one unless its native start is recaptured.
            foreach (var record in _records.Values.ToArray())
            {
                // Destination records, and records whose start was captured, keep their authority.
                // Other TCP records with an identity are replaced by identity-less direct copies.
                // Iterating a copied array lets those replacements write to _records.
                if (record.Tuple.Protocol == TransportProtocol.Tcp &&
                  !record.IsDestination && !record.TcpStartCaptured &&
                  record.Identity is { } identity)
                { PreserveUnstartedTcpDirect(identity); }
            }
            // TCP tuples that have a pending retry but no record are committed direct, which also
            // clears their retries.
            foreach (var tuple in _classificationRetry.Keys.Select(key => key.Item1)
              .Where(tuple => tuple.Protocol == TransportProtocol.Tcp)
              .Distinct().ToArray())
            { if (!_records.ContainsKey(tuple)) { CommitDirectLocked(tuple); } }
        }
    }

    internal bool TcpEventPredatesCapture(long timestamp)
    {
        lock (_gate)
        {
            // A zero or negative timestamp is treated as unknown rather than as predating the
            // capture. Before capture begins, the answer is false.
            return timestamp > 0 &&
              _tcpCaptureStartedTimestamp is { } started &&
              timestamp <= started;
        }
    }
    internal bool TcpSnapshotPredatesCapture(ulong epoch)
    {
        lock (_gate)
        {
            // Compares a snapshot creation epoch with the capture start FILETIME, and an equal
            // value counts as predating. Example: with a capture FILETIME of 2000, epoch 2000
            // gives true and epoch 2001 gives false.
            return _tcpCaptureStartedTimestamp != null &&
              epoch <= _tcpCaptureStartedFileTime;
        }
    }

    /// <summary>Proves native start capture for an exact authoritative record.</summary>
    internal void NoteCapturedTcpStart(ConnectionIdentity identity)
    {
        // Non-TCP identities are ignored. The flag is set only on the record holding this exact
        // identity, which spares that record in BeginPacketCapture and PreserveUnstartedTcpDirect.
        if (identity.Protocol != TransportProtocol.Tcp)
        { return; }
        lock (_gate)
        {
            if (!_isClosed && _records.TryGetValue(identity.ToOriginalTuple(), out
              var record) && record.Identity == identity)
            { record.TcpStartCaptured = true; }
        }
    }

    /// <summary>
    /// Replaces a TCP record whose start was not captured with a direct, unmatched copy. The copy
    /// keeps the endpoint and snapshot fields but has no identity, so Lookup can no longer return
    /// TunnelCandidate for it. Returns false when the identity does not own an unambiguous record,
    /// or when its start was captured.
    /// </summary>
    internal bool PreserveUnstartedTcpDirect(ConnectionIdentity identity)
    {
        lock (_gate)
        {
            if (_isClosed || _directSubmissionRetired ||
              identity.Protocol != TransportProtocol.Tcp ||
              !_records.TryGetValue(identity.ToOriginalTuple(), out var record) ||
              record.Identity != identity || record.TcpStartCaptured ||
              record.IsAmbiguous)
            { return false; }
            var preserved = new FlowRecord(record.Tuple, record.EndpointId,
              _dataPlaneGeneration, AttributionVerdict.NotMatched,
              record.ProcessKey, record.PolicyVersion, null, false)
            { CurrentEndpoint = record.CurrentEndpoint,
              TcpSnapshotEpoch = record.TcpSnapshotEpoch,
              CurrentTcpSnapshotMember = record.CurrentTcpSnapshotMember,
              NativeEndpointObserved = record.NativeEndpointObserved,
              DirectCommitted = true, DirectLastSeen = ObservationClock.GetTimestamp() };
            SetRecordLocked(preserved);
            ClearPendingTupleLocked(record.Tuple);
            return true;
        }
    }

    /// <summary>
    /// Falls back to the system clock until an observation source is configured.
    /// </summary>
    private TimeProvider ObservationClock => _connectionObservation?.Clock ??
      TimeProvider.System;

    /// <summary>
    /// Removes the tuple's pending set and every retry for the tuple. The keys are copied because
    /// the dictionary changes while they are walked.
    /// </summary>
    private void ClearPendingTupleLocked(OriginalPacketTuple tuple)
    {
        _pendingClassificationEndpoints.Remove(tuple);
        foreach (var owner in _classificationRetry.Keys.Where(owner => owner.Tuple == tuple)
          .ToArray())
        { _classificationRetry.Remove(owner); }
    }

    /// <summary>
    /// Marks the tuple as sent direct, creating a record when none exists, and clears its pending
    /// work. Bumping DirectSubmissionVersion lets RetireAbsentDirectTcp tell that a submission
    /// happened after its capture.
    /// </summary>
    private void CommitDirectLocked(OriginalPacketTuple tuple)
    {
        if (!_records.TryGetValue(tuple, out var record))
        {
            // A UDP tuple with exactly one binding gets an unmatched record owned by that binding.
            // The record inherits the binding's key, policy version, selections and destination
            // flag.
            if (tuple.Protocol == TransportProtocol.Udp &&
              UniqueUdpBindingLocked(tuple) is { } binding)
            {
                record = new FlowRecord(tuple, binding.Endpoint,
                  _dataPlaneGeneration, AttributionVerdict.NotMatched,
                  binding.Decision?.TargetKey ?? default,
                  binding.Decision?.PolicyVersion ?? 0, null,
                  false)
                {
                    UdpBindingOwner = binding,
                    NativeEndpointObserved = binding.Endpoint != 0,
                    Selections = binding.Decision?.Selections,
                    IsDestination = binding.Decision?.IsDestination == true
                };
            }
            else
            {
                // A shared UDP tuple whose lookup is already direct needs no record of its own.
                if (tuple.Protocol == TransportProtocol.Udp &&
                  LookupSharedUdpLocked(tuple) is { IsDirect: true })
                { return; }
                // Otherwise the record takes the endpoint of the first retry found for the tuple,
                // or a zero endpoint when there is none.
                var pending = _classificationRetry.FirstOrDefault(pair =>
                  pair.Key.Tuple == tuple);
                var endpoint = pending.Value != null
                  ? pending.Key.Endpoint
                  : default;
                // Genuine absence remains direct. A pending record keeps its
                // endpoint and exact retry epoch, so unselected classification
                // cannot resurrect forever.
                record = new FlowRecord(tuple, endpoint.Value, _dataPlaneGeneration,
                  AttributionVerdict.NotMatched, pending.Value?.Key ?? default, 0, null,
                  false)
                {
                    CurrentEndpoint = endpoint
                };
                // Snapshot epoch values use the OS FILETIME domain.
                record.NativeEndpointObserved = endpoint.Value != 0 &&
                  !endpoint.IsSnapshot;
                record.TcpSnapshotEpoch = endpoint.IsSnapshot ? endpoint.Value : null;
                record.CurrentTcpSnapshotMember = endpoint.IsSnapshot
                  ? new(endpoint.Value, pending.Value!.ProcessId)
                  : null;
            }
            SetRecordLocked(record);
        }
        // These steps run for existing records too, so a repeat submission refreshes the idle
        // clock and bumps the version.
        record.DirectCommitted = true;
        record.DirectLastSeen = ObservationClock.GetTimestamp();
        record.DirectSubmissionVersion++;
        IncludeDirectUdpDeadlineLocked(record);
        ClearPendingTupleLocked(tuple);
    }

    internal bool IsCommittedUdpDirectFallback(ConnectionIdentity expected)
    {
        lock (_gate)
        { return !_directSubmissionRetired &&
              expected.Protocol == TransportProtocol.Udp &&
              _records.TryGetValue(expected.ToOriginalTuple(), out var record) &&
              !record.IsAmbiguous && record.DirectCommitted &&
              record.UdpDirectFallbackSource == expected; }
    }

    /// <summary>Commits one opaque shared UDP authority to its submitted path.</summary>
    internal bool CommitUdpDirectFallback(ConnectionIdentity expected)
    {
        // Succeeds only for an unambiguous UDP record holding exactly this identity, with no
        // shared composite, pending classification or selected denial. The record is replaced by a
        // direct, unmatched one that drops the identity and keeps it as UdpDirectFallbackSource,
        // which IsCommittedUdpDirectFallback and SubmitDirect check later.
        lock (_gate)
        {
            var tuple = expected.ToOriginalTuple();
            if (_isClosed || _directSubmissionRetired ||
              tuple.Protocol != TransportProtocol.Udp ||
              _sharedUdp.ContainsKey(tuple) ||
              !_records.TryGetValue(tuple, out var record) || record.IsAmbiguous ||
              record.Identity != expected ||
              _pendingClassificationEndpoints.ContainsKey(tuple) ||
              _selectedDenied.ContainsKey(tuple))
            { return false; }
            SetRecordLocked(new(tuple, record.EndpointId,
              _dataPlaneGeneration, AttributionVerdict.NotMatched,
              record.ProcessKey, record.PolicyVersion, null, false)
            { CurrentEndpoint = record.CurrentEndpoint,
              NativeEndpointObserved = record.NativeEndpointObserved,
              DirectCommitted = true, UdpDirectFallbackSource = expected,
              DirectLastSeen = ObservationClock.GetTimestamp() });
            RefreshSelectedPathUnavailableLocked();
            return true;
        }
    }

    /// <summary>Retires direct TCP whole-generation-absent at capture fence.</summary>
    internal void RetireAbsentDirectTcp(
      (OriginalPacketTuple Tuple, FlowRecord Record, long Version)[] captured,
      IReadOnlySet<OriginalPacketTuple> active)
    {
        // A null active set carries no evidence, so nothing is removed.
        if (active == null)
        { return; }
        lock (_gate)
        {
            if (_isClosed || _directSubmissionRetired)
            { return; }
            foreach (var snapshot in captured)
            {
                // Removes a captured record only when four things hold: the tuple is absent from
                // the active set, the same object is still stored, no direct submission happened
                // since the capture, and the endpoint is zero. Example: a record captured at
                // version 3 stays if a SubmitDirect has since raised it to 4.
                if (!active.Contains(snapshot.Tuple) &&
                  _records.TryGetValue(snapshot.Tuple, out var current) &&
                  ReferenceEquals(current, snapshot.Record) &&
                  current.DirectSubmissionVersion == snapshot.Version &&
                  current.CurrentEndpoint?.Value == 0)
                { RemoveRecordLocked(snapshot.Tuple); }
            }
        }
    }

    internal bool TryGetUnobservedTcpSnapshot(
      OriginalPacketTuple tuple, out ulong epoch)
    {
        // Wraps TryGetUnobservedTcpSnapshotRecord and returns only the record's snapshot epoch,
        // with zero when there is none.
        if (TryGetUnobservedTcpSnapshotRecord(tuple, out var match))
        { epoch = match!.TcpSnapshotEpoch!.Value; return true; }
        epoch = 0;
        return false;
    }

    internal bool TryGetUnobservedTcpSnapshotRecord(
      OriginalPacketTuple tuple, out FlowRecord? record)
    {
        lock (_gate)
        {
            // Matches records that are still owned by a TCP snapshot and whose native endpoint has
            // not been seen.
            if (_records.TryGetValue(tuple, out record) &&
              !record.NativeEndpointObserved && record.HasTcpSnapshotOwner)
            { return true; }
            record = null;
            return false;
        }
    }

    internal bool AdoptTcpSnapshotEndpoint(
      OriginalPacketTuple tuple, ulong created, ulong endpoint,
      AttributionDecision decision, FlowRecord? expected = null)
    {
        lock (_gate)
        {
            // Swaps a snapshot record to the native endpoint in place. It requires the expected
            // epoch, the exact instance when one is given, and snapshot ownership without a native
            // endpoint. The decision's process id must also equal the snapshot member's, or the
            // key's when there is no member.
            if (_isClosed || _directSubmissionRetired || endpoint == 0 ||
              !_records.TryGetValue(tuple, out var match) ||
              match.TcpSnapshotEpoch != created ||
              (expected != null && !ReferenceEquals(expected, match)) ||
              !match.HasTcpSnapshotOwner || match.NativeEndpointObserved ||
              (match.CurrentTcpSnapshotMember?.ProcessId ??
              (uint)match.ProcessKey.ProcessId) != decision.ProcessId)
            { return false; }
            var old = match.CurrentEndpoint!.Value;
            // A decision's selected authority counts only while the record is not committed
            // direct.
            if (!match.DirectCommitted)
            {
                match.HadSelectedAuthority |= decision.IsMatched;
            }
            if (!match.DirectCommitted)
            {
                match.OriginalHadSelectedAuthority |= decision.IsMatched;
            }
            match.EndpointId = endpoint;
            match.NativeEndpointObserved = true;
            match.CurrentEndpoint = new(endpoint, ProtocolEpochSource.NativeEndpoint);
            // An ambiguous record re-keys the snapshot's conflict entry to the native endpoint and
            // merges in the selected flag of any entry already there. Example: conflicts
            // {snapshot: A, native: B} become {native: A}; with one entry left that matches the
            // current endpoint, the record stops being ambiguous.
            if (match.ConflictingDecisions is { } conflicts)
            {
                var removed = conflicts[old];
                conflicts.Remove(old);
                var adopted = conflicts.GetValueOrDefault(match.CurrentEndpoint.Value);
                match.OriginalHadSelectedAuthority |= adopted.HadSelected;
                conflicts[match.CurrentEndpoint.Value] = (removed.Decision,
                  match.OriginalHadSelectedAuthority, removed.TcpSnapshotMember);
                ResolveSingleEndpointLocked(match);
            }
            RefreshSelectedPathUnavailableLocked();
            return true;
        }
    }

    internal bool IsRetiredTcpSnapshotCarrier(FlowRecord expected)
    {
        lock (_gate)
        {
            // True while the exact record still has a snapshot epoch but is no longer counted as a
            // snapshot owner.
            return !_isClosed && !_directSubmissionRetired &&
              _records.TryGetValue(expected.Tuple, out var current) &&
              ReferenceEquals(current, expected) &&
              current.TcpSnapshotEpoch != null && !current.HasTcpSnapshotOwner;
        }
    }

    /// <summary>Captures exact TCP snapshot members and zero-endpoint direct TCP
    /// records, and expires idle direct UDP records.</summary>
    internal (CapturedTcpSnapshotMember[] Snapshots,
      (OriginalPacketTuple Tuple, FlowRecord Record, long Version)[] DirectTcp)
      CaptureMaintenance(bool captureTcp = true)
    {
        // Expires idle direct UDP records and, when captureTcp is set, copies TCP snapshot members
        // and zero-endpoint direct TCP rows for later reconciliation. The fast path returns two
        // empty arrays without scanning when no TCP work is requested or present and the oldest
        // UDP bound has not aged past the timeout.
        lock (_gate)
        {
            var now = ObservationClock.GetTimestamp();
            var expiredUdpGeneration = _oldestDirectUdpSeen is
              { } oldestUdp && ObservationClock.GetElapsedTime(oldestUdp, now) >=
              TranslationTable.FrozenUdpIdleTimeout;
            if ((!captureTcp || _tcpRecordCount == 0) &&
              !expiredUdpGeneration)
            {
                return (Array.Empty<CapturedTcpSnapshotMember>(),
                  Array.Empty<(OriginalPacketTuple, FlowRecord, long)>());
            }
            // The bound is cleared, then rebuilt from the surviving direct UDP records during the
            // scan. Example: with records last seen at t and t+T/2 and an idle timeout T, a check
            // at t+T expires the first record, and the second reseeds the bound at t+T/2.
            if (expiredUdpGeneration)
            { _oldestDirectUdpSeen = null; }

            var capturedTcp = new List<CapturedTcpSnapshotMember>();
            var capturedTcpRows = new List<(OriginalPacketTuple, FlowRecord, long)>();
            var expiredUdp = (List<OriginalPacketTuple>?)null;
            foreach (var record in _records.Values)
            {
                if (record.Tuple.Protocol == TransportProtocol.Udp)
                {
                    if (expiredUdpGeneration && record.DirectCommitted)
                    {
                        if (ObservationClock.GetElapsedTime(record.DirectLastSeen, now) >=
                          TranslationTable.FrozenUdpIdleTimeout)
                        { (expiredUdp ??= []).Add(record.Tuple); }
                        else
                        { IncludeDirectUdpDeadlineLocked(record); }
                    }
                    continue;
                }
                if (!captureTcp || record.Tuple.Protocol !=
                  TransportProtocol.Tcp)
                { continue; }
                // Direct TCP rows with a zero endpoint are captured with their submission version,
                // so RetireAbsentDirectTcp can skip any that were submitted again since.
                if (record.DirectCommitted && record.CurrentEndpoint?.Value == 0)
                {
                    capturedTcpRows.Add((record.Tuple, record, record.DirectSubmissionVersion));
                }
                // A record with conflict entries contributes one member per snapshot entry. A
                // record without them contributes its current member while it is snapshot-owned.
                if (record.ConflictingDecisions is { } conflicts)
                {
                    foreach (var candidate in conflicts)
                    {
                        if (candidate.Value.TcpSnapshotMember is { } member)
                        {
                            capturedTcp.Add(new(record.Tuple, candidate.Key, member));
                        }
                    }
                }
                else if (record.HasTcpSnapshotOwner)
                {
                    capturedTcp.Add(new(record.Tuple,
                      record.CurrentEndpoint!.Value,
                      record.CurrentTcpSnapshotMember!));
                }
            }
            // Expired UDP records are removed after the loop because _records cannot change while
            // it is being enumerated.
            if (expiredUdp != null)
            {
                foreach (var tuple in expiredUdp)
                { RemoveRecordLocked(tuple); }
            }
            return ([.. capturedTcp], [.. capturedTcpRows]);
        }
    }

    /// <summary>
    /// For a record with conflict entries, it looks in the entry for the endpoint. Otherwise it
    /// returns the current member only when the endpoint is the current one.
    /// </summary>
    private static TcpSnapshotMember? SnapshotMemberOf(
      FlowRecord record, FlowEndpoint endpoint)
    {
        return record.ConflictingDecisions is { } conflicts
          ? conflicts.GetValueOrDefault(endpoint).TcpSnapshotMember
          : record.CurrentEndpoint == endpoint
          ? record.CurrentTcpSnapshotMember : null;
    }

    /// <summary>
    /// Applies one owner-table snapshot to pending snapshot retries and captured snapshot members.
    /// An entry is stale when the table has no exact row for its tuple, process and epoch, and
    /// either lists the tuple under another owner or, given an active set, no longer lists it as
    /// active. Null sets count as no evidence. Returns the members actually deleted, compared by
    /// reference, or null.
    /// </summary>
    internal IReadOnlySet<TcpSnapshotMember>? ReconcileTcpSnapshots(
      WindowsTcpConnectionSnapshot.Snapshot snapshot,
      KeyValuePair<(OriginalPacketTuple Tuple, FlowEndpoint Endpoint), PendingClassification>[]
        pendingSnapshotOwners,
      CapturedTcpSnapshotMember[] snapshotMembers)
    {
        var rows = snapshot.ExactOwners;
        var tuples = snapshot.OwnerTuples;
        var active = snapshot.ActiveTuples;
        HashSet<TcpSnapshotMember>? changed = null;

        lock (_gate)
        {
            // Stale pending retries are removed by compare-and-remove, after which the record may
            // collapse.
            foreach (var pending in pendingSnapshotOwners)
            {
                if (pending.Value.TcpSnapshotEpoch is { } epoch &&
                  rows?.Contains(new(pending.Key.Tuple, pending.Value.ProcessId,
                  epoch)) != true &&
                  ((tuples?.Contains(pending.Key.Tuple) == true) ||
                  (active != null && !active.Contains(pending.Key.Tuple))) &&
                  RemovePendingClassificationLocked(pending.Key.Tuple,
                    pending.Key.Endpoint, pending.Value) &&
                  _records.TryGetValue(pending.Key.Tuple, out var record))
                {
                    ResolveSingleEndpointLocked(record);
                }
            }
        }

        foreach (var member in snapshotMembers)
        {
            // Members still backed by a pending retry are left for that retry to settle.
            if (pendingSnapshotOwners.Any(pending =>
              pending.Key.Tuple == member.Tuple &&
              pending.Value.TcpSnapshotEpoch == member.Member.Epoch &&
              pending.Value.ProcessId == member.Member.ProcessId))
            { continue; }
            // Deletion goes through RecordDeleted outside the lock, with the member as the
            // expectation, so a member replaced since the capture is not deleted.
            if (rows?.Contains(new(member.Tuple, member.Member.ProcessId,
                member.Member.Epoch)) != true &&
              (tuples?.Contains(member.Tuple) == true ||
              (active != null && !active.Contains(member.Tuple))) &&
              RecordDeleted(member.Tuple, member.Endpoint.Value, null, member))
            {
                (changed ??= new(ReferenceEqualityComparer.Instance))
                  .Add(member.Member);
            }
        }
        return changed;
    }

    /// <summary>Records the exact native endpoint state that was fed to flow.</summary>
    public FlowLookupOutcome RecordEstablished(
      in OriginalPacketTuple tuple, ulong endpointId, AttributionDecision? decision)
    {
        // Records a native endpoint decision. For UDP tuples and still-pending tuples, the lookup
        // outcome replaces the recording outcome, because shared UDP and pending state can
        // override it. A Closed result or a selected denial is returned as recorded. The UDP owner
        // event fires for every UDP call.
        FlowLookupOutcome outcome;
        lock (_gate)
        {
            outcome = RecordEstablished(tuple, endpointId, decision,
              ProtocolEpochSource.NativeEndpoint);
            if (outcome != FlowLookupOutcome.Closed &&
              !_selectedDenied.ContainsKey(tuple) &&
              (tuple.Protocol == TransportProtocol.Udp ||
              _pendingClassificationEndpoints.ContainsKey(tuple)))
            { outcome = Lookup(tuple).Outcome; }
        }
        if (tuple.Protocol == TransportProtocol.Udp)
        { UdpOwnerObserved?.Invoke(tuple); }
        return outcome;
    }

    /// <summary>
    /// Core transition for one endpoint decision. It handles, in order, stale UDP binding
    /// ownership, direct-committed records, unavailable decisions, selected denials and pending
    /// endpoints. It then updates an existing record or makes it ambiguous, and otherwise creates a
    /// new record. observedProcessId comes from classification work and lets UDP stale detection
    /// compare process ids.
    /// </summary>
    private FlowLookupOutcome RecordEstablished(
      in OriginalPacketTuple tuple, ulong endpointId,
      AttributionDecision? decision,
      ProtocolEpochSource epochSource,
      uint? observedProcessId = null)
    {
        lock (_gate)
        {
            if (_isClosed || _directSubmissionRetired)
            { return FlowLookupOutcome.Closed; }

            var endpoint = new FlowEndpoint(endpointId, epochSource);
            var startupUdpStale = false;
            // A record owned by a retired UDP binding is dropped so this decision can start
            // afresh. A live binding's record becomes stale when other classification conflicts
            // with it, when the observed process differs, or when a non-destination decision names
            // a valid key other than the binding's.
            if (_records.TryGetValue(tuple, out var staleUdp) &&
              staleUdp.UdpBindingOwner is { } selectedUdp)
            {
                if (selectedUdp.Retired)
                { RemoveRecordLocked(tuple); }
                else
                {
                    startupUdpStale = HasConflictingUdpClassificationLocked(
                      tuple, selectedUdp) ||
                      observedProcessId is { } observed &&
                      observed != selectedUdp.ProcessId ||
                      decision is { IsDestination: false, TargetKey.IsValid: true } &&
                      selectedUdp.Decision?.TargetKey is { IsValid: true } selectedTarget &&
                      decision.TargetKey != selectedTarget;
                }
            }
            // A direct-committed record keeps its direct verdict for the same endpoint, or when it
            // had no endpoint; the first non-zero endpoint fills that in. Example: a record
            // committed with endpoint 0 receives endpoint 12, takes 12, and the answer stays
            // DirectFinal.
            if (!startupUdpStale &&
              _records.TryGetValue(tuple, out var existingUdpFallback) &&
              existingUdpFallback.DirectCommitted &&
              (existingUdpFallback.CurrentEndpoint?.Value == 0 ||
              existingUdpFallback.CurrentEndpoint == endpoint))
            {
                if (existingUdpFallback.CurrentEndpoint?.Value == 0 &&
                  endpointId != 0)
                {
                    existingUdpFallback.CurrentEndpoint = endpoint;
                    existingUdpFallback.EndpointId = endpointId;
                    existingUdpFallback.NativeEndpointObserved = !endpoint.IsSnapshot;
                }
                ClearPendingTupleLocked(tuple);
                return FlowLookupOutcome.DirectFinal;
            }
            // An unavailable decision is parked for retry instead of overwriting the record.
            if (decision?.Verdict == AttributionVerdict.Unavailable)
            {
                return SuspendClassificationLocked(tuple, endpoint, decision);
            }
            // Every later endpoint of a denied tuple joins the denial set, so RecordDeleted can
            // retire each one.
            if (_selectedDenied.ContainsKey(tuple))
            {
                _selectedDenied[tuple].Add(endpoint);
                return FlowLookupOutcome.SelectedPathUnavailable;
            }
            // A null decision leaves the tuple pending. Any other decision clears only this
            // endpoint's pending mark and retry.
            if (_pendingClassificationEndpoints.TryGetValue(tuple, out var pendingEndpoints))
            {
                if (decision == null)
                {
                    return FlowLookupOutcome.ClassificationUnavailable;
                }
                pendingEndpoints.Remove(endpoint);
                if (pendingEndpoints.Count == 0)
                { _pendingClassificationEndpoints.Remove(tuple); }
                _classificationRetry.Remove((tuple, endpoint));
            }

            if (_records.TryGetValue(tuple, out var current))
            {
                // A destination decision reuses the destination decision already stored for this
                // endpoint in a conflict entry. Failing that, it is rebuilt from an unambiguous
                // destination record on the same endpoint, keeping the stored verdict.
                var snapshotTransitionDestination = decision?.IsDestination == true &&
                  current.ConflictingDecisions?.GetValueOrDefault(
                    endpoint).Decision is { IsDestination: true } transitionalDestination
                  ? transitionalDestination : null;
                if (snapshotTransitionDestination != null)
                { decision = snapshotTransitionDestination; }
                else if (!current.IsAmbiguous && current.IsDestination &&
                  current.CurrentEndpoint == endpoint && decision?.IsDestination == true)
                { decision = AttributionDecision.Destination(current.Verdict ==
                  AttributionVerdict.Matched, current.PolicyVersion); }
                // HadSelectedAuthority takes in any matched decision except a destination decision
                // for the current endpoint. OriginalHadSelectedAuthority takes only
                // non-destination decisions for the current endpoint, and it is the value
                // ResolveSingleEndpointLocked restores. Here both can only change from false to
                // true.
                if (decision?.IsDestination != true ||
                  current.CurrentEndpoint != endpoint)
                { current.HadSelectedAuthority |= decision?.IsMatched == true; }
                if (current.CurrentEndpoint == endpoint &&
                  decision?.IsDestination != true)
                { current.OriginalHadSelectedAuthority |=
                  decision?.IsMatched == true; }
                // For an ambiguous record, the first decision stored for an endpoint wins. The
                // entry's selected flag accumulates, and its snapshot member is created the first
                // time a snapshot endpoint is seen.
                if (current.IsAmbiguous)
                {
                    var existing_conflicts = current.ConflictingDecisions!;
                    var priorConflict = existing_conflicts.GetValueOrDefault(endpoint);
                    existing_conflicts[endpoint] = (priorConflict.Decision ?? decision,
                      priorConflict.HadSelected || decision?.IsMatched == true,
                      priorConflict.TcpSnapshotMember ??
                      (endpoint.IsSnapshot
                        ? new(endpointId, decision!.ProcessId) : null));
                    if (ResolveSingleEndpointLocked(current) is { } singleConflict)
                    { return singleConflict; }
                    if (current.HadSelectedAuthority)
                    { Volatile.Write(ref _hasSelectedPathUnavailable, 1); }
                    return current.HadSelectedAuthority ? FlowLookupOutcome.SelectedPathUnavailable
                      : FlowLookupOutcome.AmbiguousDirect;
                }
                if (current.CurrentEndpoint == endpoint)
                {
                    // A shared native endpoint opaque retains its issued identity;
                    // replacing it would forge shaping for the same epoch.
                    if (current.HadSelectedAuthority &&
                      current.Identity == null)
                    {
                        Volatile.Write(ref _hasSelectedPathUnavailable, 1);
                    }
                    // The same endpoint keeps its issued identity and tunnels. Without an
                    // identity, a flow that ever had selected authority reports
                    // SelectedPathUnavailable; otherwise it reports DirectFinal.
                    return current.Identity != null ? FlowLookupOutcome.TunnelCandidate :
                      current.HadSelectedAuthority ?
                      FlowLookupOutcome.SelectedPathUnavailable :
                      FlowLookupOutcome.DirectFinal;
                }
                // A different endpoint makes the tuple ambiguous: the current state is rebuilt as
                // a decision entry beside the new one. Example: native 7 matched with an identity,
                // then native 9 unmatched, gives {7: matched, 9: unmatched}; with selected
                // authority the result is SelectedPathUnavailable and the flag is raised.
                current.IsAmbiguous = true;
                current.ConflictingDecisions = new()
                {
                    [current.CurrentEndpoint!.Value] = (
                      new(current.Verdict, null,
                      current.ProcessKey.ProcessId, current.ProcessKey,
                      null, null, current.PolicyVersion)
                      {
                          IsDestination = current.IsDestination,
                          Selections = current.Selections,
                      },
                      current.OriginalHadSelectedAuthority,
                      current.CurrentTcpSnapshotMember),
                    [endpoint] = (
                      decision,
                      decision?.IsMatched == true,
                      endpoint.IsSnapshot
                        ? new(endpointId, decision!.ProcessId) : null)
                };
                if (current.HadSelectedAuthority)
                {
                    Volatile.Write(ref _hasSelectedPathUnavailable, 1);
                }
                return current.HadSelectedAuthority
                  ? FlowLookupOutcome.SelectedPathUnavailable
                  : FlowLookupOutcome.AmbiguousDirect;
            }

            // Admission is consulted only for matched new flows, and a refusal records a selected
            // denial instead of a record.
            if (decision?.IsMatched == true && _newFlowAdmission != null &&
              !_newFlowAdmission())
            { return DenySelected(tuple, endpoint); }

            var protocol = tuple.Protocol;
            // An identity is issued only for TCP or UDP, with a non-zero endpoint, and for a
            // matched decision with selection authority. A matched decision without one records no
            // identity and raises the selected-unavailable flag.
            var shouldHaveIdentity = protocol is TransportProtocol.Tcp or
              TransportProtocol.Udp && endpointId != 0 && decision is { IsMatched: true,
              HasSelectionAuthority: true };
            var identity = default(ConnectionIdentity?);
            var outcome = decision?.Verdict ?? AttributionVerdict.NotMatched;
            var targetKey = decision?.TargetKey ?? default;
            var policyVersion = decision?.PolicyVersion ?? 0L;
            if (shouldHaveIdentity)
            {
                identity = new(tuple.Protocol,
                  tuple.OriginalLocalAddressNbo,
                  tuple.OriginalLocalPort,
                  tuple.RemoteAddressNbo,
                  tuple.RemotePort,
                  targetKey,
                  policyVersion,
                  _dataPlaneGeneration,
                  endpointId, epochSource,
                  decision!.IsDestination ? SelectionAuthority.Destination :
                  SelectionAuthority.Process);
            }

            var record = new FlowRecord(tuple, endpointId, _dataPlaneGeneration,
              outcome, targetKey, policyVersion, identity, false)
            {
                IsDestination = decision?.IsDestination == true,
                Selections = decision?.Selections,
                CurrentEndpoint = endpoint
            };
            // Snapshot endpoints also record the epoch and a member that ties it to the decision's
            // process.
            if (endpoint.IsSnapshot)
            {
                record.TcpSnapshotEpoch = endpointId;
                record.CurrentTcpSnapshotMember = new(endpointId, decision!.ProcessId);
            }
            SetRecordLocked(record);
            if (!shouldHaveIdentity && decision?.IsMatched == true)
            { Volatile.Write(ref _hasSelectedPathUnavailable, 1); }
            return shouldHaveIdentity ? FlowLookupOutcome.TunnelCandidate :
                decision?.IsMatched == true ? FlowLookupOutcome.SelectedPathUnavailable :
                FlowLookupOutcome.DirectFinal;
        }
    }

    /// <summary>
    /// Raises the flag and starts the tuple's denial set with this endpoint, replacing any earlier
    /// set.
    /// </summary>
    private FlowLookupOutcome DenySelected(in OriginalPacketTuple tuple,
      FlowEndpoint endpoint)
    {
        Volatile.Write(ref _hasSelectedPathUnavailable, 1);
        _selectedDenied[tuple] = [endpoint];
        return FlowLookupOutcome.SelectedPathUnavailable;
    }

    /// <summary>
    /// Collapses an ambiguous record once exactly one conflict entry remains; otherwise it returns
    /// null and changes nothing.
    /// </summary>
    private FlowLookupOutcome? ResolveSingleEndpointLocked(FlowRecord record)
    {
        if (record.ConflictingDecisions is not { Count: 1 } conflicts)
        {
            return null;
        }
        var (epoch, candidate) = conflicts.Single();
        // If the survivor is the current endpoint, the record simply stops being ambiguous, and
        // its selected authority falls back to what that endpoint earned on its own.
        if (epoch == record.CurrentEndpoint)
        {
            record.IsAmbiguous = false;
            record.ConflictingDecisions = null;
            record.HadSelectedAuthority = record.OriginalHadSelectedAuthority;
            RefreshSelectedPathUnavailableLocked();
            return Lookup(record.Tuple).Outcome;
        }
        // Otherwise the record is rebuilt from the survivor's decision. This returns early,
        // leaving the record ambiguous, when the survivor has no decision, the tuple is still
        // pending, or the tuple is denied.
        if (candidate.Decision == null)
        { return null; }
        if (_pendingClassificationEndpoints.ContainsKey(record.Tuple))
        { return FlowLookupOutcome.ClassificationUnavailable; }
        if (_selectedDenied.ContainsKey(record.Tuple))
        { return FlowLookupOutcome.SelectedPathUnavailable; }
        // A matched survivor needs admission unless the tuple already has a shared composite, and
        // a refusal becomes a denial.
        if (candidate.Decision.IsMatched &&
          !_sharedUdp.ContainsKey(record.Tuple) &&
          _newFlowAdmission?.Invoke() == false)
        { return DenySelected(record.Tuple, epoch); }
        var protocol = record.Tuple.Protocol;
        var shouldHaveIdentity = protocol is TransportProtocol.Tcp or
          TransportProtocol.Udp && epoch.Value != 0 &&
          candidate.Decision.IsMatched && candidate.Decision.HasSelectionAuthority;
        var identity = !shouldHaveIdentity ? (ConnectionIdentity?)null : new ConnectionIdentity(
          record.Tuple.Protocol, record.Tuple.OriginalLocalAddressNbo,
          record.Tuple.OriginalLocalPort, record.Tuple.RemoteAddressNbo, record.Tuple.RemotePort,
          candidate.Decision.TargetKey, candidate.Decision.PolicyVersion,
          _dataPlaneGeneration, epoch.Value, epoch.Source,
          candidate.Decision.IsDestination ? SelectionAuthority.Destination :
          SelectionAuthority.Process);
        // The rebuilt record gets a fresh identity under the same rules as RecordEstablished,
        // along with the survivor's snapshot member. Its selected authority comes from the entry's
        // flag or its matched decision.
        var refreshed = new FlowRecord(record.Tuple, epoch.Value,
          _dataPlaneGeneration, candidate.Decision.Verdict,
          candidate.Decision.TargetKey, candidate.Decision.PolicyVersion,
          identity, false)
        {
            IsDestination = candidate.Decision.IsDestination,
            Selections = candidate.Decision.Selections,
            CurrentEndpoint = epoch,
            TcpSnapshotEpoch = candidate.TcpSnapshotMember?.Epoch,
            CurrentTcpSnapshotMember = candidate.TcpSnapshotMember,
            NativeEndpointObserved = !epoch.IsSnapshot
        };
        refreshed.HadSelectedAuthority = refreshed.OriginalHadSelectedAuthority =
          candidate.HadSelected || candidate.Decision.IsMatched;
        SetRecordLocked(refreshed);
        RefreshSelectedPathUnavailableLocked();
        return Lookup(record.Tuple).Outcome;
    }

    /// <summary>
    /// Recomputes the flag from scratch. It is 0 only when no tuple is denied, no shared composite
    /// survives a Close, and no record with selected authority is ambiguous, lacks an identity, or
    /// sits in a closed table. Example: one open, unambiguous selected record with an identity
    /// gives 0; after Close it gives 1.
    /// </summary>
    private void RefreshSelectedPathUnavailableLocked()
    {
        Volatile.Write(ref _hasSelectedPathUnavailable,
          _selectedDenied.Count == 0 &&
          (!_isClosed || _sharedUdp.Count == 0) &&
          !_records.Values.Any(current => current.HadSelectedAuthority &&
            (_isClosed || current.IsAmbiguous || current.Identity == null)) ? 0 : 1);
    }

    /// <summary>Retires only the named flow endpoint epoch.</summary>
    public bool RecordDeleted(in OriginalPacketTuple tuple, ulong endpointId) =>
      RecordDeleted(tuple, endpointId, null);

    /// <summary>
    /// Retires one endpoint of a tuple across every structure: in-flight work, retry, denial,
    /// pending mark and record. An expected snapshot record or member narrows this to that exact
    /// instance, so a late caller cannot delete newer state. Returns whether anything was removed,
    /// and raises events after the lock is released.
    /// </summary>
    private bool RecordDeleted(in OriginalPacketTuple tuple, ulong endpointId,
      FlowRecord? expectedSnapshot,
      CapturedTcpSnapshotMember? expectedMember = null)
    {
        var retired = default(ConnectionIdentity?);
        var recordRetired = default(ConnectionIdentity?);
        var removed = false;
        ClassificationWork? retiredWork = null;
        lock (_gate)
        {
            if (_isClosed)
            { return false; }
            if (expectedSnapshot != null && (!_records.TryGetValue(tuple,
              out var exactSnapshot) || !ReferenceEquals(exactSnapshot,
              expectedSnapshot) || !exactSnapshot.HasTcpSnapshotOwner ||
              exactSnapshot.EndpointId != endpointId))
            { return false; }
            // The endpoint is taken from the expected member, then from the expected record;
            // otherwise the id is treated as native.
            var endpoint = expectedMember?.Endpoint ??
              expectedSnapshot?.CurrentEndpoint ??
              new FlowEndpoint(endpointId, ProtocolEpochSource.NativeEndpoint);
            if (expectedMember is { } expected && (_directSubmissionRetired ||
              !_records.TryGetValue(tuple, out var exactRecord) ||
              !ReferenceEquals(SnapshotMemberOf(exactRecord, endpoint),
                expected.Member)))
            { return false; }
            // Only native endpoints cancel classification work. The work is marked retired, so
            // completions that still hold it are no longer honored.
            if (endpoint.Source == ProtocolEpochSource.NativeEndpoint &&
              RemoveClassificationLocked(tuple, endpointId) is { } work)
            {
                work.Retired = true;
                retiredWork = work;
                removed = true;
            }
            _classificationRetry.Remove((tuple, endpoint));
            if (_selectedDenied.TryGetValue(tuple, out var denied) &&
              denied.Remove(endpoint))
            {
                if (denied.Count == 0)
                { _selectedDenied.Remove(tuple); }
                removed = true;
            }
            if (_pendingClassificationEndpoints.TryGetValue(tuple, out var pending))
            {
                removed |= pending.Remove(endpoint);
                if (pending.Count == 0)
                { _pendingClassificationEndpoints.Remove(tuple); }
            }
            if (_records.TryGetValue(tuple, out var record))
            {
                // For an ambiguous record, the endpoint's entry is removed; if it was the current
                // endpoint, the endpoint and member are cleared and its identity is retired. An
                // empty set removes the record, and a single entry left triggers a collapse. A
                // removal elsewhere still lets a one-entry record collapse.
                if (record.IsAmbiguous)
                {
                    if (record.ConflictingDecisions!.Remove(endpoint))
                    {
                        removed = true;
                        if (record.CurrentEndpoint == endpoint)
                        {
                            record.CurrentEndpoint = null;
                            record.CurrentTcpSnapshotMember = null;
                            recordRetired = record.Identity;
                        }
                        if (record.ConflictingDecisions.Count == 0)
                        {
                            RemoveRecordLocked(tuple);
                        }
                        else
                        { ResolveSingleEndpointLocked(record); }
                    }
                    else if (removed)
                    { ResolveSingleEndpointLocked(record); }
                }
                else if (record.CurrentEndpoint == endpoint)
                {
                    RemoveRecordLocked(tuple);
                    recordRetired = record.Identity;
                    removed = true;
                }
            }
            // The shared composite retires only when no owner of any kind remains. When it equals
            // the retired record identity, the event is raised only once.
            retired = RetireSharedUdpLocked(tuple);
            if (recordRetired != null && _sharedUdp.GetValueOrDefault(tuple) == recordRetired.Value)
            { recordRetired = null; }
            // The recompute runs only when the flag is already set.
            if (removed && HasSelectedPathUnavailable)
            { RefreshSelectedPathUnavailableLocked(); }
        }
        if (retiredWork != null)
        { ClassificationCompleted?.Invoke(retiredWork); }
        if (recordRetired is { } stillRetired)
        { FlowRetired?.Invoke(stillRetired); }
        if (retired is { } extra && retired != recordRetired)
        { FlowRetired?.Invoke(extra); }
        return removed;
    }

    /// <summary>
    /// Answers what may happen to a tuple, checking in order: retirement, denial, a live
    /// deselection, shared UDP, pending classification, the record, then UDP bindings. It is not
    /// read-only: the shared UDP step can issue and store a composite, or record a denial.
    /// </summary>
    public FlowLookupResult Lookup(in OriginalPacketTuple tuple)
    {
        lock (_gate)
        {
            if (_directSubmissionRetired)
            { return new(FlowLookupOutcome.Closed, null, null); }
            if (_selectedDenied.ContainsKey(tuple))
            { return new(FlowLookupOutcome.SelectedPathUnavailable, null, null); }
            // A record whose selection list is non-empty but has nothing selected is final direct,
            // ahead of shared UDP and pending state.
            if (_records.TryGetValue(tuple, out var blockedPending) &&
              blockedPending.Selections
                is { Count: > 0 } mutableSelections &&
                !mutableSelections.Any(policy => policy.Selected))
            { return new(FlowLookupOutcome.DirectFinal, null, blockedPending); }
            if (LookupSharedUdpLocked(tuple) is { } sharedLookup)
            { return sharedLookup; }
            // A pending tuple is reported as pending unless it was already committed direct. A
            // pending tuple that had selected authority reports SelectedPathUnavailable, which
            // SubmitDirect refuses.
            if (_pendingClassificationEndpoints.ContainsKey(tuple) &&
              !(_records.TryGetValue(tuple, out var rawPending) &&
              rawPending.DirectCommitted))
            {
                return new(_records.TryGetValue(tuple, out var selectedPending) &&
                    selectedPending.HadSelectedAuthority
                    ? FlowLookupOutcome.SelectedPathUnavailable
                    : FlowLookupOutcome.ClassificationUnavailable,
                    null, null);
            }
            if (_records.TryGetValue(tuple, out var record))
            {
                // A record owned by a UDP binding is trusted only while that binding is live,
                // still the tuple's sole binding, and unchallenged by other classification.
                if (record.UdpBindingOwner is { } binding)
                {
                    if (binding.Retired || UniqueUdpBindingLocked(tuple) != binding ||
                      HasConflictingUdpClassificationLocked(tuple, binding))
                    { return new(FlowLookupOutcome.Unknown, null, null); }
                }
                // After Close a record yields no identity: selected flows are unavailable and the
                // others are direct.
                if (_isClosed)
                {
                    return new(record.HadSelectedAuthority
                      ? FlowLookupOutcome.SelectedPathUnavailable
                      : FlowLookupOutcome.DirectFinal, null, record);
                }
                if (record.IsAmbiguous)
                {
                    return new(record.HadSelectedAuthority
                      ? FlowLookupOutcome.SelectedPathUnavailable
                      : tuple.Protocol == TransportProtocol.Udp
                      ? FlowLookupOutcome.Unknown
                      : FlowLookupOutcome.AmbiguousDirect, null, record);
                }
                return record.Identity is { } identity
                  ? new(FlowLookupOutcome.TunnelCandidate, identity, record)
                  : new(record.HadSelectedAuthority
                    ? FlowLookupOutcome.SelectedPathUnavailable
                    : FlowLookupOutcome.DirectFinal, null, record);
            }
            if (_isClosed)
            { return new(FlowLookupOutcome.Closed, null, null); }
            if (tuple.Protocol == TransportProtocol.Udp)
            {
                var udpLookup = LookupUdpBindingLocked(tuple);
                if (udpLookup.Outcome != FlowLookupOutcome.Unknown)
                { return udpLookup; }
            }
            // With no evidence at all, a table that requires observed authority reports
            // ClassificationPending instead of Unknown.
            return _requireObservedFlowAuthority
              ? new(FlowLookupOutcome.ClassificationPending, null, null)
              : new(FlowLookupOutcome.Unknown, null, null);
        }
    }

    /// <summary>
    /// Performs a direct send only if this table's generation and the tuple's current state still
    /// allow it. send runs while the lock is held, so no table change can come between the checks,
    /// the send and CommitDirectLocked. A call with no tuple skips both the lookup and the commit.
    /// </summary>
    internal DirectSubmissionOutcome SubmitDirect(long generation,
      OriginalPacketTuple? tuple, Action send,
      ConnectionIdentity? expectedUdpFallback = null,
      bool requireObserved = false,
      object? expectedClassification = null)
    {
        lock (_gate)
        {
            if (generation != _dataPlaneGeneration || _directSubmissionRetired)
            { return DirectSubmissionOutcome.Retired; }
            // A completion token from CaptureDirectAuthority must still look direct now.
            if (expectedClassification != null &&
              (tuple is not { } completed ||
              !LookupCompletedClassification(completed, expectedClassification).IsDirect))
            { return DirectSubmissionOutcome.Retired; }
            if (tuple is { } current)
            {
                var lookup = Lookup(current);
                // Tunnel candidates and selected-unavailable flows are refused as SelectedDenied,
                // so they are not sent direct.
                if (lookup.IsTunnelCandidate ||
                  lookup.Outcome == FlowLookupOutcome.SelectedPathUnavailable)
                { return DirectSubmissionOutcome.SelectedDenied; }
                if (requireObserved && !lookup.IsDirect)
                { return DirectSubmissionOutcome.ClassificationUnavailable; }
            }
            // A UDP fallback identity must name this tuple and must still be the committed
            // fallback.
            if (expectedUdpFallback is { } fallback &&
              (tuple != fallback.ToOriginalTuple() ||
              !IsCommittedUdpDirectFallback(fallback)))
            { return DirectSubmissionOutcome.Retired; }
            send();
            if (tuple is { } submitted)
            { CommitDirectLocked(submitted); }
            return DirectSubmissionOutcome.Submitted;
        }
    }

    /// <summary>
    /// Checks only the generation and retirement; the lease decides whether the send happened.
    /// </summary>
    internal DirectSubmissionOutcome SubmitControl(long generation,
      ServiceControlSockets.Lease lease, Action send)
    {
        lock (_gate)
        {
            if (generation != _dataPlaneGeneration || _directSubmissionRetired)
            { return DirectSubmissionOutcome.Retired; }
            return lease.Submit(send)
              ? DirectSubmissionOutcome.Submitted
              : DirectSubmissionOutcome.Retired;
        }
    }

    /// <summary>
    /// Ends the table for good. Unlike Close, it clears every record, binding and retry, so Lookup
    /// returns Closed, and it marks all classification work retired so later publications fail. The
    /// flag is cleared because nothing is left that could be unavailable.
    /// </summary>
    internal void RetireDirectSubmission()
    {
        lock (_gate)
        {
            _directSubmissionRetired = true;
            _observationTimer?.Dispose();
            _observationTimer = null;
            _records.Clear();
            _sharedUdp.Clear();
            _tcpRecordCount = 0;
            _oldestDirectUdpSeen = null;
            _selectedDenied.Clear();
            _pendingClassificationEndpoints.Clear();
            _classificationRetry.Clear();
            foreach (var endpoints in _classifying.Values)
            {
                foreach (var work in endpoints.Values)
                { work.Retired = true; }
            }
            _classifying.Clear();
            _udpBindings.Clear();
            _udpNativeBindings.Clear();
            Volatile.Write(ref _hasSelectedPathUnavailable, 0);
        }
    }

    /// <summary>
    /// Idempotent. It stops the timer and drops retries, pending marks, classification work and UDP
    /// bindings, but keeps records and shared composites, so Lookup still answers without
    /// identities. The flag is raised when any shared composite or selected record remains.
    /// </summary>
    public void Close()
    {
        lock (_gate)
        {
            if (_isClosed)
            { return; }
            _isClosed = true;
            _observationTimer?.Dispose();
            _observationTimer = null;
            _classificationRetry.Clear();
            foreach (var endpoints in _classifying.Values)
            {
                foreach (var work in endpoints.Values)
                { work.Retired = true; }
            }
            _classifying.Clear();
            _udpBindings.Clear();
            _udpNativeBindings.Clear();
            _pendingClassificationEndpoints.Clear();
            if (_sharedUdp.Count != 0 ||
              _records.Values.Any(record => record.HadSelectedAuthority))
            { Volatile.Write(ref _hasSelectedPathUnavailable, 1); }
        }
    }

    public void Dispose() => Close();

    /// <summary>
    /// Optional predicate for destination UDP bindings: true makes the binding lookup Unknown, and
    /// false makes it DirectFinal.
    /// </summary>
    internal Func<OriginalPacketTuple, bool>? UdpBindingDestinationMatch { get; set; }
    /// <summary>
    /// Registers one work item per tuple and native endpoint. Returns null for a zero endpoint, for
    /// a zero pid when a process is required, for a record that already holds this endpoint with
    /// nothing pending, or when an item is already running.
    /// </summary>
    internal ClassificationWork? BeginClassification(
      OriginalPacketTuple tuple, ulong endpoint, uint pid, bool requireProcess = true)
    {
        lock (_gate)
        {
            if (_isClosed || _directSubmissionRetired || endpoint == 0 ||
              (requireProcess && pid == 0))
            { return null; }
            if (_records.TryGetValue(tuple, out var existing) &&
              existing.CurrentEndpoint == new FlowEndpoint(endpoint,
              ProtocolEpochSource.NativeEndpoint) &&
              !_pendingClassificationEndpoints.ContainsKey(tuple))
            { return null; }
            if (!_classifying.TryGetValue(tuple, out var endpoints))
            { _classifying.Add(tuple, endpoints = []); }
            if (endpoints.ContainsKey(endpoint))
            { return null; }
            var work = new ClassificationWork(tuple, endpoint, pid);
            endpoints.Add(endpoint, work);
            return work;
        }
    }
    /// <summary>
    /// A ClassificationWork is current while the same instance is registered for its tuple and
    /// endpoint. A UdpBinding is current while it is classifying and still listed under its port.
    /// </summary>
    internal bool IsClassificationWorkCurrent(object work)
    {
        lock (_gate)
        { return !_isClosed && !_directSubmissionRetired &&
              (work is ClassificationWork current &&
              _classifying.TryGetValue(current.Tuple, out var endpoints) &&
              endpoints.TryGetValue(current.Endpoint, out var active) &&
              ReferenceEquals(active, current)
            || work is UdpBinding binding && binding.Classifying &&
              _udpBindings.TryGetValue(binding.Port, out var bindings) &&
              bindings.Contains(binding)); }
    }
    /// <summary>
    /// For TCP, work is returned only when exactly one item is running for the tuple. For UDP, any
    /// running item is returned, or else a matching binding that is still classifying.
    /// </summary>
    internal bool TryGetClassificationWork(
      OriginalPacketTuple tuple, out object? work)
    {
        lock (_gate)
        {
            work = null;
            if (_isClosed || _directSubmissionRetired)
            { return false; }
            if (_classifying.TryGetValue(tuple, out var endpoints))
            {
                if (endpoints.Count != 1 &&
                  tuple.Protocol != TransportProtocol.Udp)
                { return false; }
                work = endpoints.Values.First();
                return true;
            }
            if (tuple.Protocol == TransportProtocol.Udp &&
              MatchingUdpBindingsLocked(tuple).FirstOrDefault(owner =>
                owner.Classifying) is { } udpBinding)
            {
                work = udpBinding;
                return true;
            }
            return false;
        }
    }
    /// <summary>
    /// Stale work yields Closed and changes nothing. The work's process id is passed to
    /// RecordEstablished as the observed process, so a UDP binding record owned by another process
    /// is treated as stale.
    /// </summary>
    internal FlowLookupOutcome PublishClassification(
      ClassificationWork work, AttributionDecision decision)
    {
        FlowLookupOutcome outcome;
        lock (_gate)
        {
            if (!IsClassificationWorkCurrent(work))
            { return FlowLookupOutcome.Closed; }
            outcome = RecordEstablished(work.Tuple,
              work.Endpoint, decision, ProtocolEpochSource.NativeEndpoint,
              work.ProcessId);
            if (work.Tuple.Protocol == TransportProtocol.Udp)
            { outcome = Lookup(work.Tuple).Outcome; }
        }
        if (work.Tuple.Protocol == TransportProtocol.Udp)
        { UdpOwnerObserved?.Invoke(work.Tuple); }
        return outcome;
    }
    /// <summary>
    /// Drops the tuple's map once its last endpoint has been removed.
    /// </summary>
    private ClassificationWork? RemoveClassificationLocked(
      OriginalPacketTuple tuple, ulong endpoint)
    {
        if (!_classifying.TryGetValue(tuple, out var endpoints) ||
          !endpoints.Remove(endpoint, out var work))
        { return null; }
        if (endpoints.Count == 0) { _classifying.Remove(tuple); }
        return work;
    }
    /// <summary>
    /// Unregisters the work if it is still current, and remembers the record it produced when that
    /// record holds its native endpoint unambiguously. LookupCompletedClassification later accepts
    /// that exact record as proof.
    /// </summary>
    internal void FinishClassification(ClassificationWork work)
    {
        bool completed;
        ConnectionIdentity? retired;
        lock (_gate)
        {
            completed = IsClassificationWorkCurrent(work) &&
              RemoveClassificationLocked(work.Tuple, work.Endpoint) is { } active &&
              ReferenceEquals(active, work);
            if (completed && _records.TryGetValue(work.Tuple, out var current) &&
              current.CurrentEndpoint == new FlowEndpoint(work.Endpoint,
              ProtocolEpochSource.NativeEndpoint) &&
              !current.IsAmbiguous)
            { work.CompletedRecord = current; }
            // A shared composite with no owners left is retired here as well. Its event, like the
            // completion event, is raised after the lock is released.
            retired = RetireSharedUdpLocked(work.Tuple);
        }
        if (retired is { } identity)
        { FlowRetired?.Invoke(identity); }
        if (completed)
        { ClassificationCompleted?.Invoke(work); }
    }
    /// <summary>
    /// Captures a proof object for a tuple that looks direct now: its record when the record is
    /// unambiguous or UDP, or else, for a UDP tuple with no record, the first matching binding.
    /// Returns null when the tuple is not direct.
    /// </summary>
    internal object? CaptureDirectAuthority(OriginalPacketTuple tuple)
    {
        lock (_gate)
        {
            var lookup = Lookup(tuple);
            if (!lookup.IsDirect)
            { return null; }
            return lookup.Record is { } record &&
              (!record.IsAmbiguous || tuple.Protocol == TransportProtocol.Udp)
              ? record
              : lookup.Record == null && tuple.Protocol == TransportProtocol.Udp
              ? MatchingUdpBindingsLocked(tuple).FirstOrDefault() : null;
        }
    }
    /// <summary>
    /// Revalidates a proof from CaptureDirectAuthority or from completed work. It accepts the same
    /// record instance, a live work item whose completed record is still stored, or a live binding
    /// that is still unique for the tuple. Any other proof answers Unknown with no record.
    /// </summary>
    internal FlowLookupResult LookupCompletedClassification(
      OriginalPacketTuple tuple, object work)
    {
        lock (_gate)
        {
            // Snapshot ownership can create a shared UDP opaque after the
            // native completion already captured its public fallback endpoint.
            // Revalidate the current owner before honoring that older proof.
            if (tuple.Protocol == TransportProtocol.Udp &&
              (work is ClassificationWork { Retired: false } ||
              work is UdpBinding { Retired: false }) &&
              LookupSharedUdpLocked(tuple) != null)
            { return Lookup(tuple); }
            if (work is FlowRecord exact &&
              _records.TryGetValue(tuple, out var current) &&
              ReferenceEquals(exact, current))
            { return Lookup(tuple); }
            if (work is ClassificationWork { Retired: false } owned &&
              owned.CompletedRecord is { } prior &&
              _records.TryGetValue(tuple, out var publication) &&
              ReferenceEquals(prior, publication))
            { return Lookup(tuple); }
            if (work is UdpBinding { Retired: false } binding &&
              UniqueUdpBindingLocked(tuple) == binding)
            {
                // A binding whose native endpoint already owns an unambiguous record, with the
                // matching key or a destination flag, defers to the record's lookup.
                if (binding.Endpoint != 0 &&
                  _records.TryGetValue(tuple, out var bound) &&
                  bound.CurrentEndpoint ==
                    new FlowEndpoint(binding.Endpoint,
                      ProtocolEpochSource.NativeEndpoint) &&
                  !bound.IsAmbiguous &&
                  (bound.IsDestination ||
                  bound.ProcessKey == binding.Decision?.TargetKey))
                { return Lookup(tuple); }
                // The current owner is exact; its frozen public endpoint
                // witness is a conservative readiness proof, not the identity.
                return LookupUdpBindingLocked(tuple);
            }
            return new(FlowLookupOutcome.Unknown, null, null);
        }
    }

    /// <summary>
    /// Lazy iterator that reads the bindings only when enumerated, so callers enumerate it while
    /// holding the lock.
    /// </summary>
    private IEnumerable<UdpBinding> MatchingUdpBindingsLocked(OriginalPacketTuple tuple)
    {
        if (!_udpBindings.TryGetValue(tuple.OriginalLocalPort, out var owners))
        { yield break; }
        foreach (var owner in owners)
        {
            if (!owner.Retired && owner.Matches(tuple))
            { yield return owner; }
        }
    }

    /// <summary>
    /// Returns null when no binding or more than one matches, so a port shared by several sockets
    /// has no unique owner.
    /// </summary>
    private UdpBinding? UniqueUdpBindingLocked(OriginalPacketTuple tuple)
    {
        UdpBinding? binding = null;
        foreach (var owner in MatchingUdpBindingsLocked(tuple))
        {
            if (binding != null)
            { return null; }
            binding = owner;
        }
        return binding;
    }

    /// <summary>
    /// A binding is contested when running classification for the tuple comes from another process,
    /// or when a pending retry names another process or another valid key.
    /// </summary>
    private bool HasConflictingUdpClassificationLocked(OriginalPacketTuple tuple,
      UdpBinding binding)
    {
        if (_classifying.TryGetValue(tuple, out var classifying) &&
          classifying.Values.Any(owner => owner.ProcessId != binding.ProcessId))
        { return true; }
        if (_pendingClassificationEndpoints.TryGetValue(tuple, out var pending))
        {
            foreach (var endpoint in pending)
            {
                if (!_classificationRetry.TryGetValue((tuple, endpoint),
                  out var retry))
                { continue; }
                if (retry.ProcessId == binding.ProcessId &&
                  !(retry.Key.IsValid &&
                  binding.Decision is { } known && known.TargetKey.IsValid &&
                  retry.Key != known.TargetKey))
                { continue; }
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Turns the tuple's sole live binding into an outcome. No binding, several bindings, or a
    /// contested binding give Unknown; a binding still classifying gives ClassificationPending.
    /// </summary>
    private FlowLookupResult LookupUdpBindingLocked(OriginalPacketTuple tuple)
    {
        var binding = UniqueUdpBindingLocked(tuple);
        if (binding == null || binding.Retired ||
          HasConflictingUdpClassificationLocked(tuple, binding))
        {
            return new(FlowLookupOutcome.Unknown, null, null);
        }
        if (binding.Classifying)
        { return new(FlowLookupOutcome.ClassificationPending, null, null); }
        // Lifecycle context may have mutated selected state after the sealed
        // decision completed. A false selected edge is final exclusion; a
        // stale true edge still is not local-bypass authority.
        if (binding.Decision?.Selections is { Count: > 0 } mutableSelections &&
          !mutableSelections.Any(policy => policy.Selected))
        { return new(FlowLookupOutcome.DirectFinal, null, null); }
        if (binding.Decision?.IsDestination == true &&
          UdpBindingDestinationMatch is { } destinationMatch)
        {
            return new(destinationMatch(tuple)
              ? FlowLookupOutcome.Unknown
              : FlowLookupOutcome.DirectFinal, null, null);
        }
        // Local opt-out is exact-process authority. A conflicting tuple owner
        // has already hidden this opaque; valid *and* unselected is final
        // action, not merely local-process evidence. Zero or unknown remain
        // the process selected-outage and DNS fail-open paths.
        if (binding.Decision is
          { Verdict: AttributionVerdict.NotMatched or AttributionVerdict.Excluded,
            TargetKey.IsValid: true })
        { return new(FlowLookupOutcome.DirectFinal, null, null); }
        return new(FlowLookupOutcome.Unknown, null, null);
    }

    /// <summary>
    /// Registers a socket binding identified by its native endpoint or, when that is zero, by its
    /// creation time. A known native endpoint returns the existing binding, updating its connected
    /// tuple when a new one is given.
    /// </summary>
    internal UdpBinding? BeginUdpBinding(uint address, ushort port,
      uint pid, ulong endpoint, ulong created = 0,
      OriginalPacketTuple? connected = null)
    {
        lock (_gate)
        {
            if (_isClosed || _directSubmissionRetired || port == 0 || pid == 0 ||
              (endpoint == 0 && created == 0))
            {
                return null;
            }
            if (endpoint != 0 && _udpNativeBindings.TryGetValue(endpoint, out var reused))
            {
                reused.ConnectedTuple = connected ?? reused.ConnectedTuple;
                return reused;
            }
            // A startup owner race may close before its first snapshot read.
            // Preserve that closure by not recreating the same pure-PID owner.
            if (endpoint == 0 && _udpStartupClosed.Any(closed =>
              closed.Port == port && closed.ProcessId == pid &&
              (closed.Address == address || closed.Address == 0 ||
              address == 0)))
            { return null; }
            // New bindings are dated with the current generation and version, so the poll retries
            // an unavailable decision only after the evidence changes.
            var owner = new UdpBinding(address, port, pid, endpoint, created)
            {
                ConnectedTuple = connected,
                EvidenceGeneration = unchecked((uint)(_connectionObservation?
                .ReadGeneration() ?? 0)),
                EvidenceVersion = _connectionObservation?.ReadVersion?.Invoke() ?? 0
            };
            if (!_udpBindings.TryGetValue(port, out var owners))
            { _udpBindings.Add(port, owners = []); }
            owners.Add(owner);
            if (endpoint != 0)
            { _udpNativeBindings.Add(endpoint, owner); }
            return owner;
        }
    }

    /// <summary>
    /// Ignored for bindings that are no longer registered. Storing the decision ends Classifying,
    /// and an unavailable decision with a valid key starts the timer so it can be retried.
    /// </summary>
    internal void FinishUdpBinding(UdpBinding binding,
      AttributionDecision? decision)
    {
        lock (_gate)
        {
            if (!_udpBindings.TryGetValue(binding.Port, out var owners) ||
              !owners.Contains(binding))
            { return; }
            binding.Decision = decision;
            binding.Classifying = false;
            if (decision is { Verdict: AttributionVerdict.Unavailable } &&
              decision.TargetKey.IsValid &&
              _connectionObservation is { } observation)
            { EnsureObservationTimerLocked(observation); }
        }
        ClassificationCompleted?.Invoke(binding);
    }

    /// <summary>
    /// Retires a closed socket in two locked phases around the RecordDeleted calls. The first phase
    /// collects the tuples touched by the endpoint and removes the native binding and the matching
    /// pure-process bindings. The second drops records owned by removed bindings and retires
    /// ownerless shared composites on the port.
    /// </summary>
    internal void CloseUdpBinding(uint address, ushort port, uint pid, ulong endpoint)
    {
        var removed = new List<UdpBinding>();
        var affected = Array.Empty<OriginalPacketTuple>();
        lock (_gate)
        {
            // Classification work is keyed by packet tuple, not by (binding,
            // tuple). Endpoint reuse can therefore retire a live retained work
            // item. Revoke that exact epoch unconditionally.
            affected = [.. _classifying.Where(pair => pair.Value.ContainsKey(endpoint))
              .Select(pair => pair.Key)
              .Concat(_classificationRetry.Keys
              .Where(owner => owner.Endpoint == new FlowEndpoint(endpoint,
              ProtocolEpochSource.NativeEndpoint))
              .Select(owner => owner.Tuple))
              .Concat(_records.Values.Where(record =>
              record.CurrentEndpoint == new FlowEndpoint(endpoint,
              ProtocolEpochSource.NativeEndpoint) ||
              record.ConflictingDecisions?.ContainsKey(new FlowEndpoint(endpoint,
              ProtocolEpochSource.NativeEndpoint)) == true)
              .Select(record => record.Tuple))
              .Distinct()];
            // During startup, the closure is remembered so a later snapshot read does not recreate
            // the same pure-process owner.
            if (_udpStartupOpen)
            { _udpStartupClosed.Add((address, port, pid)); }
            if (_udpNativeBindings.Remove(endpoint, out var binding))
            {
                if (_udpBindings.TryGetValue(binding.Port, out var nativeOwners))
                {
                    nativeOwners.Remove(binding);
                    if (nativeOwners.Count == 0)
                    { _udpBindings.Remove(binding.Port); }
                }
                binding.Retired = true;
                removed.Add(binding);
            }
            if (_udpBindings.TryGetValue(port, out var owners))
            {
                // Pure-process bindings match by port and process, and address 0 on either side
                // acts as a wildcard.
                foreach (var owner in owners.Where(owner => owner.Endpoint == 0 &&
                  owner.ProcessId == pid &&
                  (owner.Address == address || owner.Address == 0u || address == 0u))
                  .ToArray())
                {
                    owners.Remove(owner);
                    owner.Retired = true;
                    removed.Add(owner);
                }
                if (owners.Count == 0) { _udpBindings.Remove(port); }
            }
        }
        // RecordDeleted takes the lock itself and raises events, so it runs between the two
        // phases.
        foreach (var tuple in affected)
        { RecordDeleted(tuple, endpoint); }
        var retired = new List<ConnectionIdentity>();
        lock (_gate)
        {
            foreach (var tuple in _records
              .Where(pair => pair.Value.UdpBindingOwner is { } owner &&
              removed.Contains(owner))
              .Select(pair => pair.Key).ToArray())
            { RemoveRecordLocked(tuple); }
            foreach (var tuple in _sharedUdp.Keys
              .Where(tuple => tuple.OriginalLocalPort == port)
              .ToArray())
            {
                var identity = RetireSharedUdpLocked(tuple);
                if (identity != null)
                { retired.Add(identity.Value); }
            }
        }
        foreach (var identity in retired)
        { FlowRetired?.Invoke(identity); }
        foreach (var binding in removed)
        { ClassificationCompleted?.Invoke(binding); }
    }

    /// <summary>
    /// Recoverable means a live binding whose decision was unavailable but named a valid process
    /// key.
    /// </summary>
    private bool HasRecoverableUdpBindingLocked()
    {
        return _udpBindings.Values.Any(owners => owners.Any(owner =>
          !owner.Retired && owner.Decision is
            { Verdict: AttributionVerdict.Unavailable, TargetKey.IsValid: true }));
    }

    /// <summary>
    /// Retries recoverable bindings whose evidence has changed. Marking them as classifying under
    /// the lock keeps other polls from picking them up and makes lookup report pending; resolution
    /// runs outside the lock.
    /// </summary>
    private void PollUdpBindingClassification(ConnectionObservation observation,
      uint generation, long version)
    {
        UdpBinding[] bindings;
        lock (_gate)
        {
            bindings = [.. _udpBindings.Values.SelectMany(owners => owners)
              .Where(owner => !owner.Classifying && !owner.Retired &&
              owner.Decision is
                { Verdict: AttributionVerdict.Unavailable,
                  TargetKey.IsValid: true } &&
              (owner.EvidenceGeneration != generation ||
              owner.EvidenceVersion != version))];
            foreach (var owner in bindings)
            {
                owner.Classifying = true;
                owner.EvidenceGeneration = generation;
                owner.EvidenceVersion = version;
            }
        }
        foreach (var binding in bindings)
        {
            AttributionDecision? resolved = null;
            var target = binding.Decision!.TargetKey;
            try { resolved = observation.ResolveSameProcess?.Invoke(target); }
            catch { }
            // A failed or mismatched resolution becomes a fresh unavailable decision with the same
            // key, so the binding stays recoverable for the next change.
            if (resolved == null || resolved.TargetKey != target)
            {
                resolved = AttributionDecision.Unavailable(
                  binding.ProcessId, binding.Decision.PolicyVersion, target);
            }
            FinishUdpBinding(binding, resolved);
        }
    }

    /// <summary>
    /// Ends the startup window, after which the remembered closures are no longer needed.
    /// </summary>
    internal void FinishUdpStartupSnapshot()
    {
        lock (_gate)
        {
            _udpStartupOpen = false;
            _udpStartupClosed.Clear();
        }
    }

    /// <summary>
    /// Per-owner view used to decide shared UDP outcomes.
    /// </summary>
    private enum UdpOwnerSelection
    {
        Unknown,
        Pending,
        Unselected,
        Selected,
        Destination
    }

    /// <summary>
    /// Destination wins. Otherwise only a valid process turns a verdict into Selected or
    /// Unselected, and everything else is Unknown.
    /// </summary>
    private static UdpOwnerSelection UdpSelection(
      AttributionVerdict verdict, bool validProcess, bool destination) =>
      destination ? UdpOwnerSelection.Destination :
      validProcess ? verdict switch
      {
          AttributionVerdict.Matched => UdpOwnerSelection.Selected,
          AttributionVerdict.NotMatched or AttributionVerdict.Excluded =>
            UdpOwnerSelection.Unselected,
          _ => UdpOwnerSelection.Unknown
      } : UdpOwnerSelection.Unknown;
    private static UdpOwnerSelection UdpSelection(AttributionDecision? decision) =>
      decision == null ? UdpOwnerSelection.Unknown :
      UdpSelection(decision.Verdict, decision.TargetKey.IsValid,
        decision.IsDestination);

    /// <summary>
    /// Lists every owner claim for a UDP tuple: the record's endpoints, running classification not
    /// already in the record, pending endpoints, and matching bindings. Pure-process bindings carry
    /// their binding object, so two of them count as distinct owners even when their creation times
    /// are equal.
    /// </summary>
    private IEnumerable<(FlowEndpoint Endpoint, UdpBinding? Binding,
      UdpOwnerSelection Selection)> UdpOwnersLocked(OriginalPacketTuple tuple)
    {
        if (_records.TryGetValue(tuple, out var record) &&
          record.UdpBindingOwner?.Retired != true)
        {
            if (record.ConflictingDecisions is { } conflicts)
            {
                foreach (var conflict in conflicts)
                {
                    yield return (conflict.Key, null,
                      UdpSelection(conflict.Value.Decision));
                }
            }
            else if (record.CurrentEndpoint is { } endpoint &&
              endpoint.Value != 0)
            {
                yield return (endpoint, null, UdpSelection(record.Verdict,
                  record.ProcessKey.IsValid, record.IsDestination));
            }
        }
        if (_classifying.TryGetValue(tuple, out var endpoints))
        {
            foreach (var pending in endpoints)
            {
                var native = new FlowEndpoint(pending.Key,
                  ProtocolEpochSource.NativeEndpoint);
                if (record?.UdpBindingOwner?.Retired != true &&
                  (record?.ConflictingDecisions?.ContainsKey(native) == true ||
                  record?.CurrentEndpoint == native))
                { continue; }
                // Work with process id 0 counts as a destination owner.
                yield return (native, null, pending.Value.ProcessId != 0
                  ? UdpOwnerSelection.Pending
                  : UdpOwnerSelection.Destination);
            }
        }
        if (_pendingClassificationEndpoints.TryGetValue(tuple, out var pendingEndpoints))
        {
            foreach (var endpoint in pendingEndpoints)
            {
                yield return (endpoint, null, UdpOwnerSelection.Unknown);
            }
        }
        foreach (var binding in MatchingUdpBindingsLocked(tuple))
        {
            var selection = binding.Classifying
              ? UdpOwnerSelection.Pending
              : UdpSelection(binding.Decision);
            yield return (binding.Endpoint == 0
                ? new(binding.Created, ProtocolEpochSource.UdpOwnerSnapshot)
                : new(binding.Endpoint, ProtocolEpochSource.NativeEndpoint),
              binding.Endpoint == 0 ? binding : null, selection);
        }
    }

    /// <summary>
    /// Decides whether a UDP tuple with several owners must tunnel through one composite identity.
    /// Remote port 53 is excluded, and null means the ordinary lookup applies.
    /// </summary>
    private FlowLookupResult? LookupSharedUdpLocked(OriginalPacketTuple tuple)
    {
        if (tuple.Protocol != TransportProtocol.Udp || tuple.RemotePort == 53)
        { return null; }
        _records.TryGetValue(tuple, out var record);
        if (_sharedUdp.TryGetValue(tuple, out var existing))
        {
            // An existing composite stands; after Close it yields SelectedPathUnavailable without
            // an identity.
            return new(_isClosed ? FlowLookupOutcome.SelectedPathUnavailable :
              FlowLookupOutcome.TunnelCandidate, _isClosed ? null : existing, record);
        }
        if (_isClosed)
        { return null; }
        using var owners = UdpOwnersLocked(tuple).GetEnumerator();
        if (!owners.MoveNext())
        { return null; }
        var first = owners.Current;
        var multiple = false;
        var selected = false;
        var unselected = true;
        var pending = false;
        var destination = false;
        // The tuple is shared when any owner differs from the first by endpoint or by binding
        // object.
        do
        {
            var owner = owners.Current;
            multiple |= owner.Endpoint != first.Endpoint ||
              !ReferenceEquals(owner.Binding, first.Binding);
            unselected &= owner.Selection == UdpOwnerSelection.Unselected;
            selected |= owner.Selection == UdpOwnerSelection.Selected;
            pending |= owner.Selection == UdpOwnerSelection.Pending;
            destination |= owner.Selection == UdpOwnerSelection.Destination;
        } while (owners.MoveNext());
        if (!multiple) { return null; }
        // Without a destination owner, all-unselected owners give DirectFinal, and pending owners
        // with none selected give ClassificationPending. Example: a record on endpoint 5 that is
        // selected, plus an unselected pure-process binding, yields a composite.
        if (!destination)
        {
            if (unselected)
            { return new(FlowLookupOutcome.DirectFinal, null, record); }
            if (pending && !selected)
            { return new(FlowLookupOutcome.ClassificationPending, null, record); }
        }
        ConnectionIdentity composite;
        // The record's existing identity is reused, so the flow keeps the identity it already has.
        // Otherwise admission is consulted, and a new composite is keyed on the first owner's
        // endpoint with no process key.
        if (record?.Identity is { } retained)
        { composite = retained; }
        else
        {
            if (_newFlowAdmission != null && !_newFlowAdmission())
            { return new(DenySelected(tuple, first.Endpoint), null, record); }
            composite = new(tuple.Protocol,
              tuple.OriginalLocalAddressNbo, tuple.OriginalLocalPort,
              tuple.RemoteAddressNbo, tuple.RemotePort, default,
              record?.PolicyVersion ?? 0,
              _dataPlaneGeneration, first.Endpoint.Value, first.Endpoint.Source,
              SelectionAuthority.SharedUdp);
        }
        // A tunnel composite overrides any direct commit or UDP fallback on the record.
        if (record != null)
        {
            record.DirectCommitted = false;
            record.UdpDirectFallbackSource = null;
        }
        _sharedUdp.Add(tuple, composite);
        return new(FlowLookupOutcome.TunnelCandidate, composite, record);
    }

    /// <summary>
    /// True only when the tuple currently tunnels through a shared composite; the Lookup call here
    /// may create that composite.
    /// </summary>
    internal bool TryGetSharedUdpIdentity(OriginalPacketTuple tuple,
      out ConnectionIdentity identity)
    {
        lock (_gate)
        {
            var lookup = Lookup(tuple);
            identity = lookup.CandidateIdentity.GetValueOrDefault();
            return lookup.IsTunnelCandidate && _sharedUdp.ContainsKey(tuple);
        }
    }

    /// <summary>
    /// Keeps the composite while any owner remains. Otherwise it removes the composite and returns
    /// it for the caller to announce.
    /// </summary>
    private ConnectionIdentity? RetireSharedUdpLocked(OriginalPacketTuple tuple)
    {
        if (!_sharedUdp.TryGetValue(tuple, out var identity) ||
          UdpOwnersLocked(tuple).Any())
        { return null; }
        _sharedUdp.Remove(tuple);
        return identity;
    }
}
