/*
 * Runs one control exchange with the remote side and keeps the local uplink policy in line with a
 * desired mean and spread. At most one request, ReadState or Set, is outstanding. Due sends it
 * when its time comes and resends it every ControlRtoUs until Accept matches a reply. Accept
 * stores the reported state, and PrepareRemote picks the next request. Due also retries local
 * reconciliation on the same interval. State changes happen under _gate, and the callbacks run
 * outside it.
 */
namespace DorroTia.Client.Service.Traffic;

internal sealed class ReplicationControlOwner
{
    internal const long ControlRtoUs = 1_000_000;
    private readonly object _gate = new();
    private readonly ControlScope _scope;
    /// <summary>
    /// Mode 0..2 maps to 2..4, so meanExtra may range over 0..1, 0..2 or 0..3.
    /// </summary>
    private readonly int _cap;
    private readonly Func<ControlFrame, CopySubmission> _send;
    private readonly Func<ControlDownState?> _uplinkActual;
    private readonly Func<ControlPolicy, ControlDownState?> _applyUplink;
    private Request? _request;
    /// <summary>
    /// Starts true with _localDue 0, so the first Due reconciles the uplink at once.
    /// </summary>
    private bool _localPending = true;
    private ControlDownState? _upSnapshot;
    private ulong _operation;
    private ulong _transmission;
    private long _now, _localDue;
    private bool _closed;
    private int _running;
    private double _desiredMeanExtra;
    private int _desiredSpreadUs;

    internal ControlDownState? CurrentDownState { get; private set; }
    internal ControlDownState? CurrentUplinkState { get { lock (_gate) return _upSnapshot; } }
    internal double DesiredMeanExtra { get { lock (_gate) return _desiredMeanExtra; } }
    internal int DesiredSpreadUs { get { lock (_gate) return _desiredSpreadUs; } }
    internal long SendErrors { get; private set; }
    internal byte? LastDisposition { get; private set; }
    internal int PendingRequests { get { lock (_gate) return _request is null ? 0 : 1; } }

    internal ReplicationControlOwner(ControlScope scope, ReplicationMode mode, Func<ControlFrame, CopySubmission> send, Func<ControlDownState?> uplinkActual,
        Func<ControlPolicy, ControlDownState?> applyUplink, double meanExtra = 0, int spreadUs = 0)
    {
        _scope = scope; _cap = (int)mode + 2;
        if (_cap is < 2 or > 4) throw new ArgumentOutOfRangeException(nameof(mode));
        _send = send ?? throw new ArgumentNullException(nameof(send));
        _uplinkActual = uplinkActual ?? throw new ArgumentNullException(nameof(uplinkActual));
        _applyUplink = applyUplink ?? throw new ArgumentNullException(nameof(applyUplink));
        SetDesiredValues(meanExtra, spreadUs);
        // Queues a ReadState due at time 0. No Set is built until the remote state is known.
        ReadState(0);
    }

    private void SetDesiredValues(double meanExtra, int spreadUs)
    {
        // Rejects NaN, infinities, negative values and values above _cap - 1, and limits spread to
        // 0..15,000 µs. Usable applies the same bounds.
        if (!double.IsFinite(meanExtra) || meanExtra < 0 || meanExtra > _cap - 1 || spreadUs is < 0 or > 15_000)
            throw new ArgumentOutOfRangeException(nameof(meanExtra));
        _desiredMeanExtra = meanExtra; _desiredSpreadUs = spreadUs;
    }

    internal void SelectPolicy(double meanExtra, int spreadUs, long nowUs)
    {
        lock (_gate)
        {
            if (_closed || (meanExtra == _desiredMeanExtra && spreadUs == _desiredSpreadUs)) return;
            SetDesiredValues(meanExtra, spreadUs); _now = Math.Max(_now, nowUs);
            // A ReadState that is already in flight is left alone, because Accept will call
            // PrepareRemote with the new values.
            _localPending = true; _localDue = _now;
            // An already outstanding carrier now carries stale input.
            if (_request?.Frame is { Kind: ControlKind.Set }) { CurrentDownState = null; ReadState(_now); }
            else if (_request is null) PrepareRemote(_now);
        }
    }

    private bool Usable(ControlDownState? state) => state is not null && state.PressureForRecovery is not null &&
        double.IsFinite(state.Actual.MeanExtra) && state.Actual.MeanExtra >= 0 && state.Actual.MeanExtra <= _cap - 1 && state.Actual.SpreadUs <= 15_000;
    private bool Matches(ControlPolicy policy) => policy.MeanExtra == _desiredMeanExtra && policy.SpreadUs == (ulong)_desiredSpreadUs;

    private void ReadState(long nowUs) => _request = new Request(new ControlFrame(0, ControlKind.ReadState, 1, _scope,
        checked(++_operation), 1, new ControlEmpty(), null), nowUs);

