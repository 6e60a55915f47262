using DorroTia.Client.Contracts;
using DorroTia.Client.Product.Services;

namespace DorroTia.Client.Core;

/// <summary>
/// The local service over 003's named-pipe client: each call is one 004 request and its reply.
/// The last tunnel status read also feeds the line metrics of the network observer.
/// </summary>
public sealed class PipeLocalService(NamedPipeClientService pipe) : ILocalService, ILineMetricsSource
{
    private ManagedTunnelStatus? lastStatus;

    public ILineMetricsSource LineMetrics => this;

    LineMetrics? ILineMetricsSource.Read(string routeId, string? sessionId) =>
        Volatile.Read(ref lastStatus)?.UserSession?.LineMetrics is { } line
            && line.RouteId == routeId && (sessionId is null || line.SessionId == sessionId)
            ? new LineMetrics(line.Estimate) : null;

    private Task<LocalIpcResponse> SendAsync(LocalIpcOperation operation, CancellationToken cancellationToken,
        Func<LocalIpcRequest, LocalIpcRequest>? fill = null)
    {
        // The pipe client stamps the protocol version and caller on every request it sends.
        var request = new LocalIpcRequest { Operation = operation };
        return pipe.SendAsync(fill is null ? request : fill(request), cancellationToken);
    }

    private static T Require<T>(T? value) where T : class =>
        value ?? throw new LocalIpcProtocolException("LOCAL_IPC_RESPONSE_INCOMPLETE");

    public Task<LocalIpcResponse> GetServiceStatusAsync(CancellationToken cancellationToken = default) => pipe.GetServiceStatusAsync(cancellationToken);
    public Task<LocalIpcResponse> GetDiagnosticsAsync(CancellationToken cancellationToken = default) => pipe.GetDiagnosticsAsync(cancellationToken);
    public Task StopManagedTunnelAsync(string localIdentityId, CancellationToken cancellationToken = default) => pipe.StopManagedTunnelAsync(localIdentityId, cancellationToken);
    public Task SetSelectedApplicationsAsync(IReadOnlyList<string> executableNames, CancellationToken cancellationToken = default) => pipe.SetSelectedApplicationsAsync(executableNames, cancellationToken);

    public async Task<ManagedTunnelStatus> GetManagedTunnelStatusAsync(CancellationToken cancellationToken = default)
    {
        var status = await pipe.GetManagedTunnelStatusAsync(cancellationToken).ConfigureAwait(false);
        Volatile.Write(ref lastStatus, status);
        return status;
    }

    public Task StartUserSessionAsync(UserSessionStartRequest request, CancellationToken cancellationToken = default) => pipe.StartUserSessionAsync(request, cancellationToken);
    public Task StopUserSessionAsync(string operationKey, string localIdentityId, CancellationToken cancellationToken = default) => pipe.StopUserSessionAsync(operationKey, localIdentityId, cancellationToken);
    public Task RefreshUserSessionCredentialsAsync(string operationKey, UserSessionCredentials credentials, CancellationToken cancellationToken = default) => pipe.RefreshUserSessionCredentialsAsync(operationKey, credentials, cancellationToken);
    public Task ClearMtuCacheAsync(CancellationToken cancellationToken = default) => pipe.ClearMtuCacheAsync(cancellationToken);
    public Task<ConnectionIdentityPreparation> PrepareConnectionIdentityAsync(CancellationToken cancellationToken = default) => pipe.PrepareConnectionIdentityAsync(cancellationToken);
    public Task DestroyConnectionIdentityAsync(string localIdentityId, CancellationToken cancellationToken = default) => pipe.DestroyConnectionIdentityAsync(localIdentityId, cancellationToken);
    public Task<ConnectionIdentityStatus> GetConnectionIdentityStatusAsync(CancellationToken cancellationToken = default) => pipe.GetConnectionIdentityStatusAsync(cancellationToken);

    public Task BindProcessGameAsync(ProcessGameSelection selection, CancellationToken cancellationToken = default) =>
        SendAsync(LocalIpcOperation.BindProcessGame, cancellationToken, r => r with { ProcessGame = selection });

    public async Task<ProcessGameCandidate> InspectProcessGameAsync(string scopeId, CancellationToken cancellationToken = default) =>
        Require((await SendAsync(LocalIpcOperation.InspectProcessGame, cancellationToken, r => r with { ProcessScopeId = scopeId })
            .ConfigureAwait(false)).InspectedProcessGame);

    /// <summary>Reads every page of the instances, following the service's cursor.</summary>
    public async Task<IReadOnlyList<ProcessGameInstance>> GetProcessGameInstancesAsync(string scopeId, CancellationToken cancellationToken = default)
    {
        var instances = new List<ProcessGameInstance>();
        string? cursor = null;
        do
        {
            var page = await SendAsync(LocalIpcOperation.GetProcessGameInstances, cancellationToken,
                r => r with { ProcessScopeId = scopeId, CatalogCursor = cursor }).ConfigureAwait(false);
            instances.AddRange(Require(page.ProcessGameInstances));
            cursor = page.NextCatalogCursor;
        } while (cursor is not null);
        return instances;
    }

