/*
 * Tracks per-key send state for one replication scope and decides whether a committed UDP datagram
 * may be handed out as a labelled original for copying. TransportObserved and TryPrepare record
 * the highest outgoing counter seen for each key tag. On first sight of a tag they create its
 * KeyExecution from the current session plan, and ApplyFor later swaps that key's plan and records
 * the counter from which the new plan applies. Attach must run once before TryPrepare can succeed,
 * because it builds the send groups that CompleteOriginal, RetireKey and CloseAndDrain forward to.
 * Mutable state sits behind _gate, while _closed is volatile so HasCurrentAuthority can read it
 * without the lock. IntegerReplicationCurve turns an estimated unobserved rate into a whole number
 * of extra copies.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Runtime.ExceptionServices;
using DorroTia.Client.Contracts;

namespace DorroTia.Client.Service.Traffic;
internal sealed class ReplicationSession
{
    private readonly ReplicationScope _scope;
    private readonly IReplicationNativeFacts _native;
    private readonly uint _clientIp;
    private readonly byte _controlProtocol;
    private readonly Action<ControlFrame> _feedback;
    private readonly Func<long>? _clock;
    private readonly ICopyDeadlineTimer? _timer;
    private readonly Func<bool>? _authorityCurrent;
    /// <summary>
    /// Guards _keyExecution, _plan, _latestSendKey and _groups; Monitor locks are reentrant, so
    /// ApplyFor can call ActualFor and Attach can read Scope while already holding it.
    /// </summary>
    private readonly object _gate = new();
    private readonly System.Collections.Generic.Dictionary<string, KeyExecution> _keyExecution = new(StringComparer.Ordinal);
    /// <summary>
    /// Plan given to keys seen for the first time; it changes only when the key in _latestSendKey
    /// accepts a new plan.
    /// </summary>
    private CopyPlan _plan;
    /// <summary>
    /// Set only when a tag is first added, so it names the newest key, not the key used most
    /// recently.
    /// </summary>
    private string? _latestSendKey;
    private ReplicationSendGroups? _groups;
    private volatile bool _closed;
    internal Action<long>? ControlDue;
    internal Func<long, int>? ProbeDiagnosticRequest;
    internal Action<PlainProbeQuality, ProbeDiagnosticResult?, long>? ProbeObservation;
    internal Action? Closing;
    internal ReplicationScope Scope
    {
        get
        {
            lock (_gate)
            {
                return _scope;
            }
        }
    }

    internal FinalReplicationBudget Budget { get; }
    internal AccessControlBudget ControlBudget { get; }
    internal bool HasCurrentAuthority
    {
        get
        {
            if (_closed) return false;
            // No callback means authority is assumed, and a callback that throws counts as lost
            // authority.
            try { return _authorityCurrent?.Invoke() ?? true; } catch { return false; }
        }
    }

    internal uint ClientIp => _clientIp;

    internal byte ControlProtocol => _controlProtocol;

    internal ReplicationSession(
        ReplicationScope scope,
        FinalReplicationBudget budget,
        AccessControlBudget controlBudget,
        CopyPlan initialPlan,
        IReplicationNativeFacts native,
        uint authorizedClientIpv4,
        byte negotiatedControlProtocol,
        Action<ControlFrame> feedback,
        Func<long>? clock = null,
        ICopyDeadlineTimer? timer = null,
        Func<bool>? authorityCurrent = null)
    {
        budget.Validate();
        controlBudget.Validate();
        initialPlan.Validate();
        // The carrier must name a nonzero client address and one of the two IP protocol numbers
        // reserved for experimentation and testing.
        if (authorizedClientIpv4 == 0 || negotiatedControlProtocol is not (253 or 254))
            throw new ArgumentException("Actual control carrier required.");
        _scope = scope;
        Budget = budget;
        ControlBudget = controlBudget;
        _plan = initialPlan;
        _native = native ?? throw new ArgumentNullException(nameof(native));
        _clientIp = authorizedClientIpv4;
        _controlProtocol = negotiatedControlProtocol;
        _feedback = feedback;
        _clock = clock;
        _timer = timer;
        _authorityCurrent = authorityCurrent;
    }

    internal void Attach(
        Func<ReplicationScope, NativePacketIdentity, ReadOnlyMemory<byte>, CopySubmission> submit,
        Func<long>? clock = null,
        ICopyDeadlineTimer? timer = null)
    {
        lock (_gate)
        {
            if (_groups is not null || _closed) throw new InvalidOperationException("Replication owner already attached/closed.");
            // A second Attach, or an Attach after close, throws; a clock or timer passed here
            // overrides the one given to the constructor.
            _groups = new ReplicationSendGroups(Scope, Budget, submit, clock ?? _clock, timer ?? _timer);
        }
    }

    internal void TransportObserved(NativePacketIdentity identity, bool receivedDirection)
    {
        // Only outgoing traffic counts, and a counter of ulong.MaxValue is skipped so the Counter
        // + 1 below cannot wrap to zero.
        if (receivedDirection || identity.Counter == ulong.MaxValue) return;
        lock (_gate)
        {
            if (_closed) return;
            if (!_keyExecution.TryGetValue(identity.KeyTag, out var execution))
            {
                _keyExecution.Add(identity.KeyTag, execution = new KeyExecution(_plan));
                _latestSendKey = identity.KeyTag;
            }
            // NextCounter only moves forward: after counters 5 and then 3 it stays 6.
            execution.NextCounter = Math.Max(execution.NextCounter, identity.Counter + 1);
        }
    }

    internal ControlDownState? ActualFor(string tag)
    {
        lock (_gate)
        {
            if (_closed || !_keyExecution.TryGetValue(tag, out var execution)) return null;
            return new ControlDownState(ControlPressure.Active, new ControlPolicy(execution.Plan.Revision, execution.Plan.ExecutionEpoch, execution.Plan.MeanExtra, (ulong)execution.Plan.SpreadUs, execution.FromCounter));
        }
    }

    internal ControlDownState? ApplyFor(string tag, ControlPolicy wanted)
    {
        lock (_gate)
        {
            if (_closed || !_keyExecution.TryGetValue(tag, out var execution)) return null;
            // TotalCap comes from the session plan, not from the request, and the candidate is
            // validated before any state changes.
            var newPlan = new CopyPlan(wanted.Revision, wanted.ExecutionEpoch, wanted.MeanExtra, _plan.TotalCap, (int)wanted.SpreadUs);
            newPlan.Validate();
            // A request is accepted only if it has a higher revision and echoes the current epoch.
            // The accepted plan then gets epoch + 1, so repeating the same request no longer
            // matches. Example: current revision 3, epoch 7; wanted revision 4, epoch 7 gives
            // revision 4, epoch 8, with FromCounter set to the current NextCounter.
            if (newPlan.Revision > execution.Plan.Revision && newPlan.ExecutionEpoch == execution.Plan.ExecutionEpoch)
            {
                execution.Plan = newPlan with { ExecutionEpoch = checked(newPlan.ExecutionEpoch + 1UL) };
                execution.FromCounter = execution.NextCounter;
                if (tag == _latestSendKey) _plan = execution.Plan;
            }
            // Returns the key's state whether or not the request was accepted.
            return ActualFor(tag);
        }
    }

    internal bool TryPrepare(CommitResult result, out PreparedReplicationOriginal original)
    {
        original = default;
        // Cheap checks run before taking the lock: authority, a UDP identity from the scope's
        // generation that matches its translation entry, a fitting size, and a little-endian 4 in
        // the first four bytes.
        if (!HasCurrentAuthority || !result.IsNetworkDatagram || result.Identity is not { Protocol: TransportProtocol.Udp } identity || identity.DataPlaneGeneration != Scope.Generation || result.TranslationEntry?.Identity != identity
            || !Budget.Fits(result.NetworkDatagram.Length)
            || System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(result.NetworkDatagram) != 4) return false;
        lock (_gate)
        {
            // Native evidence must confirm the commit and a live key, the tag must be exactly 64
            // characters, and the eight bytes at offset 8 must equal the committed counter.
            if (_closed || _groups is null || !_native.TryGetCommittedPacketIdentity(result, out var evidenceIdentity) || !_native.IsLiveKey(Scope, evidenceIdentity)
                || evidenceIdentity.KeyTag is not { Length: 64 } tag
                || !UInt64Equals(result.NetworkDatagram, 8, evidenceIdentity.Counter)) return false;
            try
            {
                var labelled = result.NetworkDatagram;
                if (!_keyExecution.TryGetValue(tag, out var execution))
                {
                    _keyExecution.Add(tag, execution = new KeyExecution(_plan));
                    _latestSendKey = tag;
                }
                execution.NextCounter = Math.Max(execution.NextCounter, evidenceIdentity.Counter + 1);
                // Byte 1 becomes 1, which TransportDeclaration reads back as declaration 0.
                labelled[1] = 1;
                original = new(labelled, evidenceIdentity, execution.Plan);
                return true;
            }
            catch (OutOfMemoryException) { return false; }
        }
        static bool UInt64Equals(byte[] packet, int offset, ulong value)
            => System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(packet.AsSpan(offset)) == value;
    }
    internal void CompleteOriginal(PreparedReplicationOriginal original, SubmissionEvidence evidence)
        => _groups?.CompleteOriginal(Scope, original.Identity, original.LabelledDatagram, evidence, original.Plan, HasCurrentAuthority);

    internal bool TryAcquireCopyLease(NativePacketIdentity identity, out IDisposable? lease)
    {
        lease = null;
        if (!HasCurrentAuthority || !_native.TryAcquireCopyLease(Scope, identity, out lease)) return false;
        // Authority is checked again after the native lease is taken, and a lease obtained just as
        // authority was lost is disposed instead of returned.
        if (HasCurrentAuthority) return true;
        lease?.Dispose(); lease = null; return false;
    }
    internal void RetireKey(string actualKeyTag)
    {
        _groups?.RetireKey(actualKeyTag);
        // If the same tag shows up later, it starts over from the session plan with zeroed
        // counters.
        lock (_gate) _keyExecution.Remove(actualKeyTag);
    }
    internal System.Threading.Tasks.Task CloseAndDrain()
    {
        lock (_gate)
        {
            // Closing clears key state and the control and probe callbacks under the lock. Closing
            // itself is invoked outside the lock and is not cleared.
            _closed = true;
            _keyExecution.Clear();
            _latestSendKey = null;
            ControlDue = null;
            ProbeDiagnosticRequest = null;
            ProbeObservation = null;
        }
        Closing?.Invoke();
        // Sessions that were never attached finish draining at once.
        return _groups?.CloseAndDrain() ?? System.Threading.Tasks.Task.CompletedTask;
    }
    internal bool TryConsumeControl(ReadOnlySpan<byte> inner)
    {
        // Control frames resolve only while authority holds. An exception during parsing is
        // reported as consumed.
        try { return ReplicationControl.TryConsumeIpv4(inner, _clientIp, _controlProtocol, scope => HasCurrentAuthority && _native.ResolveLiveControlScope(scope), _feedback, out _); }
        catch { return true; }
    }

    internal static byte? TransportDeclaration(ReadOnlySpan<byte> packet)
        => packet.Length < 32 || packet[0] != 4 || packet[1] == 0 || packet[2] != 0 || packet[3] != 0 ? null : (byte)(packet[1] - 1);

    private sealed class KeyExecution(CopyPlan plan)
    {
        internal CopyPlan Plan = plan;
        /// <summary>
        /// One past the highest outgoing counter seen for this key.
        /// </summary>
        internal ulong NextCounter;
        /// <summary>
        /// Value of NextCounter when the current plan was accepted; zero while the initial plan is
        /// still in use.
        /// </summary>
        internal ulong FromCounter;
    }
}

internal sealed class IntegerReplicationCurve : IReplicationIntensityCurve
{
    internal ReplicationMode Mode { get; }
    internal int MaximumTotalCopies { get; }
    internal double PreferredResidual { get; }
    internal IntegerReplicationCurve(ReplicationMode mode)
    {
        if (!Enum.IsDefined(mode)) throw new ArgumentOutOfRangeException(nameof(mode));
        Mode = mode;
        // Total copies include the original: Light allows 2, Moderate 3, and any other defined
        // mode 4.
        MaximumTotalCopies = mode == ReplicationMode.Light ? 2 : mode == ReplicationMode.Moderate ? 3 : 4;
        PreferredResidual = mode == ReplicationMode.Light ? .009 : mode == ReplicationMode.Moderate ? .007 : .005;
    }
    public ReplicationChoice Choose(double? estimatedUnobserved, double currentExtra)
    {
        // currentExtra must lie between 0 and MaximumTotalCopies - 1, for example 0 to 2 for
        // Moderate.
        if (!double.IsFinite(currentExtra) || currentExtra < 0 || currentExtra > MaximumTotalCopies - 1)
            throw new ArgumentOutOfRangeException(nameof(currentExtra));

        if (!HasValidEstimate(estimatedUnobserved))
            return new(HasEstimate: false, currentExtra, MaximumTotalCopies, PreferredResidual, null);

        var estimate = estimatedUnobserved!.Value;
        var pow = estimate;
        // The loop picks the smallest total whose residual estimate^total meets the target.
        // Example, Moderate (target .007) with estimate .05: total 1 gives .05, which misses;
        // total 2 gives .0025, which meets it, so 1 extra copy is chosen.
        for (var total = 1; total < MaximumTotalCopies; total++)
        {
            if (MeetsTarget(pow))
                return new(HasEstimate: true, total - 1, MaximumTotalCopies, PreferredResidual, estimate);
            pow *= estimate;
        }

        // If no smaller total meets the target, the maximum is used without checking it.
        return new(HasEstimate: true, MaximumTotalCopies - 1, MaximumTotalCopies, PreferredResidual, estimate);
    }
    internal bool? CanMeetPreferredResidual(double? estimatedUnobserved)
    {
        if (!HasValidEstimate(estimatedUnobserved)) return null;
        var pow = estimatedUnobserved!.Value;
        // Raises the estimate to MaximumTotalCopies; for Light, 0.1 gives 0.01, which exceeds
        // .009, so the result is false.
        for (var total = 1; total < MaximumTotalCopies; total++) pow *= estimatedUnobserved.Value;
        return MeetsTarget(pow);
    }
    /// <summary>
    /// An estimate is usable only if it is present, finite and within 0 to 1.
    /// </summary>
    private static bool HasValidEstimate(double? estimate) => estimate is { } value && double.IsFinite(value) && value >= 0 && value <= 1;
    private bool MeetsTarget(double power) => power <= PreferredResidual;
}

internal readonly record struct ReplicationChoice(bool HasEstimate, double MeanExtraCopies, int MaximumTotalCopies, double PreferredResidual, double? AsOfEstimate);
