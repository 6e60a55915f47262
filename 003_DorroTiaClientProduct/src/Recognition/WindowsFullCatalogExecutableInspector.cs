using DorroTia.Client.Product.Discovery;

namespace DorroTia.Client.Product.Recognition;

public sealed record FullExecutableInspection(bool IsWindowsGui, int? Bitness);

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
