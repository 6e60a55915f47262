/*
 * Three exception types sort local-service failures by cause, and NamedPipeClientService turns
 * each operation into a LocalIpcRequest that goes through one SendAsync. SendAsync stamps every
 * request with the protocol version and this process's creation time, and opens a fresh pipe for
 * each call. It checks the reply's size, JSON, protocol version, echoed operation and success flag
 * before returning it. The typed wrappers then pull a single field out of the reply and raise a
 * protocol error when that field is absent. The only shared state is the lazily computed creation
 * time and the disposed flag.
 */
using System;
using System.Buffers;
using System.IO.Pipes;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using DorroTia.Client.Contracts;

namespace DorroTia.Client.Product.Services;

/// <summary>
/// Raised when the service cannot be reached, fails identity verification or hangs up before
/// replying; the underlying transport exception, if any, is kept as the inner exception.
/// </summary>
public sealed class ClientServiceUnavailableException : Exception
{
    public ClientServiceUnavailableException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}

public sealed class LocalIpcRequestFailedException : Exception
{
    /// <summary>
    /// Carries the service's own error code and message from a reply whose Success flag was false.
    /// </summary>
    public LocalIpcRequestFailedException(LocalIpcErrorCode errorCode, string message)
        : base(message)
    {
        ErrorCode = errorCode;
    }

    public LocalIpcErrorCode ErrorCode { get; }
}

/// <summary>
/// Raised for replies that are oversized, unparsable, answer a different operation or version, or
/// lack the field a typed call needs; it is also raised for an oversized request.
/// </summary>
public sealed class LocalIpcProtocolException : Exception
{
    public LocalIpcProtocolException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}

/// <summary>
/// The client side of the local service pipe: each call connects, sends one request frame and
/// reads one reply frame (004 framing, LocalIpcJson, protocol version 16). On Windows the pipe's
/// server must pass the identity verifier before anything is sent; elsewhere there is no service
/// control manager to ask, so no verifier is used unless one is given.
/// Connect and transport failures surface as ClientServiceUnavailableException, a refused request
/// as LocalIpcRequestFailedException and a malformed or mismatched reply as LocalIpcProtocolException.
/// </summary>
public sealed class NamedPipeClientService : IClientService
{
    /// <summary>
    /// Bounds only the wait for the pipe to accept a connection, and is set to the protocol's
    /// maximum request lifetime in seconds.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(LocalIpcProtocol.MaxRequestLifetimeSeconds);
    /// <summary>
    /// Computed once, on the first send, from this process's start time as a UTC FILETIME value, so
    /// every request from the process carries the same number; the Process handle is disposed right
    /// after reading it.
    /// </summary>
    private static readonly Lazy<long> CallerCreationTime = new(() =>
    {
        using var self = System.Diagnostics.Process.GetCurrentProcess();
        return self.StartTime.ToFileTimeUtc();
    });
    private readonly string pipeName;
    private readonly IServiceServerIdentityVerifier? serverIdentity;
    /// <summary>
    /// Volatile so that a dispose on one thread is seen by a send on another without a lock.
    /// </summary>
    private volatile bool disposed;

    /// <summary>
    /// On Windows the default pairs the protocol's pipe name with a
    /// LocalSystemServerIdentityVerifier; on other systems the server is not verified.
    /// </summary>
    public NamedPipeClientService()
        : this(LocalIpcProtocol.PipeName, OperatingSystem.IsWindows() ? new LocalSystemServerIdentityVerifier() : null)
    {
    }

    /// <summary>
    /// A null pipe name throws at construction; a null verifier means replies are accepted from
    /// whatever server holds the pipe.
    /// </summary>
    public NamedPipeClientService(string pipeName, IServiceServerIdentityVerifier? serverIdentity)
    {
        this.pipeName = pipeName ?? throw new ArgumentNullException(nameof(pipeName));
        this.serverIdentity = serverIdentity;
    }

    public Task<LocalIpcResponse> GetServiceStatusAsync(CancellationToken cancellationToken = default) =>
        SendAsync(new() { Operation = LocalIpcOperation.GetServiceStatus }, cancellationToken);

