/*
 * Keeps a two-way mapping between original packet tuples and translated wire tuples for TCP and
 * UDP flows. It picks a translated client port, trying the original port first, that clashes with
 * neither an active nor a quarantined reverse tuple. One lock guards all map state. Create,
 * lookup, observe and retire calls change it, and Prune expires quarantined tuples, idle UDP flows
 * and TCP flows whose owner or snapshot evidence shows they ended. Each retirement moves the
 * reverse tuple into quarantine and raises MappingRetired after the lock is released. The two
 * result classes carry the disposition, identity, entry, packet bytes and reason text of a
 * packet-preparation step.
 */
using DorroTia.Client.Service.ProcessTree;
using System.Diagnostics;

namespace DorroTia.Client.Service.Traffic;

public sealed class TranslationTable
{
    /// <summary>
    /// Defaults that the public constructor passes for quarantine length and UDP idle timeout.
    /// </summary>
    public static readonly TimeSpan FrozenQuarantineDuration = TimeSpan.FromMinutes(2);
    public static readonly TimeSpan FrozenUdpIdleTimeout = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Same bounds as the internal constructor's optional port parameters; the public constructor
    /// relies on those defaults rather than on these constants.
    /// </summary>
    public const ushort FrozenAlternatePortMin = 1;
    public const ushort FrozenAlternatePortMax = 65535;

    /// <summary>
    /// Stamped into every reverse tuple built here, so reverse lookups carrying another generation
    /// fail before the lock is taken.
    /// </summary>
    private readonly long _dataPlaneGeneration;
    private readonly TimeProvider _timeProvider;
    private readonly TimeSpan _quarantineDuration;
    private readonly TimeSpan _udpIdleTimeout;
    private readonly ushort _alternatePortMin;
    private readonly ushort _alternatePortMax;

    /// <summary>
    /// Single lock guarding both maps, the quarantine map, the oldest-timestamp hints, the counters
    /// and the closed flag.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// One entry per original tuple; the same entry object is also stored in _reverseMap under its
    /// ReverseTuple, and create and retire always change both maps together.
    /// </summary>
    private readonly Dictionary<OriginalPacketTuple, TranslationEntry> _forwardMap;
    private readonly Dictionary<ReverseWireTuple, TranslationEntry> _reverseMap;
    /// <summary>
    /// Reverse tuples of retired entries, mapped to their retirement timestamp; port allocation
    /// treats them as taken until Prune drops them after _quarantineDuration.
    /// </summary>
    private readonly Dictionary<ReverseWireTuple, long> _quarantineMap;
    /// <summary>
    /// Lower-bound hints that let Prune skip a full scan until something may have expired.
    /// IncludeTimestamp only ever lowers them, so they can be older than the true oldest value;
    /// Prune recomputes them while it scans.
    /// </summary>
    private long? _oldestUdpSeenTicks;
    private long? _oldestQuarantineTicks;
    /// <summary>
    /// Number of TCP entries in _forwardMap; create adds one and retire subtracts one, and Prune
    /// skips its TCP pre-scan when it is zero.
    /// </summary>
    private int _tcpCount;
    /// <summary>
    /// Rotating start point for the alternate-port scan, so successive allocations continue after
    /// the last port handed out instead of restarting at the minimum.
    /// </summary>
    private ushort _nextPortScan;
    private bool _closed;
    /// <summary>
    /// Bumped on every create, retire and Close, so a reader can compare values to detect that the
    /// mapping set changed.
    /// </summary>
    private long _activeRevision;

    private FlowAuthorityTable? flowAuthority;
    private Runtime.WindowsTcpConnectionSnapshot.Reader? tcpSnapshotReader;
    internal FlowAuthorityTable? FlowAuthority
    {
        get => flowAuthority;
        set
        {
            // Moves the UdpOwnerObserved subscription to the new table, subscribing only while the
            // table is open. It then folds every UDP entry's last-seen time back into the hint, so
            // the next Prune re-examines UDP idleness under the new authority.
            lock (_lock)
            {
                if (ReferenceEquals(flowAuthority, value)) return;
                if (flowAuthority is not null) flowAuthority.UdpOwnerObserved -= RecheckUdpOwner;
                flowAuthority = value;
                if (!_closed && value is not null) value.UdpOwnerObserved += RecheckUdpOwner;
                foreach (var entry in _forwardMap.Values)
                    if (entry.Identity.Protocol == TransportProtocol.Udp)
                        IncludeTimestamp(ref _oldestUdpSeenTicks, entry.LastSeenTicks);
            }
        }
    }

