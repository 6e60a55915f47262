/*
 * Runs a plain UDP request and reply probe that sends a primary request once per second and, when
 * a diagnostic is requested, a short burst of extra requests within 15 ms after it. Each request
 * is recorded in a 128-slot ring indexed by sequence modulo 128. As the caller reports submission
 * and replies, each request moves from pending to replied, timed out, rejected or stopped. The
 * caller must poll Due and call Submitted after each frame Due returns, because Submitted updates
 * the newest sequence's slot. Expiry runs before sends and replies, so counters and the latest
 * sample include the deadlines already passed.
 */
using System.Security.Cryptography;
using System.Buffers.Binary;

namespace DorroTia.Client.Service.Traffic;
/// <summary>
/// Sums up a finished diagnostic burst: Group is the primary sequence that opened it, and Completed
/// and Failed count only known-accepted requests.
/// </summary>
internal readonly record struct ProbeDiagnosticResult(ulong Group, int Completed,
    int Failed, bool EarlierFailedLaterReplied, long AvailableUs);
internal sealed class PlainUdpProbe
{
    private enum State { Empty, Pending, Replied, TimedOut, Rejected, Stopped }
    private sealed class Diagnostic
    {
        internal readonly ulong[] Sequences;
        internal readonly long StartUs;
        internal int Sent;
        public Diagnostic(int count, long startUs)
        {
            Sequences = new ulong[count];
            StartUs = startUs;
            // Sent starts at 1 because slot 0 already holds the primary request that opened the
            // burst.
            Sent = 1;
        }

        /// <summary>
        /// Spreads the extra sends evenly over 15 ms after the primary: with four slots they go at
        /// +5,000, +10,000 and +15,000 us, and with two slots the single extra goes at +15,000 us.
        /// </summary>
        internal long NextSendUs => StartUs +
            Sent * PlainUdpProbe.DiagnosticSpreadUs / (Sequences.Length - 1);
    }
    private struct Entry
    {
        internal ulong Sequence;
        internal long SentUs;
        internal long DeadlineUs;
        internal long ReplyUs;
        internal SubmissionEvidence Submission;
        internal State State;
        internal bool ReplySeen;
        internal bool Primary;
    }
    /// <summary>
    /// Slots are reused every 128 sequences, and a reply matches a slot only when the slot's stored
    /// Sequence equals the reply's.
    /// </summary>
    private readonly Entry[] _entries = new Entry[128];
    internal const long CadenceUs = 1_000_000;
    internal const long RequestTimeoutUs = 1_000_000;
    internal const long SampleWindowUs = 30_000_000;
    internal const long DiagnosticSpreadUs = 15_000;
    /// <summary>
    /// Random value for this instance, carried in every request; a reply with any other nonce is
    /// counted as unmatched.
    /// </summary>
    private readonly ulong _nonce;
    private ulong _sequence;
    private long _nextDueUs;
    private bool _active;
    private int _diagnosticRequested;
    private Diagnostic? _diagnostic;
    private long _admitted, _replies, _timeouts, _rejected, _unknown;
    private long _unknownReplies, _unknownTimeouts;
    private long _lateReplies, _duplicates, _unmatched, _stopped;
    private PlainProbeSample? _latest;

    internal bool Active => _active;
    internal ProbeDiagnosticResult? LatestDiagnostic { get; private set; }

    /// <summary>
    /// Null when the probe is stopped, when no burst is running, or when all of the burst's sends
    /// are made.
    /// </summary>
    internal long? NextDiagnosticSendUs => _active && _diagnostic is { } diagnostic &&
        diagnostic.Sent < diagnostic.Sequences.Length ? diagnostic.NextSendUs : null;

    internal PlainUdpProbe() : this(BinaryPrimitives.ReadUInt64BigEndian(
        RandomNumberGenerator.GetBytes(8))) { }

    internal PlainUdpProbe(ulong nonce) => _nonce = nonce;
    internal PlainProbeSnapshot Snapshot
    {
        get
        {
            var pending = 0;
            foreach (var entry in _entries)
                if (entry.State == State.Pending) pending++;
            return new(_active, pending, _admitted, _replies, _timeouts, _rejected,
                _unknown, _unknownReplies, _unknownTimeouts, _lateReplies, _duplicates,
                _unmatched, _stopped, _latest);
        }
    }

