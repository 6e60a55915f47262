namespace DorroTia.Client.Service;

/// <summary>The surface of the tunnel backend the coordinator drives (ManagedTunnelBackend).</summary>
internal interface IManagedTunnelBackend
{
    bool IsSupported { get; }
    bool RequiresSelectedApplications { get; }
    bool RequiresConnectionConfirmation { get; }
    bool EntryConnectionConfirmed { get; }
    TimeSpan? UnansweredProbeAge { get; }
    bool ProcessPacketCommitted { get; }
    bool ProcessReturnObserved { get; }
    bool AuthenticatedReturnObserved { get; }
    long OwnedGenerationId { get; }
    bool CanRetryCleanup { get; }
    Task StartAsync(ManagedTunnelStartContext context, CancellationToken cancellationToken = default);
    Task StopAsync(CancellationToken cancellationToken = default);
    void BeginTrafficRelease(string localIdentityId);
    void RetryRecovery();
    void CommitSessionEnd(Action recordEnd);
    Task SendSessionStopAsync(string localIdentityId, string sessionId, CancellationToken cancellationToken);
}

/// <summary>The backend of a handler built without a coordinator: managed networking is unsupported.</summary>
internal sealed class DisabledManagedTunnelBackend : IManagedTunnelBackend
{
    public bool IsSupported => false;
    public bool RequiresSelectedApplications => false;
    public bool RequiresConnectionConfirmation => false;
    public bool EntryConnectionConfirmed => false;
    public TimeSpan? UnansweredProbeAge => null;
    public bool ProcessPacketCommitted => false;
    public bool ProcessReturnObserved => false;
    public bool AuthenticatedReturnObserved => false;
    public long OwnedGenerationId => 0;
    public bool CanRetryCleanup => false;
    public Task StartAsync(ManagedTunnelStartContext context, CancellationToken cancellationToken = default) =>
        Task.FromException(new NotSupportedException("Managed networking is unavailable."));
    public Task StopAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public void BeginTrafficRelease(string localIdentityId) { }
    public void RetryRecovery() { }
    public void CommitSessionEnd(Action recordEnd) => recordEnd();
    public Task SendSessionStopAsync(string localIdentityId, string sessionId, CancellationToken cancellationToken) =>
        Task.FromException(new NotSupportedException("Managed networking is unavailable."));
}
