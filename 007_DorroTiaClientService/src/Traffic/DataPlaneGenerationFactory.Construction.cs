/*
 * Builds one numbered data plane generation from a start context. It checks the inputs, then
 * creates the translation table, an optional path MTU controller, the packet preparer, the
 * BoringTun tunnel and host, the UDP transport and scheduler, and the outer actor. It awaits any
 * startup MTU measurement and replication setup before it creates the WinDivert host, sink and
 * adapter, and then hands everything to DataPlaneGeneration. A deferred sink lets the actor be
 * built before the WinDivert objects exist. If construction fails, every object built so far is
 * disposed, and any cleanup failure is reported together with a holder of the objects still left.
 */
using System.Net.Sockets;
using DorroTia.Client.Contracts;
using DorroTia.Client.Product;
using DorroTia.Client.Service.Runtime;

namespace DorroTia.Client.Service.Traffic;

/// <summary>Constructs a complete candidate data plane, or leaves no visible resources.</summary>
internal sealed class DataPlaneGenerationFactory : IDataPlaneGenerationFactory
{
    /// <summary>
    /// Required. It is passed to BoringTunTunnel.Create so the tunnel can use the local identity
    /// named by the context.
    /// </summary>
    private readonly EphemeralConnectionIdentityStore _identityStore;
    /// <summary>
    /// Optional overrides that are passed through unchanged to the objects built here. Only the
    /// time provider gets a fallback here (TimeProvider.System, for the adapter).
    /// </summary>
    private readonly IBoringTunNative? _nativeOverride;
    private readonly IWinDivertNative? _divertOverride;
    private readonly TimeProvider? _timeProvider;
    private readonly IWatchdogScheduler? _watchdogScheduler;
    private readonly ClientNetworkExperiments _networkExperiments;
    /// <summary>
    /// Created lazily by the first generation that needs traffic accounting, then reused by every
    /// later generation built by this factory instance.
    /// </summary>
    private AccountTrafficBudgets? _accountTrafficBudgets;

    internal DataPlaneGenerationFactory(
        EphemeralConnectionIdentityStore identityStore,
        IBoringTunNative? boringTunNative = null,
        IWinDivertNative? winDivertNative = null,
        TimeProvider? timeProvider = null,
        IWatchdogScheduler? watchdogScheduler = null,
        ClientNetworkExperiments? networkExperiments = null)
    {
        // Only the identity store is mandatory. A null experiments object is replaced by a
        // default-constructed one, so later flag checks never see null.
        _identityStore = identityStore ?? throw new ArgumentNullException(nameof(identityStore));
        _nativeOverride = boringTunNative;
        _divertOverride = winDivertNative;
        _timeProvider = timeProvider;
        _watchdogScheduler = watchdogScheduler;
        _networkExperiments = networkExperiments ?? new ClientNetworkExperiments();
    }

