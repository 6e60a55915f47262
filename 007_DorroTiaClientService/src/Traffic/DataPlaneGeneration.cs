/*
 * Defines the identity that keys an accelerated TCP or UDP connection, the lifecycle contract for
 * a data-plane generation, and a timer-driven watchdog scheduler. ConnectionIdentity joins the
 * original packet tuple with a process key, policy version, data-plane generation and protocol
 * epoch. IsValidForAcceleration accepts an identity only when its selection authority matches its
 * process key and epoch source, its epoch is nonzero, and its generation equals the caller's
 * current one. So bumping the current generation turns every identity stamped with the old value
 * invalid at once.
 */
using System;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using DorroTia.Client.Service.ProcessTree;

namespace DorroTia.Client.Service.Traffic;

/// <summary>
/// Holds only protocol, local and remote addresses and ports, with no process or versioning;
/// ConnectionIdentity projects onto it through ToOriginalTuple, and its hash code uses it.
/// </summary>
public readonly record struct OriginalPacketTuple(
    TransportProtocol Protocol,
    uint OriginalLocalAddressNbo,
    ushort OriginalLocalPort,
    uint RemoteAddressNbo,
    ushort RemotePort);

public readonly record struct ConnectionIdentity(
    TransportProtocol Protocol,
    uint OriginalLocalAddressNbo,
    ushort OriginalLocalPort,
    uint RemoteAddressNbo,
    ushort RemotePort,
    ProcessInstanceKey ProcessKey,
    long PolicyVersion,
    long DataPlaneGeneration,
    ulong ProtocolEpoch,
    ProtocolEpochSource EpochSource = ProtocolEpochSource.NativeEndpoint,
    SelectionAuthority SelectionAuthority = SelectionAuthority.Process)
{
    /// <summary>
    /// Process authority needs a valid process key. SharedUdp needs UDP, an empty key (pid 0,
    /// source None) and an epoch from the native endpoint or a UDP owner snapshot. Destination
    /// allows any protocol but needs an empty key and a native-endpoint epoch. Any other value
    /// yields false.
    /// </summary>
    public bool HasSelectionAuthority =>
        SelectionAuthority switch
        {
            SelectionAuthority.Process => ProcessKey.IsValid,
            SelectionAuthority.SharedUdp =>
                Protocol == TransportProtocol.Udp &&
                ProcessKey.ProcessId == 0 &&
                ProcessKey.Source == ProcessIdentitySource.None &&
                EpochSource is ProtocolEpochSource.NativeEndpoint or ProtocolEpochSource.UdpOwnerSnapshot,
            SelectionAuthority.Destination =>
                ProcessKey.ProcessId == 0 &&
                ProcessKey.Source == ProcessIdentitySource.None &&
                EpochSource == ProtocolEpochSource.NativeEndpoint,
            _ => false
        };

    /// <summary>
    /// Replaces the record's generated equality: every field except ProcessKey is compared first,
    /// then the process key according to the selection authority.
    /// </summary>
    public bool Equals(ConnectionIdentity other)
    {
        bool scopedIdentityEqual = Protocol == other.Protocol
                                   && OriginalLocalAddressNbo == other.OriginalLocalAddressNbo
                                   && OriginalLocalPort == other.OriginalLocalPort
                                   && RemoteAddressNbo == other.RemoteAddressNbo
                                   && RemotePort == other.RemotePort
                                   && PolicyVersion == other.PolicyVersion
                                   && DataPlaneGeneration == other.DataPlaneGeneration
                                   && ProtocolEpoch == other.ProtocolEpoch
                                   && EpochSource == other.EpochSource
                                   && SelectionAuthority == other.SelectionAuthority;
        if (!scopedIdentityEqual)
        {
            return false;
        }

        // Shared-UDP and destination-backed connections carry no process; both
        // sides must hold the empty process key.
        return SelectionAuthority switch
        {
            SelectionAuthority.SharedUdp or SelectionAuthority.Destination =>
                ProcessKey.ProcessId == 0 &&
                ProcessKey.Source == ProcessIdentitySource.None &&
                other.ProcessKey.ProcessId == 0 &&
                other.ProcessKey.Source == ProcessIdentitySource.None,
            _ => ProcessKey.Equals(other.ProcessKey)
        };
    }

    /// <summary>
    /// The five tuple fields enter through ToOriginalTuple, alongside the same versioning fields
    /// that Equals compares.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(
        ToOriginalTuple(),
        ProcessKey,
        PolicyVersion,
        DataPlaneGeneration,
        ProtocolEpoch,
        EpochSource,
        SelectionAuthority);

    public OriginalPacketTuple ToOriginalTuple() => new(
        Protocol,
        OriginalLocalAddressNbo,
        OriginalLocalPort,
        RemoteAddressNbo,
        RemotePort);

    /// <summary>
    /// Example: a TCP identity with Process authority, a valid key, epoch 7 and generation 3 passes
    /// while the current generation is 3, and fails once it becomes 4.
    /// </summary>
    public bool IsValidForAcceleration(long currentDataPlaneGeneration)
    {
        // Identity authority is intentionally separate from endpoint accounting.
        // UDP may legitimately have no native endpoint epoch, while DataPlaneGeneration
        // defends against a torn native context before a reconnect/relisten.
        if (Protocol is not (TransportProtocol.Tcp or TransportProtocol.Udp))
        {
            return false;
        }

        if (!HasSelectionAuthority)
        {
            return false;
        }

        // A zero epoch fails here even when selection authority holds.
        if (ProtocolEpoch == 0)
        {
            return false;
        }

        return DataPlaneGeneration == currentDataPlaneGeneration;
    }
}

/// <summary>
/// Its default members report false, null or a completed task, so an implementation overrides only
/// what it tracks. Start receives a predicate it can call to ask whether TCP socket authority is
/// ready.
/// </summary>
interface IDataPlaneGeneration : IAuthorityWakeSink, IDisposable
{
    bool IsStarted { get; }
    bool IsStopped { get; }
    bool EntryConnectionConfirmed { get; }
    void Start(Func<bool> tcpSocketAuthorityReady);
    Task StopAsync();
    bool AuthenticatedReturnObserved => false;
    TimeSpan? UnansweredProbeAge => null;
    bool ProcessPacketCommitted => false;
    bool ProcessReturnObserved => false;
    Task PauseForRecoveryAsync() => Task.CompletedTask;
    // Lifecycle-only prelude: mark concrete accepted processes with the
    // conservative private code before physical native listener disposal. It
    // must not send network or pipe-wire traffic, consume bypass inventory,
    // change connection identity presentation, or reconfigure the transparent
    // proxy.
    void BeginTrafficRelease() {}
}

/// <summary>
/// Wraps a PeriodicTimer that ticks every 5 ms unless another cadence is given; cancelling the
/// token makes a pending wait throw OperationCanceledException.
/// </summary>
sealed class PeriodicWatchdogScheduler : IWatchdogScheduler, IAsyncDisposable
{
    public static readonly TimeSpan DefaultCadence = TimeSpan.FromMilliseconds(5);
    readonly PeriodicTimer _timer;

    public PeriodicWatchdogScheduler(TimeSpan? cadence = null) =>
        _timer = new PeriodicTimer(cadence ?? DefaultCadence);

    public async ValueTask<bool> WaitForNextTickAsync(CancellationToken cancellationToken) =>
        await _timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false);

    public ValueTask DisposeAsync()
    {
        // Once the timer is disposed, pending and later waits return false, which lets a tick loop
        // end.
        _timer.Dispose();
        return ValueTask.CompletedTask;
    }
}
