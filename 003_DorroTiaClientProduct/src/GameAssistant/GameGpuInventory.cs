/*
 * Builds a snapshot of the machine's graphics adapters. It enumerates them through a DXGI factory,
 * matches each one by LUID to a DXCore adapter and cross-checks it with kernel adapter queries
 * from gdi32. The constructor does all the work: each adapter becomes a GameGpuAdapter keyed by a
 * LUID-derived id, attached display outputs are optionally collected against that id, and any
 * check that cannot be made clears Complete. COM calls go through Method, which pulls function
 * pointers from an object's vtable by slot number. The factories and matched DXCore adapters stay
 * alive for IsCurrent until Dispose releases them.
 */
using System.Runtime.InteropServices;
using DorroTia.Client.Contracts;

namespace DorroTia.Client.Product.GameAssistant;

public sealed record GameGpuInventory(
    IReadOnlyList<GameGpuAdapter> Adapters,
    bool Complete,
    string Detail);

public sealed record GpuDisplayOutput(string DeviceName, string AdapterId);

public sealed class GameGpuAdapterInventory : IDisposable
{
    private IntPtr dxgi;
    private IntPtr dxcore;
    /// <summary>
    /// Matched DXCore adapters are kept unreleased so IsCurrent can query them later; Dispose
    /// releases and clears them.
    /// </summary>
    private readonly List<IntPtr> retainedAdapters = [];
    private readonly List<GpuDisplayOutput> outputs = [];

