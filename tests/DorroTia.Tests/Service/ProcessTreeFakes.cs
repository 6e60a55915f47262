/*
 * Test doubles for the process tree. FakeKernelEventSource turns test calls into raw property
 * bytes and passes them through KernelProcessManifestDecoder before raising ProcessEventReceived.
 * TreeImageVerifier answers from the snapshot entry itself. FakeHost keeps a pid-keyed table of
 * live processes that serves both identity resolution and the rundown. Tests update FakeHost with
 * Run and Exit so its answers agree with the events they raise.
 */
using System.Buffers.Binary;
using System.Text;
using DorroTia.Client.Service.ProcessTree;
using DorroTia.Client.Service.Rules;

namespace DorroTia.Tests.Service;

/// <summary>Kernel process events raised by the test, decoded as the Windows source decodes them.</summary>
internal sealed class FakeKernelEventSource : IEtwEventSource
{
    public bool IsRunning { get; private set; }
    public event Action<EtwProcessEvent>? ProcessEventReceived;
    public event Action? EventsLostReceived;
    /// <summary>
    /// Start and Stop only set IsRunning; events are raised whether or not it is set.
    /// </summary>
    public void Start() => IsRunning = true;
    public void Stop() => IsRunning = false;
    public void Dispose() => IsRunning = false;

    /// <summary>
    /// Event id 1 carries the start properties in BitConverter's machine byte order, with a
    /// NUL-terminated UTF-16 image path under a device prefix, in the layout the decoder reads.
    /// </summary>
    public void Started(uint pid, ulong psn, DateTime born, string image, uint parentPid = 0, ulong parentPsn = 0) =>
        Raise(1, new()
        {
            ["ProcessID"] = BitConverter.GetBytes(pid),
            ["ProcessSequenceNumber"] = BitConverter.GetBytes(psn),
            ["CreateTime"] = BitConverter.GetBytes(born.ToFileTimeUtc()),
            ["ParentProcessID"] = BitConverter.GetBytes(parentPid),
            ["ParentProcessSequenceNumber"] = BitConverter.GetBytes(parentPsn),
            ["ImageName"] = Encoding.Unicode.GetBytes(@"\Device\HarddiskVolume3\Games\" + image + "\0"),
        });

    /// <summary>
    /// Event id 2 carries the exit time but no parent or image.
    /// </summary>
    public void Stopped(uint pid, ulong psn, DateTime born, DateTime exited) =>
        Raise(2, new()
        {
            ["ProcessID"] = BitConverter.GetBytes(pid),
            ["ProcessSequenceNumber"] = BitConverter.GetBytes(psn),
            ["CreateTime"] = BitConverter.GetBytes(born.ToFileTimeUtc()),
            ["ExitTime"] = BitConverter.GetBytes(exited.ToFileTimeUtc()),
        });

    /// <summary>
    /// Raises the lost-events notification, which has no payload.
    /// </summary>
    public void Lost() => EventsLostReceived?.Invoke();

    /// <summary>
    /// Properties absent from the table reach the decoder as null through GetValueOrDefault.
    /// </summary>
    private void Raise(ushort id, Dictionary<string, byte[]> properties) =>
        ProcessEventReceived?.Invoke(KernelProcessManifestDecoder.Decode(id, properties.GetValueOrDefault)!);
}

/// <summary>Reads the image the tree recorded, as the Windows verifier does for a live process.</summary>
internal sealed class TreeImageVerifier(string? reportedName = null) : IProcessObservationVerifier
{
    public bool TryRead(ProcessSnapshotEntry entry, out RuntimeProcessImage image)
    {
        // A given reportedName replaces the tree's image name, which makes the verified image
        // disagree with it; success follows whether the entry is alive.
        image = new(reportedName ?? entry.ImageName, entry.ImagePath);
        return entry.IsAlive;
    }
}

/// <summary>The host's view of running processes: what the resolver reads and the rundown lists.</summary>
internal sealed class FakeHost : IProcessIdentityResolver, IProcessRundownProvider
{
    /// <summary>
    /// One entry per pid, so Run on a used pid replaces the old entry as pid reuse would.
    /// </summary>
    private readonly Dictionary<uint, ProcessIdentityEvidence> live = [];
    /// <summary>Runs before each resolve, as a kernel event landing while the resolver reads.</summary>
    internal Action? Resolving;

    public ProcessInstanceKey Run(uint pid, ulong psn, DateTime born, string image, uint? parentPid = null)
    {
        var key = ProcessInstanceKey.FromPsn(pid, psn, born);
        // Each process resolves as QualifiedPsn with its key, sequence number, birth and parent
        // pid, and with an image path under C:\Games.
        live[pid] = new(ProcessIdentityResolutionOutcome.QualifiedPsn, key, psn, born, parentPid, true, image, @"C:\Games\" + image);
        return key;
    }

    public void Exit(uint pid) => live.Remove(pid);

    public ProcessIdentityEvidence ResolveProcessIdentity(uint processId)
    {
        // The hook runs first so a test can change the tree mid-resolution; an unknown pid reports
        // ExitedOrRaced.
        Resolving?.Invoke();
        return live.GetValueOrDefault(processId) ?? new(ProcessIdentityResolutionOutcome.ExitedOrRaced);
    }

    /// <summary>
    /// Every live entry is listed as a start for the target generation with only a parent pid hint,
    /// and ToArray copies the list so later table changes do not affect it.
    /// </summary>
    public IEnumerable<ProcessObservation> EnumerateRunningProcesses(uint targetGeneration) =>
        live.Values.Select(e => ProcessObservation.CreateStart(targetGeneration, e.Key!.Value, null, e.ParentPidHint,
            e.ImageName!, e.ImagePath, null, e.CreationTimeUtc, hasResolverMetadata: true,
            parentQuerySucceeded: e.ParentQuerySucceeded)).ToArray();
}
