/*
 * Tests installed-game discovery and recognition on an in-memory Windows-style disk. MemoryFiles
 * answers existence checks, reads and listings with case-insensitive paths, charging checks and
 * reads to the DiscoveryBudget, while Source supplies one Steam root, an Epic manifest directory
 * and optional GOG records. Scan reports then feed GameInstallationIndex and
 * RecognitionCatalogPipeline, which are checked against rule documents built in memory. The GOG
 * task parser and the package manifest parser are tested on their own.
 */
using DorroTia.Client.Product.Discovery;
using DorroTia.Client.Product.Recognition;
using DorroTia.Rules.Core;

namespace DorroTia.Tests.Product;

/// <summary>An in-memory disk with Windows paths; like the real one it refuses an entry of the other type.</summary>
sealed class MemoryFiles : IDiscoveryFileSystem
{
    /// <summary>
    /// Both sets ignore case, so paths that differ only in letter case match, as on Windows.
    /// </summary>
    readonly Dictionary<string, string> files = new(StringComparer.OrdinalIgnoreCase);
    readonly HashSet<string> directories = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Stores the file and registers every ancestor directory, stopping once the parent is two
    /// characters or fewer, so a drive such as D: is never added. For example,
    /// D:\Library\steamapps\x.acf adds D:\Library\steamapps and D:\Library. A path with no
    /// backslash throws from the range.
    /// </summary>
    public MemoryFiles Add(string path, string text = "")
    {
        files[path] = text;
        for (var parent = path[..path.LastIndexOf('\\')]; parent.Length > 2; parent = parent[..parent.LastIndexOf('\\')]) directories.Add(parent);
        return this;
    }

    /// <summary>
    /// Charges the budget before looking. An unknown path returns false, but a path that exists as
    /// the other kind throws instead of returning false.
    /// </summary>
    public bool Exists(string path, bool directory, DiscoveryBudget budget)
    {
        budget.PathCheck();
        // A path in both sets counts as a directory; null means it is in neither.
        var found = directories.Contains(path) ? true : files.ContainsKey(path) ? false : (bool?)null;
        return found is null ? false : found == directory ? true : throw new InvalidDataException("REPARSE_OR_TYPE_REJECTED");
    }

    public string ReadText(string path, DiscoveryBudget budget)
    {
        // A missing file throws FileNotFoundException; the budget is charged by the text's
        // character count.
        var text = files.TryGetValue(path, out var found) ? found : throw new FileNotFoundException(path);
        budget.ReadBytes(text.Length);
        return text;
    }

    /// <summary>
    /// Lists direct children only: entries under the directory prefix whose last backslash sits
    /// right after that prefix, so grandchildren are excluded. The result is materialised, and no
    /// budget is charged.
    /// </summary>
    public IEnumerable<string> EnumerateNames(string directory, DiscoveryBudget budget) =>
        files.Keys.Concat(directories).Where(p => p.StartsWith(directory + "\\", StringComparison.OrdinalIgnoreCase) && p.LastIndexOf('\\') == directory.Length)
            .Select(p => p[(directory.Length + 1)..]).ToArray();
}

/// <summary>
/// Offers no uninstall records and one fixed Steam root; the Epic directory and the GOG records
/// come from the constructor.
/// </summary>
sealed class Source(string epic, params GogInstallRecord[] gog) : IInstalledGameDiscoverySource
{
    public IEnumerable<UninstallRecord> ReadUninstallRecords(DiscoveryBudget budget) => [];
    public IEnumerable<string> ReadSteamRoots(DiscoveryBudget budget) => [@"C:\Steam"];
    public string EpicManifestDirectory => epic;
    public IEnumerable<GogInstallRecord> ReadGogRecords(DiscoveryBudget budget) => gog;
}

public class DiscoveryRecognitionTests
{
    const string One = @"D:\Library\steamapps\common\One";

    /// <summary>
    /// The library file names a second library. Its manifest 440 has a padded name and an install
    /// folder holding an executable, manifest 441 has no installdir, and the Epic item points to a
    /// location absent from the disk.
    /// </summary>
    static MemoryFiles Disk() => new MemoryFiles()
        .Add(@"C:\Steam\steamapps\libraryfolders.vdf", """
            "libraryfolders" { "0" { "path" "C:\\Steam" } "1" { "path" "D:\\Library" } }
            """)
        .Add(@"D:\Library\steamapps\appmanifest_440.acf", """ "AppState" { "appid" "440" "name" " Game One " "installdir" "One" } """)
        .Add(@"D:\Library\steamapps\appmanifest_441.acf", """ "AppState" { "appid" "441" "name" "Broken" } """)
        .Add(One + @"\bin\game.exe")
        .Add(@"C:\Epic\two.item", """{"DisplayName":"Game Two","InstallLocation":"E:\\Two","AppName":"two","CatalogNamespace":"ns"}""");

    [Fact]
    public void ScanFindsStoreInstallsAndNotesWhatFailed()
    {
        var report = new InstalledGameDiscovery(new Source(@"C:\Epic"), Disk()).Scan(CancellationToken.None);

        // Only manifest 440 becomes an item, with its name trimmed. The manifest without
        // installdir and the missing Epic location are recorded as failures and mark the report
        // partial.
        var game = Assert.Single(report.Items);
        Assert.Equal(("Game One", One, "Steam", "440"), (game.Name, game.Root, game.Source, game.SourceId));
        Assert.True(report.Partial);
        Assert.Contains(new DiscoveryFailure("STEAM_RECORD_UNREADABLE", "Steam", "441", null), report.Failures);
        Assert.Contains(new DiscoveryFailure("INSTALLATION_MISSING", "Epic", "two", "ns"), report.Failures);
    }

