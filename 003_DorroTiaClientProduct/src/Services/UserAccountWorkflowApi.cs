/*
 * Defines the account workflow contract and an implementation that forwards each call to
 * UserAccountClient. Several interface members have default bodies. LoginAttemptAsync picks a
 * login path from the stored operation ids, and the logout, post-logout login and nickname members
 * default to faulted tasks. RegisterAsync is the one implementation member that does its own work,
 * reading the device identity before delegating. Callers pass a UserLoginSession from a login call
 * to the session-bound members.
 */
using System.Net;

namespace DorroTia.Client.Product.Services;

/// <summary>
/// All three properties are required members, so System.Text.Json refuses a receipt in which any of
/// the snake_case fields is missing.
/// </summary>
public sealed record UserLogoutReceipt
{
    [System.Text.Json.Serialization.JsonPropertyName("token_state")]
    public required string TokenState { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("session_state")]
    public required string SessionState { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("termination_confirmed")]
    public required bool TerminationConfirmed { get; init; }
}

public sealed record UserAccountWorkflowResult(UserAccountWorkflowOutcome Outcome, string Code)
{
    /// <summary>
    /// This is an optional init-only HTTP status that stays null unless a caller sets it.
    /// </summary>
    public HttpStatusCode? NotAppliedRedemptionStatus { get; init; }
}

public interface IUserAccountWorkflowApi
{
    Task<UserLoginSession> LoginWithRecoveryAsync(string email, string password, string operationId, CancellationToken ct);
    Task<UserAccountView> RegisterAsync(string email, string password, CancellationToken ct);
    Task SendAccountEmailAsync(UserLoginSession login, CancellationToken ct);
    Task<UserAccountView> VerifyAccountEmailAsync(UserLoginSession login, string emailToken, CancellationToken ct);
    Task SendPasswordResetEmailAsync(string email, CancellationToken ct);
    Task ResetPasswordAsync(string email, string emailToken, string password, CancellationToken ct);
    Task<UserLoginSession> LoginAsync(string email, string password, string deviceId, CancellationToken ct);

    /// <summary>
    /// A pending logout id wins over everything else. With both ids set, the logout path runs and
    /// the first-login id is ignored. With only firstLoginOperationId "a", the call becomes
    /// LoginWithRecoveryAsync(email, password, "a"), and the device id is not passed on. With
    /// neither id, the plain LoginAsync runs with the device id.
    /// </summary>
    Task<UserLoginSession> LoginAttemptAsync(string email, string password, string deviceId, string? firstLoginOperationId, string? pendingLogoutOperationId, CancellationToken ct) =>
        pendingLogoutOperationId is not null && deviceId is not null
            ? LoginAfterLogoutAsync(email, password, deviceId, pendingLogoutOperationId, ct)
            : firstLoginOperationId is null
                ? LoginAsync(email, password, deviceId, ct)
                : LoginWithRecoveryAsync(email, password, firstLoginOperationId, ct);

    Task<UserAccountView> AccountAsync(UserLoginSession login, CancellationToken ct);

    /// <summary>
    /// The default returns a faulted task instead of throwing, so the error appears when the task
    /// is awaited. An implementation without an override therefore fails every login attempt that
    /// has a pending logout.
    /// </summary>
    Task<UserLoginSession> LoginAfterLogoutAsync(string email, string password, string deviceId, string operationId, CancellationToken ct) =>
        Task.FromException<UserLoginSession>(new UserApiException("LOGOUT_RECONCILIATION_REQUIRED", false, false));

    Task<UserLogoutReceipt> LogoutAsync(UserLoginSession login, string operationId, CancellationToken ct) =>
        Task.FromException<UserLogoutReceipt>(new UserApiException("LOGOUT_UNSUPPORTED", false, false));

