/*
 * Checks a snapshot entry against the live process before using its image. The authority delegates
 * to a verifier, which defaults to the Windows implementation when none is given. That verifier
 * asks the native resolver for the process's current identity by id and rejects it if the creation
 * time, path or name disagree, so a different process now holding the same id is refused.
 */
using DorroTia.Client.Service.ProcessTree;

namespace DorroTia.Client.Service.Rules;

internal sealed record RuntimeProcessImage(string Name, string Path);

internal sealed class ProcessSelectionAuthority
{
    private readonly IProcessObservationVerifier verifier;
    public ProcessSelectionAuthority(IProcessObservationVerifier? verifier = null) => this.verifier = verifier ?? new WindowsProcessObservationVerifier();
    internal bool TryRead(ProcessSnapshotEntry entry, out RuntimeProcessImage? image) => this.verifier.TryRead(entry, out image);
}

internal sealed class WindowsProcessObservationVerifier : IProcessObservationVerifier
{
    private readonly NativeProcessIdentityResolver reader = new();
    public bool TryRead(ProcessSnapshotEntry entry, out RuntimeProcessImage? image)
    {
        // Cleared first, so every false return leaves image null.
        image = null;
        // Off Windows, or for dead entries or invalid keys, nothing is read.
        if (!OperatingSystem.IsWindows() || !entry.IsAlive || !entry.Key.IsValid) return false;
        var identity = reader.ResolveImageIdentity(entry.ProcessId);
        // The expected creation time is the entry's own CreateTimeUtc, falling back to the key's;
        // names are compared ignoring case.
        if (identity.Key is not { IsValid: true } key || identity.CreationTimeUtc != (entry.CreateTimeUtc ?? entry.Key.CreateTimeUtc) || string.IsNullOrEmpty(identity.ImagePath) || !string.Equals(identity.ImageName, entry.ImageName, StringComparison.OrdinalIgnoreCase)) return false;
        image = new RuntimeProcessImage(identity.ImageName, identity.ImagePath);
        return true;
    }
}
