using DorroTia.Client.Product.Discovery;

namespace DorroTia.Client.Service.GameOptimization;

/// <summary>
/// The resource adapter over the Windows process API. A handle reads as Exited when the pid now
/// belongs to another process (another birth or image), and writes compare the current value with
/// the expected one before setting the desired one.
/// </summary>
internal sealed class WindowsProcessResources(IWindowsResourceApi api) : IProcessResourceAdapter
{
    public IProcessResourceHandle Open(ResourceProcess process) => new Handle(process, api.Open(process.Pid));

    public IProcessResourceHandle OpenCpuSets(ResourceProcess process) => new Handle(process, api.OpenCpuSets(process.Pid));

    private sealed class Handle(ResourceProcess process, INativeResourceProcess native) : IProcessResourceHandle
    {
        public ProcessResources Read()
        {
            var identity = native.Identity();
            if (identity.Lifetime is not ResourceLifetime.Alive) return new(identity.Lifetime);
            // The open handle keeps the pid from being reused, so a different birth or image means
            // the process asked for is gone.
            if (identity.BirthUtcTicks != process.BirthUtcTicks || identity.ImagePath is not { } path ||
                DiscoveryPath.Normalize(path).ToUpperInvariant() != process.ImagePath)
                return new(ResourceLifetime.Exited);
            return new(ResourceLifetime.Alive, identity.Owner!, native.Priority(), native.Qos()!);
        }

        public ResourceWrite Write(GameResourceKind kind, uint expected, uint desired)
        {
            var current = Read();
            if (current.Lifetime is not ResourceLifetime.Alive || current.Value(kind) is not { } value) return ResourceWrite.Unavailable;
            if (value != expected) return ResourceWrite.Conflict;
            var written = kind switch
            {
                GameResourceKind.CpuPriority => Enum.IsDefined((ResourcePriority)desired) && native.SetPriority((ResourcePriority)desired),
                // Only the execution bits change; the other throttling bits stay as they were.
                GameResourceKind.ExecutionQos => native.SetQos(current.Qos.WithExecution(desired)),
                _ => false
            };
            return written ? ResourceWrite.Applied : ResourceWrite.Unavailable;
        }

        public uint[] ReadCpuSets() => native.CpuSets()!;

        public CpuSetPreference PerformanceCpuSets() => native.PerformanceCpuSets();

        public ResourceWrite WriteCpuSets(uint[] expected, uint[] desired)
        {
            if (native.CpuSets() is not { } current) return ResourceWrite.Unavailable;
            if (!GameResourceCoordinator.SameCpuSets(current, expected)) return ResourceWrite.Conflict;
            return native.SetCpuSets(desired) ? ResourceWrite.Applied : ResourceWrite.Unavailable;
        }

        public void Dispose() => native.Dispose();
    }
}