    /// <summary>
    /// The nickname defaults fault with NotSupportedException, while the logout defaults use
    /// UserApiException with two false flags.
    /// </summary>
    Task<UserNicknameView> NicknameAsync(UserLoginSession login, CancellationToken ct) =>
        Task.FromException<UserNicknameView>(new NotSupportedException("NICKNAME_UNSUPPORTED"));

    Task<UserNicknameView> SetNicknameAsync(UserLoginSession login, string nickname, ulong expectedRevision, CancellationToken ct) =>
        Task.FromException<UserNicknameView>(new NotSupportedException("NICKNAME_UNSUPPORTED"));

    Task<UserRedemptionReceipt> RedeemAsync(UserLoginSession login, string operationId, string code, CancellationToken ct);
}

/// <summary>
/// Each member overrides the interface defaults, so calls reach the client's own behaviour and not
/// the default faults or branching.
/// </summary>
public sealed class UserAccountWorkflowApi(UserAccountClient api) : IUserAccountWorkflowApi
{
    public Task<UserLoginSession> LoginWithRecoveryAsync(string email, string password, string operationId, CancellationToken ct) =>
        api.LoginWithRecoveryAsync(email, password, operationId, ct);

    public async Task<UserAccountView> RegisterAsync(string email, string password, CancellationToken ct)
    {
        // Task.Run reads the device identity on the thread pool. Cancellation only stops the read
        // if it is signalled before the work starts, and only the Id is sent with the
        // registration.
        var device = await Task.Run(WindowsRegistrationDeviceIdentity.Read, ct);
        return await api.RegisterAsync(email, password, device.Id, ct);
    }

    public Task SendAccountEmailAsync(UserLoginSession login, CancellationToken ct) => api.SendAccountEmailAsync(login, ct);

    public Task<UserAccountView> VerifyAccountEmailAsync(UserLoginSession login, string emailToken, CancellationToken ct) =>
        api.VerifyAccountEmailAsync(login, emailToken, ct);

    public Task SendPasswordResetEmailAsync(string email, CancellationToken ct) => api.SendPasswordResetEmailAsync(email, ct);

    public Task ResetPasswordAsync(string email, string emailToken, string password, CancellationToken ct) =>
        api.ResetPasswordAsync(email, emailToken, password, ct);

    public Task<UserLoginSession> LoginAsync(string email, string password, string deviceId, CancellationToken ct) =>
        api.LoginAsync(email, password, deviceId, ct);

    /// <summary>
    /// This forwards the client's own LoginAttemptAsync and does not use the branching in the
    /// interface default.
    /// </summary>
    public Task<UserLoginSession> LoginAttemptAsync(string email, string password, string deviceId, string? firstLoginOperationId, string? pendingLogoutOperationId, CancellationToken ct) =>
        api.LoginAttemptAsync(email, password, deviceId, firstLoginOperationId, pendingLogoutOperationId, ct);

    public Task<UserAccountView> AccountAsync(UserLoginSession login, CancellationToken ct) => api.AccountAsync(login, ct);

    public Task<UserLoginSession> LoginAfterLogoutAsync(string email, string password, string deviceId, string operationId, CancellationToken ct) =>
        api.LoginAfterLogoutAsync(email, password, deviceId, operationId, ct);

    public Task<UserLogoutReceipt> LogoutAsync(UserLoginSession login, string operationId, CancellationToken ct) =>
        api.LogoutAsync(login, operationId, ct);

    public Task<UserNicknameView> NicknameAsync(UserLoginSession login, CancellationToken ct) => api.NicknameAsync(login, ct);
    public Task<UserNicknameView> SetNicknameAsync(UserLoginSession login, string nickname, ulong expectedRevision, CancellationToken ct) =>
        api.SetNicknameAsync(login, nickname, expectedRevision, ct);

    public Task<UserRedemptionReceipt> RedeemAsync(UserLoginSession login, string operationId, string code, CancellationToken ct) =>
        api.RedeemAsync(login, operationId, code, ct);
}
