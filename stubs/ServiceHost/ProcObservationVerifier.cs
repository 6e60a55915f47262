// Stands in for WindowsProcessObservationVerifier, which checks a process of the tree against what
// NativeProcessIdentityResolver reads of it now and refuses every image off Windows. This makes the same checks over
// the resolver it is given (ProcIdentityResolver here): the process still alive with the tree's birth and image
// name, and an image path read.
using DorroTia.Client.Service.ProcessTree;
using DorroTia.Client.Service.Rules;

namespace DorroTia.Stubs.ServiceHost;

sealed class ProcObservationVerifier(IProcessIdentityResolver resolver) : IProcessObservationVerifier
{
    public bool TryRead(ProcessSnapshotEntry entry, out RuntimeProcessImage image)
    {
        image = null!;
        if (!entry.IsAlive || !entry.Key.IsValid) return false;
        var identity = resolver.ResolveImageIdentity(entry.ProcessId);
        // A reused process id does not pass as the observed process.
        if (identity.Key is not { IsValid: true } || identity.CreationTimeUtc != (entry.CreateTimeUtc ?? entry.Key.CreateTimeUtc) ||
            string.IsNullOrEmpty(identity.ImagePath) || !string.Equals(identity.ImageName, entry.ImageName, StringComparison.OrdinalIgnoreCase))
            return false;
        image = new RuntimeProcessImage(identity.ImageName!, identity.ImagePath);
        return true;
    }
}
