/*
 * Contracts for arming a copy deadline timer and injecting packets directly.
 */
using DorroTia.Client.Service.Runtime;

namespace DorroTia.Client.Service.Traffic;

internal interface ICopyDeadlineTimer : IDisposable {
    /// <summary>
    /// A null dueUs takes no due time.
    /// </summary>
    void Arm(long? dueUs, Action wake);
}
internal interface INetworkPacketInjector
{
    ValueTask<DirectSubmissionOutcome> InjectDirectAsync(ReadOnlyMemory<byte> packet, WinDivertAddress address, Func<Action, DirectSubmissionOutcome> submit, CancellationToken cancellationToken);
}
