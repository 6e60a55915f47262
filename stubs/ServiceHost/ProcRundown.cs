// Stands in for WindowsProcessRundownProvider, which lists Windows' running processes with the identity
// NativeProcessIdentityResolver reads for each. Here the running processes are those of /proc, each in the form
// ProcIdentityResolver reads it.
using DorroTia.Client.Service.ProcessTree;

namespace DorroTia.Stubs.ServiceHost;

sealed class ProcRundown : IProcessRundownProvider
{
    public IEnumerable<ProcessObservation> EnumerateRunningProcesses(uint targetGeneration)
    {
        var observations = new List<ProcessObservation>();
        foreach (var pid in LinuxProcess.Ids())
        {
            if (LinuxProcess.Read(pid) is not { } process) continue;
            // As in the Windows rundown, only the parent's process id goes with it; the pipeline links it.
            observations.Add(ProcessObservation.CreateStart(targetGeneration, process.Key, null,
                process.ParentId == 0 ? null : process.ParentId, process.ImageName, process.ImagePath, null, process.Born,
                hasResolverMetadata: process.ImagePath is not null, parentQuerySucceeded: true));
        }
        return observations;
    }
}
