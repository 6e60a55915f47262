/*
 * Produces ticks at BoringTunHost.FrozenTickCadence through a single PeriodicTimer. Once
 * DisposeAsync has run, pending and later waits return false instead of a tick.
 */
namespace DorroTia.Client.Service.Traffic;

internal sealed class PeriodicTickScheduler : ITickScheduler
{
    private readonly PeriodicTimer _timer = new(BoringTunHost.FrozenTickCadence);

    public async ValueTask<bool> WaitForNextTickAsync(CancellationToken cancellationToken)
        => await _timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false);

    public ValueTask DisposeAsync()
    {
        _timer.Dispose();
        return ValueTask.CompletedTask;
    }
}
