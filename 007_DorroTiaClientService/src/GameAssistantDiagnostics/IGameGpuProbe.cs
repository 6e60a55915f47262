/*
 * Contracts for reading GPU usage of target game processes in a Windows session. A factory opens a
 * disposable native query that exposes an inventory, target and inventory checks, warm-up, and
 * interval reads. Separate interfaces produce evidence asynchronously or read shared intervals.
 */
using DorroTia.Client.Contracts;
using DorroTia.Client.Product.GameAssistant;

namespace DorroTia.Client.Service.GameAssistantDiagnostics;

internal interface IGameGpuNativeFactory
{
    IGameGpuNativeQuery Open(IReadOnlyList<ProcessInstanceIdentity> targets, int windowsSessionId);
}

internal interface IGameGpuNativeQuery : IDisposable
{
    GameGpuInventory Inventory { get; }
    bool ValidateTargets();
    bool IsInventoryCurrent();
    bool WarmUp();
    GameGpuInterval ReadInterval();
}

internal interface IGameGpuProbe
{
    Task<GameGpuEvidence> ProbeAsync(IReadOnlyList<ProcessInstanceIdentity> targets, int windowsSessionId, CancellationToken token);
}

internal interface ISharedGameGpuQuery
{
    bool UsesRecording { get; }
    Task<GameGpuInterval> ReadNextAsync(CancellationToken token);
}
