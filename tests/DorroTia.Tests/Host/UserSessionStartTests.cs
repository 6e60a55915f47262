using System.Text.Json;
using DorroTia.Client.Contracts;
using DorroTia.Client.Product.Services;
using DorroTia.Client.Service;
using DorroTia.Client.Service.ProcessTree;
using DorroTia.Tests.Product;
using DorroTia.Stubs.ServiceHost;
using Microsoft.Extensions.DependencyInjection;

namespace DorroTia.Tests.Host;

/// <summary>
/// A user session started through the coordinator as the pipe handler starts it, against the control
/// server stand-in on 127.0.0.1, with a fake data plane backend and a fake caller process.
/// </summary>
public sealed class UserSessionStartTests : IDisposable
{
    const string Email = "player@example.com";
    readonly EphemeralConnectionIdentityStore identities = new(new X25519KeyPairs());
    readonly FakeBackend backend = new();
    readonly FakeProcess process = FakeProcess.Any();
    readonly ControlServer control = new("", new("127.0.0.1:51820", new() { ["route-1"] = "Route 1" }, "1.0.0"));
    readonly ProductServer server;
    readonly ManagedTunnelCoordinator coordinator;
    readonly UserSessionCredentials credentials;

    public UserSessionStartTests()
    {
        // Requests the coordinator sends through ProductServerConnections are answered by the same
        // control server that SignIn talks to directly.
        server = new ProductServer(control.Answer);
        coordinator = new ManagedTunnelCoordinator(identities, backend, userSessionFactory: new ProductServerConnections(server));
        credentials = SignIn();
    }

    public void Dispose() => server.Dispose();

    /// <summary>An account registered and signed in on the stand-in: it has no paid time until a test pays.</summary>
    UserSessionCredentials SignIn()
    {
        // Register and login share one body with an empty deviceId. The device id used afterwards
        // is the one the login answer returns in device_id.
        var body = JsonSerializer.SerializeToElement(new { email = Email, password = "correct horse", deviceId = "" });
        control.Answer(new("POST", "/user/v1/register", null, body));
        var login = JsonSerializer.SerializeToElement(control.Answer(new("POST", "/user/v1/login/v3", null, body)).Body);
        var token = login.GetProperty("token").GetString()!;
        var account = JsonSerializer.SerializeToElement(control.Answer(new("GET", "/user/v1/account", "Bearer " + token, null)).Body);
        return new(server.Origin.ToString(), account.GetProperty("ID").GetString()!, login.GetProperty("device_id").GetString()!, token);
    }

    UserSessionStartRequest StartRequest(string key) => new()
    {
        OperationKey = key,
        LocalIdentityId = identities.GetStatus().LocalIdentityId!,
        Credentials = credentials,
        RouteId = "route-1",
        SelectedApplications = ["game.exe"],
        AccessMode = "managed",
        AccessProtectionVersion = 4,
    };

    /// <summary>
    /// Polls the status every 100 ms for up to 100 tries. It returns the last status even if the
    /// condition never held, so a timeout shows up as a failed assert on that status.
    /// </summary>
    async Task<ManagedTunnelStatus> WaitForAsync(Func<ManagedTunnelStatus, bool> reached, ManagedTunnelCoordinator? on = null)
    {
        on ??= coordinator;
        for (var waited = 0; waited < 100; waited++)
        {
            var status = on.GetStatus();
            if (reached(status)) return status;
            await Task.Delay(100);
        }
        return on.GetStatus();
    }