    public async Task<ProcessRulesSynchronizationStatus> SynchronizeProcessGamesAsync(CancellationToken cancellationToken = default) =>
        Require((await SendAsync(LocalIpcOperation.SynchronizeProcessGames, cancellationToken).ConfigureAwait(false)).ProcessRulesSynchronization);

    public async Task<ProcessRulesSynchronizationStatus> GetProcessRulesSynchronizationAsync(CancellationToken cancellationToken = default) =>
        Require((await SendAsync(LocalIpcOperation.GetProcessRulesSynchronization, cancellationToken).ConfigureAwait(false)).ProcessRulesSynchronization);

    /// <summary>Reads the content chunk by chunk until the reported total arrives, all of one revision.</summary>
    public async Task<byte[]> ReadGameRuleContentAsync(string? gameId, CancellationToken cancellationToken = default)
    {
        var content = new MemoryStream();
        string? revision = null;
        while (true)
        {
            var offset = (int)content.Length;
            var chunk = Require((await SendAsync(LocalIpcOperation.GetGameRuleContent, cancellationToken,
                r => r with { GameRuleContent = new GameRuleContentRequest(gameId!, offset, revision) }).ConfigureAwait(false)).GameRuleContent);
            if (chunk.Offset != offset || (revision is not null && chunk.Revision != revision)
                || chunk.TotalBytes < offset + chunk.Bytes.Length || chunk.Bytes.Length == 0 && offset < chunk.TotalBytes)
                throw new LocalIpcProtocolException("GAME_RULE_CONTENT_CHANGED");
            revision = chunk.Revision;
            content.Write(chunk.Bytes);
            if (content.Length == chunk.TotalBytes) return content.ToArray();
        }
    }

    public async Task<GameSessionSnapshot> GetGameSessionsAsync(GameSessionQuery query, CancellationToken cancellationToken = default) =>
        Require((await SendAsync(LocalIpcOperation.GetGameSessions, cancellationToken, r => r with { GameSessionQuery = query })
            .ConfigureAwait(false)).GameSessions);

    public async Task<GameOptimizationStatus> ConfigureGameOptimizationAsync(GameOptimizationConfiguration configuration, CancellationToken cancellationToken = default) =>
        Require((await SendAsync(LocalIpcOperation.ConfigureGameOptimization, cancellationToken, r => r with { GameOptimization = configuration })
            .ConfigureAwait(false)).GameOptimization);

    public async Task<GameOptimizationStatus> GetGameOptimizationAsync(CancellationToken cancellationToken = default) =>
        Require((await SendAsync(LocalIpcOperation.GetGameOptimization, cancellationToken).ConfigureAwait(false)).GameOptimization);

    public async Task<GameMonitoringStatus> ConfigureGameMonitoringAsync(GameMonitoringConfiguration configuration, CancellationToken cancellationToken = default) =>
        Require((await SendAsync(LocalIpcOperation.ConfigureGameMonitoring, cancellationToken, r => r with { GameMonitoring = configuration })
            .ConfigureAwait(false)).GameMonitoring);

    public async Task<GameMonitoringStatus> GetGameMonitoringAsync(CancellationToken cancellationToken = default) =>
        Require((await SendAsync(LocalIpcOperation.GetGameMonitoring, cancellationToken).ConfigureAwait(false)).GameMonitoring);

    public async Task<GameMonitoringReport> GetGameMonitoringReportAsync(GameMonitoringReportRequest request, CancellationToken cancellationToken = default) =>
        Require((await SendAsync(LocalIpcOperation.GetGameMonitoringReport, cancellationToken, r => r with { GameMonitoringReport = request })
            .ConfigureAwait(false)).GameMonitoringReport);

    public async Task<GameMonitoringHistoryPage> GetGameMonitoringHistoryAsync(GameMonitoringHistoryRequest request, CancellationToken cancellationToken = default) =>
        Require((await SendAsync(LocalIpcOperation.GetGameMonitoringHistory, cancellationToken, r => r with { GameMonitoringHistory = request })
            .ConfigureAwait(false)).GameMonitoringHistory);

    public async Task<GameGpuCheckResult> CheckGameGpuAsync(GameGpuCheckRequest request, CancellationToken cancellationToken = default) =>
        Require((await SendAsync(LocalIpcOperation.CheckGameGpu, cancellationToken, r => r with { GameGpuCheck = request })
            .ConfigureAwait(false)).GameGpuCheck);

    public ValueTask DisposeAsync() => pipe.DisposeAsync();
}
