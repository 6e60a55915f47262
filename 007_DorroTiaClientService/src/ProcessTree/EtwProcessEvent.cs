/*
 * Immutable record of one decoded process event, built through the static factories so that each
 * event type gets a consistent field layout. Start events carry the full identity: ids, sequence
 * numbers, creation time, image name, optional path and command line. Stop events carry only the
 * process id and exit time, plus an optional sequence number and creation time. Rundown begin and
 * end are marker events whose ids are all zero and whose times are default.
 */
namespace DorroTia.Client.Service.ProcessTree;

/// <summary>
/// 表示一条从 ETW 事件经解码后的“进程开始 / 进程结束”原始事件。
/// </summary>
public sealed class EtwProcessEvent
{
    public EtwProcessEventType Type { get; }

    public uint ProcessId { get; }

    public uint ParentProcessId { get; }

    /// <summary>
    /// Zero on rundown markers, and on stop events whose caller omits it.
    /// </summary>
    public ulong ProcessSequenceNumber { get; }

    public DateTime CreateTimeUtc { get; }

    /// <summary>
    /// Left as default (DateTime.MinValue) for start and rundown events, because only CreateStop
    /// supplies an exit time.
    /// </summary>
    public DateTime ExitTimeUtc { get; }

    /// <summary>
    /// Never null, because the constructor replaces a null argument with an empty string; stop and
    /// rundown events always use the empty string.
    /// </summary>
    public string ImageName { get; }

    public string? ImagePath { get; }

    public string? CommandLine { get; }

    /// <summary>
    /// Creation-time key of the parent of a start event.
    /// Zero for a stop or rundown event.
    /// </summary>
    public ulong ParentProcessSequenceNumber { get; }

    public EtwProcessEvent(
        EtwProcessEventType type,
        uint processId,
        uint parentProcessId,
        ulong processSequenceNumber,
        DateTime createTimeUtc,
        DateTime exitTimeUtc,
        string imageName,
        string? imagePath = null,
        string? commandLine = null,
        ulong parentProcessSequenceNumber = 0UL)
    {
        Type = type;
        ProcessId = processId;
        ParentProcessId = parentProcessId;
        ProcessSequenceNumber = processSequenceNumber;
        CreateTimeUtc = createTimeUtc;
        ExitTimeUtc = exitTimeUtc;
        // Null guard that lets consumers compare ImageName without checking for null first.
        ImageName = imageName ?? string.Empty;
        ImagePath = imagePath;
        CommandLine = commandLine;
        ParentProcessSequenceNumber = parentProcessSequenceNumber;
    }

    /// <summary>
    /// Creates a process-start event.
    /// </summary>
    public static EtwProcessEvent CreateStart(
        uint processId,
        uint parentProcessId,
        ulong processSequenceNumber,
        DateTime createTimeUtc,
        string imageName,
        string? imagePath = null,
        string? commandLine = null,
        ulong parentProcessSequenceNumber = 0UL)
    {
        // A process that is just starting has no exit time yet, so it stays default.
        return new EtwProcessEvent(
            EtwProcessEventType.Start,
            processId,
            parentProcessId,
            processSequenceNumber,
            createTimeUtc,
            exitTimeUtc: default,
            imageName,
            imagePath,
            commandLine,
            parentProcessSequenceNumber);
    }

    /// <summary>
    /// Only the process id and exit time are required; the parent id is zero, the image fields are
    /// empty or null, and ParentProcessSequenceNumber falls back to its default of zero.
    /// </summary>
    public static EtwProcessEvent CreateStop(
        uint processId,
        DateTime exitTimeUtc,
        ulong processSequenceNumber = 0UL,
        DateTime createTimeUtc = default)
    {
        return new EtwProcessEvent(
            EtwProcessEventType.Stop,
            processId,
            parentProcessId: 0,
            processSequenceNumber,
            createTimeUtc,
            exitTimeUtc,
            string.Empty,
            imagePath: null,
            commandLine: null);
    }

    /// <summary>
    /// Carries nothing but its type, so consumers can recognise it without reading any of the
    /// zeroed fields.
    /// </summary>
    public static EtwProcessEvent CreateRundownBegin()
    {
        return new EtwProcessEvent(
            EtwProcessEventType.RundownBegin,
            processId: 0,
            parentProcessId: 0,
            processSequenceNumber: 0,
            createTimeUtc: default,
            exitTimeUtc: default,
            string.Empty,
            imagePath: null,
            commandLine: null);
    }

    public static EtwProcessEvent CreateRundownEnd()
    {
        return new EtwProcessEvent(
            EtwProcessEventType.RundownEnd,
            processId: 0,
            parentProcessId: 0,
            processSequenceNumber: 0,
            createTimeUtc: default,
            exitTimeUtc: default,
            string.Empty,
            imagePath: null,
            commandLine: null);
    }
}
