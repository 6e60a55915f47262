/*
 * Identifies a pipe client in two stages. CaptureProcess pins the client process by an open handle
 * and records its user, session, process id and creation time from the process token.
 * AuthenticateAfterRead impersonates the client to read its token facts, then attaches a retained
 * pin only if those facts match the pinned process and any claimed creation time. GetIdentity runs
 * both stages in order and disposes the capture pin. All pins of one capture share a
 * reference-counted handle that closes when the last pin is disposed, and an exit watch holds its
 * own pin until it is disposed.
 */
using System.ComponentModel;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace DorroTia.Client.Service;

/// <summary>
/// Identifies the client of a pipe connection from Windows itself: the client process id the pipe
/// reports, a handle to that process (the pin, so the id cannot be reused while it is held), the
/// user and session of its process token, and the facts of the caller's own token read while
/// impersonating it. Windows only; elsewhere every call throws PlatformNotSupportedException.
/// </summary>
public sealed partial class WindowsPipeCallerIdentityProvider : IPipeCallerIdentityProvider, IPipeProcessIdentityProvider
{
    /// <summary>
    /// Limited query covers the process times and token; Synchronize is needed to wait on the
    /// handle in ReadState and WatchExit.
    /// </summary>
    private const uint ProcessQueryLimitedInformation = 0x1000, Synchronize = 0x00100000;
    private const uint TokenQuery = 0x0008;
    /// <summary>
    /// These are the Windows token information class numbers for the user SID and the session id.
    /// </summary>
    private const int TokenUser = 1, TokenSessionId = 12;
    /// <summary>
    /// Membership in this well-known SID sets IsInteractive.
    /// </summary>
    private static readonly SecurityIdentifier Interactive = new(WellKnownSidType.InteractiveSid, null);

    public PipeCallerIdentity GetIdentity(NamedPipeServerStream pipe)
    {
        // Disposing the capture is harmless because a matched identity holds its own retained pin
        // on the shared handle.
        using var pin = ((IPipeProcessIdentityProvider)this).CaptureProcess(pipe);
        var identity = ((IPipeProcessIdentityProvider)this).AuthenticateAfterRead(pipe, pin, null);
        // The returned identity keeps its own retained pin; only the capture is released here.
        return identity;
    }