    /// <summary>
    /// Prune drops an idle UDP entry that the authority still reports as exact-current from the
    /// hint without retiring it. This handler puts such an entry's timestamp back so a later Prune
    /// checks it again.
    /// </summary>
    private void RecheckUdpOwner(OriginalPacketTuple tuple)
    {
        lock (_lock)
        {
            if (_closed || !_forwardMap.TryGetValue(tuple, out var entry)) return;
            IncludeTimestamp(ref _oldestUdpSeenTicks, entry.LastSeenTicks);
        }
    }

    /// <summary>
    /// Raised with the retired identity after the lock is released, once for each entry removed by
    /// Retire, TryLookupForward or Prune.
    /// </summary>
    internal event Action<ConnectionIdentity>? MappingRetired;
    /// <summary>
    /// Supplies the TCP connection snapshot that Prune reads. A null delegate or a null snapshot
    /// leaves every snapshot-dependent retirement condition unmet.
    /// </summary>
    internal Func<Runtime.WindowsTcpConnectionSnapshot.Snapshot?>? ReadTcpSnapshot { get; set; }


    internal long ActiveRevision
    {
        get { lock (_lock) return _activeRevision; }
    }
    /// <summary>
    /// Close disposes the reader installed here.
    /// </summary>
    internal void UseWindowsTcpSnapshots()
    {
        tcpSnapshotReader = new Runtime.WindowsTcpConnectionSnapshot.Reader();
        ReadTcpSnapshot = tcpSnapshotReader.Read;
    }

    /// <summary>
    /// Non-TCP flows are retired at once. TCP entries are only marked OwnerClosed, and only when
    /// the stored identity matches exactly; Prune later retires them once snapshot evidence shows
    /// the tuple inactive.
    /// </summary>
    internal void ReleaseFlowOwner(ConnectionIdentity identity)
    {
        if (identity.Protocol != TransportProtocol.Tcp)
        {
            Retire(identity, out _);
            return;
        }
        lock (_lock)
            if (_forwardMap.TryGetValue(identity.ToOriginalTuple(), out var entry) && entry.Identity == identity)
                entry.OwnerClosed = true;
    }

    public long DataPlaneGeneration => _dataPlaneGeneration;

    public TranslationTable(long dataPlaneGeneration)
        : this(dataPlaneGeneration, TimeProvider.System, FrozenQuarantineDuration, FrozenUdpIdleTimeout)
    {
    }

    /// <summary>
    /// Rejects a maximum below the minimum. For example, min 1 and max 65535 give a scan capacity
    /// of 65535 ports.
    /// </summary>
    internal TranslationTable(
        long dataPlaneGeneration,
        TimeProvider timeProvider,
        TimeSpan quarantineDuration,
        TimeSpan udpIdleTimeout,
        ushort alternatePortMin = 1,
        ushort alternatePortMax = 65535)
    {
        _dataPlaneGeneration = dataPlaneGeneration;
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        _quarantineDuration = quarantineDuration;
        _udpIdleTimeout = udpIdleTimeout;
        _alternatePortMin = alternatePortMin;
        if (alternatePortMax < alternatePortMin)
            throw new ArgumentOutOfRangeException(nameof(alternatePortMax));
        _alternatePortMax = alternatePortMax;
        _nextPortScan = _alternatePortMin;
        _forwardMap = new Dictionary<OriginalPacketTuple, TranslationEntry>();
        _reverseMap = new Dictionary<ReverseWireTuple, TranslationEntry>();
        _quarantineMap = new Dictionary<ReverseWireTuple, long>();
    }

