using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DorroTia.Client.Contracts;
using DorroTia.Client.Product.Services;
using DorroTia.Client.Service;
using DorroTia.Tests.Product;
using DorroTia.Stubs.ServiceHost;

namespace DorroTia.Tests.Host;

/// <summary>
/// A user session started through the coordinator as the pipe handler starts it, with the product
/// service on 127.0.0.1, a fake data plane backend and a fake caller process.
/// </summary>
public sealed class UserSessionStartTests : IDisposable
{
    readonly string deadline = DateTimeOffset.UtcNow.AddMinutes(10).ToString("yyyy-MM-ddTHH:mm:ssZ");
    readonly EphemeralConnectionIdentityStore identities = new(new X25519KeyPairs());
    readonly FakeBackend backend = new();
    readonly FakeProcess process = FakeProcess.Any();
    readonly ProductServer server;
    readonly ManagedTunnelCoordinator coordinator;
    string? createdId;
    (int Status, object Body)? createReply;

    public UserSessionStartTests()
    {
        server = new ProductServer(Answer);
        coordinator = new ManagedTunnelCoordinator(identities, backend, userSessionFactory: new ProductServerConnections(server));
    }

    public void Dispose() => server.Dispose();

    (int Status, object Body) Answer(ProductRequest request) => (request.Method, request.Path) switch
    {
        ("GET", "/user/v1/account") => (200, AccountTests.Account()),
        ("POST", "/user/v1/access-protection/v1/sessions") => createReply ?? (200, Session(request.Body!.Value)),
        ("GET", var path) when path == "/user/v1/sessions/" + createdId => (200, Session(null)),
        _ => (404, new { error = "NOT_FOUND", outcome = "NOT_APPLIED" }),
    };

