/*
 * Wraps one WinDivert NETWORK-layer handle: it captures outbound IPv4 TCP and UDP traffic, hands
 * each packet to a processor on a long-running receive loop, and injects packets back through the
 * same handle. StartReceiving opens and tunes the handle and starts the loop. StopReceivingAsync
 * shuts down the receive direction and waits for the loop to finish, and CloseHandleAsync then
 * closes the handle; DisposeAsync runs both in that order. A lifecycle lock guards state and
 * handle fields, while a one-slot send gate keeps sends and closes apart. Unrecoverable errors
 * poison the host once.
 */
using System.Runtime.InteropServices;
using DorroTia.Client.Service.Runtime;

namespace DorroTia.Client.Service.Traffic;

/// <summary>
/// Abstraction over the canonical WinDivert NETWORK handle lifecycle.
/// One host instance owns one generation-bound WinDivert handle.
/// Close completion is owned by this class.
/// </summary>
internal sealed class WinDivertNetworkHost : INetworkPacketInjector, IAsyncDisposable, IDisposable
{
    /// <summary>
    /// WinDivert parameter ids passed to SetParam for queue length, queue time and queue size.
    /// </summary>
    public const uint ParamQueueLen = 0;
    public const uint ParamQueueTime = 1;
    public const uint ParamQueueSize = 2;
    /// <summary>
    /// Values applied to those parameters right after open; a failed set is only logged as a
    /// warning and does not stop the start.
    /// </summary>
    public const ulong QueueLenBound = 4096;
    public const ulong QueueTimeBound = 100;
    public const ulong QueueSizeBound = 16_777_216;

    /// <summary>
    /// Faulted is entered after an open failure, an unconfirmed native close or a failed receive
    /// shutdown.
    /// </summary>
    private enum LifecycleState { Created, Started, ReceiveStopping, ReceiveDrained, Closed, Faulted }

    private readonly object _lifecycleLock = new();
    /// <summary>
    /// Single-permit gate held by every injection and by both close paths, so a native Close never
    /// runs while a Send on this host is in progress.
    /// </summary>
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private readonly long _dataPlaneGeneration;
    private readonly uint _exitAddressNbo;
    private readonly ushort _exitPort;
    private readonly string _filter;
    private readonly IWinDivertNative _native;
    private readonly Action<string>? _onPoisoned;
    private readonly OutboundQueueOptions? _outboundQueueOptions;
    private readonly Func<ReadOnlyMemory<byte>, bool>? _shouldPace;
    /// <summary>
    /// Created only when outbound queue options were given; without it each packet goes straight to
    /// the processor.
    /// </summary>
    private FairPacketDispatcher? _dispatcher;

    /// <summary>
    /// Zero means no open handle; the send and close checks also treat -1 as no valid handle.
    /// </summary>
    private nint _handle = nint.Zero;
    private LifecycleState _state = LifecycleState.Created;
    /// <summary>
    /// One buffer is reused for every Recv; the loop waits for each packet's task before the next
    /// Recv overwrites it.
    /// </summary>
    private readonly byte[] _recvBuffer = new byte[65535];
    private Task? _receiveTask;
    private Task? _stopTask;
    private Task? _closeTask;
    private CapturedPacketProcessor? _processor;
    private Func<bool>? _tcpSocketAuthorityReady;
    private CancellationToken _processorCancellation;
    /// <summary>
    /// Volatile because the receive loop reads these flags without the lock: _receiveStopping turns
    /// an end-of-data Recv failure into a normal exit, and _forcedClosed makes the loop exit.
    /// </summary>
    private volatile bool _receiveStopping;
    private volatile bool _forcedClosed;
    /// <summary>
    /// Native Close is attempted at most once; a later close call after an unconfirmed attempt
    /// throws instead of closing again.
    /// </summary>
    private volatile bool _nativeCloseAttempted;
    private bool _nativeCloseConfirmed;
    private int? _nativeCloseError;
    /// <summary>
    /// True only from a successful start until a close path begins; injection refuses to send while
    /// it is false.
    /// </summary>
    private volatile bool _sendCapable;
    private volatile bool _isPoisoned;
    private string? _poisonReason;