    [Fact]
    public async Task AStartedUserSessionRunsTheTunnelOnTheProductSessionAndItsStopEndsIt()
    {
        // Paying one day ahead gives the account paid time; without it the control server refuses
        // the session.
        control.Pay(Email, DateTimeOffset.UtcNow.AddDays(1));
        var key = SessionCreateAttempt.GenerateIdempotencyKey();

        var accepted = coordinator.StartUserSession(StartRequest(key), process.Caller());
        var active = await WaitForAsync(status => status.RuntimeState == "Active");

        Assert.True(accepted.Success);
        var context = Assert.Single(backend.Started);
        Assert.Equal(("Connected", context.Binding.SessionId), (active.UserSession!.Phase, active.UserSession.SessionId));
        Assert.Equal(("10.66.0.3", "127.0.0.1", 51820), (active.Binding!.ClientIPv4, active.Binding.EndpointIPv4, active.Binding.EndpointPort));
        Assert.Equal(1440, context.Binding.PacketBudget!.UplinkInnerIpv4);
        // The only POST the product server saw is the session create. Its body must carry this
        // identity's public key and the chosen route.
        var create = server.Requests.Single(request => request.Method == "POST").Body!.Value;
        Assert.Equal((identities.GetStatus().PublicKey, "route-1"),
            (create.GetProperty("client_public_key").GetString(), create.GetProperty("route_id").GetString()));

        var stopped = await coordinator.StopUserSessionAsync(key, identities.GetStatus().LocalIdentityId!);

        Assert.True(stopped.Success);
        // One backend stop and one session-stop intent show that the stop reached both the data
        // plane and the product session.
        Assert.Equal((1, 1), (backend.Stops, backend.StopIntents));
        var idle = coordinator.GetStatus();
        Assert.Equal(("Idle", "Idle"), (idle.RuntimeState, idle.UserSession!.Phase));
        Assert.False(identities.GetStatus().HasPreparedIdentity);
    }

    [Fact]
    public async Task AStartAfterAnEarlierSessionRecoversTheProcessObserverBeforeTheTunnelStarts()
    {
        control.Pay(Email, DateTimeOffset.UtcNow.AddDays(1));
        // The process observer as the service start (stubs/ServiceHost) registers it, over this machine's processes.
        var services = new ServiceCollection();
        // The observer is resolved from the service's own registrations, plus those that
        // ServiceHostProgram.StandIns adds with a DriverlessWinDivert.
        DorroTia.Client.Service.Program.ConfigureServices(services);
        ServiceHostProgram.StandIns(services, new DriverlessWinDivert());
        await using var provider = services.BuildServiceProvider();
        var observer = provider.GetRequiredService<ProcessTreeHostedService>();
        await observer.StartAsync(CancellationToken.None);
        // A separate coordinator is built so that it holds the observer; the class's coordinator
        // has none.
        var observed = new ManagedTunnelCoordinator(identities, backend, userSessionFactory: new ProductServerConnections(server),
            processObserver: observer);
        var first = SessionCreateAttempt.GenerateIdempotencyKey();
        Assert.True(observed.StartUserSession(StartRequest(first), process.Caller()).Success);
        Assert.True((await WaitForAsync(status => status.RuntimeState == "Active" && status.ProcessObserverAvailable, observed)).ProcessObserverAvailable);
        Assert.True((await observed.StopUserSessionAsync(first, identities.GetStatus().LocalIdentityId!)).Success);

        // The stop released the observer, so this start takes the recovery path.
        Assert.True(observed.StartUserSession(StartRequest(SessionCreateAttempt.GenerateIdempotencyKey()), process.Caller()).Success);
        var again = await WaitForAsync(status => status.RuntimeState == "Active", observed);

        // Two backend starts show that the second session reached the data plane, not just an
        // Active status.
        Assert.Equal(("Active", true, 2), (again.RuntimeState, again.ProcessObserverAvailable, backend.Started.Count));
        await observer.StopAsync(CancellationToken.None);
    }

