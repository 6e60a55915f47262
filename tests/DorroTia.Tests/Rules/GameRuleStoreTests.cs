/*
 * Tests GameRuleStore and CurrentGameImages on a fresh temp folder per test, removed in Dispose.
 * Body rewrites the shared RuleJson's rules timestamp and network support flag by text
 * replacement. Entry builds an index entry from that body with one scope named after the game. The
 * tests cover paths and links that leave the folder, reporting and clearing of unreadable index
 * and body files, instant-based timestamp comparison, index paging and network selection, and
 * image replacement and pruning.
 */
using System.Text;
using System.Text.Json;
using DorroTia.Rules.Core;

namespace DorroTia.Tests.Rules;

public sealed class GameRuleStoreTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("dorrotia-store-").FullName;
    string Rules => Path.Combine(folder, "rules");

    /// <summary>
    /// Replacements are plain text edits, so the default timestamp and the flag text must stay
    /// spelled exactly as in RuleJson.
    /// </summary>
    static byte[] Body(string updatedAt = "2026-01-02T03:04:05.500Z", bool supported = true) =>
        Encoding.UTF8.GetBytes(GameRuleClientTests.RuleJson
            .Replace("2026-01-02T03:04:05.500Z", updatedAt)
            .Replace("\"supports_network_acceleration\":true", $"\"supports_network_acceleration\":{(supported ? "true" : "false")}"));

    /// <summary>
    /// Scopes are replaced with one ACTIVE scope called the game id plus -s that offers PROCESS;
    /// members lists the games an application entry stands for.
    /// </summary>
    static GameRuleIndexEntry Entry(string gameId, string kind = "product", bool supported = true, params string[] members) =>
        GameRuleParser.Read(Body()).ToIndex() with
        {
            GameId = gameId, EntryKind = kind, SupportsNetworkAcceleration = supported, MemberGameIds = members,
            Scopes = [new(gameId + "-s", "v", "V", "S", ["PROCESS"], "ACTIVE", "", "")],
        };

    [Fact]
    public void PathsThatLeaveTheFolderAreRefused()
    {
        using var store = new GameRuleStore(Rules);
        // Refused before writing, so nothing appears next to the store folder.
        var error = Assert.Throws<InvalidDataException>(() => store.Replace("../outside", Body()));
        Assert.Equal("GAME_RULE_PATH_OUTSIDE_DIRECTORY", error.Message);
        Assert.False(File.Exists(Path.Combine(folder, "outside.json")));

        // A link inside the folder that points outside it is refused too.
        File.WriteAllBytes(Path.Combine(folder, "elsewhere.json"), Body());
        // The link's name is inside the folder but its target is not, so the check must follow the
        // resolved target.
        File.CreateSymbolicLink(Path.Combine(Rules, "linked.json"), Path.Combine(folder, "elsewhere.json"));
        Assert.Throws<InvalidDataException>(() => store.ReadDocument("linked"));
    }

    [Fact]
    public void UnreadableIndexLeavesNoCatalogueUntilANewIndexIsSet()
    {
        // With no files at all, the catalogue counts as available and empty.
        using (var empty = new GameRuleStore(Rules))
            Assert.True(empty.GameListAvailable && empty.Index.Games.Length == 0);
        Directory.CreateDirectory(Rules);
        // Truncated JSON makes the index unreadable when the store opens.
        File.WriteAllText(Path.Combine(Rules, "index.json"), "{");
        using var store = new GameRuleStore(Rules);
        Assert.False(store.GameListAvailable);
        Assert.True(store.HasReadFailures);
        // Games throws, wrapping the parse error, rather than returning an empty list.
        var error = Assert.Throws<InvalidDataException>(() => store.Games);
        Assert.IsAssignableFrom<JsonException>(error.InnerException);

        // A new index replaces the broken one and clears the read failure.
        store.SetIndex(new GameRuleIndex { Games = [Entry("g1")] });
        Assert.Equal("g1-s", Assert.Single(store.Games).ScopeId);
        Assert.False(store.HasReadFailures);
    }

    [Fact]
    public void BrokenBodyIsReportedAndLeftOutOfDocumentsUntilReplaced()
    {
        using var store = new GameRuleStore(Rules);
        store.SetIndex(new GameRuleIndex { Games = [Entry("g1"), Entry("g2")] });
        store.Replace("g1", Body());
        // Written by hand so the store's own write path is bypassed.
        File.WriteAllText(Path.Combine(Rules, "g2.json"), "not json");

        // The broken body throws the raw parse error; afterwards g2 is listed among read failures
        // and Documents leaves it out.
        Assert.Throws<JsonException>(() => store.ReadDocument("g2"));
        Assert.Equal("g2", Assert.Single(store.ReadFailures).GameId);
        Assert.Equal("g1", Assert.Single(store.Documents).GameId);

        // Replacing the body clears its failure and brings it back into Documents.
        store.Replace("g2", Body());
        Assert.Equal(2, store.Documents.Count);
        Assert.False(store.HasReadFailures);
    }

    [Fact]
    public void IsCurrentComparesInstantsAndFractionsNotText()
    {
        using var store = new GameRuleStore(Rules);
        store.Replace("g1", Body("2026-01-02T03:04:05.500Z"));
        // The same instant at another offset, with a shorter fraction, counts as current. One
        // millisecond later does not, nor does a space-separated form, nor a game with no body.
        Assert.True(store.IsCurrent("g1", "2026-01-02T11:04:05.5+08:00"));
        Assert.False(store.IsCurrent("g1", "2026-01-02T03:04:05.501Z"));
        Assert.False(store.IsCurrent("g1", "2026-01-02 03:04:05Z"));
        Assert.False(store.IsCurrent("missing", "2026-01-02T03:04:05.500Z"));
    }

    [Fact]
    public void LookupsPagingAndNetworkSelectionFollowTheIndexAndTheBody()
    {
        using var store = new GameRuleStore(Rules);
        store.SetIndex(new GameRuleIndex
        {
            Games = [Entry("c"), Entry("a", supported: false), Entry("b"), Entry("suite", "application", true, "a")],
        });
        // Paging starts after the given scope id, excluding it, in sorted order: after a-s the
        // next two are b-s and c-s.
        Assert.Equal(["b-s", "c-s"], store.PageAfter("a-s", 2).Select(g => g.ScopeId));
        Assert.Equal("b", store.FindGame("b-s")!.GameId);
        // An application of one member follows that member's support.
        Assert.False(store.Find("suite-s")!.SupportsNetworkAcceleration);

        // Network selection also needs the stored body to allow it: b is supported in the index
        // but its body says no, and a is unsupported in the index and has no body.
        store.Replace("b", Body(supported: false));
        store.Replace("c", Body());
        Assert.False(store.CanSelectNetwork("b-s"));
        Assert.True(store.CanSelectNetwork("c-s"));
        Assert.False(store.CanSelectNetwork("a-s"));
    }

    [Fact]
    public void ImagesKeepOneFileInsideTheirFolder()
    {
        var images = new CurrentGameImages(Path.Combine(folder, "covers"));
        // Each game keeps one image file, so the second replace with different content switches g1
        // to .jpg and removes the .png.
        images.Replace("g1", "a1", [0x89, 1], "2026-01-01T00:00:00Z");
        images.Replace("g1", "a2", [0xFF, 0xD8], "2026-01-01T00:00:00Z");
        images.Replace("old", "a3", [0xFF], "2026-01-01T00:00:00Z");
        Assert.Equal("g1.jpg", images.Find("g1")!.FileName);
        Assert.False(File.Exists(Path.Combine(folder, "covers", "g1.png")));
        Assert.Throws<InvalidDataException>(() => images.Replace("../g1", "a", [1], ""));

        // With only g1 kept, old's files are deleted and g1's image and its .json record remain.
        images.RetainCurrent([], ["g1"]);
        Assert.Equal(["g1.jpg", "g1.json"], Directory.GetFiles(Path.Combine(folder, "covers")).Select(Path.GetFileName).Order());
    }

    public void Dispose() => Directory.Delete(folder, true);
}