    /// <summary>
    /// Counts primary, known-accepted requests sent within the last 30 s that ended as replied or
    /// timed out, and reports the highest timed-out sequence with its deadline; a sequence of zero
    /// means none failed.
    /// </summary>
    internal PlainProbeQuality Quality(long nowUs)
    {
        var samples = 0;
        var failures = 0;
        ulong latestFailure = 0;
        long latestFailureTime = 0;
        foreach (var entry in _entries)
        {
            if (!entry.Primary ||
                entry.Submission != SubmissionEvidence.KnownAccepted ||
                entry.SentUs <= nowUs - SampleWindowUs ||
                entry.State is not (State.Replied or State.TimedOut))
                continue;
            samples++;
            if (entry.State != State.TimedOut) continue;
            failures++;
            if (entry.Sequence <= latestFailure) continue;
            latestFailure = entry.Sequence;
            latestFailureTime = entry.DeadlineUs;
        }
        return new(samples, failures, latestFailure, latestFailureTime);
    }

    internal void RequestDiagnostic(int totalCap)
    {
        // Ignored unless the probe is active and the cap is 2 to 4; the next primary send takes
        // the value, provided no burst is running.
        if (_active && totalCap is >= 2 and <= 4) _diagnosticRequested = totalCap;
    }

    internal void Start(long nowUs)
    {
        _active = true;
        // The first primary request is due one cadence after start, not at once.
        _nextDueUs = checked(nowUs + CadenceUs);
    }

    internal byte[]? Due(long nowUs)
    {
        if (!_active) return null;
        // Expiry runs first so that a burst whose last request has just timed out can be scored
        // before any new send.
        Expire(nowUs);
        CompleteDiagnostic(nowUs);
        if (_diagnostic is { } active && active.Sent < active.Sequences.Length &&
            nowUs >= active.NextSendUs)
        {
            // If a primary request is also due, the remaining extra sends are dropped; their slots
            // stay zero and are skipped when the burst is scored.
            if (nowUs >= _nextDueUs)
                active.Sent = active.Sequences.Length;
            else
            {
                var retry = Create(nowUs, false);
                active.Sequences[active.Sent++] = _sequence;
                return retry;
            }
        }
        if (nowUs < _nextDueUs) return null;
        // Keeps the schedule on the one-second grid and skips missed ticks: with next at 5,000,000
        // and now at 7,300,000, it gives 7,300,000 - 300,000 + 1,000,000 = 8,000,000.
        _nextDueUs = checked(nowUs - ((nowUs - _nextDueUs) % CadenceUs) + CadenceUs);
        var frame = Create(nowUs, true);
        // A burst starts only with a primary request, which becomes its first member and its group
        // id.
        if (_diagnosticRequested > 0 && _diagnostic is null)
        {
            _diagnostic = new Diagnostic(_diagnosticRequested, nowUs);
            _diagnostic.Sequences[0] = _sequence;
            _diagnosticRequested = 0;
        }
        return frame;
    }

    private byte[] Create(long nowUs, bool primary)
    {
        // Sequences start at 1, so zero can mark an unused burst slot.
        var sequence = checked(++_sequence);
        _entries[sequence % (ulong)_entries.Length] = new()
        {
            Sequence = sequence,
            SentUs = nowUs,
            DeadlineUs = checked(nowUs + RequestTimeoutUs),
            Submission = SubmissionEvidence.Unknown,
            State = State.Pending,
            Primary = primary
        };
        return PlainUdpProbeCodec.Encode(PlainUdpProbeCodec.Request, _nonce, sequence);
    }

    /// <summary>
    /// Applies to the newest sequence, so it must be called for a frame before the next Create; the
    /// sent time and the deadline restart from the submission time.
    /// </summary>
    internal void Submitted(SubmissionEvidence evidence, long nowUs)
    {
        ref var entry = ref _entries[_sequence % (ulong)_entries.Length];
        entry.Submission = evidence;
        entry.SentUs = nowUs;
        entry.DeadlineUs = checked(nowUs + RequestTimeoutUs);
        switch (evidence)
        {
            case SubmissionEvidence.KnownAccepted: _admitted++; break;
            case SubmissionEvidence.KnownNotSubmitted:
                _rejected++;
                // A rejected entry is never matched later, because Receive counts replies to it as
                // unmatched.
                entry.State = State.Rejected;
                _latest = new(entry.Sequence, PlainProbeOutcome.SendRejected,
                    nowUs, nowUs, null);
                break;
            default:
                _unknown++;
                _latest = new(entry.Sequence, PlainProbeOutcome.SendUnknown,
                    nowUs, nowUs, null);
                break;
        }
    }
    /// <summary>
    /// Overload for replies that are processed at the moment they arrive.
    /// </summary>
    internal void Receive(ulong nonce, ulong sequence, long nowUs)
        => Receive(nonce, sequence, nowUs, nowUs);

