/*
 * Describes one disposable generation that exposes a flow authority table and TCP socket
 * readiness, lets wake sinks register, and can be awaited for readiness and stopped.
 */
namespace DorroTia.Client.Service.Runtime;

internal interface IAuthorityGeneration : IDisposable
{
    long GenerationId { get; }

    DorroTia.Client.Service.Traffic.FlowAuthorityTable FlowAuthorityTable { get; }

    bool IsTcpSocketAuthorityReady { get; }

    IDisposable RegisterWakeSink(DorroTia.Client.Service.Traffic.IAuthorityWakeSink sink);

    Task<TrafficRouterReadinessResult> WaitForReadinessAsync(TimeSpan timeout, CancellationToken cancellationToken);

    Task<TrafficRouterCleanupResult> StopAsync();

    /// <summary>
    /// This default body completes at once with true, so an implementer that supplies no
    /// RecoverAsync of its own reports recovery as succeeded without doing any work.
    /// </summary>
    public Task<bool> RecoverAsync(CancellationToken cancellationToken)
    {
        return Task.FromResult(true);
    }
}
