/*
 * Records and recovers process resource changes for each optimization owner. Pending lists the
 * owners that still hold stores.
 */
namespace DorroTia.Client.Service.GameOptimization;

internal enum GameResourceKind
{
    CpuPriority,
    ExecutionQos,
    CpuAffinity
}

internal interface IOptimizationRecoveryDirectory
{
    IResourceRecoveryStore For(OptimizationOwner owner);
    IEnumerable<(OptimizationOwner Owner, IResourceRecoveryStore Store)> Pending();
}

internal interface IResourceRecoveryStore
{
    IReadOnlyList<ResourceChange> Load();
    void Save(ResourceChange change);
    void Remove(Guid id);
}

internal enum ResourceLifetime
{
    Alive,
    Exited,
    Unknown
}

internal enum ResourcePriority : uint
{
    /// <summary>
    /// These are the Win32 priority class constants, so numeric order is not priority order: Normal
    /// is 32 while BelowNormal is 16384.
    /// </summary>
    Idle = 64,
    BelowNormal = 16384,
    Normal = 32,
    AboveNormal = 32768,
    High = 128,
    Realtime = 256
}

internal enum ResourceWrite
{
    Applied,
    Conflict,
    Unavailable
}
