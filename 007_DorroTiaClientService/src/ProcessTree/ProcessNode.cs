/*
 * Holds one process entry: its key, its parent link and PID hint, image and command line, and
 * liveness flags. Every property is settable, so the tree can update or re-key a node in place.
 */
namespace DorroTia.Client.Service.ProcessTree;

/// <summary>
/// Mutable node of <see cref="FlatProcessTree"/>. Children are held by key; the tree keeps both
/// ends of each edge in step.
/// </summary>
public sealed class ProcessNode
{
    /// <summary>
    /// A set, so adding a child twice keeps one edge and removing an absent key does nothing.
    /// Matching follows ProcessInstanceKey equality, where PSN keys ignore the birth.
    /// </summary>
    private readonly HashSet<ProcessInstanceKey> children = [];

    public ProcessNode(
        ProcessInstanceKey key,
        ProcessInstanceKey? parentKey,
        uint? parentPidHint,
        string imageName,
        string? imagePath,
        string? commandLine,
        DateTime? createTimeUtc,
        bool hasResolverMetadata)
    {
        Key = key;
        ParentKey = parentKey;
        ParentPidHint = parentPidHint;
        // Null text becomes empty, so readers never see null here. The creation time stays
        // nullable.
        ImageName = imageName ?? string.Empty;
        ImagePath = imagePath ?? string.Empty;
        CommandLine = commandLine ?? string.Empty;
        CreateTimeUtc = createTimeUtc;
        HasResolverMetadata = hasResolverMetadata;
    }

    public ProcessInstanceKey Key { get; set; }
    /// <summary>
    /// Derived from Key, so it changes whenever Key is reassigned.
    /// </summary>
    public uint ProcessId => Key.ProcessId;
    public ProcessInstanceKey? ParentKey { get; set; }
    public uint? ParentPidHint { get; set; }
    public string ImageName { get; set; }
    public string ImagePath { get; set; }
    public string CommandLine { get; set; }
    public DateTime? CreateTimeUtc { get; set; }
    public DateTime? ExitTimeUtc { get; set; }
    public bool IsAlive { get; set; } = true;
    public bool IsCurrent { get; set; } = true;
    public bool HasKnownNoParent { get; set; }
    public bool HasResolverMetadata { get; set; }
    public IReadOnlySet<ProcessInstanceKey> Children => children;

    public void AddChild(ProcessInstanceKey key) => children.Add(key);
    public void RemoveChild(ProcessInstanceKey key) => children.Remove(key);
}