    public Task<LocalIpcResponse> GetDiagnosticsAsync(CancellationToken cancellationToken = default) =>
        SendAsync(new() { Operation = LocalIpcOperation.GetDiagnostics }, cancellationToken);

    public Task StopManagedTunnelAsync(string localIdentityId, CancellationToken cancellationToken = default) =>
        SendAsync(new() { Operation = LocalIpcOperation.StopManagedTunnel, LocalIdentityId = localIdentityId }, cancellationToken);

    /// <summary>
    /// ToArray puts the names into a new array for the request, so changes to the caller's list
    /// after this call do not reach it.
    /// </summary>
    public Task SetSelectedApplicationsAsync(IReadOnlyList<string> executableNames, CancellationToken cancellationToken = default) =>
        SendAsync(new() { Operation = LocalIpcOperation.SetSelectedApplications, SelectedApplications = executableNames.ToArray() },
            cancellationToken);

    /// <summary>
    /// A successful reply without ManagedTunnelStatus is still treated as a protocol error, so
    /// callers never receive null.
    /// </summary>
    public async Task<ManagedTunnelStatus> GetManagedTunnelStatusAsync(CancellationToken cancellationToken = default) =>
        (await SendAsync(new() { Operation = LocalIpcOperation.GetManagedTunnelStatus }, cancellationToken).ConfigureAwait(false))
            .ManagedTunnelStatus ?? throw new LocalIpcProtocolException("The service reply has no tunnel status.");

    /// <summary>
    /// The identity id is sent twice, once at the top level of the request and once inside the
    /// start request itself.
    /// </summary>
    public Task StartUserSessionAsync(UserSessionStartRequest request, CancellationToken cancellationToken = default) =>
        SendAsync(new()
        {
            Operation = LocalIpcOperation.StartUserSession,
            LocalIdentityId = request.LocalIdentityId,
            UserSessionStart = request,
        }, cancellationToken);

    public Task StopUserSessionAsync(string operationKey, string localIdentityId, CancellationToken cancellationToken = default) =>
        SendAsync(new()
        {
            Operation = LocalIpcOperation.StopUserSession,
            LocalIdentityId = localIdentityId,
            UserSessionOperationKey = operationKey,
        }, cancellationToken);

    /// <summary>
    /// Unlike stopping a session, a credential refresh sends no local identity id, only the
    /// operation key.
    /// </summary>
    public Task RefreshUserSessionCredentialsAsync(string operationKey, UserSessionCredentials credentials,
        CancellationToken cancellationToken = default) =>
        SendAsync(new()
        {
            Operation = LocalIpcOperation.RefreshUserSessionCredentials,
            UserSessionOperationKey = operationKey,
            UserSessionCredentials = credentials,
        }, cancellationToken);

    public Task ClearMtuCacheAsync(CancellationToken cancellationToken = default) =>
        SendAsync(new() { Operation = LocalIpcOperation.ClearMtuCache }, cancellationToken);

    /// <summary>
    /// As with tunnel status, a success reply that lacks PreparedIdentity becomes a protocol error
    /// instead of a null result.
    /// </summary>
    public async Task<ConnectionIdentityPreparation> PrepareConnectionIdentityAsync(CancellationToken cancellationToken = default) =>
        (await SendAsync(new() { Operation = LocalIpcOperation.PrepareConnectionIdentity }, cancellationToken).ConfigureAwait(false))
            .PreparedIdentity ?? throw new LocalIpcProtocolException("The service reply has no prepared identity.");

    public Task DestroyConnectionIdentityAsync(string localIdentityId, CancellationToken cancellationToken = default) =>
        SendAsync(new() { Operation = LocalIpcOperation.DestroyConnectionIdentity, LocalIdentityId = localIdentityId }, cancellationToken);

    public async Task<ConnectionIdentityStatus> GetConnectionIdentityStatusAsync(CancellationToken cancellationToken = default) =>
        (await SendAsync(new() { Operation = LocalIpcOperation.GetConnectionIdentityStatus }, cancellationToken).ConfigureAwait(false))
            .IdentityStatus ?? throw new LocalIpcProtocolException("The service reply has no identity status.");

