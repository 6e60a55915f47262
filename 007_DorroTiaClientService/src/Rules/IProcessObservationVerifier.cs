/*
 * Tries to read the runtime image for a process snapshot entry.
 */
using DorroTia.Client.Service.ProcessTree;

namespace DorroTia.Client.Service.Rules;

internal interface IProcessObservationVerifier { bool TryRead(ProcessSnapshotEntry entry, out RuntimeProcessImage image); }