    private void PrepareRemote(long nowUs)
    {
        // Without a usable remote state there is no base revision for a Set, so read the state
        // first.
        if (!Usable(CurrentDownState)) { ReadState(nowUs); return; }
        // If the remote state already matches, nothing is queued.
        if (Matches(CurrentDownState!.Actual)) return;
        var actual = CurrentDownState.Actual;
        // For example, a reported revision 7 yields a Set for revision 8 with the same execution
        // epoch.
        var requested = new ControlPolicy(checked(actual.Revision + 1), actual.ExecutionEpoch,
            _desiredMeanExtra, (ulong)_desiredSpreadUs, 0);
        _request = new Request(new ControlFrame(0, ControlKind.Set, 1, _scope,
            checked(++_operation), 1, requested, null), nowUs);
    }
    internal void Due(long nowUs)
    {
        if (nowUs < 0) throw new ArgumentOutOfRangeException(nameof(nowUs));
        // A concurrent Due returns at once instead of waiting, and the finally block clears the
        // flag.
        if (Interlocked.Exchange(ref _running, 1) != 0) return;
        try
        {
            bool local;
            lock (_gate) { if (_closed) return; _now = Math.Max(_now, nowUs); local = _localPending && _localDue <= _now; }
            if (local) ReconcileLocal();
            ControlFrame? send = null;
            lock (_gate)
            {
                if (_closed) return;
                var request = _request;
                if (request is not null && request.DueUs <= _now)
                {
                    // Each send is a copy with a new global transmission number. The request keeps
                    // the latest copy so Accept can bound replies, and its deadline moves one RTO
                    // ahead.
                    send = request.Frame with { Transmission = checked(++_transmission) };
                    request.Frame = send; request.Invoked = true; request.DueUs = checked(_now + ControlRtoUs);
                }
            }
            if (send is null) return;
            // A throwing send only counts in SendErrors. The request is retried at its new
            // deadline.
            try { _send(send); }
            catch { lock (_gate) SendErrors++; }
        }
        finally { Volatile.Write(ref _running, 0); }
    }

    private void ReconcileLocal()
    {
        ControlDownState? up;
        try { up = _uplinkActual(); } catch { up = null; }
        ControlPolicy? apply = null;
        lock (_gate)
        {
            if (_closed) return;
            _upSnapshot = up;
            if (Usable(up) && !Matches(up!.Actual))
                apply = new ControlPolicy(checked(up.Actual.Revision + 1), up.Actual.ExecutionEpoch, _desiredMeanExtra, (ulong)_desiredSpreadUs, 0);
        }
        if (apply is not null) try { up = _applyUplink(apply); } catch { up = null; }
        lock (_gate)
        {
            if (_closed) return;
            // Pending stays set until the uplink reports a usable, matching policy. For example, a
            // failure at 5,000,000 µs retries at 6,000,000.
            _upSnapshot = up; _localPending = !Usable(up) || !Matches(up!.Actual);
            if (_localPending) _localDue = checked(_now + ControlRtoUs);
        }
    }

    internal bool Accept(ControlFrame frame, long nowUs)
    {
        lock (_gate)
        {
            // A reply must match the operation that was sent, with a transmission between 1 and
            // the last one sent. Replies to earlier retransmissions count, but replies to a
            // replaced operation do not.
            if (_closed || !_scope.Matches(frame.Scope) || frame.Role != 1 || frame.Direction != 1 ||
                _request is not { Invoked: true } invoked || frame.Operation != invoked.Frame.Operation ||
                frame.Transmission == 0 || frame.Transmission > invoked.Frame.Transmission) return false;
            var expected = invoked.Frame.Kind == ControlKind.ReadState ? ControlKind.ActualState : ControlKind.Result;
            if (frame.Kind != expected || !Usable(frame.DownState)) return false;
            if (frame.Kind == ControlKind.Result && frame.Body is not ControlResult) return false;
            _now = Math.Max(_now, nowUs); CurrentDownState = frame.DownState; _request = null;
            LastDisposition = (frame.Body as ControlResult)?.Disposition;
            // Disposition 3 stops here. Any other value, or none, lets PrepareRemote queue a Set,
            // a ReadState or nothing.
            if (LastDisposition is not 3) PrepareRemote(_now);
            return true;
        }
    }
    /// <summary>
    /// Gives the earlier of the request deadline and the local retry time, or null when the owner
    /// is closed or nothing is pending.
    /// </summary>
    internal long? NextDeadlineUs { get { lock (_gate) { if (_closed) return null; long? d = _request?.DueUs;
        if (_localPending && (d is null || _localDue < d)) d = _localDue; return d; } } }
    /// <summary>
    /// After this, Due, Accept and SelectPolicy do nothing.
    /// </summary>
    internal void Retire() { lock (_gate) { _closed = true; _request = null; _upSnapshot = null; CurrentDownState = null; _localPending = false; } }
    internal void Close() => Retire();

    private sealed class Request
    {
        internal ControlFrame Frame;
        internal long DueUs;
        internal bool Invoked;
        public Request(ControlFrame frame, long dueUs) { Frame = frame; DueUs = dueUs; }
    }
}

internal readonly record struct AuthenticatedReplicationPacket(NativePacketIdentity Identity,
    bool UniqueAccepted, bool ReplayRejected, byte? UnauthenticatedDeclaration, TranslationEntry Mapping);
