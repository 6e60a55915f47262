/*
 * Tests the local connection controller and the named-pipe client against ServicePipe, an
 * in-process pipe server that records each request and answers it through a handler. Service
 * builds a stateful handler: a start stores its operation key, a stop counts only when it carries
 * that key, and status replies switch from active to idle once that happens. Trust decides whether
 * the client accepts the server before it sends anything.
 */
using System.IO.Pipes;
using DorroTia.Client.Contracts;
using DorroTia.Client.Product.Services;

namespace DorroTia.Tests.Product;

sealed class Credentials : IUserSessionCredentialSource
{
    public UserSessionCredentials GetSessionCredentials() => new("https://product.test", "account-1", "device-1", "token-1");
}

sealed class Trust(bool trusted) : IServiceServerIdentityVerifier
{
    /// <summary>
    /// Gives the same answer for every pipe, so each test picks a trusted or an untrusted server.
    /// </summary>
    public bool IsTrusted(NamedPipeClientStream pipe) => trusted;
}

public class LocalConnectionTests
{
    const string Identity = "0123456789abcdef0123456789abcdef";

    /// <summary>The service side of one connect: the identity, an accepted start, then a connected and later idle status.</summary>
    static Func<LocalIpcRequest, LocalIpcResponse> Service(LocalIpcErrorCode? refuseStart = null)
    {
        // State captured by the handler and shared by all requests to one server: the key from the
        // start request and whether a stop arrived with it.
        string? key = null; var stopped = false;
        // Start stores its key and answers OK only when that key is non-null; Stop sets stopped to
        // whether its key equals the stored one and answers OK only then. Any other unmatched
        // operation gets UnknownOperation.
        return request => request.Operation switch
        {
            LocalIpcOperation.GetConnectionIdentityStatus => ServicePipe.Ok(request) with
            { IdentityStatus = new() { HasPreparedIdentity = true, LocalIdentityId = Identity } },
            LocalIpcOperation.StartUserSession when refuseStart is { } code => ServicePipe.Ok(request) with
            { Success = false, ErrorCode = code, Message = "refused" },
            LocalIpcOperation.StartUserSession => (key = request.UserSessionStart!.OperationKey) is { } ? ServicePipe.Ok(request) : null!,
            LocalIpcOperation.StopUserSession => (stopped = request.UserSessionOperationKey == key) ? ServicePipe.Ok(request) : null!,
            LocalIpcOperation.GetManagedTunnelStatus => ServicePipe.Ok(request) with
            {
                ManagedTunnelStatus = new()
                {
                    RuntimeState = stopped ? "Idle" : "Active", SelectedApplications = ["game.exe"],
                    OperationLocalIdentityId = Identity,
                    Binding = stopped ? null : new() { SessionId = "s-1", ClientIPv4 = "10.0.0.2", PeerPublicKey = "k", EndpointIPv4 = "192.0.2.1", EndpointPort = 51820 },
                    UserSession = new() { OperationKey = key!, Phase = stopped ? "Idle" : "Connected", SessionId = "s-1" },
                },
            },
            _ => ServicePipe.Ok(request) with { Success = false, ErrorCode = LocalIpcErrorCode.UnknownOperation, Message = "unknown" },
        };
    }

    [Fact]
    public async Task ConnectAndStopRunThroughThePipeClient()
    {
        await using var server = new ServicePipe(Service());
        await using var controller = new LocalConnectionController(new NamedPipeClientService(server.Name, new Trust(true)), new Credentials());

        // Connecting reports AwaitingSession; only after a status refresh sees the Connected phase
        // does the controller's state become Connected.
        var started = await controller.ConnectAsync(new ConnectIntent { RouteId = "route-1", SelectedApplications = ["game.exe"] });
        Assert.Equal(LocalConnectionOperationOutcome.Succeeded, started.Outcome);
        Assert.Equal(LocalConnectionState.AwaitingSession, started.State);
        await controller.RefreshStatusAsync();
        Assert.Equal(LocalConnectionState.Connected, controller.State);

        var stopped = await controller.StopAsync();
        Assert.Equal(LocalConnectionState.Idle, stopped.State);
        // The start request carries the protocol version, the caller's process creation time, the
        // route, the identity from the status call and the account from the credentials.
        var start = server.Requests.Single(r => r.Operation == LocalIpcOperation.StartUserSession);
        Assert.Equal(LocalIpcProtocol.ProtocolVersion, start.ProtocolVersion);
        Assert.NotNull(start.CallerProcessCreationTimeFileTime);
        Assert.Equal(("route-1", Identity, "account-1"), (start.UserSessionStart!.RouteId, start.UserSessionStart.LocalIdentityId, start.UserSessionStart.Credentials.AccountId));
        // The stop reuses the controller's operation key, which is also what lets the fake service
        // report the session as idle.
        Assert.Equal(controller.OperationKey, server.Requests.Single(r => r.Operation == LocalIpcOperation.StopUserSession).UserSessionOperationKey);
    }

    [Fact]
    public async Task RefusedStartFailsAndLeavesNothingToStop()
    {
        await using var server = new ServicePipe(Service(LocalIpcErrorCode.UserSessionAlreadyExists));
        await using var controller = new LocalConnectionController(new NamedPipeClientService(server.Name, new Trust(true)), new Credentials());

        var result = await controller.ConnectAsync(new ConnectIntent { RouteId = "route-1" });

        // A refused start yields Failed with the service's error code as text, and
        // LocalStatusUnconfirmed stays false.
        Assert.Equal((LocalConnectionOperationOutcome.Failed, LocalConnectionState.Failed, "UserSessionAlreadyExists"), (result.Outcome, result.State, result.ErrorCode));
        Assert.False(controller.LocalStatusUnconfirmed);
    }

    [Fact]
    public async Task UntrustedServiceIsUnreachable()
    {
        await using var server = new ServicePipe(Service());
        var untrusted = new NamedPipeClientService(server.Name, new Trust(false));
        // The untrusted client throws ClientServiceUnavailableException and sends no frame, so the
        // server records no request.
        await Assert.ThrowsAsync<ClientServiceUnavailableException>(() => untrusted.GetConnectionIdentityStatusAsync());
        Assert.Empty(server.Requests);

        await using var controller = new LocalConnectionController(untrusted, new Credentials());
        var result = await controller.ConnectAsync(new ConnectIntent { RouteId = "route-1" });
        // The controller turns that into SERVICE_UNREACHABLE at the PreparingIdentity stage.
        Assert.Equal(("SERVICE_UNREACHABLE", "PreparingIdentity"), (result.ErrorCode, result.FailureStage));
    }

    [Fact]
    public async Task MismatchedReplyIsAProtocolError()
    {
        // The reply names a different operation from the request, and the client rejects it with
        // LocalIpcProtocolException.
        await using var server = new ServicePipe(request => ServicePipe.Ok(request) with { Operation = LocalIpcOperation.GetDiagnostics });
        var client = new NamedPipeClientService(server.Name, null);
        await Assert.ThrowsAsync<LocalIpcProtocolException>(() => client.GetServiceStatusAsync());
    }
}
