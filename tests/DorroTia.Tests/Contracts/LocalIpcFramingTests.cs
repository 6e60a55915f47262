/*
 * Tests the local IPC wire format: length-prefixed frames carrying UTF-8 JSON, plus the JSON rules
 * for requests, responses and tunnel status. A request goes through Serialize, WriteFrameAsync,
 * ReadFrameAsync and Deserialize and must come back unchanged. Every bad frame must surface as a
 * FrameProtocolException, and its error code and truncation flag are checked. The JSON tests pin
 * enum values to strict strings and check that the default selection mode is left out.
 */
using System.Text;
using System.Text.Json;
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
        // With the stream at its end, a clean end of input between frames reads as null rather
        // than as an error.
        Assert.Null(await LocalIpcFraming.ReadFrameAsync(stream, CancellationToken.None));
    }

    /// <summary>
    /// Uses the given bytes as the whole stream and expects the read to throw. As the inputs show,
    /// the first four bytes are the payload length, least significant byte first.
    /// </summary>
    static Task<FrameProtocolException> ReadFails(params byte[] bytes) =>
        Assert.ThrowsAsync<FrameProtocolException>(() =>
            LocalIpcFraming.ReadFrameAsync(new MemoryStream(bytes), CancellationToken.None));

    [Fact]
    public async Task TruncatedHeaderAndPayloadAreMalformedAndTruncated()
    {
        // Two bytes cannot complete the four-byte length. A declared length of 5 followed by only
        // two payload bytes runs out early. Both cases are flagged as truncated.
        var header = await ReadFails(5, 0);
        Assert.Equal((LocalIpcErrorCode.MalformedFrame, true), (header.ErrorCode, header.IsTruncated));
        var payload = await ReadFails(5, 0, 0, 0, (byte)'{', (byte)'}');
        Assert.Equal((LocalIpcErrorCode.MalformedFrame, true), (payload.ErrorCode, payload.IsTruncated));
    }

    [Fact]
    public async Task ZeroAndUnrepresentableLengthsAreTooLarge()
    {
        // An all-ones length and a zero length are both refused as too large. Writing an empty
        // payload fails the same way, so a frame must carry at least one byte.
        Assert.Equal(LocalIpcErrorCode.FrameTooLarge, (await ReadFails(0xFF, 0xFF, 0xFF, 0xFF)).ErrorCode);
        Assert.Equal(LocalIpcErrorCode.FrameTooLarge, (await ReadFails(0, 0, 0, 0)).ErrorCode);
        var empty = await Assert.ThrowsAsync<FrameProtocolException>(() =>
            LocalIpcFraming.WriteFrameAsync(new MemoryStream(), ReadOnlyMemory<byte>.Empty, CancellationToken.None));
        Assert.Equal(LocalIpcErrorCode.FrameTooLarge, empty.ErrorCode);
    }

    [Fact]
    public async Task InvalidUtf8IsRefusedRatherThanReplaced()
    {
        // The two-byte payload is complete, so the frame is not truncated. The bytes are not valid
        // UTF-8, though, and are refused rather than decoded with replacement characters.
        var error = await ReadFails(2, 0, 0, 0, 0xC3, 0x28);
        Assert.Equal((LocalIpcErrorCode.MalformedFrame, false), (error.ErrorCode, error.IsTruncated));
    }

    [Fact]
    public void OperationNamesAreStrictStrings()
    {
        // An unrecognised operation name maps to Unknown instead of throwing, and it is written
        // back as the string "Unknown".
        var unknown = LocalIpcJson.Deserialize<LocalIpcRequest>(
            Encoding.UTF8.GetBytes("""{"operation":"LaunchMissiles","protocolVersion":16}"""));
        Assert.Equal(LocalIpcOperation.Unknown, unknown.Operation);
        Assert.Contains("\"Unknown\"", Encoding.UTF8.GetString(LocalIpcJson.Serialize(unknown)));
        // An operation sent as a number, under a differently cased property name (so missing), or an
        // error code sent as a number is refused.
        Assert.Throws<JsonException>(() => LocalIpcJson.Deserialize<LocalIpcRequest>("""{"operation":0}"""u8));
        Assert.Throws<JsonException>(() => LocalIpcJson.Deserialize<LocalIpcRequest>("""{"Operation":"GetServiceStatus"}"""u8));
        Assert.Throws<JsonException>(() => LocalIpcJson.Deserialize<LocalIpcResponse>(
            """{"operation":"GetServiceStatus","success":true,"errorCode":3,"message":""}"""u8));
    }

    [Fact]
    public void ManagedTunnelStatusOmitsManualSelectionModeAndDefaultsItBack()
    {
        // Manual is the default selection mode: it is left out of the JSON and restored on
        // reading, while any other mode is written out.
        var status = new ManagedTunnelStatus { RuntimeState = "Idle", SelectedApplications = [] };
        var json = Encoding.UTF8.GetString(LocalIpcJson.Serialize(status));
        Assert.DoesNotContain("selectionMode", json);
        Assert.Equal("Manual", LocalIpcJson.Deserialize<ManagedTunnelStatus>(Encoding.UTF8.GetBytes(json)).SelectionMode);
        Assert.Contains("\"selectionMode\":\"Automatic\"",
            Encoding.UTF8.GetString(LocalIpcJson.Serialize(status with { SelectionMode = "Automatic" })));
    }
}
