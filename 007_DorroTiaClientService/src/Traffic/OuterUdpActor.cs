/*
 * Drives one data-plane generation's outer UDP transport. It feeds received datagrams into the
 * BoringTunHost, sends what the host commits outbound and runs periodic host ticks. It also
 * carries side traffic: MTU probe trials, plain UDP probes, directed DNS, session-stop messages,
 * and replication copies and control frames. The receive loop and tick loop started by Start share
 * the host with caller-driven commits, path observations, MTU rounds and replication activation,
 * and each takes the single-permit _operationGate before touching the host. A separate _stopGate
 * monitor orders start, stop, path-change admission, replication attachment and the non-blocking
 * copy paths, and the tick loop wakes a failed receive loop through a tick pulse. Stop is one-way:
 * BeginStop sets the stopping flag and cancels the shared token, then StopCoreAsync waits for both
 * loops, drains the gate, closes replication and disposes the transport and scheduler.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Threading.Channels;
using DorroTia.Client.Contracts;

namespace DorroTia.Client.Service.Traffic;

/// <summary>
/// MeasureMtuAsync passes the actor itself, typed as IMtuProbeChannel, to MtuProbeSearch, so the
/// same instance both runs the search setup and serves the trials.
/// </summary>
internal sealed class OuterUdpActor : IAsyncDisposable, IMtuProbeChannel
{
    /// <summary>
    /// Little-endian value of a datagram's first four bytes that marks a WireGuard transport-data
    /// message; the send paths compare against it before applying data-only rules such as the
    /// inner-MTU limit, the replication budget check and account charging.
    /// </summary>
    private const uint WireGuardTransportDataType = 4;
    /// <summary>
    /// Bytes a transport-data message adds to its inner payload. A data datagram longer than
    /// InnerMtu plus this value is refused before sending, and datagrams of this length or shorter
    /// are never charged to the account budget.
    /// </summary>
    private const int WireGuardTransportOverhead = 32;
    /// <summary>
    /// Direction codes double as one-based indexes: direction minus one selects the slot in
    /// mtuExpected and mtuResponse, so Up uses slot 0 and Down uses slot 1.
    /// </summary>
    private const byte MtuDirectionUp = 1;
    private const byte MtuDirectionDown = 2;
    /// <summary>
    /// An up trial is sent as a Ping and confirmed by a matching Pong. A down trial is sent as a
    /// DownRequest, and the matching down Ping that arrives is answered with a Pong.
    /// </summary>
    private const byte MtuKindPing = 1;
    private const byte MtuKindPong = 2;
    private const byte MtuKindDownRequest = 3;

    private readonly BoringTunHost _host;
    private readonly Action? _onConnectionAttemptStarted;
    private readonly TransportBinding _binding;
    private readonly PathObservationMonitor? _pathMonitor;
    private readonly PathObservationOptions? _pathObservationOptions;
    /// <summary>
    /// Last snapshot accepted by Start or ObservePathAsync; an observation equal to it is reported
    /// as Unchanged and changes nothing.
    /// </summary>
    private NetworkPathSnapshot _boundPath;
    /// <summary>
    /// Holds the last known path key only; unknown paths never overwrite it, so a detour through an
    /// unknown path and back to the same key does not count as a path replacement.
    /// </summary>
    private string? _replicationPathKey;
    /// <summary>
    /// Volatile because the send path reads it outside _stopGate; while it is true, originals skip
    /// the replication budget check and the prepare step and go out as ordinary datagrams.
    /// </summary>
    private volatile bool _replicationPathUnknown;
    /// <summary>
    /// Linked into ObservePathAsync's gate wait so ClosePathChangeAdmission can cancel an
    /// observation still queued on _operationGate.
    /// </summary>
    private readonly CancellationTokenSource _pathChangeCts = new();
    private readonly object _tickPulseGate = new();
    /// <summary>
    /// A fresh completion source per tick: PulseProtocolTick completes the current one and installs
    /// the next. RunContinuationsAsynchronously keeps the woken receive loop's continuation off the
    /// tick loop's thread.
    /// </summary>
    private TaskCompletionSource _nextTickPulse = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Set once by ClosePathChangeAdmission; path observations, owned copies and control frames are
    /// all refused once it is nonzero.
    /// </summary>
    private int _pathChangeAdmissionClosed;
    private Task? _pathMonitoringStopTask;
    /// <summary>
    /// Only the most recent socket failure is kept, alongside a running count; StopCoreAsync logs
    /// both once at shutdown instead of one line per failure.
    /// </summary>
    private SocketFailure? _lastSocketFailure;
    private long _socketFailureCount;
    private long _localMessageSizeFailures;
    /// <summary>
    /// The transport is fixed for the actor's life, because _binding is readonly and assigned once
    /// in the constructor.
    /// </summary>
    private IOuterDatagramTransport _transport => _binding.Transport;
    private readonly ITickScheduler _scheduler;
    private readonly IRestoredIpv4Sink _sink;
    /// <summary>
    /// Single-permit gate serializing use of _host and the MTU state. Receive processing, ticks,
    /// commits, path observations, MTU trials, DNS, session stop and replication activation each
    /// hold it while they run.
    /// </summary>
    private readonly SemaphoreSlim _operationGate = new(1, 1);
    /// <summary>
    /// Set at most once, by the constructor or by ActivateReplicationUnderGateAsync, which refuses
    /// a second session; it is not cleared on stop or on a path change.
    /// </summary>
    private ReplicationSession? _replication;
    private readonly AccountTrafficBudgets.Lease? _accountTraffic;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Orders start and stop against path observation, replication attachment and probe state. The
    /// copy submitters only TryEnter it, so they never wait behind a stop in progress.
    /// </summary>
    private readonly object _stopGate = new();
    private Task? _receiveLoopTask;
    private Task? _tickLoopTask;
    /// <summary>
    /// _started, _stopping and _disposed each move once from 0 to 1. The first two are written
    /// under _stopGate, and _disposed by Interlocked.Exchange in DisposeAsync.
    /// </summary>
    private int _started;
    private int _stopping;
    private int _disposed;
    /// <summary>
    /// Makes the forwarding log line print once per actor. The two Delivered flags below latch on
    /// the first restored return handled by the receive loop.
    /// </summary>
    private int _outerUdpForwardedLogged;
    private int _authenticatedReturnDelivered;
    private int _processReturnDelivered;
    private Task? _stopTask;
    /// <summary>
    /// Outer byte totals for control frames, split by whether the transport confirmed acceptance or
    /// the outcome is unknown; frames known not to be submitted add to neither.
    /// </summary>
    private long _replicationControlSentBytes;
    private long _replicationControlUnknownBytes;
    /// <summary>
    /// State of the actor's single MTU round. mtuCodec is non-null only while MeasureMtuAsync runs,
    /// and mtuTrial supplies each trial's id. mtuExpected holds the (direction, trial id, outer
    /// size) a reply must match, and mtuResponse holds the pending completion, one slot per
    /// direction.
    /// </summary>
    private MtuProbeCodec? mtuCodec;
    private uint mtuTrial;
    private ServiceRuntimeLog.Attempt? mtuDiagnostic;
    /// <summary>
    /// Never reset once set, so a second MTU round on the same actor is refused.
    /// </summary>
    private bool mtuRoundStarted;
    private TimeProvider mtuClock = TimeProvider.System;
    private readonly (byte, uint, int)?[] mtuExpected = new (byte, uint, int)?[2];
    private readonly TaskCompletionSource<MtuTrialOutcome>?[] mtuResponse = new TaskCompletionSource<MtuTrialOutcome>?[2];
    /// <summary>
    /// Monotonic microsecond clock shared by the plain probe machine and its deadline timer, so
    /// deadlines and receive times are compared on one scale.
    /// </summary>
    private readonly Func<long> _plainProbeNowUs;
    /// <summary>
    /// True once the transport agreed to non-blocking copies; plain probes are only submitted while
    /// it is set.
    /// </summary>
    private bool _plainProbeTransportReady;
    /// <summary>
    /// Nonzero while ReceivePlainProbe handles a reply. TickPlainProbe stops early during that
    /// window, and ReceivePlainProbe runs the tick itself afterwards.
    /// </summary>
    private int _plainProbeReceivePending;
    private readonly ICopyDeadlineTimer _plainProbeTimer;
    /// <summary>
    /// Deferred replication request from ConfigureReplicationAsync: the factory runs only once
    /// ready returns true, and all three fields are cleared together after an activation succeeds
    /// or is given up.
    /// </summary>
    private Func<bool>? _replicationReady;
    private Func<BoringTunHost, ReplicationBinding>? _pendingReplication;
    private Action? _replicationUnavailable;
    /// <summary>
    /// Overwrites the previous record rather than keeping a history; the count is the total across
    /// every stage.
    /// </summary>
    private void RememberSocketFailure(string stage, SocketException error)
    {
        Volatile.Write(ref _lastSocketFailure, new SocketFailure(stage, error.SocketErrorCode));
        Interlocked.Increment(ref _socketFailureCount);
    }

    /// <summary>
    /// Counts MessageSize refusals from SendCommittedOriginalAsync and
    /// SendDatagramWithinPathMtuAsync; MTU trials refused with MessageSize are not counted here.
    /// </summary>
    internal long LocalMessageSizeFailures => Interlocked.Read(ref _localMessageSizeFailures);

    /// <summary>
    /// The lock guarantees the returned task is one that a later pulse will complete, even when
    /// this call races PulseProtocolTick.
    /// </summary>
    private Task NextProtocolTick()
    {
        lock (_tickPulseGate)
            return _nextTickPulse.Task;
    }

    /// <summary>
    /// Swaps in the next source under the lock and completes the previous one outside it. Every
    /// waiter on the old task wakes once, and callers arriving after the swap wait for the
    /// following tick.
    /// </summary>
    private void PulseProtocolTick()
    {
        TaskCompletionSource previous;
        lock (_tickPulseGate)
        {
            previous = _nextTickPulse;
            _nextTickPulse = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        previous.TrySetResult();
    }
    public BoringTunHost Host => _host;
    public bool IsStarted => Volatile.Read(ref _started) != 0;
    public bool IsStopped => Volatile.Read(ref _stopping) != 0;
    internal CancellationToken StopToken => _cts.Token;
    /// <summary>
    /// Both observation properties read false before Start and after stop begins, whatever was
    /// delivered; between those points they latch true after the first qualifying return.
    /// </summary>
    public bool AuthenticatedReturnObserved => IsStarted && !IsStopped && Volatile.Read(ref _authenticatedReturnDelivered) != 0;
    public bool ProcessReturnObserved => IsStarted && !IsStopped && Volatile.Read(ref _processReturnDelivered) != 0;

    /// <summary>
    /// Throws on a null host, transport, scheduler or sink. A supplied replication session is wired
    /// in before Start: non-blocking copies are enabled, the session gets TrySubmitOwnedCopy, and
    /// it is attached to the host. The path monitor callback reads the host generation at each
    /// call, so ObservePathAsync can discard observations once the generation moves on.
    /// </summary>
    public OuterUdpActor(
        BoringTunHost host,
        IOuterDatagramTransport transport,
        ITickScheduler scheduler,
        IRestoredIpv4Sink sink,
        PathObservationOptions? pathObservation = null,
        AccountTrafficBudgets.Lease? accountTraffic = null,
        ReplicationSession? replication = null,
        Action? onConnectionAttemptStarted = null)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _onConnectionAttemptStarted = onConnectionAttemptStarted;
        // The binding's token is linked to _cts, so cancelling the actor also cancels any
        // in-flight receive started with that token.
        _binding = new TransportBinding(transport ?? throw new ArgumentNullException(nameof(transport)), _cts.Token);
        _scheduler = scheduler ?? throw new ArgumentNullException(nameof(scheduler));
        _sink = sink ?? throw new ArgumentNullException(nameof(sink));
        _plainProbeNowUs = ReplicationSendGroups.MonotonicUs;
        _plainProbeTimer = new CopyDeadlineTimer(_plainProbeNowUs);
        _pathObservationOptions = pathObservation;
        _accountTraffic = accountTraffic;
        if (replication is not null)
        {
            // Example: a session whose scope generation is 4, given to a host at generation 5, is
            // rejected with ArgumentException before anything is attached.
            if (replication.Scope.Generation != host.DataPlaneGeneration)
                throw new ArgumentException("Replication generation mismatch.", nameof(replication));
            _replication = replication;
            _plainProbeTransportReady = EnableImmediateDuplication(transport);
            replication.Attach(TrySubmitOwnedCopy);
            host.AttachReplication(replication);
        }
        if (pathObservation is not null)
        {
            _pathMonitor = new PathObservationMonitor(
                pathObservation,
                (path, ct) => ObservePathAsync(_host.DataPlaneGeneration, path, ct));
        }
    }

    /// <summary>
    /// Runs once. It throws after dispose, after stop began, or on a second call, and these checks
    /// run under _stopGate so they cannot interleave with BeginStop.
    /// </summary>
    public void Start()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);

        lock (_stopGate)
        {
            if (Volatile.Read(ref _stopping) != 0)
                throw new InvalidOperationException("OuterUdpActor has already been stopped.");

            if (Volatile.Read(ref _started) != 0)
                throw new InvalidOperationException("OuterUdpActor has already been started.");

            // Seeds the bound path before any observation arrives. An unknown path still becomes
            // _boundPath but leaves the replication key unset, so the first known path later only
            // sets the key and does not stop access protection.
            if (_pathObservationOptions is not null)
            {
                _boundPath = _pathObservationOptions.Source.ReadCurrentPath();
                _replicationPathUnknown = IsUnknownReplicationPath(_boundPath);
                if (!_replicationPathUnknown)
                    _replicationPathKey = _boundPath.Key;
                _host.PathMtu?.ObserveLocalPath(_host.DataPlaneGeneration, _boundPath);
            }
            if (_replication?.HasCurrentAuthority == true)
                _plainProbe.Start(_plainProbeNowUs());

            // _started is published before the loops run, so TickPlainProbe and the observation
            // properties treat the actor as started from their first pass.
            Volatile.Write(ref _started, 1);
            _receiveLoopTask = Task.Run(ReceiveLoopAsync);
            _tickLoopTask = Task.Run(TickLoopAsync);
            // The path monitor starts last, after _boundPath is seeded, so its first observation
            // is compared against the path read here.
            _pathMonitor?.Start();
        }
    }

    /// <summary>
    /// Handles a batch in order while holding the gate for the whole batch. Each packet is first
    /// offered to submitCommittedDirect; only packets it declines are committed through the host
    /// and reported through completed. Example: with packets A, B, C, A is accepted by the
    /// callback; if B is then declined after cancellation, the method returns and neither B nor C
    /// gets a completed call.
    /// </summary>
    internal async ValueTask CommitOutboundBatchAsync(
        IReadOnlyList<AdmissionResult> packets,
        Func<AdmissionResult, ValueTask<bool>> submitCommittedDirect,
        Func<AdmissionResult, CommitResult, ValueTask> completed,
        CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _cts.Token);
        // Waits with CancellationToken.None, so a cancelled caller still queues for the gate and
        // only sees cancellation after a packet is declined.
        await _operationGate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            foreach (var packet in packets)
            {
                // Each packet is submitted and its send awaited before the
                // next one is inspected.
                if (!await submitCommittedDirect(packet).ConfigureAwait(false))
                {
                    if (Volatile.Read(ref _stopping) != 0 || linked.IsCancellationRequested)
                        return;
                    // Declined packets are committed with active false.
                    // CompleteOutboundCommitAsync turns most send failures into results, so
                    // completed runs for each declined packet unless stop or cancellation
                    // intervenes.
                    var result = await CompleteOutboundCommitAsync(
                        _host.CommitCandidate(packet),
                        linked.Token,
                        active: false).ConfigureAwait(false);
                    await completed(packet, result).ConfigureAwait(false);
                }
            }
        }
        finally
        {
            _operationGate.Release();
        }
    }

    /// <summary>
    /// Commits a single candidate. It throws InvalidOperationException if stop begins before or
    /// while it waits for the gate; the second check covers a stop that starts during the wait.
    /// </summary>
    public async ValueTask<CommitResult> CommitOutboundAsync(
        AdmissionResult candidate,
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);

        if (Volatile.Read(ref _stopping) != 0)
            throw new InvalidOperationException("OuterUdpActor has been stopped.");

        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _cts.Token);
        var ct = linkedCts.Token;

        await _operationGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (Volatile.Read(ref _stopping) != 0)
                throw new InvalidOperationException("OuterUdpActor has been stopped.");

            var result = _host.CommitCandidate(candidate);
            return await CompleteOutboundCommitAsync(result, ct, active: false).ConfigureAwait(false);
        }
        finally
        {
            _operationGate.Release();
        }
    }

    /// <summary>
    /// Active-packet counterpart of CommitOutboundAsync. When the host refuses the packet, nothing
    /// is sent and the tuple carries Submitted false with the host's result.
    /// </summary>
    public async ValueTask<(bool Submitted, CommitResult Result)> TryCommitActiveOutboundAsync(
        ReadOnlyMemory<byte> packet,
        CancellationToken cancellationToken = default,
        ConnectionIdentity? expectedIdentity = null)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        if (Volatile.Read(ref _stopping) != 0)
            throw new InvalidOperationException("OuterUdpActor has been stopped.");
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _cts.Token);
        var ct = linkedCts.Token;
        await _operationGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (Volatile.Read(ref _stopping) != 0)
                throw new InvalidOperationException("OuterUdpActor has been stopped.");
            if (!_host.TryCommitActivePacket(packet.Span, out var result, expectedIdentity))
                return (false, result);
            return (true, await CompleteOutboundCommitAsync(result, ct, active: true).ConfigureAwait(false));
        }
        finally { _operationGate.Release(); }
    }

    /// <summary>
    /// Turns a host commit result into I/O and returns the result the caller should see. Fragment
    /// batches recurse once per fragment, local feedback goes to the sink, and dispositions without
    /// output return unchanged. Network datagrams are sent, and send failures become
    /// path-unavailable results, except cancellation of the actor's own token. An unknown
    /// disposition poisons the host.
    /// </summary>
    private async ValueTask<CommitResult> CompleteOutboundCommitAsync(
        CommitResult result,
        CancellationToken ct,
        bool active)
    {
        // Fragments are committed and sent one at a time in index order. The loop stops at the
        // first fragment that is path-unavailable, poisoned or locally consumed and returns that
        // result. Example: with three fragments where the second is refused for size, the first is
        // sent, the second's result is returned, and the third is never committed. An empty
        // fragment list returns the batch result itself.
        if (result.Disposition == CommitDisposition.TunnelFinalIpv4Fragments)
        {
            var batch = result;
            for (var index = 0; index < batch.Ipv4Fragments.Count; index++)
            {
                ct.ThrowIfCancellationRequested();
                // Checked before each fragment, so a stop that begins mid-batch yields a
                // GenerationStopping result instead of sending the remaining fragments.
                if (IsStopped)
                    return CommitResult.TunnelFinalPathUnavailable(
                        batch.Identity!,
                        batch.TranslationEntry!,
                        "GenerationStopping");
                result = await CompleteOutboundCommitAsync(
                    _host.CommitIpv4Fragment(batch, index), ct, active).ConfigureAwait(false);
                if (result.IsPathUnavailable || result.IsPoisoned || result.Reason == "LocallyConsumed")
                    return result;
            }
            return result;
        }
        switch (result.Disposition)
        {
            case CommitDisposition.TunnelFinalLocalFeedback:
                await _sink.DeliverAsync(
                    result.LocalFeedbackPacket!,
                    result.Identity!.Value,
                    result.TranslationEntry!,
                    ct).ConfigureAwait(false);
                return result;
            case CommitDisposition.InvalidCandidate:
            case CommitDisposition.DirectBeforeCommit:
            case CommitDisposition.TunnelFinalNoOutput:
            case CommitDisposition.TunnelFinalPoisoned:
            case CommitDisposition.TunnelFinalPathUnavailable:
                return result;
            case CommitDisposition.TunnelFinalNetworkDatagram:
                try
                {
                    var submission = await SendCommittedOriginalAsync(result, ct)
                        .ConfigureAwait(false);
                    // An account-budget drop is reported as NoOutput with reason LocallyConsumed;
                    // the fragment loop above watches for that reason to end the batch.
                    if (submission == DatagramSubmission.LocallyConsumed)
                        return new CommitResult(
                            CommitDisposition.TunnelFinalNoOutput,
                            result.Identity,
                            result.TranslationEntry,
                            [],
                            [],
                            "LocallyConsumed");
                    // A datagram refused by the PathMtu or replication budget check gives reason
                    // OuterDatagramExceedsPathMtu; one refused by the socket with MessageSize
                    // gives OuterUdpMessageSize.
                    if (submission is DatagramSubmission.PathRejected or
                        DatagramSubmission.MessageSizeRejected)
                        return CommitResult.TunnelFinalPathUnavailable(
                            result.Identity!,
                            result.TranslationEntry!,
                            submission == DatagramSubmission.MessageSizeRejected
                                ? "OuterUdpMessageSize"
                                : "OuterDatagramExceedsPathMtu");
                    // Logged once per actor, on the first datagram whose submission was neither
                    // refused nor consumed.
                    if (Interlocked.Exchange(
                            ref _outerUdpForwardedLogged,
                            1) == 0)
                        ServiceRuntimeLog.Info(
                            $"TUNNEL_OUTER_UDP_FORWARDED generation={_host.DataPlaneGeneration}",
                            nameof(CompleteOutboundCommitAsync));
                    return result;
                }
                catch (OperationCanceledException) when (_cts.IsCancellationRequested)
                {
                    throw;
                }
                catch (SocketException)
                {
                    // The client send path maps transient outer transport
                    // backpressure to a connection-local drop instead of
                    // retiring the data-plane generation.
                    return CommitResult.TunnelFinalPathUnavailable(
                        result.Identity!,
                        result.TranslationEntry!,
                        "OuterTransportUnavailable");
                }
                catch (Exception exception)
                {
                    ServiceRuntimeLog.Error(
                        FormatTransportException(
                            active ? "ActiveOutboundSendException" : "OutboundSendException",
                            exception),
                        exception,
                        nameof(CompleteOutboundCommitAsync));
                    return CommitResult.TunnelFinalPathUnavailable(
                        result.Identity!,
                        result.TranslationEntry!,
                        "OuterTransportUnavailable");
                }
            // Any disposition not handled above poisons the host and returns a poisoned result
            // carrying the host's reason when it has one.
            default:
                _host.PoisonFromOuterTransport(
                    $"UnexpectedCommitDisposition: {result.Disposition}");
                return CommitResult.TunnelFinalPoisoned(
                    _host.PoisonReason ?? "UnexpectedCommitDisposition");
        }
    }

    /// <summary>
    /// Applies a new network path snapshot for the given generation. It returns StaleGeneration
    /// when the generation moved on, and Stopped when the actor is stopping, admission is closed,
    /// the actor is disposed or the host is unhealthy. It returns Unchanged for an equal snapshot,
    /// and otherwise PathObserved after feeding the snapshot to PathMtu. Cancellation of the
    /// caller, the actor or path admission throws while waiting for the gate.
    /// </summary>
    internal async ValueTask<PathObservationResult> ObservePathAsync(
        long dataPlaneGeneration,
        NetworkPathSnapshot path,
        CancellationToken cancellationToken = default)
    {
        if (dataPlaneGeneration != _host.DataPlaneGeneration)
            return PathObservationResult.StaleGeneration;
        if (IsStopped || Volatile.Read(ref _pathChangeAdmissionClosed) != 0 || Volatile.Read(ref _disposed) != 0)
            return PathObservationResult.Stopped;

        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken, _cts.Token, _pathChangeCts.Token);
        await _operationGate.WaitAsync(linked.Token).ConfigureAwait(false);
        try
        {
            lock (_stopGate)
            {
                // Rechecked under both gates because stop or admission close can happen while the
                // observation waited for _operationGate.
                if (IsStopped || Volatile.Read(ref _pathChangeAdmissionClosed) != 0 || !_host.IsHealthy)
                    return PathObservationResult.Stopped;

                linked.Token.ThrowIfCancellationRequested();
                if (path == _boundPath)
                    return PathObservationResult.Unchanged;
                // Example: bound key A with replication attached. A snapshot keyed unavailable
                // marks the path unknown and keeps key A. A later snapshot keyed A changes nothing
                // protective, while one keyed B clears the pending request and stops access
                // protection. The attached session itself stays as _replication.
                _replicationPathUnknown = IsUnknownReplicationPath(path);
                if (!_replicationPathUnknown &&
                    (_replication is not null || _pendingReplication is not null) &&
                    _replicationPathKey is not null && path.Key != _replicationPathKey)
                {
                    // The finalized scope depends on local address/exit/MTU.
                    // Path replacement must use the C++ full-stop route and a
                    // new scope, never mutate the already attached nonce owner.
                    _pendingReplication = null;
                    _replicationReady = null;
                    _replicationUnavailable = null;
                    _host.StopAccessProtection();
                }
                if (!_replicationPathUnknown)
                    _replicationPathKey = path.Key;
                _host.PathMtu?.ObserveLocalPath(dataPlaneGeneration, path);
                _boundPath = path;
                return PathObservationResult.PathObserved;
            }
        }
        finally
        {
            _operationGate.Release();
        }
    }

    /// <summary>
    /// Callback the replication session uses to send copies. It never blocks on _stopGate:
    /// contention reports Unavailable. Stop, closed admission, an unhealthy host, a missing or
    /// different scope, or a nonzero transport incarnation reports OwnerChanged. Every refusal is
    /// KnownNotSubmitted.
    /// </summary>
    private CopySubmission TrySubmitOwnedCopy(
        ReplicationScope scope,
        NativePacketIdentity identity,
        ReadOnlyMemory<byte> payload)
    {
        if (!Monitor.TryEnter(_stopGate))
            return new CopySubmission(SubmissionEvidence.KnownNotSubmitted, CopyFailure.Unavailable, false);
        try
        {
            if (IsStopped || Volatile.Read(ref _pathChangeAdmissionClosed) != 0 ||
                !_host.TryReadHealthy() || _replication is null ||
                scope != _replication.Scope || scope.TransportIncarnation != 0)
                return new CopySubmission(SubmissionEvidence.KnownNotSubmitted, CopyFailure.OwnerChanged, false);
            // Copies need a transport with non-retaining submission; any other transport reports
            // Unavailable.
            if (_transport is not INonRetainingCopyTransport nonblockingTransport)
                return new CopySubmission(SubmissionEvidence.KnownNotSubmitted, CopyFailure.Unavailable, false);
            // A refused lease, or a null one, counts as an owner change. The lease is held only
            // for the charge and the submit.
            if (!_replication.TryAcquireCopyLease(identity, out var copyLease) || copyLease is null)
                return new CopySubmission(SubmissionEvidence.KnownNotSubmitted, CopyFailure.OwnerChanged, false);
            using (copyLease)
            {
                // Service charges final post-route I/O directly. It must not
                // create a second ordinary-excess ledger or charge an
                // original before replication inspection.
                if (_accountTraffic is not null && !_accountTraffic.TryCharge(
                        checked(payload.Length + 28)))
                    return new CopySubmission(SubmissionEvidence.KnownNotSubmitted, CopyFailure.AccountBudget, false);
                return nonblockingTransport.TrySubmitCopy(
                    payload,
                    _host.ExitAddressNbo,
                    _host.ExitPort);
            }
        }
        finally
        {
            Monitor.Exit(_stopGate);
        }
    }

    /// <summary>
    /// Paths keyed exactly unavailable, or starting with unresolved-interface/, are unknown for
    /// replication: they neither replace the stored key nor trigger a protection stop.
    /// </summary>
    private static bool IsUnknownReplicationPath(NetworkPathSnapshot path) =>
        path.Key == "unavailable" || path.Key.StartsWith("unresolved-interface/", StringComparison.Ordinal);

    internal bool ReplicationPathAvailable => !_replicationPathUnknown;
    internal long ReplicationControlSentBytes =>
        Interlocked.Read(ref _replicationControlSentBytes);
    internal long ReplicationControlUnknownBytes =>
        Interlocked.Read(ref _replicationControlUnknownBytes);

    /// <summary>
    /// Encodes and submits one replication control frame without blocking. Contention returns
    /// WouldBlock. No current authority, stop, closed admission or a transport without
    /// non-retaining copies returns Unavailable. An encoder exception reports Unknown with
    /// Unexpected, and an encoder refusal reports OwnerChanged.
    /// </summary>
    internal CopySubmission TrySubmitReplicationControl(ControlFrame frame)
    {
        if (!Monitor.TryEnter(_stopGate))
            return new CopySubmission(SubmissionEvidence.KnownNotSubmitted, CopyFailure.WouldBlock, false);
        try
        {
            if (IsStopped || Volatile.Read(ref _pathChangeAdmissionClosed) != 0 ||
                _replication is not { HasCurrentAuthority: true } ||
                _transport is not INonRetainingCopyTransport nonblockingTransport)
                return new CopySubmission(SubmissionEvidence.KnownNotSubmitted, CopyFailure.Unavailable, false);
            byte[] datagram;
            try {
                // Control encoding still observes the already failed
                // postauthentication budget/coalescing point even when
                // service-level traffic budgets stop the final I/O below.
                if (!_host.TryEncodeReplicationControl(
                        frame,
                        _replication.ClientIp,
                        _replication.ControlProtocol,
                        _replication.ControlBudget.Uplink,
                        out datagram))
                    return new CopySubmission(
                        SubmissionEvidence.KnownNotSubmitted,
                        CopyFailure.OwnerChanged,
                        false);
            } catch {
                return new CopySubmission(SubmissionEvidence.Unknown, CopyFailure.Unexpected, false);
            }
            // Authority is checked again after encoding, so a frame encoded just as authority
            // lapsed is neither charged nor sent.
            if (!_replication.HasCurrentAuthority)
                return new CopySubmission(SubmissionEvidence.KnownNotSubmitted, CopyFailure.OwnerChanged, false);
            // The same outer figure, datagram length plus 28, is charged to the account budget and
            // later added to a counter; a 120-byte frame counts 148.
            var outerBytes = checked(datagram.Length + 28);
            if (_accountTraffic is not null && !_accountTraffic.TryCharge(outerBytes))
                return new CopySubmission(
                    SubmissionEvidence.KnownNotSubmitted, CopyFailure.AccountBudget, false);
            CopySubmission submission;
            try
            {
                submission = nonblockingTransport.TrySubmitCopy(
                    datagram, _host.ExitAddressNbo, _host.ExitPort);
            }
            catch
            {
                // A transport exception leaves the outcome unknown and, unlike the other refusals
                // in this method, reports the flag as true.
                submission = new CopySubmission(
                    SubmissionEvidence.Unknown, CopyFailure.Unexpected, true);
            }
            // Only KnownAccepted and Unknown add to the byte counters; a KnownNotSubmitted result
            // from the transport adds nothing.
            if (submission.Evidence == SubmissionEvidence.KnownAccepted)
                Interlocked.Add(ref _replicationControlSentBytes, outerBytes);
            else if (submission.Evidence == SubmissionEvidence.Unknown)
                Interlocked.Add(ref _replicationControlUnknownBytes, outerBytes);
            return submission;
        }
        finally { Monitor.Exit(_stopGate); }
    }

    /// <summary>
    /// Sends a committed network datagram, routing it through replication when a session exists and
    /// the path is known. When TryPrepare declines or throws, the original goes out unchanged
    /// through SendDatagramWithinPathMtuAsync. When it accepts, the prepared labelled datagram is
    /// charged and sent in its place, and each outcome is reported back with CompleteOriginal
    /// exactly once.
    /// </summary>
    private async ValueTask<DatagramSubmission> SendCommittedOriginalAsync(
        CommitResult result,
        CancellationToken ct)
    {
        // Up-front refusal for a UDP WireGuard data datagram of more than 32 bytes that the
        // replication budget cannot fit; for example, a 148-byte data packet is checked with
        // Budget.Fits(148) and returns PathRejected if it does not fit.
        if (!_replicationPathUnknown && _replication is not null &&
            result.Identity is { Protocol: TransportProtocol.Udp } &&
            result.NetworkDatagram.Length > 32 &&
            BinaryPrimitives.ReadUInt32LittleEndian(result.NetworkDatagram) == WireGuardTransportDataType &&
            !_replication.Budget.Fits(result.NetworkDatagram.Length))
            return DatagramSubmission.PathRejected;
        // Finalize a copy before WireGuard's post-state bytes. A later
        // generation can mutate ReceiveTransformedPacketAfterState, so its
        // geometry and this preparation record must not alias that window.
        PreparedReplicationOriginal prepared = default;
        bool inspected = false;
        // Never let a replication control encoder failure decide an ordinary
        // WireGuard write: C++ finishes post-state first and retains its ID.
        try
        {
            if (!_replicationPathUnknown &&
                _replication is not null &&
                _replication.TryPrepare(result, out prepared))
                inspected = true;
        }
        catch
        {
        }
        // Not inspected covers an unknown path, no session, a declined prepare and a throwing
        // prepare; all of them send the unlabelled datagram with the PathMtu and account checks of
        // the ordinary path.
        if (!inspected)
        {
            return await SendDatagramWithinPathMtuAsync(
                result.NetworkDatagram,
                _host.ExitAddressNbo,
                _host.ExitPort,
                ct).ConfigureAwait(false);
        }
        // A budget refusal marks the prepared original KnownNotSubmitted and reports
        // LocallyConsumed, which CompleteOutboundCommitAsync turns into a NoOutput result.
        if (_accountTraffic is not null &&
            !_accountTraffic.TryCharge(checked(prepared.LabelledDatagram.Length + 28)))
        {
            _replication!.CompleteOriginal(prepared, SubmissionEvidence.KnownNotSubmitted);
            return DatagramSubmission.LocallyConsumed;
        }
        try
        {
            // The labelled datagram is sent straight to the transport; the PathMtu snapshot check
            // of SendDatagramWithinPathMtuAsync is not applied on this branch.
            await _transport.SendAsync(
                prepared.LabelledDatagram,
                _host.ExitAddressNbo,
                _host.ExitPort,
                ct).ConfigureAwait(false);
        }
        catch (SocketException error) when (error.SocketErrorCode == SocketError.MessageSize)
        {
            RememberSocketFailure("OutboundSend", error);
            // The primary sends original before T-RMT; loopback-style
            // early ICMP must not become replacement-preparation failure.
            _replication!.CompleteOriginal(prepared, SubmissionEvidence.KnownNotSubmitted);
            Interlocked.Increment(ref _localMessageSizeFailures);
            return DatagramSubmission.MessageSizeRejected;
        }
        catch (SocketException error) when (error.SocketErrorCode is
            SocketError.WouldBlock or SocketError.NoBufferSpaceAvailable)
        {
            // WouldBlock and NoBufferSpaceAvailable are recorded as KnownNotSubmitted before
            // rethrowing; CompleteOutboundCommitAsync then maps the SocketException to
            // OuterTransportUnavailable.
            RememberSocketFailure("OutboundSend", error);
            _replication!.CompleteOriginal(prepared, SubmissionEvidence.KnownNotSubmitted);
            throw;
        }
        catch (SocketException error)
        {
            // Other socket errors, and any non-socket exception including cancellation, complete
            // the original as Unknown and rethrow.
            RememberSocketFailure("OutboundSend", error);
            _replication!.CompleteOriginal(prepared, SubmissionEvidence.Unknown);
            throw;
        }
        catch
        {
            _replication!.CompleteOriginal(prepared, SubmissionEvidence.Unknown);
            throw;
        }
        // Completion after a successful send is best effort: an exception from CompleteOriginal is
        // swallowed, so the caller still sees Sent.
        try { _replication!.CompleteOriginal(prepared, SubmissionEvidence.KnownAccepted); }
        catch { }
        return DatagramSubmission.Sent;
    }

    /// <summary>
    /// Ordinary send path with two checks before the socket. The PathMtu check reads as (data
    /// datagram and length above InnerMtu plus 32) or (confirmed uplink set and length plus 28
    /// above it), because &amp;&amp; binds tighter than ||. Example: InnerMtu 1420 refuses a
    /// 1453-byte data datagram (limit 1452), and a confirmed uplink of 1400 refuses any datagram
    /// over 1372 bytes, data or not. Without a PathMtu snapshot neither check applies.
    /// </summary>
    private async ValueTask<DatagramSubmission> SendDatagramWithinPathMtuAsync(
        ReadOnlyMemory<byte> datagram,
        uint destinationAddressNbo,
        ushort destinationPort,
        CancellationToken cancellationToken,
        string stage = "OutboundSend")
    {
        var snapshot = _host.PathMtu?.Snapshot;
        if (snapshot is not null &&
            (datagram.Length >= sizeof(uint) &&
             BinaryPrimitives.ReadUInt32LittleEndian(datagram.Span) ==
                 WireGuardTransportDataType &&
             datagram.Length > snapshot.InnerMtu + WireGuardTransportOverhead ||
             snapshot.ConfirmedUplinkOuterIpv4 is { } confirmed &&
                 datagram.Length + 28 > confirmed))
            return DatagramSubmission.PathRejected;
        // Service output shapers and pacers charge Transform before enqueue.
        // On an active service client the final adapter write is an alternate
        // serialization of WireGuard-shaped bytes; charging it again would
        // cut the requested long-run rate in half. The retained native path
        // keeps its independent final-I/O ledger below.
        if (_accountTraffic is not null &&
            datagram.Length > WireGuardTransportOverhead &&
            BinaryPrimitives.ReadUInt32LittleEndian(datagram.Span) ==
                WireGuardTransportDataType &&
            !_accountTraffic.TryCharge(checked(datagram.Length + 28)))
            return DatagramSubmission.LocallyConsumed;
        try
        {
            await _transport.SendAsync(
                datagram,
                destinationAddressNbo,
                destinationPort,
                cancellationToken).ConfigureAwait(false);
        }
        catch (SocketException error) when (error.SocketErrorCode ==
            SocketError.MessageSize)
        {
            RememberSocketFailure(stage, error);
            Interlocked.Increment(ref _localMessageSizeFailures);
            return DatagramSubmission.MessageSizeRejected;
        }
        catch (SocketException error)
        {
            RememberSocketFailure(stage, error);
            throw;
        }
        return DatagramSubmission.Sent;
    }

    /// <summary>
    /// True only when the transport supports non-retaining copies and agrees to enable them; an
    /// exception while enabling counts as false rather than failing construction or activation.
    /// </summary>
    private static bool EnableImmediateDuplication(IOuterDatagramTransport transport)
    {
        try
        {
            return transport is INonRetainingCopyTransport nonblocking &&
                nonblocking.EnableNonBlockingCopies();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Sent reached the transport; PathRejected was refused by PathMtu or the replication budget;
    /// MessageSizeRejected was refused by the socket; LocallyConsumed was dropped by the account
    /// budget without sending.
    /// </summary>
    private enum DatagramSubmission { Sent, PathRejected, MessageSizeRejected, LocallyConsumed }

    /// <summary>
    /// Reads outer datagrams one at a time into a single reusable buffer and dispatches each one.
    /// Plain probe replies are handled outside the gate, and MTU frames and host datagrams under
    /// it. The next receive starts only after the previous datagram is fully handled, so the buffer
    /// is never overwritten mid-processing. The loop ends on actor cancellation, a poisoned or
    /// unavailable host, or an unexpected exception, which poisons the host.
    /// </summary>
    private async Task ReceiveLoopAsync()
    {
        var ct = _cts.Token;
        var reusableBuffer = new byte[65600];
        try
        {
            while (!ct.IsCancellationRequested)
            {
                ReceivedOuterDatagram datagram;
                TransportBinding receivedOn;

                // Only the start of the receive runs under the gate, reading the current binding.
                // The wait for data happens after release, so commits and ticks are not held up by
                // an idle socket.
                await _operationGate.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    receivedOn = _binding;
                    try
                    {
                        receivedOn.Receive = receivedOn.Transport
                            .ReceiveAsync(reusableBuffer, receivedOn.Token)
                            .AsTask();
                    }
                    catch (Exception exception)
                    {
                        // A synchronous throw from ReceiveAsync is stored as a faulted task and
                        // handled below exactly like an asynchronous failure.
                        receivedOn.Receive = Task.FromException<ReceivedOuterDatagram>(exception);
                    }
                }
                finally
                {
                    _operationGate.Release();
                }

                // C++ retains the outer receive failure and wakes the connection
                // selector at bounded cadence. A peer/ICMP datagram and absence
                // of ordinaries must not retire protected inner peers.
                try
                {
                    // After a failure on a live binding, the loop records it and sleeps until the
                    // next tick pulse, so retries run at most once per tick. The binding is only
                    // cancelled through _cts here, so a cancelled binding loops straight back to
                    // the while condition, which then ends the loop.
                    datagram = await receivedOn.Receive!.ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return;
                }
                catch (SocketException error)
                {
                    if (!receivedOn.Token.IsCancellationRequested)
                    {
                        RememberSocketFailure("Receive", error);
                        await NextProtocolTick().WaitAsync(ct).ConfigureAwait(false);
                    }
                    continue;
                }
                catch (Exception exception)
                {
                    if (!receivedOn.Token.IsCancellationRequested)
                    {
                        ServiceRuntimeLog.Error(
                            FormatTransportException("ReceiveTransportException", exception),
                            exception,
                            nameof(ReceiveLoopAsync));
                        await NextProtocolTick().WaitAsync(ct).ConfigureAwait(false);
                    }
                    continue;
                }

                // A zero-length datagram, or a length beyond the buffer, is skipped. Plain probe
                // replies are handled before the gate is taken, so they do not wait behind host
                // work.
                if (datagram.Length >= 1 &&
                    datagram.Length <= reusableBuffer.Length)
                {
                    if (PlainUdpProbeCodec.HasMagic(reusableBuffer.AsSpan(0, datagram.Length)))
                    {
                        ReceivePlainProbe(
                            datagram,
                            reusableBuffer.AsSpan(0, datagram.Length));
                        continue;
                    }
                    // The rest is handled under the gate; a stop that began during the receive
                    // drops the datagram.
                    await _operationGate.WaitAsync(ct).ConfigureAwait(false);
                    try
                    {
                        // After stop has been issued, do not continue a
                        // generation whose connection set may be cleared by
                        // the control plane.
                        if (IsStopped)
                            continue;

                        // Datagrams starting with the bytes GRMT go to the MTU probe handler and
                        // never reach the host.
                        if (reusableBuffer.AsSpan(0, datagram.Length).StartsWith(
                                "GRMT"u8))
                        {
                            await ReceiveMtuProbeLockedAsync(
                                datagram,
                                reusableBuffer.AsMemory(0, datagram.Length),
                                ct).ConfigureAwait(false);
                            continue;
                        }

                        // A network-datagram result is a response to send, followed by queued
                        // outbound datagrams drained until the host reports no output, poison or
                        // unavailability; the DatagramSubmission values are not examined here. A
                        // restored IPv4 packet goes to the sink. Send and sink failures are logged
                        // or ignored, so one bad response does not stop receiving.
                        var inboundResult = _host.ProcessInboundDatagram(
                            datagram.SourceAddressNbo,
                            datagram.SourcePort,
                            reusableBuffer.AsSpan(0, datagram.Length));

                        if (inboundResult.IsNetworkDatagram)
                        {
                            try
                            {
                                await SendDatagramWithinPathMtuAsync(
                                    inboundResult.NetworkDatagram,
                                    _host.ExitAddressNbo,
                                    _host.ExitPort,
                                    ct,
                                    stage: "InboundResponseSend").ConfigureAwait(false);
                                while (true)
                                {
                                    var queued = _host.DrainQueuedOutbound();
                                    if (queued.IsNoOutput || queued.IsPoisoned ||
                                        queued.IsHostUnavailable)
                                        break;
                                    ct.ThrowIfCancellationRequested();
                                    await SendDatagramWithinPathMtuAsync(
                                        queued.NetworkDatagram,
                                        _host.ExitAddressNbo,
                                        _host.ExitPort,
                                        ct,
                                        stage: "InboundResponseSend").ConfigureAwait(false);
                                }
                            }
                            catch (OperationCanceledException) when (ct.IsCancellationRequested)
                            {
                                return;
                            }
                            catch (SocketException)
                            {
                                // The service client sender maps transient
                                // outer transport pressure, including focused
                                // native backoff, to a per-connection drop.
                            }
                            catch (Exception exception)
                            {
                                ServiceRuntimeLog.Error(
                                    FormatTransportException(
                                        "InboundResponseSendException",
                                        exception),
                                    exception,
                                    nameof(ReceiveLoopAsync));
                            }
                        }
                        else if (inboundResult.IsRestoredIpv4)
                        {
                            try
                            {
                                await _sink.DeliverAsync(
                                    inboundResult.RestoredPacket!,
                                    inboundResult.Identity!.Value,
                                    inboundResult.TranslationEntry!,
                                    ct).ConfigureAwait(false);
                                Volatile.Write(ref _authenticatedReturnDelivered, 1);
                                // A return from remote port 53 latches only the authenticated
                                // flag; any other remote port also latches the process-return
                                // flag.
                                if (inboundResult.Identity!.Value.RemotePort != 53)
                                    Volatile.Write(ref _processReturnDelivered, 1);
                            }
                            catch (OperationCanceledException) when (ct.IsCancellationRequested)
                            {
                                return;
                            }
                            catch (Exception exception)
                            {
                                ServiceRuntimeLog.Error(
                                    "RestoredSinkException: " + exception.GetType().Name,
                                    exception,
                                    nameof(ReceiveLoopAsync));
                            }
                        }
                        else if (inboundResult.IsPoisoned ||
                                 inboundResult.Disposition == InboundDisposition.DropHostUnavailable)
                        {
                            // Returning from inside the try still runs the finally, so the gate is
                            // released as the loop ends.
                            return;
                        }

                        // Receive cannot, by itself, emit enough for a
                        // configured keepalive or connection retirement.
                        // Run only the due control machine here. A blocked
                        // replacement request is still retried by every
                        // admitted event and by the five-second tick; neither
                        // this control pass nor HRC.MsgRateLimited replaces an
                        // unprotected primary.
                        try
                        {
                            if (_replication?.HasCurrentAuthority == true)
                                _replication.ControlDue?.Invoke(
                                    ReplicationSendGroups.MonotonicUs());
                        }
                        catch
                        {
                            // Lost control is diagnostic only here. It must
                            // not invalidate an otherwise current repacked
                            // response. Later ordinary events and ticks retry.
                        }
                    }
                    finally
                    {
                        _operationGate.Release();
                    }
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // StopAsync or DisposeAsync initiated coordinated shutdown.
        }
        catch (Exception exception)
        {
            // Any other exception escaping the loop poisons the host with a formatted reason;
            // cancellation from stop ends the loop quietly.
            _host.PoisonFromOuterTransport(FormatTransportException("ReceiveLoopException", exception));
        }
    }

    /// <summary>
    /// Socket errors carry their numeric SocketError code; other exceptions carry only the type
    /// name, for example ReceiveTransportException:IOException, and never the exception message.
    /// </summary>
    private static string FormatTransportException(string prefix, Exception exception)
    {
        if (exception is SocketException socket)
            return $"{prefix}:SocketException code={(int)socket.SocketErrorCode}";
        return prefix + ":" + exception.GetType().Name;
    }

    /// <summary>
    /// Runs once per scheduler tick until cancellation, a false hasNextTick, or a poisoned or
    /// unavailable host. Each tick pulses the receive loop's wait. Then, under the gate, it retries
    /// pending replication activation, fires the connection-attempt callback on the first tick
    /// only, runs the host tick and replication control, sends any tick output and advances the
    /// plain probe. A scheduler exception poisons the host.
    /// </summary>
    private async Task TickLoopAsync()
    {
        var ct = _cts.Token;
        var connectionAttemptStarted = false;

        try
        {
            while (!ct.IsCancellationRequested)
            {
                bool hasNextTick;

                try
                {
                    hasNextTick = await _scheduler.WaitForNextTickAsync(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception exception)
                {
                    _host.PoisonFromOuterTransport("SchedulerException: " + exception.GetType().Name);
                    return;
                }

                // The pulse fires before the hasNextTick check, so a receive loop waiting on it
                // still wakes on the scheduler's final tick.
                PulseProtocolTick();
                if (!hasNextTick)
                    break;

                await _operationGate.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    // Retried every tick while a request from ConfigureReplicationAsync waits for
                    // its ready callback.
                    await TryActivatePendingReplicationAsync(ct).ConfigureAwait(false);
                    // Fires after the first activation attempt and before the first host tick,
                    // once per actor.
                    if (!connectionAttemptStarted)
                    {
                        connectionAttemptStarted = true;
                        _onConnectionAttemptStarted?.Invoke();
                    }
                    var result = _host.ProcessTick();
                    try
                    {
                        // This is also reached before the first PROBE.
                        // Synthetic internal protocol, so a half-transitioned
                        // setup must be next tick's CLIENT_CONTROL_IGNORED.
                        if (_replication?.HasCurrentAuthority == true)
                            _replication.ControlDue?.Invoke(
                                ReplicationSendGroups.MonotonicUs());
                    }
                    catch
                    {
                        // An ordinary/native tick result must not be hidden by a
                        // replication control failure; retry at the event barrier.
                    }

                    if (result.IsNetworkDatagram)
                    {
                        try
                        {
                            await SendDatagramWithinPathMtuAsync(
                                result.NetworkDatagram,
                                _host.ExitAddressNbo,
                                _host.ExitPort,
                                ct,
                                stage: "TickSend").ConfigureAwait(false);
                        }
                        catch (OperationCanceledException) when (ct.IsCancellationRequested)
                        {
                            return;
                        }
                        catch (SocketException)
                        {
                            // The client owns the five-second connection-local
                            // retry for blocked transport pressure.
                        }
                        catch (Exception exception)
                        {
                            ServiceRuntimeLog.Error(
                                "TickSendException: " + exception.GetType().Name,
                                exception,
                                nameof(TickLoopAsync));
                        }
                    }
                    else if (!result.IsNoOutput)
                    {
                        // A HostUnavailable or poisoned tick result ends the loop without
                        // advancing the plain probe for that tick.
                        if (result.IsHostUnavailable || result.IsPoisoned)
                            return;
                    }

                    // Runs after the host tick on every tick that did not end the loop, including
                    // ticks whose send failed.
                    TickPlainProbe();
                }
                finally
                {
                    _operationGate.Release();
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            _host.PoisonFromOuterTransport("TickLoopException: " + exception.GetType().Name);
        }
    }

    /// <summary>
    /// Idempotent one-way close. Once the flag is set, path observations, owned copies and control
    /// frames are refused, the replication session and account lease are closed, and queued path
    /// observations are cancelled. The drain started here is not awaited; StopCoreAsync awaits
    /// CloseAndDrain later.
    /// </summary>
    internal void ClosePathChangeAdmission()
    {
        lock (_stopGate)
        {
            if (Volatile.Read(ref _pathChangeAdmissionClosed) != 0) return;
            Volatile.Write(ref _pathChangeAdmissionClosed, 1);
            _replication?.CloseAndDrain();
            _accountTraffic?.Close();
            _pathChangeCts.Cancel();
        }
    }

    /// <summary>
    /// Closes admission, then starts disposing the path monitor once. Later calls return the same
    /// task, or a completed task when there is no monitor.
    /// </summary>
    internal Task StopPathMonitoringAsync()
    {
        lock (_stopGate)
        {
            ClosePathChangeAdmission();
            return _pathMonitoringStopTask ??=
                _pathMonitor?.DisposeAsync().AsTask() ?? Task.CompletedTask;
        }
    }

    /// <summary>
    /// Starts shutdown without waiting for receive, socket, or scheduler
    /// cleanup. This is the service-route analogue of native clear_client:
    /// after it returns the generation is not current and its session
    /// identifiers are unavailable, while end-tunnel retirement may continue
    /// in the background.
    /// </summary>
    public ValueTask StopAsync()
    {
        lock (_stopGate)
        {
            BeginStop();
            // StopCoreAsync is created once, so every caller, DisposeAsync included, awaits the
            // same task and sees the same exception. BeginStop takes _stopGate again, which the
            // monitor allows on the same thread.
            _stopTask ??= StopCoreAsync();
            return new ValueTask(_stopTask);
        }
    }

    // The operator stop route synchronously opens the C++ WFW/ABARw barrier
    // before starting private-identifier retirement.
    internal void BeginStop()
    {
        // Order matters. _stopping is set first so later checks refuse new work. Then the plain
        // probe stops, its timer is re-armed with a null deadline, and admission closes. Only then
        // is _cts cancelled, which also cancels the binding token and the loops' waits. A second
        // call returns at the first check.
        lock (_stopGate)
        {
            if (_stopping != 0) return;
            Volatile.Write(ref _stopping, 1);
            _plainProbe.Stop(_plainProbeNowUs());
            _plainProbeTimer.Arm(null, TickPlainProbe);
            ClosePathChangeAdmission();
            _cts.Cancel();
        }
    }

    /// <summary>
    /// Finishes shutdown in order: path monitoring, the receive loop, the tick loop, then a pass
    /// through _operationGate that waits for any operation still holding it. Only then does it log
    /// the last socket failure, drain replication, stop access protection, and dispose the
    /// transport, binding source and scheduler. Failures are collected without stopping the
    /// sequence, and one is rethrown at the end with its stack preserved.
    /// </summary>
    private async Task StopCoreAsync()
    {
        Exception? loopException = null;

        try { await StopPathMonitoringAsync().ConfigureAwait(false); }
        catch (Exception exception) { loopException = exception; }

        if (_receiveLoopTask is not null)
        {
            try
            {
                await _receiveLoopTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (_cts.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                // A receive-loop failure replaces a stored path-monitoring failure; failures after
                // this point only fill an empty slot.
                loopException = exception;
            }
        }

        if (_tickLoopTask is not null)
        {
            try
            {
                await _tickLoopTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (_cts.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                loopException ??= exception;
            }
        }

        // Acquire and release act as a barrier: commits, MTU trials or DNS exchanges that entered
        // before stop finish their gated step before the transport is disposed.
        await _operationGate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        _operationGate.Release();
        var socketFailure = Volatile.Read(ref _lastSocketFailure);
        // Written only when at least one socket failure was recorded, with the last stage and code
        // and the total count.
        if (socketFailure is not null)
            ServiceRuntimeLog.Warning(
                $"TUNNEL_OUTER_UDP_SOCKET_FAILURE generation={_host.DataPlaneGeneration} "
                + $"stage={socketFailure.Stage} code={(int)socketFailure.Code} "
                + $"count={Interlocked.Read(ref _socketFailureCount)}",
                nameof(StopCoreAsync));

        // The replication drain completes before access protection stops and before the transport
        // is disposed.
        if (_replication is not null)
            await _replication.CloseAndDrain().ConfigureAwait(false);
        _host.StopAccessProtection();

        try
        {
            await _transport.DisposeAsync().ConfigureAwait(false);
            _binding.Cancellation.Dispose();
        }
        catch (Exception exception)
        {
            loopException ??= exception;
        }

        try
        {
            await _scheduler.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            loopException ??= exception;
        }

        if (loopException is not null)
            ExceptionDispatchInfo.Capture(loopException).Throw();
    }

    /// <summary>
    /// Stage names the step that failed, such as OutboundSend, Receive, TickSend,
    /// InboundResponseSend or DirectedDns, and Code holds its socket error.
    /// </summary>
    private sealed record SocketFailure(string Stage, SocketError Code);

    /// <summary>
    /// Pairs the transport with a cancellation source linked to the actor's stop token; Receive
    /// holds the receive task started under the gate so it can be awaited after the gate is
    /// released.
    /// </summary>
    private sealed class TransportBinding
    {
        internal readonly IOuterDatagramTransport Transport;
        internal readonly CancellationTokenSource Cancellation;
        internal readonly CancellationToken Token;
        internal Task<ReceivedOuterDatagram>? Receive;

        internal TransportBinding(IOuterDatagramTransport transport, CancellationToken stop)
        {
            Transport = transport;
            Cancellation = CancellationTokenSource.CreateLinkedTokenSource(stop);
            Token = Cancellation.Token;
        }
    }

    /// <summary>
    /// The first call stops, then disposes the probe timer, both cancellation sources and the gate,
    /// even if stopping throws; any later call only awaits StopAsync, which returns the stop task
    /// already created.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            await StopAsync().ConfigureAwait(false);
            return;
        }

        try
        {
            await StopAsync().ConfigureAwait(false);
        }
        finally
        {
            _plainProbeTimer.Dispose();
            _cts.Dispose();
            _pathChangeCts.Dispose();
            _operationGate.Dispose();
        }
    }

    /// <summary>
    /// Sends one directed DNS query through the host and waits for its reply. The exchange is begun
    /// before the gate and always ended in the finally. Only encoding and sending hold the gate, so
    /// receive processing and ticks continue while the reply is awaited. A non-empty encoding that
    /// is not Sent raises IOException; an empty one sends nothing but still waits.
    /// </summary>
    internal async Task<byte[]> ExchangeDirectedDnsAsync(
        IPAddress resolver,
        byte[] query,
        CancellationToken token)
    {
        if (IsStopped) throw new IOException("DNS generation stopped");
        var exchange = _host.BeginDirectedDns(resolver, query);
        try
        {
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(
                token,
                _cts.Token);
            await _operationGate.WaitAsync(stop.Token).ConfigureAwait(false);
            try
            {
                // Stop is checked again under the gate because it can begin while this call waits;
                // both checks raise IOException.
                if (IsStopped) throw new IOException("DNS generation stopped");
                var wire = _host.EncodeDirectedDns(exchange);
                if (wire.Length != 0 &&
                    (await SendDatagramWithinPathMtuAsync(wire,
                            _host.ExitAddressNbo,
                            _host.ExitPort,
                            stop.Token,
                            stage: "DirectedDns").ConfigureAwait(false)) !=
                        DatagramSubmission.Sent)
                    throw new IOException("DNS outer packet was not submitted");
            }
            finally { _operationGate.Release(); }
            // The wait honours both the caller's token and stop, and the exchange is ended whether
            // the reply arrives, the wait is cancelled or the send fails.
            var reply = await exchange.Reply.Task.WaitAsync(stop.Token)
                .ConfigureAwait(false);
            // The query's first two bytes, the DNS message ID, overwrite the reply's, so the
            // caller sees its own ID; a query or reply shorter than two bytes throws here.
            query.AsSpan(0, 2).CopyTo(reply);
            return reply;
        }
        finally { _host.EndDirectedDns(exchange); }
    }

    /// <summary>
    /// Runs the actor's only MTU search. Setup under the gate installs the codec, clock and
    /// diagnostic sink and marks the round started. The search then runs without the gate, with
    /// this actor as its probe channel, up to probe.MaxOuterIpv4. Afterwards, whatever the outcome,
    /// pending responses are cancelled and the slots and codec cleared, so
    /// ReceiveMtuProbeLockedAsync ignores late replies.
    /// </summary>
    internal async Task<MtuMeasurement> MeasureMtuAsync(
        SessionAccessMtuProbe probe, TimeProvider clock,
        CancellationToken token, MtuCache.Lease? cache = null,
        ServiceRuntimeLog.Attempt? diagnostic = null)
    {
        await _operationGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Each generation owns exactly one search. The codec contains no
            // time fields, and the completion sources are disjoint by
            // direction, so an older timed-out response cannot become the
            // response for a later value.
            if (mtuRoundStarted || IsStopped)
                throw new InvalidOperationException("MTU_ROUND_ALREADY_STARTED");
            mtuCodec = new MtuProbeCodec(probe);
            // The supplied clock also times each trial's timeout and round-trip time in
            // ProbeAsync.
            mtuClock = clock;
            mtuRoundStarted = true;
            mtuDiagnostic = diagnostic;
        }
        finally { _operationGate.Release(); }
        try
        {
            // Callers pass the C++ rate-derived maximum. Geometry capture and
            // HRC validation intentionally cover only the 1510-byte C++ floor.
            return await MtuProbeSearch.MeasureAsync(
                this, probe.MaxOuterIpv4, token, cache, clock).ConfigureAwait(false);
        }
        finally
        {
            // Cleanup waits for the gate without a token, so it runs even when the search was
            // cancelled.
            await _operationGate.WaitAsync(CancellationToken.None)
                .ConfigureAwait(false);
            try
            {
                for (var i = 0; i < 2; i++)
                {
                    mtuResponse[i]?.TrySetCanceled();
                    mtuResponse[i] = null;
                    mtuExpected[i] = null;
                }
                mtuCodec = null;
                mtuDiagnostic = null;
            }
            finally { _operationGate.Release(); }
        }
    }

    /// <summary>
    /// Runs one trial. Under the gate it claims the direction's slot, assigns the next trial id,
    /// records what a reply must match and sends the encoded request. The outcome is awaited after
    /// the gate is released, with the timeout measured on the round's clock. A timeout yields
    /// Unknown, cancellation propagates, and the slot is cleared afterwards only if it still holds
    /// this trial's source.
    /// </summary>
    public async Task<MtuTrial> ProbeAsync(
        byte direction, int outerIpv4, TimeSpan timeout, CancellationToken token)
    {
        // direction must be 1 or 2; it selects slot 0 or 1 of the two-entry arrays.
        var index = direction - 1;
        using var channel = CancellationTokenSource.CreateLinkedTokenSource(
            token, this._cts.Token);
        await this._operationGate.WaitAsync(channel.Token).ConfigureAwait(false);
        TaskCompletionSource<MtuTrialOutcome> response;
        uint id;
        long started;
        try
        {
            if (this.IsStopped)
                throw new OperationCanceledException(channel.Token);
            // Calling outside a round, or while another trial in the same direction is pending,
            // throws.
            if (this.mtuCodec is null || this.mtuResponse[index] is not null)
                throw new InvalidOperationException("MTU_PROBE_OWNER_UNAVAILABLE");
            // Ids start at 1 and grow across both directions; checked arithmetic throws rather
            // than wrapping past uint.MaxValue.
            id = checked(++this.mtuTrial);
            response = new TaskCompletionSource<MtuTrialOutcome>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            this.mtuResponse[index] = response;
            this.mtuExpected[index] = (direction, id, outerIpv4);
            // Read before encoding and sending, so a confirmed trial's round-trip time includes
            // the send.
            started = this.mtuClock.GetTimestamp();
            var wire = this.mtuCodec.Encode(
                direction == MtuDirectionUp ? MtuKindPing : MtuKindDownRequest,
                direction, id, outerIpv4);
            try
            {
                await this._transport.SendAsync(
                    wire,
                    this._host.ExitAddressNbo,
                    this._host.ExitPort,
                    channel.Token).ConfigureAwait(false);
                this.mtuDiagnostic?.Trial(
                    direction, id, outerIpv4, ServiceRuntimeLog.Result.Sent);
            }
            catch (SocketException error)
            {
                // A send failure completes the trial at once: an up trial refused with MessageSize
                // is SizeRejected, and every other failure is Unknown. The wait below then returns
                // immediately.
                this.mtuDiagnostic?.Trial(direction, id, outerIpv4,
                    direction == MtuDirectionUp &&
                    error.SocketErrorCode == SocketError.MessageSize
                        ? ServiceRuntimeLog.Result.SizeRejected
                        : ServiceRuntimeLog.Result.Unknown);
                response.TrySetResult(direction == MtuDirectionUp &&
                    error.SocketErrorCode == SocketError.MessageSize
                        ? MtuTrialOutcome.SizeRejected : MtuTrialOutcome.Unknown);
            }
        }
        finally { this._operationGate.Release(); }
        try
        {
            MtuTrialOutcome outcome;
            TimeSpan rtt = default;
            try
            {
                outcome = await response.Task.WaitAsync(
                    timeout,
                    this.mtuClock,
                    channel.Token).ConfigureAwait(false);
                this.mtuDiagnostic?.Trial(direction, id, outerIpv4,
                    outcome == MtuTrialOutcome.Confirmed
                        ? ServiceRuntimeLog.Result.Confirmed
                        : outcome == MtuTrialOutcome.SizeRejected
                            ? ServiceRuntimeLog.Result.SizeRejected
                            : ServiceRuntimeLog.Result.Unknown);
                // Round-trip time is measured only for Confirmed outcomes; every other outcome
                // returns a zero RTT.
                if (outcome == MtuTrialOutcome.Confirmed)
                    rtt = this.mtuClock.GetElapsedTime(started);
            }
            catch (TimeoutException)
            {
                this.mtuDiagnostic?.Trial(direction, id, outerIpv4,
                    ServiceRuntimeLog.Result.Unknown);
                outcome = MtuTrialOutcome.Unknown;
            }
            return new MtuTrial(outcome, rtt);
        }
        finally
        {
            await this._operationGate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
            try
            {
                // Clears the slot only if it still holds this trial's source, so a slot already
                // emptied by MeasureMtuAsync's cleanup is left alone.
                if (ReferenceEquals(this.mtuResponse[index], response))
                {
                    this.mtuResponse[index] = null;
                    this.mtuExpected[index] = null;
                }
            }
            finally { this._operationGate.Release(); }
        }
    }

    /// <summary>
    /// Called by the receive loop while it holds the gate. A frame counts only if it comes from the
    /// exit address and port, decodes with the current codec, and exactly matches the pending
    /// direction, trial id and outer size; anything else, including replies to timed-out trials, is
    /// dropped. Example: with up trial 5 at 1400 pending, a Pong for trial 4 is ignored, and a Pong
    /// for trial 5 at 1400 completes it as Confirmed.
    /// </summary>
    private async ValueTask ReceiveMtuProbeLockedAsync(
        ReceivedOuterDatagram datagram,
        ReadOnlyMemory<byte> packet,
        CancellationToken token)
    {
        if (datagram.SourceAddressNbo != this._host.ExitAddressNbo ||
            datagram.SourcePort != this._host.ExitPort ||
            this.mtuCodec is null ||
            !this.mtuCodec.TryDecode(packet.Span, out var frame))
            return;
        if (this.mtuExpected[frame.Direction - 1] is not
                { } expected ||
            frame.Direction != expected.Item1 ||
            frame.Trial != expected.Item2 ||
            frame.OuterIpv4 != expected.Item3)
            return;
        this.mtuDiagnostic?.Trial(
            frame.Direction, frame.Trial, frame.OuterIpv4,
            ServiceRuntimeLog.Result.Received);
        if (frame.Direction == MtuDirectionUp && frame.Kind == MtuKindPong)
            this.mtuResponse[frame.Direction - 1]?.TrySetResult(
                MtuTrialOutcome.Confirmed);
        // A down-direction Ping is answered with a Pong for the same trial and size. The trial is
        // Confirmed once that reply is handed to the transport, and Unknown if sending throws a
        // socket error.
        if (frame.Direction != MtuDirectionDown ||
            frame.Kind != MtuKindPing)
            return;
        var wire = this.mtuCodec.Encode(
            MtuKindPong,
            MtuDirectionDown,
            frame.Trial,
            frame.OuterIpv4);
        try
        {
            await this._transport.SendAsync(
                wire,
                this._host.ExitAddressNbo,
                this._host.ExitPort,
                token).ConfigureAwait(false);
            this.mtuResponse[frame.Direction - 1]?.TrySetResult(
                MtuTrialOutcome.Confirmed);
        }
        catch (SocketException)
        {
            // C++ treats reply-send failure as Confirm == -1. Collect-only
            // MTU_VALUE follows on the generation-scoped control session.
            this.mtuResponse[frame.Direction - 1]?.TrySetResult(
                MtuTrialOutcome.Unknown);
        }
    }

    /// <summary>
    /// Plain UDP probe state machine; every use in this class holds _stopGate, including the
    /// snapshot getter.
    /// </summary>
    private readonly PlainUdpProbe _plainProbe = new();
    internal PlainProbeSnapshot PlainProbeSnapshot { get { lock (_stopGate) return _plainProbe.Snapshot; } }
    /// <summary>
    /// Advances the plain probe, running from the tick loop, from its own deadline timer, and after
    /// a decoded probe reply. Without current replication authority it stops any active probe and
    /// re-arms the timer with a null deadline. Otherwise it starts the probe if needed, forwards
    /// the diagnostic request, submits a due probe, publishes the quality decision and arms the
    /// timer for the next diagnostic send.
    /// </summary>
    private void TickPlainProbe()
    {
        lock (_stopGate)
        {
            if (IsStopped || !IsStarted) return;
            var now = _plainProbeNowUs();
            if (_replication?.HasCurrentAuthority != true)
            {
                // A nonaccess/inactive endpoint is never a probe peer. C++
                // ticks are outside the hot path; the monotonic deadline keeps
                // the service response under five seconds without an unbounded
                // poll when no probe machine exists.
                if (_plainProbe.Active) _plainProbe.Stop(now);
                _plainProbeTimer.Arm(null, TickPlainProbe);
                return;
            }
            // While a reply is being handled, the pass ends right after this start without
            // re-arming the timer; ReceivePlainProbe calls this method again once it clears the
            // flag.
            if (!_plainProbe.Active) _plainProbe.Start(now);
            // A synchronous UDP receive callback runs while the only receive
            // copy is borrowed. While that callback holds the authority gate,
            // reply now but leave the next id's BPF command and submission to
            // the deadline path outside the callback. A late timer then sees
            // its borrow already gone.
            if (System.Threading.Volatile.Read(ref _plainProbeReceivePending) != 0)
                return;
            // A diagnostic change also skips only the data half of one tick.
            if (_replication?.HasCurrentAuthority == true)
                _plainProbe.RequestDiagnostic(
                    _replication.ProbeDiagnosticRequest?.Invoke(now) ?? 0);
            var probe = _plainProbe.Due(now);
            if (probe is not null)
            {
                // Evidence stays KnownNotSubmitted when the transport is not ready for copies and
                // becomes Unknown if the submit throws; the probe machine is told either way, with
                // a fresh timestamp.
                var probeSubmission = SubmissionEvidence.KnownNotSubmitted;
                if (_plainProbeTransportReady && _transport is INonRetainingCopyTransport
                        nonblockingTransport)
                    try
                    {
                        probeSubmission = nonblockingTransport.TrySubmitCopy(
                            probe, _host.ExitAddressNbo, _host.ExitPort).Evidence;
                    }
                    catch { probeSubmission = SubmissionEvidence.Unknown; }
                _plainProbe.Submitted(probeSubmission, _plainProbeNowUs());
            }
            // A same-identifier matching reply can arrive a tick before a
            // connection copy shortens this timer. Use the actor's already
            // current clock at the due pass so BPF control commands are still
            // monotonic and cannot immediately expire by comparing against the
            // earlier send-budget scan instant.
            PublishProbeDecision(_plainProbeNowUs());
            _plainProbeTimer.Arm(_plainProbe.NextDiagnosticSendUs, TickPlainProbe);
        }
    }

    /// <summary>
    /// Reports probe quality and the latest diagnostic at nowUs to the replication session; does
    /// nothing without current authority or when no observer is set.
    /// </summary>
    private void PublishProbeDecision(long nowUs)
    {
        if (_replication?.HasCurrentAuthority != true) return;
        _replication.ProbeObservation?.Invoke(
            _plainProbe.Quality(nowUs), _plainProbe.LatestDiagnostic, nowUs);
    }

    /// <summary>
    /// Handles a plain probe reply from the receive loop without the operation gate. Datagrams from
    /// other than the exit endpoint, undecodable frames and non-Reply kinds are dropped. An
    /// accepted reply is recorded with two times, one read before _stopGate is taken and one after,
    /// and the decision is published at the later one. The follow-up TickPlainProbe runs only when
    /// decoding succeeded, after the pending flag is cleared.
    /// </summary>
    private void ReceivePlainProbe(ReceivedOuterDatagram datagram,
        ReadOnlySpan<byte> packet)
    {
        // Mark before any lock or transport operation: Self-Kill may already
        // own the transport send lock while waiting for this operation gate.
        // The timer waits until this drain completes.
        System.Threading.Volatile.Write(ref _plainProbeReceivePending, 1);
        try
        {
            var now = _plainProbeNowUs();
            if (datagram.SourceAddressNbo != _host.ExitAddressNbo ||
                datagram.SourcePort != _host.ExitPort ||
                !PlainUdpProbeCodec.TryDecode(packet, out var kind, out var nonce,
                    out var sequence) || kind != PlainUdpProbeCodec.Reply) return;
            lock (_stopGate)
            {
                if (!IsStopped && _replication?.HasCurrentAuthority == true)
                {
                    var replyNow = _plainProbeNowUs();
                    _plainProbe.Receive(nonce, sequence, now, replyNow);
                    PublishProbeDecision(replyNow);
                }
            }
        }
        finally { System.Threading.Volatile.Write(ref _plainProbeReceivePending, 0); }
        TickPlainProbe();
    }

    /// <summary>
    /// Stores a deferred replication request and tries it at once; if ready does not yet return
    /// true, the tick loop retries it every tick. A new call replaces any request still pending.
    /// </summary>
    internal async Task ConfigureReplicationAsync(
        Func<bool> ready,
        Func<BoringTunHost, ReplicationBinding> create,
        Action unavailable,
        CancellationToken token)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            token, _cts.Token);
        await _operationGate.WaitAsync(linked.Token).ConfigureAwait(false);
        try
        {
            linked.Token.ThrowIfCancellationRequested();
            _replicationReady = ready;
            _pendingReplication = create;
            _replicationUnavailable = unavailable;
            await TryActivatePendingReplicationAsync(linked.Token).ConfigureAwait(false);
        }
        finally { _operationGate.Release(); }
    }

    /// <summary>
    /// Runs under the gate and does nothing without a pending request or until ready returns true.
    /// The request is cleared after a success, or after a handled failure that invokes unavailable
    /// and logs. A failure while the host is unhealthy propagates, and a cancellation rethrows;
    /// both leave the request in place. A failure after which ready no longer returns true also
    /// leaves it for a later tick.
    /// </summary>
    private async Task TryActivatePendingReplicationAsync(CancellationToken token)
    {
        var pending = _pendingReplication;
        if (pending is null || _replicationReady?.Invoke() != true) return;
        try
        {
            await ActivateReplicationUnderGateAsync(pending, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception exception) when (
            exception is not OutOfMemoryException and not StackOverflowException &&
            _host.IsHealthy)
        {
            // Authentication has already protected the primary. A finalized
            // client can legitimately discover the missing O>2 or an
            // unsupported platform attestation later. Consume the prerequisite
            // and leave outer transport authority with ordinary WireGuard.
            if (_replicationReady?.Invoke() != true) return;
            _replicationUnavailable?.Invoke();
            ServiceRuntimeLog.Error(
                "REPLICATION_UNAVAILABLE: " + exception.GetType().Name +
                "; ordinary WireGuard retained.",
                exception, nameof(TryActivatePendingReplicationAsync));
        }
        _pendingReplication = null; _replicationReady = null; _replicationUnavailable = null;
    }

    /// <summary>
    /// Direct activation for callers that need the binding; failures reach the caller and no
    /// unavailable callback runs.
    /// </summary>
    internal async Task<ReplicationBinding> ActivateReplicationAsync(
        Func<BoringTunHost, ReplicationBinding> create,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(create);
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, _cts.Token);
        await _operationGate.WaitAsync(linked.Token).ConfigureAwait(false);
        try
        {
            return await ActivateReplicationUnderGateAsync(create, linked.Token).ConfigureAwait(false);
        }
        finally { _operationGate.Release(); }
    }

    /// <summary>
    /// Attaches a replication session once, refusing after stop or dispose and when a session
    /// already exists. The host creates the binding, copies are enabled when the transport allows,
    /// and the session is attached to the actor and host before it becomes _replication. The plain
    /// probe starts if the actor is running with authority. If anything throws after the binding
    /// exists, the binding is released and its session drained, outside _stopGate, before
    /// rethrowing.
    /// </summary>
    private async Task<ReplicationBinding> ActivateReplicationUnderGateAsync(
        Func<BoringTunHost, ReplicationBinding> create, CancellationToken token)
    {
        ReplicationBinding? activation = null;
        try
        {
            lock (_stopGate)
            {
                token.ThrowIfCancellationRequested();
                if (IsStopped || Volatile.Read(ref _disposed) != 0)
                    throw new InvalidOperationException("OuterUdpActor has been stopped.");
                if (_replication is not null)
                    throw new InvalidOperationException("Replication owner is already configured or legacy protection is active.");
                activation = _host.CreateReplicationBinding(create);
                token.ThrowIfCancellationRequested();
                // A transport that refuses non-blocking copies leaves _plainProbeTransportReady as
                // it was rather than clearing it.
                if (EnableImmediateDuplication(_transport))
                    _plainProbeTransportReady = true;
                token.ThrowIfCancellationRequested();
                activation.Session.Attach(TrySubmitOwnedCopy);
                _host.AttachReplication(activation.Session);
                _replication = activation.Session;
                if (IsStarted && _replication.HasCurrentAuthority)
                    _plainProbe.Start(_plainProbeNowUs());
            }
            return activation;
        }
        catch
        {
            if (activation is not null)
            {
                _host.ReleaseReplicationBinding(activation);
                await activation.Session.CloseAndDrain().ConfigureAwait(false);
            }
            throw;
        }
    }

    /// <summary>
    /// Sends the host's encoded session-stop datagram for sessionId to the exit endpoint. Nothing
    /// is sent before Start, after stop begins, or when the encoding is empty. Socket errors are
    /// not caught here and reach the caller.
    /// </summary>
    internal async Task SendSessionStopAsync(string sessionId, CancellationToken token)
    {
        using var submission = CancellationTokenSource.CreateLinkedTokenSource(token, _cts.Token);
        await _operationGate.WaitAsync(submission.Token).ConfigureAwait(false);
        try
        {
            if (!IsStarted || IsStopped) return;
            submission.Token.ThrowIfCancellationRequested();
            var datagram = _host.EncodeSessionStop(sessionId);
            if (datagram.Length == 0) return;
            await _transport.SendAsync(datagram, _host.ExitAddressNbo,
                _host.ExitPort, submission.Token).ConfigureAwait(false);
        }
        finally { _operationGate.Release(); }
    }
}