    internal bool IsCloseConfirmed { get { lock (_lifecycleLock) return _nativeCloseConfirmed; } }
    /// <summary>
    /// True when a handle is still held whose close was never confirmed, as after a failed native
    /// Close.
    /// </summary>
    internal bool HasUnconfirmedHandle { get { lock (_lifecycleLock) return _handle != nint.Zero && !_nativeCloseConfirmed; } }
    internal OutboundQueueSnapshot? OutboundQueueSnapshot => _dispatcher?.Snapshot;

    public long DataPlaneGeneration => _dataPlaneGeneration;
    public uint ExitAddressNbo => _exitAddressNbo;
    public ushort ExitPort => _exitPort;
    public string Filter => _filter;
    public bool IsPoisoned => _isPoisoned;
    public string? PoisonReason => _poisonReason;

    /// <summary>
    /// Queue options are validated here, so bad options fail construction; the filter is built once
    /// and no native call happens until StartReceiving.
    /// </summary>
    public WinDivertNetworkHost(long dataPlaneGeneration, uint exitAddressNbo, ushort exitPort, IWinDivertNative? native = null, Action<string>? onPoisoned = null, OutboundQueueOptions? outboundQueueOptions = null, Func<ReadOnlyMemory<byte>, bool>? shouldPace = null)
    {
        _dataPlaneGeneration = dataPlaneGeneration;
        _exitAddressNbo = exitAddressNbo;
        _exitPort = exitPort;
        _filter = BuildFilter(exitAddressNbo, exitPort);
        _native = native ?? DefaultWinDivertNative.Instance;
        _onPoisoned = onPoisoned;
        outboundQueueOptions?.Validate();
        _outboundQueueOptions = outboundQueueOptions;
        _shouldPace = shouldPace;
    }

    /// <summary>
    /// Builds the exact exclusion filter for outbound IPv4 traffic.
    /// Excludes DNS, loopback, impostor packets, and the configured BoringTun exit.
    /// </summary>
    public static string BuildFilter(uint exitAddressNbo, ushort exitPort)
    {
        // Splits the address into dotted-quad octets, most significant byte first; for example
        // 0x0A000001 becomes 10.0.0.1.
        byte a = (byte)((exitAddressNbo >> 24) & 0xFF);
        byte b = (byte)((exitAddressNbo >> 16) & 0xFF);
        byte c = (byte)((exitAddressNbo >> 8) & 0xFF);
        byte d = (byte)(exitAddressNbo & 0xFF);
        // Drops port 53 for both protocols; a UDP packet is left out only when both address and
        // port match the exit, so other ports on the exit address are still captured.
        return $"outbound" +
            $" and ip" +
            $" and !loopback" +
            $" and !impostor" +
            $" and ((tcp and tcp.DstPort != 53)" +
            $" or (udp and udp.DstPort != 53" +
            $" and (ip.DstAddr != {a}.{b}.{c}.{d}" +
            $" or udp.DstPort != {exitPort})))";
    }