    /// <summary>
    /// Public path that also requires the flow authority, when set, to hold this identity as
    /// exact-current.
    /// </summary>
    public bool TryCreate(
        ConnectionIdentity identity,
        uint clientAddressNbo,
        out TranslationEntry? entry,
        out TranslationCreateOutcome outcome)
        => TryCreateCore(identity, clientAddressNbo, true, out entry, out outcome);

    /// <summary>
    /// Builds a UDP identity from the owned port to port 53 on the resolver, with a fixed rule
    /// generation and process selection authority. It skips the flow-authority check.
    /// </summary>
    internal bool TryCreateDirectedDns(uint clientAddressNbo, ushort ownedPort, uint resolverAddressNbo, Service.ProcessTree.ProcessInstanceKey owner, ulong epoch, out TranslationEntry? entry, out TranslationCreateOutcome outcome)
    {
        const ushort DnsPort = 53;
        const long RuleGeneration = 1;
        var identity = new ConnectionIdentity(TransportProtocol.Udp, clientAddressNbo, ownedPort, resolverAddressNbo, DnsPort, owner, RuleGeneration, _dataPlaneGeneration, epoch, ProtocolEpochSource.DnsOwnedSocket, SelectionAuthority.Process);
        return TryCreateCore(identity, clientAddressNbo, false, out entry, out outcome);
    }
    /// <summary>
    /// Cheap identity checks run before the lock in this order: protocol, data-plane generation,
    /// selection authority, then protocol epoch. The authority check, closed check and map work
    /// happen under the lock.
    /// </summary>
    private bool TryCreateCore(ConnectionIdentity identity, uint clientAddressNbo, bool requireFlowAuthority, out TranslationEntry? entry, out TranslationCreateOutcome outcome)
    {
        if (identity.Protocol != TransportProtocol.Tcp && identity.Protocol != TransportProtocol.Udp)
        {
            entry = null;
            outcome = TranslationCreateOutcome.InvalidProtocol;
            return false;
        }

        if (identity.DataPlaneGeneration != _dataPlaneGeneration)
        {
            entry = null;
            outcome = TranslationCreateOutcome.WrongGeneration;
            return false;
        }

        if (!identity.HasSelectionAuthority)
        {
            entry = null;
            outcome = TranslationCreateOutcome.InvalidProcessAuthority;
            return false;
        }


        if (identity.ProtocolEpoch == 0)
        {
            entry = null;
            outcome = TranslationCreateOutcome.InvalidProtocolEpoch;
            return false;
        }

        lock (_lock)
        {
            // With no FlowAuthority set, this check is skipped entirely.
            if (requireFlowAuthority)
            {
                var table = FlowAuthority;
                if (table is not null && !table.IsExactCurrent(identity))
                {
                    entry = null;
                    outcome = TranslationCreateOutcome.InvalidProcessAuthority;
                    return false;
                }
            }
            if (_closed)
            {
                entry = null;
                outcome = TranslationCreateOutcome.Closed;
                return false;
            }

            var originalTuple = identity.ToOriginalTuple();
            // An existing mapping is never replaced. Only an equal identity with the same
            // translated client address is returned as OkExisting; any other difference is
            // reported as a conflict.
            if (_forwardMap.TryGetValue(originalTuple, out var existing))
            {
                // Idempotent creation: if the identity matches exactly, return the existing entry.
                if (existing.Identity.Equals(identity))
                {
                    if (existing.ReverseTuple.TranslatedClientAddressNbo == clientAddressNbo)
                    {
                        entry = existing;
                        outcome = TranslationCreateOutcome.OkExisting;
                        return true;
                    }
                    else
                    {
                        entry = null;
                        outcome = TranslationCreateOutcome.ConflictWithExistingActive;
                        return false;
                    }
                }
                else
                {
                    entry = null;
                    outcome = TranslationCreateOutcome.ConflictWithExistingActive;
                    return false;
                }
            }

            // Zero here means no port has been chosen yet; it stays zero only if the scan finds
            // nothing.
            ushort translatedPort = 0;
            // Try preferred port first.
            var preferredReverse = new ReverseWireTuple(identity.Protocol, clientAddressNbo, identity.OriginalLocalPort, identity.RemoteAddressNbo, identity.RemotePort, _dataPlaneGeneration);
            // The original local port is kept when no active or quarantined reverse tuple uses it
            // for the same protocol, client address and remote endpoint. The same port can
            // therefore serve flows to different remotes.
            if (!_reverseMap.ContainsKey(preferredReverse) && !_quarantineMap.ContainsKey(preferredReverse))
            {
                translatedPort = identity.OriginalLocalPort;
            }
            else
            {
                // Bounded port scan.
                int capacity = _alternatePortMax - _alternatePortMin + 1;
                for (int i = 0; i < capacity; i++)
                {
                    ushort candidate = (ushort)(_alternatePortMin + ((_nextPortScan - _alternatePortMin + i) % capacity));
                    var candidateReverse = new ReverseWireTuple(identity.Protocol, clientAddressNbo, candidate, identity.RemoteAddressNbo, identity.RemotePort, _dataPlaneGeneration);
                    if (!_reverseMap.ContainsKey(candidateReverse) && !_quarantineMap.ContainsKey(candidateReverse))
                    {
                        translatedPort = candidate;
                        _nextPortScan = (ushort)(_alternatePortMin + (((candidate - _alternatePortMin) + 1) % capacity));
                        preferredReverse = candidateReverse;
                        break;
                    }
                }

                if (translatedPort == 0)
                {
                    entry = null;
                    outcome = TranslationCreateOutcome.NoPortAvailable;
                    return false;
                }
            }

            // The creation timestamp also serves as the entry's first last-seen time.
            var timestamp = _timeProvider.GetTimestamp();
            var newEntry = new TranslationEntry(identity, preferredReverse, timestamp);
            // Null when no FlowAuthority is set.
            newEntry.TcpSnapshotMember = FlowAuthority?.GetTcpSnapshotMember(identity);
            _activeRevision++;
            _forwardMap[originalTuple] = newEntry;
            _reverseMap[preferredReverse] = newEntry;

            if (identity.Protocol == TransportProtocol.Udp)
            {
                IncludeTimestamp(ref _oldestUdpSeenTicks, timestamp);
            }
            else
            {
                _tcpCount++;
            }

            entry = newEntry;
            outcome = TranslationCreateOutcome.Created;
            return true;
        }
    }


