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
}