    IPipeProcessPin IPipeProcessIdentityProvider.CaptureProcess(NamedPipeServerStream pipe)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        // A process id alone can be reused after the process exits, which is why a handle is
        // opened next.
        if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var processId))
            throw new Win32Exception(Marshal.GetLastPInvokeError());
        // The handle is opened before the times and token are read, so both describe the process
        // the handle pins.
        var process = OpenProcess(ProcessQueryLimitedInformation | Synchronize, false, processId);
        if (process.IsInvalid) throw new Win32Exception(Marshal.GetLastPInvokeError());
        try
        {
            // created is the FILETIME value, and together with the process id it identifies this
            // process instance.
            if (!GetProcessTimes(process, out var created, out _, out _, out _))
                throw new Win32Exception(Marshal.GetLastPInvokeError());
            if (!OpenProcessToken(process, TokenQuery, out var token))
                throw new Win32Exception(Marshal.GetLastPInvokeError());
            // The token is closed after user and session are read, while the process handle passes
            // to the shared handle.
            using (token)
            {
                var instance = new PipeProcessInstance(ReadUser(token), ReadSession(token), (int)processId, created);
                return new WindowsProcessPin(new SharedProcessHandle(process), instance);
            }
        }
        catch
        {
            // If anything fails before the pin takes ownership, the process handle is closed here.
            process.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The caller's token is read while impersonating it. A creation time claimed by the caller
    /// must match the pinned process, and the token must belong to the pinned process's user and
    /// session; otherwise the identity carries no process.
    /// </summary>
    PipeCallerIdentity IPipeProcessIdentityProvider.AuthenticateAfterRead(NamedPipeServerStream pipe,
        IPipeProcessPin pin, long? birthClaim)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        PipeCallerIdentity? token = null;
        // RunAsClient runs the lambda synchronously under the client's impersonation, so
        // GetCurrent returns the client's token.
        pipe.RunAsClient(() =>
        {
            using var identity = WindowsIdentity.GetCurrent(TokenAccessLevels.Query);
            var principal = new WindowsPrincipal(identity);
            // The final null leaves this facts-only identity without a process.
            token = new PipeCallerIdentity(identity.IsSystem, principal.IsInRole(WindowsBuiltInRole.Administrator),
                identity.Groups?.Contains(Interactive) == true, identity.User?.Value,
                ReadSession(identity.AccessToken), null);
        });
        var facts = token!;
        // A null claim skips the check; a claim that differs from the pinned creation time yields
        // the facts without a process.
        if (birthClaim is { } claimed && claimed != pin.Instance.CreationTimeFileTime) return facts;
        try
        {
            // On a match, Authenticate returns a new retained pin and leaves the caller's pin
            // untouched.
            return new PipeCallerIdentity(facts.IsLocalSystem, facts.IsAdministrator, facts.IsInteractive,
                facts.UserSid, facts.SessionId, pin.Authenticate(facts));
        }
        catch (UnauthorizedAccessException)
        {
            // A user or session mismatch degrades to the unpinned facts instead of throwing.
            return facts;
        }
    }

    private static string ReadUser(SafeAccessTokenHandle token)
    {
        var buffer = ReadTokenInformation(token, TokenUser);
        try
        {
            // TOKEN_USER starts with a SID_AND_ATTRIBUTES whose first field points at the SID.
            return new SecurityIdentifier(Marshal.ReadIntPtr(buffer)).Value;
        }
        finally
        {
            // The SID is copied into a managed string before this free, and the free runs even if
            // parsing throws.
            Marshal.FreeHGlobal(buffer);
        }
    }

    private static uint ReadSession(SafeAccessTokenHandle token)
    {
        var buffer = ReadTokenInformation(token, TokenSessionId);
        try
        {
            return (uint)Marshal.ReadInt32(buffer);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private static IntPtr ReadTokenInformation(SafeAccessTokenHandle token, int kind)
    {
        // This first call only learns the required size, so its expected failure is ignored.
        GetTokenInformation(token, kind, IntPtr.Zero, 0, out var length);
        // At least 4 bytes are allocated, so the Int32 read in ReadSession stays inside the buffer
        // even if the reported length is 0.
        var buffer = Marshal.AllocHGlobal((int)Math.Max(length, 4));
        if (!GetTokenInformation(token, kind, buffer, Math.Max(length, 4), out _))
        {
            // The error is captured before the free, and the buffer is released on failure, so
            // callers own it only on success.
            var error = Marshal.GetLastPInvokeError();
            Marshal.FreeHGlobal(buffer);
            throw new Win32Exception(error);
        }
        return buffer;
    }

    /// <summary>One open process handle shared by a pin and its retained copies; closed with the last.</summary>
    private sealed class SharedProcessHandle(SafeProcessHandle handle)
    {
        /// <summary>
        /// The count starts at 1 for the capture pin.
        /// </summary>
        private int references = 1;
        internal SafeProcessHandle Handle => handle;
        internal void AddReference()
        {
            // An increment that lands on 1 means the count had already reached 0 and the handle
            // was closed.
            if (Interlocked.Increment(ref references) <= 1) throw new ObjectDisposedException(nameof(WindowsProcessPin));
        }
        internal void Release()
        {
            // Only the release that goes from 1 to 0 disposes the handle.
            if (Interlocked.Decrement(ref references) == 0) handle.Dispose();
        }
    }

    private sealed class WindowsProcessPin(SharedProcessHandle process, PipeProcessInstance instance) : IPipeProcessPin
    {
        private const uint WaitObject0 = 0, WaitTimeout = 0x102;
        /// <summary>
        /// Exchange turns this flag from 0 to 1 once, so a pin releases its reference at most once.
        /// </summary>
        private int disposed;

        public PipeProcessInstance Instance => instance;

        public PipeProcessState ReadState()
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
            // A zero timeout polls without blocking: signaled means exited, a timeout means alive,
            // and any other result is Unknown.
            return WaitForSingleObject(process.Handle, 0) switch
            {
                WaitObject0 => PipeProcessState.Exited,
                WaitTimeout => PipeProcessState.Alive,
                _ => PipeProcessState.Unknown,
            };
        }

        public IPipeProcessPin Authenticate(PipeCallerIdentity token)
        {
            if (token.UserSid != instance.UserSid || token.SessionId != instance.SessionId)
                throw new UnauthorizedAccessException("CALLER_TOKEN_PROCESS_MISMATCH");
            return Retain();
        }

        public IPipeProcessPin Retain()
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
            process.AddReference();
            // The new pin shares the handle but has its own disposed flag, so disposing one pin
            // leaves the others usable.
            return new WindowsProcessPin(process, instance);
        }

        /// <summary>The callback runs once, on a pool thread, when the process ends.</summary>
        public IAsyncDisposable WatchExit(Action onExit)
        {
            // The watch holds its own pin, so the handle stays open while the wait is registered
            // even if the caller disposes its pin.
            var pin = Retain();
            // The wrapper does not own the raw handle; closing it stays with the shared handle.
            var exited = new ProcessWaitHandle(process.Handle);
            var registration = ThreadPool.RegisterWaitForSingleObject(exited, (_, _) => onExit(), null,
                Timeout.Infinite, executeOnlyOnce: true);
            return new ExitWatch(registration, exited, pin);
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) == 0) process.Release();
        }
    }

    private sealed class ProcessWaitHandle : WaitHandle
    {
        /// <summary>
        /// ownsHandle is false, so disposing this wait handle leaves the process handle open.
        /// </summary>
        internal ProcessWaitHandle(SafeProcessHandle process) =>
            SafeWaitHandle = new SafeWaitHandle(process.DangerousGetHandle(), ownsHandle: false);
    }

    private sealed class ExitWatch(RegisteredWaitHandle registration, WaitHandle exited, IPipeProcessPin pin) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            // Unregistering with an event waits for a callback already running to finish.
            using var unregistered = new ManualResetEvent(false);
            // When Unregister returns true, the event is awaited on a pool thread, so the caller
            // is not blocked while a running callback finishes.
            if (registration.Unregister(unregistered))
                await Task.Run(() => unregistered.WaitOne()).ConfigureAwait(false);
            // The wait handle and pin are disposed only after unregistration, so the process
            // handle cannot close under a registered wait.
            exited.Dispose();
            pin.Dispose();
        }
    }

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint processId);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    private static partial SafeProcessHandle OpenProcess(uint access, [MarshalAs(UnmanagedType.Bool)] bool inherit, uint processId);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetProcessTimes(SafeProcessHandle process, out long creation, out long exit, out long kernel, out long user);

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool OpenProcessToken(SafeProcessHandle process, uint access, out SafeAccessTokenHandle token);

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetTokenInformation(SafeAccessTokenHandle token, int kind, IntPtr buffer, uint length, out uint returned);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    private static partial uint WaitForSingleObject(SafeProcessHandle handle, uint milliseconds);
}
