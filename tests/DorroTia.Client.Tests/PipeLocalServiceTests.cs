using System.IO.Pipes;
using DorroTia.Client.Contracts;
using DorroTia.Client.Core;
using DorroTia.Client.Product.Services;

namespace DorroTia.Client.Tests;

public class PipeLocalServiceTests
{
    /// <summary>Serves one request per connection on a pipe of its own, as the service does.</summary>
    static async Task ServeAsync(string name, Func<LocalIpcRequest, LocalIpcResponse> answer, CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            await using var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try
            {
                await pipe.WaitForConnectionAsync(stop);
                var request = LocalIpcJson.Deserialize<LocalIpcRequest>((await LocalIpcFraming.ReadFrameAsync(pipe, stop))!);
                await LocalIpcFraming.WriteFrameAsync(pipe, LocalIpcJson.Serialize(answer(request) with
                    { ProtocolVersion = LocalIpcProtocol.ProtocolVersion, Operation = request.Operation }), stop);
            }
            catch (OperationCanceledException) { return; }
        }
    }

    static LocalIpcResponse Chunk(byte[] content, int offset, string revision) => new()
    {
        Operation = LocalIpcOperation.GetGameRuleContent, Success = true, ErrorCode = LocalIpcErrorCode.None, Message = "OK",
        GameRuleContent = new GameRuleContentChunk("game-a", revision, offset, content.Length, content[offset..Math.Min(content.Length, offset + 4)]),
    };

    [Fact]
    public async Task RuleContentIsReadChunkByChunkFromOneRevision()
    {
        var content = "0123456789"u8.ToArray();
        var revisions = new Queue<string>(["r1", "r1", "r1", "r1", "r2"]);
        var offsets = new List<int>();
        var name = "dorrotia-client-test-" + Guid.NewGuid().ToString("N");
        using var stop = new CancellationTokenSource();
        var serving = ServeAsync(name, request =>
        {
            offsets.Add(request.GameRuleContent!.Offset);
            return Chunk(content, request.GameRuleContent.Offset, revisions.Dequeue());
        }, stop.Token);
        var local = new PipeLocalService(new NamedPipeClientService(name, null));
        Assert.Equal(content, await local.ReadGameRuleContentAsync("game-a"));
        Assert.Equal([0, 4, 8], offsets);
        // The content changes between chunks: the read is refused, not stitched together.
        await Assert.ThrowsAsync<LocalIpcProtocolException>(() => local.ReadGameRuleContentAsync("game-a"));
        stop.Cancel();
        await serving;
    }
}
