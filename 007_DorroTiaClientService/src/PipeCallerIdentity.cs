using System.IO.Pipes;
using DorroTia.Client.Contracts;

namespace DorroTia.Client.Service;

/// <summary>
/// One caller process: its user, Windows session, process id and creation time. The creation
/// time keeps a later process that reuses the id apart.
/// </summary>
public readonly record struct PipeProcessInstance(string UserSid, uint SessionId, int ProcessId, long CreationTimeFileTime);

/// <summary>
/// What the operating system says about the process at the other end of a pipe connection. The
/// token facts come from the caller's token; the process, when known, is held by a pin for as long
/// as the identity is used.
/// </summary>
public sealed class PipeCallerIdentity
{
    private readonly IPipeProcessPin? processPin;

    /// <summary>An identity with token facts only, no token scope and no process.</summary>
    public PipeCallerIdentity(bool isLocalSystem, bool isAdministrator, bool isInteractive)
        : this(isLocalSystem, isAdministrator, isInteractive, null, null, null)
    {
    }

    internal PipeCallerIdentity(bool isLocalSystem, bool isAdministrator, bool isInteractive,
        string? userSid, uint? sessionId, IPipeProcessPin? processPin)
    {
        IsLocalSystem = isLocalSystem;
        IsAdministrator = isAdministrator;
        IsInteractive = isInteractive;
        UserSid = userSid;
        SessionId = sessionId;
        this.processPin = processPin;
    }

    public bool IsLocalSystem { get; }
    public bool IsAdministrator { get; }
    public bool IsInteractive { get; }
    public string? UserSid { get; }
    public uint? SessionId { get; }

    /// <summary>The token named both the user and the Windows session.</summary>
    public bool HasValidTokenScope => !string.IsNullOrEmpty(UserSid) && SessionId.HasValue;

    internal IPipeProcessPin ProcessPin =>
        processPin ?? throw new InvalidOperationException("CALLER_PROCESS_UNAVAILABLE");

    internal bool TryGetProcess(out PipeProcessInstance process)
    {
        process = processPin?.Instance ?? default;
        return processPin is not null;
    }
}

/// <summary>
/// Admits LocalSystem, administrators and interactive users; service, batch and network logons
/// are turned away before any handler runs.
/// </summary>
public sealed class LocalCallerAuthorizer : IPipeCallerAuthorizer
{
    public bool IsAuthorized(PipeCallerIdentity identity) =>
        identity.IsLocalSystem || identity.IsAdministrator || identity.IsInteractive;
}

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

/// <summary>
/// Unknown is the default value of this enum.
/// </summary>
internal enum PipeProcessState
{
    Unknown,
    Alive,
    Exited
}
