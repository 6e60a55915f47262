// Stands in for the Windows service host of the service (007): Windows starts DorroTia.Client.Service.exe
// as the service "DorroTia Client Service" under LocalSystem, which is what Program.Main's privilege check
// asks for. This start runs what Main runs after that check (Program.RunAsync: worker mode, the machine-wide
// authority, the host with Program.ConfigureServices) and then puts in place of each Windows part the
// stand-in in this folder. What Main keeps in ProgramData, the diagnostics log and the rule store, it keeps
// in the user's own data folder (~/.local/share/DorroTia).
using DorroTia.Client.Contracts;
using DorroTia.Client.Product.Recognition;
using DorroTia.Client.Service;
using DorroTia.Client.Service.GameMonitoring;
using DorroTia.Client.Service.GameOptimization;
using DorroTia.Client.Service.GameRecognition;
using DorroTia.Client.Service.ProcessTree;
using DorroTia.Client.Service.Rules;
using DorroTia.Client.Service.Runtime;
using DorroTia.Client.Service.Traffic;
using DorroTia.Rules.Core;
using Microsoft.Extensions.DependencyInjection;

namespace DorroTia.Stubs.ServiceHost;

static class ServiceHostProgram
{
    static async Task<int> Main(string[] args)
    {
        // The log Main opens in ProgramData, here in the user's own data folder.
        LocalDiagnostics.Initialize("service", Path.Combine(DorroTiaProductPaths.UserRoot, "Diagnostics"));
        var divert = new DriverlessWinDivert();
        return await Program.RunAsync(args, services => StandIns(services, divert), divert).ConfigureAwait(false);
    }

    /// <summary>Registered after ConfigureServices, so each replaces the Windows part registered there.</summary>
    internal static void StandIns(IServiceCollection services, DriverlessWinDivert divert)
    {
        services.AddSingleton<IProcessIdentityResolver, ProcIdentityResolver>();
        services.AddSingleton<IProcessRundownProvider, ProcRundown>();
        services.AddSingleton<IEtwEventSource, ProcEventSource>();
        var verifier = new ProcObservationVerifier(new ProcIdentityResolver());
        services.AddSingleton(services => new GameSessionStore(
            services.GetRequiredService<ProcessTreeManager>(),
            services.GetRequiredService<IndependentRecognitionCatalogResult>(),
            verifier,
            observationDemand: services.GetRequiredService<ProcessTreeHostedService>().SetRecognitionDemand,
            historyDirectory: Path.Combine(DorroTiaProductPaths.DataRoot, "GameSessionHistory")));
        services.AddSingleton(services => new ServiceFullCatalogRecognition(
            services.GetRequiredService<IndependentRecognitionCatalogResult>(),
            new DriveZFileSystem(),
            loadCurrentRule: id => services.GetRequiredService<ProcessGameCatalog>().LoadCachedRecognition(id)));
        services.AddSingleton(services => new ProcessGameCatalog(
            services.GetRequiredService<ManagedTunnelCoordinator>(),
            services.GetRequiredService<GameRuleStore>(),
            ProcessGameConfiguration.OpenUpdates(null),
            verifier,
            processSnapshot: () =>
            {
                services.GetRequiredService<ProcessTreeHostedService>().RequestObservation();
                return services.GetRequiredService<ProcessTreeManager>().CurrentSnapshot;
            },
            catalogChanged: next => services.GetRequiredService<ServiceFullCatalogRecognition>()
                .UpdateSource(next, services.GetRequiredService<GameSessionStore>())));
        services.AddSingleton<IPipeCallerIdentityProvider, PeerCredentialCallerIdentity>();
        services.AddSingleton<IWireGuardKeyPairGenerator, X25519KeyPairs>();
        services.AddSingleton<IGameMonitoringFactory, ProcHardwareMonitoring>();
        services.AddSingleton<IWindowsResourceApi, NiceResourceApi>();
        services.AddSingleton(_ => new GameRuleStore(Path.Combine(DorroTiaProductPaths.UserRoot, "ProcessRules", "current")));
        services.AddSingleton(services => new OwnedProcessAuthorityRouter(
            services.GetRequiredService<ProcessTreeManager>(),
            services.GetRequiredService<IProcessIdentityResolver>(),
            services.GetRequiredService<ProcessTreeIngestionPipeline>(),
            divert));
        services.AddSingleton<IManagedTunnelBackend>(services => new ManagedTunnelBackend(
            services.GetRequiredService<IManagedTrafficRouter>(),
            services.GetRequiredService<EphemeralConnectionIdentityStore>(),
            new DataPlaneGenerationFactory(
                services.GetRequiredService<EphemeralConnectionIdentityStore>(),
                new FramingBoringTun(),
                divert,
                networkExperiments: services.GetRequiredService<ClientNetworkExperiments>()),
            services.GetRequiredService<IPowerLifecycleSource>()));
        services.AddSingleton(services => new ManagedTunnelCoordinator(
            services.GetRequiredService<EphemeralConnectionIdentityStore>(),
            services.GetRequiredService<IManagedTunnelBackend>(),
            userSessionFactory: new ServerJsonConnections(AppContext.BaseDirectory),
            processObserver: services.GetRequiredService<ProcessTreeHostedService>()));
    }
}