    /// <summary>
    /// Opens the NETWORK handle and begins processing. Single start only;
    /// after Started no duplicate/restart. States: Created → Started → ReceiveStopping → ReceiveDrained → Closed.
    /// </summary>
    public void StartReceiving(
        CapturedPacketProcessor processor,
        Func<bool> tcpSocketAuthorityReady,
        CancellationToken processorCancellation = default,
        Action? captureOpened = null)
    {
        ArgumentNullException.ThrowIfNull(processor);
        ArgumentNullException.ThrowIfNull(tcpSocketAuthorityReady);
        lock (_lifecycleLock)
        {
            // Only a fresh host may start; every later state, Faulted included, is rejected, so
            // the handle is opened at most once.
            if (_state != LifecycleState.Created)
                throw new InvalidOperationException(
                    $"Cannot start receiving in state {_state}. Duplicate or post-close Start is rejected.");

            // Callbacks and the token are stored before the loop starts, because the worker reads
            // them without the lock.
            _processor = processor;
            _tcpSocketAuthorityReady = tcpSocketAuthorityReady;
            _processorCancellation = processorCancellation;
            var handle = _native.Open(_filter, WinDivertLayer.Network, 0, 0, out var error);
            // Both 0 and -1 count as an invalid handle; _handle stays zero, so a later
            // CloseHandleAsync finds no handle and just records Closed.
            if (handle is 0 or -1)
            {
                ServiceRuntimeLog.Info(
                    $"TUNNEL_NETWORK_HOST_START_FAILED generation={_dataPlaneGeneration} stage=OPEN code={error}");
                _state = LifecycleState.Faulted;
                Poison($"NativeOpenError:{error}");
                throw new System.ComponentModel.Win32Exception(
                    error,
                    "WinDivertOpen NETWORK failed; win32=" + error + "; " +
                    WinDivertNativeResolver.DescribeRegistration());
            }

            // Stored before tuning, so if a later step in this method throws, a close call can
            // still find and close the open handle.
            _handle = handle;
            if (!_native.SetParam(handle, ParamQueueLen, QueueLenBound, out var queueLengthError))
                ServiceRuntimeLog.Warning($"TUNNEL_NETWORK_QUEUE_TUNING parameter=length code={queueLengthError}");
            if (!_native.SetParam(handle, ParamQueueTime, QueueTimeBound, out var queueTimeError))
                ServiceRuntimeLog.Warning($"TUNNEL_NETWORK_QUEUE_TUNING parameter=time code={queueTimeError}");
            if (!_native.SetParam(handle, ParamQueueSize, QueueSizeBound, out var queueSizeError))
                ServiceRuntimeLog.Warning($"TUNNEL_NETWORK_QUEUE_TUNING parameter=size code={queueSizeError}");
            // The wrapper passes the host's own token and ignores the one the dispatcher supplies,
            // so the processor sees the same cancellation with or without the dispatcher; Poison
            // is handed over as its fault callback.
            if (_outboundQueueOptions is not null)
                _dispatcher = new FairPacketDispatcher(
                    _outboundQueueOptions,
                    new CapturedPacketProcessor((packet, address, ready, _) =>
                        processor(packet, address, ready, _processorCancellation)),
                    _shouldPace,
                    Poison);
            // Runs under the lifecycle lock, after the handle is open and tuned but before the
            // state is Started and the loop exists.
            captureOpened?.Invoke();
            _sendCapable = true;
            _state = LifecycleState.Started;
            // LongRunning gives the blocking Recv loop its own thread rather than a pool thread;
            // no token is passed because the loop ends only through shutdown, forced close or
            // poison.
            _receiveTask = Task.Factory.StartNew(
                ReceiveLoopWorker,
                CancellationToken.None,
                TaskCreationOptions.LongRunning,
                TaskScheduler.Default);
        }
    }

    /// <summary>
    /// Clears send capability first in every case; returns quietly when close is already confirmed,
    /// and throws NetworkCloseUnconfirmedException when an earlier attempt was not confirmed.
    /// </summary>
    private void CloseNativeHandle(nint handle)
    {
        lock (_lifecycleLock)
        {
            _sendCapable = false;
            if (_nativeCloseConfirmed)
                return;
            if (_nativeCloseAttempted)
                throw new NetworkCloseUnconfirmedException(_dataPlaneGeneration, _nativeCloseError);
            _nativeCloseAttempted = true;
        }

        // Native Close runs outside the lock, so state readers are not blocked while it runs.
        var closed = _native.Close(handle, out var error);
        lock (_lifecycleLock)
        {
            _nativeCloseError = closed ? null : error;
            // Error code 6 is handled the same as success: the handle is cleared and the close
            // confirmed.
            if (closed || error == 6)
            {
                _handle = nint.Zero;
                _nativeCloseConfirmed = true;
                // Setting this makes the receive loop exit at its next check or failed Recv.
                _forcedClosed = true;
                return;
            }
            // Any other failure keeps the handle recorded, moves to Faulted, poisons the host and
            // throws; a later call throws again without retrying.
            _state = LifecycleState.Faulted;
        }
        Poison($"NativeCloseError:{error}");
        ServiceRuntimeLog.Error(
            $"TUNNEL_NETWORK_CLOSE_UNCONFIRMED generation={_dataPlaneGeneration} code={error} " +
            "next_action=CONFIRM_ORIGINAL_PROCESS_EXIT permission=OWNER_APPROVAL_REQUIRED");
        throw new NetworkCloseUnconfirmedException(_dataPlaneGeneration, error);
    }

