/*
 * Stands in for the native process layer of game optimization. FakeWindowsResources maps pids to
 * FakeResourceProcess objects whose fields are the current identity, priority, QoS and CPU sets.
 * Tests use it to set up processes, read what the service wrote and change values behind its back.
 * A pid with no entry opens as an exited process.
 */
using DorroTia.Client.Service.GameOptimization;

namespace DorroTia.Tests.Performance;

/// <summary>
/// A process table behind the Windows resource API: what a pid opens to, and its current values.
/// </summary>
internal sealed class FakeWindowsResources : IWindowsResourceApi
{
    /// <summary>
    /// Keyed by pid; Add replaces any existing entry for the same pid.
    /// </summary>
    internal readonly Dictionary<uint, FakeResourceProcess> Processes = [];

    internal FakeResourceProcess Add(uint pid, long birth, string image, OptimizationOwner owner) =>
        Processes[pid] = new FakeResourceProcess { Birth = birth, Image = image, Owner = owner };

    /// <summary>
    /// An unknown pid gets a fresh exited process, so the code under test sees it as gone.
    /// </summary>
    public INativeResourceProcess Open(uint pid) =>
        Processes.GetValueOrDefault(pid) ?? new FakeResourceProcess { Lifetime = ResourceLifetime.Exited };

    /// <summary>
    /// CPU set access opens the same entry as Open.
    /// </summary>
    public INativeResourceProcess OpenCpuSets(uint pid) => Open(pid);
}

internal sealed class FakeResourceProcess : INativeResourceProcess
{
    /// <summary>
    /// Defaults describe a live process at normal priority with QoS (1, 0, 0), no CPU sets and CPUs
    /// 4 and 5 as the performance set; tests compare against these after a restore.
    /// </summary>
    internal ResourceLifetime Lifetime = ResourceLifetime.Alive;
    internal long Birth;
    internal string? Image;
    internal OptimizationOwner? Owner;
    internal ResourcePriority? Priority = ResourcePriority.Normal;
    internal ExecutionQos? Qos = new(1, 0, 0);
    internal uint[]? Sets = [];
    internal uint[] Performance = [4, 5];
    /// <summary>
    /// When set, every write leaves the value unchanged and reports failure.
    /// </summary>
    internal bool RefuseWrites;

    public NativeResourceIdentity Identity() => new(Lifetime, Birth, Image, Owner);
    ResourcePriority? INativeResourceProcess.Priority() => Priority;
    ExecutionQos? INativeResourceProcess.Qos() => Qos;
    /// <summary>
    /// Each setter returns whether it wrote, which is the inverse of RefuseWrites.
    /// </summary>
    public bool SetPriority(ResourcePriority value) { if (!RefuseWrites) Priority = value; return !RefuseWrites; }
    public bool SetQos(ExecutionQos value) { if (!RefuseWrites) Qos = value; return !RefuseWrites; }
    public uint[]? CpuSets() => Sets;
    public CpuSetPreference PerformanceCpuSets() => new(Performance);
    public bool SetCpuSets(uint[] ids) { if (!RefuseWrites) Sets = ids; return !RefuseWrites; }
    public void Dispose() { }
}
