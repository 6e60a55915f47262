using System.IO.Pipes;
using DorroTia.Client.Contracts;

namespace DorroTia.Tests.Product;

/// <summary>A service pipe started by the test: one frame in, one frame out per connection, answered by a handler.</summary>
sealed class ServicePipe : IAsyncDisposable
{
    readonly CancellationTokenSource stop = new();
    readonly Task serving;
    public string Name { get; } = "dorrotia-test-" + Guid.NewGuid().ToString("N");
    public List<LocalIpcRequest> Requests { get; } = [];

    public ServicePipe(Func<LocalIpcRequest, LocalIpcResponse> handle) => serving = Task.Run(() => Serve(handle));

    async Task Serve(Func<LocalIpcRequest, LocalIpcResponse> handle)
    {
        // The next instance listens before the connected one closes: on Linux .NET's pipe instances share
        // one socket, which closes with the last of them and resets a client already queued on it.
        var listening = Listen();
        try
        {
            while (!stop.IsCancellationRequested)
            {
                var pipe = listening;
                try { await pipe.WaitForConnectionAsync(stop.Token); }
                catch (OperationCanceledException) { return; }
                listening = Listen();
                await using (pipe)
                {
                    try
                    {
                        // A client that hangs up without sending (an untrusted server) leaves no request.
                        if (await LocalIpcFraming.ReadFrameAsync(pipe, stop.Token) is not { } frame) continue;
                        var request = LocalIpcJson.Deserialize<LocalIpcRequest>(frame);
                        lock (Requests) Requests.Add(request);
                        await LocalIpcFraming.WriteFrameAsync(pipe, LocalIpcJson.Serialize(handle(request)), stop.Token);
                    }
                    catch (OperationCanceledException) { return; }
                    catch (IOException) { }
                }
            }
        }
        finally { await listening.DisposeAsync(); }
    }

    NamedPipeServerStream Listen() => new(Name, PipeDirection.InOut, 2, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    public static LocalIpcResponse Ok(LocalIpcRequest request) => new()
    {
        ProtocolVersion = LocalIpcProtocol.ProtocolVersion, Operation = request.Operation,
        Success = true, ErrorCode = LocalIpcErrorCode.None, Message = "OK",
    };

    public async ValueTask DisposeAsync() { stop.Cancel(); await serving; }
}
