namespace DorroTia.Client.Service.ProcessTree;

/// <summary>
/// An observation produced by the process tree collector. Observations are the input to
/// <see cref="ProcessReducer.Apply"/> as well as the unit captured across the rundown barrier.
/// Each observation carries a monotonically assigned generation (for barrier membership),
/// a UTC timestamp, and ONLY metadata fields — never UI types or mutable references — so
/// they are deterministic and cheap to copy across threads.
/// </summary>
public sealed class ProcessObservation
{
    /// <summary>
    /// Collector-assigned monotonic sequence number within the current collector
    /// generation. Consumers that buffer observations (e.g. during a rundown barrier)
    /// must include every observation whose <see cref="Generation"/> is strictly less than
    /// the rundown begin generation: those were appended before rundown started, so they
    /// are part of the snapshot. <see cref="ProcessObservationKind.RundownBegin"/> is assigned
    /// exactly that generation so its membership test is unambiguous.
    /// </summary>
    public uint Generation { get; }

    /// <summary>What this observation reports (start / stop / rundown marker / etc.).</summary>
    public ProcessObservationKind Kind { get; }

    /// <summary>UTC timestamp captured by whichever component produced this observation.</summary>
    public DateTime TimestampUtc { get; }

    /// <summary>
    /// Identity of the process this observation describes. <c>null</c> for observations
    /// that do not name a process (rundown markers, events-lost).
    /// </summary>
    public ProcessInstanceKey? Key { get; }

    /// <summary>Identity of the parent this child reported at create time, if known.</summary>
    public ProcessInstanceKey? ParentKey { get; }

    /// <summary>Raw parent PID as reported (not authoritative — for diagnostics).</summary>
    public uint? ParentPidHint { get; }

    /// <summary>True when the parent query succeeded at create time.</summary>
    public bool ParentQuerySucceeded { get; }

    /// <summary>Image basename captured at create time. May differ from the current resolved image after PID reuse.</summary>
    public string? ImageName { get; }

    /// <summary>Resolved image path at create time, or null if not resolved.</summary>
    public string? ImagePath { get; }

    /// <summary>Command line / argv captured at create time. Diagnostic only.</summary>
    public string? CommandLine { get; }

    /// <summary>Authoritative process creation time (FILETIME-derived). Identity proof when key matches.</summary>
    public DateTime? CreateTimeUtc { get; }

    /// <summary>Authoritative exit time, only set on <see cref="ProcessObservationKind.Stop"/>.</summary>
    public DateTime? ExitTimeUtc { get; }

    /// <summary>For <see cref="ProcessObservationKind.Stop"/> observations: the PID the kernel event reported, for falsifiable logs.</summary>
    internal uint? StopProcessId { get; }

    /// <summary>For <see cref="ProcessObservationKind.Stop"/> observations: the kernel event sequence number, for falsifiable logs.</summary>
    internal ulong StopProcessSequenceNumber { get; }

    /// <summary>Number of events Windows reported as lost (only meaningful on <see cref="ProcessObservationKind.EventsLost"/>).</summary>
    public int LostEventCount { get; }

    /// <summary>True when ImageName/ImagePath/CommandLine came from a <see cref="ProcessResolver"/>.</summary>
    public bool HasResolverMetadata { get; }

    /// <summary>
    /// Every field after the timestamp is optional here, so the rules for each kind, such as a
    /// required key or a non-blank image name, are enforced only by the factory methods.
    /// </summary>
    private ProcessObservation(
        uint generation,
        ProcessObservationKind kind,
        DateTime timestampUtc,
        ProcessInstanceKey? key = null,
        ProcessInstanceKey? parentKey = null,
        uint? parentPidHint = null,
        string? imageName = null,
        string? imagePath = null,
        string? commandLine = null,
        DateTime? createTimeUtc = null,
        DateTime? exitTimeUtc = null,
        int lostEventCount = 0,
        bool hasResolverMetadata = false,
        bool parentQuerySucceeded = false,
        uint? stopProcessId = null,
        ulong stopProcessSequenceNumber = 0)
    {
        Generation = generation;
        Kind = kind;
        TimestampUtc = timestampUtc;
        Key = key;
        ParentKey = parentKey;
        ParentPidHint = parentPidHint;
        ImageName = imageName;
        ImagePath = imagePath;
        CommandLine = commandLine;
        CreateTimeUtc = createTimeUtc;
        ExitTimeUtc = exitTimeUtc;
        LostEventCount = lostEventCount;
        HasResolverMetadata = hasResolverMetadata;
        ParentQuerySucceeded = parentQuerySucceeded;
        StopProcessId = stopProcessId;
        StopProcessSequenceNumber = stopProcessSequenceNumber;
    }