    /// <summary>
    /// Each packet is processed to completion before the next Recv; the loop ends on forced close,
    /// a normal end of data after shutdown, or a failure that poisons the host.
    /// </summary>
    private void ReceiveLoopWorker()
    {
        try
        {
            while (true)
            {
                if (_forcedClosed)
                    break;
                var recvLen = 0u;
                var addr = new WinDivertAddress();
                if (!_native.Recv(_handle, _recvBuffer, (uint)_recvBuffer.Length, ref recvLen, ref addr, out var recvError))
                {
                    // A failed Recv is a normal end only when receive shutdown has begun and the
                    // code is 232, or when a forced close happened; any other failure poisons.
                    if ((_receiveStopping && recvError == 232) || _forcedClosed)
                        break; // ERROR_NO_DATA or forced close — exit normally
                    Poison($"NativeRecvError:{recvError}");
                    break;
                }
                // A length above the buffer size is logged and the packet skipped, instead of
                // slicing the buffer out of range.
                if (recvLen > (uint)_recvBuffer.Length)
                {
                    ServiceRuntimeLog.Error(
                        $"TUNNEL_PACKET_READ_RANGE_ERROR generation={_dataPlaneGeneration} length={recvLen}");
                    continue;
                }
                bool tcpSocketAuthorityReady;
                try
                {
                    // Readiness is read once per packet and passed along, so the processor sees
                    // one value per packet; a throwing callback poisons the host and stops the
                    // loop.
                    tcpSocketAuthorityReady = _tcpSocketAuthorityReady!();
                }
                catch (Exception exception)
                {
                    Poison("SocketReadinessException:" + exception.GetType().Name);
                    break;
                }

                try
                {
                    // A view over the shared receive buffer, not a copy.
                    var packet = new ReadOnlyMemory<byte>(_recvBuffer, 0, (int)recvLen);
                    var task = _dispatcher is null
                        ? _processor!(packet, addr, tcpSocketAuthorityReady, _processorCancellation)
                        : _dispatcher.EnqueueAsync(packet, addr, tcpSocketAuthorityReady);
                    // A ValueTask that is already done is read directly; otherwise it is turned
                    // into a Task and waited on, blocking this thread until processing ends.
                    if (task.IsCompletedSuccessfully)
                        task.GetAwaiter().GetResult();
                    else
                        task.AsTask().GetAwaiter().GetResult();
                }
                catch (OperationCanceledException) when (_processorCancellation.IsCancellationRequested)
                {
                }
                catch (Exception exception)
                {
                    Poison("PacketProcessorException:" + exception.GetType().Name);
                    break;
                }
            }
        }
        catch (Exception exception)
        {
            Poison("ReceiveLoopException:" + exception.GetType().Name);
        }
        finally
        {
            // The drain runs in finally so queued packets are completed however the loop ended; a
            // drain failure poisons rather than escaping the worker thread.
            if (_dispatcher is not null)
            {
                try { _dispatcher.CompleteAndDrainAsync().GetAwaiter().GetResult(); }
                catch (Exception exception) { Poison("PacketDispatcherDrainException:" + exception.GetType().Name); }
            }
        }
    }

    /// <summary>
    /// Initiates receive-only shutdown and drains the capture reader.
    /// Safe to call multiple times — subsequent calls return the same task.
    /// </summary>
    public Task StopReceivingAsync()
    {
        // The first call's task is cached, so concurrent and later callers all await the same
        // stop.
        lock (_lifecycleLock)
        {
            if (_stopTask is not null)
                return _stopTask;
            // A host that never started has nothing to stop and goes straight to ReceiveDrained,
            // so CloseHandleAsync can follow.
            if (_state == LifecycleState.Created)
            {
                _state = LifecycleState.ReceiveDrained;
                _stopTask = Task.CompletedTask;
                return _stopTask;
            }
            if (_state is LifecycleState.ReceiveDrained or LifecycleState.Closed or LifecycleState.Faulted)
            {
                _stopTask = Task.CompletedTask;
                return _stopTask;
            }
            // The flag is set before the native shutdown, so the loop reads the end-of-data
            // failure as a normal exit; the dispatcher is told to drain under the same lock.
            _state = LifecycleState.ReceiveStopping;
            _receiveStopping = true;
            _dispatcher?.BeginDrain();
            _stopTask = DoStopReceivingAsync();
            return _stopTask;
        }
    }

