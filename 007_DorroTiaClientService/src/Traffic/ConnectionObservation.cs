using DorroTia.Client.Service.ProcessTree;
using DorroTia.Client.Service.Runtime;

namespace DorroTia.Client.Service.Traffic;

/// <summary>
/// The router's callbacks through which a flow table retries classifications that were
/// unavailable: the process tree generation and version, the same-process and TCP-snapshot
/// resolvers, the host TCP owner table, and the initial snapshot load.
/// </summary>
internal sealed record ConnectionObservation(
    TimeProvider Clock,
    Func<uint> ReadGeneration,
    Func<ProcessInstanceKey, AttributionDecision?>? ResolveSameProcess,
    Func<IReadOnlyList<WindowsTcpConnectionSnapshot.Owner>?>? ReadTcpOwners,
    Func<uint, ulong, ProcessInstanceKey, AttributionDecision?>? ResolveTcpSnapshot,
    Action? ObserveInitialTcpSnapshot,
    Func<long>? ReadVersion);