    /// <summary>
    /// Linear scan over forward keys; it matches protocol and address pair regardless of ports.
    /// </summary>
    public bool HasActiveEndpointPair(TransportProtocol protocol, uint localAddressNbo, uint remoteAddressNbo)
    {
        lock (_lock)
        {
            if (_closed || _forwardMap.Count == 0) return false;
            foreach (var key in _forwardMap.Keys)
                if (key.Protocol == protocol && key.OriginalLocalAddressNbo == localAddressNbo && key.RemoteAddressNbo == remoteAddressNbo)
                    return true;
            return false;
        }
    }

    public bool TryLookupForward(OriginalPacketTuple originalTuple, out TranslationEntry? entry)
    {
        ConnectionIdentity? retiredIdentity = null;
        bool result;
        lock (_lock)
        {
            if (_closed)
            {
                entry = null;
                return false;
            }
            result = _forwardMap.TryGetValue(originalTuple, out entry);
            // Lazy retirement: a mapping whose identity the authority reports as replaced is
            // removed on lookup and reported as not found. The event is raised after the lock is
            // released.
            if (result && (FlowAuthority?.HasReplacement(entry!.Identity) ?? false))
            {
                retiredIdentity = entry.Identity;
                RetireEntryLocked(entry, out _);
                entry = null;
                result = false;
            }
        }
        if (retiredIdentity is { } identity) MappingRetired?.Invoke(identity);
        return result;
    }

    public bool TryLookupReverse(ReverseWireTuple wireTuple, out TranslationEntry? entry)
    {
        // Generation mismatch is rejected without taking the lock.
        if (wireTuple.DataPlaneGeneration != _dataPlaneGeneration)
        {
            entry = null;
            return false;
        }

        lock (_lock)
        {
            if (_closed)
            {
                entry = null;
                return false;
            }
            return _reverseMap.TryGetValue(wireTuple, out entry);
        }
    }

