using System.IO.Pipes;
using DorroTia.Client.Contracts;

namespace DorroTia.Client.Product.Services;

public interface IClientStartupRegistration
{
    bool Read();
    void Set(bool enabled);
}

public interface IRouteCatalog
{
    Task<IReadOnlyList<ProductRoute>> GetRoutesAsync(
        CancellationToken cancellationToken);
}

public interface IServiceServerIdentityVerifier
{
    /// <summary>
    /// The check is given the connected pipe stream itself rather than a name or a process.
    /// </summary>
    bool IsTrusted(NamedPipeClientStream pipe);
}

public interface IUserAccountStateStore
{
    /// <summary>
    /// Load takes a scope but Save does not, so the state passed to Save is the only input it gets.
    /// </summary>
    UserAccountLocalState Load(string scope);
    void Save(UserAccountLocalState state);
}

public interface IUserSessionCredentialSource
{
    UserSessionCredentials GetSessionCredentials();
}

public interface IWindowsServiceIdentitySource
{
    ServiceIdentitySnapshot Query(string serviceName);
}

public enum LocalConnectionOperationOutcome
{ Succeeded, Busy, Failed, Cancelled }

/// <summary>What a connect, stop or refresh call ended with, and the state the controller is left in.</summary>
public sealed record LocalConnectionOperationResult(
    LocalConnectionOperationOutcome Outcome, LocalConnectionState State, string? ErrorCode = null, string? FailureStage = null);

/// <summary>
/// The route and application choice for one connect. The controller adds the operation key, the
/// local identity and the credentials to make the service's UserSessionStartRequest.
/// </summary>
public sealed record ConnectIntent
{
    public required string RouteId { get; init; }
    public IReadOnlyList<string> SelectedApplications { get; init; } = [];
    public string AccessMode { get; init; } = "";
    public int AccessProtectionVersion { get; init; }
    public AccessReplicationProfile? ReplicationProfile { get; init; }
    public string? SelectedScopeId { get; init; }
    public bool AutomaticRoute { get; init; }
    public string? ExpectedPathId { get; init; }
    public ulong ExpectedPathVersion { get; init; }
    public string? PolicyBindingRef { get; init; }
    public ClientVersionSnapshot? ClientVersion { get; init; }
}

/// <summary>
/// LocalSessionLost and ServerSessionTerminated are separate states, so the two ways a session can
/// end stay distinguishable.
/// </summary>
public enum LocalConnectionState
{ Idle, PreparingIdentity, AwaitingSession, StartingTunnel, Connected,
  Stopping, Failed, LocalSessionLost, ServerSessionTerminated }

/// <summary>
/// Unavailable is a separate value from Untrusted, so a check that could not run is not reported as
/// a negative answer.
/// </summary>
internal enum PipeServerTrust { Untrusted, Unavailable, Trusted }

public enum SessionStartupWait { Entry, Applied }

public enum UserAccountWorkflowOutcome
{ Succeeded, Busy, Cancelled, Pending, Failed, AuthenticationRequired }
