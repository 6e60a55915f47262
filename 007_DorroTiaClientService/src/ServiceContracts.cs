using System.IO.Pipes;
using DorroTia.Client.Contracts;

namespace DorroTia.Client.Service;

public interface ILocalIpcRequestHandler
{
    Task<LocalIpcResponse> HandleAsync(LocalIpcRequest request, CancellationToken cancellationToken);
}

public interface IAuthenticatedLocalIpcRequestHandler : ILocalIpcRequestHandler
{
    /// <summary>
    /// This overload also receives the identity of the pipe caller.
    /// </summary>
    Task<LocalIpcResponse> HandleAsync(LocalIpcRequest request, PipeCallerIdentity caller, CancellationToken cancellationToken);
}

internal interface IManagedTunnelRuntimeFaultSource
{
    void SetRuntimeFaultSink(Action<string> faultSink);
}

public interface INativePowerNotificationApi
{
    nint RegisterSuspendResume(WindowsPowerLifecycleSource.DeviceNotifyCallbackRoutine callback, out int lastError);
    bool UnregisterSuspendResume(nint handle, out int lastError);
}

public interface IPipeCallerAuthorizer
{
    bool IsAuthorized(PipeCallerIdentity identity);
}

public interface IPipeCallerIdentityProvider
{
    PipeCallerIdentity GetIdentity(NamedPipeServerStream pipe);
}

internal interface IPipeProcessIdentityProvider
{
    IPipeProcessPin CaptureProcess(NamedPipeServerStream pipe);
    /// <summary>
    /// Takes the pin returned by CaptureProcess for the same pipe. birthClaim may be null.
    /// </summary>
    PipeCallerIdentity AuthenticateAfterRead(NamedPipeServerStream pipe, IPipeProcessPin pin, long? birthClaim);
}

/// <summary>
/// Every pin is disposable, including the ones returned by Authenticate and Retain.
/// </summary>
internal interface IPipeProcessPin : IDisposable
{
    PipeProcessInstance Instance { get; }
    PipeProcessState ReadState();
    IPipeProcessPin Authenticate(PipeCallerIdentity token);
    IPipeProcessPin Retain();
    /// <summary>
    /// Returns a handle that can be disposed asynchronously.
    /// </summary>
    IAsyncDisposable WatchExit(Action onExit);
}

public interface IPowerLifecycleSource : IDisposable
{
    bool HasCleanupIncomplete { get; }
    void Register(Action<string> onPowerEvent);
    void Unregister();
}

public interface IPrivilegeEnvironment
{
    bool IsLocalSystem { get; }
    bool IsAdministrator { get; }
}

public interface IServiceAuthorityProvider
{
    IServiceAuthority TryAcquire();
}

internal interface IUserSessionConnectionFactory
{
    Task<UserSessionConnection> OpenAsync(UserSessionCredentials credentials, TimeProvider clock, CancellationToken token);
}

internal interface IWireGuardKeyPairGenerator
{
    WireGuardKeyPair Generate();
}

public enum IdentityDestroyResult
{
    Destroyed,
    AlreadyAbsent,
    IdentityMismatch,
    IdentityInUse
}

public enum ManagedTunnelRuntimeState
{
    Idle,
    Starting,
    Active,
    Stopping
}

/// <summary>
/// Unknown is the default value of this enum.
/// </summary>
internal enum PipeProcessState
{
    Unknown,
    Alive,
    Exited
}
