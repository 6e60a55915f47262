using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Win32;
using DorroTia.Client.Contracts;
using DorroTia.Client.Service.Rules;
using DorroTia.Client.Service.ProcessTree;
using DorroTia.Client.Service.Runtime;
using DorroTia.Client.Service.GamePerformance;
using DorroTia.Client.Service.GameAssistantDiagnostics;
using DorroTia.Client.Service.GameOptimization;
using DorroTia.Client.Service.GameRecognition;
using DorroTia.Client.Service.GameMonitoring;
using DorroTia.Client.Product.Recognition;
using DorroTia.Client.Product.Discovery;
using DorroTia.Client.Service.Traffic;
using System.IO.Pipes;

namespace DorroTia.Client.Service;

public static class Program
{
    /// <summary>
    /// Exit codes: 5 when the privilege check fails, 6 when interception authority can't be taken,
    /// 0 after a normal host shutdown, or whatever the directed DNS worker returns in worker mode.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        // Initialized first so that the privilege and authority failures below can still be
        // logged.
        LocalDiagnostics.Initialize("service", Path.Combine(DorroTiaProductPaths.DataRoot, "Diagnostics"));
        if (!PrivilegeDetector.IsAccepted(new WindowsPrivilegeEnvironment()))
        {
            LocalDiagnostics.Error("service.start", "Service requires its configured Windows service identity; privilege check failed.");
            return 5;
        }
        return await RunAsync(args).ConfigureAwait(false);
    }

    /// <summary>
    /// What Main does after its privilege check. standIns runs right after ConfigureServices and
    /// dnsCapture is the worker's WinDivert (the real one when null): the start in stubs/ uses
    /// them to put stand-ins in place of the Windows parts.
    /// </summary>
    internal static async Task<int> RunAsync(string[] args, Action<IServiceCollection>? standIns = null,
        IWinDivertNative? dnsCapture = null)
    {
        // This check runs before authority acquisition and host building, so worker mode never
        // takes the machine-wide authority. The pattern matches only when this is the sole
        // argument; the privilege check in Main still applies.
        if (args is ["--directed-dns-worker"])
            return await DorroTia.Client.Service.DirectedDns.DirectedDnsWorker.RunAsync(dnsCapture).ConfigureAwait(false);

        // A null result means another instance holds the authority. Acquisition happens before the
        // host is built, so a losing process starts no hosted services.
        IServiceAuthority? authority = new MachineWideServiceAuthorityProvider().TryAcquire();
        try
        {
            if (authority is null)
            {
                LocalDiagnostics.Error("service.start", "INTERCEPTOR_CONFLICT_OR_AUTHORITY_UNAVAILABLE: another DorroTia service owns packet interception.");
                return 6;
            }

            HostApplicationBuilder builder = Host.CreateApplicationBuilder(args);
            builder.Services.AddWindowsService(options => options.ServiceName = "DorroTia Client Service");
            ConfigureServices(builder.Services, builder.Configuration);
            standIns?.Invoke(builder.Services);
            using IHost host = builder.Build();
            // Must run after Build, because the buffer comes from the container. Resolving it here
            // also runs its factory, so any MTU note is recorded before the host starts.
            ServiceRuntimeLog.Configure(
                host.Services.GetRequiredService<BoundedDiagnosticBuffer>());
            try
            {
                await host.RunAsync().ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                LocalDiagnostics.Error("service.run", "Background service failed", exception);
                // Rethrown so the process ends faulted rather than reporting exit code 0.
                throw;
            }
            // Reached only when RunAsync completes without throwing.
            LocalDiagnostics.Info("service.stop", "Background service stopped and released its hosted resources");
            return 0;
        }
        finally
        {
            // Runs on every exit path after acquisition, including a rethrown host failure, so the
            // authority is always released. The null check covers the exit-code-6 path.
            authority?.Dispose();
        }
    }

    /// <summary>
    /// Configuration may be null; it is only used to build the experiment flags.
    /// </summary>
    internal static void ConfigureServices(IServiceCollection services, Microsoft.Extensions.Configuration.IConfiguration? configuration = null)
    {
        // Service composition root.
        ClientNetworkExperiments networkExperiments = ClientNetworkExperiments.FromConfiguration(configuration);
        // Built once and captured by both the diagnostics factory and the data-plane factory, so
        // both see the same experiment flags for the life of the process.
        services.AddSingleton(networkExperiments);
        services.AddSingleton(_ =>
        {
            BoundedDiagnosticBuffer diagnostics = new();
            if (networkExperiments.AdaptiveMtu)
            {
                // Recorded only when the AdaptiveMtu flag is on. It is a diagnostic note and
                // changes no send budget.
                diagnostics.Record("PATH_MTU_LOCAL_EVIDENCE: 本地链路 MTU 仅作诊断，不改变发送预算或主动探测。实际会话的 MTU 测量与预算由正常会话流程处理，与本地实验开关独立。");
            }

            return diagnostics;
        });
        services.AddSingleton<IPrivilegeEnvironment, WindowsPrivilegeEnvironment>();
        services.AddSingleton<IWireGuardKeyPairGenerator, WindowsCngWireGuardKeyPairGenerator>();
        services.AddSingleton(services => new EphemeralConnectionIdentityStore(services.GetRequiredService<IWireGuardKeyPairGenerator>()));
        services.AddSingleton<DorroTia.Client.Service.ProcessTree.ProcessTreeManager>();
        services.AddSingleton<DorroTia.Client.Service.ProcessTree.IProcessIdentityResolver, DorroTia.Client.Service.ProcessTree.NativeProcessIdentityResolver>();
        services.AddSingleton<DorroTia.Client.Service.ProcessTree.IProcessRundownProvider, DorroTia.Client.Service.ProcessTree.WindowsProcessRundownProvider>();
        services.AddSingleton<DorroTia.Client.Service.ProcessTree.IEtwEventSource, DorroTia.Client.Service.ProcessTree.WindowsKernelProcessEventSource>();
        services.AddSingleton(services => new DorroTia.Client.Service.ProcessTree.ProcessTreeIngestionPipeline(
            services.GetRequiredService<DorroTia.Client.Service.ProcessTree.ProcessTreeManager>(),
            services.GetRequiredService<DorroTia.Client.Service.ProcessTree.IProcessRundownProvider>(),
            services.GetRequiredService<DorroTia.Client.Service.ProcessTree.IProcessIdentityResolver>(),
            services.GetRequiredService<DorroTia.Client.Service.ProcessTree.IEtwEventSource>()));
        services.AddSingleton(services => new DorroTia.Client.Service.ProcessTree.EtwProcessConsumer(
            services.GetRequiredService<DorroTia.Client.Service.ProcessTree.IEtwEventSource>(),
            services.GetRequiredService<DorroTia.Client.Service.ProcessTree.ProcessTreeIngestionPipeline>(),
            services.GetRequiredService<DorroTia.Client.Service.ProcessTree.IProcessIdentityResolver>()));
        services.AddSingleton(services => new DorroTia.Client.Service.ProcessTree.ProcessTreeHostedService(
            services.GetRequiredService<DorroTia.Client.Service.ProcessTree.ProcessTreeIngestionPipeline>(),
            services.GetRequiredService<DorroTia.Client.Service.ProcessTree.EtwProcessConsumer>(),
            true));
        // Forwards to the singleton above rather than using AddHostedService, so the host starts
        // the same instance that the coordinator, session store and monitoring host hold. A
        // separate registration would create a second instance that is never wired to them.
        services.AddSingleton<Microsoft.Extensions.Hosting.IHostedService>(services =>
            services.GetRequiredService<DorroTia.Client.Service.ProcessTree.ProcessTreeHostedService>());
        services.AddSingleton(services => new DorroTia.Client.Service.Runtime.OwnedProcessAuthorityRouter(
            services.GetRequiredService<DorroTia.Client.Service.ProcessTree.ProcessTreeManager>(),
            services.GetRequiredService<DorroTia.Client.Service.ProcessTree.IProcessIdentityResolver>(),
            services.GetRequiredService<DorroTia.Client.Service.ProcessTree.ProcessTreeIngestionPipeline>()));
        services.AddSingleton<DorroTia.Client.Service.Runtime.IManagedTrafficRouter>(services =>
            services.GetRequiredService<DorroTia.Client.Service.Runtime.OwnedProcessAuthorityRouter>());
        services.AddSingleton<IPowerLifecycleSource, WindowsPowerLifecycleSource>();
        // The data-plane factory is created inline and gets the same identity-store singleton as
        // the backend, so both use one set of ephemeral keys.
        services.AddSingleton<IManagedTunnelBackend>(services => new ManagedTunnelBackend(
            services.GetRequiredService<IManagedTrafficRouter>(),
            services.GetRequiredService<EphemeralConnectionIdentityStore>(),
            new DataPlaneGenerationFactory(
                services.GetRequiredService<EphemeralConnectionIdentityStore>(),
                networkExperiments: networkExperiments),
            services.GetRequiredService<IPowerLifecycleSource>()));
        services.AddSingleton(services => new ManagedTunnelCoordinator(
            services.GetRequiredService<EphemeralConnectionIdentityStore>(),
            services.GetRequiredService<IManagedTunnelBackend>(),
            userSessionFactory: new InstalledUserSessionConnectionFactory(),
            processObserver: services.GetRequiredService<DorroTia.Client.Service.ProcessTree.ProcessTreeHostedService>()));
        services.AddSingleton<IPipeCallerIdentityProvider, WindowsPipeCallerIdentityProvider>();
        services.AddSingleton(services => DorroTia.Client.Service.Rules.ProcessGameConfiguration.OpenContentDirectory());
        services.AddSingleton(services => DorroTia.Client.Product.Recognition.GameRuleCatalog.From(services.GetRequiredService<DorroTia.Rules.Core.GameRuleStore>()));
        services.AddSingleton(services =>
        {
            DorroTia.Client.Service.ProcessTree.ProcessTreeHostedService processObservation =
                services.GetRequiredService<DorroTia.Client.Service.ProcessTree.ProcessTreeHostedService>();
            return new GameSessionStore(
                services.GetRequiredService<DorroTia.Client.Service.ProcessTree.ProcessTreeManager>(),
                services.GetRequiredService<DorroTia.Client.Product.Recognition.IndependentRecognitionCatalogResult>(),
                observationDemand: processObservation.SetRecognitionDemand,
                historyDirectory: Path.Combine(DorroTiaProductPaths.DataRoot, "GameSessionHistory"));
        });
        services.AddSingleton(services => new ServiceFullCatalogRecognition(
            services.GetRequiredService<DorroTia.Client.Product.Recognition.IndependentRecognitionCatalogResult>(),
            new WindowsDiscoveryFileSystem(),
            loadCurrentRule: id => services.GetRequiredService<DorroTia.Client.Service.Rules.ProcessGameCatalog>().LoadCachedRecognition(id)));
        services.AddSingleton(services => new ServiceGameSessions(
            services.GetRequiredService<GameSessionStore>(),
            services.GetRequiredService<ServiceFullCatalogRecognition>()));
        services.AddSingleton<GpuCounterFeed>();
        services.AddSingleton<IGameGpuProbe>(services => new WindowsGameGpuProbe(
            new GameGpuNativeFactory(services.GetRequiredService<GpuCounterFeed>())));
        services.AddSingleton(services => new ServiceGameGpuCheck(
            services.GetRequiredService<GameSessionStore>(),
            services.GetRequiredService<IGameGpuProbe>(),
            services.GetRequiredService<ServiceFullCatalogRecognition>()));
        services.AddSingleton<IWindowsResourceApi, Win32ResourceApi>();
        services.AddSingleton<IProcessResourceAdapter, WindowsProcessResources>();
        services.AddSingleton<IOptimizationRecoveryDirectory>(_ => new OptimizationRecoveryDirectory(Path.Combine(DorroTiaProductPaths.DataRoot, "GameOptimization")));
        services.AddSingleton<GameOptimizationHost>();
        services.AddSingleton<Microsoft.Extensions.Hosting.IHostedService>(services => services.GetRequiredService<GameOptimizationHost>());
        services.AddSingleton<IGameMonitoringFactory>(services => new WindowsGameMonitoringFactory(
            Path.Combine(DorroTiaProductPaths.DataRoot, "GameMonitoring"),
            Path.Combine(AppContext.BaseDirectory, "tools", "presentmon", "PresentMon.exe"),
            () => services.GetRequiredService<DorroTia.Client.Service.ProcessTree.ProcessTreeManager>().CurrentSnapshot,
            services.GetRequiredService<GpuCounterFeed>()));
        services.AddSingleton(services => new GameMonitoringHost(
            services.GetRequiredService<GameSessionStore>(),
            services.GetRequiredService<IGameMonitoringFactory>(),
            services.GetRequiredService<ServiceFullCatalogRecognition>(),
            monitoringDemand: services.GetRequiredService<DorroTia.Client.Service.ProcessTree.ProcessTreeHostedService>().SetMonitoringDemand));
        services.AddSingleton<Microsoft.Extensions.Hosting.IHostedService>(services => services.GetRequiredService<GameMonitoringHost>());
        services.AddSingleton<DorroTia.Client.Service.Rules.ProcessGameCatalog>(services =>
        {
            DorroTia.Rules.Core.GameRuleStore store = services.GetRequiredService<DorroTia.Rules.Core.GameRuleStore>();
            return new DorroTia.Client.Service.Rules.ProcessGameCatalog(
                services.GetRequiredService<ManagedTunnelCoordinator>(),
                store,
                DorroTia.Client.Service.Rules.ProcessGameConfiguration.OpenUpdates(null),
                processSnapshot: () =>
                {
                    // Requests a fresh observation before reading the snapshot, so the returned
                    // snapshot reflects at least that request.
                    services.GetRequiredService<DorroTia.Client.Service.ProcessTree.ProcessTreeHostedService>().RequestObservation();
                    return services.GetRequiredService<DorroTia.Client.Service.ProcessTree.ProcessTreeManager>().CurrentSnapshot;
                },
                catalogChanged: next =>
                {
                    // Resolved inside the callback for the same reason: constructing the catalog
                    // must not require the recognition object.
                    services.GetRequiredService<ServiceFullCatalogRecognition>()
                        .UpdateSource(next, services.GetRequiredService<GameSessionStore>());
                });
        });
        services.AddSingleton<IHostedService, DorroTia.Client.Service.Rules.ProcessGameCatalogHostedService>();
        services.AddSingleton<IPipeCallerAuthorizer, LocalCallerAuthorizer>();
        services.AddSingleton<ServiceClientLifetime>();
        services.AddSingleton<ILocalIpcRequestHandler>(services => new ServiceRequestHandler(
            services.GetRequiredService<BoundedDiagnosticBuffer>(),
            services.GetRequiredService<IPrivilegeEnvironment>(),
            identityStore: null,
            tunnelCoordinator: services.GetRequiredService<ManagedTunnelCoordinator>())
        {
            ClientLifetime = services.GetRequiredService<ServiceClientLifetime>(),
            ProcessGames = services.GetRequiredService<DorroTia.Client.Service.Rules.ProcessGameCatalog>(),
            GameSessions = services.GetRequiredService<ServiceGameSessions>(),
            GameOptimization = services.GetRequiredService<GameOptimizationHost>(),
            GameGpuCheck = services.GetRequiredService<ServiceGameGpuCheck>(),
            GameMonitoring = services.GetRequiredService<GameMonitoringHost>()
        });
        services.AddSingleton(services => new LocalIpcServer(
            () => PipeSecurityFactory.CreateServer("dorrotia-client-service-v1"),
            services.GetRequiredService<ILocalIpcRequestHandler>(),
            services.GetRequiredService<IPipeCallerIdentityProvider>(),
            services.GetRequiredService<IPipeCallerAuthorizer>()));
        // Hosts start hosted services in registration order and stop them in reverse, so the IPC
        // server starts after process tree, optimization, monitoring and catalog services and
        // stops before them. Moving this registration earlier would let clients reach handlers
        // whose services have not started yet.
        services.AddSingleton<Microsoft.Extensions.Hosting.IHostedService>(services => new ServiceHostedService(
            services.GetRequiredService<LocalIpcServer>(),
            services.GetRequiredService<ManagedTunnelCoordinator>()));
        services.AddSingleton<Microsoft.Extensions.Hosting.IHostedService>(services => services.GetRequiredService<ServiceClientLifetime>());
        services.AddHostedService<DorroTia.Client.Service.DirectedDns.DirectedDnsHost>();
    }
}
