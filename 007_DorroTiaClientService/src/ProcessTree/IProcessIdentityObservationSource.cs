/*
 * Kinds of process observation events, the sources a process identity came from, and resolution
 * outcomes. The rundown provider enumerates running processes for a target generation.
 */
namespace DorroTia.Client.Service.ProcessTree;

public enum ProcessObservationKind
{
    Start,
    Stop,
    RundownBegin,
    RundownEnd,
    EventsLost
}

public enum ProcessIdentitySource : byte
{
    None,
    QualifiedPsn,
    CreationTimeFallback
}

public enum ProcessIdentityResolutionOutcome
{
    QualifiedPsn,
    CreationTimeFallback,
    ExitedOrRaced,
    AccessDeniedOrUnsupported,
    Unknown
}

public interface IProcessRundownProvider { IEnumerable<ProcessObservation> EnumerateRunningProcesses(uint targetGeneration); }
