/*
 * Exercises the user session service against a scripted in-process product server. Each test
 * builds a service through Service and lets the server answer from a lambda over method and path.
 * It then checks both what the service returns and what the server recorded in Requests. Current
 * builds a reply body of the shape the service reads, and SessionId recomputes the id from the
 * fields the create request sent, so a reply can be tied to that request. Replies that disagree
 * with the contract or the request surface as JsonException, and an unavailable server as
 * UserApiException.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DorroTia.Client.Product.Services;

namespace DorroTia.Tests.Product;

public class SessionTests
{
    /// <summary>
    /// Client key given to every create attempt and echoed back in the connection block that
    /// Current builds.
    /// </summary>
    const string Key = "client-public-key";

    /// <summary>
    /// Hashes, with SHA-256 over UTF-8, the account, the device, the request's operation_id and its
    /// expected_account_version joined by NUL characters. It keeps the first 32 lowercase hex
    /// characters, so the id depends on what the create request actually carried.
    /// </summary>
    static string SessionId(JsonElement create) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
        "account-1\0device-9\0" + create.GetProperty("operation_id").GetString() + "\0" +
        create.GetProperty("expected_account_version").GetString()))).ToLowerInvariant()[..32];

    /// <summary>
    /// Contract and route default to the values a matching create expects; tests pass other values
    /// to make the reply disagree with the request.
    /// </summary>
    static object Current(string id, string contract = "current-v3", string route = "route-1") => new Dictionary<string, object?>
    {
        ["contract"] = contract,
        ["current_session"] = new
        {
            ID = id, UserID = "account-1", DeviceID = "device-9", State = "ACTIVE", TerminationConfirmed = false, Version = 3,
            EntitlementEpoch = 1, InitialAdmissionDeadline = "2027-01-01T00:00:30Z", CreatedAt = "2027-01-01T00:00:00Z", ActiveAt = "2027-01-01T00:00:01Z",
        },
        ["connection"] = new Dictionary<string, object?>
        {
            ["session_id"] = id, ["client_public_key"] = Key, ["client_ipv4"] = "10.8.0.2", ["route_id"] = route,
            ["ingress_public_key"] = "ingress-key", ["ingress_endpoint"] = "192.0.2.10:51820",
        },
        ["node_application"] = new Dictionary<string, object?> { ["status"] = "APPLIED", ["session_version"] = 3 },
        ["access_protection"] = new Dictionary<string, object?> { ["status"] = "NONE", ["admission"] = null },
        ["traffic_policy"] = new Dictionary<string, object?> { ["status"] = "NONE", ["policy"] = null },
    };

    /// <summary>
    /// The account view is serialized from AccountTests and read back as UserAccountView, and
    /// disposeHandler makes the account client own the transport handler built for the server.
    /// </summary>
    static UserSessionService Service(ProductServer server) => new(
        new UserAccountClient(server.Origin, ProductHttpTransport.CreateHandler([server.Root]), disposeHandler: true),
        new UserLoginSession("token-1", "device-9"),
        JsonSerializer.Deserialize<UserAccountView>(JsonSerializer.Serialize(AccountTests.Account()))!);

    [Fact]
    public async Task CreateThenReadASession()
    {
        // Set by the POST branch and then matched against the GET path, so a read succeeds only
        // for the id the create produced.
        string? id = null;
        // The POST branch assigns id before building the reply; any other method or path gets a
        // 404 NOT_FOUND body.
        using var server = new ProductServer(request => (request.Method, request.Path) switch
        {
            ("POST", "/user/v1/access-protection/v1/sessions") => (200, Current(id = SessionId(request.Body!.Value))),
            ("GET", var path) when path == "/user/v1/sessions/" + id => (200, Current(id!)),
            _ => (404, new { error = "NOT_FOUND", outcome = "NOT_APPLIED" }),
        });
        var sessions = Service(server);

        var attempt = sessions.AllocateCreateAttempt(Key, "route-1");
        var created = await sessions.CreateSessionAsync(attempt, CancellationToken.None);
        var read = await sessions.GetSessionAsync(created.SessionId, CancellationToken.None);

        Assert.Equal(id, created.SessionId);
        // The client prefix is the connection's IPv4 with a /32 suffix, the tunnel endpoint is the
        // ingress endpoint, and the state comes from current_session.
        Assert.Equal(("10.8.0.2/32", "192.0.2.10:51820", "ACTIVE"), (read.ClientPrefix, read.Tunnel.Endpoint, read.LifecycleState));
        var body = server.Requests[0].Body!.Value;
        // Request 0 is the create: it sends expected_account_version as the string "7", the chosen
        // route, and access_protection at version 4.
        Assert.Equal(("7", "route-1", 4), (body.GetProperty("expected_account_version").GetString(),
            body.GetProperty("route_id").GetString(), body.GetProperty("access_protection").GetProperty("v").GetInt32()));
        // Request 1 is the read, which must carry the login token as a bearer header.
        Assert.Equal("Bearer token-1", server.Requests[1].Authorization);
    }

    [Fact]
    public async Task RepliesMustEchoTheContractAndTheRequest()
    {
        // The handler lambda captures these locals, so reassigning them between calls changes the
        // next reply.
        var contract = "current-v2"; var route = "route-1";
        using var server = new ProductServer(request => (200, Current(SessionId(request.Body!.Value), contract, route)));
        var sessions = Service(server);

        // A reply under contract current-v2 is refused even though its session id matches the
        // request.
        await Assert.ThrowsAsync<JsonException>(() => sessions.CreateSessionAsync(sessions.AllocateCreateAttempt(Key, "route-1"), CancellationToken.None));
        (contract, route) = ("current-v3", "route-2");
        // The right contract with route-2, while the attempt asked for route-1, is refused as
        // well.
        await Assert.ThrowsAsync<JsonException>(() => sessions.CreateSessionAsync(sessions.AllocateCreateAttempt(Key, "route-1"), CancellationToken.None));
    }

    [Fact]
    public async Task UnknownCreateOutcomeStaysMayBeApplied()
    {
        // Every request gets 503 UNAVAILABLE, so the client cannot tell whether the create was
        // applied.
        using var server = new ProductServer(_ => (503, new { error = "UNAVAILABLE" }));
        var sessions = Service(server);
        var attempt = sessions.AllocateCreateAttempt(Key, "route-1");

        var failure = await Assert.ThrowsAsync<UserApiException>(() => sessions.CreateSessionAsync(attempt, CancellationToken.None));

        Assert.Equal(("UNAVAILABLE", "UNKNOWN", true), (failure.Error!.Code, failure.Error.Outcome, failure.Error.Retryable));
        Assert.True(attempt.OutcomeMayBeApplied);
        // Same idempotency key and expected version, but a different selected scope: a different
        // request under an old key.
        var moved = new SessionCreateAttempt(Key, attempt.IdempotencyKey, "route-1") { ExpectedAccountVersion = attempt.ExpectedAccountVersion, SelectedScopeId = "scope-2" };
        // The conflict is refused as IDEMPOTENCY_CONFLICT, and since the server recorded only one
        // request it never reached the server.
        Assert.Equal("IDEMPOTENCY_CONFLICT", (await Assert.ThrowsAsync<UserApiException>(() => sessions.CreateSessionAsync(moved, CancellationToken.None))).Error!.Code);
        Assert.Single(server.Requests);
    }
}
