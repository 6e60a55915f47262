/*
 * Builds the product's folder paths by appending "DorroTia" to the system program-files, common
 * application-data and local application-data folders, then deriving the rules, WireGuard,
 * setup-log and install-record paths beneath those roots. The *Under methods compute the same
 * roots from any given parent folder. Every property rebuilds its path on each read.
 */
namespace DorroTia.Client.Contracts;

/// <summary>
/// DorroTia Client product paths.
/// </summary>
public static class DorroTiaProductPaths
{
    public const string ProductDirectoryName = "DorroTia";
    public const string ServiceName = "DorroTia Client Service";
    public const string PipeName = "dorrotia-client-service-v1";
    public const string UninstallRegistryKeyName = "DorroTia";

    public static string ProgramRoot => ProgramRootUnder(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));

    public static string DataRoot => DataRootUnder(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));

    public static string UserRoot => UserRootUnder(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));

    public static string RulesRoot => Path.Combine(DataRoot, "ProcessRules");

    public static string WireGuardRoot => Path.Combine(DataRoot, "Client", "WireGuard");

    public static string SetupLogsRoot => Path.Combine(UserRoot, "SetupLogs");

    public static string CurrentInstallRecord => Path.Combine(ProgramRoot, "current.txt");

    public static string ProgramRootUnder(string programFiles) => Under(programFiles);

    public static string DataRootUnder(string programData) => Under(programData);

    public static string UserRootUnder(string localApplicationData) => Under(localApplicationData);

    private static string Under(string parent)
    {
        // Rejects a null, empty or blank parent before any path is built.
        ArgumentException.ThrowIfNullOrWhiteSpace(parent);
        // GetFullPath turns a relative or dotted parent into an absolute path, so "C:\Program
        // Files" yields "C:\Program Files\DorroTia".
        return Path.GetFullPath(Path.Combine(parent, ProductDirectoryName));
    }
}
