/*
 * Transport and scheduling contracts for the traffic runtime. They cover authority wake
 * notifications, MTU cache leases and probes, network path change sources, non-blocking copy
 * submission, outer datagram send and receive, cleanup retry, replication intensity, native packet
 * facts, restored IPv4 delivery, and tick and watchdog timers.
 */
namespace DorroTia.Client.Service.Traffic;

internal interface IAuthorityWakeSink
{
    long DataPlaneGeneration { get; }
    /// <summary>
    /// The tuple is passed by read-only reference.
    /// </summary>
    bool TryNotifyAuthorityChanged(in OriginalPacketTuple tuple);
}

internal interface IMtuCacheLease
{
    MtuCachedDirection Read(byte direction);
    /// <summary>
    /// Stores the outer size for one direction with the time it was measured.
    /// </summary>
    void Save(byte direction, int outer, DateTimeOffset at);
}

internal interface IMtuProbeChannel
{
    Task<MtuTrial> ProbeAsync(byte direction, int outerIpv4, TimeSpan timeout, CancellationToken token);
}

internal interface INetworkPathSource : IDisposable
{
    /// <summary>
    /// The changed callback is supplied at Start. ReadCurrentPath returns the current snapshot.
    /// </summary>
    void Start(Action changed);
    NetworkPathSnapshot ReadCurrentPath();
}

internal interface INonRetainingCopyTransport
{
    bool EnableNonBlockingCopies();
    CopySubmission TrySubmitCopy(ReadOnlyMemory<byte> datagram, uint addressNbo, ushort port);
}

internal interface IOuterDatagramTransport : IAsyncDisposable
{
    ValueTask SendAsync(ReadOnlyMemory<byte> datagram, uint destinationAddressNbo, ushort destinationPort, CancellationToken cancellationToken);
    ValueTask<ReceivedOuterDatagram> ReceiveAsync(Memory<byte> buffer, CancellationToken cancellationToken);
}

internal interface IPartialConstructionCleanupHolder
{
    bool CanRetry { get; }
    ValueTask<bool> TryCompleteCleanupAsync();
}

internal interface IReplicationIntensityCurve
{
    /// <summary>
    /// A null estimate means nothing about unobserved loss is known.
    /// </summary>
    ReplicationChoice Choose(double? estimatedUnobserved, double currentExtra);
}

internal interface IReplicationNativeFacts
{
    bool TryGetCommittedPacketIdentity(CommitResult original, out NativePacketIdentity identity);
    bool IsLiveKey(ReplicationScope scope, NativePacketIdentity identity);
    /// <summary>
    /// On success, the lease holds the copy until it is disposed.
    /// </summary>
    bool TryAcquireCopyLease(ReplicationScope scope, NativePacketIdentity identity, out IDisposable lease);
    bool ResolveLiveControlScope(ControlScope scope);
}

internal interface IRestoredIpv4Sink
{
    ValueTask DeliverAsync(ReadOnlyMemory<byte> packet, ConnectionIdentity identity, TranslationEntry entry, CancellationToken cancellationToken);
}

internal interface ITickScheduler : IAsyncDisposable
{
    /// <summary>
    /// Tick and watchdog schedulers share a shape but are distinct types, so one cannot be passed
    /// where the other is expected.
    /// </summary>
    ValueTask<bool> WaitForNextTickAsync(CancellationToken cancellationToken);
}

internal interface IWatchdogScheduler : IAsyncDisposable
{
    ValueTask<bool> WaitForNextTickAsync(CancellationToken cancellationToken);
}
