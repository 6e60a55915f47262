using System.Net;
using DorroTia.Client.Contracts;
using DorroTia.Client.Product.Discovery;
using DorroTia.Client.Product.Services;
using DorroTia.Rules.Core;

namespace DorroTia.Client.Core;

/// <summary>
/// Everything the shell controller reaches outside itself: the local service, the account server,
/// the user's files, the clock and the network. LiveEnvironment wires the real ones.
/// </summary>
public interface IShellEnvironment : IAsyncDisposable
{
    IClientStartupRegistration? ClientStartup { get; }
    Func<DateTimeOffset> Clock { get; }
    ILocalService Local { get; }
    IGameRuleClient? Media { get; }
    string CurrentImagesDirectory { get; }
    void SetRulePackageFamilies(IReadOnlyList<string> families);
    IUserAccountWorkflowApi? AccountApi { get; }
    string? AccountUnavailableCode { get; }
    Uri? AccountOrigin { get; }
    IUserAccountStateStore AccountStateStore { get; }
    IManualApplicationStore ManualApplications { get; }
    ILocalRecordStore Records { get; }
    ISignInStore SignIns { get; }
    INetworkObserver Network { get; }
    long LocalNetworkRevision { get; }
    Task<string> LookupClientCountryAsync(CancellationToken cancellationToken);
    Func<CancellationToken, DiscoveryReport> DiscoveryScan { get; }
    IDiscoveryFileSystem DiscoveryFiles { get; }
    string TransportPassword(string password);
    IAccountAuthority CreateAuthority(UserLoginSession login, UserAccountView account);
    Task<ClientVersionSnapshot> StartupClientVersion { get; }
    IGameLauncher GameLauncher { get; }

    /// <summary>TCP and UDP probes of one route entry node, recorded into its window.</summary>
    internal Func<IPAddress, CompletedProbeWindow, CancellationToken, Task> RouteEntryMeasurement =>
        RouteCandidateSelection.MeasureEntryAsync;
}

/// <summary>
/// The local service as the shell uses it: 003's client plus one call per 004 operation.
/// </summary>
public interface ILocalService : IClientService
{
    Task BindProcessGameAsync(ProcessGameSelection selection, CancellationToken cancellationToken = default);
    Task<ProcessGameCandidate> InspectProcessGameAsync(string scopeId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ProcessGameInstance>> GetProcessGameInstancesAsync(string scopeId, CancellationToken cancellationToken = default);
    Task<ProcessRulesSynchronizationStatus> SynchronizeProcessGamesAsync(CancellationToken cancellationToken = default);
    Task<ProcessRulesSynchronizationStatus> GetProcessRulesSynchronizationAsync(CancellationToken cancellationToken = default);

    /// <summary>The whole rule body of one game, or the rule index when the id is null.</summary>
    Task<byte[]> ReadGameRuleContentAsync(string? gameId, CancellationToken cancellationToken = default);
    Task<GameSessionSnapshot> GetGameSessionsAsync(GameSessionQuery query, CancellationToken cancellationToken = default);
    Task<GameOptimizationStatus> ConfigureGameOptimizationAsync(GameOptimizationConfiguration configuration, CancellationToken cancellationToken = default);
    Task<GameOptimizationStatus> GetGameOptimizationAsync(CancellationToken cancellationToken = default);
    Task<GameMonitoringStatus> ConfigureGameMonitoringAsync(GameMonitoringConfiguration configuration, CancellationToken cancellationToken = default);
    Task<GameMonitoringStatus> GetGameMonitoringAsync(CancellationToken cancellationToken = default);
    Task<GameMonitoringReport> GetGameMonitoringReportAsync(GameMonitoringReportRequest request, CancellationToken cancellationToken = default);
    Task<GameMonitoringHistoryPage> GetGameMonitoringHistoryAsync(GameMonitoringHistoryRequest request, CancellationToken cancellationToken = default);
    Task<GameGpuCheckResult> CheckGameGpuAsync(GameGpuCheckRequest request, CancellationToken cancellationToken = default);
}

/// <summary>The signed-in account as the shell uses it: routes, route candidates and credentials.</summary>
public interface IAccountAuthority : IUserSessionCredentialSource
{
    void RefreshFrom(IAccountAuthority next);
    Task<IReadOnlyList<ProductRoute>> GetRoutesAsync(CancellationToken cancellationToken);
    Task<RouteCandidatesResult> GetRouteCandidatesAsync(string scopeId, CancellationToken cancellationToken, bool continentOnly, string continentCode, string exitRegionId);
    Task<RouteCandidatesResult> GetRouteCandidatesAsync(string scopeId, CancellationToken cancellationToken);
    Task<RouteCandidatesResult> GetRouteCandidatesAsync(string scopeId, CancellationToken cancellationToken, bool continentOnly, string continentCode = "");
}

/// <summary>Starts a game's executable and names the process it started, when it can tell.</summary>
public interface IGameLauncher
{
    Task<ProcessInstanceIdentity?> LaunchObservedAsync(string executablePath);
}