    /// <summary>Construct a <see cref="ProcessObservationKind.Start"/> observation.</summary>
    public static ProcessObservation CreateStart(
        uint generation,
        ProcessInstanceKey key,
        ProcessInstanceKey? parentKey,
        uint? parentPidHint,
        string imageName,
        string? imagePath,
        string? commandLine,
        DateTime? createTimeUtc = null,
        DateTime? timestampUtc = null,
        bool hasResolverMetadata = false,
        bool parentQuerySucceeded = false)
    {
        // A start must name a process and carry a non-blank image basename. Null, empty or
        // whitespace-only names throw before anything is built.
        ArgumentNullException.ThrowIfNull(key);
        ArgumentException.ThrowIfNullOrWhiteSpace(imageName);
        // When no timestamp is given, the time this object is built is used rather than the
        // event's time. The authoritative process birth is CreateTimeUtc.
        return new ProcessObservation(
            generation,
            ProcessObservationKind.Start,
            timestampUtc ?? DateTime.UtcNow,
            key: key,
            parentKey: parentKey,
            parentPidHint: parentPidHint,
            imageName: imageName,
            imagePath: imagePath,
            commandLine: commandLine,
            createTimeUtc: createTimeUtc,
            hasResolverMetadata: hasResolverMetadata,
            parentQuerySucceeded: parentQuerySucceeded);
    }

    /// <summary>Construct a <see cref="ProcessObservationKind.Stop"/> observation.</summary>
    public static ProcessObservation CreateStop(
        uint generation,
        ProcessInstanceKey key,
        DateTime? exitTimeUtc = null,
        DateTime? timestampUtc = null)
    {
        // A stop built here must carry a key. A stop from CreateStopEvidence may leave Key null
        // and identify the process only by StopProcessId, StopProcessSequenceNumber and
        // CreateTimeUtc.
        ArgumentNullException.ThrowIfNull(key);
        return new ProcessObservation(
            generation,
            ProcessObservationKind.Stop,
            timestampUtc ?? DateTime.UtcNow,
            key: key,
            exitTimeUtc: exitTimeUtc);
    }

    /// <summary>
    /// Construct a TARGETED STOP CANDIDATE directly from a privileged process STOP kernel
    /// event — WITHOUT opening the PID. Used by the post-rundown (Running-state) STOP path,
    /// where the SYSTEM-context collector cannot open the elevated target and must not flip
    /// `_collector.State` (no Stopping/Failed). The reducer applies it ONLY when
    /// (pid,birth/PSN) matches the live top-level instance (else stale-ignore), so it needs
    /// no key/metadata — only the kernel event's PID (+birth/PSN/exit time). Carries the raw
    /// stop PID/PSN internally for falsifiable attribution logs (never named-after-resolution).
    /// </summary>
    internal static ProcessObservation CreateStopEvidence(
        uint generation,
        uint processId,
        ulong psn,
        DateTime? birth,
        DateTime? exitTimeUtc,
        ProcessInstanceKey? causalFallbackKey = null) =>
        new(
            generation,
            ProcessObservationKind.Stop,
            DateTime.UtcNow,
            key: causalFallbackKey,
            createTimeUtc: birth,
            exitTimeUtc: exitTimeUtc,
            stopProcessId: processId,
            stopProcessSequenceNumber: psn);

    /// <summary>Construct a <see cref="ProcessObservationKind.RundownBegin"/> marker.</summary>
    public static ProcessObservation CreateRundownBegin(
        uint generation,
        DateTime? timestampUtc = null) =>
        new(generation, ProcessObservationKind.RundownBegin, timestampUtc ?? DateTime.UtcNow);

    /// <summary>Construct a <see cref="ProcessObservationKind.RundownEnd"/> marker.</summary>
    public static ProcessObservation CreateRundownEnd(
        uint generation,
        DateTime? timestampUtc = null) =>
        new(generation, ProcessObservationKind.RundownEnd, timestampUtc ?? DateTime.UtcNow);

    /// <summary>Construct a <see cref="ProcessObservationKind.EventsLost"/> observation for kernel overflow accounting.</summary>
    public static ProcessObservation CreateEventsLost(
        uint generation,
        int lostEventCount = 1,
        DateTime? timestampUtc = null)
    {
        // The lost count is stored as given and defaults to 1, so a caller that does not know the
        // count still records one loss.
        return new ProcessObservation(
            generation,
            ProcessObservationKind.EventsLost,
            timestampUtc ?? DateTime.UtcNow,
            lostEventCount: lostEventCount);
    }

    /// <summary>Returns a copy with a replaced generation. Used by the collector to stamp monotonic generations after constructing observations on the listener thread.</summary>
    public ProcessObservation WithGeneration(uint newGeneration)
    {
        // Every field is copied across, including the internal stop PID and sequence number, and
        // only the generation changes. TimestampUtc keeps its original value rather than being
        // refreshed. A new field must be added here too, or it is silently reset to its default
        // when the collector restamps the observation.
        return new ProcessObservation(
            newGeneration,
            Kind,
            TimestampUtc,
            key: Key,
            parentKey: ParentKey,
            parentPidHint: ParentPidHint,
            imageName: ImageName,
            imagePath: ImagePath,
            commandLine: CommandLine,
            createTimeUtc: CreateTimeUtc,
            exitTimeUtc: ExitTimeUtc,
            lostEventCount: LostEventCount,
            hasResolverMetadata: HasResolverMetadata,
            parentQuerySucceeded: ParentQuerySucceeded,
            stopProcessId: StopProcessId,
            stopProcessSequenceNumber: StopProcessSequenceNumber);
    }
}
