/*
 * Describes the local service calls the product client makes, and adds identity preparation
 * through IConnectionIdentityService and asynchronous disposal. Four members have default bodies
 * that return a faulted task with NotSupportedException, so an implementation may leave user
 * sessions and MTU cache clearing out. NamedPipeClientService overrides all four.
 */
using DorroTia.Client.Contracts;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DorroTia.Client.Product.Services;

public interface IClientService : IAsyncDisposable, IConnectionIdentityService
{
    Task<LocalIpcResponse> GetServiceStatusAsync(CancellationToken cancellationToken = default);

    Task<LocalIpcResponse> GetDiagnosticsAsync(CancellationToken cancellationToken = default);

    Task StopManagedTunnelAsync(
        string localIdentityId,
        CancellationToken cancellationToken = default);

    Task SetSelectedApplicationsAsync(
        IReadOnlyList<string> executableNames,
        CancellationToken cancellationToken = default);

    Task<ManagedTunnelStatus> GetManagedTunnelStatusAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The default returns an already faulted Task instead of throwing, so the
    /// NotSupportedException appears when the caller awaits, not at the call itself.
    /// </summary>
    Task StartUserSessionAsync(
        UserSessionStartRequest request,
        CancellationToken cancellationToken = default) =>
        Task.FromException(new NotSupportedException("USER_SESSION_SERVICE_UNSUPPORTED"));

    Task StopUserSessionAsync(
        string operationKey,
        string localIdentityId,
        CancellationToken cancellationToken = default) =>
        Task.FromException(new NotSupportedException("USER_SESSION_SERVICE_UNSUPPORTED"));

    Task RefreshUserSessionCredentialsAsync(
        string operationKey,
        UserSessionCredentials credentials,
        CancellationToken cancellationToken = default) =>
        Task.FromException(new NotSupportedException("USER_SESSION_SERVICE_UNSUPPORTED"));

    /// <summary>
    /// Uses its own message text, separate from the user-session defaults, so callers can tell
    /// which feature is missing.
    /// </summary>
    Task ClearMtuCacheAsync(
        CancellationToken cancellationToken = default) =>
        Task.FromException(new NotSupportedException("MTU_CACHE_CLEAR_UNSUPPORTED"));
}