    /// <summary>
    /// Reads the handle and loop task under the lock, asks WinDivert to stop receiving, and waits
    /// for the loop to end.
    /// </summary>
    private async Task DoStopReceivingAsync()
    {
        nint handle;
        Task receiveTask;
        lock (_lifecycleLock)
        {
            handle = _handle;
            receiveTask = _receiveTask!;
        }
        // Receive shutdown lets queued packets drain before RECV reports no data.
        if (!_native.Shutdown(handle, WinDivertShutdownMode.Receive, out var shutdownError))
        {
            Poison($"NativeShutdownReceiveError:{shutdownError}");
            await ForcedCloseAsync().ConfigureAwait(false);
            await receiveTask.ConfigureAwait(false);
            lock (_lifecycleLock) _state = LifecycleState.Faulted;
            return;
        }
        await receiveTask.ConfigureAwait(false);
        lock (_lifecycleLock)
        {
            // Only ReceiveStopping moves on; a state set in the meantime, such as Faulted after a
            // close failure, is kept.
            if (_state == LifecycleState.ReceiveStopping)
                _state = LifecycleState.ReceiveDrained;
        }
    }

    /// <summary>
    /// Takes the send gate so no injection is inside Send when the handle closes; with no valid or
    /// already confirmed handle it only turns off sending and signals the loop to exit.
    /// </summary>
    private async Task ForcedCloseAsync()
    {
        await _sendGate.WaitAsync().ConfigureAwait(false);
        try
        {
            nint handle;
            lock (_lifecycleLock)
            {
                if (_nativeCloseConfirmed || _handle == nint.Zero || _handle == new nint(-1))
                {
                    _sendCapable = false;
                    _forcedClosed = true;
                    return;
                }
                handle = _handle;
                _sendCapable = false;
            }
            CloseNativeHandle(handle);
        }
        finally
        {
            _sendGate.Release();
        }
    }

    /// <summary>
    /// Injects a packet through the NETWORK handle under the send gate.
    /// When a submit callback is given, it decides how the native send runs.
    /// </summary>
    public ValueTask<DirectSubmissionOutcome> InjectDirectAsync(
        ReadOnlyMemory<byte> packet,
        WinDivertAddress address,
        Func<Action, DirectSubmissionOutcome>? submit,
        CancellationToken cancellationToken)
    {
        return InjectCoreAsync(packet, address, submit, cancellationToken);
    }

