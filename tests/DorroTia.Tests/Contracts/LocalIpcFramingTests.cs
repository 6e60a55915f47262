using DorroTia.Client.Contracts;

namespace DorroTia.Tests.Contracts;

public class LocalIpcFramingTests
{
    [Fact]
    public async Task RequestRoundTripsThroughFrameAndJson()
    {
        var request = new LocalIpcRequest
        {
            ProtocolVersion = LocalIpcProtocol.ProtocolVersion,
            Operation = LocalIpcOperation.GetServiceStatus,
            LocalIdentityId = "id-1",
            SelectedApplications = ["C:\\Games\\game.exe"],
        };
        using var stream = new MemoryStream();
        await LocalIpcFraming.WriteFrameAsync(stream, LocalIpcJson.Serialize(request), CancellationToken.None);
        stream.Position = 0;
        var payload = await LocalIpcFraming.ReadFrameAsync(stream, CancellationToken.None);
        var read = LocalIpcJson.Deserialize<LocalIpcRequest>(payload);
        Assert.Equal(LocalIpcOperation.GetServiceStatus, read.Operation);
        Assert.Equal(request.SelectedApplications, read.SelectedApplications);
        Assert.Null(await LocalIpcFraming.ReadFrameAsync(stream, CancellationToken.None));
    }
}
