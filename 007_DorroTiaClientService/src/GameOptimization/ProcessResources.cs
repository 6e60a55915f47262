/*
 * Models the resource settings of a game process (CPU priority, execution QoS, CPU sets), the
 * adapter and handle interfaces that read and write them, and a JSON store of applied changes kept
 * for recovery. An adapter opens a handle per process. The handle reads a ProcessResources
 * snapshot and writes a value given the expected and desired values. ResourceRecoveryStore
 * rewrites its whole file on every save or remove.
 */
namespace DorroTia.Client.Service.GameOptimization;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

internal sealed record ProcessResources(ResourceLifetime Lifetime, OptimizationOwner Owner = null,
    ResourcePriority? Priority = null, ExecutionQos Qos = null)
{
    /// <summary>
    /// Gives the numeric value for a kind, or null when it cannot be used: an undefined priority
    /// value, QoS that is missing or not Supported, or any other kind.
    /// </summary>
    internal uint? Value(GameResourceKind kind) => kind switch
    {
        GameResourceKind.CpuPriority => Priority is { } priority && Enum.IsDefined(priority) ? (uint)priority : null,
        GameResourceKind.ExecutionQos => Qos is { Supported: true } qos ? qos.ExecutionBits : null,
        _ => null
    };
}

internal interface IProcessResourceAdapter
{
    IProcessResourceHandle Open(ResourceProcess process);
    /// <summary>
    /// Adapters that do not override this open CPU-set handles the same way as ordinary ones.
    /// </summary>
    IProcessResourceHandle OpenCpuSets(ResourceProcess process) => Open(process);
}

internal interface IProcessResourceHandle : IDisposable
{
    ProcessResources Read();
    ResourceWrite Write(GameResourceKind kind, uint expected, uint desired);
    /// <summary>
    /// These defaults report CPU sets as unreadable and writes as unavailable unless a handle
    /// overrides them.
    /// </summary>
    uint[] ReadCpuSets() => null;
    CpuSetPreference PerformanceCpuSets() => new(null, "UnreadableOrUnsupported");
    ResourceWrite WriteCpuSets(uint[] expected, uint[] desired) => ResourceWrite.Unavailable;
}

internal sealed record CpuSetPreference(uint[] Ids, string UnavailableReason = null);

internal sealed record GameResourcePolicy(bool CpuPriority = true, bool ExecutionQos = true,
    Contracts.GameCpuAffinityPolicy CpuAffinity = default);

internal sealed record ResourceChange(Guid Id, ResourceProcess Process, OptimizationOwner Owner,
    GameResourceKind Kind, uint Original, uint Applied)
{
    public string CompletionState { get; init; }
    public uint[] OriginalCpuSets { get; init; }
    public uint[] AppliedCpuSets { get; init; }
}

internal sealed record ResourceActionReport(ResourceProcess Process, GameResourceKind Kind, string State);

internal sealed class ResourceRecoveryStore(string path) : IResourceRecoveryStore
{
    private sealed record Document(int Version, ResourceChange[] Changes);

    /// <summary>
    /// A missing file or directory means no recorded changes, but a file holding JSON null throws.
    /// </summary>
    public IReadOnlyList<ResourceChange> Load()
    {
        byte[] bytes;
        try { bytes = File.ReadAllBytes(path); }
        catch (FileNotFoundException) { return Array.Empty<ResourceChange>(); }
        catch (DirectoryNotFoundException) { return Array.Empty<ResourceChange>(); }
        return (JsonSerializer.Deserialize<Document>(bytes)
            ?? throw new JsonException("RESOURCE_RECOVERY_NULL")).Changes;
    }

    /// <summary>
    /// Drops any entry with the same Id, so the new one replaces it and moves to the end of the
    /// list.
    /// </summary>
    public void Save(ResourceChange change) => Write(Load().Where(c => c.Id != change.Id).Append(change).ToArray());

    public void Remove(Guid id) => Write(Load().Where(c => c.Id != id).ToArray());

    private void Write(ResourceChange[] changes)
    {
        var target = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // The document is written and flushed to a temporary file first, then moved over the
        // target, so the target is replaced only after the new content is fully written.
        var temp = target + ".tmp";
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(stream, new Document(1, changes));
            stream.Flush(flushToDisk: true);
        }
        File.Move(temp, target, overwrite: true);
    }
}