    public bool Retire(ConnectionIdentity identity, out TranslationEntry? retiredEntry)
    {
        bool retired;
        lock (_lock)
        {
            if (_closed)
            {
                retiredEntry = null;
                return false;
            }

            var originalTuple = identity.ToOriginalTuple();
            // Only an exact identity match is retired; a different identity on the same tuple is
            // left untouched.
            if (!_forwardMap.TryGetValue(originalTuple, out var existing) || !existing.Identity.Equals(identity))
            {
                retiredEntry = null;
                return false;
            }
            retired = RetireEntryLocked(existing, out retiredEntry);
        }
        if (retired) MappingRetired?.Invoke(identity);
        return retired;
    }

    /// <summary>
    /// Refreshes the last-seen time. Only UDP entries feed the idle hint, because Prune judges TCP
    /// by owner and snapshot evidence rather than by time.
    /// </summary>
    public bool Observe(ConnectionIdentity identity)
    {
        lock (_lock)
        {
            if (_closed)
            {
                return false;
            }

            var originalTuple = identity.ToOriginalTuple();
            if (!_forwardMap.TryGetValue(originalTuple, out var existing) || !existing.Identity.Equals(identity))
            {
                return false;
            }

            existing.LastSeenTicks = _timeProvider.GetTimestamp();
            if (identity.Protocol == TransportProtocol.Udp)
            {
                IncludeTimestamp(ref _oldestUdpSeenTicks, existing.LastSeenTicks);
            }
            return true;
        }
    }

    /// <summary>
    /// Caller must hold the lock, and the result is always true. The reverse tuple goes into
    /// quarantine so its translated port is not handed to a new flow for the same remote until
    /// quarantine expires.
    /// </summary>
    private bool RetireEntryLocked(TranslationEntry entry, out TranslationEntry? retiredEntry)
    {
        var originalTuple = entry.Identity.ToOriginalTuple();
        _activeRevision++;
        _forwardMap.Remove(originalTuple);
        _reverseMap.Remove(entry.ReverseTuple);

        var timestamp = _timeProvider.GetTimestamp();
        _quarantineMap[entry.ReverseTuple] = timestamp;
        IncludeTimestamp(ref _oldestQuarantineTicks, timestamp);

        if (entry.Identity.Protocol == TransportProtocol.Tcp)
        {
            _tcpCount--;
        }

        retiredEntry = entry;
        return true;
    }

