/*
 * Hooks the catalog's lifecycle into the host's BackgroundService pipeline: the catalog starts
 * first, then ExecuteAsync hands the host the catalog's own running task, and on shutdown the
 * catalog stops before the base class waits.
 */
using Microsoft.Extensions.Hosting;

namespace DorroTia.Client.Service.Rules;

internal sealed class ProcessGameCatalogHostedService : BackgroundService
{
    private ProcessGameCatalog catalog;

    public ProcessGameCatalogHostedService(ProcessGameCatalog catalog)
    {
        this.catalog = catalog;
    }

    public override async Task StartAsync(CancellationToken cancellationToken)
    {
        await catalog.StartAsync(cancellationToken).ConfigureAwait(false);
        // Runs after catalog.StartAsync because the base StartAsync calls ExecuteAsync, which
        // reads catalog.ExecuteTask.
        await base.StartAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A null ExecuteTask becomes an already-completed task, so the host sees no background work.
    /// </summary>
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => catalog.ExecuteTask ?? Task.CompletedTask;

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        await catalog.StopAsync(cancellationToken).ConfigureAwait(false);
        await base.StopAsync(cancellationToken).ConfigureAwait(false);
    }
}