    /// <summary>An applied session whose packet budget is already sealed, echoing the create request.</summary>
    object Session(JsonElement? create)
    {
        if (create is { } body)
            createdId = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("account-1\0device-9\0" +
                body.GetProperty("operation_id").GetString() + "\0" + body.GetProperty("expected_account_version").GetString())))
                .ToLowerInvariant()[..32];
        var key = create?.GetProperty("client_public_key").GetString() ?? identities.GetStatus().PublicKey;
        return new Dictionary<string, object?>
        {
            ["contract"] = "current-v3",
            ["current_session"] = new
            {
                ID = createdId, UserID = "account-1", DeviceID = "device-9", State = "ACTIVE", TerminationConfirmed = false, Version = 3,
                EntitlementEpoch = 1, InitialAdmissionDeadline = deadline, CreatedAt = "2026-01-01T00:00:00Z", ActiveAt = "2026-01-01T00:00:01Z",
            },
            ["connection"] = new Dictionary<string, object?>
            {
                ["session_id"] = createdId, ["client_public_key"] = key, ["client_ipv4"] = "10.8.0.2", ["route_id"] = "route-1",
                ["ingress_public_key"] = "ingress-key", ["ingress_endpoint"] = "192.0.2.10:51820",
            },
            ["mtu_budget"] = new Dictionary<string, object?>
            {
                ["contract"] = "budget-v1", ["session_id"] = createdId, ["budget_id"] = "budget-1", ["status"] = "SEALED",
                ["uplink_inner_ipv4"] = 1380, ["downlink_inner_ipv4"] = 1380, ["reserved_replication_bytes"] = 0,
                ["replication_placement"] = "none", ["access_uplink_outer_ipv4"] = 1440, ["access_downlink_outer_ipv4"] = 1440,
            },
            ["node_application"] = new Dictionary<string, object?> { ["status"] = "APPLIED", ["session_version"] = 3 },
            ["access_protection"] = new Dictionary<string, object?> { ["status"] = "NONE", ["admission"] = null },
            ["traffic_policy"] = new Dictionary<string, object?> { ["status"] = "NONE", ["policy"] = null },
        };
    }

    UserSessionStartRequest StartRequest(string key) => new()
    {
        OperationKey = key,
        LocalIdentityId = identities.GetStatus().LocalIdentityId!,
        Credentials = new(server.Origin.ToString(), "account-1", "device-9", "token-1"),
        RouteId = "route-1",
        SelectedApplications = ["game.exe"],
        AccessMode = "managed",
        AccessProtectionVersion = 4,
    };

    async Task<ManagedTunnelStatus> WaitForAsync(Func<ManagedTunnelStatus, bool> reached)
    {
        for (var waited = 0; waited < 100; waited++)
        {
            var status = coordinator.GetStatus();
            if (reached(status)) return status;
            await Task.Delay(100);
        }
        return coordinator.GetStatus();
    }

    [Fact]
    public async Task AStartedUserSessionRunsTheTunnelOnTheProductSessionAndItsStopEndsIt()
    {
        var key = SessionCreateAttempt.GenerateIdempotencyKey();

        var accepted = coordinator.StartUserSession(StartRequest(key), process.Caller());
        var active = await WaitForAsync(status => status.RuntimeState == "Active");

        Assert.True(accepted.Success);
        Assert.Equal(("Connected", createdId), (active.UserSession!.Phase, active.UserSession.SessionId));
        Assert.Equal(("10.8.0.2", "192.0.2.10", 51820), (active.Binding!.ClientIPv4, active.Binding.EndpointIPv4, active.Binding.EndpointPort));
        var context = Assert.Single(backend.Started);
        Assert.Equal((createdId, 1380), (context.Binding.SessionId, context.Binding.PacketBudget!.UplinkInnerIpv4));
        var create = server.Requests.Single(request => request.Method == "POST").Body!.Value;
        Assert.Equal((identities.GetStatus().PublicKey, "route-1"),
            (create.GetProperty("client_public_key").GetString(), create.GetProperty("route_id").GetString()));

        var stopped = await coordinator.StopUserSessionAsync(key, identities.GetStatus().LocalIdentityId!);

        Assert.True(stopped.Success);
        Assert.Equal((1, 1), (backend.Stops, backend.StopIntents));
        var idle = coordinator.GetStatus();
        Assert.Equal(("Idle", "Idle"), (idle.RuntimeState, idle.UserSession!.Phase));
        Assert.False(identities.GetStatus().HasPreparedIdentity);
    }

    [Fact]
    public async Task AStartRequestWhileTheSessionRunsIsNotHandledAsAStop()
    {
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
        var again = await handler.HandleAsync(start, caller, CancellationToken.None);

        Assert.Equal((true, "Already accepted."), (again.Success, again.Message));
        Assert.Equal("Active", coordinator.GetStatus().RuntimeState);
        Assert.Equal(0, backend.Stops);
    }

    [Fact]
    public async Task ARefusedProductSessionFailsTheStartAndLeavesTheTunnelIdle()
    {
        createReply = (403, new { error = "FORBIDDEN", outcome = "NOT_APPLIED" });

        Assert.True(coordinator.StartUserSession(StartRequest(SessionCreateAttempt.GenerateIdempotencyKey()), process.Caller()).Success);
        var failed = await WaitForAsync(status => status.RuntimeState == "Idle" && status.UserSession?.Phase == "Failed");

        Assert.Equal(("Failed", "FORBIDDEN", "ProductSession"),
            (failed.UserSession!.Phase, failed.UserSession.ErrorCode, failed.UserSession.FailureStage));
        Assert.Empty(backend.Started);
        Assert.False(identities.GetStatus().HasPreparedIdentity);
    }

    [Fact]
    public async Task OnlyTheStartingClientOwnsTheSessionAndItsExitEndsIt()
    {
        var handler = new ServiceRequestHandler(new BoundedDiagnosticBuffer(), false, tunnelCoordinator: coordinator);
        var start = new LocalIpcRequest
        {
            ProtocolVersion = LocalIpcProtocol.ProtocolVersion, Operation = LocalIpcOperation.StartUserSession,
            LocalIdentityId = identities.GetStatus().LocalIdentityId!, UserSessionStart = StartRequest(SessionCreateAttempt.GenerateIdempotencyKey()),
        };
        Assert.True((await handler.HandleAsync(start, process.Caller(), CancellationToken.None)).Success);
        await WaitForAsync(status => status.RuntimeState == "Active");
        var strangerCaller = FakeProcess.Any(5151).Caller();

        var refused = await handler.HandleAsync(new LocalIpcRequest
        {
            ProtocolVersion = LocalIpcProtocol.ProtocolVersion, Operation = LocalIpcOperation.StopManagedTunnel,
            LocalIdentityId = identities.GetStatus().LocalIdentityId!,
        }, strangerCaller, CancellationToken.None);
        Assert.Equal(LocalIpcErrorCode.Unauthorized, refused.ErrorCode);
        Assert.Equal("Active", coordinator.GetStatus().RuntimeState);

        process.Exit();
        var ended = await WaitForAsync(status => status.RuntimeState == "Idle" && !identities.GetStatus().HasPreparedIdentity);

        Assert.Equal(("Idle", "INSTANCE_CRASHED"), (ended.RuntimeState, ended.UserSession!.TerminationReason));
        Assert.Equal(1, backend.Stops);
    }
}
