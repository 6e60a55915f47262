/*
 * Subscribes to Windows suspend/resume notifications through INativePowerNotificationApi and
 * reports them to one registered handler as "SystemPowerTransitionConfirmed". A resume counts only
 * if a suspend arrived since registration or since the last confirmed resume; unpaired resumes are
 * logged and dropped. Register and Unregister change state under _gate, but Unregister makes its
 * native call outside the lock. If native unregistration fails, the source is marked
 * cleanup-incomplete, its callback delegate stays referenced from a static list, and Register is
 * refused until a retried Unregister succeeds.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace DorroTia.Client.Service;

/// <summary>
/// Register installs the handler, Unregister stops delivery, and HasCleanupIncomplete reports a
/// failed native unregistration.
/// </summary>
public interface IPowerLifecycleSource : IDisposable
{
    bool HasCleanupIncomplete { get; }
    void Register(Action<string> onPowerEvent);
    void Unregister();
}

/// <summary>
/// Encapsulates all P/Invoke calls to Windows native power notification APIs
/// for testability.
/// </summary>
public interface INativePowerNotificationApi
{
    /// <summary>
    /// Registers for suspend/resume power notifications via PowerRegisterSuspendResumeNotification.
    /// </summary>
    /// <param name="callback">The callback to receive notifications.</param>
    /// <param name="lastError">Output: the Win32 error code if registration fails.</param>
    /// <returns>A registration handle, or IntPtr.Zero on failure.</returns>
    nint RegisterSuspendResume(WindowsPowerLifecycleSource.DeviceNotifyCallbackRoutine callback, out int lastError);

    /// <summary>
    /// Unregisters a power notification registration via PowerUnregisterSuspendResumeNotification.
    /// </summary>
    /// <param name="handle">The registration handle to unregister.</param>
    /// <param name="lastError">Output: the Win32 error code if unregistration fails.</param>
    /// <returns>True if unregistration succeeded.</returns>
    bool UnregisterSuspendResume(nint handle, out int lastError);
}

#pragma warning disable CA1812
/// <summary>
/// Production implementation using powrprof.dll P/Invokes.
/// </summary>
public sealed class WindowsNativePowerNotificationApi : INativePowerNotificationApi
{
    /// <summary>
    /// Selects the callback form of the recipient, so the second argument points to subscribe
    /// parameters that hold a delegate.
    /// </summary>
    private const uint DEVICE_NOTIFY_CALLBACK = 2; // DEVICE_NOTIFY_CALLBACK

    [DllImport("powrprof.dll", SetLastError = true)]
    private static extern uint PowerRegisterSuspendResumeNotification(
        uint flags,
        nint recipient,
        out nint registrationHandle);

    [DllImport("powrprof.dll", SetLastError = true)]
    private static extern uint PowerUnregisterSuspendResumeNotification(nint registrationHandle);

    public nint RegisterSuspendResume(WindowsPowerLifecycleSource.DeviceNotifyCallbackRoutine callback, out int lastError)
    {
        // Off Windows this fails with error 50 and never calls native code.
        if (!OperatingSystem.IsWindows())
        {
            lastError = 50; // ERROR_NOT_SUPPORTED
            return nint.Zero;
        }

        var subscribeParams = new DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS
        {
            Callback = callback,
            Context = nint.Zero
        };

        // The parameters are copied into unmanaged memory for this call, and the finally block
        // frees them once it returns.
        var paramsPtr = Marshal.AllocHGlobal(Marshal.SizeOf<DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS>());

        try
        {
            // False because the block is freshly allocated and has no earlier contents to release.
            Marshal.StructureToPtr(subscribeParams, paramsPtr, false);

            var result = PowerRegisterSuspendResumeNotification(DEVICE_NOTIFY_CALLBACK, paramsPtr, out var registrationHandle);
            // The return value itself is the error code, and 0 means success.
            lastError = (int)result;

            if (result != 0)
            {
                return nint.Zero;
            }

            return registrationHandle;
        }
        finally
        {
            Marshal.FreeHGlobal(paramsPtr);
        }
    }

    public bool UnregisterSuspendResume(nint handle, out int lastError)
    {
        if (!OperatingSystem.IsWindows())
        {
            lastError = 50;
            return false;
        }

        // A zero handle means there is nothing to release, so it reports success with error 0.
        if (handle == nint.Zero)
        {
            lastError = 0;
            return true;
        }

        var result = PowerUnregisterSuspendResumeNotification(handle);
        lastError = (int)result;
        return result == 0;
    }

    /// <summary>
    /// DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS structure for PowerRegisterSuspendResumeNotification.
    /// </summary>
    private struct DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS
    {
        public WindowsPowerLifecycleSource.DeviceNotifyCallbackRoutine Callback;
        public nint Context;
    }
}
#pragma warning restore CA1812

/// <summary>
/// Provides Windows power lifecycle notification support via PowerRegisterSuspendResumeNotification.
/// </summary>
public sealed class WindowsPowerLifecycleSource : IPowerLifecycleSource
{
    /// <summary>
    /// Callback delegate signature for PowerRegisterSuspendResumeNotification.
    /// Returns ERROR_SUCCESS (0) to acknowledge the notification.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate uint DeviceNotifyCallbackRoutine(nint context, uint type, nint setting);

    // Power broadcast event types
    public const uint PBT_APMSUSPEND = 0x4;
    /// <summary>
    /// Either resume type is treated as the resume half of a suspend/resume pair.
    /// </summary>
    public const uint PBT_APMRESUMESUSPEND = 0x7;
    public const uint PBT_APMRESUMEAUTOMATIC = 0x12;

    private readonly INativePowerNotificationApi _nativeApi;
    /// <summary>
    /// Cleared by Unregister before its native call, so an event delivered during unregistration
    /// invokes nothing.
    /// </summary>
    private System.Action<string>? _handler;
    private readonly object _gate = new();
    private bool _isRegistered;
    private nint _registrationHandle = nint.Zero;
    /// <summary>
    /// Held here so the delegate passed to native code stays referenced while registered.
    /// </summary>
    private WindowsPowerLifecycleSource.DeviceNotifyCallbackRoutine? _nativeCallback;
    private bool _cleanupIncomplete;
    /// <summary>
    /// Set by a suspend and consumed by the first matching resume. Register and Unregister both
    /// reset it.
    /// </summary>
    private bool _suspendPrecursorPending;
    private static readonly object s_rootGate = new();
    /// <summary>
    /// Holds delegates whose native unregistration failed, so they stay referenced until a later
    /// Unregister of the same source succeeds.
    /// </summary>
    private static readonly List<DeviceNotifyCallbackRoutine> s_rootedFailedCallbacks = [];
    /// <summary>
    /// Counts confirmed transitions across all instances in the process.
    /// </summary>
    private static long confirmedTransitions;

    internal static int RootedFailedCallbacksCount
    {
        get
        {
            lock (s_rootGate)
            {
                return s_rootedFailedCallbacks.Count;
            }
        }
    }

    internal static long ConfirmedTransitions => Interlocked.Read(ref confirmedTransitions);

    public bool HasCleanupIncomplete
    {
        get
        {
            lock (_gate)
            {
                return _cleanupIncomplete;
            }
        }
    }

    /// <summary>
    /// Creates a new power lifecycle source using the default native API.
    /// </summary>
    public WindowsPowerLifecycleSource(INativePowerNotificationApi? nativeApi = null)
    {
        // With no argument, the powrprof implementation is used.
        _nativeApi = nativeApi ?? new WindowsNativePowerNotificationApi();
    }

    public void Register(Action<string> onPowerEvent)
    {
        ArgumentNullException.ThrowIfNull(onPowerEvent);

        lock (_gate)
        {
            // After a failed unregistration, Unregister must succeed on a retry before Register
            // works again.
            if (_cleanupIncomplete)
            {
                throw new InvalidOperationException(
                    "Cannot register power notification source while previous cleanup is incomplete.");
            }

            // A second Register while registered does nothing and keeps the first handler.
            if (_isRegistered)
            {
                return;
            }

            _handler = onPowerEvent;
            _suspendPrecursorPending = false;

            // Store the native callback so it stays alive until unregistration
            _nativeCallback = OnNativePowerNotification;

            var registrationHandle = _nativeApi.RegisterSuspendResume(
                _nativeCallback,
                out var lastError);

            // A zero handle is an error only on Windows. Elsewhere the source counts as registered
            // with no native subscription.
            if (registrationHandle == nint.Zero && OperatingSystem.IsWindows())
            {
                _handler = null;
                _nativeCallback = null;
                ServiceRuntimeLog.Error($"[POWER_LIFECYCLE] Native PowerRegisterSuspendResumeNotification failed: {lastError}");
                throw new Win32Exception(lastError, $"Failed to register Windows power notification: error {lastError}");
            }

            _registrationHandle = registrationHandle;
            _isRegistered = true;
            ServiceRuntimeLog.Info("[POWER_LIFECYCLE] Windows power notification source registered.");
        }
    }

    public void Unregister()
    {
        nint registrationHandle;
        DeviceNotifyCallbackRoutine? callback;

        lock (_gate)
        {
            // A source left cleanup-incomplete gets past this check, so calling Unregister again
            // retries the native call.
            if (!_isRegistered && !_cleanupIncomplete)
            {
                return;
            }

            // The state is captured under the lock and the native call is made outside it, so
            // callbacks that take _gate are not held up by this call.
            registrationHandle = _registrationHandle;
            callback = _nativeCallback;
            _handler = null;
            _suspendPrecursorPending = false;
        }

        var unregistered = true;
        var lastError = 0;

        // A zero handle, such as from a registration off Windows, skips the native call and counts
        // as success.
        if (registrationHandle != nint.Zero)
        {
            unregistered = _nativeApi.UnregisterSuspendResume(registrationHandle, out lastError);
        }

        lock (_gate)
        {
            if (!unregistered)
            {
                // _isRegistered stays true so a retry still reaches the native call and Register
                // keeps refusing.
                _cleanupIncomplete = true;
                _isRegistered = true;

                if (callback is not null)
                {
                    lock (s_rootGate)
                    {
                        // The Contains check keeps repeated failures from adding the same delegate
                        // twice.
                        if (!s_rootedFailedCallbacks.Contains(callback))
                        {
                            s_rootedFailedCallbacks.Add(callback);
                        }
                    }
                }

                ServiceRuntimeLog.Error($"[POWER_LIFECYCLE] Native PowerUnregisterSuspendResumeNotification failed: {lastError}");
                throw new Win32Exception(lastError, $"Failed to unregister Windows power notification: error {lastError}");
            }

            if (callback is not null)
            {
                lock (s_rootGate)
                {
                    // A successful retry releases the delegate that an earlier failure had rooted.
                    s_rootedFailedCallbacks.Remove(callback);
                }
            }

            _registrationHandle = nint.Zero;
            _nativeCallback = null;
            _isRegistered = false;
            _suspendPrecursorPending = false;
            _cleanupIncomplete = false;
            ServiceRuntimeLog.Info("[POWER_LIFECYCLE] Windows power notification source unregistered.");
        }
    }

    /// <summary>
    /// Native callback invoked by Windows when a power event occurs.
    /// Maps power event types to internal recovery event types.
    /// </summary>
    private uint OnNativePowerNotification(nint context, uint type, nint setting)
    {
        Action<string>? handler;

        lock (_gate)
        {
            // Events are dropped while unregistered or after a failed cleanup.
            if (!_isRegistered || _cleanupIncomplete)
            {
                return 0;
            }

            // The handler is copied under the lock and invoked outside it, so handler code never
            // runs while holding _gate.
            handler = _handler;
        }

            ServiceRuntimeLog.Info($"[POWER_LIFECYCLE] Native power event received (type=0x{type:X4})");

        if (type == PBT_APMSUSPEND)
        {
            lock (_gate)
            {
                // Checked again because Unregister may have run between the two locked sections.
                if (_isRegistered && !_cleanupIncomplete)
                {
                    _suspendPrecursorPending = true;
                }
            }

            ServiceRuntimeLog.Info("[POWER_LIFECYCLE] Suspend precursor received; awaiting matching resume notification.");
        }
        else if (type == PBT_APMRESUMEAUTOMATIC || type == PBT_APMRESUMESUSPEND)
        {
            bool authoritative;

            lock (_gate)
            {
                // For example, a suspend followed by PBT_APMRESUMEAUTOMATIC is confirmed and
                // clears the flag. A PBT_APMRESUMESUSPEND that arrives next finds the flag false
                // and is ignored, so one suspend yields at most one confirmation.
                authoritative = _isRegistered && !_cleanupIncomplete && _suspendPrecursorPending;
                if (authoritative)
                {
                    _suspendPrecursorPending = false;
                }
            }

            if (authoritative)
            {
                ServiceRuntimeLog.Info($"[POWER_LIFECYCLE] Matching resume event confirmed a system power transition (type=0x{type:X4})");
                Interlocked.Increment(ref confirmedTransitions);
                handler?.Invoke("SystemPowerTransitionConfirmed");
            }
            else
            {
                ServiceRuntimeLog.Info($"[POWER_LIFECYCLE] Unpaired resume event ignored as non-authoritative (type=0x{type:X4})");
            }
        }

        // Returns 0 to acknowledge every notification, whatever its type.
        return 0;
    }

    /// <summary>
    /// Unregister errors are logged, not thrown. After a failure the source stays
    /// cleanup-incomplete and its callback stays rooted.
    /// </summary>
    public void Dispose()
    {
        try
        {
            Unregister();
        }
        catch (Exception ex)
        {
            ServiceRuntimeLog.Error("[POWER_LIFECYCLE] Unregister threw during Dispose: " + ex.Message);
        }
    }
}