    [Fact]
    public async Task AStartRequestWhileTheSessionRunsIsNotHandledAsAStop()
    {
        control.Pay(Email, DateTimeOffset.UtcNow.AddDays(1));
        var handler = new ServiceRequestHandler(new BoundedDiagnosticBuffer(), false, tunnelCoordinator: coordinator);
        var key = SessionCreateAttempt.GenerateIdempotencyKey();
        var start = new LocalIpcRequest
        {
            ProtocolVersion = LocalIpcProtocol.ProtocolVersion, Operation = LocalIpcOperation.StartUserSession,
            LocalIdentityId = identities.GetStatus().LocalIdentityId!, UserSessionStart = StartRequest(key),
        };
        var caller = process.Caller();

        Assert.True((await handler.HandleAsync(start, caller, CancellationToken.None)).Success);
        await WaitForAsync(status => status.RuntimeState == "Active");
        // Sending the identical request, with the same operation key, must be answered as already
        // accepted. The tunnel stays Active and no backend stop happens.
        var again = await handler.HandleAsync(start, caller, CancellationToken.None);

        Assert.Equal((true, "Already accepted."), (again.Success, again.Message));
        Assert.Equal("Active", coordinator.GetStatus().RuntimeState);
        Assert.Equal(0, backend.Stops);
    }

    [Fact]
    public async Task ARefusedProductSessionFailsTheStartAndLeavesTheTunnelIdle()
    {
        // The account has no paid time, so the control server refuses the session.
        Assert.True(coordinator.StartUserSession(StartRequest(SessionCreateAttempt.GenerateIdempotencyKey()), process.Caller()).Success);
        // StartUserSession only accepts the request; the refusal arrives later, so the wait looks
        // for Idle together with a Failed phase.
        var failed = await WaitForAsync(status => status.RuntimeState == "Idle" && status.UserSession?.Phase == "Failed");

        Assert.Equal(("Failed", "FORBIDDEN", "ProductSession"),
            (failed.UserSession!.Phase, failed.UserSession.ErrorCode, failed.UserSession.FailureStage));
        // The backend never started and the prepared identity is gone, so a refused session leaves
        // nothing behind.
        Assert.Empty(backend.Started);
        Assert.False(identities.GetStatus().HasPreparedIdentity);
    }

    [Fact]
    public async Task OnlyTheStartingClientOwnsTheSessionAndItsExitEndsIt()
    {
        control.Pay(Email, DateTimeOffset.UtcNow.AddDays(1));
        var handler = new ServiceRequestHandler(new BoundedDiagnosticBuffer(), false, tunnelCoordinator: coordinator);
        var start = new LocalIpcRequest
        {
            ProtocolVersion = LocalIpcProtocol.ProtocolVersion, Operation = LocalIpcOperation.StartUserSession,
            LocalIdentityId = identities.GetStatus().LocalIdentityId!, UserSessionStart = StartRequest(SessionCreateAttempt.GenerateIdempotencyKey()),
        };
        Assert.True((await handler.HandleAsync(start, process.Caller(), CancellationToken.None)).Success);
        await WaitForAsync(status => status.RuntimeState == "Active");
        // This caller has the same user SID and session as the starter but pid 5151 and another
        // birth time, so only the process instance tells it apart.
        var strangerCaller = FakeProcess.Any(5151).Caller();

        var refused = await handler.HandleAsync(new LocalIpcRequest
        {
            ProtocolVersion = LocalIpcProtocol.ProtocolVersion, Operation = LocalIpcOperation.StopManagedTunnel,
            LocalIdentityId = identities.GetStatus().LocalIdentityId!,
        }, strangerCaller, CancellationToken.None);
        Assert.Equal(LocalIpcErrorCode.Unauthorized, refused.ErrorCode);
        Assert.Equal("Active", coordinator.GetStatus().RuntimeState);

        // Exit fires the exit watches registered on the starter's pins. The coordinator then ends
        // the session as INSTANCE_CRASHED and stops the backend once.
        process.Exit();
        // The wait also requires the prepared identity to be cleared, so it returns only after
        // teardown has finished.
        var ended = await WaitForAsync(status => status.RuntimeState == "Idle" && !identities.GetStatus().HasPreparedIdentity);

        Assert.Equal(("Idle", "INSTANCE_CRASHED"), (ended.RuntimeState, ended.UserSession!.TerminationReason));
        Assert.Equal(1, backend.Stops);
    }
}
