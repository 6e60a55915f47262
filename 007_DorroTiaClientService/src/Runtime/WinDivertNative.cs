/*
 * Describes WinDivert's per-packet address record, the native calls the service makes, and a
 * diagnostic that reports whether the library and driver files are present and loadable in the
 * service's base directory. The address struct puts the NETWORK-layer interface indices and the
 * FLOW/SOCKET endpoint data at the same offset, so which view means anything depends on the layer
 * the handle was opened on. Its read-only properties decode the packed layer, event and flag word.
 */
using System.Runtime.InteropServices;

namespace DorroTia.Client.Service.Runtime;

/// <summary>
/// The WinDivert 2.x <c>WINDIVERT_ADDRESS</c> (80 bytes): timestamp, the layer/event/flag bit
/// field, and the layer union (interface indices for NETWORK, the endpoint for FLOW and SOCKET).
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 80)]
internal struct WinDivertAddress
{
    /// <summary>
    /// Each flag is one bit of LayerEventFlags: 0x20000 is bit 17, 0x40000 is bit 18 and 0x100000
    /// is bit 20.
    /// </summary>
    internal const ulong OutboundFlag = 0x20000, LoopbackFlag = 0x40000, IPv6Flag = 0x100000;

    [FieldOffset(0)] internal long Timestamp;
    /// <summary>Layer (bits 0-7), event (8-15), then Sniffed, Outbound, Loopback, Impostor, IPv6 and the checksum flags.</summary>
    [FieldOffset(8)] internal ulong LayerEventFlags;
    [FieldOffset(16)] internal uint IfIdx;
    [FieldOffset(20)] internal uint SubIfIdx;
    /// <summary>
    /// Endpoint starts at the same offset 16 as IfIdx and SubIfIdx, so writing one view overwrites
    /// the other.
    /// </summary>
    [FieldOffset(16)] internal WinDivertEndpointData Endpoint;

    /// <summary>
    /// Shifting by 8 and masking with 0xFF takes bits 8-15; for LayerEventFlags 0x20102 the event
    /// is 1, the layer is 2 and Outbound is true.
    /// </summary>
    internal readonly WinDivertEvent DivertEvent => (WinDivertEvent)((LayerEventFlags >> 8) & 0xFF);
    internal readonly bool Outbound => (LayerEventFlags & OutboundFlag) != 0;
    internal readonly bool Loopback => (LayerEventFlags & LoopbackFlag) != 0;
    internal readonly bool IsIPv6 => (LayerEventFlags & IPv6Flag) != 0;
    /// <summary>
    /// The Flow_ accessors read the endpoint view, so they only mean something for addresses from a
    /// FLOW or SOCKET handle.
    /// </summary>
    internal readonly ulong Flow_EndpointId => Endpoint.Endpoint;
    internal readonly uint Flow_ProcessId => Endpoint.Process;
    internal readonly byte Flow_Protocol => Endpoint.Protocol;
    /// <summary>An IPv4 address as WinDivert gives it: host order, first octet highest.</summary>
    internal readonly uint Flow_LocalAddr0 => Endpoint.Local0;
    internal readonly ushort Flow_LocalPort => Endpoint.LocalPort;
    internal readonly uint Flow_RemoteAddr0 => Endpoint.Remote0;
    internal readonly ushort Flow_RemotePort => Endpoint.RemotePort;
}

/// <summary><c>WINDIVERT_PARAM</c> numbers.</summary>
internal enum WinDivertParam : uint { QueueLength = 0, QueueTime = 1, QueueSize = 2 }

/// <summary>The WinDivert.dll calls the service makes (WinDivert 2.x, beside the service exe).</summary>
internal static class WinDivertNative
{
    /// <summary>
    /// DescribeRegistration joins this same name to the base directory, so the diagnostic checks
    /// the file these imports name.
    /// </summary>
    internal const string Library = "WinDivert.dll";

    /// <summary>
    /// SetLastError lets callers read the failure code with Marshal.GetLastPInvokeError after a
    /// failed open.
    /// </summary>
    [DllImport(Library, CharSet = CharSet.Ansi, SetLastError = true)]
    internal static extern nint WinDivertOpen(string filter, WinDivertLayer layer, short priority, ulong flags);
    /// <summary>
    /// readLen receives the number of bytes written into packet, and address is filled for that
    /// packet.
    /// </summary>
    [DllImport(Library, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool WinDivertRecv(nint handle, byte[] packet, uint packetLen, ref uint readLen, ref WinDivertAddress address);
    [DllImport(Library, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool WinDivertSend(nint handle, byte[] packet, uint packetLen, nint sendLen, ref WinDivertAddress address);
    /// <summary>
    /// param is a raw uint, so callers cast WinDivertParam values.
    /// </summary>
    [DllImport(Library, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool WinDivertSetParam(nint handle, uint param, ulong value);
    [DllImport(Library, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool WinDivertShutdown(nint handle, WinDivertShutdownMode how);
    [DllImport(Library, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool WinDivertClose(nint handle);
    /// <summary>
    /// Checksums are recomputed in place inside packet.
    /// </summary>
    [DllImport(Library, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool WinDivertHelperCalcChecksums(byte[] packet, uint packetLen, ref WinDivertAddress address, ulong flags);
}

/// <summary>Says where WinDivert is expected and whether it loads, for open-failure diagnostics.</summary>
internal static class WinDivertNativeResolver
{
    /// <summary>
    /// This overload uses the real base directory and loader; the other takes both as arguments, so
    /// any directory and load function can be passed in.
    /// </summary>
    internal static string DescribeRegistration() =>
        DescribeRegistration(AppContext.BaseDirectory, NativeLibrary.TryLoad);

    internal static string DescribeRegistration(string directory, WinDivertTryLoad tryLoad)
    {
        var library = Path.Combine(directory, WinDivertNative.Library);
        // The driver name follows the process bitness, so a 64-bit process looks for
        // WinDivert64.sys; the driver is only checked for presence and is never loaded.
        var driver = Path.Combine(directory, Environment.Is64BitProcess ? "WinDivert64.sys" : "WinDivert32.sys");
        string load;
        try
        {
            // A missing file skips the load attempt, and a successful probe frees its own handle
            // at once; a loader that throws becomes "load failed: " plus the exception type name
            // instead of propagating.
            if (!File.Exists(library)) load = "missing";
            else if (tryLoad(library, out var handle)) { load = "loads"; NativeLibrary.Free(handle); }
            else load = "does not load";
        }
        catch (Exception ex) { load = "load failed: " + ex.GetType().Name; }
        // Example result: windivert_dll=D:\svc\WinDivert.dll (loads);
        // windivert_sys=D:\svc\WinDivert64.sys (missing).
        return $"windivert_dll={library} ({load}); windivert_sys={driver} ({(File.Exists(driver) ? "present" : "missing")})";
    }
}
