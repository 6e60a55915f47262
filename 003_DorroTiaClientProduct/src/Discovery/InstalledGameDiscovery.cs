/*
 * Collects installed-game hints from Steam, Epic, GOG, Windows packages, uninstall records and
 * shortcut targets through the injected source and file-system interfaces, all metered by one
 * DiscoveryBudget. Each source, and most individual records, run inside Add, which turns a
 * Recoverable exception into a budget note carrying the channel and id, so one bad record does not
 * stop the rest. Register checks that the root directory exists, normalizes it and deduplicates by
 * a composite key. An OperationCanceledException is not Recoverable, so it escapes Add and ends
 * the scan early. The games found so far are still returned, sorted by name then root.
 */
using System.IO;

namespace DorroTia.Client.Product.Discovery;

/// <summary>
/// Reads fixed store/install manifests and injected Windows records. It never
/// launches a detected executable and never recursively scans unrelated drives.
/// </summary>
public sealed class InstalledGameDiscovery
{
    private readonly IInstalledGameDiscoverySource source;
    private readonly IDiscoveryFileSystem files;
    public InstalledGameDiscovery(IInstalledGameDiscoverySource source, IDiscoveryFileSystem files)
    { this.source = source; this.files = files; }

    public DiscoveryReport Scan(CancellationToken token, Func<TimeSpan>? elapsed = null)
    {
        // Passed to every source and file call; its counters, diagnostics and failures fill the
        // returned report.
        DiscoveryBudget budget = new(token, elapsed);
        // Keyed by the composite string built in Register; TryAdd keeps the first hint for a key.
        Dictionary<string, InstalledGameHint> items = new(StringComparer.Ordinal);
        bool canceled = false;
        try
        {
            // Case-insensitive set of normalized library roots; each Steam root is itself added as
            // a library.
            HashSet<string> libraries = new(StringComparer.OrdinalIgnoreCase);
            // A malformed/unavailable Steam registration is source-local; Epic,
            // GOG, Store and Windows records must still run.
            Add(() => Steam(), "STEAM_REGISTRATION_UNREADABLE", "Steam");
            void Steam()
            {
                foreach (string root in source.ReadSteamRoots(budget))
                {
                    Add(() =>
                    {
                        string normalized = DiscoveryPath.Normalize(root);
                        libraries.Add(normalized);
                        string config = DiscoveryPath.Child(normalized, "steamapps/libraryfolders.vdf");
                        // Without libraryfolders.vdf the root stays the only library from this
                        // installation.
                        if (!files.Exists(config, false, budget)) return;
                        foreach (string library in InstallManifestReader.SteamLibraries(files.ReadText(config, budget)))
                            if (!libraries.Contains(library)) libraries.Add(library);
                    }, "STEAM_LIBRARY_UNREADABLE", "Steam");
                }
            }
            foreach (string library in libraries)
            {
                // Isolate per-library failure so other Steam libraries still scan.
                Add(() =>
                {
                    string directory = DiscoveryPath.Child(library, "steamapps");
                    if (!files.Exists(directory, true, budget)) return;
                    foreach (string name in files.EnumerateNames(directory, budget))
                    {
                        // Every listed name is counted against the budget, including names skipped
                        // below.
                        budget.TakeEntry();
                        if (!DiscoveryPath.Segment(name) || !name.StartsWith("appmanifest_", StringComparison.Ordinal) ||
                            !name.EndsWith(".acf", StringComparison.Ordinal)) continue;
                        // Strips the 12-character prefix and the 4-character suffix:
                        // appmanifest_570.acf gives 570. A non-numeric id is passed to the failure
                        // note as null.
                        string appId = name[12..^4];
                        // Read, parse and Register failures for this manifest are all recorded as
                        // STEAM_RECORD_UNREADABLE.
                        Add(() => Register(InstallManifestReader.SteamGame(
                            files.ReadText(DiscoveryPath.Child(directory, name), budget), library, name), "STEAM_RECORD_UNREADABLE"),
                            "STEAM_RECORD_UNREADABLE", "Steam",
                            appId.Length > 0 && appId.All(char.IsAsciiDigit) ? appId : null);
                    }
                }, "STEAM_DIRECTORY_UNREADABLE", "Steam");
            }

            Add(EpicManifests, "EPIC_DIRECTORY_UNREADABLE", "Epic");
            Add(GogRecords, "GOG_REGISTRATION_UNREADABLE", "GOG");
            Add(WindowsPackages, "WINDOWS_PACKAGE_REGISTRATION_UNREADABLE", "Microsoft");
            Add(UninstallRegistry, "REGISTRY_UNREADABLE", "Windows 安装登记");
            Add(Shortcuts, "SHORTCUTS_UNREADABLE", "Windows 快捷方式");
            // Runs a final budget check after all sources; an OperationCanceledException from it
            // or any earlier call reaches the catch below.
            budget.Check();
        }
        catch (OperationCanceledException) { canceled = true; budget.Note("CANCELED"); }

        void EpicManifests()
        {
            // Optional source: its read error must not drop the other sources.
            string? epicDirectory = source.EpicManifestDirectory;
            // A null directory means Epic is not registered, which is not a failure.
            if (epicDirectory is null) return;
            string directory = DiscoveryPath.Normalize(epicDirectory);
            if (!files.Exists(directory, true, budget)) return;
            foreach (string name in files.EnumerateNames(directory, budget))
            {
                budget.TakeEntry();
                if (!DiscoveryPath.Segment(name) || !name.EndsWith(".item", StringComparison.OrdinalIgnoreCase)) continue;
                // Declared outside the try so the catch can report whichever ids EpicGame parsed
                // before it failed.
                string? sourceId = null, catalog = null;
                try
                {
                    Register(InstallManifestReader.EpicGame(files.ReadText(DiscoveryPath.Child(directory, name), budget),
                        out sourceId, out catalog), "EPIC_RECORD_UNREADABLE");
                }
                catch (Exception ex) when (Recoverable(ex)) { budget.Note("EPIC_RECORD_UNREADABLE", "Epic", sourceId, catalog); }
            }
        }

        void GogRecords()
        {
            foreach (GogInstallRecord entry in source.ReadGogRecords(budget))
            {
                // The GOG id is passed to the failure note only when it is all digits.
                Add(() => Register(InstallManifestReader.GogGame(entry), "GOG_RECORD_UNREADABLE"), "GOG_RECORD_UNREADABLE", "GOG",
                    !string.IsNullOrEmpty(entry.ProductId) && entry.ProductId.All(char.IsAsciiDigit) ? entry.ProductId : null);
            }
        }

        void WindowsPackages()
        {
            // The package family name serves as both display name and source id; an exception from
            // the enumeration itself falls to the outer Add.
            foreach (WindowsRegisteredPackage package in source.ReadWindowsRegisteredPackages(budget))
                Register(new InstalledGameHint(package.PackageFamilyName, package.EffectivePath, "Microsoft", package.PackageFamilyName)
                { PackageFullName = package.PackageFullName }, "WINDOWS_PACKAGE_ROOT_UNREADABLE");
        }

        void UninstallRegistry()
        {
            // Records without a root are skipped without a note.
            foreach (UninstallRecord item in source.ReadUninstallRecords(budget))
                if (!string.IsNullOrEmpty(item.Root)) Register(new InstalledGameHint(item.Name, item.Root!, "Windows 安装登记", item.Identity), "REGISTRY_RECORD_UNREADABLE");
        }

        void Shortcuts()
        {
            // A shortcut is only a locator for its own root; one unreadable
            // target or root must not invalidate shortcuts of other games.
            HashSet<string> roots = new(StringComparer.OrdinalIgnoreCase);
            foreach (string target in source.ReadShortcutTargets(budget))
                Add(() =>
                {
                    string executable = DiscoveryPath.Normalize(target);
                    if (!executable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return;
                    // Takes the directory part, e.g. C:\Games\Foo\foo.exe gives C:\Games\Foo. A
                    // path without '\' makes the range throw ArgumentOutOfRangeException, which
                    // Add records as SHORTCUT_ROOT_UNREADABLE.
                    string shortcutRoot = executable[..executable.LastIndexOf('\\')];
                    // Several shortcuts into the same folder register and probe it only once.
                    if (!roots.Add(shortcutRoot)) return;
                    Register(new InstalledGameHint(DiscoveryPath.Name(shortcutRoot), shortcutRoot, "Windows 快捷方式", executable),
                        "SHORTCUT_ROOT_UNREADABLE");
                    // One fixed install convention: root/games/<child>. No descendant search.
                    string games = DiscoveryPath.Child(shortcutRoot, "games");
                    if (!files.Exists(games, true, budget)) return;
                    // Each child of games is registered only if it is itself a directory, and each
                    // is isolated by its own Add.
                    foreach (string child in files.EnumerateNames(games, budget))
                    { budget.TakeEntry(); Add(() =>
                    {
                        string childPath = DiscoveryPath.Child(games, child);
                        if (!files.Exists(childPath, true, budget)) return;
                        Register(new InstalledGameHint(child, childPath, "Windows 快捷方式", executable), "SHORTCUT_GAME_ROOT_UNREADABLE");
                    }, "SHORTCUT_GAME_ROOT_UNREADABLE", "Windows 快捷方式", executable); }
                }, "SHORTCUT_ROOT_UNREADABLE", "Windows 快捷方式", target);
        }

        // Catches only Recoverable exceptions, so cancellation and other exceptions propagate to
        // the caller.
        void Add(Action read, string failure, string channel, string? id = null, string? storeNamespace = null)
        { try { read(); } catch (Exception ex) when (Recoverable(ex)) { budget.Note(failure, channel, id, storeNamespace); } }
        // A root that does not exist is noted as INSTALLATION_MISSING; an exception during the
        // check is noted under the caller's failure code.
        void Register(InstalledGameHint hint, string failure)
        { Add(() =>
          { budget.Check(); string root = DiscoveryPath.Normalize(hint.Root);
            if (!files.Exists(root, true, budget)) { budget.Note("INSTALLATION_MISSING", hint.Source, hint.SourceId, hint.StoreNamespace); return; }
            InstalledGameHint normalized = hint with { Root = root, Name = InstallManifestReader.Label(hint.Name) };
            // The parts are joined with '\0' and the root is upper-cased, so case variants of one
            // folder collapse. Because Source is in the key, one folder found by two channels
            // yields two hints.
            items.TryAdd(normalized.Source + "\0" + normalized.StoreNamespace + "\0" + normalized.SourceId + "\0" +
                normalized.PackageFullName + "\0" + root.ToUpperInvariant(), normalized);
          }, failure, hint.Source, hint.SourceId, hint.StoreNamespace); }

        // Sorted case-insensitively by name and then by root, so the order does not depend on
        // source order.
        return new DiscoveryReport(items.Values.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.Root, StringComparer.OrdinalIgnoreCase).ToArray(), budget.Partial, canceled,
            budget.Diagnostics, budget.Entries, budget.PathChecks, budget.BytesRead, budget.Elapsed) { Failures = budget.Failures };
    }

    // Per-item recoverable failures.
    internal static bool Recoverable(Exception ex) =>
        ex is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or
            System.Security.SecurityException or System.Text.Json.JsonException;
}
