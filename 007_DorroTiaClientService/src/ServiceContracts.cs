/*
 * Shared service contracts: the result returned to pipe callers, a fault-sink hook, privilege
 * checks, user session connection opening, WireGuard key generation, and the identity and tunnel
 * lifecycle states.
 */
using DorroTia.Client.Contracts;

namespace DorroTia.Client.Service;

/// <summary>The outcome of a tunnel operation as it goes back to the pipe caller.</summary>
public sealed record ManagedTunnelOperationResult(bool Success, LocalIpcErrorCode ErrorCode, string Message);

internal interface IManagedTunnelRuntimeFaultSource
{
    /// <summary>
    /// Registers the callback that receives runtime fault messages as strings.
    /// </summary>
    void SetRuntimeFaultSink(Action<string> faultSink);
}

public interface IPrivilegeEnvironment
{
    bool IsLocalSystem { get; }
    bool IsAdministrator { get; }
}

internal interface IUserSessionConnectionFactory
{
    /// <summary>
    /// The clock is passed per call, so connection timing follows the caller's TimeProvider.
    /// </summary>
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

