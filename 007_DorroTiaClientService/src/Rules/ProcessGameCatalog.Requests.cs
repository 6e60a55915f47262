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
                var (games, next) = await ListPageAsync(request.CatalogCursor, ct).ConfigureAwait(false);
                return Reply(request.Operation) with { ProcessGames = games, NextCatalogCursor = next, ProcessRulesSynchronization = Synchronization };
            case LocalIpcOperation.InspectProcessGame:
                return Reply(request.Operation) with { InspectedProcessGame = await InspectAsync(request.ProcessScopeId, ct).ConfigureAwait(false) };
            case LocalIpcOperation.BindProcessGame:
                var bound = await BindAsync(request.ProcessGame ?? throw new InvalidDataException("PROCESS_GAME_SELECTION_MISSING"), ct).ConfigureAwait(false);
                return Reply(request.Operation) with { Success = bound.Success, ErrorCode = bound.ErrorCode, Message = bound.Message };
            case LocalIpcOperation.GetProcessGameInstances:
                return (await ListInstancesPageAsync(request.ProcessScopeId, request.CatalogCursor, ct).ConfigureAwait(false)).ToResponse();
            case LocalIpcOperation.SynchronizeProcessGames:
                RequestSynchronization();
                return Reply(request.Operation) with { ProcessRulesSynchronization = Synchronization };
            case LocalIpcOperation.GetProcessRulesSynchronization:
                return Reply(request.Operation) with { ProcessRulesSynchronization = Synchronization };
            case LocalIpcOperation.GetGameRuleContent:
                return Reply(request.Operation) with { GameRuleContent = ReadContent(request.GameRuleContent ?? throw new InvalidDataException("GAME_RULE_CONTENT_REQUEST_MISSING"), ct) };
            default:
                return Reply(request.Operation) with { Success = false, ErrorCode = LocalIpcErrorCode.UnknownOperation, Message = "The requested operation is not supported by this service version." };
        }
    }

    private ProcessRulesSynchronizationStatus Synchronization => new(SynchronizationState, false);

    private static LocalIpcResponse Reply(LocalIpcOperation operation) => new()
    {
        ProtocolVersion = LocalIpcProtocol.ProtocolVersion,
        Operation = operation,
        Success = true,
        ErrorCode = LocalIpcErrorCode.None,
        Message = "OK",
    };
}
