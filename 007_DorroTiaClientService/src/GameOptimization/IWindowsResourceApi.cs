namespace DorroTia.Client.Service.GameOptimization;

/// <summary>
/// Opens a process by pid for reading and writing its CPU priority, EcoQoS and default CPU sets.
/// </summary>
internal interface IWindowsResourceApi
{
    INativeResourceProcess Open(uint pid);
    INativeResourceProcess OpenCpuSets(uint pid);
}

/// <summary>
/// An open process. The defaults read as unsupported, for a process that has none of CPU sets.
/// </summary>
internal interface INativeResourceProcess : IDisposable
{
    NativeResourceIdentity Identity();
    ResourcePriority? Priority();
    ExecutionQos? Qos();
    bool SetPriority(ResourcePriority value);
    bool SetQos(ExecutionQos value);
    uint[]? CpuSets() => null;
    CpuSetPreference PerformanceCpuSets() => new(null!, "UnreadableOrUnsupported");
    bool SetCpuSets(uint[] ids) => false;
}

/// <summary>
/// What the open process is: its lifetime, birth, image path and owning user and session.
/// </summary>
internal sealed record NativeResourceIdentity(ResourceLifetime Lifetime, long BirthUtcTicks, string? ImagePath, OptimizationOwner? Owner);
