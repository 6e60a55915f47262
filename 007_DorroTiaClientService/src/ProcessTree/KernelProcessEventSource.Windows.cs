/*
 * Runs a uniquely named real-time ETW session on a background thread, enables the kernel-process
 * provider on it, and turns each matching event record into an EtwProcessEvent through
 * KernelProcessManifestDecoder, raising ProcessEventReceived. Start replaces the cancellation
 * source and the Initialization task, and the worker completes that task with true only after the
 * trace is opened and before ProcessTrace blocks. Any failed step, unexpected end of processing or
 * non-Windows host goes through TriggerFailClosedTermination, which marks the source degraded,
 * completes Initialization with false and raises EventsLostReceived. Stop cancels the token, whose
 * registration closes the trace and stops the session so ProcessTrace returns, then joins the
 * worker. Where both locks are held, _lifecycleLock is taken before _lock.
 */
using System.Runtime.InteropServices;

namespace DorroTia.Client.Service.ProcessTree;

/// <summary>
/// Real-time DorroTia-owned ETW session for kernel-process start/stop manifest events.
///
/// This version consumes documented Microsoft Kernel Process provider events and hands payload
/// decoding to the manifest decoder.
/// </summary>
public sealed class WindowsKernelProcessEventSource : IEtwEventSource
{
    // {22FB2CD6-0E7B-422B-A0C7-2FAD1FD0E716}
    public static readonly Guid KernelProcessProviderGuid = new("22fb2cd6-0e7b-422b-a0c7-2fad1fd0e716");

    private const uint EVENT_TRACE_REAL_TIME_MODE = 0x00000100;
    private const uint EVENT_TRACE_CONTROL_STOP = 1;
    private const uint EVENT_CONTROL_CODE_ENABLE_PROVIDER = 1;
    private const uint PROCESS_TRACE_MODE_REAL_TIME = 0x00000100;
    private const uint PROCESS_TRACE_MODE_EVENT_RECORD = 0x10000000; // Use EVENT_RECORD callbacks, not legacy EVENT_TRACE callbacks.
    /// <summary>
    /// OpenTraceW returns this all-ones value on failure; it is also the "nothing to close" marker
    /// in the cancel registration and the finally block.
    /// </summary>
    private const ulong INVALID_PROCESSTRACE_HANDLE = unchecked((ulong)-1);

    [StructLayout(LayoutKind.Sequential)]
    private struct EVENT_DESCRIPTOR
    {
        public ushort Id;
        public byte Version;
        public byte Channel;
        public byte Level;
        public byte Opcode;
        public ushort Task;
        public ulong Keyword;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct EVENT_HEADER
    {
        public ushort Size;
        public ushort HeaderType;
        public ushort Flags;
        public ushort EventProperty;
        public uint ThreadId;
        public uint ProcessId;
        public long TimeStamp;
        public Guid ProviderId;
        public EVENT_DESCRIPTOR EventDescriptor;
        public ulong ProcessorTime;
        public Guid ActivityId;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ETW_BUFFER_CONTEXT
    {
        public byte ProcessorNumber;
        public byte Alignment;
        public ushort LoggerId;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct EVENT_RECORD
    {
        public EVENT_HEADER EventHeader;
        public ETW_BUFFER_CONTEXT BufferContext;
        public ushort ExtendedDataCount;
        public ushort UserDataLength;
        public nint ExtendedData;
        public nint UserData;
        public nint UserContext;
    }

    /// <summary>
    /// Read back from native memory in the buffer callback, so the field order and padding must
    /// match the native layout; the Reserved array is allocated at exactly SizeConst bytes where
    /// the logfile is built.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct EVENT_TRACE_LOGFILEW
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string LogFileName;
        [MarshalAs(UnmanagedType.LPWStr)] public string LoggerName;
        public long CurrentTime;
        public uint BuffersRead;
        public uint ProcessTraceMode;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 368)]
        public byte[] Reserved;
        public nint BufferCallback;
        public uint BufferSize;
        public uint Filled;
        public uint EventsLost;
        private uint _pad1;
        public nint EventRecordCallback;
        public uint IsKernelTrace;
        private uint _pad2;
        public nint Context;
    }

    /// <summary>
    /// Written at the start of a 1024-byte zeroed block; StartTraceW copies the session name to
    /// LoggerNameOffset, which RunTraceSession sets to just past this struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct EVENT_TRACE_PROPERTIES
    {
        public WNODE_HEADER Wnode;
        public uint BufferSize;
        public uint MinimumBuffers;
        public uint MaximumBuffers;
        public uint MaximumFileSize;
        public uint LogFileMode;
        public uint FlushTimer;
        public uint EnableFlags;
        public int FlushThreshold;
        public uint NumberOfBuffers;
        public uint FreeBuffers;
        public uint EventsLost;
        public uint BuffersWritten;
        public uint LogBuffersLost;
        public uint RealTimeBuffersLost;
        public nint LoggerThreadId;
        public uint LogFileNameOffset;
        public uint LoggerNameOffset;
    }

