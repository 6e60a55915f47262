/*
 * Decides whether the server end of a connected named pipe is the expected Windows service
 * process. InspectConnection asks the OS for the pipe server's process ID. It then gets an SCM
 * snapshot of the fixed service name from an IWindowsServiceIdentitySource and compares the state,
 * type, process ID and run-as account. IsTrusted reduces the three-way result to a bool.
 * WindowsServiceIdentitySource is the default source: it opens the service control manager, opens
 * the service, reads its status and config, and closes both handles. Win32 failures surface as
 * Win32Exception, which InspectConnection maps to Unavailable.
 */
using System.ComponentModel;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DorroTia.Client.Product.Services;

/// <summary>
/// Point-in-time view of a service as the SCM reported it; when Exists is false, Query fills the
/// other fields with zero or null.
/// </summary>
public sealed record ServiceIdentitySnapshot(
    bool Exists,
    uint State,
    uint ProcessId,
    uint ServiceType,
    string? StartAccount);

/// <summary>
/// Binds SCM service identity and the connected PID into one local-system
/// condition. The PID alone is transport location state; the service name,
/// SCM state, service process class and run-as account supply authority.
/// </summary>
public sealed partial class LocalSystemServerIdentityVerifier : IServiceServerIdentityVerifier
{
    /// <summary>
    /// OpenService looks the service up by this exact name; if no service has this name, the
    /// snapshot has Exists = false and the result is Untrusted.
    /// </summary>
    public const string ServiceName = "DorroTia Client Service";
    /// <summary>
    /// SCM current-state value for a running service; any other state fails the check.
    /// </summary>
    private const uint ServiceRunning = 0x00000004;
    /// <summary>
    /// The service must run in its own process rather than a shared host, so the PID comparison
    /// points at this service's process.
    /// </summary>
    private const uint ServiceWin32OwnProcess = 0x00000010;

    /// <summary>
    /// Replaceable through the constructor; defaults to the SCM-backed
    /// WindowsServiceIdentitySource.
    /// </summary>
    private readonly IWindowsServiceIdentitySource identitySource;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(
        SafePipeHandle pipe,
        out uint serverProcessId);

    public LocalSystemServerIdentityVerifier(
        IWindowsServiceIdentitySource? identitySource = null)
    {
        this.identitySource = identitySource ?? new WindowsServiceIdentitySource();
    }

    /// <summary>
    /// Unavailable and Untrusted both give false here; callers that need to tell them apart use
    /// InspectConnection.
    /// </summary>
    public bool IsTrusted(NamedPipeClientStream pipe)
    {
        return InspectConnection(pipe) == PipeServerTrust.Trusted;
    }

    /// <summary>
    /// Trusted only when the pipe's server process is the running, own-process SCM service of that
    /// name and runs as LocalSystem. A failed PID or SCM query is Unavailable, not Untrusted.
    /// </summary>
    internal PipeServerTrust InspectConnection(NamedPipeClientStream pipe)
    {
        // Only Win32Exception is caught; other exceptions from the pipe handle or the identity
        // source propagate.
        try
        {
            if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out uint serverProcessId))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            // The SCM is queried after the PID is read, so the snapshot reflects the service at
            // check time.
            ServiceIdentitySnapshot service = identitySource.Query(ServiceName);
            // Every condition must hold. ProcessId != 0 stops a zero PID from ever counting as a
            // match. Example: running, own-process, PID 4120, LocalSystem account, and pipe server
            // PID 4120 gives Trusted; the same service with pipe server PID 5312 gives Untrusted.
            return service.Exists
                && service.State == ServiceRunning
                && service.ServiceType == ServiceWin32OwnProcess
                && service.ProcessId != 0
                && service.ProcessId == serverProcessId
                && IsLocalSystemAccount(service.StartAccount)
                    ? PipeServerTrust.Trusted
                    : PipeServerTrust.Untrusted;
        }
        catch (Win32Exception)
        {
            // Comes from the PID lookup or from any SCM call in the identity source; the error
            // code is discarded.
            return PipeServerTrust.Unavailable;
        }
    }

    /// <summary>
    /// Null or empty accounts are rejected here, so the shared protocol check only ever receives a
    /// non-empty string.
    /// </summary>
    public static bool IsLocalSystemAccount(string? startAccount)
    {
        if (string.IsNullOrEmpty(startAccount))
        {
            return false;
        }

        return DorroTia.Client.Contracts.LocalIpcProtocol
            .IsLocalSystemAccount(startAccount);
    }
}