    public int Prune()
    {
        // Despite its name, this list collects both idle UDP entries and ended TCP entries for
        // retirement.
        List<TranslationEntry>? expiredUdpEntries = null;
        int actualCleanups = 0;
        IReadOnlySet<OriginalPacketTuple>? activeTuples = null;

        bool needTcpSnapshot;
        bool hasTcpSnapshotOwners;
        FlowAuthorityTable? authority;
        HashSet<TranslationEntry>? closedTcpEntries = null;
        // Phase one, under the lock: note which TCP entries have OwnerClosed set and whether any
        // entry is a snapshot owner. Phase two runs the authority calls and the snapshot read
        // outside the lock; phase three relocks to expire and retire. The return value counts
        // removed quarantine entries plus retired entries.
        lock (_lock)
        {
            if (_closed) return 0;
            authority = FlowAuthority;
            hasTcpSnapshotOwners = false;
            if (_tcpCount > 0) foreach (var candidate in _forwardMap.Values)
            {
                if (candidate.Identity.Protocol != TransportProtocol.Tcp) continue;
                if (candidate.OwnerClosed) (closedTcpEntries ??= new()).Add(candidate);
                hasTcpSnapshotOwners |= candidate.TcpSnapshotOwner;
            }
            // True only when at least one TCP entry has OwnerClosed set.
            needTcpSnapshot = closedTcpEntries is not null;
        }
        authority?.PollInitialTcpSnapshot();
        var pendingSnapshots = authority?.CapturePendingTcpSnapshots();
        var maintenance = authority?.CaptureMaintenance(captureTcp: true);
        var retiredMembers = maintenance?.Snapshots ?? Array.Empty<CapturedTcpSnapshotMember>();
        var directRetirements = maintenance?.DirectTcp ?? Array.Empty<(OriginalPacketTuple Tuple, FlowRecord Record, long Epoch)>();
        var mutateTcp = retiredMembers.Length > 0 || pendingSnapshots is { Length: > 0 };
        Runtime.WindowsTcpConnectionSnapshot.Snapshot? snapshot = null;
        // The OS snapshot is read only when some TCP evidence is actually needed.
        if (needTcpSnapshot || hasTcpSnapshotOwners || mutateTcp || directRetirements.Length != 0)
            snapshot = ReadTcpSnapshot?.Invoke();
        var snapshotEpochs = snapshot?.Epochs;
        var snapshotOwners = snapshot?.OwnerTuples;
        activeTuples = snapshot?.ActiveTuples;
        lock (_lock)
        {
            // The unlocked work may race with Close or an authority swap; if either happened,
            // nothing is applied and zero is returned.
            if (_closed || !ReferenceEquals(authority, FlowAuthority) || authority?.IsClosed == true) return 0;
        }
        authority?.RetireAbsentDirectTcp(directRetirements, activeTuples);
        var snapshotMembers = snapshot is null ? null : authority?.ReconcileTcpSnapshots(snapshot, pendingSnapshots ?? Array.Empty<KeyValuePair<(OriginalPacketTuple, FlowEndpoint), PendingClassification>>(), retiredMembers);
        lock (_lock)
        {
            if (_closed || !ReferenceEquals(authority, FlowAuthority) || authority?.IsClosed == true) return 0;
            var now = _timeProvider.GetTimestamp();

            // Full quarantine scan only once the hint has passed the duration; survivors rebuild
            // the hint. Example with a 2-minute duration: tuples retired 3 and 1 minutes ago give
            // one removal, and the hint becomes the second tuple's time.
            if (_oldestQuarantineTicks.HasValue && _timeProvider.GetElapsedTime(_oldestQuarantineTicks.Value, now) >= _quarantineDuration)
            {
                _oldestQuarantineTicks = null;
                List<ReverseWireTuple>? removedQuarantines = null;
                foreach (var quarantine in _quarantineMap)
                {
                    if (_timeProvider.GetElapsedTime(quarantine.Value, now) >= _quarantineDuration)
                    {
                        (removedQuarantines ??= new List<ReverseWireTuple>()).Add(quarantine.Key);
                    }
                    else
                    {
                        IncludeTimestamp(ref _oldestQuarantineTicks, quarantine.Value);
                    }
                }
                if (removedQuarantines != null)
                {
                    foreach (var removed in removedQuarantines)
                    {
                        _quarantineMap.Remove(removed);
                        actualCleanups++;
                    }
                }
            }

            // UDP entries are scanned only when the hint says one may be idle past the timeout.
            bool checkUdp = _oldestUdpSeenTicks.HasValue && _timeProvider.GetElapsedTime(_oldestUdpSeenTicks.Value, now) >= _udpIdleTimeout;
            bool checkTcp = needTcpSnapshot;
            bool checkSnapshotOwner = hasTcpSnapshotOwners;
            // The TCP pass also runs whenever TCP entries exist and an authority is set, so
            // snapshot reconciliation results are applied even without closed owners.
            if (checkUdp || checkTcp || checkSnapshotOwner || (_tcpCount != 0 && FlowAuthority is not null))
            {
                // Cleared so the loop rebuilds it from entries that stay active.
                if (checkUdp) _oldestUdpSeenTicks = null;
                foreach (var entry in _forwardMap.Values)
                {
                    var identity = entry.Identity;
                    if (identity.Protocol == TransportProtocol.Udp)
                    {
                        if (!checkUdp) continue;
                        if (_timeProvider.GetElapsedTime(entry.LastSeenTicks, now) >= _udpIdleTimeout)
                        {
                            // An idle UDP entry the authority still reports as exact-current is
                            // neither retired nor re-added to the hint.
                            if (FlowAuthority is null || !FlowAuthority.IsExactCurrent(entry.Identity))
                                (expiredUdpEntries ??= new()).Add(entry);
                        }
                        else
                        {
                            IncludeTimestamp(ref _oldestUdpSeenTicks, entry.LastSeenTicks);
                        }
                    }
                    else if (identity.Protocol == TransportProtocol.Tcp)
                    {
                        // A TCP entry is never retired while the authority reports a replacement.
                        // Otherwise it is retired on either of two paths. First path: it is a
                        // snapshot owner that is closed or among the reconciled members, with no
                        // pending snapshot for its tuple, epoch and process, and no (tuple, epoch)
                        // pair in the snapshot; the tuple is also either a snapshot owner tuple or
                        // absent from the active tuples. Second path: its owner is closed, it is
                        // closed or reconciled, and the active tuples are known and lack its
                        // tuple.
                        if (!(FlowAuthority?.HasReplacement(entry.Identity) ?? false) &&
                            ((entry.TcpSnapshotOwner &&
                            (closedTcpEntries?.Contains(entry) == true ||
                            (snapshotMembers is not null && snapshotMembers.Contains(entry.TcpSnapshotMember!))) &&
                            ((pendingSnapshots?.Any(pending => pending.Key.Tuple == entry.Identity.ToOriginalTuple() && pending.Value.TcpSnapshotEpoch == entry.Identity.ProtocolEpoch && pending.Value.ProcessId == entry.Identity.ProcessKey.ProcessId) != true) &&
                            (snapshotEpochs is null || !snapshotEpochs.Contains((entry.Identity.ToOriginalTuple(), entry.Identity.ProtocolEpoch))) &&
                            ((snapshotOwners is not null && snapshotOwners.Contains(entry.Identity.ToOriginalTuple())) ||
                            (activeTuples is not null && !activeTuples.Contains(entry.Identity.ToOriginalTuple()))))) ||
                            (entry.OwnerClosed &&
                            (closedTcpEntries?.Contains(entry) == true ||
                            (entry.TcpSnapshotMember is { } member && snapshotMembers is not null && snapshotMembers.Contains(member))) &&
                            activeTuples is not null &&
                            !activeTuples.Contains(entry.Identity.ToOriginalTuple()))))
                        {
                            (expiredUdpEntries ??= new()).Add(entry);
                        }
                    }
                }

                // Retirement happens after enumeration because RetireEntryLocked removes from
                // _forwardMap.
                if (expiredUdpEntries != null)
                {
                    foreach (var expired in expiredUdpEntries)
                    {
                        if (RetireEntryLocked(expired, out _))
                        {
                            actualCleanups++;
                        }
                    }
                }
            }
        }
        // Events are raised after the lock is released so handlers cannot run while the table is
        // locked.
        if (expiredUdpEntries is not null)
            foreach (var entry in expiredUdpEntries) MappingRetired?.Invoke(entry.Identity);
        return actualCleanups;
    }

