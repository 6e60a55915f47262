/*
 * Runs the local IPC server on a uniquely named pipe and talks to it the way clients do.
 * RunningServer starts the server with a given handler and caller-identity provider, and on
 * disposal it cancels the server and awaits it. SendRawAsync lets a test push arbitrary bytes as
 * one frame. The tests cover a status and diagnostics round trip, requests turned away before
 * reaching the handler, recovery from clients that send nothing, and the diagnostic buffer's
 * limits.
 */
using System.IO.Pipes;
using System.Text;
using DorroTia.Client.Contracts;
using DorroTia.Client.Product.Services;
using DorroTia.Client.Service;
using DorroTia.Stubs.ServiceHost;

namespace DorroTia.Tests.Host;

/// <summary>The service pipe as Program starts it, on a pipe name of the test's own.</summary>
sealed class RunningServer : IAsyncDisposable
{
    readonly CancellationTokenSource stop = new();
    readonly Task running;
    /// <summary>
    /// A fresh GUID per instance keeps servers that run at the same time from sharing a pipe name.
    /// </summary>
    public string Name { get; } = "dorrotia-host-test-" + Guid.NewGuid().ToString("N");

    public RunningServer(ILocalIpcRequestHandler handler, IPipeCallerIdentityProvider identity)
    {
        var server = new LocalIpcServer(() => PipeSecurityFactory.CreateServer(Name), handler, identity, new LocalCallerAuthorizer());
        running = server.RunAsync(stop.Token);
    }

    public NamedPipeClientService Client() => new(Name, null);

    /// <summary>Sends raw bytes as one frame and reads the one frame back.</summary>
    public async Task<LocalIpcResponse> SendRawAsync(byte[] payload)
    {
        // Each call opens its own connection, writes one frame and reads exactly one response
        // frame.
        await using var pipe = new NamedPipeClientStream(".", Name, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(5000);
        await LocalIpcFraming.WriteFrameAsync(pipe, payload, CancellationToken.None);
        return LocalIpcJson.Deserialize<LocalIpcResponse>((await LocalIpcFraming.ReadFrameAsync(pipe, CancellationToken.None))!);
    }

    /// <summary>
    /// Cancelling the token stops the server; awaiting its task lets any server failure surface in
    /// the test.
    /// </summary>
    public async ValueTask DisposeAsync() { stop.Cancel(); await running; }
}

public class LocalIpcServerTests
{
    /// <summary>
    /// Records each request that reaches it along with the calling process, under a lock because
    /// connections may be handled concurrently. The overload without a caller throws if used.
    /// </summary>
    sealed class RecordingHandler(BoundedDiagnosticBuffer diagnostics) : IAuthenticatedLocalIpcRequestHandler
    {
        public List<(LocalIpcOperation Operation, PipeProcessInstance? Caller)> Seen { get; } = [];
        public Task<LocalIpcResponse> HandleAsync(LocalIpcRequest request, CancellationToken cancellationToken) => throw new NotSupportedException();
        public Task<LocalIpcResponse> HandleAsync(LocalIpcRequest request, PipeCallerIdentity caller, CancellationToken cancellationToken)
        {
            lock (Seen) Seen.Add((request.Operation, caller.TryGetProcess(out var process) ? process : null));
            return Task.FromResult(new LocalIpcResponse
            {
                ProtocolVersion = LocalIpcProtocol.ProtocolVersion, Operation = request.Operation, Success = true,
                ErrorCode = LocalIpcErrorCode.None, Message = "OK", Diagnostics = diagnostics.Snapshot(),
            });
        }
    }

    [Fact]
    public async Task StatusAndDiagnosticsRequestsOverThePipeReachTheServiceHandler()
    {
        var diagnostics = new BoundedDiagnosticBuffer();
        diagnostics.Record("SERVICE_READY");
        var process = FakeProcess.Any();
        // The assertions below expect managed networking unsupported and an unprivileged process
        // from this handler in the test run.
        var handler = new ServiceRequestHandler(diagnostics, new WindowsPrivilegeEnvironment(),
            new EphemeralConnectionIdentityStore(new X25519KeyPairs()));
        await using var server = new RunningServer(handler, new FakeCallerIdentity(process));
        var client = server.Client();

        var status = (await client.GetServiceStatusAsync()).ServiceStatus!;
        var events = (await client.GetDiagnosticsAsync()).Diagnostics!.Events;

        Assert.Equal(("Idle", false, false), (status.ServiceState, status.ManagedNetworkingSupported, status.IsPrivilegedProcess));
        Assert.Equal("SERVICE_READY", Assert.Single(events).Message);
        // The connection's pins end with it; only what a handler retains stays open.
        Assert.Equal(0, process.OpenPins);
    }

