/*
 * Opens Windows processes by id and wraps each handle in an object that reads identity, priority
 * and power-throttling state and writes priority, throttling and CPU sets. Open and OpenCpuSets
 * differ only in the access mask passed to the shared private Open. That Open yields a Gone
 * placeholder for one specific error code, throws for any other failure, and otherwise hands
 * ownership of the handle to a Process object. Callers must dispose the returned object to release
 * the handle.
 */
namespace DorroTia.Client.Service.GameOptimization;

using Microsoft.Win32.SafeHandles;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

/** Invariant: every successful open owns a non-null process handle until Dispose. */
internal sealed class Win32ResourceApi : IWindowsResourceApi {
    /// <summary>
    /// Placeholder returned when opening fails with error 87: it reports Exited with no start time,
    /// path or owner, has no priority or throttling state, refuses every write, and holds nothing
    /// to release.
    /// </summary>
    private sealed class Gone : INativeResourceProcess {
        public NativeResourceIdentity Identity() => new NativeResourceIdentity(ResourceLifetime.Exited, 0, null, null);
        public ResourcePriority? Priority() => null;
        public ExecutionQos? Qos() => null;
        public bool SetPriority(ResourcePriority value) => false;
        public bool SetQos(ExecutionQos value) => false;
        public void Dispose() { }
    }

    private sealed class Process : INativeResourceProcess {
        /// <summary>
        /// Owned by this object from construction and released only in Dispose.
        /// </summary>
        private SafeProcessHandle handle;

        public Process(SafeProcessHandle handle) {
            this.handle = handle;
        }

        public NativeResourceIdentity Identity() {
            // A zero timeout makes this a non-blocking poll. It runs first, so a process with a
            // wait result of 0 reports Exited before any other query is attempted.
            var wait = WaitForSingleObject(handle, 0);
            if (wait == 0) {
                return new NativeResourceIdentity(ResourceLifetime.Exited, 0, null, null);
            }
            // Only a wait result of 258 continues to the Alive path; any other non-zero result
            // yields Unknown.
            if (wait != 258) return new NativeResourceIdentity(ResourceLifetime.Unknown, 0, null, null);
            if (!GetProcessTimes(handle, out var created, out _, out _, out _)) {
                return IdentityReadFailure(Marshal.GetLastWin32Error());
            }
            // The capacity is passed in as the buffer length, and the call may rewrite length.
            var path = new StringBuilder(32768);
            var length = (uint)path.Capacity;
            // Because of short-circuiting, a failed name query skips OpenProcessToken, so the
            // error code read next belongs to whichever call actually failed.
            if (!QueryFullProcessImageName(handle, 0, path, ref length) ||
                !OpenProcessToken(handle, 0x0008, out var token)) {
                return IdentityReadFailure(Marshal.GetLastWin32Error());
            }
            using (token) {
                // Reads a single 4-byte uint from the token, matching the size argument of 4.
                if (!GetTokenInformation(token, 12, out var sessionValue, 4, out _)) {
                    return IdentityReadFailure(Marshal.GetLastWin32Error());
                }
                // The session value is later cast to int, so anything above int.MaxValue is
                // reported as Unknown rather than wrapping to a negative number.
                if (sessionValue > int.MaxValue) {
                    return new NativeResourceIdentity(ResourceLifetime.Unknown, 0, null, null);
                }
                using var identity = new WindowsIdentity(token.DangerousGetHandle());
                string sid = identity.User?.Value;
                // A missing user SID still reports Alive, just without an owner.
                return new NativeResourceIdentity(
                    ResourceLifetime.Alive,
                    DateTime.FromFileTimeUtc(created).Ticks,
                    path.ToString(),
                    sid != null
                        ? new OptimizationOwner(sid, (int)sessionValue)
                        : null);
            }
        }

        public ResourcePriority? Priority() {
            var value = GetPriorityClass(handle);
            // A return of 0 signals failure, and values outside ResourcePriority are dropped, so
            // the cast on the next line only ever sees defined members.
            if (value == 0 || !Enum.IsDefined((ResourcePriority)value)) return null;
            return (ResourcePriority)value;
        }