    [Fact]
    public void CancelledScanKeepsWhatItFound()
    {
        using var cancel = new CancellationTokenSource();
        // The token is cancelled before Scan starts, so the report is marked cancelled and holds
        // no items.
        cancel.Cancel();
        var report = new InstalledGameDiscovery(new Source(@"C:\Epic"), Disk()).Scan(cancel.Token);
        Assert.True(report.Canceled);
        Assert.Empty(report.Items);
    }

    static GameRuleDocument Rule(string id, GameRuleStoreIdentity store, params GameRuleProcess[] processes) => new()
    {
        GameId = id, DisplayName = id, RulesUpdatedAt = "2026-01-02T03:04:05Z",
        Recognition = new() { Stores = [store], Processes = processes },
    };

    [Fact]
    public void RuleCatalogueRecognisesTheInstalledGameByItsImage()
    {
        var rule = Rule("g1", new("Steam", "440"), new GameRuleProcess("bin/game.exe", "Gameplay", "ExactRelativePath"));
        var catalog = GameRuleCatalog.From(new GameRuleIndex { Games = [rule.ToIndex()] }, [rule]);
        var report = new InstalledGameDiscovery(new Source(@"C:\Epic"), Disk()).Scan(CancellationToken.None);

        var index = GameInstallationIndex.Build(catalog.Definitions, report).Index;

        // The differently cased BIN\Game.exe matches the rule's bin/game.exe, while game.exe
        // placed directly under the root does not.
        var match = Assert.Single(index.MatchImage(One + @"\BIN\Game.exe"));
        Assert.Equal(("g1", GameProcessRole.Gameplay), (match.Installation.GameId, match.Rule.Role));
        Assert.Empty(index.MatchImage(One + @"\game.exe"));
    }

    [Fact]
    public void GogTasksDeclareTheGameplayExecutableOfAProductWithoutRules()
    {
        const string Two = @"F:\GOG\Two";
        // A sidecar file with a primary game task, a launcher task and a URL support task carrying
        // an unrecognised field.
        var files = Disk().Add(Two + @"\bin\two.exe").Add(Two + @"\launch.exe").Add(Two + @"\goggame-1207.info", """
            {"gameId":"1207","rootGameId":"1207","version":1,
             "playTasks":[{"category":"game","isPrimary":true,"type":"FileTask","path":"bin\\two.exe","name":"Two"},
                          {"category":"launcher","type":"FileTask","path":"launch.exe","name":"Launcher"}],
             "supportTasks":[{"category":"document","type":"URLTask","link":"https://example.com","mystery":1}]}
            """);
        // The rule declares no processes, so any executables must come from the sidecar's play
        // tasks.
        var rule = Rule("g2", new("GOG", "1207"));
        var catalog = GameRuleCatalog.From(new GameRuleIndex { Games = [rule.ToIndex()] }, [rule]);
        var report = new InstalledGameDiscovery(new Source(@"C:\Epic", new GogInstallRecord("1207", "Two", Two)), files).Scan(CancellationToken.None);

        var resolved = RecognitionCatalogPipeline.ResolveInstallations(catalog, report, files);

        var definition = Assert.Single(resolved.Catalog.Definitions, d => d.GameId == "g2");
        // The game task becomes Gameplay and the launcher task becomes Launcher, with backslashes
        // turned to forward slashes; sorting makes the comparison independent of order.
        Assert.Equal([("bin/two.exe", GameProcessRole.Gameplay), ("launch.exe", GameProcessRole.Launcher)],
            definition.Executables.Select(e => (e.RelativePath, e.Role)).Order());
    }

    [Fact]
    public void GogSidecarOfAnotherProductDeclaresNothing()
    {
        // gameId differs from rootGameId, which marks a non-root product, and the play task has no
        // path, which yields one GOG_TASK_PATH_MISSING diagnostic.
        var sidecar = GogInstalledTaskReader.Parse("""{"gameId":"9","rootGameId":"1","version":1,"playTasks":[{"type":"FileTask","category":"game"}]}""", "9");
        Assert.Equal(GogProductRelation.NonRootProduct, sidecar.ProductRelation);
        Assert.Equal("GOG_TASK_PATH_MISSING", Assert.Single(sidecar.Diagnostics).Code);
    }

    [Fact]
    public void PackageManifestNamesItsFamilyAndVisibleApplication()
    {
        var manifest = WindowsAppManifestReader.Parse("""
            <Package xmlns="http://schemas.microsoft.com/appx/manifest/foundation/windows10" xmlns:uap="http://schemas.microsoft.com/appx/manifest/uap/windows10">
              <Identity Name="Contoso.Game" Publisher="CN=Microsoft Corporation, O=Microsoft Corporation, L=Redmond, S=Washington, C=US" Version="1.2.3.0" ProcessorArchitecture="x64"/>
              <Applications>
                <Application Id="Game" Executable="Game.exe"><uap:VisualElements DisplayName="Game"/></Application>
                <Application Id="Helper" Executable="Helper.exe"><uap:VisualElements AppListEntry="none"/></Application>
              </Applications>
            </Package>
            """);
        // The parsed identity accepts the given family and full registration names.
        Assert.True(manifest.MatchesRegistration("Contoso.Game_8wekyb3d8bbwe", "Contoso.Game_1.2.3.0_x64__8wekyb3d8bbwe"));
        // An application with AppListEntry="none" is hidden, so only Game.exe remains visible.
        Assert.Equal(["Game.exe"], manifest.Applications.Where(a => !a.HiddenFromAppList).Select(a => a.Executable));
        // A document type that declares an entity is rejected with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => WindowsAppManifestReader.Parse("<!DOCTYPE x [<!ENTITY e 'x'>]><Package/>"));
    }
}
