/*
 * Reads the host's IPv4 TCP and UDP connection tables with their owning processes from iphlpapi
 * and turns the raw rows into managed records. Each read goes through IphlpTableBuffer.Fill, which
 * calls the supplied native function, enlarges the native buffer while the table does not fit, and
 * returns a managed copy of the bytes. The TCP and UDP readers then walk that copy in fixed
 * 160-byte rows after an 8-byte header whose first int is the row count. A Reader keeps its buffer
 * between reads, so later reads start at the size the table last needed.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using DorroTia.Client.Service.Traffic;

namespace DorroTia.Client.Service.Runtime;

/// <summary>
/// The host IPv4 TCP table with owners (iphlpapi GetExtendedTcpTable, TCP_TABLE_OWNER_MODULE_ALL):
/// each connection's tuple, owning process and creation file time.
/// </summary>
internal static class WindowsTcpConnectionSnapshot
{
    /// <summary>CreatedFileTime counts 100 ns since 1601 UTC, as FILETIME does.</summary>
    internal readonly record struct Owner(OriginalPacketTuple Tuple, uint ProcessId, ulong CreatedFileTime);

    /// <summary>
    /// One read of the table. ExactOwners holds the rows with an owning process, OwnerTuples their
    /// tuples, ActiveTuples every listed tuple, and Epochs each owned tuple with its creation time.
    /// </summary>
    internal sealed record Snapshot(
        IReadOnlySet<Owner> ExactOwners,
        IReadOnlySet<OriginalPacketTuple> OwnerTuples,
        IReadOnlySet<OriginalPacketTuple> ActiveTuples,
        IReadOnlySet<(OriginalPacketTuple Tuple, ulong Epoch)> Epochs)
    {
        /// <summary>
        /// A row whose process id is 0 stays in ActiveTuples but is left out of the three owner
        /// sets. For rows (A, 0) and (B, 7), ActiveTuples is {A, B} while OwnerTuples is {B}.
        /// </summary>
        internal static Snapshot From(IReadOnlyList<(OriginalPacketTuple Tuple, uint ProcessId, ulong Created)> rows)
        {
            var owners = rows.Where(row => row.ProcessId != 0).Select(row => new Owner(row.Tuple, row.ProcessId, row.Created)).ToArray();
            return new(owners.ToHashSet(), owners.Select(owner => owner.Tuple).ToHashSet(), rows.Select(row => row.Tuple).ToHashSet(),
                owners.Select(owner => (owner.Tuple, owner.CreatedFileTime)).ToHashSet());
        }
    }

    /// <summary>Null when the table cannot be read.</summary>
    internal static IReadOnlyList<Owner>? ReadOwners()
    {
        // The Reader is disposed here, so its native buffer is freed after this single read.
        using var reader = new Reader();
        return reader.Read()?.ExactOwners.ToArray();
    }

    /// <summary>Reads the table repeatedly into one growing buffer.</summary>
    internal sealed class Reader : IDisposable
    {
        private const int RowBytes = 160, TableHeaderBytes = 8;
        private readonly IphlpTableBuffer _buffer = new();

        internal Snapshot? Read()
        {
            // The sort flag is false, so rows come back in the order the system returns them.
            var table = _buffer.Fill((nint buffer, ref int size) =>
                IphlpApi.GetExtendedTcpTable(buffer, ref size, false, IphlpApi.AfInet, IphlpApi.TcpTableOwnerModuleAll, 0));
            if (table is null) return null;
            // The header's first four bytes hold the row count, and the loop trusts that count to
            // stay within the copied table.
            var count = BinaryPrimitives.ReadInt32LittleEndian(table);
            var rows = new List<(OriginalPacketTuple, uint, ulong)>(count);
            for (var i = 0; i < count; i++)
            {
                // Addresses and ports are read big-endian, which is network order, and the process
                // id and creation time are read little-endian. Only the first two bytes of each
                // four-byte port field are read.
                var row = table.AsSpan(TableHeaderBytes + i * RowBytes, RowBytes);
                rows.Add((new OriginalPacketTuple(TransportProtocol.Tcp,
                    BinaryPrimitives.ReadUInt32BigEndian(row[4..]), BinaryPrimitives.ReadUInt16BigEndian(row[8..]),
                    BinaryPrimitives.ReadUInt32BigEndian(row[12..]), BinaryPrimitives.ReadUInt16BigEndian(row[16..])),
                    BinaryPrimitives.ReadUInt32LittleEndian(row[20..]), BinaryPrimitives.ReadUInt64LittleEndian(row[24..])));
            }
            return Snapshot.From(rows);
        }

        public void Dispose() => _buffer.Dispose();
    }
}

/// <summary>The host IPv4 UDP table with owners (GetExtendedUdpTable, UDP_TABLE_OWNER_MODULE).</summary>
internal static class WindowsUdpBindingSnapshot
{
    internal readonly record struct Owner(uint ProcessId, ulong CreatedFileTime, ushort LocalPort, uint LocalAddressNbo);

    internal static IReadOnlyList<Owner>? ReadOwners()
    {
        const int rowBytes = 160, headerBytes = 8;
        using var buffer = new IphlpTableBuffer();
        var table = buffer.Fill((nint memory, ref int size) =>
            IphlpApi.GetExtendedUdpTable(memory, ref size, false, IphlpApi.AfInet, IphlpApi.UdpTableOwnerModule, 0));
        if (table is null) return null;
        var owners = new Owner[BinaryPrimitives.ReadInt32LittleEndian(table)];
        for (var i = 0; i < owners.Length; i++)
        {
            var row = table.AsSpan(headerBytes + i * rowBytes, rowBytes);
            // In these rows the local address is at offset 0, the port at 4, the process id at 8
            // and the creation time at 16. The address and port keep network byte order.
            owners[i] = new(BinaryPrimitives.ReadUInt32LittleEndian(row[8..]), BinaryPrimitives.ReadUInt64LittleEndian(row[16..]),
                BinaryPrimitives.ReadUInt16BigEndian(row[4..]), BinaryPrimitives.ReadUInt32BigEndian(row));
        }
        return owners;
    }
}

internal delegate uint IphlpTableCall(nint buffer, ref int size);

/// <summary>Native memory for an iphlpapi owner table, grown until the table fits.</summary>
internal sealed class IphlpTableBuffer : IDisposable
{
    private nint _memory;
    private int _size;

    /// <summary>A copy of the table, or null when the call fails (or off Windows).</summary>
    internal byte[]? Fill(IphlpTableCall call)
    {
        if (!OperatingSystem.IsWindows()) return null;
        // A table that keeps growing between calls can still fail to fit, so the loop stops after
        // eight attempts and returns null.
        for (var attempt = 0; attempt < 8; attempt++)
        {
            var size = _size;
            var error = call(_memory, ref size);
            // The call sets size to the bytes actually written, so only that many bytes are
            // copied.
            if (error == 0) return Copy(size);
            if (error != IphlpApi.ErrorInsufficientBuffer) return null;
            // The call reports the size it needs, and the buffer gets a quarter more plus 1024
            // bytes for rows that appear meanwhile. For example, a needed 10000 gives 10000 + 2500
            // + 1024 = 13524.
            Grow(size + size / 4 + 1024);
        }
        return null;
    }

    private byte[] Copy(int size)
    {
        var table = new byte[size];
        Marshal.Copy(_memory, table, 0, size);
        return table;
    }

    private void Grow(int size)
    {
        // The old contents are not kept, because every attempt fills the buffer again from the
        // start.
        if (_memory != 0) Marshal.FreeHGlobal(_memory);
        _memory = Marshal.AllocHGlobal(size);
        _size = size;
    }

    /// <summary>
    /// Zeroing the handle and size makes a second Dispose harmless, and a later Fill starts again
    /// with no buffer.
    /// </summary>
    public void Dispose()
    {
        if (_memory != 0) Marshal.FreeHGlobal(_memory);
        _memory = 0;
        _size = 0;
    }
}

internal static class IphlpApi
{
    internal const int AfInet = 2, TcpTableOwnerModuleAll = 8, UdpTableOwnerModule = 2;
    internal const uint ErrorInsufficientBuffer = 122;

    [DllImport("iphlpapi.dll")]
    internal static extern uint GetExtendedTcpTable(nint table, ref int size, [MarshalAs(UnmanagedType.Bool)] bool order, int family, int tableClass, uint reserved);
    [DllImport("iphlpapi.dll")]
    internal static extern uint GetExtendedUdpTable(nint table, ref int size, [MarshalAs(UnmanagedType.Bool)] bool order, int family, int tableClass, uint reserved);
}
