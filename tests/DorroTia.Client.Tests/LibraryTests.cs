/*
 * Drives the shell controller's library features through the test Shell: browsing the catalog,
 * adding, pinning and removing titles, identifying installed games from a discovery report,
 * finding launch executables, keeping manual application names, and launching. Each test starts
 * its own Shell, acts through Run, reads state through Read, and checks what the environment's
 * in-memory stores and launch list recorded.
 */
using DorroTia.Client.Contracts;
using DorroTia.Client.Core;
using DorroTia.Client.Product.Discovery;

namespace DorroTia.Client.Tests;

public class LibraryTests
{
    [Fact]
    public async Task TheCatalogListsTheRuleIndexAndTheLibraryKeepsChosenTitles()
    {
        await using var shell = await Shell.StartAsync();
        var catalog = await shell.Read(c => c.BrowseCatalog);
        // Only the actual items are sorted by GameId, so the check does not depend on catalog
        // order; the expected pairs are already written in that order.
        Assert.Equal([("app-b", CatalogKind.App), ("game-a", CatalogKind.Game)], catalog.Select(i => (i.GameId, i.Kind)).OrderBy(i => i.GameId));
        Assert.True(await shell.Read(c => c.SupportsNetworkAcceleration(TestData.Scope)));
        await shell.Run(c => { c.AddToLibrary(c.FindCatalogItem(TestData.Scope)!); c.SetPinned(TestData.Scope, true); return Task.CompletedTask; });
        // Pinning reaches the saved records: the one library entry held by the memory records
        // store is pinned.
        Assert.True(((MemoryRecords)shell.Env.Records).Saved.Library.Single().Pinned);
        await shell.Run(c => { c.RemoveFromLibrary(TestData.Scope); return Task.CompletedTask; });
        Assert.Empty(await shell.Read(c => c.Library));
    }

    [Fact]
    public async Task TheInstalledScanAddsDetectedTitlesWithTheirFolder()
    {
        // The report has one Steam hint for "Game A" at C:\Games\GameA. IdentifyInstalledAsync
        // counts 1, and the resulting entry takes that folder as its launch directory and is
        // marked detected.
        await using var shell = await Shell.StartAsync(env => env.Discovery = new DiscoveryReport(
            [new InstalledGameHint("Game A", @"C:\Games\GameA", "Steam", "100")], false, false, [], 1, 0, 0, TimeSpan.Zero));
        // The bodies arrive as the titles come into view.
        await shell.ShowTitlesAsync("game-a", "app-b");
        Assert.Equal(1, await shell.Run(c => c.IdentifyInstalledAsync()));
        var entry = (await shell.Read(c => c.Library)).Single();
        Assert.Equal((TestData.Scope, @"C:\Games\GameA", true), (entry.ScopeId, entry.LaunchDirectory, entry.Detected));
        Assert.Equal("DONE", (await shell.Read(c => c.LastNotice("library")))!.Code);
    }

    [Fact]
    public async Task ATitleFoundByItsDiscoveryHintsOffersItsExecutable()
    {
        // Installed from a store the rule does not name: only the rule's executable finds it.
        await using var shell = await Shell.StartAsync(env => env.Discovery = new DiscoveryReport(
            [new InstalledGameHint("Other", @"D:\Other\GameA", "Epic", "x")], false, false, [], 1, 0, 0, TimeSpan.Zero));
        // This file on the fake file system is what ties the hint's folder to the title, so it
        // becomes the sole launch choice and the title counts as installed.
        shell.Env.Files.Files.Add(@"D:\Other\GameA\game-a.exe");
        await shell.Run(c => { c.AddToLibrary(c.FindCatalogItem(TestData.Scope)!); return Task.CompletedTask; });
        var (choices, _) = await shell.Run(c => c.ReadLaunchChoicesAsync(TestData.Scope, false));
        Assert.Equal([@"D:\Other\GameA\game-a.exe"], choices);
        Assert.True(await shell.Read(c => c.IsInstalled(TestData.Scope)));
    }

    [Fact]
    public async Task ManualApplicationsAreExecutableNamesOnly()
    {
        await using var shell = await Shell.StartAsync();
        // A path ending in .EXE is accepted and kept as a lowercase file name; a .txt path is
        // refused. Adding foo.exe again still leaves a single saved entry, and removal ignores
        // case.
        Assert.True(await shell.Read(c => c.AddManualApplication(@"C:\Games\Foo\Foo.EXE")));
        Assert.False(await shell.Read(c => c.AddManualApplication(@"C:\Games\readme.txt")));
        await shell.Read(c => c.AddManualApplication("foo.exe"));
        Assert.Equal(["foo.exe"], ((MemoryManualApplications)shell.Env.ManualApplications).Saved);
        await shell.Run(c => { c.RemoveManualApplication("FOO.exe"); return Task.CompletedTask; });
        Assert.Empty(await shell.Read(c => c.ManualApplications));
    }

    [Fact]
    public async Task ALaunchStartsTheChosenExecutableAndRemembersIt()
    {
        await using var shell = await Shell.StartAsync();
        shell.Env.Files.Files.Add(@"C:\Games\GameA\game-a.exe");
        await shell.Run(c =>
        {
            c.AddToLibrary(c.FindCatalogItem(TestData.Scope)!);
            // Confirming the folder lets ReadLaunchChoicesAsync report game-a.exe there as a
            // complete set of choices. Launching it records the path as launched and as the
            // entry's LaunchExecutablePath.
            c.ConfirmDirectory(TestData.Scope, @"C:\Games\GameA");
            return Task.CompletedTask;
        });
        var (choices, complete) = await shell.Run(c => c.ReadLaunchChoicesAsync(TestData.Scope, false));
        Assert.Equal([@"C:\Games\GameA\game-a.exe"], choices);
        Assert.True(complete);
        Assert.Equal(OpStatus.Done, (await shell.Run(c => c.LaunchGameAsync(TestData.Scope, choices[0]))).Status);
        Assert.Equal([@"C:\Games\GameA\game-a.exe"], shell.Env.Launched);
        Assert.Equal(@"C:\Games\GameA\game-a.exe", (await shell.Read(c => c.FindLibrary(TestData.Scope)))!.LaunchExecutablePath);
        Assert.Equal("GAME_LAUNCHED", (await shell.Read(c => c.LastNotice("library")))!.Code);
    }
}