    public IReadOnlyList<GpuDisplayOutput> Outputs => outputs;
    /// <summary>
    /// This value reads as incomplete until the constructor finishes enumeration without throwing
    /// and replaces it.
    /// </summary>
    public GameGpuInventory Inventory { get; private set; } = new([], false,
        "GpuClassificationOrInventoryIncomplete");

    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport("dxgi.dll")] private static extern int CreateDXGIFactory1(
        ref Guid iid, out IntPtr factory);
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport("dxcore.dll")] private static extern int DXCoreCreateAdapterFactory(
        ref Guid iid, out IntPtr factory);
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport("gdi32.dll")] private static extern int D3DKMTOpenAdapterFromLuid(
        ref OpenAdapter adapter);
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport("gdi32.dll")] private static extern int D3DKMTCloseAdapter(
        ref CloseAdapter adapter);
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport("gdi32.dll")] private static extern int D3DKMTQueryAdapterInfo(
        ref QueryAdapter query);

    public GameGpuAdapterInventory(bool includeOutputs = false)
    {
        var adapters = new List<GameGpuAdapter>();
        var complete = true;
        var classificationReason = "GpuClassificationOrInventoryIncomplete";
        try
        {
            var dxgiIid = new Guid("770aae78-f26f-4dba-a829-253c83d1b387");
            var dxcoreIid = new Guid("78ee5945-c36e-4b13-a669-005dd11c0f06");
            // A failing HRESULT from either factory throws into the catch below, which releases
            // whatever was already acquired.
            Marshal.ThrowExceptionForHR(CreateDXGIFactory1(ref dxgiIid, out dxgi));
            Marshal.ThrowExceptionForHR(DXCoreCreateAdapterFactory(
                ref dxcoreIid, out dxcore));
            for (uint i = 0; ; ++i)
            {
                // The index climbs until the slot-12 call returns the one HRESULT treated as end
                // of list; any other failure throws.
                var result = Method<EnumAdapter>(dxgi, 12)(dxgi, i, out var adapter);
                if (result == unchecked((int)0x887A0002)) break;
                Marshal.ThrowExceptionForHR(result);
                try
                {
                    Marshal.ThrowExceptionForHR(Method<GetDescription>(adapter, 10)(
                        adapter, out var description));
                    var luid = description.Luid;
                    // The id gives the LUID in hex, high part first, each part padded to eight
                    // digits: High 0 and Low 0x1a2b give luid_0x00000000_0x00001a2b. High is cast
                    // to uint, so a negative value prints as its two's-complement bits.
                    var id = $"luid_0x{(uint)luid.High:x8}_0x{luid.Low:x8}";
                    // Outputs are read before the flag checks, so adapters skipped below still
                    // contribute their attached outputs.
                    if (includeOutputs) ReadOutputs(adapter, id);
                    // Adapters with flag bit 0x2 are recorded with IsHardware false and skip every
                    // DXCore and kernel check, so they never lower completeness.
                    if ((description.Flags & 0x2) != 0)
                    {
                        adapters.Add(new(id, description.Description, false, null));
                        continue;
                    }
                    var iid = new Guid("f0db4c7f-fe5a-42a2-bd62-f2a6cf6fc83e");
                    // If the LUID lookup at DXCore factory slot 4 returns a negative HRESULT, both
                    // booleans stay null and the inventory is marked incomplete.
                    if (Method<AdapterByLuid>(dxcore, 4)(dxcore, ref luid,
                        ref iid, out var core) < 0)
                    {
                        adapters.Add(new(id, description.Description, null, null));
                        complete = false;
                        continue;
                    }
                    // The adapter is retained before the further checks, so Dispose still releases
                    // it if a later call throws.
                    retainedAdapters.Add(core);
                    var hardware = ReadBoolean(core, 11);
                    var softwareRenderer = ReadBoolean(core, 12);
                    // A match is valid only if its LUID property is readable, equals the DXGI LUID
                    // in both halves, and its slot-3 call returns true. Short-circuiting stops at
                    // the first failure.
                    var coreValid = ReadLuid(core, out var coreLuid)
                        && coreLuid.Low == luid.Low && coreLuid.High == luid.High
                        && Method<CoreBoolean>(core, 3)(core);
                    // Completeness is cleared by an invalid match, a hardware value that is not
                    // true, an unreadable software-renderer value, or flag bit 0x1.
                    if (!coreValid || hardware != true || softwareRenderer is null
                        || (description.Flags & 0x1) != 0)
                        complete = false;
                    // Once this check fails, the reason stays GpuLinkedOrVirtualAdapter for the
                    // rest of the loop.
                    if (!IsSinglePhysicalHardware(luid))
                    {
                        complete = false;
                        classificationReason = "GpuLinkedOrVirtualAdapter";
                    }
                    adapters.Add(new(id, description.Description, hardware,
                        softwareRenderer));
                }
                finally
                {
                    // The DXGI adapter is released on every path, including continue and throw;
                    // only DXCore adapters are kept.
                    Marshal.Release(adapter);
                }
            }
            // At least one adapter must also have IsHardware true, so an empty list or one with
            // only flagged or unmatched adapters is incomplete.
            Inventory = new(adapters, complete && adapters.Any(e => e.IsHardware == true),
                classificationReason);
        }
        catch
        {
            // The factories and retained adapters are released before rethrowing, so a failed
            // construction keeps none of them.
            Dispose();
            throw;
        }
    }

    private void ReadOutputs(IntPtr adapter, string id)
    {
        for (var index = 0U; ; ++index)
        {
            // Outputs are enumerated through adapter slot 7, with the same delegate shape and
            // end-of-list HRESULT as the adapter loop.
            var result = Method<EnumAdapter>(adapter, 7)(
                adapter, index, out var output);
            if (result == unchecked((int)0x887A0002)) return;
            Marshal.ThrowExceptionForHR(result);
            try
            {
                Marshal.ThrowExceptionForHR(Method<GetOutputDescription>(output, 7)(
                    output, out var description));
                // Only outputs with a non-zero Attached field are recorded, each tagged with its
                // adapter's id.
                if (description.Attached != 0)
                    outputs.Add(new(description.DeviceName, id));
            }
            finally
            {
                Marshal.Release(output);
            }
        }
    }

    /// <summary>
    /// Returns false after Dispose, because dxgi is zeroed. Otherwise it needs a non-zero result
    /// from factory slot 13 and true from slot 3 on every retained adapter.
    /// </summary>
    public bool IsCurrent() => dxgi != IntPtr.Zero
        && Method<FactoryCurrent>(dxgi, 13)(dxgi) != 0
        && retainedAdapters.All(adapter => Method<CoreBoolean>(adapter, 3)(adapter));

    private static bool? ReadBoolean(IntPtr adapter, int property)
    {
        // An unknown value gives null rather than false: an unsupported property, a failed or
        // non-one-byte size, a failed read, or a byte other than 0 or 1.
        if (!Method<SupportsProperty>(adapter, 5)(adapter, property)) return null;
        if (Method<PropertySize>(adapter, 7)(adapter, property, out var size) < 0
            || (int)size != 1)
            return null;
        var memory = Marshal.AllocHGlobal(1);
        try
        {
            // The 0xff prefill means a read that succeeds without writing the byte falls into the
            // null case.
            Marshal.WriteByte(memory, 0xff);
            if (Method<GetProperty>(adapter, 6)(adapter, property, size, memory) < 0)
                return null;
            return Marshal.ReadByte(memory) switch
            {
                0 => false,
                1 => true,
                _ => null
            };
        }
        finally
        {
            Marshal.FreeHGlobal(memory);
        }
    }

    private static bool ReadLuid(IntPtr adapter, out Luid luid)
    {
        luid = default;
        // Property 0 is read only if its reported size equals Marshal.SizeOf<Luid>(), eight bytes,
        // so a partial struct is never read.
        if (!Method<SupportsProperty>(adapter, 5)(adapter, 0)
            || Method<PropertySize>(adapter, 7)(adapter, 0, out var size) < 0
            || (int)size != Marshal.SizeOf<Luid>())
            return false;
        var memory = Marshal.AllocHGlobal(Marshal.SizeOf<Luid>());
        try
        {
            if (Method<GetProperty>(adapter, 6)(adapter, 0, size, memory) < 0)
                return false;
            luid = Marshal.PtrToStructure<Luid>(memory);
            return true;
        }
        finally
        {
            Marshal.FreeHGlobal(memory);
        }
    }

    private static bool IsSinglePhysicalHardware(Luid luid)
    {
        var open = new OpenAdapter { Luid = luid };
        // A failed open returns false before the try, so the finally only closes handles that were
        // actually obtained.
        if (D3DKMTOpenAdapterFromLuid(ref open) < 0) return false;
        try
        {
            // Query type 30 must succeed and return exactly 1, then query type 15 must succeed;
            // any failure gives false.
            if (!QueryUInt(open.Handle, 30, out var physicalCount)
                || physicalCount != 1
                || !QueryUInt(open.Handle, 15, out var caps))
                return false;
            const uint hardware = 0x1;
            const uint softwareRasterization = 0x4 | 0x40 | 0x80;
            // Caps 0x1 passes. 0x41 and 0x5 fail because a software bit is set, and 0x40 alone
            // fails for lacking the hardware bit.
            return (caps & hardware) != 0
                && (caps & softwareRasterization) == 0;
        }
        finally
        {
            var close = new CloseAdapter { Handle = open.Handle };
            D3DKMTCloseAdapter(ref close);
        }
    }

    private static bool QueryUInt(uint handle, int type, out uint result)
    {
        result = 0;
        var memory = Marshal.AllocHGlobal(sizeof(uint));
        try
        {
            // The buffer is zeroed so an unwritten result reads as 0; result also stays 0 when the
            // query fails.
            Marshal.WriteInt32(memory, 0);
            var query = new QueryAdapter
            {
                Handle = handle,
                Type = type,
                Data = memory,
                Size = sizeof(uint)
            };
            if (D3DKMTQueryAdapterInfo(ref query) < 0) return false;
            // The unchecked cast keeps values with the top bit set, such as 0x80000000, as the
            // same unsigned number.
            result = unchecked((uint)Marshal.ReadInt32(memory));
            return true;
        }
        finally
        {
            Marshal.FreeHGlobal(memory);
        }
    }

    public void Dispose()
    {
        // Pointers are zeroed and the list is cleared after release, so a second call releases
        // nothing again.
        foreach (var adapter in retainedAdapters) Marshal.Release(adapter);
        retainedAdapters.Clear();
        if (dxcore != IntPtr.Zero) { Marshal.Release(dxcore); dxcore = IntPtr.Zero; }
        if (dxgi != IntPtr.Zero) { Marshal.Release(dxgi); dxgi = IntPtr.Zero; }
    }

    private static T Method<T>(IntPtr instance, int slot) where T : Delegate
    {
        // A COM object's first word points to its vtable, and slot n sits n * IntPtr.Size bytes
        // in: slot 12 is byte 96 in a 64-bit process. Each call builds a new delegate.
        var table = Marshal.ReadIntPtr(instance);
        var method = Marshal.ReadIntPtr(table, slot * IntPtr.Size);
        return Marshal.GetDelegateForFunctionPointer<T>(method);
    }

    /// <summary>
    /// Sequential layout puts the unsigned low part first, then the signed high part, eight bytes
    /// in all.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] internal struct Luid
    { internal uint Low; internal int High; }

    /// <summary>
    /// This layout receives the slot-10 description: a fixed 128-character inline name, then
    /// numeric fields, the LUID and the Flags the constructor tests.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct AdapterDescription
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] internal string Description;
        internal uint Vendor, Device, Subsystem, Revision;
        internal nuint DedicatedVideoMemory, DedicatedSystemMemory, SharedMemory;
        internal Luid Luid;
        internal uint Flags;
    }

    /// <summary>
    /// Luid is the input; Handle is filled by the open call and then passed to the query and close
    /// calls.
    /// </summary>
    internal struct OpenAdapter { internal Luid Luid; internal uint Handle; }
    internal struct CloseAdapter { internal uint Handle; }
    /// <summary>
    /// Data points to a caller-owned buffer of Size bytes that the query writes.
    /// </summary>
    internal struct QueryAdapter
    {
        internal uint Handle;
        internal int Type;
        internal nint Data;
        internal uint Size;
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int EnumAdapter(IntPtr self, uint index, out IntPtr adapter);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int GetDescription(IntPtr self, out AdapterDescription description);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int FactoryCurrent(IntPtr self);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
#pragma warning disable SYSLIB1051
    private delegate int AdapterByLuid(IntPtr self, ref Luid luid, ref Guid iid,
        out IntPtr adapter);
#pragma warning restore SYSLIB1051
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    [return: MarshalAs(UnmanagedType.I1)] private delegate bool CoreBoolean(IntPtr self);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool SupportsProperty(IntPtr self, int property);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int PropertySize(IntPtr self, int property, out nuint bytes);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int GetProperty(IntPtr self, int property, nuint bytes, IntPtr data);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct OutputDescription
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] internal string DeviceName;
        internal int Left, Top, Right, Bottom, Attached, Rotation;
        internal nint Monitor;
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int GetOutputDescription(IntPtr self, out OutputDescription description);
}
