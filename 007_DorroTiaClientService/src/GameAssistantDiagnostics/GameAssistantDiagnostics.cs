/*
 * Records one GPU engine usage reading per process and adapter, grouped into an interval flagged
 * complete or not.
 */
namespace DorroTia.Client.Service.GameAssistantDiagnostics;

internal sealed record GameGpuEngineReading(uint ProcessId, string AdapterId,
    uint PhysicalIndex, uint EngineIndex, string EngineType, double UsagePercent);

internal sealed record GameGpuInterval(IReadOnlyList<GameGpuEngineReading> Engines,
    bool Complete, string Detail = "");
