/*
 * Turns a PID into identity evidence. It opens a limited-query handle and checks that the process
 * is still running, then reads its creation time, its image path, the parent PID when asked, and
 * the kernel sequence number. A nonzero sequence number gives a PSN-qualified key. Otherwise the
 * key falls back to the PID with the creation time. When the handle cannot be opened, the Win32
 * error decides the outcome and no key is produced.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace DorroTia.Client.Service.ProcessTree;

/// <summary>
/// Reads a PID's identity from Windows: birth (GetProcessTimes), image (QueryFullProcessImageName),
/// process sequence number and parent PID (NtQueryInformationProcess). Off Windows every answer is
/// AccessDeniedOrUnsupported with no key.
/// </summary>
public sealed class NativeProcessIdentityResolver : IProcessIdentityResolver
{
    /// <summary>
    /// This is the only access right requested, and every query below runs on the handle opened
    /// with it.
    /// </summary>
    private const uint ProcessQueryLimitedInformation = 0x1000;
    /// <summary>
    /// The exit code reported while a process is still running. Any other code means the handle
    /// refers to an exited process.
    /// </summary>
    private const uint StillActive = 259;
    private const int ErrorAccessDenied = 5;
    private const int ErrorInvalidParameter = 87;
    private const int ProcessBasicInformationClass = 0;
    private const int ProcessSequenceNumberClass = 92;

    /// <summary>
    /// Sequential layout matches what NtQueryInformationProcess writes for the basic-information
    /// class. Its marshalled size is passed as the buffer length, so the fields must keep this
    /// order and stay pointer-sized.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessBasicInformation
    {
        public nint ExitStatus;
        public nint PebBaseAddress;
        public nint AffinityMask;
        public nint BasePriority;
        public nint UniqueProcessId;
        /// <summary>
        /// The parent PID arrives pointer-sized and is narrowed to uint below.
        /// </summary>
        public nint InheritedFromUniqueProcessId;
    }

    public ProcessIdentityEvidence ResolveProcessIdentity(uint processId) => Resolve(processId, readParent: true);

    /// <summary>
    /// Skips only the parent query, so ParentPidHint stays null and ParentQuerySucceeded stays
    /// false. Key, birth and image are read as usual.
    /// </summary>
    public ProcessIdentityEvidence ResolveImageIdentity(uint processId) => Resolve(processId, readParent: false);

    private static ProcessIdentityEvidence Resolve(uint processId, bool readParent)
    {
        if (!OperatingSystem.IsWindows())
            return new(ProcessIdentityResolutionOutcome.AccessDeniedOrUnsupported);
        // PID 0 returns Unknown before any handle is opened.
        if (processId == 0)
            return new(ProcessIdentityResolutionOutcome.Unknown);
        using var handle = OpenProcess(ProcessQueryLimitedInformation, false, processId);
        // OpenProcess is declared with SetLastError, so the error is read right here. Invalid
        // parameter (no process holds the PID) maps to ExitedOrRaced, access denied to
        // AccessDeniedOrUnsupported, and any other code to Unknown.
        if (handle.IsInvalid)
            return new(Marshal.GetLastWin32Error() switch
            {
                ErrorInvalidParameter => ProcessIdentityResolutionOutcome.ExitedOrRaced,
                ErrorAccessDenied => ProcessIdentityResolutionOutcome.AccessDeniedOrUnsupported,
                _ => ProcessIdentityResolutionOutcome.Unknown
            });
        // A handle can outlive its process; an exited one no longer owns the PID.
        if (!GetExitCodeProcess(handle, out var exitCode) || exitCode != StillActive ||
            !GetProcessTimes(handle, out var created, out _, out _, out _))
            return new(ProcessIdentityResolutionOutcome.ExitedOrRaced);
        // FILETIME ticks become a UTC DateTime, which both key kinds carry.
        var birth = DateTime.FromFileTimeUtc(created);

        string? imagePath = null;
        // The length goes in as the buffer capacity and comes back as the characters written, so
        // the string is cut to it. A failed query is not an error; it only leaves both image
        // fields null.
        var path = new StringBuilder(32768);
        var length = (uint)path.Capacity;
        if (QueryFullProcessImageName(handle, 0, path, ref length))
            imagePath = path.ToString(0, (int)length);

        uint? parentPid = null;
        // Tells a failed query apart from a successful one that reports no parent, since both
        // leave parentPid null.
        var parentQuerySucceeded = false;
        if (readParent)
        {
            var basic = new ProcessBasicInformation();
            if (NtQueryInformationProcess(handle, ProcessBasicInformationClass, ref basic,
                    Marshal.SizeOf<ProcessBasicInformation>(), out _) == 0)
            {
                parentQuerySucceeded = true;
                // Parent PID 0 means the process has no parent.
                parentPid = basic.InheritedFromUniqueProcessId == 0 ? null : (uint)basic.InheritedFromUniqueProcessId;
            }
        }

        ulong sequence = 0;
        // A nonzero status or a zero sequence number both fall back to the creation-time key.
        var qualified = NtQueryInformationProcess(handle, ProcessSequenceNumberClass, ref sequence, sizeof(ulong), out _) == 0
            && sequence != 0;
        // For example, PID 1234 with sequence 57 gives QualifiedPsn key "1234#57" with the birth
        // attached. If the sequence query fails, it gives "1234@<ticks>" under
        // CreationTimeFallback. CandidatePsn is set only when qualified, and ImageName is the
        // file-name part of the path.
        return new(
            qualified ? ProcessIdentityResolutionOutcome.QualifiedPsn : ProcessIdentityResolutionOutcome.CreationTimeFallback,
            qualified ? ProcessInstanceKey.FromPsn(processId, sequence, birth) : ProcessInstanceKey.FromCreationTime(processId, birth),
            qualified ? sequence : null,
            birth,
            parentPid,
            parentQuerySucceeded,
            imagePath is null ? null : Path.GetFileName(imagePath),
            imagePath);
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetExitCodeProcess(SafeProcessHandle process, out uint exitCode);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessTimes(SafeProcessHandle process, out long created, out long exited, out long kernel, out long user);
    [DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageNameW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageName(SafeProcessHandle process, uint flags, StringBuilder path, ref uint length);
    /// <summary>
    /// Two overloads of one export that differ only in buffer type. They return an NTSTATUS where 0
    /// means success, and they do not set the last error.
    /// </summary>
    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(SafeProcessHandle process, int informationClass, ref ProcessBasicInformation information, int length, out int returned);
    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(SafeProcessHandle process, int informationClass, ref ulong information, int length, out int returned);
}