        public ExecutionQos? Qos() {
            // Version must be set before the call because the struct is passed by ref as input.
            // The size 12 is the three 4-byte fields of PowerThrottling.
            var state = new PowerThrottling { Version = 1 };
            return GetProcessInformation(handle, 4, ref state, 12)
                ? new ExecutionQos(state.Version, state.ControlMask, state.StateMask)
                : null;
        }

        public bool SetPriority(ResourcePriority value) => SetPriorityClass(handle, (uint)value);

        public bool SetQos(ExecutionQos value) {
            var state = new PowerThrottling {
                Version = value.Version,
                ControlMask = value.ControlMask,
                StateMask = value.StateMask
            };
            // All three fields are copied from the caller's ExecutionQos, so a value read by Qos
            // can be written back unchanged.
            return SetProcessInformation(handle, 4, ref state, 12);
        }

        public uint[] CpuSets() {
            return WindowsCpuSets.Read(handle);
        }

        public CpuSetPreference PerformanceCpuSets() {
            return WindowsCpuSets.PerformancePreference(handle);
        }

        public bool SetCpuSets(uint[] ids) {
            return WindowsCpuSets.Write(handle, ids);
        }

        public void Dispose() {
            handle.Dispose();
        }
    }

    /// <summary>
    /// Field order and the three uint fields give the 12-byte layout passed as the size in Qos and
    /// SetQos.
    /// </summary>
    private struct PowerThrottling {
        public uint Version;
        public uint ControlMask;
        public uint StateMask;
    }

    /// <summary>
    /// SetLastError = true on every import is what makes Marshal.GetLastWin32Error meaningful after
    /// a failed call.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(SafeProcessHandle process, uint milliseconds);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessTimes(SafeProcessHandle process, out long created, out long exited, out long kernel, out long user);
    [DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageNameW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageName(SafeProcessHandle process, uint flags, StringBuilder path, ref uint length);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(SafeProcessHandle process, uint access, out SafeAccessTokenHandle token);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(SafeAccessTokenHandle token, int informationClass, out uint value, uint size, out uint returned);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetPriorityClass(SafeProcessHandle process);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetPriorityClass(SafeProcessHandle process, uint value);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessInformation(SafeProcessHandle process, int informationClass, ref PowerThrottling value, uint size);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetProcessInformation(SafeProcessHandle process, int informationClass, ref PowerThrottling value, uint size);

    /// <summary>
    /// SYNCHRONIZE (0x00100000) lets Identity wait on the handle, 0x1000 is
    /// PROCESS_QUERY_LIMITED_INFORMATION and 0x0200, PROCESS_SET_INFORMATION, lets SetPriority and
    /// SetQos write. OpenCpuSets adds 0x2000, PROCESS_SET_LIMITED_INFORMATION, instead.
    /// </summary>
    public INativeResourceProcess Open(uint pid) => Open(pid, 0x00100000 | 0x0200 | 0x1000);
    public INativeResourceProcess OpenCpuSets(uint pid) => Open(pid, 0x00100000 | 0x2000 | 0x1000);

    private static INativeResourceProcess Open(uint pid, uint access) {
        var handle = OpenProcess(access, false, pid);
        // The error is captured before Dispose so that cleanup cannot overwrite it. Error 87
        // becomes Gone; any other code throws.
        if (handle.IsInvalid) {
            var reason = Marshal.GetLastWin32Error();
            handle.Dispose();
            if (reason == 87) return new Gone();
            throw new Win32Exception(reason);
        }
        return new Process(handle);
    }

    internal static NativeResourceIdentity IdentityReadFailure(int error) {
        // Error 5 is rethrown as an exception, while every other failure becomes an Unknown
        // identity with no time, path or owner.
        if (error == 5) throw new Win32Exception(error);
        return new NativeResourceIdentity(ResourceLifetime.Unknown, 0, null, null);
    }
}
