/*
 * Interfaces through which discovery checks for and reads files, lists folder entries and queries
 * the current user's registered Windows packages, each call taking a DiscoveryBudget.
 */
namespace DorroTia.Client.Product.Discovery;

public interface IDiscoveryFileSystem
{
    bool Exists(string path, bool directory, DiscoveryBudget budget);
    string ReadText(string path, DiscoveryBudget budget);
    IEnumerable<string> EnumerateNames(string directory, DiscoveryBudget budget);
}

public interface IWindowsRegisteredPackageApi
{
    bool IsSupported { get; }
    IReadOnlyList<string> FindCurrentUserPackageFullNames(
        string packageFamilyName, DiscoveryBudget budget);
    /// <summary>
    /// Maps a package full name back to its family name.
    /// </summary>
    string GetPackageFamilyName(string packageFullName, DiscoveryBudget budget);
    string GetCurrentUserEffectivePath(string packageFullName,
        DiscoveryBudget budget);
}
