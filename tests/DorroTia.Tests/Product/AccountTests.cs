/*
 * Exercises the account workflow against a local TLS test server that answers each method and path
 * with a scripted status and JSON body. TestWorkflowApi forwards every call to the program's
 * workflow API except registration, which calls the client directly with a fixed device id. Each
 * test builds the workflow over a file-backed state store in its own temporary directory and
 * records the logins passed to its activation callback. The tests check the request bodies and
 * tokens the server receives, and how error replies map to Succeeded, Failed and Pending outcomes.
 */
using System.Text.Json;
using DorroTia.Client.Product.Services;

namespace DorroTia.Tests.Product;

/// <summary>The program's workflow API with the one Windows-only read, the registration device id, fixed.</summary>
sealed class TestWorkflowApi(UserAccountClient client) : IUserAccountWorkflowApi
{
    readonly UserAccountWorkflowApi api = new(client);
    /// <summary>
    /// Sends the fixed "registration-device" id, so the register body can be checked.
    /// </summary>
    public Task<UserAccountView> RegisterAsync(string email, string password, CancellationToken ct) => client.RegisterAsync(email, password, "registration-device", ct);
    public Task<UserLoginSession> LoginWithRecoveryAsync(string email, string password, string operationId, CancellationToken ct) => api.LoginWithRecoveryAsync(email, password, operationId, ct);
    public Task SendAccountEmailAsync(UserLoginSession login, CancellationToken ct) => api.SendAccountEmailAsync(login, ct);
    public Task<UserAccountView> VerifyAccountEmailAsync(UserLoginSession login, string emailToken, CancellationToken ct) => api.VerifyAccountEmailAsync(login, emailToken, ct);
    public Task SendPasswordResetEmailAsync(string email, CancellationToken ct) => api.SendPasswordResetEmailAsync(email, ct);
    public Task ResetPasswordAsync(string email, string emailToken, string password, CancellationToken ct) => api.ResetPasswordAsync(email, emailToken, password, ct);
    public Task<UserLoginSession> LoginAsync(string email, string password, string deviceId, CancellationToken ct) => api.LoginAsync(email, password, deviceId, ct);
    public Task<UserAccountView> AccountAsync(UserLoginSession login, CancellationToken ct) => api.AccountAsync(login, ct);
    public Task<UserRedemptionReceipt> RedeemAsync(UserLoginSession login, string operationId, string code, CancellationToken ct) => api.RedeemAsync(login, operationId, code, ct);
}

public class AccountTests : IDisposable
{
    readonly string directory = Directory.CreateTempSubdirectory("dorrotia-account-").FullName;
    public void Dispose() => Directory.Delete(directory, true);

    /// <summary>
    /// The server-side account body: an active, verified account in the standard group at version
    /// 7.
    /// </summary>
    internal static object Account(string email = "player@example.com") => new
    {
        ID = "account-1", Email = email, EmailVerified = true, Status = "ACTIVE", Group = "standard", BaseGroup = "standard",
        PaidUntil = "2027-01-01T00:00:00Z", Balances = Array.Empty<object>(), GroupUntil = "2027-01-01T00:00:00Z",
        GraceUntil = "2027-01-01T06:00:00Z", Version = 7, SessionCreateVersioned = true,
    };

    (UserAccountWorkflow Workflow, List<UserLoginSession> Activated) Workflow(ProductServer server)
    {
        // Trusts the test server's root certificate, so requests go over real TLS to the local
        // origin.
        var client = new UserAccountClient(server.Origin, ProductHttpTransport.CreateHandler([server.Root]), disposeHandler: true);
        var activated = new List<UserLoginSession>();
        // State persists in the test directory. The first callback always answers true, the second
        // records each activated login, and the third does nothing.
        var workflow = new UserAccountWorkflow(server.Origin, new TestWorkflowApi(client), new FileUserAccountStateStore(directory),
            _ => Task.FromResult(true), (login, _, _) => activated.Add(login), () => { });
        return (workflow, activated);
    }