    [Fact]
    public async Task RequestsTheServerCannotServeAreAnsweredWithoutReachingTheHandler()
    {
        var handler = new RecordingHandler(new BoundedDiagnosticBuffer());
        // The first server sees a non-interactive caller and rejects it as unauthorized. The
        // second sees an interactive caller but still rejects an older protocol version and
        // unparsable JSON. None of the three requests reach the handler.
        await using var server = new RunningServer(handler, new FakeCallerIdentity(FakeProcess.Any(), interactive: false));
        await using var trusted = new RunningServer(handler, new FakeCallerIdentity(FakeProcess.Any()));

        var unauthorized = await server.SendRawAsync(LocalIpcJson.Serialize(new LocalIpcRequest
            { ProtocolVersion = LocalIpcProtocol.ProtocolVersion, Operation = LocalIpcOperation.GetDiagnostics }));
        var oldProtocol = await trusted.SendRawAsync(LocalIpcJson.Serialize(new LocalIpcRequest
            { ProtocolVersion = LocalIpcProtocol.ProtocolVersion - 1, Operation = LocalIpcOperation.GetDiagnostics }));
        var malformed = await trusted.SendRawAsync(Encoding.UTF8.GetBytes("{\"operation\":"));

        Assert.Equal(LocalIpcErrorCode.Unauthorized, unauthorized.ErrorCode);
        Assert.Equal(LocalIpcErrorCode.UnsupportedProtocolVersion, oldProtocol.ErrorCode);
        Assert.Equal(LocalIpcErrorCode.MalformedFrame, malformed.ErrorCode);
        Assert.Empty(handler.Seen);
    }

    [Fact]
    public async Task ClientsThatSendNothingAreDroppedAndTheOthersStillServed()
    {
        var handler = new RecordingHandler(new BoundedDiagnosticBuffer());
        await using var server = new RunningServer(handler, new FakeCallerIdentity(FakeProcess.Any()));
        var silent = new List<NamedPipeClientStream>();
        var first = System.Diagnostics.Stopwatch.StartNew();
        // Fills every concurrent client slot with a connection that never sends a request.
        for (var i = 0; i < LocalIpcProtocol.MaxConcurrentClients; i++)
        {
            var pipe = new NamedPipeClientStream(".", server.Name, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(5000);
            silent.Add(pipe);
            // The slots free one by one: on Linux .NET's pipe instances share one socket, which closes
            // when all are dropped at once and resets the client waiting on it.
            await Task.Delay(400);
        }

        // Every slot holds a silent client until the request lifetime (5 s) drops it; the client's own
        // connect waits up to 5 s, so it starts 3 s after the first one.
        if (TimeSpan.FromSeconds(3) - first.Elapsed is var rest && rest > TimeSpan.Zero) await Task.Delay(rest);
        // The real request can only be served once a silent client is dropped and frees a slot. A
        // single recorded call shows that no silent client reached the handler.
        await server.Client().GetDiagnosticsAsync().WaitAsync(TimeSpan.FromSeconds(15));

        Assert.Single(handler.Seen);
        foreach (var pipe in silent) await pipe.DisposeAsync();
    }

    [Fact]
    public void DiagnosticsKeepTheLastEventsCutToTheMessageLimit()
    {
        var diagnostics = new BoundedDiagnosticBuffer();
        // Adds two more events than the buffer holds, each 300 characters longer than its index.
        // The oldest two are dropped, and every message is cut to the character limit.
        for (var i = 0; i < LocalIpcProtocol.MaxDiagnosticEvents + 2; i++) diagnostics.Record(i + new string('x', 300));

        var events = diagnostics.Snapshot().Events;

        Assert.Equal(LocalIpcProtocol.MaxDiagnosticEvents, events.Count);
        // The earliest event kept is the third recorded. Its sequence is 3, so numbering starts at
        // 1, and its message begins with its index 2.
        Assert.Equal((3L, "2xx"), (events[0].Sequence, events[0].Message[..3]));
        Assert.All(events, e => Assert.Equal(LocalIpcProtocol.MaxDiagnosticMessageChars, e.Message.Length));
    }
}