    /// <summary>
    /// receivedUs decides lateness and the round trip time; availableUs drives expiry and stamps
    /// the diagnostic result.
    /// </summary>
    internal void Receive(ulong nonce, ulong sequence, long receivedUs, long availableUs)
    {
        if (!_active) return;
        Expire(availableUs);
        ref var entry = ref _entries[sequence % (ulong)_entries.Length];
        if (nonce != _nonce || entry.State == State.Empty ||
            entry.Sequence != sequence || entry.State == State.Rejected)
        {
            _unmatched++;
            return;
        }
        if (entry.ReplySeen)
        {
            _duplicates++;
            return;
        }
        // ReplySeen is set before the lateness check, so after a late reply any further copy
        // counts as a duplicate.
        entry.ReplySeen = true;
        var accepted = entry.Submission == SubmissionEvidence.KnownAccepted;
        if (receivedUs >= entry.DeadlineUs || entry.State == State.Stopped)
        {
            _lateReplies++;
            return;
        }
        // A reply received before its deadline but processed after expiry undoes the timeout count
        // and is scored as a reply.
        if (entry.State == State.TimedOut)
        {
            if (accepted) _timeouts--; else _unknownTimeouts--;
        }
        else if (entry.State != State.Pending)
        {
            // Any other state reaching this point is counted as unmatched.
            _unmatched++;
            return;
        }
        entry.State = State.Replied;
        entry.ReplyUs = receivedUs;
        if (accepted) _replies++; else _unknownReplies++;
        _latest = new(sequence,
            accepted ? PlainProbeOutcome.Reply : PlainProbeOutcome.UnknownSendReply,
            receivedUs, availableUs,
            TimeSpan.FromTicks(checked((receivedUs - entry.SentUs) * 10)));
        CompleteDiagnostic(availableUs);
    }

    private void Expire(long nowUs)
    {
        PlainProbeSample? latest = null;
        for (var offset = 0; offset < _entries.Length; offset++)
        {
            ref var entry = ref _entries[offset];
            if (entry.State != State.Pending || nowUs < entry.DeadlineUs) continue;
            entry.State = State.TimedOut;
            var accepted = entry.Submission == SubmissionEvidence.KnownAccepted;
            if (accepted) _timeouts++; else _unknownTimeouts++;
            // Of the entries that expire in one pass, only the one with the latest deadline
            // becomes the latest sample, and a tie goes to the later slot.
            if (latest is { } complete && entry.DeadlineUs < complete.EventUs)
                continue;
            latest = new(entry.Sequence, accepted ?
                PlainProbeOutcome.Timeout : PlainProbeOutcome.UnknownSendTimeout,
                entry.DeadlineUs, nowUs, null);
        }
        if (latest is not null) _latest = latest;
    }

    private void CompleteDiagnostic(long nowUs)
    {
        var diagnostic = _diagnostic;
        // A burst is scored only after all its sends are made and none of its requests is still
        // pending.
        if (diagnostic is null || diagnostic.Sent != diagnostic.Sequences.Length)
            return;
        var completed = 0;
        var failed = 0;
        var timedOut = false;
        var laterReplied = false;
        foreach (var sequence in diagnostic.Sequences)
        {
            if (sequence == 0) continue;
            ref var entry = ref _entries[sequence % (ulong)_entries.Length];
            if (entry.State == State.Pending) return;
            // Requests whose submission is unknown or rejected are left out of both counts.
            if (entry.Submission != SubmissionEvidence.KnownAccepted) continue;
            if (entry.State == State.TimedOut)
            {
                completed++;
                failed++;
                timedOut = true;
            }
            else if (entry.State == State.Replied)
            {
                completed++;
                // Becomes true when a reply follows a timeout in send order, for example timed out
                // and then replied.
                laterReplied |= timedOut;
            }
        }
        LatestDiagnostic = new(diagnostic.Sequences[0], completed, failed,
            laterReplied, nowUs);
        // Clearing the burst lets the next primary request start a new one.
        _diagnostic = null;
    }

    internal void Stop(long nowUs)
    {
        _active = false;
        // Stopping drops any requested or running burst without recording a result.
        _diagnosticRequested = 0;
        _diagnostic = null;
        for (var offset = 0; offset < _entries.Length; offset++)
        {
            ref var entry = ref _entries[offset];
            if (entry.State != State.Pending) continue;
            // Pending entries become Stopped, so any reply to them that arrives later counts as
            // late.
            entry.State = State.Stopped;
            _stopped++;
            _latest = new(entry.Sequence, PlainProbeOutcome.Stopped, nowUs, nowUs, null);
        }
    }
}