    private async ValueTask<DirectSubmissionOutcome> InjectCoreAsync(
        ReadOnlyMemory<byte> packet,
        WinDivertAddress address,
        Func<Action, DirectSubmissionOutcome>? submit,
        CancellationToken cancellationToken)
    {
        // Checked before taking the gate, so bad lengths fail without waiting; 65535 matches the
        // receive buffer and the largest IPv4 total length.
        if (packet.Length < 1 || packet.Length > 65535)
            throw new ArgumentOutOfRangeException(nameof(packet), "Packet length must be between 1 and 65535 bytes.");

        await _sendGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The token is checked again because it may fire while waiting on the gate; send
            // capability is read only after the gate is held, since close paths clear it while
            // holding the same gate.
            cancellationToken.ThrowIfCancellationRequested();
            if (!_sendCapable || _handle == nint.Zero || _handle == new nint(-1))
                throw new InvalidOperationException("Host is not send-capable or has been closed.");

            var len = (uint)packet.Length;
            // Reuse the backing array when it holds exactly the packet; otherwise copy.
            byte[] buffer;
            // For example, a slice at offset 0 of a larger array is passed whole with len limiting
            // the send, while a slice starting at offset 20 is copied.
            if (MemoryMarshal.TryGetArray<byte>(packet, out var seg)
                && seg.Offset == 0
                && seg.Count == packet.Length)
                buffer = seg.Array!;
            else
                buffer = packet.ToArray();
            // Without a submit callback the send runs inline; otherwise the callback receives the
            // send as an action, is invoked while the gate is held, and its outcome is returned.
            if (submit is null)
            {
                DoWinDivertSend(buffer, len, address);
                return DirectSubmissionOutcome.Submitted;
            }
            return submit(() => DoWinDivertSend(buffer, len, address));
        }
        finally
        {
            _sendGate.Release();
        }
    }

    private void DoWinDivertSend(byte[] buffer, uint len, WinDivertAddress address)
    {
        // Copied to a local because native Send takes the address by ref; a failure surfaces as
        // WinDivertSendException carrying the native code.
        var addrMut = address;
        if (!_native.Send(_handle, buffer, len, nint.Zero, ref addrMut, out var error))
        {
            throw new WinDivertSendException(error, $"WinDivertSend failed with error {error}");
        }
    }

    /// <summary>
    /// Closes the handle. Only call after StopReceivingAsync is drained,
    /// or during forced close. Acquires the send gate to prevent races.
    /// </summary>
    public Task CloseHandleAsync()
    {
        lock (_lifecycleLock)
        {
            if (_closeTask is not null)
                return _closeTask;
            // A never-started host with no handle closes at once and counts as confirmed.
            if (_state == LifecycleState.Created && _handle == nint.Zero)
            {
                _state = LifecycleState.Closed;
                _nativeCloseConfirmed = true;
                _closeTask = Task.CompletedTask;
                return _closeTask;
            }
            // Started is rejected to enforce stop-then-close; any other state proceeds, and the
            // task is cached so repeated calls share it.
            if (_state == LifecycleState.Started)
                throw new InvalidOperationException(
                    "Cannot close handle while receive loop is Started. StopReceivingAsync must be called and drained first.");
            _closeTask = DoCloseHandleAsync();
            return _closeTask;
        }
    }

    /// <summary>
    /// Waits for any stop in progress, then closes under the send gate so no injection overlaps the
    /// native Close.
    /// </summary>
    private async Task DoCloseHandleAsync()
    {
        Task? stop;
        lock (_lifecycleLock) stop = _stopTask;
        if (stop is not null)
        {
            try
            {
                await stop.ConfigureAwait(false);
            }
            catch
            {
                // The native close below proceeds regardless of how receive ended.
            }
        }
        await _sendGate.WaitAsync().ConfigureAwait(false);
        try
        {
            nint handle;
            lock (_lifecycleLock)
            {
                // No valid handle or already confirmed: only record Closed.
                if (_nativeCloseConfirmed || _handle == nint.Zero || _handle == new nint(-1))
                {
                    _state = LifecycleState.Closed;
                    _sendCapable = false;
                    _nativeCloseConfirmed = true;
                    return;
                }
                handle = _handle;
                _sendCapable = false;
            }
            // If this throws, Closed is not set, the cached close task faults, and the finally
            // still releases the gate.
            CloseNativeHandle(handle);
            lock (_lifecycleLock)
            {
                _state = LifecycleState.Closed;
            }
        }
        finally
        {
            _sendGate.Release();
        }
    }

    /// <summary>
    /// A null or whitespace reason throws. Reasons over 256 characters are cut, so a 300-character
    /// reason keeps its first 256. The check outside the lock is a fast path; the second check
    /// under the lock lets only one caller set the reason, and the callback runs after the lock is
    /// released.
    /// </summary>
    public void Poison(string reason)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        if (_isPoisoned)
            return;
        var retained = reason.Length > 256 ? reason[..256] : reason;

        // Atomic set-once under lock for poison assignment and callback dispatch.
        lock (_lifecycleLock)
        {
            if (_isPoisoned)
                return;
            _isPoisoned = true;
            _poisonReason = retained;
        }
        try { _onPoisoned?.Invoke(retained); }
        catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException)
        {
            // Poisoning must never throw across native-loop or close callbacks.
        }
    }

    /// <summary>
    /// Errors from stopping are ignored so the close still runs; errors from closing, such as an
    /// unconfirmed native close, reach the caller.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try { await StopReceivingAsync().ConfigureAwait(false); } catch { }
        await CloseHandleAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Blocks the calling thread until the async dispose completes.
    /// </summary>
    public void Dispose()
    {
        DisposeAsync().AsTask().GetAwaiter().GetResult();
    }
}
