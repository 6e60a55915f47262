/*
 * Collects Windows evidence of installed games from several sources: uninstall registry entries,
 * Steam install roots, GOG registry entries, registered packages (handed to the package reader)
 * and shortcut targets (handed to WindowsShortcutReader), plus the expected Epic manifest folder.
 * Each registry walk opens one root key per hive and view pair, 64-bit view first. It then lists
 * subkeys by raw RegEnumKeyExW index and charges each one to the shared DiscoveryBudget. Access
 * failures and unusable values become budget notes rather than exceptions, so one bad key does not
 * stop a walk. All readers are lazy iterators, and the keys they hold stay open until the
 * iteration advances or is disposed.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace DorroTia.Client.Product.Discovery;

public sealed class WindowsDiscoverySource : IInstalledGameDiscoverySource
{
    /// <summary>
    /// Built once from the constructor's family names and reused by every
    /// ReadWindowsRegisteredPackages call.
    /// </summary>
    private readonly WindowsRegisteredPackageReader packages;

    /// <summary>
    /// Passes no family names, so the package reader has no targets and yields nothing.
    /// </summary>
    public WindowsDiscoverySource() : this(null) { }
    /// <summary>
    /// A null packageApi falls back to the native WindowsRegisteredPackageApi.
    /// </summary>
    public WindowsDiscoverySource(IEnumerable<string>? packageFamilyNames, IWindowsRegisteredPackageApi? packageApi = null) =>
        packages = new WindowsRegisteredPackageReader(packageFamilyNames, packageApi ?? new WindowsRegisteredPackageApi());
    public IEnumerable<WindowsRegisteredPackage> ReadWindowsRegisteredPackages(DiscoveryBudget budget) => packages.Read(budget);

    public IEnumerable<string> ReadShortcutTargets(DiscoveryBudget budget) => WindowsShortcutReader.Read(budget);

    /// <summary>
    /// Off Windows this is null; otherwise it appends to CommonApplicationData, so C:\ProgramData
    /// becomes C:\ProgramData\Epic\EpicGamesLauncher\Data\Manifests. Whether the folder exists is
    /// not checked.
    /// </summary>
    public string? EpicManifestDirectory =>
        OperatingSystem.IsWindows() ? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
            "\\Epic\\EpicGamesLauncher\\Data\\Manifests" : null;

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegEnumKeyExW(SafeRegistryHandle key, uint index, StringBuilder name, ref uint length, nint reserved, nint className, nint classLength, nint written);

    /// <summary>
    /// Called with null data, this reports only the value's type and its size in bytes; ReadString
    /// relies on that for its sizing step.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegQueryValueExW(SafeRegistryHandle key, string name, nint reserved, out uint type, byte[]? data, ref uint size);

    /// <summary>
    /// No deduplication happens here, so an entry visible under more than one hive and view pair is
    /// yielded once per pair. An entry lacking either DisplayName or InstallLocation is dropped
    /// without a note.
    /// </summary>
    public IEnumerable<UninstallRecord> ReadUninstallRecords(DiscoveryBudget budget)
    {
        if (!OperatingSystem.IsWindows()) yield break;
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            using (var root = Open(hive, view, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall", budget, "Windows 安装登记"))
                if (root is not null)
                    for (uint index = 0; ; index++)
                    {
                        budget.Check();
                        // The 256-character buffer and its length are recreated on every pass
                        // because the native call overwrites the length with the name actually
                        // written.
                        var name = new StringBuilder(256);
                        var length = 256u;
                        var status = RegEnumKeyExW(root.Handle, index, name, ref length, nint.Zero, nint.Zero, nint.Zero, nint.Zero);
                        // Status 259 (ERROR_NO_MORE_ITEMS) ends the walk; it is tested before
                        // TakeEntry, so reaching the end is never charged as an entry.
                        if (status == 259) break;
                        budget.TakeEntry();
                        // Any other failure is charged and noted, and the index still advances, so
                        // one unreadable slot is skipped rather than retried.
                        if (status != 0) { budget.Note("REGISTRY_READ_FAILED", channel: "Windows 安装登记"); continue; }
                        // Identity looks like "CurrentUser/Registry64/SomeApp" and labels later
                        // notes for this subkey.
                        var identity = $"{hive}/{view}/{name}";
                        using var child = OpenChild(root, name.ToString(), budget, "Windows 安装登记", identity);
                        if (child is null) continue;
                        var displayName = ReadString(child, "DisplayName", budget, "Windows 安装登记", identity);
                        var location = ReadString(child, "InstallLocation", budget, "Windows 安装登记", identity);
                        if (!string.IsNullOrEmpty(displayName) && !string.IsNullOrEmpty(location))
                            yield return new UninstallRecord(displayName, location, identity);
                    }
    }

    /// <summary>
    /// The value name depends on the hive: SteamPath under CurrentUser, InstallPath under
    /// LocalMachine. At most four paths come back, duplicates included, and none is charged with
    /// TakeEntry.
    /// </summary>
    public IEnumerable<string> ReadSteamRoots(DiscoveryBudget budget)
    {
        if (!OperatingSystem.IsWindows()) yield break;
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            using (var key = Open(hive, view, "SOFTWARE\\Valve\\Steam", budget, "Steam"))
                if (key is not null && ReadString(key, hive == RegistryHive.CurrentUser ? "SteamPath" : "InstallPath", budget, "Steam") is { } value)
                    yield return value;
    }

    /// <summary>
    /// Only LocalMachine is searched, in both views. A record is yielded for every openable subkey,
    /// even when gameName or path is missing and arrives as null.
    /// </summary>
    public IEnumerable<GogInstallRecord> ReadGogRecords(DiscoveryBudget budget)
    {
        if (!OperatingSystem.IsWindows()) yield break;
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            using (var root = Open(RegistryHive.LocalMachine, view, "SOFTWARE\\GOG.com\\Games", budget, "GOG"))
                if (root is not null)
                    for (uint index = 0; ; index++)
                    {
                        budget.Check();
                        var name = new StringBuilder(256);
                        var length = 256u;
                        var status = RegEnumKeyExW(root.Handle, index, name, ref length, nint.Zero, nint.Zero, nint.Zero, nint.Zero);
                        if (status == 259) break;
                        budget.TakeEntry();
                        if (status != 0) { budget.Note("GOG_REGISTRY_READ_FAILED", channel: "GOG"); continue; }
                        var item = name.ToString();
                        // Only an all-digit subkey name is kept as the note identity: "123" stays
                        // "123", while "abc" or an empty name gives null.
                        var identity = item.Length > 0 && item.All(char.IsAsciiDigit) ? item : null;
                        using var child = OpenChild(root, item, budget, "GOG", identity);
                        if (child is not null)
                            yield return new GogInstallRecord(item, ReadString(child, "gameName", budget, "GOG", identity), ReadString(child, "path", budget, "GOG", identity));
                    }
    }

    /// <summary>
    /// The base key is disposed here, and the returned subkey belongs to the caller. A missing path
    /// returns null from OpenSubKey with no note; only the listed exception types are turned into
    /// an access-denied note.
    /// </summary>
    private static RegistryKey? Open(RegistryHive hive, RegistryView view, string path, DiscoveryBudget budget, string channel)
    {
        try
        {
            budget.Check();
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            return baseKey.OpenSubKey(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        { budget.Note("REGISTRY_ACCESS_DENIED", channel: channel); return null; }
    }

    private static RegistryKey? OpenChild(RegistryKey root, string name, DiscoveryBudget budget, string channel, string? identity = null)
    {
        try { budget.Check(); return root.OpenSubKey(name); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        { budget.Note("REGISTRY_ACCESS_DENIED", channel: channel, identity: identity); return null; }
    }

    /// <summary>
    /// Two-call read: the first query returns type and byte size, and the second fills a buffer of
    /// exactly that size. Both results are checked, so a value that changes type or grows between
    /// the calls is rejected rather than read.
    /// </summary>
    private static string? ReadString(RegistryKey key, string name, DiscoveryBudget budget, string channel, string? identity = null)
    {
        budget.Check();
        uint size = 0, type;
        var status = RegQueryValueExW(key.Handle, name, nint.Zero, out type, null, ref size);
        // Status 2 (ERROR_FILE_NOT_FOUND) means the value is absent; that returns null silently,
        // unlike the rejections below.
        if (status == 2) return null;
        // Only type 1 (REG_SZ) is accepted. An odd byte count cannot be UTF-16, and sizes above
        // Array.MaxLength could not be allocated.
        if (status != 0 || type != 1 || size > Array.MaxLength || size % 2 != 0) { budget.Note("REGISTRY_VALUE_REJECTED", channel: channel, identity: identity); return null; }
        var data = new byte[(int)size];
        budget.Check();
        status = RegQueryValueExW(key.Handle, name, nint.Zero, out type, data, ref size);
        if (status != 0 || type != 1 || size > data.Length || size % 2 != 0) { budget.Note("REGISTRY_VALUE_REJECTED", channel: channel, identity: identity); return null; }
        // Trailing NULs are trimmed, so the 8 bytes of "abc\0" give "abc".
        return Encoding.Unicode.GetString(data, 0, (int)size).TrimEnd('\0');
    }
}
