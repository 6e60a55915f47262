/*
 * Tests PipeLocalService against a ServicePipe test server, which answers each request through the
 * given function and keeps every request it received. One test reads rule content chunk by chunk;
 * the other reads process instances across pages.
 */
using DorroTia.Client.Contracts;
using DorroTia.Client.Core;
using DorroTia.Client.Product.Services;
using DorroTia.Tests.Product;

namespace DorroTia.Client.Tests;

public class PipeLocalServiceTests
{
    [Fact]
    public async Task RuleContentIsReadChunkByChunkFromOneRevision()
    {
        var content = "0123456789"u8.ToArray();
        // Each chunk reply takes the next revision. The first read asks for offsets 0, 4 and 8 (4,
        // 4 and 2 bytes), all under r1. The second read gets r1 and then r2, so it is refused.
        var revisions = new Queue<string>(["r1", "r1", "r1", "r1", "r2"]);
        // Serves one request per connection on a pipe of its own, as the service does.
        await using var server = new ServicePipe(request => ServicePipe.Ok(request) with
        {
            GameRuleContent = new GameRuleContentChunk("game-a", revisions.Dequeue(), request.GameRuleContent!.Offset, content.Length,
                content[request.GameRuleContent.Offset..Math.Min(content.Length, request.GameRuleContent.Offset + 4)]),
        });
        var local = new PipeLocalService(new NamedPipeClientService(server.Name, null));
        Assert.Equal(content, await local.ReadGameRuleContentAsync("game-a"));
        Assert.Equal([0, 4, 8], server.Requests.Select(r => r.GameRuleContent!.Offset));
        // The content changes between chunks: the read is refused, not stitched together.
        await Assert.ThrowsAsync<LocalIpcProtocolException>(() => local.ReadGameRuleContentAsync("game-a"));
    }

    [Fact]
    public async Task ProcessInstancesAreReadPageByPage()
    {
        // The first request carries no cursor and gets process 1 with cursor page-2. The request
        // with page-2 gets process 2 and a null cursor, which ends the read.
        ProcessGameInstance Instance(uint id) => new(new(id, DateTime.UnixEpoch.Ticks + id), "game-a.exe", @"C:\Games\GameA\game-a.exe");
        await using var server = new ServicePipe(request => request.CatalogCursor is null
            ? new ProcessGameInstancesPage([Instance(1)], "page-2").ToResponse()
            : new ProcessGameInstancesPage([Instance(2)], null).ToResponse());
        var local = new PipeLocalService(new NamedPipeClientService(server.Name, null));
        Assert.Equal([1u, 2u], (await local.GetProcessGameInstancesAsync("scope-a")).Select(i => i.Instance.ProcessId));
        Assert.Equal([null, "page-2"], server.Requests.Select(r => r.CatalogCursor));
    }
}
