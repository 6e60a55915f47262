/*
 * Binds a replication session to one host and one authorized peer, and keeps a control owner only
 * for the active key tag. A key tag becomes active on the first outbound packet seen under it.
 * Native fact events add and retire entries keyed by the hex key tag, switch the active key, and
 * record counter gaps from accepted inbound packets. Session callbacks send control frames and
 * deadlines to the active owner, and probe results feed a protection policy. That policy sets the
 * extra-copy policy and decides whether a probe diagnostic is requested. One lock guards the
 * shared state, and the owner is called for frames and deadlines only after that lock is released.
 */
namespace DorroTia.Client.Service.Traffic;
using DorroTia.Rules.Core;
using System.Runtime.InteropServices;

internal sealed class ReplicationBinding
{
    private readonly object _gate = new();
    /// <summary>
    /// Keys are hex strings of key tags compared ordinally; Accept builds its lookup key in the
    /// same form.
    /// </summary>
    private readonly Dictionary<string, Entry> _entries =
        new(StringComparer.Ordinal);
    private readonly byte[] _wireSession;
    private readonly ulong _sequence, _transportEpoch;
    private readonly ReplicationMode _mode;
    private readonly Func<ControlFrame, CopySubmission> _send;
    private readonly Func<long> _clock;
    private bool _closed;
    private string? _activeKey;
    private double _desiredMeanExtra;
    private int _desiredSpreadUs;
    private readonly ReplicationProtection _protection;
    /// <summary>
    /// Highest failed probe sequence already reported, so each new failure raises at most one
    /// anomaly.
    /// </summary>
    private ulong _latestAnomalyProbe;
    private bool _probeAnomaly;
    internal ReplicationSession Session { get; }
    internal BoringTunHost Host { get; }
    internal ReplicationNativeFacts NativeFacts => _facts;

    internal ReplicationBinding(BoringTunHost host,
        DorroTia.Client.Contracts.AccessReplicationProfile profile,
        FinalReplicationBudget finalBudget,
        AccessControlBudget controlBudget,
        byte[] wireSession,
        ulong sequence,
        ulong transportEpoch,
        string authorizedPeerIdentity,
        uint authorizedClientIp,
        byte negotiatedControlProtocol,
        Func<ControlFrame, CopySubmission> send,
        Func<bool> authorityCurrent,
        long localTransportIncarnation = 0,
        Func<long>? clock = null,
        ICopyDeadlineTimer? copyTimer = null)
    {
        Host = host ?? throw new ArgumentNullException(nameof(host));
        ArgumentNullException.ThrowIfNull(authorityCurrent);
        if (!profile.IsValid())
            throw new ArgumentException("Explicit replication profile required.");
        finalBudget.Validate();
        controlBudget.Validate();
        // Requires a nonzero client address, a control protocol of 253 or 254, and a peer identity
        // that is not blank.
        if (authorizedClientIp == 0 || negotiatedControlProtocol is not
                (253 or 254) ||
            string.IsNullOrWhiteSpace(authorizedPeerIdentity))
            throw new ArgumentException(
                "Authorized original carrier/peer binding required.");
        // Any mode other than light or moderate, including an unexpected string, maps to
        // aggressive.
        _mode = profile.Mode switch
        {
            "light" => ReplicationMode.Light,
            "moderate" => ReplicationMode.Moderate,
            _ => ReplicationMode.Aggressive
        };
        _protection = new(_mode);
        // The array is copied, so later changes to the caller's array do not reach the binding.
        _wireSession = wireSession.ToArray();
        _sequence = sequence;
        _transportEpoch = transportEpoch;
        _send = send;
        _clock = clock ?? ReplicationSendGroups.MonotonicUs;
        var scope = new ReplicationScope(host.DataPlaneGeneration,
            localTransportIncarnation, 0, authorizedPeerIdentity);
        _facts = host.CreateReplicationNativeFacts(scope, wireSession,
            sequence, transportEpoch);
        Session = new(scope, finalBudget, controlBudget, new(0, 0, 0,
            profile.TotalCap, 0), _facts, authorizedClientIp,
            negotiatedControlProtocol, Accept, _clock, copyTimer,
            authorityCurrent);
        Session.ControlDue = Due;
        Session.ProbeDiagnosticRequest = TakeDiagnosticRequest;
        Session.ProbeObservation = ObserveProbe;
        Session.Closing = Close;
        _facts.Closed += () => Session.CloseAndDrain();
        _facts.KeyAdded += KeyAdded;
        _facts.KeyRetired += Retire;
        _facts.TransportObserved += Transport;
        // Registers the control scopes that already exist when the binding is built.
        foreach (var control in _facts.ControlScopes())
            KeyAdded(Convert.ToHexString(control.KeyTag));
    }

    private readonly ReplicationNativeFacts _facts;

    private sealed class Entry
    {
        internal readonly ControlScope Scope;
        internal ReplicationControlOwner? Control;
        internal bool WasActive;
        internal readonly PendingCounterGaps Gaps = new();
        public Entry(ControlScope scope) => Scope = scope;
    }