    /// <summary>
    /// Keeps the smaller value, and a null hint takes any timestamp.
    /// </summary>
    private static void IncludeTimestamp(ref long? oldest, long timestamp)
    {
        if (!oldest.HasValue || timestamp < oldest.Value)
        {
            oldest = timestamp;
        }
    }

    /// <summary>
    /// Idempotent. It clears all maps and hints, drops the authority subscription and disposes the
    /// snapshot reader. After this, lookups fail, creates report Closed and Prune returns zero.
    /// </summary>
    public void Close()
    {
        lock (_lock)
        {
            if (_closed)
            {
                return;
            }

            _closed = true;
            if (flowAuthority is not null) flowAuthority.UdpOwnerObserved -= RecheckUdpOwner;
            _activeRevision++;
            _forwardMap.Clear();
            _reverseMap.Clear();
            _quarantineMap.Clear();
            _oldestUdpSeenTicks = null;
            _oldestQuarantineTicks = null;
            _tcpCount = 0;
            tcpSnapshotReader?.Dispose();
            tcpSnapshotReader = null;
        }
    }
}


/// <summary>
/// Immutable outcome of preparing a packet. Prepared carries the identity, entry and rewritten
/// bytes. DirectBeforeCommit and InvalidCandidate keep the given packet without an identity, and
/// SelectedPacketDrop carries the identity with an empty packet.
/// </summary>
public sealed class PreparedPacketResult
{
    public PreparationDisposition Disposition { get; }
    public ConnectionIdentity? Identity { get; }
    public TranslationEntry? TranslationEntry { get; }
    public byte[] Packet { get; }
    public string Reason { get; }

