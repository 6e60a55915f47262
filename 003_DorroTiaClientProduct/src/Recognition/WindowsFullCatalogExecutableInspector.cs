using DorroTia.Client.Product.Discovery;

namespace DorroTia.Client.Product.Recognition;

public sealed record FullExecutableInspection(bool IsWindowsGui, int? Bitness = null);

public sealed partial class WindowsFullCatalogExecutableInspector : IFullCatalogExecutableInspector
{
    public FullExecutableInspection Inspect(string path, DiscoveryBudget budget)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        // Sharing read, write and delete lets executables held open or being replaced by running
        // programs still be inspected.
        using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return ReadPortableExecutable(stream, budget);
    }

    /// <summary>
    /// Reads the DOS stub's pointer, the PE signature, the COFF header and the start of the
    /// optional header. A GUI image has subsystem 2 and is not a DLL; PE32 is 32-bit and PE32+
    /// 64-bit. Anything shorter or malformed throws PE_HEADER_INVALID.
    /// </summary>
    private static FullExecutableInspection ReadPortableExecutable(Stream stream, DiscoveryBudget budget)
    {
        var state = new Local { budget = budget, stream = stream };
        Span<byte> dos = stackalloc byte[64];
        if (!Read(dos, ref state) || dos[0] != (byte)'M' || dos[1] != (byte)'Z') throw new InvalidDataException("PE_HEADER_INVALID");
        var offset = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(dos[0x3C..]);
        if (offset < 64 || offset > stream.Length - 24) throw new InvalidDataException("PE_HEADER_INVALID");
        stream.Seek(offset, SeekOrigin.Begin);
        // Signature (4), COFF header (20), then the optional header through its subsystem field (70).
        Span<byte> header = stackalloc byte[94];
        if (!Read(header, ref state) || !header[..4].SequenceEqual("PE\0\0"u8)) throw new InvalidDataException("PE_HEADER_INVALID");
        var characteristics = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(header[22..]);
        var magic = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(header[24..]);
        int bitness = magic switch { 0x10B => 32, 0x20B => 64, _ => throw new InvalidDataException("PE_HEADER_INVALID") };
        var subsystem = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(header[(24 + 68)..]);
        return new FullExecutableInspection(subsystem == 2 && (characteristics & 0x2000) == 0, bitness);
    }

    private static bool Read(Span<byte> bytes, ref Local state)
    {
        var offset = 0;
        while (offset < bytes.Length)
        {
            state.budget.Check();
            var read = state.stream.Read(bytes[offset..]);
            state.budget.ReadBytes(read);
            // A zero-byte read means the file ended before the span filled, so callers get false
            // instead of a partial buffer.
            if (read == 0) return false;
            offset += read;
        }
        return true;
    }

    private struct Local
    {
        public DiscoveryBudget budget;
        public Stream stream;
    }
}