    private void KeyAdded(string tag)
    {
        lock (_gate)
        {
            // Duplicate tags and any addition after close are ignored; each entry gets its own
            // copy of the wire session.
            if (_closed || _entries.ContainsKey(tag)) return;
            _entries.Add(tag, new Entry(new ControlScope(
                _wireSession.ToArray(), _sequence, _transportEpoch,
                Convert.FromHexString(tag))));
        }
    }

    private void Activate(string tag)
    {
        // A key is activated at most once, so returning to an earlier key does not create a new
        // owner unless that key was retired and added again.
        if (_activeKey == tag || _entries[tag].WasActive) return;
        // The previous owner is retired and dropped before the new one is created, so at most one
        // entry holds an owner.
        if (_activeKey is not null && _entries.TryGetValue(_activeKey, out var previous))
        {
            previous.Control?.Retire();
            previous.Control = null;
        }
        _activeKey = tag;
        var entry = _entries[tag];
        entry.WasActive = true;
        // The new owner starts from the latest policy stored by SelectPolicy.
        entry.Control = new(entry.Scope, _mode,
            _send, () => Session.ActualFor(tag),
            wanted => Session.ApplyFor(tag, wanted),
            _desiredMeanExtra, _desiredSpreadUs);
    }

    private void Transport(NativePacketIdentity identity, bool received,
        bool uniqueAccepted, bool replayRejected)
    {
        // The session sees every observation, even after close, and before the binding's lock is
        // taken.
        Session.TransportObserved(identity, received);
        lock (_gate)
        {
            if (_closed) return;
            KeyAdded(identity.KeyTag);
            // An outbound packet under a key makes that key active; inbound packets never change
            // the active key.
            if (!received) { Activate(identity.KeyTag); return; }
            // Only unique inbound counters that were not rejected as replays feed gap detection.
            if (uniqueAccepted && !replayRejected)
                _entries[identity.KeyTag].Gaps.Observe(identity.Counter, _clock());
        }
    }

    /// <summary>
    /// Returns the protection cap when the active key has gaps due or a new probe failure was seen,
    /// and 0 otherwise; the anomaly flag is cleared on every call.
    /// </summary>
    private int TakeDiagnosticRequest(long nowUs)
    {
        lock (_gate)
        {
            if (_closed) return 0;
            var requested = (_activeKey is not null &&
                _entries.TryGetValue(_activeKey, out var entry) &&
                entry.Gaps.TakeDue(nowUs)) || _probeAnomaly;
            _probeAnomaly = false;
            return requested ? _protection.TotalCap : 0;
        }
    }

    private void ObserveProbe(PlainProbeQuality quality,
        ProbeDiagnosticResult? diagnostic, long nowUs)
    {
        lock (_gate)
        {
            if (_closed) return;
            if (quality.LatestFailureSequence > _latestAnomalyProbe)
            {
                _latestAnomalyProbe = quality.LatestFailureSequence;
                _probeAnomaly = true;
            }
            _protection.Observe(quality, diagnostic, nowUs);
            var policy = _protection.Current(nowUs);
            // Applies the protection's current policy again after each observation, re-entering
            // the lock inside SelectPolicy.
            SelectPolicy(policy.MeanExtra, policy.SpreadUs, nowUs);
        }
    }

    internal void SelectPolicy(double meanExtra, int spreadUs, long nowUs)
    {
        lock (_gate)
        {
            if (_closed) return;
            // The policy is stored even when no owner is active, so the next activated owner
            // starts with it.
            _desiredMeanExtra = meanExtra;
            _desiredSpreadUs = spreadUs;
            if (_activeKey is not null &&
                _entries.TryGetValue(_activeKey, out var entry))
                entry.Control?.SelectPolicy(meanExtra, spreadUs, nowUs);
        }
    }

    private void Accept(ControlFrame frame)
    {
        ReplicationControlOwner? owner;
        lock (_gate)
        {
            // Frames for any key other than the active one are dropped.
            if (_closed || _activeKey != Convert.ToHexString(frame.Scope.KeyTag))
                return;
            owner = _entries.TryGetValue(_activeKey, out var active) ?
                active.Control : null;
        }
        // The owner is called after the lock is released.
        owner?.Accept(frame, _clock());
    }

    private void Due(long now)
    {
        ReplicationControlOwner? owner;
        lock (_gate)
        {
            if (_closed || _activeKey is null) return;
            owner = _entries.TryGetValue(_activeKey, out var active) ?
                active.Control : null;
        }
        // Calls the owner only once its next deadline has been reached.
        if (owner?.NextDeadlineUs is { } due && due <= now) owner.Due(now);
    }

    private void Retire(string tag)
    {
        lock (_gate)
        {
            // Unknown tags are ignored; retiring the active key leaves no active owner until an
            // outbound packet arrives under another key.
            if (!_entries.Remove(tag, out var entry)) return;
            entry.Control?.Retire();
            if (_activeKey == tag) _activeKey = null;
        }
    }

    private void Close()
    {
        lock (_gate)
        {
            // Close runs once; after it every handler returns early and no entries remain.
            if (_closed) return;
            _closed = true;
            _activeKey = null;
            foreach (var entry in _entries.Values)
                entry.Control?.Close();
            _entries.Clear();
        }
    }
}