    private struct WNODE_HEADER
    {
        public uint BufferSize;
        public uint ProviderId;
        public ulong HistoricalContext;
        public ulong TimeStamp;
        public Guid Guid;
        public uint ClientContext;
        public uint Flags;
    }

    /// <summary>
    /// Native code holds only function pointers made from these delegates, so RunTraceSession keeps
    /// the instances reachable with GC.KeepAlive until ProcessTrace has returned.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void EventRecordCallbackDelegate(nint eventRecord);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate uint BufferCallbackDelegate(nint logfile);

    [DllImport("advapi32.dll", EntryPoint = "StartTraceW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint StartTraceW(out ulong sessionHandle, [MarshalAs(UnmanagedType.LPWStr)] string sessionName, nint properties);

    [DllImport("advapi32.dll", EntryPoint = "ControlTraceW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint ControlTraceW(ulong sessionHandle, [MarshalAs(UnmanagedType.LPWStr)] string? sessionName, nint properties, uint controlCode);

    [DllImport("advapi32.dll", EntryPoint = "EnableTraceEx2", ExactSpelling = true)]
    private static extern uint EnableTraceEx2(ulong sessionHandle, ref Guid providerId, uint controlCode, byte level, ulong matchAnyKeyword, ulong matchAllKeyword, uint timeout, nint enableParameters);

    [DllImport("advapi32.dll", EntryPoint = "OpenTraceW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern ulong OpenTraceW(ref EVENT_TRACE_LOGFILEW logfile);

    [DllImport("advapi32.dll", EntryPoint = "ProcessTrace", ExactSpelling = true)]
    private static extern uint ProcessTrace([MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] ulong[] handleArray, uint handleCount, nint startTime, nint endTime);

    [DllImport("advapi32.dll", EntryPoint = "CloseTrace", ExactSpelling = true)]
    private static extern uint CloseTrace(ulong traceHandle);

    private readonly object _lock = new();
    private readonly object _lifecycleLock = new();
    /// <summary>
    /// Fixed at construction; when false, Start never creates a worker and fails closed at once.
    /// </summary>
    private readonly bool _startWorker;
    private static TaskCompletionSource<bool> NewInitialization() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Replaced on every Start and completed exactly once: true by CompleteInitialization, or false
    /// by Stop, a fail-closed path or the worker's exit. RunContinuationsAsynchronously keeps
    /// awaiting code from running inline while _lock is held.
    /// </summary>
    private TaskCompletionSource<bool> _initialization = NewInitialization();
    private bool _isRunning;
    private bool _isDegraded;
    private bool _disposed;
    private Thread? _workerThread;
    private CancellationTokenSource? _cts;

    public WindowsKernelProcessEventSource()
    {
        _startWorker = OperatingSystem.IsWindows();
    }

    public bool IsRunning { get { lock (_lock) return _isRunning; } }
    public bool IsDegraded { get { lock (_lock) return _isDegraded; } }
    public bool IsSupportedOnHost => OperatingSystem.IsWindows();

    public Task<bool> Initialization { get { lock (_lock) return _initialization.Task; } }

    /// <summary>
    /// Passes only if lifetime is the task of the current run, so a task captured before a
    /// Stop/Start cycle fails the ReferenceEquals check. Because of short-circuiting, commit runs
    /// only after every other check passes, and it runs under _lock so state cannot change between
    /// the checks and the commit.
    /// </summary>
    public bool ConfirmInitialized(Task<bool> lifetime, Func<bool> commit)
    {
        lock (_lock) return ReferenceEquals(lifetime, _initialization.Task) &&
            _isRunning && !_isDegraded && _cts?.IsCancellationRequested != true &&
            lifetime.IsCompletedSuccessfully && lifetime.Result && commit();
    }

    private bool CompleteInitialization(CancellationToken token)
    {
        lock (_lock)
        {
            // The token comparison stops a worker from an earlier run from completing the current
            // run's task; an already completed task (for example set false by Stop) makes the
            // worker return without entering ProcessTrace.
            if (!_isRunning || _cts is null || _cts.Token != token ||
                token.IsCancellationRequested || _initialization.Task.IsCompleted)
                return false;
            _isDegraded = false;
            _ = _initialization.TrySetResult(true);
            return true;
        }
    }

    public event Action<EtwProcessEvent>? ProcessEventReceived;
    public event Action? EventsLostReceived;

    public void Start()
    {
        lock (_lifecycleLock)
        {
            lock (_lock)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(WindowsKernelProcessEventSource));
                // Returning here makes a second Start on a running source a no-op.
                if (_isRunning) return;
            }
            // Tears down leftovers of a run that failed closed (_isRunning false but _cts or the
            // worker still set), joining the old worker before new state is created.
            Stop();

            lock (_lock)
            {
                _isRunning = true;
                _cts = new CancellationTokenSource();
                _initialization = NewInitialization();

                if (_startWorker)
                {
                    // Captured so the worker keeps its own run's token after _cts is replaced or
                    // cleared.
                    var token = _cts.Token;
                    _workerThread = new Thread(() =>
                    {
                        try { RunTraceSession(token); }
                        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException) { }
                        finally
                        {
                            // A worker exit that was not caused by cancellation is treated as
                            // failure.
                            if (!token.IsCancellationRequested) TriggerFailClosedTermination();
                            // Guarantees Initialization never stays pending after the worker
                            // exits; if it was already completed this does nothing.
                            lock (_lock) _initialization.TrySetResult(false);
                        }
                    })
                    {
                        IsBackground = true,
                        Name = "DorroTia.KernelProcessTrace"
                    };
                    _workerThread.Start();
                }
            }

            // On a non-Windows host the source is marked running and then failed closed, so
            // Initialization completes with false and IsDegraded becomes true.
            if (!_startWorker) TriggerFailClosedTermination();
        }
    }

    private void RunTraceSession(CancellationToken ct)
    {
        nint pProps = nint.Zero;
        // A fresh GUID per run keeps this session's name distinct from any other session.
        string sessionName = $"DorroTiaKernelProcessTrace-{Guid.NewGuid():N}";
        ulong sessionHandle = 0;
        ulong traceHandle = INVALID_PROCESSTRACE_HANDLE;
        EventRecordCallbackDelegate? recordDelegate = null;
        BufferCallbackDelegate? bufferDelegate = null;

        try
        {
            ct.ThrowIfCancellationRequested();
            pProps = Marshal.AllocHGlobal(1024);
            // Zeroing matters because the fields after the struct, including the session-name
            // area, must start empty.
            for (int i = 0; i < 1024; i++) Marshal.WriteByte(pProps, i, 0);

            var props = new EVENT_TRACE_PROPERTIES
            {
                Wnode = new WNODE_HEADER { BufferSize = 1024, Flags = 0x00020000 /* WNODE_FLAG_TRACED_GUID */ },
                LogFileMode = EVENT_TRACE_REAL_TIME_MODE,
                LoggerNameOffset = (uint)Marshal.SizeOf<EVENT_TRACE_PROPERTIES>()
            };
            Marshal.StructureToPtr(props, pProps, false);

            // A nonzero status is a failure; the finally block still runs the cleanup.
            if (StartTraceW(out sessionHandle, sessionName, pProps) != 0) { TriggerFailClosedTermination(); return; }

            var providerGuid = KernelProcessProviderGuid;
            if (EnableTraceEx2(sessionHandle, ref providerGuid, EVENT_CONTROL_CODE_ENABLE_PROVIDER, 0, 0, 0, 0, nint.Zero) != 0)
            {
                TriggerFailClosedTermination();
                return;
            }

            // Invoked on this worker thread from inside ProcessTrace. Records from other providers
            // or with no payload are ignored, the decoder reads named properties from the native
            // record and may return null to skip an event, and any exception, including one thrown
            // by a subscriber, is reported as lost events.
            recordDelegate = (nint pRecord) =>
            {
                if (pRecord == nint.Zero) return;
                try
                {
                    var record = Marshal.PtrToStructure<EVENT_RECORD>(pRecord);
                    if (record.EventHeader.ProviderId == KernelProcessProviderGuid &&
                        record.UserData != nint.Zero && record.UserDataLength > 0)
                    {
                        var evt = KernelProcessManifestDecoder.Decode(
                            record.EventHeader.EventDescriptor.Id,
                            name => KernelProcessManifestDecoder.ReadNativeProperty(pRecord, name));
                        if (evt is not null) ProcessEventReceived?.Invoke(evt);
                    }
                }
                catch { EventsLostReceived?.Invoke(); }
            };

            // Captured by the buffer callback so only increases are reported: a count moving 0 to
            // 3 raises one event, staying at 3 raises none, and 5 raises another.
            uint lastReportedLost = 0;
            bufferDelegate = (nint pLog) =>
            {
                if (pLog != nint.Zero)
                {
                    try
                    {
                        var l = Marshal.PtrToStructure<EVENT_TRACE_LOGFILEW>(pLog);
                        if (l.EventsLost > lastReportedLost)
                        {
                            lastReportedLost = l.EventsLost;
                            EventsLostReceived?.Invoke();
                        }
                    }
                    catch { }
                }
                // Returning 1 (TRUE) tells ProcessTrace to keep processing.
                return 1;
            };

            var logfile = new EVENT_TRACE_LOGFILEW
            {
                LoggerName = sessionName,
                ProcessTraceMode = PROCESS_TRACE_MODE_REAL_TIME | PROCESS_TRACE_MODE_EVENT_RECORD,
                Reserved = new byte[368],
                EventRecordCallback = Marshal.GetFunctionPointerForDelegate(recordDelegate),
                BufferCallback = Marshal.GetFunctionPointerForDelegate(bufferDelegate)
            };

            traceHandle = OpenTraceW(ref logfile);
            if (traceHandle != INVALID_PROCESSTRACE_HANDLE)
            {
                // On cancellation, closing the trace handle makes ProcessTrace return and stopping
                // the session ends delivery; if the token is already cancelled, Register runs this
                // at once.
                using var stopRegistration = ct.Register(() =>
                {
                    if (traceHandle != INVALID_PROCESSTRACE_HANDLE) CloseTrace(traceHandle);
                    if (sessionHandle != 0) ControlTraceW(sessionHandle, sessionName, pProps, EVENT_TRACE_CONTROL_STOP);
                });
                // Stop may have completed Initialization or cancelled the token after OpenTraceW;
                // in that case processing never starts.
                if (!CompleteInitialization(ct)) return;
                // Blocks this thread until the trace is closed or the session ends.
                ProcessTrace([traceHandle], 1, nint.Zero, nint.Zero);
                // ProcessTrace returning without cancellation means the session ended
                // unexpectedly.
                if (!ct.IsCancellationRequested) TriggerFailClosedTermination();
            }
            else TriggerFailClosedTermination();
        }
        catch
        {
            if (!ct.IsCancellationRequested) TriggerFailClosedTermination();
        }
        finally
        {
            if (traceHandle != INVALID_PROCESSTRACE_HANDLE) CloseTrace(traceHandle);
            if (sessionHandle != 0 && pProps != nint.Zero)
                ControlTraceW(sessionHandle, sessionName, pProps, EVENT_TRACE_CONTROL_STOP);
            if (pProps != nint.Zero) Marshal.FreeHGlobal(pProps);
            // Keeps both delegates alive until after ProcessTrace, since the collector does not
            // see the native function pointers.
            GC.KeepAlive(recordDelegate);
            GC.KeepAlive(bufferDelegate);
        }
    }

    public void Stop()
    {
        lock (_lifecycleLock)
        {
            CancellationTokenSource? sessionCts;
            Thread? worker;
            lock (_lock)
            {
                // Nothing to tear down, so repeated Stop calls return here.
                if (!_isRunning && _cts is null && _workerThread is null) return;
                _isRunning = false;
                // Waiters on Initialization observe false as soon as Stop begins.
                _initialization.TrySetResult(false);
                sessionCts = _cts;
                worker = _workerThread;
            }
            // Cancel and Join happen outside _lock because the worker's finally block and
            // TriggerFailClosedTermination take _lock, and a Join under it would deadlock.
            sessionCts?.Cancel();
            // A Stop called from the worker itself cannot join its own thread.
            bool onWorker = worker == Thread.CurrentThread;
            if (!onWorker) worker?.Join();
            // Disposed only after Join, once the worker no longer uses its token; a Stop from
            // the worker leaves the source undisposed since its token is still in use.
            if (!onWorker) sessionCts?.Dispose();
            lock (_lock) { _cts = null; _workerThread = null; }
        }
    }

    public void Dispose()
    {
        // Marking disposed before Stop makes any later Start throw; a second Dispose returns
        // immediately.
        lock (_lifecycleLock) { lock (_lock) { if (_disposed) return; _disposed = true; } Stop(); }
    }

    private void TriggerFailClosedTermination()
    {
        bool notify = false;
        lock (_lock)
        {
            // After the first call leaves the source not running and degraded, later calls do
            // nothing, so a run that hits several fail-closed paths notifies once until Start
            // clears the state.
            if (_isRunning || !_isDegraded)
            {
                _isRunning = false;
                _isDegraded = true;
                _initialization.TrySetResult(false);
                notify = true;
            }
        }
        // Raised outside _lock so subscribers can read IsRunning or IsDegraded without
        // deadlocking.
        if (notify) EventsLostReceived?.Invoke();
    }
}