    public bool IsPrepared => Disposition == PreparationDisposition.PreparedTunnelPacket;
    public bool IsDirectBeforeCommit => Disposition == PreparationDisposition.DirectBeforeCommit;
    public bool IsInvalidCandidate => Disposition == PreparationDisposition.InvalidCandidate;
    public bool IsSelectedPacketDrop => Disposition == PreparationDisposition.SelectedPacketDrop;

    public PreparedPacketResult(
        PreparationDisposition disposition,
        ConnectionIdentity? identity,
        TranslationEntry? translationEntry,
        byte[] packet,
        string reason)
    {
        Disposition = disposition;
        Identity = identity;
        TranslationEntry = translationEntry;
        Packet = packet;
        Reason = reason;
    }

    public static PreparedPacketResult Prepared(ConnectionIdentity identity, TranslationEntry entry, byte[] rewrittenPacket)
        => new PreparedPacketResult(PreparationDisposition.PreparedTunnelPacket, identity, entry, rewrittenPacket, "PreparedTunnelPacket");

    public static PreparedPacketResult DirectBeforeCommit(byte[] originalPacket, string reason)
        => new PreparedPacketResult(PreparationDisposition.DirectBeforeCommit, null, null, originalPacket, reason);

    public static PreparedPacketResult SelectedPacketDrop(ConnectionIdentity identity, string reason)
        => new PreparedPacketResult(PreparationDisposition.SelectedPacketDrop, identity, null, Array.Empty<byte>(), reason);

    public static PreparedPacketResult InvalidCandidate(byte[] packet, string reason)
        => new PreparedPacketResult(PreparationDisposition.InvalidCandidate, null, null, packet, reason);
}


/// <summary>
/// Immutable outcome for a packet on an existing mapping. Prepared carries the identity, entry and
/// rewritten bytes; the other two factories always return an empty packet.
/// </summary>
public sealed class PreparedActivePacketResult
{
    public ActivePreparationDisposition Disposition { get; }
    public ConnectionIdentity? Identity { get; }
    public TranslationEntry? TranslationEntry { get; }
    public byte[] Packet { get; }
    public string Reason { get; }

    public bool IsPrepared => Disposition == ActivePreparationDisposition.PreparedActivePacket;
    public bool IsNotActiveMapping => Disposition == ActivePreparationDisposition.NotActiveMapping;
    public bool IsActivePacketDrop => Disposition == ActivePreparationDisposition.ActivePacketDrop;

    public PreparedActivePacketResult(
        ActivePreparationDisposition disposition,
        ConnectionIdentity? identity,
        TranslationEntry? translationEntry,
        byte[] packet,
        string reason)
    {
        Disposition = disposition;
        Identity = identity;
        TranslationEntry = translationEntry;
        Packet = packet;
        Reason = reason;
    }

    /// <summary>
    /// Uses the disposition name as its reason unless the caller supplies one.
    /// </summary>
    public static PreparedActivePacketResult NotActiveMapping(string reason = "NotActiveMapping")
        => new PreparedActivePacketResult(ActivePreparationDisposition.NotActiveMapping, null, null, Array.Empty<byte>(), reason);

    public static PreparedActivePacketResult Prepared(ConnectionIdentity identity, TranslationEntry entry, byte[] rewrittenPacket)
        => new PreparedActivePacketResult(ActivePreparationDisposition.PreparedActivePacket, identity, entry, rewrittenPacket, "PreparedActivePacket");

    public static PreparedActivePacketResult ActivePacketDrop(ConnectionIdentity? identity, TranslationEntry? entry, string reason)
        => new PreparedActivePacketResult(ActivePreparationDisposition.ActivePacketDrop, identity, entry, Array.Empty<byte>(), reason);
}