    /// <summary>Connections are per call, so nothing stays open; later calls are refused.</summary>
    public ValueTask DisposeAsync()
    {
        // Only sets the flag; each later SendAsync throws ObjectDisposedException, while calls
        // already in progress continue.
        disposed = true;
        return ValueTask.CompletedTask;
    }

    /// <summary>One request and its reply; the client's operations beyond IClientService go through here.</summary>
    public async Task<LocalIpcResponse> SendAsync(LocalIpcRequest request, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // An already cancelled token stops the call before anything is serialized or connected.
        cancellationToken.ThrowIfCancellationRequested();
        // The with expression copies the request record, leaving the caller's instance unchanged,
        // and overrides any version or creation time the caller had set.
        request = request with
        {
            ProtocolVersion = LocalIpcProtocol.ProtocolVersion,
            CallerProcessCreationTimeFileTime = CallerCreationTime.Value,
        };
        var payload = LocalIpcJson.Serialize(request);
        // The size is checked before connecting, so an oversized request never opens a pipe.
        if (payload.Length > LocalIpcProtocol.MaxFrameBytes)
        {
            throw new LocalIpcProtocolException("The request exceeds the local frame limit.");
        }

        // "." names the local machine; the stream is disposed when the method exits, whether it
        // returns or throws.
        await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        byte[]? frame;
        try
        {
            // A connect timeout raises TimeoutException, which the filter below turns into
            // ClientServiceUnavailableException; cancellation is not caught and propagates as is.
            await pipe.ConnectAsync(ConnectTimeout, cancellationToken).ConfigureAwait(false);
            // Verification runs after connecting and before writing, so no payload reaches a
            // server that fails the check; the exception thrown here passes both catch clauses
            // unchanged.
            if (serverIdentity is not null && !serverIdentity.IsTrusted(pipe))
            {
                throw new ClientServiceUnavailableException("The local service identity could not be verified.");
            }

            await LocalIpcFraming.WriteFrameAsync(pipe, payload, cancellationToken).ConfigureAwait(false);
            // Exactly one frame is read per call, and the connection is closed afterwards.
            frame = await LocalIpcFraming.ReadFrameAsync(pipe, cancellationToken).ConfigureAwait(false);
        }
        catch (FrameProtocolException exception)
        {
            throw new LocalIpcProtocolException("The service reply frame is malformed.", exception);
        }
        catch (Exception exception) when (exception is TimeoutException or IOException or UnauthorizedAccessException)
        {
            // TimeoutException, IOException and UnauthorizedAccessException are all reported as
            // the service being unreachable, with the original exception kept as inner.
            throw new ClientServiceUnavailableException("The local service is not reachable.", exception);
        }

        // A null frame means the pipe ended before any reply frame arrived.
        if (frame is null)
        {
            throw new ClientServiceUnavailableException("The local service closed the connection without a reply.");
        }

        // The reply gets the same size limit as the request, checked before any parsing.
        if (frame.Length > LocalIpcProtocol.MaxFrameBytes)
        {
            throw new LocalIpcProtocolException("The reply exceeds the local frame limit.");
        }

        LocalIpcResponse response;
        try
        {
            // Only JsonException is converted to a protocol error; other exceptions from
            // deserialization propagate as they are.
            response = LocalIpcJson.Deserialize<LocalIpcResponse>(frame);
        }
        catch (JsonException exception)
        {
            throw new LocalIpcProtocolException("The service reply is malformed.", exception);
        }

        // The reply must echo the request's operation; for example, a GetServiceStatus reply to a
        // GetDiagnostics request is rejected here, even if Success is true.
        if (response.ProtocolVersion != LocalIpcProtocol.ProtocolVersion || response.Operation != request.Operation)
        {
            throw new LocalIpcProtocolException("The service reply does not answer the request.");
        }

        // The version and echo checks come first, so a refusal is only reported for a reply that
        // actually answers this request.
        if (!response.Success)
        {
            throw new LocalIpcRequestFailedException(response.ErrorCode, response.Message);
        }

        return response;
    }
}
