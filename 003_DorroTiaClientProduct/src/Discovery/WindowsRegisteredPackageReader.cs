/*
 * Turns configured package family names into verified registered packages. For each distinct
 * family it lists the current user's full names and checks that each maps back to the same family.
 * It then reads the package's effective path twice and yields it only when both normalized reads
 * agree. Expected failures are routed through Unavailable, which notes them under channel
 * "Microsoft" and skips only that family or package. Unlisted exceptions propagate.
 */
namespace DorroTia.Client.Product.Discovery;

public sealed record WindowsRegisteredPackage(string PackageFamilyName, string PackageFullName, string EffectivePath);

public sealed class WindowsRegisteredPackageReader(
    IEnumerable<string>? packageFamilyNames, IWindowsRegisteredPackageApi api)
{
    /// <summary>
    /// A null list becomes empty, and duplicates differing only by case collapse to the first
    /// spelling: ["A.b", "a.B"] becomes ["A.b"].
    /// </summary>
    private readonly string[] targets = (packageFamilyNames ?? [])
        .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    public IEnumerable<WindowsRegisteredPackage> Read(DiscoveryBudget budget)
    {
        budget.Check();
        // No targets means no notes either, even on unsupported systems.
        if (targets.Length == 0) yield break;
        if (!api.IsSupported) { budget.Note("WINDOWS_PACKAGE_UNSUPPORTED", channel: "Microsoft"); yield break; }
        foreach (var family in targets)
        {
            budget.Check();
            // Blank names or names with control characters are noted and never reach the native
            // API.
            if (string.IsNullOrWhiteSpace(family) || family.Any(char.IsControl))
            { budget.Note("WINDOWS_PACKAGE_IDENTITY_INVALID", channel: "Microsoft"); continue; }
            IReadOnlyList<string>? full = null;
            try { full = api.FindCurrentUserPackageFullNames(family, budget); }
            catch (Exception ex) when (Unavailable(ex, budget, family)) { }
            if (full is null) continue;
            foreach (var package in full.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // Each distinct full name is charged before validation, including names rejected
                // below.
                budget.Check(); budget.TakeEntry(); WindowsRegisteredPackage? accepted = null;
                try
                {
                    if (string.IsNullOrWhiteSpace(package) || package.Any(char.IsControl) ||
                        !string.Equals(family, api.GetPackageFamilyName(package, budget), StringComparison.OrdinalIgnoreCase))
                    { budget.Note("WINDOWS_PACKAGE_IDENTITY_MISMATCH", channel: "Microsoft", identity: family); continue; }
                    // Reading the path twice and comparing normalized forms rejects a package
                    // whose root moved during discovery.
                    var firstPath = DiscoveryPath.Normalize(api.GetCurrentUserEffectivePath(package, budget));
                    var secondPath = DiscoveryPath.Normalize(api.GetCurrentUserEffectivePath(package, budget));
                    budget.Check();
                    if (!firstPath.Equals(secondPath, StringComparison.OrdinalIgnoreCase))
                    { budget.Note("WINDOWS_PACKAGE_ROOT_CHANGED", channel: "Microsoft", identity: family); continue; }
                    accepted = new WindowsRegisteredPackage(family, package, firstPath);
                }
                catch (Exception ex) when (Unavailable(ex, budget, family)) { }
                // The yield sits outside the try because C# forbids yield return inside a try
                // block that has a catch clause.
                if (accepted is not null) yield return accepted;
            }
        }
    }

    private static bool Unavailable(Exception ex, DiscoveryBudget budget, string family)
    {
        // Maps known exception types to a note code. Anything unlisted returns false, so the
        // exception filter lets it propagate.
        var code = ex switch
        {
            UnauthorizedAccessException or System.Security.SecurityException => "WINDOWS_PACKAGE_ACCESS_DENIED",
            PlatformNotSupportedException or EntryPointNotFoundException or DllNotFoundException => "WINDOWS_PACKAGE_UNSUPPORTED",
            IOException or InvalidDataException or ArgumentException => "WINDOWS_PACKAGE_REGISTRATION_UNREADABLE",
            _ => null
        };
        if (code is null) return false;
        budget.Note(code, channel: "Microsoft", identity: family);
        return true;
    }
}
