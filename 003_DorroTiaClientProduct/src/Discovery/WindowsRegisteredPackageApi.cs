/*
 * Wraps the Windows package APIs that list a family's current-user full names, derive a family
 * name from a full name, and find a package's effective install path. Every call follows the same
 * two-call pattern: a sizing call that must return 122 (ERROR_INSUFFICIENT_BUFFER), an allocation
 * validated by BufferSize, then a filling call. Native error 5 becomes
 * UnauthorizedAccessException, and every other failure becomes IOException. Each public method
 * first checks the budget and requires Windows 10 or later.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace DorroTia.Client.Product.Discovery;

/// <summary>Native shell for documented registered filtering and full-name parsing APIs.</summary>
public sealed class WindowsRegisteredPackageApi : IWindowsRegisteredPackageApi
{
    private const int InsufficientBuffer = 122, PackagePathTypeEffective = 2;
    private const uint PackageFilterHead = 0x10, PackageInformationFull = 0x100;

    [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int FindPackagesByPackageFamily(
        string packageFamilyName, uint filters, ref uint count, nint packageFullNames,
        ref uint bufferLength, nint buffer, nint packageProperties);

    [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int PackageFamilyNameFromFullName(string packageFullName, ref uint familyLength, StringBuilder? familyName);

    [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int PackageIdFromFullName(string packageFullName, uint flags, ref uint bufferLength, nint buffer);

    [DllImport("kernelbase.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int GetPackagePathByFullName2(
        string packageFullName, int pathType, ref uint pathLength, StringBuilder? path);

    public bool IsSupported => OperatingSystem.IsWindowsVersionAtLeast(10);

    /// <summary>
    /// The probe returns the package count and the total characters of all names. Two unmanaged
    /// buffers are then filled: one holds a pointer per package and the other holds the
    /// NUL-terminated names those pointers reference.
    /// </summary>
    public IReadOnlyList<string> FindCurrentUserPackageFullNames(string packageFamilyName, DiscoveryBudget budget)
    {
        Check(budget);
        uint count = 0, length = 0;
        var probe = FindPackagesByPackageFamily(packageFamilyName, PackageFilterHead, ref count, 0, ref length, 0, 0);
        // A successful probe reporting zero packages is the only empty result; a successful probe
        // with packages falls into SizeResult and fails.
        if (probe == 0 && count == 0) return [];
        SizeResult(probe);
        // The allocated capacities are kept so the second call's updated count and length can be
        // compared against them.
        var capacity = BufferSize(count);
        var chars = BufferSize(length);
        IntPtr pointers = 0, text = 0;
        try
        {
            pointers = Marshal.AllocHGlobal(BufferSize(count, IntPtr.Size));
            text = Marshal.AllocHGlobal(BufferSize(length, 2));
            budget.Check();
            var status = FindPackagesByPackageFamily(packageFamilyName, PackageFilterHead, ref count, pointers, ref length, text, 0);
            Result(status);
            // Larger values mean the package set changed between the two calls, so the result is
            // refused.
            if (count > capacity || length > chars) throw new IOException("WINDOWS_PACKAGE_QUERY_CHANGED");
            var result = new List<string>();
            for (var index = 0; index < count; index++)
            {
                budget.Check();
                var item = Marshal.ReadIntPtr(pointers, checked(index * IntPtr.Size));
                var offset = item.ToInt64() - text.ToInt64();
                // Each pointer must land inside the text buffer on a character boundary. With
                // length 40, an offset of 24 bytes passes and an offset of 80 fails.
                if (offset < 0 || offset % 2 != 0 || offset >= length * 2L) throw new IOException("WINDOWS_PACKAGE_IDENTITY_UNREADABLE");
                // Characters left from this name's start to the buffer end: with length 40 and
                // offset 24 that is 40 − 12 = 28.
                var available = checked((int)length - (int)(offset / 2));
                var terminator = 0;
                while (terminator < available && Marshal.ReadInt16(item, terminator * 2) != 0) terminator++;
                // An empty name, or one with no NUL before the buffer ends, is refused.
                if (terminator == 0 || terminator == available) throw new IOException("WINDOWS_PACKAGE_IDENTITY_UNREADABLE");
                result.Add(Marshal.PtrToStringUni(item, terminator)!);
            }
            return result;
        }
        finally
        {
            // Zero handles mark buffers never allocated, so a failure partway through frees only
            // what exists.
            if (text != 0) Marshal.FreeHGlobal(text);
            if (pointers != 0) Marshal.FreeHGlobal(pointers);
        }
    }

    public string GetPackageFamilyName(string packageFullName, DiscoveryBudget budget)
    {
        Check(budget);
        uint length = 0;
        SizeResult(PackageFamilyNameFromFullName(packageFullName, ref length, null));
        // The sizing call reports the required length in characters, and BufferSize rejects zero
        // or oversized lengths before the builder is created.
        var builder = new StringBuilder(BufferSize(length));
        budget.Check();
        Result(PackageFamilyNameFromFullName(packageFullName, ref length, builder));
        return builder.ToString();
    }

    public string GetCurrentUserEffectivePath(string packageFullName, DiscoveryBudget budget)
    {
        Check(budget);
        uint idSize = 0;
        SizeResult(PackageIdFromFullName(packageFullName, PackageInformationFull, ref idSize, 0));
        var id = Marshal.AllocHGlobal(BufferSize(idSize));
        try { budget.Check(); Result(PackageIdFromFullName(packageFullName, PackageInformationFull, ref idSize, id)); }
        finally { Marshal.FreeHGlobal(id); }
        uint pathLength = 0;
        budget.Check();
        // Path type 2 requests the effective path, again sized first and then filled.
        SizeResult(GetPackagePathByFullName2(packageFullName, PackagePathTypeEffective, ref pathLength, null));
        var path = new StringBuilder(BufferSize(pathLength));
        budget.Check();
        Result(GetPackagePathByFullName2(packageFullName, PackagePathTypeEffective, ref pathLength, path));
        return path.ToString();
    }

    private void Check(DiscoveryBudget budget)
    {
        budget.Check();
        if (!IsSupported) throw new PlatformNotSupportedException("WINDOWS_PACKAGE_UNSUPPORTED");
    }

    /// <summary>
    /// Zero or overflowing sizes are refused: elementSize 8 allows at most int.MaxValue/8 elements,
    /// so 3 gives 24 bytes.
    /// </summary>
    private static int BufferSize(uint size, int elementSize = 1)
    {
        if (size == 0 || size > int.MaxValue / elementSize) throw new IOException("WINDOWS_PACKAGE_BUFFER_UNREADABLE");
        return checked((int)size * elementSize);
    }

    private static void SizeResult(int result)
    {
        // A sizing call must report 122. A native error is thrown through Result, and a plain
        // success, which supplies no size, falls through to buffer-unreadable.
        if (result != InsufficientBuffer) { Result(result); throw new IOException("WINDOWS_PACKAGE_BUFFER_UNREADABLE"); }
    }

    private static void Result(int result)
    {
        // 0 is success; 5 is ERROR_ACCESS_DENIED, and any other code is reported with its number.
        if (result == 0) return;
        var error = new Win32Exception(result);
        if (result == 5) throw new UnauthorizedAccessException("WINDOWS_PACKAGE_ACCESS_DENIED", error);
        throw new IOException("WINDOWS_PACKAGE_QUERY_FAILED: " + result, error);
    }
}