internal sealed class WindowsServiceIdentitySource : IWindowsServiceIdentitySource
{
    private const uint ScManagerConnect = 0x00000001;
    private const uint ServiceQueryConfig = 0x00000001;
    private const uint ServiceQueryStatus = 0x00000004;
    private const int ScStatusProcessInfo = 0;
    private const int ErrorInsufficientBuffer = 122;

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenSCManager(
        string? machineName,
        string? databaseName,
        uint desiredAccess);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenService(
        IntPtr manager,
        string serviceName,
        uint desiredAccess);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(IntPtr handle);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatusEx(
        IntPtr service,
        int infoLevel,
        out ServiceStatusProcess status,
        uint bufferSize,
        out uint bytesNeeded);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryServiceConfig(
        IntPtr service,
        IntPtr config,
        int bufferSize,
        out int bytesNeeded);

    public ServiceIdentitySnapshot Query(string serviceName)
    {
        // Connect-only access to the local SCM database (null machine and database names) is
        // enough to open a service by name.
        IntPtr manager = OpenSCManager(null, null, ScManagerConnect);
        if (manager == IntPtr.Zero)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        try
        {
            // Requests only the status and config query rights that the two queries below need.
            IntPtr service = OpenService(
                manager,
                serviceName,
                ServiceQueryConfig | ServiceQueryStatus);
            if (service == IntPtr.Zero)
            {
                int error = Marshal.GetLastWin32Error();
                // This error is reported as a non-existent service instead of being thrown, so
                // InspectConnection returns Untrusted rather than Unavailable.
                if (error == 1060)
                {
                    return new ServiceIdentitySnapshot(
                        false, 0, 0, 0, null);
                }

                throw new Win32Exception(error);
            }

            // The nested try/finally blocks close the service handle and then the manager handle,
            // whether the queries succeed or throw.
            try
            {
                ServiceStatusProcess status = QueryStatus(service);
                ServiceConfig config = QueryConfig(service);
                return new ServiceIdentitySnapshot(
                    true,
                    status.CurrentState,
                    status.ProcessId,
                    config.ServiceType,
                    config.StartAccount);
            }
            finally
            {
                CloseServiceHandle(service);
            }
        }
        finally
        {
            CloseServiceHandle(manager);
        }
    }

    private static ServiceStatusProcess QueryStatus(IntPtr service)
    {
        // Level ScStatusProcessInfo fills the fixed-size ServiceStatusProcess, so the struct's own
        // size is the whole buffer and the bytes-needed output is ignored.
        if (!QueryServiceStatusEx(
                service,
                ScStatusProcessInfo,
                out ServiceStatusProcess status,
                (uint)Marshal.SizeOf<ServiceStatusProcess>(),
                out _))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        return status;
    }

    private static ServiceConfig QueryConfig(IntPtr service)
    {
        // This first call, with no buffer, only probes the size: it is expected to fail with
        // ErrorInsufficientBuffer and report the byte count. Any other error, or a non-positive
        // size, is thrown.
        QueryServiceConfig(service, IntPtr.Zero, 0, out int needed);
        int sizingError = Marshal.GetLastWin32Error();
        if (sizingError != ErrorInsufficientBuffer || needed <= 0)
        {
            throw new Win32Exception(sizingError);
        }

        // The native config's string pointers point into this same buffer, so the structure has to
        // be marshalled before the buffer is freed.
        IntPtr buffer = Marshal.AllocHGlobal(needed);
        try
        {
            if (!QueryServiceConfig(
                    service,
                    buffer,
                    needed,
                    out _))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            // PtrToStructure copies the LPWStr fields into managed strings, which remain valid
            // after the FreeHGlobal below.
            return Marshal.PtrToStructure<ServiceConfig>(buffer);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Mirrors the native service config record field by field; only ServiceType and StartAccount
    /// are read, but the earlier fields keep StartAccount at its correct offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ServiceConfig
    {
        public uint ServiceType;
        public uint StartType;
        public uint ErrorControl;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? BinaryPathName;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? LoadOrderGroup;
        public IntPtr TagId;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? Dependencies;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? StartAccount;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? DisplayName;
    }

    /// <summary>
    /// Default sequential layout matching the native status-process record that
    /// QueryServiceStatusEx fills.
    /// </summary>
    private struct ServiceStatusProcess
    {
        public uint ServiceType;
        public uint CurrentState;
        public uint ControlsAccepted;
        public uint Win32ExitCode;
        public uint ServiceSpecificExitCode;
        public uint CheckPoint;
        public uint WaitHint;
        public uint ProcessId;
        public uint ServiceFlags;
    }
}