    [Fact]
    public async Task RegisterThenSignInOverTls()
    {
        // Any route not listed answers 404 with a not-applied error.
        using var server = new ProductServer(request => (request.Method, request.Path) switch
        {
            ("POST", "/user/v1/register") => (201, Account()),
            ("POST", "/user/v1/login/v3") => (200, new { token = "token-1", device_id = "device-9", login_validity = "LONG" }),
            ("GET", "/user/v1/account") => (200, Account()),
            _ => (404, new { error = "NOT_FOUND", outcome = "NOT_APPLIED" }),
        });
        var (workflow, activated) = Workflow(server);

        // The email is trimmed and lower-cased before it is sent, as the register body shows.
        var registered = await workflow.RegisterAsync(" Player@Example.com ", "correct horse");
        var signedIn = await workflow.LoginAsync("player@example.com", "correct horse");

        // Registering does not sign in; a separate login is needed.
        Assert.Equal((UserAccountWorkflowOutcome.Succeeded, "REGISTERED_LOGIN_REQUIRED"), (registered.Outcome, registered.Code));
        Assert.Equal((UserAccountWorkflowOutcome.Succeeded, "SIGNED_IN"), (signedIn.Outcome, signedIn.Code));
        Assert.True(workflow.CanStartSession);
        // The activated login carries the device id that the server returned.
        Assert.Equal("device-9", Assert.Single(activated).DeviceId);
        // Requests[0] is the register call, [1] the login and [2] the account read.
        var register = server.Requests[0].Body!.Value;
        Assert.Equal(("player@example.com", "windows", "registration-device"),
            (register.GetProperty("email").GetString(), register.GetProperty("platform").GetString(), register.GetProperty("registrationDeviceId").GetString()));
        // The first sign-in carries its recovery key; the account read carries the token.
        Assert.True(server.Requests[1].Body!.Value.TryGetProperty("firstLoginOperationId", out _));
        Assert.Equal("Bearer token-1", server.Requests[2].Authorization);
    }

    [Fact]
    public async Task ErrorBodiesDecideTheOutcome()
    {
        // refuse switches the login reply; accountReads makes every account read after the first
        // come back 401.
        var refuse = true; var accountReads = 0;
        using var server = new ProductServer(request => (request.Method, request.Path) switch
        {
            ("POST", "/user/v1/login/v3") when refuse => (403, new { error = "FORBIDDEN", outcome = "NOT_APPLIED" }),
            ("POST", "/user/v1/login/v3") => (200, new { token = "token-1", device_id = "device-9", login_validity = "LONG" }),
            ("GET", "/user/v1/account") when ++accountReads > 1 => (401, new { error = "UNAUTHENTICATED" }),
            ("GET", "/user/v1/account") => (200, Account()),
            _ => (500, "not json"u8.ToArray()),
        });
        var (workflow, _) = Workflow(server);

        // A refusal that was not applied fails, and the first-login marker is rolled back.
        var refused = await workflow.LoginAsync("player@example.com", "correct horse");
        Assert.Equal(UserAccountWorkflowOutcome.Failed, refused.Outcome);
        // Account state is scoped by the server's authority and the email.
        var state = new FileUserAccountStateStore(directory).Load(UserAccountWorkflow.ScopeFor(server.Origin.GetLeftPart(UriPartial.Authority), "player@example.com"));
        Assert.False(state.FirstLoginPending);

        refuse = false;
        // This login's account read is the first one, answered 200.
        Assert.Equal(UserAccountWorkflowOutcome.Succeeded, (await workflow.LoginAsync("player@example.com", "correct horse")).Outcome);
        // A revoked token marks the login rejected, and account use stops.
        var refreshed = await workflow.RefreshAccountAsync();
        Assert.Equal((UserAccountWorkflowOutcome.Pending, "SESSION_TERMINATED_AND_RESTART_REQUIRED"), (refreshed.Outcome, refreshed.Code));
        Assert.False(workflow.CanUseAccount);
        // A reply that is not an error body may have applied: pending, never failed.
        var unreadable = await workflow.SendPasswordResetEmailAsync("player@example.com");
        Assert.Equal(UserAccountWorkflowOutcome.Pending, unreadable.Outcome);
    }
}
