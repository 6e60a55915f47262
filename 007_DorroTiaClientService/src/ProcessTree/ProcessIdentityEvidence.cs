namespace DorroTia.Client.Service.ProcessTree;

/// <summary>
/// What the host reports for the process currently holding a PID. Key is null when no identity
/// could be read; Outcome tells why.
/// </summary>
public sealed record ProcessIdentityEvidence(
    ProcessIdentityResolutionOutcome Outcome,
    ProcessInstanceKey? Key = null,
    ulong? CandidatePsn = null,
    DateTime? CreationTimeUtc = null,
    uint? ParentPidHint = null,
    bool ParentQuerySucceeded = false,
    string? ImageName = null,
    string? ImagePath = null);

/// <summary>
/// Reads the identity of the process that holds a PID now. The seam the tree and the data plane
/// resolve processes through.
/// </summary>
public interface IProcessIdentityResolver
{
    ProcessIdentityEvidence ResolveProcessIdentity(uint processId);

    /// <summary>Key, birth and image only; the parent fields may stay empty.</summary>
    ProcessIdentityEvidence ResolveImageIdentity(uint processId) => ResolveProcessIdentity(processId);
}