    /// <summary>
    /// Synchronous wrapper that blocks the calling thread until construction, including any awaited
    /// MTU or replication setup, finishes. It cannot be cancelled.
    /// </summary>
    public IDataPlaneGeneration CreateGeneration(
        long generation,
        FlowAuthorityTable flowAuthorityTable,
        ManagedTunnelStartContext context,
        uint boringTunIndex,
        Action<string>? onFault = null) =>
        CreateGenerationAsync(generation, flowAuthorityTable, context, boringTunIndex, onFault, CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>
    /// Returns a fully wired generation, or throws DataPlaneConstructionException. In the throw
    /// case, either nothing is left alive or the survivors are carried in the exception's holder.
    /// </summary>
    public async Task<IDataPlaneGeneration> CreateGenerationAsync(
        long generation,
        FlowAuthorityTable flowAuthorityTable,
        ManagedTunnelStartContext context,
        uint boringTunIndex,
        Action<string>? onFault,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(flowAuthorityTable);
        ArgumentNullException.ThrowIfNull(context);
        // These checks run before anything is allocated, so each exception passes true for the
        // flag that the clean-failure path below passes as cleanupSafe.
        if (generation < 1)
            throw new DataPlaneConstructionException(
                $"Data plane generation ({generation}) must be positive.",
                new ArgumentOutOfRangeException(nameof(generation), "Data plane generation must be positive."),
                true);
        // The index must fit in 24 bits and be nonzero. 1 and 0x00FF_FFFF (16,777,215) pass, while
        // 0 and 0x0100_0000 are rejected.
        if (boringTunIndex is 0 or > 0x00_FF_FFFF)
            throw new DataPlaneConstructionException(
                $"BoringTun index ({boringTunIndex}) must be in range 1..0x00FF_FFFF.",
                new ArgumentException($"BoringTun index ({boringTunIndex}) must be in range 1..0x00FF_FFFF.", nameof(boringTunIndex)),
                true);
        var localAddress = context.Binding.ClientAddress;
        if (localAddress.AddressFamily != AddressFamily.InterNetwork)
            throw new DataPlaneConstructionException(
                "ClientAddress must be IPv4.",
                new ArgumentException("ClientAddress must be IPv4.", nameof(context)),
                true);
        var localBytes = localAddress.GetAddressBytes();
        var localIpNbo = (uint)localBytes[0] << 24 | (uint)localBytes[1] << 16 | (uint)localBytes[2] << 8 | localBytes[3];

        var exitEndpoint = context.Binding.ExitEndpoint;
        if (exitEndpoint.AddressFamily != AddressFamily.InterNetwork)
            throw new DataPlaneConstructionException(
                "ExitEndpoint must be IPv4.",
                new ArgumentException("ExitEndpoint must be IPv4.", nameof(context)),
                true);
        var exitBytes = exitEndpoint.Address.GetAddressBytes();
        var exitIpNbo = (uint)exitBytes[0] << 24 | (uint)exitBytes[1] << 16 | (uint)exitBytes[2] << 8 | exitBytes[3];
        // Port is read once here and used by the host, the transport, the path source and the
        // network host.
        var exitPort = (ushort)exitEndpoint.Port;

        // Declared outside the try so the catch can tell which objects were created. A variable
        // that is still null was never built, or has already been cleaned up.
        TranslationTable? table = null;
        PathMtuController? pmtu = null;
        TunnelPacketPreparer? preparer = null;
        BoringTunTunnel? tunnel = null;
        IOuterDatagramTransport? transport = null;
        ITickScheduler? scheduler = null;
        WinDivertInjectionContextTable? contextTable = null;
        WinDivertNetworkHost? networkHost = null;
        RestoredIpv4WinDivertSink? restoredSink = null;
        OuterUdpActor? actor = null;
        AccountTrafficBudgets.Lease? trafficLease = null;
        PacketAdmissionController? admission = null;
        WinDivertNetworkAdapter? adapter = null;
        try
        {
            table = new TranslationTable(generation);
            table.UseWindowsTcpSnapshots();
            // A path MTU controller exists only when adaptive MTU, access protection, a startup
            // measurement or a frozen packet budget is present. Otherwise the preparer receives
            // null.
            if (_networkExperiments.AdaptiveMtu || context.AccessProtection is not null || context.MtuStartup is not null || context.Binding.PacketBudget is not null)
                pmtu = new PathMtuController(generation);
            var frozenBudget = context.Binding.PacketBudget;
            // The null-forgiving operator holds on this branch because a non-null PacketBudget
            // already forced pmtu to be created above.
            if (frozenBudget is not null) pmtu!.Seal(frozenBudget);
            else if (context.MtuStartup is null)
            {
                // The replication budget is sealed only when no startup measurement will choose
                // the sizes. It carries zero replication bytes.
                var replication = context.AppliedReplicationBudget;
                if (replication is not null)
                    pmtu!.Seal(new FrozenPacketBudget(
                        replication.UplinkInnerIpv4, replication.DownlinkInnerIpv4,
                        replication.UplinkOuterIpv4, replication.DownlinkOuterIpv4,
                        replication.BudgetId, ReplicationBytes: 0));
            }
            preparer = new TunnelPacketPreparer(table, generation, localIpNbo, pmtu);
            // keepaliveSeconds is 0, so the tunnel is created with a zero keepalive interval.
            tunnel = BoringTunTunnel.Create(_identityStore, context.LocalIdentityId, context.Binding.ExitPeerPublicKey,
                keepaliveSeconds: 0, packetIndex: boringTunIndex, nativeOverride: _nativeOverride);

            // Tags host faults so the caller can tell their source, for example "x" is reported as
            // "BoringTunHostPoisoned:x".
            Action<string>? onHostFault = onFault is null ? null : reason => onFault("BoringTunHostPoisoned:" + reason);
            var host = new BoringTunHost(generation, preparer, tunnel, exitIpNbo, exitPort, onHostFault, connectionProbeEnabled: true, _timeProvider)
            {
                GameExitObservation = context.NativeOperation?.User?.GameExit
            };
            transport = new SocketOuterDatagramTransport(exitIpNbo, exitPort);
            scheduler = new PeriodicTickScheduler();
            // Replication labels are turned on for access protection or when replication is placed
            // in the WireGuard reserved byte.
            if (context.AccessProtection is not null || context.AppliedReplicationBudget?.ReplicationPlacement == "wireguard_reserved_byte")
                host.EnableReplicationLabels();
            contextTable = new WinDivertInjectionContextTable();
            PathObservationOptions? observation = null;
            // Path observation polls every 200 ms, and only when adaptive MTU or access protection
            // is active.
            if (_networkExperiments.AdaptiveMtu || context.AccessProtection is not null)
                observation = new PathObservationOptions(new NetworkPathSource(exitIpNbo, exitPort), TimeSpan.FromMilliseconds(200), _timeProvider);
            if (_networkExperiments.OutboundQueue || _networkExperiments.AdaptiveMtu)
                ServiceRuntimeLog.Info($"ACCELERATION_EFFECTIVE: generation={generation} smoothing=OWNED_FAIR_QUEUE pacing_bytes={(_networkExperiments.OutboundQueue ? _networkExperiments.PacingBurstBytes : 0)} packet_length={(context.MtuStartup is null ? "LEGACY_FIXED_IPV4_1440" : "START_MEASURED_FROZEN")} local_mtu_observation={((_networkExperiments.AdaptiveMtu || context.AccessProtection is not null) ? "ON" : "OFF")} access_profile={context.AccessProtection?.Mode ?? "off"} next_change=NEW_GENERATION");
            var operation = context.NativeOperation;
            // User-session operations read live traffic through OpenCurrent. Otherwise a
            // TrafficAdmission budget is opened. With neither, the actor gets no lease and no
            // account budget is created.
            trafficLease = operation is not null && operation.UsesUserSession
                ? (_accountTrafficBudgets ??= new AccountTrafficBudgets(_timeProvider)).OpenCurrent(generation, operation.ReadCurrentTraffic, context.Binding.SessionId)
                : context.TrafficAdmission is { } admissionBudget
                    ? (_accountTrafficBudgets ??= new AccountTrafficBudgets(_timeProvider)).Open(admissionBudget, generation)
                    : null;
            // The actor needs a restored-packet sink before the WinDivert host exists. Packets
            // that reach the sink before its Target is set are dropped.
            var deferredSink = new DeferredRestoredIpv4Sink();
            actor = new OuterUdpActor(host, transport, scheduler, deferredSink, observation, trafficLease, onConnectionAttemptStarted: () => context.NativeOperation?.NotifyEntryConnectionStarted());
            var actorAlreadyStarted = false;
            // An incomplete startup measurement drives the actor itself, so the actor counts as
            // started. The flag is handed to DataPlaneGeneration below.
            if (context.MtuStartup is { IsComplete: false } mtu)
            {
                await mtu.PrepareAsync(actor, context.Binding, token).ConfigureAwait(false);
                actorAlreadyStarted = true;
            }
            // Cancellation is checked after each awaited phase, so a cancelled start never goes on
            // to create WinDivert objects.
            token.ThrowIfCancellationRequested();
            if (ClientReplicationAssembly.IsRequested(context))
            {
                ClientReplicationAssembly.ValidateApplied(context);
                await actor.ConfigureReplicationAsync(
                    () => actor.ReplicationPathAvailable && ClientReplicationAssembly.IsReady(context),
                    host => ClientReplicationAssembly.Create(context, host, frame => actor.TrySubmitReplicationControl(frame), null, () => actor.ReplicationPathAvailable),
                    () => context.AccessProtection!.RuntimeUnavailable(),
                    token).ConfigureAwait(false);
            }
            token.ThrowIfCancellationRequested();

            // Same tagging as the host faults, with a "NetworkHostPoisoned:" prefix.
            Action<string>? onNetHostFault = onFault is null ? null : reason => onFault("NetworkHostPoisoned:" + reason);
            var queueOptions = _networkExperiments.QueueOptions();
            networkHost = new WinDivertNetworkHost(generation, exitIpNbo, exitPort, _divertOverride, onNetHostFault);
            restoredSink = new RestoredIpv4WinDivertSink(contextTable, networkHost);
            // From here on, restored packets flow through to WinDivert.
            deferredSink.Target = restoredSink;
            admission = new PacketAdmissionController(flowAuthorityTable);
            adapter = new WinDivertNetworkAdapter(generation, admission, actor, host,
                contextTable, networkHost, _timeProvider ?? TimeProvider.System, queueOptions);

            // The returned generation takes over every object passed to it. No cleanup runs on
            // this path.
            return new DataPlaneGeneration(generation, flowAuthorityTable, admission,
                table, contextTable, host, actor, adapter, networkHost, tunnel, _watchdogScheduler,
                actorAlreadyStarted);
        }
        catch (Exception ex)
        {
            // Each cleanup step catches its own errors so that one failure never skips the steps
            // after it.
            var exceptions = new List<Exception>();
            // The lease is closed here only if no actor exists. Once the actor is built, the lease
            // was handed to it and is left to actor disposal.
            if (actor is null && trafficLease is not null)
            {
                try { trafficLease.Close(); trafficLease = null; }
                catch (Exception cleanupEx) { exceptions.Add(cleanupEx); }
            }
            // The transport and scheduler were handed to the actor, so they are disposed
            // separately only when the actor was never built.
            if (actor is not null)
            {
                try
                {
                    actor.DisposeAsync().AsTask().GetAwaiter().GetResult();
                    actor = null;
                }
                catch (Exception cleanupEx) { exceptions.Add(cleanupEx); }
            }
            else
            {
                if (transport is not null)
                {
                    try { transport.DisposeAsync().AsTask().GetAwaiter().GetResult(); transport = null; }
                    catch (Exception cleanupEx) { exceptions.Add(cleanupEx); }
                }
                if (scheduler is not null)
                {
                    try { scheduler.DisposeAsync().AsTask().GetAwaiter().GetResult(); scheduler = null; }
                    catch (Exception cleanupEx) { exceptions.Add(cleanupEx); }
                }
            }
            // Each object is set to null only after it disposes successfully, so the holder below
            // receives just the ones that failed or were never reached.
            if (networkHost is not null)
            {
                try { networkHost.Dispose(); networkHost = null; }
                catch (Exception cleanupEx) { exceptions.Add(cleanupEx); }
            }
            if (tunnel is not null)
            {
                try { tunnel.Dispose(); tunnel = null; }
                catch (Exception cleanupEx) { exceptions.Add(cleanupEx); }
            }
            if (table is not null)
            {
                try { table.Close(); table = null; }
                catch (Exception cleanupEx) { exceptions.Add(cleanupEx); }
            }
            if (contextTable is not null)
            {
                try { contextTable.Clear(); contextTable = null; }
                catch (Exception cleanupEx) { exceptions.Add(cleanupEx); }
            }
            // Every cleanup succeeded. Transport configuration failures get a fixed stage and code
            // so callers can tell them apart from other failures.
            if (exceptions.Count == 0)
                throw new DataPlaneConstructionException(
                    "data plane data-plane construction failed; all partial resources were cleaned up successfully.",
                    ex,
                    cleanupSafe: true,
                    failureStage: ex is OuterUdpTransportConfigurationException ? "OUTER_UDP_CONFIG" : null,
                    failureCode: ex is OuterUdpTransportConfigurationException
                        ? "UDP_CONNRESET_CONFIG_FAILED"
                        : null);

            // A single cleanup error is passed as it is, and two or more are wrapped in an
            // AggregateException.
            var secondaryException = exceptions.Count == 1
                ? exceptions[0]
                : new AggregateException("Multiple cleanup errors during partial construction.", exceptions);
            var holder = new PartialConstructionCleanupHolder(actor, transport, scheduler, networkHost, tunnel, table, contextTable);
            throw new DataPlaneConstructionException(
                "data plane data-plane construction failed and partial resource cleanup was incomplete.",
                ex,
                cleanupSafe: false,
                cleanupException: secondaryException,
                partialCleanupHolder: holder,
                failureStage: ex is OuterUdpTransportConfigurationException ? "OUTER_UDP_CONFIG" : null,
                failureCode: ex is OuterUdpTransportConfigurationException
                    ? "UDP_CONNRESET_CONFIG_FAILED"
                    : null);
        }
    }
}

/// <summary>
/// Forwards restored packets to a target that is attached after construction. With no target, a
/// delivery completes at once and does nothing.
/// </summary>
internal sealed class DeferredRestoredIpv4Sink : IRestoredIpv4Sink
{
    /// <summary>
    /// Write-only from outside, so code holding this sink can attach a target but cannot read it
    /// back.
    /// </summary>
    internal IRestoredIpv4Sink? Target { private get; set; }

    public ValueTask DeliverAsync(
        ReadOnlyMemory<byte> packet,
        ConnectionIdentity identity,
        TranslationEntry entry,
        CancellationToken token) =>
        Target?.DeliverAsync(packet, identity, entry, token) ?? ValueTask.CompletedTask;
}
