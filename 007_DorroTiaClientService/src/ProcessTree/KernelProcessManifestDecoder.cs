/*
 * Turns ETW kernel process start and stop records into EtwProcessEvent values. Decode takes a
 * property reader and validates every field it reads: fixed sizes, positive file times, a nonzero
 * PID, and an exit that does not precede birth. For a start event, the image name must be a
 * null-terminated UTF-16 string, split into the executable name and, when it contains a separator,
 * the full path. ReadNativeProperty supplies the reader by querying TDH through P/Invoke.
 */
using Microsoft.Win32;
using System;
using System.Buffers.Binary;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace DorroTia.Client.Service.ProcessTree;

internal static class KernelProcessManifestDecoder
{
    private const ushort StartEventId = 1;
    private const ushort StopEventId = 2;

    /// <summary>
    /// Returns null for event ids other than start and stop, and throws InvalidDataException for
    /// malformed properties.
    /// </summary>
    internal static EtwProcessEvent? Decode(
        ushort id,
        Func<string, byte[]?> read)
    {
        if (id is not (StartEventId or
            StopEventId))
            return null;
        // ProcessID must be exactly 4 bytes, read as little-endian.
        var pid = BinaryPrimitives.ReadUInt32LittleEndian(
            Required(read, "ProcessID", 4));
        var birth = ReadTime(read, "CreateTime");
        var sequence = OptionalSequence(read, "ProcessSequenceNumber");
        // The PID is checked after the common fields are read, so a missing CreateTime throws
        // first.
        if (pid == 0)
            throw new InvalidDataException("ProcessID is absent.");
        if (id == StopEventId)
        {
            var exit = ReadTime(read, "ExitTime");
            if (exit < birth)
                throw new InvalidDataException("Exit precedes process creation.");
            return EtwProcessEvent.CreateStop(pid, exit, sequence, birth);
        }
        var parent = BinaryPrimitives.ReadUInt32LittleEndian(
            Required(read, "ParentProcessID", 4));
        var parentSequence = OptionalSequence(
            read, "ParentProcessSequenceNumber");
        var image = read("ImageName")
            ?? throw new InvalidDataException("Missing ImageName.");
        // Requires an even length of 4 to 32768 bytes ending in a two-byte null terminator, which
        // leaves at least one UTF-16 character.
        if (image.Length < 4 || image.Length > 32768
            || (image.Length & 1) != 0
            || image[^1] != 0 || image[^2] != 0)
            throw new InvalidDataException("Malformed Unicode ImageName.");
        // The terminator is dropped; StrictUnicode throws on invalid byte sequences instead of
        // substituting them.
        var name = StrictUnicode.GetString(image.AsSpan(0, image.Length - 2));
        if (name.Contains('\0') || string.IsNullOrWhiteSpace(name))
            throw new InvalidDataException("Malformed ImageName.");
        // Either separator counts. Example: "C:\\Tools\\app.exe" gives the leaf "app.exe" and
        // keeps the full string as the path; "app.exe" gives slash -1, the whole name as the leaf
        // and a null path.
        var slash = Math.Max(
            name.LastIndexOf('\\'), name.LastIndexOf('/'));
        var leaf = name[(slash + 1)..];
        if (string.IsNullOrWhiteSpace(leaf))
            throw new InvalidDataException("Missing executable name.");
        return EtwProcessEvent.CreateStart(
            pid, parent, sequence, birth, leaf,
            slash >= 0 ? name : null, null, parentSequence);
    }

    /// <summary>
    /// A missing property fails too, because a null length never equals size.
    /// </summary>
    private static byte[] Required(Func<string, byte[]?> read, string name, int size)
    {
        var value = read(name);
        if (value?.Length != size)
            throw new InvalidDataException($"Invalid {name}.");
        return value;
    }

    private static DateTime ReadTime(Func<string, byte[]?> read, string name)
    {
        var raw = BinaryPrimitives.ReadInt64LittleEndian(
            Required(read, name, 8));
        // Zero or negative file times are treated as missing.
        if (raw <= 0)
            throw new InvalidDataException($"Missing {name}.");
        return DateTime.FromFileTimeUtc(raw);
    }

    /// <summary>
    /// A missing sequence number becomes 0; a present one must be exactly 8 bytes.
    /// </summary>
    private static ulong OptionalSequence(Func<string, byte[]?> read, string name)
    {
        var raw = read(name);
        if (raw is null)
            return 0;
        if (raw.Length != 8)
            throw new InvalidDataException($"Invalid {name}.");
        return BinaryPrimitives.ReadUInt64LittleEndian(raw);
    }
    /// <summary>
    /// Mirrors the TDH property descriptor; Name holds a pointer to a UTF-16 property name.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PropertyDescriptor
    {
        public ulong Name;
        public uint Index;
        public uint Reserved;
    }
    [DllImport("tdh.dll", ExactSpelling = true)]
    private static extern uint TdhGetPropertySize(
        nint record, uint contextCount, nint context, uint count,
        ref PropertyDescriptor descriptor, out uint size);
    [DllImport("tdh.dll", ExactSpelling = true)]
    private static extern uint TdhGetProperty(
        nint record, uint contextCount, nint context, uint count,
        ref PropertyDescriptor descriptor, uint size, [Out] byte[] buffer);
    /// <summary>
    /// Little-endian, no byte-order mark, and throws on invalid bytes.
    /// </summary>
    private static readonly UnicodeEncoding StrictUnicode =
        new(false, false, true);

    /// <summary>
    /// Two TDH calls: the first gets the property size, the second copies that many bytes into a
    /// managed buffer.
    /// </summary>
    internal static byte[]? ReadNativeProperty(nint record, string name)
    {
        // Unmanaged copy of the name for the descriptor, freed in finally on every path.
        var namePointer = Marshal.StringToHGlobalUni(name);
        try
        {
            var descriptor = new PropertyDescriptor
            {
                Name = (ulong)namePointer.ToInt64(),
                Index = uint.MaxValue,
            };
            uint result = TdhGetPropertySize(
                record, 0, 0, 1, ref descriptor, out var size);
            // This one status code means the property is absent and yields null; any other nonzero
            // status throws Win32Exception.
            if (result == 1168)
                return null;
            if (result != 0)
                throw new Win32Exception(unchecked((int)result));
            // Sizes outside 1 to 32768 bytes are rejected before any buffer is allocated.
            if (size == 0 || size > 32768)
                throw new InvalidDataException("ETW property size exceeds bound.");
            var bytes = new byte[checked((int)size)];
            result = TdhGetProperty(
                record, 0, 0, 1, ref descriptor, size, bytes);
            if (result != 0)
                throw new Win32Exception(unchecked((int)result));
            return bytes;
        }
        finally
        {
            Marshal.FreeHGlobal(namePointer);
        }
    }
}
