/*
 * Routes each process-game operation to the matching catalog method and wraps the result in an IPC
 * response. A missing selection or content request throws InvalidDataException with a code instead
 * of returning a failure. An unrecognised operation yields an UnknownOperation failure.
 */
using DorroTia.Client.Contracts;

namespace DorroTia.Client.Service.Rules;

internal sealed partial class ProcessGameCatalog
{
    /// <summary>
    /// Answers the process-game operations of the local IPC: the catalogue pages, one game's
    /// inspection, binding a selection, the matching process instances, rule synchronization and
    /// chunks of rule content.
    /// </summary>
    internal async Task<LocalIpcResponse> HandleAsync(LocalIpcRequest request, PipeCallerIdentity caller, CancellationToken ct)
    {
        switch (request.Operation)
        {
            case LocalIpcOperation.GetProcessGames:
                // The returned cursor lets the client ask for the following page; the current
                // synchronization status rides along.
                var (games, next) = await ListPageAsync(request.CatalogCursor, ct).ConfigureAwait(false);
                return ServiceRequestHandler.Success(request.Operation) with { ProcessGames = games, NextCatalogCursor = next, ProcessRulesSynchronization = Synchronization };
            case LocalIpcOperation.InspectProcessGame:
                return ServiceRequestHandler.Success(request.Operation) with { InspectedProcessGame = await InspectAsync(request.ProcessScopeId, ct).ConfigureAwait(false) };
            case LocalIpcOperation.BindProcessGame:
                // ToResponse turns the bind result into either a success or a failure response.
                return ServiceRequestHandler.ToResponse(request.Operation,
                    await BindAsync(request.ProcessGame ?? throw new InvalidDataException("PROCESS_GAME_SELECTION_MISSING"), ct).ConfigureAwait(false));
            case LocalIpcOperation.GetProcessGameInstances:
                // The instance page builds its own response.
                return (await ListInstancesPageAsync(request.ProcessScopeId, request.CatalogCursor, ct).ConfigureAwait(false)).ToResponse();
            case LocalIpcOperation.SynchronizeProcessGames:
                // The status is read after the request is made, so the reply shows the state at
                // that point.
                RequestSynchronization();
                return ServiceRequestHandler.Success(request.Operation) with { ProcessRulesSynchronization = Synchronization };
            case LocalIpcOperation.GetProcessRulesSynchronization:
                return ServiceRequestHandler.Success(request.Operation) with { ProcessRulesSynchronization = Synchronization };
            case LocalIpcOperation.GetGameRuleContent:
                // Content is read synchronously; only the cancellation token is passed through.
                return ServiceRequestHandler.Success(request.Operation) with { GameRuleContent = ReadContent(request.GameRuleContent ?? throw new InvalidDataException("GAME_RULE_CONTENT_REQUEST_MISSING"), ct) };
            default:
                return ServiceRequestHandler.Failure(request.Operation, LocalIpcErrorCode.UnknownOperation, "The requested operation is not supported by this service version.");
        }
    }

    /// <summary>
    /// A fresh status is built on every read, and its second field is always false here.
    /// </summary>
    private ProcessRulesSynchronizationStatus Synchronization => new(SynchronizationState, false);
}
