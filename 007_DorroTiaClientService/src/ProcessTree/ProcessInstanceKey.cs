namespace DorroTia.Client.Service.ProcessTree;

/// <summary>
/// Identity of one process instance. A QualifiedPsn key is the PID with the kernel's process
/// sequence number, unique per boot; it may also carry the birth, which then takes no part in
/// equality, so a lookup by PID and PSN alone finds it. A CreationTimeFallback key is the PID with
/// the birth. The default key (source None) names no process and is not valid.
/// </summary>
public readonly struct ProcessInstanceKey : IEquatable<ProcessInstanceKey>
{
    private ProcessInstanceKey(uint processId, ulong processSequenceNumber, DateTime createTimeUtc, ProcessIdentitySource source)
    {
        ProcessId = processId;
        ProcessSequenceNumber = processSequenceNumber;
        CreateTimeUtc = createTimeUtc;
        Source = source;
    }

    public uint ProcessId { get; }
    /// <summary>Zero unless the source is QualifiedPsn.</summary>
    public ulong ProcessSequenceNumber { get; }
    /// <summary>Default when the birth is unknown.</summary>
    public DateTime CreateTimeUtc { get; }
    public ProcessIdentitySource Source { get; }

    public bool IsValid => Source switch
    {
        ProcessIdentitySource.QualifiedPsn => ProcessSequenceNumber != 0,
        ProcessIdentitySource.CreationTimeFallback => CreateTimeUtc != default,
        _ => false
    };

    public static ProcessInstanceKey FromPsn(uint processId, ulong processSequenceNumber, DateTime createTimeUtc = default) =>
        new(processId, processSequenceNumber, createTimeUtc, ProcessIdentitySource.QualifiedPsn);

    public static ProcessInstanceKey FromCreationTime(uint processId, DateTime createTimeUtc) =>
        new(processId, 0, createTimeUtc, ProcessIdentitySource.CreationTimeFallback);

    public bool Equals(ProcessInstanceKey other) =>
        Source == other.Source && ProcessId == other.ProcessId && (Source == ProcessIdentitySource.QualifiedPsn
            ? ProcessSequenceNumber == other.ProcessSequenceNumber
            : CreateTimeUtc == other.CreateTimeUtc);

    public override bool Equals(object? obj) => obj is ProcessInstanceKey other && Equals(other);

    public override int GetHashCode() => Source == ProcessIdentitySource.QualifiedPsn
        ? HashCode.Combine(Source, ProcessId, ProcessSequenceNumber)
        : HashCode.Combine(Source, ProcessId, CreateTimeUtc);

    public static bool operator ==(ProcessInstanceKey left, ProcessInstanceKey right) => left.Equals(right);
    public static bool operator !=(ProcessInstanceKey left, ProcessInstanceKey right) => !left.Equals(right);

    public override string ToString() => Source switch
    {
        ProcessIdentitySource.QualifiedPsn => $"{ProcessId}#{ProcessSequenceNumber}",
        ProcessIdentitySource.CreationTimeFallback => $"{ProcessId}@{CreateTimeUtc.Ticks}",
        _ => $"{ProcessId}?"
    };
}
