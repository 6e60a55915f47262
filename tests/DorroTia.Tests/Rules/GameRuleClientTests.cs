/*
 * Tests the rule client against RuleServer, a loopback HttpListener that answers fixed paths from
 * a table, records each requested path and can add an image timestamp header. StartServer serves a
 * catalogue index built from RuleJson with its game id set to g1, the rule body itself, a short
 * image body and a 410 for a retired game. The main test carries the downloaded data into
 * GameRuleStore and CurrentGameImages under a temp folder. It reopens the store to show the data
 * persisted, then compiles the stored process policy to check path matching. The other tests cover
 * status handling and the IPv4-only control connection.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using DorroTia.Rules.Core;

namespace DorroTia.Tests.Rules;

/// <summary>A rule server on 127.0.0.1 that answers each path from a table; unknown paths get 404.</summary>
sealed class RuleServer : IDisposable
{
    /// <summary>
    /// Closed by Dispose, which makes the pending GetContextAsync throw and ends Serve.
    /// </summary>
    readonly HttpListener listener = new();
    /// <summary>
    /// Maps an absolute request path to its status, body and optional X-Image-Updated-At value.
    /// </summary>
    readonly Dictionary<string, (int Status, byte[] Body, string? ImageUpdatedAt)> routes;
    /// <summary>
    /// Paths in arrival order; Serve locks the list while adding to it.
    /// </summary>
    public List<string> Requests { get; } = [];
    public Uri Origin { get; }

    public RuleServer(Dictionary<string, (int, byte[], string?)> routes)
    {
        this.routes = routes;
        // Binding port 0 lets the system pick a free port; the probe is stopped so HttpListener
        // can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Origin = new Uri($"http://127.0.0.1:{port}/");
        listener.Prefixes.Add(Origin.ToString());
        listener.Start();
        // Serving runs in the background, so the constructor returns as soon as the listener has
        // started.
        _ = Task.Run(Serve);
    }

    async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            // Closing the listener surfaces as one of these two exceptions, which ends the loop
            // quietly.
            try { context = await listener.GetContextAsync(); }
            catch (Exception error) when (error is HttpListenerException or ObjectDisposedException) { return; }
            var path = context.Request.Url!.AbsolutePath;
            lock (Requests) Requests.Add(path);
            // Unknown paths get 404 with an empty body and no header.
            var (status, body, updatedAt) = routes.TryGetValue(path, out var route) ? route : (404, [], null);
            context.Response.StatusCode = status;
            if (updatedAt is not null) context.Response.Headers["X-Image-Updated-At"] = updatedAt;
            await context.Response.OutputStream.WriteAsync(body);
            // Closing the response sends it; each request finishes before the next is awaited, so
            // requests are served one at a time.
            context.Response.Close();
        }
    }

    public void Dispose() => listener.Close();
}

public class GameRuleClientTests
{
    /// <summary>
    /// The route is null and only a process policy is given, so PROCESS is the one mode offered.
    /// future_field is an unknown member that reading must tolerate.
    /// </summary>
    internal const string RuleJson = """
        {"kind":"game_rule","schema_version":1,"game_id":"ignored","display_name":"Game One",
         "supports_network_acceleration":true,"rules_updated_at":"2026-01-02T03:04:05.500Z",
         "image":{"asset_id":"cover-1","updated_at":"2026-01-01T00:00:00Z","kind":"cover"},
         "recognition":{"processes":[{"relative_path":"bin/game.exe","role":"Gameplay","path_match":"ExactRelativePath"}]},
         "scopes":[{"scope_id":"g1-global","variant_id":"global","variant_name":"Global","scope_name":"All",
           "state":"ACTIVE","process_updated_at":"2026-01-02T03:04:05Z","route_updated_at":"2026-01-02T03:04:05Z",
           "process":{"terms":[{"all":{"executable_name":"game.exe","image_path_suffix":"bin/game.exe"},"ancestors":[]}],
                      "exclusions":[]},
           "route":null}],
         "future_field":{"skipped":true}}
        """;

    static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];

    static RuleServer StartServer()
    {
        // The index entry is derived from the parsed body, so its rules timestamp equals the one
        // in the body the store later receives.
        var document = GameRuleParser.Read(Encoding.UTF8.GetBytes(RuleJson)) with { GameId = "g1" };
        var index = new GameRuleIndex { Games = [document.ToIndex()] };
        return new RuleServer(new()
        {
            ["/rules/v3/games"] = (200, GameRuleParser.Serialize(index), null),
            ["/rules/v3/games/g1/rules"] = (200, Encoding.UTF8.GetBytes(RuleJson), null),
            ["/rules/v3/images/g1"] = (200, Png, "2026-01-01T00:00:00+00:00"),
            ["/rules/v3/games/retired/rules"] = (410, [], null),
        });
    }

    [Fact]
    public async Task DownloadsCatalogueBodyAndImageThenStoresAndMatchesTheProcessPolicy()
    {
        using var server = StartServer();
        var folder = Directory.CreateTempSubdirectory("dorrotia-rules-").FullName;
        try
        {
            using var client = new GameRuleClient(server.Origin);
            // The catalogue is fetched twice, once as the raw index and once as scope views, which
            // is why the request log starts with two index paths.
            var index = await client.ListIndexAsync(CancellationToken.None);
            var view = Assert.Single(await client.ListAsync(CancellationToken.None));
            Assert.Equal(("g1-global", "g1"), (view.ScopeId, view.GameId));
            Assert.Equal(["PROCESS"], view.AvailableModes);

            var body = await client.ReadAsync("g1", CancellationToken.None);
            var image = await client.ReadImageAsync("g1", CancellationToken.None);
            using (var store = new GameRuleStore(Path.Combine(folder, "rules")))
            {
                store.SetIndex(index);
                // Setting the index alone does not make g1 current; the body with the same rules
                // timestamp must be stored first.
                Assert.False(store.IsCurrent("g1", index.Games[0].RulesUpdatedAt));
                store.Replace("g1", body!);
                Assert.True(store.IsCurrent("g1", index.Games[0].RulesUpdatedAt));
            }
            var images = new CurrentGameImages(Path.Combine(folder, "covers"));
            // The image's UpdatedAt comes from the X-Image-Updated-At header the server sent with
            // it.
            images.Replace("g1", view.ImageAssetId, image.Content, image.UpdatedAt!);

            // A new store reads back what was kept on disk.
            using var reopened = new GameRuleStore(Path.Combine(folder, "rules"));
            Assert.Equal("Game One", Assert.Single(reopened.Documents).DisplayName);
            Assert.True(reopened.CanSelectNetwork("g1-global"));
            // The kept image agrees with the view, so no new download is needed.
            Assert.False(images.NeedsUpdate(view));
            // The image is kept under the game id with a .png extension, byte for byte as
            // downloaded.
            Assert.Equal(Png, File.ReadAllBytes(Path.Combine(folder, "covers", "g1.png")));

            var policy = CompiledProcessPolicy.Read(reopened.Read("g1-global")!.Value);
            var condition = Assert.Single(policy.Terms).All;
            // Executable names match regardless of case, and the bin/game.exe suffix matches a
            // backslash path only across a folder boundary, so mybin\game.exe fails.
            Assert.True(condition.Matches("GAME.exe", @"D:\Games\One\bin\game.exe"));
            Assert.False(condition.Matches("game.exe", @"D:\Games\One\mybin\game.exe"));
            // Two index reads, one body read and one image read, in that order.
            Assert.Equal(["/rules/v3/games", "/rules/v3/games", "/rules/v3/games/g1/rules", "/rules/v3/images/g1"],
                server.Requests);
        }
        finally
        {
            // Removes the stored rules and covers even when an assertion fails.
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task GoneBodyIsNullAndOtherFailuresThrow()
    {
        using var server = StartServer();
        using var client = new GameRuleClient(server.Origin);
        // A 410 body reads as null, while a missing image's 404 throws with the status code kept
        // on the exception.
        Assert.Null(await client.ReadAsync("retired", CancellationToken.None));
        var missing = await Assert.ThrowsAsync<HttpRequestException>(() => client.ReadImageAsync("nope", CancellationToken.None));
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
    }

    [Fact]
    public async Task ControlConnectionsRequireIPv4()
    {
        using var client = new GameRuleClient(new Uri("http://[::1]:9/"));
        var error = await Assert.ThrowsAnyAsync<HttpRequestException>(() => client.ListIndexAsync(CancellationToken.None));
        var codes = new List<string>();
        // The refusal code may sit on any exception in the inner chain, so every message is
        // collected.
        for (Exception? current = error; current is not null; current = current.InnerException) codes.Add(current.Message);
        Assert.Contains("CONTROL_IPV4_REQUIRED", codes);
    }
}
