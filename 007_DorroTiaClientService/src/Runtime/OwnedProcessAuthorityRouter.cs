/*
 * Keeps one authority generation at a time that watches native WinDivert flow-layer and
 * socket-layer events and records, for each IPv4 TCP or UDP tuple, which process owns it and
 * whether policy selects it. Start builds a Session with its own FlowAuthorityTable and readiness
 * barrier, then runs one long-running observer per layer; each received event goes through
 * PublishEvent, which attributes the PID against the process tree and a cached policy snapshot
 * before publishing to the table. Once both observers are ready, existing host TCP and UDP owners
 * are seeded into the table. Session state is guarded by gate, policy state by policyGate, and
 * lifecycle serializes start, recovery and stop. A stop whose producers cannot be drained poisons
 * the router, which blocks every later start and policy change.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using DorroTia.Client.Contracts;
using DorroTia.Client.Service.ProcessTree;
using DorroTia.Client.Service.Rules;
using DorroTia.Client.Service.Traffic;

namespace DorroTia.Client.Service.Runtime;

/// <summary>
/// Every callback and event path checks that the Session it captured is still the current one and
/// is not stopping. Work from an old generation is therefore dropped instead of touching a newer
/// table.
/// </summary>
internal sealed class OwnedProcessAuthorityRouter : IManagedTrafficRouter
{
    /// <summary>
    /// Per-generation state. Its mutable fields are read and written under the router's gate. Id is
    /// the value of nextGeneration when the session is created, and it also numbers the table.
    /// </summary>
    private sealed class Session
    {
        internal readonly long Id;
        internal readonly FlowAuthorityTable Table;
        /// <summary>
        /// Replaced with a fresh barrier by RecoverObserversAsync, so code that holds an older
        /// reference can see a state that is out of date.
        /// </summary>
        internal TrafficRouterReadinessBarrier Barrier;
        /// <summary>
        /// The observer task for each layer. Recovery awaits the failed one before it closes and
        /// reopens that layer's handle.
        /// </summary>
        internal Task? FlowProducer, SocketProducer;
        /// <summary>
        /// Set by Fail and cleared only by RecoverObserversAsync when it restarts the failed layer.
        /// </summary>
        internal bool FlowFailed, SocketFailed;
        internal string Endpoint = "";
        internal int Port;
        internal readonly CancellationTokenSource Cancellation = new();
        internal readonly List<Task> Producers = [];
        /// <summary>
        /// Native handles. IntPtr.Zero means never opened or already closed through Close.
        /// </summary>
        internal IntPtr Flow, Socket;
        /// <summary>
        /// Set once by Stop and never cleared. After that, publishing, attribution, wake
        /// registration, seeding and recovery for this session all return early.
        /// </summary>
        internal bool Stopping;
        internal IAuthorityWakeSink? Wake;
        /// <summary>
        /// TcpSnapshotReading keeps two TCP seed reads from running at once, and TcpSnapshotLoaded
        /// makes the TCP seed a one-time step. UdpSnapshotStarted stays true after a successful UDP
        /// seed and is reset only after a failed read.
        /// </summary>
        internal bool TcpSnapshotLoaded, TcpSnapshotReading, UdpSnapshotStarted, UdpSnapshotFailureLogged;
        /// <summary>
        /// clock.GetTimestamp value taken at the last failed UDP owner read. It is used for a 50 ms
        /// retry backoff.
        /// </summary>
        internal long? FailedUdpReadAt;
        /// <summary>
        /// FILETIME taken just before the socket layer opens. UDP owners created after it are left
        /// out of the startup seed, because the socket observer reports them itself.
        /// </summary>
        internal ulong SocketSnapshotCutoffFileTime;
        /// <summary>
        /// FILETIME when the generation started. Seeded TCP rows created at or before it are kept
        /// as existing direct connections.
        /// </summary>
        internal ulong StartedFileTime;

        public Session(long id, FlowAuthorityTable table, TrafficRouterReadinessBarrier barrier)
        {
            Id = id;
            Table = table;
            Barrier = barrier;
        }
    }

    /// <summary>
    /// policyGate is taken inside gate on several paths: the policy-replacement methods and the
    /// connection-observation callbacks. The lock order is therefore gate first, then policyGate.
    /// </summary>
    private readonly object gate = new();
    private readonly object policyGate = new();
    /// <summary>
    /// Serializes StartAuthorityOnly, RecoverObserversAsync and Stop, so native handles and
    /// producer tasks are never created and torn down at the same time.
    /// </summary>
    private readonly SemaphoreSlim lifecycle = new(1, 1);
    private readonly ProcessTreeManager? tree;
    private readonly IProcessIdentityResolver? resolver;
    private readonly ProcessTreeIngestionPipeline? ingestion;
    private readonly IWinDivertNative divert;
    private readonly TimeProvider clock;
    private ActivePolicyBinding? binding;
    private PolicyTableSnapshot? policy;
    private long nextGeneration;
    private Session? session;
    /// <summary>
    /// Set only when Stop cannot drain producers, and never cleared. While it is set, starts,
    /// recovery and policy replacement all refuse.
    /// </summary>
    private bool poisoned;
    private Action<long, string>? healthFault;
    /// <summary>
    /// Placeholder that the constructor's PublishPolicy call replaces at once.
    /// </summary>
    private ProcessRuleEngine rules = new(null, null);
    /// <summary>
    /// Bumped on every publish and on every change of binding. The first snapshot is built at
    /// version 2, because the constructor has already published once.
    /// </summary>
    private long policyVersion = 1;
    private string[] selected = [];
    private readonly HashSet<string> excluded = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Unregisters a wake sink only if the same session is still current and the same sink is still
    /// registered. A lease from a stopped generation therefore cannot clear a newer registration.
    /// </summary>
    private sealed class WakeLease : IDisposable
    {
        private OwnedProcessAuthorityRouter owner;
        private Session current;
        private IAuthorityWakeSink sink;

        public WakeLease(OwnedProcessAuthorityRouter owner, Session current, IAuthorityWakeSink sink)
        {
            this.owner = owner;
            this.current = current;
            this.sink = sink;
        }

        public void Dispose()
        {
            lock (owner.gate)
                if (ReferenceEquals(owner.session, current) && ReferenceEquals(current.Wake, sink))
                    current.Wake = null;
        }
    }

    /// <summary>
    /// Handle given to the caller of StartAuthorityOnly. Each member forwards to the router with
    /// the captured session, so once the generation is replaced, the lease reports stale, reports
    /// not ready, or stops nothing.
    /// </summary>
    private sealed class AuthorityLease : IAuthorityGeneration
    {
        private OwnedProcessAuthorityRouter owner;
        private Session current;

        public AuthorityLease(OwnedProcessAuthorityRouter owner, Session current)
        {
            this.owner = owner;
            this.current = current;
        }

        public long GenerationId => current.Id;
        public FlowAuthorityTable FlowAuthorityTable => current.Table;

        /// <summary>
        /// True only while this lease's session is current and not stopping, its barrier is
        /// admitted, and the socket-layer handle is open.
        /// </summary>
        public bool IsTcpSocketAuthorityReady
        {
            get
            {
                lock (owner.gate)
                    return ReferenceEquals(owner.session, current) && !current.Stopping
                        && current.Barrier.State == ReadinessState.Admitted && current.Socket != IntPtr.Zero;
            }
        }
        public IDisposable RegisterWakeSink(IAuthorityWakeSink sink)
            => owner.RegisterAuthorityWakeSink(sink, current.Id);
        /// <summary>
        /// A lease whose session is no longer current gets an immediate failure result and does not
        /// wait.
        /// </summary>
        public Task<TrafficRouterReadinessResult> WaitForReadinessAsync(TimeSpan timeout, CancellationToken cancellationToken)
            => ReferenceEquals(owner.session, current)
                ? owner.Wait(current, timeout, cancellationToken)
                : Task.FromResult(TrafficRouterReadinessResult.Failure("Stale authority generation."));
        public Task<bool> RecoverAsync(CancellationToken token) => owner.RecoverObserversAsync(current, token);
        public Task<TrafficRouterCleanupResult> StopAsync() => owner.Stop(current);
        /// <summary>
        /// Blocks the calling thread until Stop completes.
        /// </summary>
        public void Dispose() => StopAsync().GetAwaiter().GetResult();
    }

    /// <summary>
    /// Returns the cached policy snapshot, rebuilding it when needed. A change of the bound process
    /// policy or selection version discards the cache and bumps policyVersion. A new tree snapshot,
    /// compared by reference, only forces a rebuild at the same version. For example, replacing the
    /// binding moves the version from 5 to 6, and the next call builds version 6 over the given
    /// snapshot.
    /// </summary>
    private PolicyTableSnapshot Policy(ProcessTreeSnapshot snapshot)
    {
        lock (policyGate)
        {
            if (policy is not null && (!ReferenceEquals(policy.BoundProcessPolicy, binding?.ProcessPolicy)
                || policy.BoundSelectionVersion != (binding?.SelectionVersion ?? 0)))
            {
                policy = null;
                policyVersion++;
            }
            if (policy is null || policy.Version != policyVersion || !ReferenceEquals(policy.TreeSnapshot, snapshot))
                policy = new(policyVersion, DateTime.UtcNow, snapshot, rules, binding);
            return policy;
        }
    }
    /// <summary>
    /// Maps a PID to a policy decision only when the tree's live instance and the resolver's
    /// identity evidence agree on the same process instance. Any disagreement returns Unavailable
    /// instead of a match, so a reused PID is never credited to another process.
    /// </summary>
    internal AttributionDecision ResolvePidAttribution(int pid)
    {
        // Negative PIDs clamp to 0; for example, -5 yields a NotMatchedPid decision for PID 0.
        var target = (uint)Math.Max(pid, 0);
        if (pid <= 0 || tree is null) return AttributionDecision.NotMatchedPid(target, policyVersion);
        var snapshot = tree.CurrentSnapshot;
        // A PID missing from the snapshot is resolved right away with no age limit, and the
        // snapshot is then read again.
        if (!snapshot.TryGetLiveInstance(target, out var entry) && resolver is not null)
        {
            tree.ResolveProcessNow(target, resolver, int.MaxValue);
            snapshot = tree.CurrentSnapshot;
            snapshot.TryGetLiveInstance(target, out entry);
        }
        // With no live entry, or an entry without an image name, the decision is Unavailable and
        // carries the resolver's key when a resolver exists.
        if (entry is null || string.IsNullOrWhiteSpace(entry.ImageName)) return AttributionDecision.Unavailable(target, policyVersion, resolver?.ResolveImageIdentity(target).Key ?? default);
        RuntimeProcessImage? evidenceAuthority = null;
        if (resolver is not null)
        {
            var evidence = resolver.ResolveImageIdentity(target);
            // The evidence must carry a valid key for the same PID. Then, if both sides use
            // QualifiedPsn keys, the keys must be equal; otherwise both creation times must be
            // present and equal. On a mismatch, the entry key is attached only when the evidence
            // had no key at all.
            if (evidence.Key is not { IsValid: true } evidenceKey
                || evidenceKey.ProcessId != entry.Key.ProcessId
                || (evidenceKey.Source == ProcessIdentitySource.QualifiedPsn
                    && entry.Key.Source == ProcessIdentitySource.QualifiedPsn
                        ? evidenceKey != entry.Key
                        : evidence.CreationTimeUtc is null || entry.CreateTimeUtc is null
                            || evidence.CreationTimeUtc != entry.CreateTimeUtc))
                return AttributionDecision.Unavailable(target, policyVersion, evidence.Key is null ? entry.Key : default);
            // Do not map a PID to whichever instance is currently live; the
            // snapshot must still hold the same instance.
            var latest = tree.CurrentSnapshot;
            // The tree generation must not have moved while the resolver ran, and the same key
            // must still be live.
            if (latest.Generation != snapshot.Generation
                || !latest.TryGetLiveInstance(target, out var stillEntry)
                || stillEntry.Key != entry.Key)
                return AttributionDecision.Unavailable(target, policyVersion, default);
            snapshot = latest;
            // An image path is passed to the matcher as authority only when the evidence names the
            // same image, compared case-insensitively.
            if (evidence.ImagePath is { Length: > 0 } path
                && string.Equals(evidence.ImageName, entry.ImageName, StringComparison.OrdinalIgnoreCase))
                evidenceAuthority = new(evidence.ImageName, path);
        }
        // Without a resolver, the verification above is skipped and the first snapshot entry is
        // matched as it is.
        return Policy(snapshot).MatchObservedProcess(entry.Key, evidenceAuthority);
    }
    // Re-check the lease's lifecycle generation before and after native
    // attribution.
    private AttributionDecision? ResolveActiveAttribution(long generation, uint pid)
    {
        lock (gate) if (session is not null ? session.Stopping || session.Id != generation : generation != 0) return null;
        var decision = ResolvePidAttribution((int)pid);
        lock (gate) return session is not null ? session.Stopping || session.Id != generation ? null : decision : generation == 0 ? decision : null;
    }

    /// <summary>
    /// Missing native bindings fall back to the default WinDivert implementation. The initial
    /// publish gives empty selection rules.
    /// </summary>
    public OwnedProcessAuthorityRouter(ProcessTreeManager? processTreeManager = null,
        IProcessIdentityResolver? identityResolver = null, ProcessTreeIngestionPipeline? processTreePipeline = null,
        IWinDivertNative? winDivertNative = null)
    {
        tree = processTreeManager;
        resolver = identityResolver;
        ingestion = processTreePipeline;
        divert = winDivertNative ?? DefaultWinDivertNative.Instance;
        clock = TimeProvider.System;
        PublishPolicy();
    }

    public bool IsRunning { get { lock (gate) return session is { Stopping: false }; } }
    /// <summary>
    /// A null sink throws, so health faults always have somewhere to go once this method has been
    /// called.
    /// </summary>
    public void SetGenerationHealthFaultSink(Action<long, string> faultSink) => healthFault = faultSink ?? throw new ArgumentNullException(nameof(faultSink));

    /// <summary>
    /// Fails for names that cannot be normalized, while a generation exists, and after poisoning,
    /// so selection only changes between generations. It drops any signed binding and exclusions
    /// and republishes the rules.
    /// </summary>
    public bool ReplaceSelectedApplications(IReadOnlyList<string> executableNames)
    {
        if (!SelectedApplicationPolicy.TryNormalize(executableNames, out var normalized)) return false;
        lock (gate)
        {
            if (session is not null || poisoned) return false;
            selected = [.. normalized];
            binding = null;
            excluded.Clear();
            PublishPolicy();
            return true;
        }
    }

    /// <summary>
    /// The signed binding takes the place of any selected-application list. It is frozen into the
    /// next generation's table at start.
    /// </summary>
    public bool ReplaceSignedProcessPolicy(ActivePolicyBinding policyBinding)
    {
        ArgumentNullException.ThrowIfNull(policyBinding);
        lock (gate)
        {
            if (session is not null || poisoned) return false;
            selected = [];
            excluded.Clear();
            binding = policyBinding;
            PublishPolicy();
            return true;
        }
    }

    /// <summary>
    /// Rebuilds rules from the current selection and exclusions, drops the cached snapshot and
    /// bumps the version, so later decisions carry a new PolicyVersion.
    /// </summary>
    private void PublishPolicy()
    {
        lock (policyGate)
        {
            rules = new(selected, excluded);
            policy = null;
            policyVersion++;
        }
    }

    /// <summary>
    /// Requires an IPv4 literal and a port from 1 to 65535. For example, "::1" or port 0 throws
    /// before any state changes. It fails if a generation is still held or the router is poisoned.
    /// </summary>
    public IAuthorityGeneration StartAuthorityOnly(string vpnServerIp, int vpnServerPort = 443)
    {
        if (!IPAddress.TryParse(vpnServerIp, out var vpnAddress) || vpnAddress.AddressFamily != AddressFamily.InterNetwork)
            throw new ArgumentException("An IPv4 endpoint is required.", nameof(vpnServerIp));
        if (vpnServerPort is < 1 or > 65535) throw new ArgumentOutOfRangeException(nameof(vpnServerPort));
        // Hold the lifecycle lock from native-resource construction through
        // publication. A stop or epoch replacement must never observe, close,
        // or wait on a reservation that this generation has not owned yet.
        lifecycle.Wait();
        try
        {
            Session current;
            lock (gate)
            {
                if (poisoned || session is not null)
                    throw new InvalidOperationException("Authority ownership has not been released.");
                var frozenBinding = binding;
                // The admission callback reads the binding captured here, and a null binding
                // admits every new flow.
                var table = new FlowAuthorityTable(++nextGeneration,
                    () => frozenBinding?.CanAdmitNewFlow ?? true, true);
                if (frozenBinding is not null)
                    table.UdpBindingDestinationMatch = frozenBinding.MatchesDestination;
                // The barrier admits only after both layers report ready. It shares gate, so its
                // state changes line up with the session checks.
                current = new(nextGeneration, table,
                    new([TrafficRouterReadinessComponent.FlowAttribution,
                        TrafficRouterReadinessComponent.SocketAuthority], gate));
                current.Endpoint = vpnAddress.ToString(); current.Port = vpnServerPort;
                current.StartedFileTime = (ulong)clock.GetUtcNow().UtcDateTime.ToFileTimeUtc();
                session = current;
                // Configured before the observers start, so the table's callbacks exist before the
                // first event arrives.
                ConfigureConnectionObservation(current);
            }
            // Observers start outside gate but still under lifecycle, so Stop cannot run until
            // both are registered in Producers.
            StartObserver(current, WinDivertLayer.Flow);
            StartObserver(current, WinDivertLayer.Socket);
            return new AuthorityLease(this, current);
        }
        finally { lifecycle.Release(); }
    }

    /// <summary>
    /// Runs Observe on a long-running task, because Recv blocks its thread. The task is stored both
    /// as the layer's producer, for recovery, and in Producers, which Stop drains.
    /// </summary>
    private void StartObserver(Session current, WinDivertLayer layer)
    {
        var task = Task.Factory.StartNew(() =>
            Observe(current, layer, layer == WinDivertLayer.Flow
                ? BuildFlowFilter(current.Endpoint, current.Port) : BuildSocketAuthorityFilter(current.Endpoint, current.Port)),
            CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        if (layer == WinDivertLayer.Flow) current.FlowProducer = task;
        else current.SocketProducer = task;
        current.Producers.Add(task);
    }

    /// <summary>
    /// Returns false for a stale, stopping or poisoned session. If neither layer failed, it only
    /// reports whether the barrier is admitted. Otherwise it waits for the failed observers to
    /// exit, closes their handles, installs a fresh barrier, restarts only the failed layers and
    /// waits for readiness again.
    /// </summary>
    private async Task<bool> RecoverObserversAsync(Session current, CancellationToken token)
    {
        await lifecycle.WaitAsync(token).ConfigureAwait(false);
        try
        {
            Task? flowOld, socketOld;
            lock (gate)
            {
                if (!ReferenceEquals(session, current) || current.Stopping || poisoned) return false;
                flowOld = current.FlowFailed ? current.FlowProducer : null;
                socketOld = current.SocketFailed ? current.SocketProducer : null;
                if (!current.FlowFailed && !current.SocketFailed)
                    return current.Barrier.State == ReadinessState.Admitted;
            }
            // The failed observer must exit before its handle is closed, so the old loop no longer
            // calls into that handle.
            if (flowOld is not null) await flowOld.WaitAsync(token).ConfigureAwait(false);
            if (socketOld is not null) await socketOld.WaitAsync(token).ConfigureAwait(false);
            lock (gate)
            {
                if (!ReferenceEquals(session, current) || current.Stopping) return false;
                // If a failed handle cannot be closed, recovery gives up before replacing the
                // barrier or starting a new observer.
                if ((current.FlowFailed && !Close(ref current.Flow, WinDivertLayer.Flow))
                    || (current.SocketFailed && !Close(ref current.Socket, WinDivertLayer.Socket))) return false;
                // A fresh barrier is needed because the old one has already recorded the failure.
                current.Barrier = new([TrafficRouterReadinessComponent.FlowAttribution,
                    TrafficRouterReadinessComponent.SocketAuthority], gate);
                // Completed tasks are pruned so Stop only drains observers that can still be
                // running.
                current.Producers.RemoveAll(static task => task.IsCompleted);
                if (current.FlowFailed)
                {
                    current.FlowFailed = false;
                    StartObserver(current, WinDivertLayer.Flow);
                }
                else
                {
                    current.FlowFailed = false;
                    // This layer's observer is still open and running, so its component is ready
                    // on the new barrier straight away.
                    current.Barrier.MarkReady(TrafficRouterReadinessComponent.FlowAttribution);
                }
                if (current.SocketFailed)
                {
                    current.SocketFailed = false;
                    StartObserver(current, WinDivertLayer.Socket);
                }
                else
                {
                    current.SocketFailed = false;
                    current.Barrier.MarkReady(TrafficRouterReadinessComponent.SocketAuthority);
                }
            }
            // No timeout is applied; only the token, or the session ceasing to be current, ends
            // the wait.
            return (await Wait(current, Timeout.InfiniteTimeSpan, token).ConfigureAwait(false)).Ready;
        }
        finally { lifecycle.Release(); }
    }

    /// <summary>
    /// With available true, as Observe passes it, the component is marked ready. With false, the
    /// component fails with the default message.
    /// </summary>
    private void MarkReady(Session current, TrafficRouterReadinessComponent component, bool available)
    {
        string? reason = available ? null : null;
        if (!available || reason is not null) Fail(current, component, reason ?? "Native provenance admission failed.");
        else current.Barrier.MarkReady(component);
    }
    /// <summary>
    /// Ignored for a stale or stopping session. It sets the layer's failed flag for recovery. A
    /// health fault is raised only when the barrier reports a failure after admission, and it is
    /// sent outside gate.
    /// </summary>
    private void Fail(Session current, TrafficRouterReadinessComponent component, string reason)
    {
        bool notifyHealthFault;
        lock (gate)
        {
            if (!ReferenceEquals(session, current) || current.Stopping) return;
            if (component == TrafficRouterReadinessComponent.FlowAttribution)
                current.FlowFailed = true;
            if (component == TrafficRouterReadinessComponent.SocketAuthority)
                current.SocketFailed = true;
            notifyHealthFault = current.Barrier.MarkFailed(component, reason)
                == ReadinessFailureOutcome.PostAdmissionFault;
        }
        if (notifyHealthFault)
            NotifyHealthFault(current, $"readiness component {component} failed: {reason}");
    }

    internal static string BuildFlowFilter(string endpoint, int port = 443) =>
        "not loopback and (protocol == 6 or protocol == 17) and remotePort != 53 and " +
        $"(protocol != 17 or remoteAddr != {endpoint} or remotePort != {port})";
    /// <summary>
    /// The endpoint and port are not used. Outbound TCP is observed on connect and close, apart
    /// from remote port 53. UDP is observed on bind, connect and close in either direction.
    /// </summary>
    internal static string BuildSocketAuthorityFilter(string endpoint, int port) =>
        "(outbound and !loopback and tcp and remotePort != 53 and (event == CONNECT or event == CLOSE))" +
        " or (udp and (event == BIND or event == CONNECT or event == CLOSE))";
    /// <summary>
    /// The handle is opened while gate is held, and only if the session is not stopping. Stop
    /// therefore either sees the handle and closes it, or the open never happens. The receive loop
    /// then publishes one event per record until cancellation. A receive failure caused by Stop's
    /// cancellation is not reported as a fault.
    /// </summary>
    private void Observe(Session current, WinDivertLayer layer, string filter)
    {
        ServiceRuntimeLog.Info($"CAPTURE_OPEN_BEGIN generation={current.Id} layer={layer}", nameof(Observe));
        var component = layer == WinDivertLayer.Flow ? TrafficRouterReadinessComponent.FlowAttribution : TrafficRouterReadinessComponent.SocketAuthority;
        try
        {
            nint handle;
            lock (gate)
            {
                if (!ReferenceEquals(session, current) || current.Stopping) return;
                // The UDP seed cutoff is taken just before the socket layer opens. Bindings
                // created later are covered by live events.
                if (layer == WinDivertLayer.Socket)
                    current.SocketSnapshotCutoffFileTime = (ulong)clock.GetUtcNow().UtcDateTime.ToFileTimeUtc();
                handle = divert.Open(filter, layer, 0, 5, out int opened);
                // Both a zero handle and the all-ones handle count as failure. The exception is
                // caught below and turned into a component failure.
                if (handle == IntPtr.Zero || handle == new IntPtr(-1))
                {
                    throw new Win32Exception(opened, $"WinDivertOpen failed; layer={layer}; generation={current.Id}; win32={opened}; {new Win32Exception(opened).Message}");
                }
                if (layer == WinDivertLayer.Flow) current.Flow = handle; else current.Socket = handle;
                // The results of the queue parameter calls are discarded. The layer is marked
                // ready even if one of them fails.
                divert.SetParam(handle, (uint)WinDivertParam.QueueLength, 16384, out _);
                divert.SetParam(handle, (uint)WinDivertParam.QueueTime, 2000, out _);
                divert.SetParam(handle, (uint)WinDivertParam.QueueSize,
                    33554432, out _);
                MarkReady(current, component, true);
                ServiceRuntimeLog.Info($"CAPTURE_OPEN_READY generation={current.Id} layer={layer}", nameof(Observe));
            }
            while (!current.Cancellation.IsCancellationRequested)
            {
                var address = new WinDivertAddress();
                uint received = 0;
                // A zero-length buffer is passed, because only the address metadata of each event
                // is used.
                if (!divert.Recv(handle, Array.Empty<byte>(), 0, ref received, ref address, out int recvError))
                {
                    if (!current.Cancellation.IsCancellationRequested) Fail(current, component,
                        $"WinDivert {layer.ToString().ToUpperInvariant()} recv failed: {recvError}");
                    return;
                }
                PublishEvent(current.Id, layer, address, null);
            }
        }
        catch (OperationCanceledException) when (current.Cancellation.IsCancellationRequested) { }
        catch (Exception ex) { ServiceRuntimeLog.Error($"CAPTURE_OBSERVER_FAILED generation={current.Id} layer={layer}; {WinDivertNativeResolver.DescribeRegistration()}", ex, nameof(Observe)); Fail(current, component, ex.Message); }
    }

    /// <summary>
    /// Accepts only IPv4 TCP or UDP tuples with non-zero ports and a non-zero remote address; the
    /// local address may be zero. For example, a UDP bind with remote port 0 is rejected, which
    /// sends it down the UDP-binding path.
    /// </summary>
    internal static bool TryProjectIpv4Tuple(bool isIPv6, byte protocol,
        uint localAddr0, ushort localPort, uint remoteAddr0, ushort remotePort,
        out OriginalPacketTuple tuple)
    {
        tuple = default;
        if (isIPv6 || protocol is not ((byte)TransportProtocol.Tcp or (byte)TransportProtocol.Udp)
            || localPort == 0 || remotePort == 0 || remoteAddr0 == 0)
            return false;
        tuple = new OriginalPacketTuple((TransportProtocol)protocol,
            localAddr0, localPort, remoteAddr0, remotePort);
        return true;
    }
    /// <summary>
    /// Dispatches one native event. UDP binds, and UDP socket events on remote port 53 or without a
    /// full tuple, go to the UDP-binding path. Closes and deletes remove the tuple. Establish
    /// events start classification, and every classification that starts is finished in the finally
    /// block.
    /// </summary>
    private void PublishEvent(long id, WinDivertLayer layer, WinDivertAddress address, AttributionDecision? decision)
    {
        if (!address.IsIPv6 && layer == WinDivertLayer.Socket && address.Flow_Protocol == (byte)TransportProtocol.Udp
            && address.DivertEvent == WinDivertEvent.SocketBind)
        {
            PublishUdpSocketBinding(id, address, decision);
            return;
        }
        if (address.Flow_RemotePort == 53)
        {
            if (!address.IsIPv6 && layer == WinDivertLayer.Socket && address.Flow_Protocol == (byte)TransportProtocol.Udp)
                PublishUdpSocketBinding(id, address, decision);
            return;
        }
        // && binds tighter than ||, so IPv6 events are dropped on both layers, while the TCP/UDP
        // protocol check applies only to the socket layer.
        if (layer == WinDivertLayer.Socket
            && address.Flow_Protocol is not ((byte)TransportProtocol.Tcp or (byte)TransportProtocol.Udp)
            || address.IsIPv6) return;
        if (!TryProjectIpv4Tuple(address.IsIPv6, address.Flow_Protocol, address.Flow_LocalAddr0,
            address.Flow_LocalPort, address.Flow_RemoteAddr0, address.Flow_RemotePort, out var tuple))
        {
            if (layer == WinDivertLayer.Socket && address.Flow_Protocol == (byte)TransportProtocol.Udp)
                PublishUdpSocketBinding(id, address, decision);
            return;
        }
        // Each layer has its own establish and delete event; any other event kind is ignored after
        // the delete check.
        var establish = layer == WinDivertLayer.Socket ? WinDivertEvent.SocketConnect : WinDivertEvent.FlowEstablished;
        var delete = layer == WinDivertLayer.Socket ? WinDivertEvent.SocketClose : WinDivertEvent.FlowDeleted;
        if (address.DivertEvent == delete)
        {
            RecordDeleted(tuple, address.Flow_EndpointId, id);
            if (layer == WinDivertLayer.Socket && tuple.Protocol == TransportProtocol.Udp)
                PublishUdpSocketBinding(id, address, decision);
            return;
        }
        if (address.DivertEvent != establish) return;
        FlowAuthorityTable? table;
        lock (gate)
        {
            // A stale or stopping generation drops the event before any table work starts.
            if (session is not null && (session.Stopping || session.Id != id)
                || session is null && id != 0)
                return;
            table = session?.Table;
        }
        // The last argument is true when there is no binding or the binding does not match this
        // destination. A null result means no classification was started, and only the UDP binding
        // is kept up to date.
        ClassificationWork? classification = table?.BeginClassification(tuple,
            address.Flow_EndpointId, address.Flow_ProcessId,
            binding?.MatchesDestination(tuple) != true);
        if (classification is null)
        {
            if (layer == WinDivertLayer.Socket && tuple.Protocol == TransportProtocol.Udp)
                PublishUdpSocketBinding(id, address, decision);
            return;
        }
        try
        {
            // For a UDP connect, a decision returned by the binding path is reused, so the PID is
            // not attributed twice.
            if (layer == WinDivertLayer.Socket && tuple.Protocol == TransportProtocol.Udp)
                decision = PublishUdpSocketBinding(id, address, decision) ?? decision;

            var frozenBinding = binding;
            // When the signed binding selects this destination, or has no process policies at all,
            // the result is a destination decision. A selection is added after any selections from
            // process attribution; for example, observed [a] with selection b gives [a, b].
            if (frozenBinding is not null && (frozenBinding.DestinationSelection(tuple) is not null
                || !frozenBinding.HasProcessPolicies))
            {
                var selection = frozenBinding.DestinationSelection(tuple);
                var destination = AttributionDecision.Destination(selection is not null, policyVersion);
                if (selection is not null)
                {
                    var observed = frozenBinding.HasProcessPolicies
                        ? ResolveActiveAttribution(id, address.Flow_ProcessId) : null;
                    destination.Selections = observed?.Selections is { } others
                        ? [.. others.Append(selection)] : [selection];
                }
                RecordEstablished(tuple, address.Flow_EndpointId, destination, id,
                    layer.ToString().ToUpperInvariant(), classification);
                return;
            }

            // A null result means the generation changed during attribution; the finally block
            // still finishes the classification.
            decision ??= ResolveActiveAttribution(id, address.Flow_ProcessId);
            if (decision is null) return;
            // A TCP event stamped before capture began is demoted to NotMatched, keeping the
            // process key when it is valid and the PID otherwise.
            if (tuple.Protocol == TransportProtocol.Tcp && table?.TcpEventPredatesCapture(address.Timestamp) == true)
                decision = decision.TargetKey.IsValid
                    ? AttributionDecision.NotMatched(decision.TargetKey, decision.PolicyVersion)
                    : AttributionDecision.NotMatchedPid(decision.ProcessId, decision.PolicyVersion);
            // When a snapshot row for this tuple is still pending, the native observation is
            // completed against a fresh read of the host TCP table. A failed read is passed on as
            // null owners, and the classification is still finished in the finally.
            if (tuple.Protocol == TransportProtocol.Tcp && table?.TryGetPendingTcpSnapshot(
                    tuple, out var pending) == true)
            {
                var pendingObservation = table.BeginPendingNativeObservation(
                    tuple, address.Flow_EndpointId, address.Flow_ProcessId,
                    decision, pending, true, classification);
                // A null result means no pending observation was started, so nothing is completed
                // here.
                if (pendingObservation is null) return;
                IReadOnlyList<WindowsTcpConnectionSnapshot.Owner>? pendingOwners;
                try { pendingOwners = ReadTcpOwners(); }
                catch { pendingOwners = null; }
                table.CompletePendingNativeObservation(
                    tuple, address.Flow_EndpointId, pendingObservation, decision, pendingOwners, null,
                    null, classification);
                return;
            }
            if (tuple.Protocol == TransportProtocol.Tcp && table?.TryGetUnobservedTcpSnapshotRecord(
                    tuple, out var pendingSnapshot) == true)
            {
                // If this returns null, the event falls through to the ordinary established record
                // below.
                var observation = table.BeginResolvedSnapshotNativeObservation(
                    tuple, address.Flow_EndpointId, decision, pendingSnapshot, classification);
                if (observation is not null)
                {
                    IReadOnlyList<WindowsTcpConnectionSnapshot.Owner>? owners;
                    // Here too a failed read is passed on as null owners.
                    try { owners = ReadTcpOwners(); }
                    catch { owners = null; }
                    table.CompletePendingNativeObservation(
                        tuple, address.Flow_EndpointId, observation, decision, owners, null, null, classification);
                    return;
                }
            }
            RecordEstablished(tuple, address.Flow_EndpointId, decision, id,
                layer.ToString().ToUpperInvariant(), classification);
        }
        finally { table!.FinishClassification(classification); }
    }

    /// <summary>
    /// A null generationId means whatever session is current; with no session, the expected id is
    /// 0. For example, with session 3 and null, the expected id is 3. A classification that is
    /// passed in is published; otherwise the tuple is recorded directly. Any registered wake sink
    /// is told about the tuple for whatever outcome the table returned.
    /// </summary>
    private FlowLookupOutcome RecordEstablished(OriginalPacketTuple tuple, ulong endpoint, AttributionDecision decision,
        long? generationId, string layer, ClassificationWork? classification = null)
    {
        IAuthorityWakeSink? wake;
        FlowAuthorityTable? table;
        lock (gate)
        {
            var expected = generationId ?? session?.Id ?? 0;
            if (session is not null && (session.Stopping || session.Id != expected)
                || session is null && expected != 0)
                return FlowLookupOutcome.Closed;
            table = session?.Table;
            wake = session?.Wake;
        }
        var outcome = table is null
            ? FlowLookupOutcome.Closed
            : classification is null
            ? table.RecordEstablished(tuple, endpoint, decision)
            : table.PublishClassification(classification, decision);
        if (outcome == FlowLookupOutcome.SelectedPathUnavailable)
            ServiceRuntimeLog.Warning($"[SELECTED_PATH_UNAVAILABLE] local={tuple.OriginalLocalAddressNbo}:{tuple.OriginalLocalPort} remote={tuple.RemoteAddressNbo}:{tuple.RemotePort} layer={layer} ep={endpoint}", nameof(RecordEstablished));
        if (outcome == FlowLookupOutcome.TunnelCandidate && decision.IsMatched)
            ServiceRuntimeLog.Info($"[SELECTED_AUTHORITY_OBS] layer={layer} proto={tuple.Protocol} local={tuple.OriginalLocalAddressNbo}:{tuple.OriginalLocalPort} remote={tuple.RemoteAddressNbo}:{tuple.RemotePort} ep={endpoint}", nameof(RecordEstablished));
        // When classification cannot be completed, the table is asked to poll its connection
        // observation.
        if (outcome == FlowLookupOutcome.ClassificationUnavailable)
            table?.PollConnectionObservation();
        if (wake is not null) wake.TryNotifyAuthorityChanged(tuple);
        return outcome;
    }

    /// <summary>
    /// Applies the same generation check as RecordEstablished, and returns true only if the table
    /// reports that it removed the tuple.
    /// </summary>
    private bool RecordDeleted(OriginalPacketTuple tuple, ulong endpoint, long? generationId)
    {
        FlowAuthorityTable? table;
        lock (gate)
        {
            var expected = generationId ?? session?.Id ?? 0;
            if (session is not null && (session.Stopping || session.Id != expected)
                || session is null && expected != 0)
                return false;
            table = session?.Table;
        }
        return table?.RecordDeleted(tuple, endpoint) == true;
    }

    /// <summary>
    /// Nothing is sent for a null session, or for one that is stale or stopping. The sink is called
    /// outside gate.
    /// </summary>
    private void NotifyHealthFault(Session? current, string reason)
    {
        Action<long, string>? fault;
        lock (gate)
        {
            if (current is not null && (!ReferenceEquals(session, current) || current.Stopping))
                return;
            fault = healthFault;
        }
        if (current is not null && fault is not null)
            fault(current.Id, reason);
    }
    /// <summary>
    /// Only configured when both the process tree and the ingestion pipeline exist. Each callback
    /// returns null once this session is stale or stopping. Two of them run attribution while gate
    /// is held, which also takes policyGate inside it.
    /// </summary>
    private void ConfigureConnectionObservation(Session current)
    {
        if (tree is null || ingestion is null) return;
        current.Table.ConfigureConnectionObservation(new(clock,
            () => tree.Generation,
            expected =>
            {
                lock (gate)
                {
                    // Matches the PID only if the expected key is still the live instance for that
                    // PID.
                    if (!ReferenceEquals(session, current) || current.Stopping) return null;
                    var snapshot = tree.CurrentSnapshot;
                    return snapshot.TryGetLiveInstance(expected.ProcessId, out var entry)
                        && entry.Key == expected ? Policy(snapshot).MatchPid(expected.ProcessId) : null;
                }
            }, ReadTcpOwners,
            (pid, epoch, expected) =>
            {
                lock (gate)
                {
                    if (!ReferenceEquals(session, current) || current.Stopping) return null;
                    // A full attribution is accepted only if it is not Unavailable, has a valid
                    // key that equals the expected key when one is given, is still live under that
                    // key, and was created no later than the epoch. For example, an instance
                    // created at FILETIME 1000 with epoch 900 returns null.
                    var result = ResolvePidAttribution((int)pid);
                    var snapshot = tree.CurrentSnapshot;
                    return result.Verdict != AttributionVerdict.Unavailable
                        && result.TargetKey.IsValid
                        && (!expected.IsValid || result.TargetKey == expected)
                        && snapshot.TryGetLiveInstance(pid, out var entry)
                        && entry.Key == result.TargetKey
                        && entry.CreateTimeUtc is { } created
                        && (ulong)created.ToFileTimeUtc() <= epoch ? result : null;
                }
            },
            () =>
            {
                // Lets the table trigger the same seeding that a successful readiness wait
                // performs.
                TryLoadInitialTcpSnapshot(current);
                TryLoadInitialUdpSnapshot(current);
            },
            () => tree.CurrentSnapshot.Version));
    }

    /// <summary>
    /// Allows one wake sink per session. The sink's DataPlaneGeneration must equal the session id,
    /// and a non-zero generationId must match it as well.
    /// </summary>
    internal IDisposable RegisterAuthorityWakeSink(IAuthorityWakeSink sink, long generationId = 0)
    {
        lock (gate)
        {
            var current = session ?? throw new InvalidOperationException("Authority generation has not started.");
            if (current.Stopping || generationId != 0 && current.Id != generationId
                || sink.DataPlaneGeneration != current.Id || current.Wake is not null)
                throw new InvalidOperationException("Authority wake ownership mismatch.");
            current.Wake = sink;
            return new WakeLease(this, current, sink);
        }
    }

    /// <summary>
    /// With no generation started, a failure is returned at once and nothing waits.
    /// </summary>
    public Task<TrafficRouterReadinessResult> WaitForReadinessAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        var current = session;
        return current is null ? Task.FromResult(TrafficRouterReadinessResult.Failure("Authority generation has not started."))
            : Wait(current, timeout, cancellationToken);
    }

    /// <summary>
    /// The barrier stops waiting once this session is no longer current, is stopping, or the router
    /// is poisoned. After a ready result, both host snapshots are seeded; each seed checks
    /// admission and its one-time flags itself.
    /// </summary>
    private async Task<TrafficRouterReadinessResult> Wait(Session current, TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        var result = await current.Barrier.WaitAsync(timeout,
            () => { lock (gate)
                return ReferenceEquals(session, current) && !current.Stopping && !poisoned; },
            cancellationToken).ConfigureAwait(false);
        if (result.Ready)
        {
            TryLoadInitialUdpSnapshot(current);
            TryLoadInitialTcpSnapshot(current);
        }
        return result;
    }

    /// <summary>
    /// A close event closes the binding. A bind or connect event opens one, with a connected
    /// destination only when a full tuple projects, so a plain bind usually has none. An existing
    /// binding that is not classifying returns its stored decision. Otherwise a decision is chosen,
    /// and FinishUdpBinding always records it, even when it is null.
    /// </summary>
    private AttributionDecision? PublishUdpSocketBinding(
        long id, WinDivertAddress address, AttributionDecision? decision)
    {
        Session? captured;
        FlowAuthorityTable table;
        lock (gate)
        {
            captured = session;
            if (captured is null || captured.Stopping || captured.Id != id) return null;
            table = captured.Table;
        }

        if (address.DivertEvent == WinDivertEvent.SocketClose)
        {
            table.CloseUdpBinding(
                address.Flow_LocalAddr0, address.Flow_LocalPort, address.Flow_ProcessId, address.Flow_EndpointId);
            return null;
        }
        if (address.DivertEvent is not (WinDivertEvent.SocketBind or WinDivertEvent.SocketConnect)) return null;
        OriginalPacketTuple? destination;
        if (!TryProjectIpv4Tuple(false, (byte)TransportProtocol.Udp,
            address.Flow_LocalAddr0, address.Flow_LocalPort,
            address.Flow_RemoteAddr0, address.Flow_RemotePort,
            out var projectedDestination))
            destination = null;
        else destination = projectedDestination;

        var udp = table.BeginUdpBinding(address.Flow_LocalAddr0, address.Flow_LocalPort,
            address.Flow_ProcessId, address.Flow_EndpointId,
            created: 0, connected: destination);
        if (udp is null) return null;
        if (!udp.Classifying) return udp.Decision;
        try
        {
            // Signed bindings without process policies skip PID attribution and use a non-selected
            // destination decision.
            decision ??= binding?.HasProcessPolicies == false
                ? AttributionDecision.Destination(false, policyVersion)
                : ResolveActiveAttribution(id, address.Flow_ProcessId);
        }
        finally { table.FinishUdpBinding(udp, decision); }
        return decision;
    }

    /// <summary>
    /// Runs once per session after admission. A failed read allows a retry after 50 ms and is
    /// logged only the first time. Only sockets created at or before the socket-layer cutoff are
    /// seeded; for example, with cutoff 5000, an owner created at 5200 is skipped.
    /// </summary>
    private void TryLoadInitialUdpSnapshot(Session current)
    {
        lock (gate)
        {
            if (!ReferenceEquals(session, current) || current.Stopping
                || current.Barrier.State != ReadinessState.Admitted || current.UdpSnapshotStarted) return;
            if (current.FailedUdpReadAt is { } failed
                && clock.GetElapsedTime(failed) < TimeSpan.FromMilliseconds(50)) return;
            current.UdpSnapshotStarted = true;
        }

        IReadOnlyList<WindowsUdpBindingSnapshot.Owner>? owners;
        try { owners = WindowsUdpBindingSnapshot.ReadOwners(); }
        catch { owners = null; }
        if (owners is null)
        {
            lock (gate)
            {
                if (!ReferenceEquals(session, current) || current.Stopping) return;
                current.FailedUdpReadAt = clock.GetTimestamp();
                current.UdpSnapshotStarted = false;
                if (!current.UdpSnapshotFailureLogged)
                    ServiceRuntimeLog.Warning("TUNNEL_UDP_STARTUP_OWNER_SNAPSHOT_UNAVAILABLE",
                        nameof(TryLoadInitialUdpSnapshot));
                current.UdpSnapshotFailureLogged = true;
            }
            return;
        }

        // Every binding is begun before any attribution runs. Each one that began is then finished
        // in the finally block, even if attribution throws.
        var bindings = new List<(WindowsUdpBindingSnapshot.Owner Owner, UdpBinding Binding)>();
        foreach (var owner in owners)
        {
            if (owner.CreatedFileTime > current.SocketSnapshotCutoffFileTime) continue;
            var binding = current.Table.BeginUdpBinding(owner.LocalAddressNbo, owner.LocalPort, owner.ProcessId, endpoint: 0,
                created: owner.CreatedFileTime);
            if (binding is not null) bindings.Add((owner, binding));
        }
        foreach (var (owner, binding) in bindings)
        {
            AttributionDecision? decision = null;
            try
            {
                // Without process policies, the destination decision is used only when the
                // resolver confirms a valid identity created no later than the socket. Otherwise
                // the decision is Unavailable.
                if (this.binding?.HasProcessPolicies == false)
                {
                    var evidence = resolver?.ResolveImageIdentity(owner.ProcessId);
                    decision = evidence?.Key is { IsValid: true }
                        && evidence.CreationTimeUtc is { } createdUtc
                        && (ulong)createdUtc.ToFileTimeUtc() <= owner.CreatedFileTime
                        ? AttributionDecision.Destination(false, policyVersion)
                        : AttributionDecision.Unavailable(owner.ProcessId, policyVersion);
                }
                else
                {
                    // An attribution is demoted to Unavailable unless the live instance has the
                    // same key and was created no later than the socket, so a reused PID is not
                    // credited with an older socket.
                    decision = ResolveActiveAttribution(current.Id, owner.ProcessId);
                    if (decision is not null && (tree is null
                        || !tree.CurrentSnapshot.TryGetLiveInstance(owner.ProcessId, out var initialInstance)
                        || initialInstance.Key != decision.TargetKey
                        || initialInstance.CreateTimeUtc is not { } initialCreatedUtc
                        || (ulong)initialCreatedUtc.ToFileTimeUtc() > owner.CreatedFileTime))
                        decision = AttributionDecision.Unavailable(owner.ProcessId, decision.PolicyVersion);
                }
            }
            catch { decision = null; }
            finally { current.Table.FinishUdpBinding(binding, decision); }
        }
        // Runs only after a successful read; failed reads return before this point.
        current.Table.FinishUdpStartupSnapshot();
    }

    // Seed exact transparent ownership from the full host TCP table.
    private void TryLoadInitialTcpSnapshot(Session current)
    {
        // Skipped without a process tree, or when the signed binding has no process policies; a
        // null binding still seeds.
        if (tree is null || binding?.HasProcessPolicies == false) return;
        lock (gate)
        {
            if (!ReferenceEquals(session, current) || current.Stopping || poisoned
                || current.Barrier.State != ReadinessState.Admitted
                || current.TcpSnapshotLoaded || current.TcpSnapshotReading) return;
            current.TcpSnapshotReading = true;
        }
        try
        {
            IReadOnlyList<WindowsTcpConnectionSnapshot.Owner>? owners;
            try { owners = ReadTcpOwners(); }
            catch { return; }
            if (owners is null) return;
            foreach (var owner in owners)
            {
                lock (gate) if (!ReferenceEquals(session, current) || current.Stopping) return;
                var verdict = ResolveActiveAttribution(current.Id, owner.ProcessId);
                if (verdict is null) return;
                // A live instance created after the socket means the PID now belongs to a newer
                // process, so the row is skipped.
                var live = tree.CurrentSnapshot.TryGetLiveInstance(
                    owner.ProcessId, out var entry);
                if (live && entry.CreateTimeUtc is { } laterCreated
                    && (ulong)laterCreated.ToFileTimeUtc() > owner.CreatedFileTime)
                    continue;
                // created is true only when the live instance is no newer than the socket.
                var created = live
                    && entry.CreateTimeUtc is { } instanceCreated
                    && (ulong)instanceCreated.ToFileTimeUtc() <= owner.CreatedFileTime;
                // The verdict is kept only when it names the same live instance. Otherwise the row
                // is Unavailable, carrying the instance key only when the creation times fit.
                verdict = created && verdict.Verdict != AttributionVerdict.Unavailable
                    && verdict.TargetKey.IsValid && verdict.TargetKey == entry.Key
                    ? verdict
                    : AttributionDecision.Unavailable(owner.ProcessId, verdict.PolicyVersion,
                        created ? entry.Key : default);
                // Rows created at or before generation start, or judged by the table to come
                // before capture, are also kept as existing direct connections.
                current.Table.RecordTcpSnapshot(owner.Tuple, owner.CreatedFileTime, verdict);
                if (owner.CreatedFileTime <= current.StartedFileTime
                    || current.Table.TcpSnapshotPredatesCapture(owner.CreatedFileTime))
                    current.Table.PreserveExistingTcpDirect(owner.Tuple, owner.CreatedFileTime);
            }
            lock (gate)
                if (ReferenceEquals(session, current) && !current.Stopping)
                    current.TcpSnapshotLoaded = true;
        }
        finally
        {
            // Cleared even after an early return, so the next call can read again.
            lock (gate) current.TcpSnapshotReading = false;
        }
    }

    /// <summary>
    /// The single TCP owner reader, used both for seeding and by the table's pending-observation
    /// callbacks.
    /// </summary>
    private IReadOnlyList<WindowsTcpConnectionSnapshot.Owner>? ReadTcpOwners() =>
        WindowsTcpConnectionSnapshot.ReadOwners();
    /// <summary>
    /// Stops whatever session is current at the time of the call.
    /// </summary>
    public Task<TrafficRouterCleanupResult> StopAsync(bool resetCounters = true) => Stop(session);

    /// <summary>
    /// Stopping a session that is not current counts as success. Under gate it marks the session
    /// stopping, seals the barrier, cancels the observers and closes both handles. If a handle
    /// close fails, the session is kept, still marked stopping. The observers are then drained; a
    /// drain failure poisons the router, and the table is closed only after a clean drain.
    /// </summary>
    private async Task<TrafficRouterCleanupResult> Stop(Session? expected)
    {
        await lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            Session current;
            lock (gate)
            {
                if (session is null || !ReferenceEquals(session, expected)) return TrafficRouterCleanupResult.Success();
                current = session; current.Stopping = true;
                current.Barrier.Seal("Authority generation was stopped.");
                current.Cancellation.Cancel();
                var flowClosed = Close(ref current.Flow, WinDivertLayer.Flow);
                var socketClosed = Close(ref current.Socket, WinDivertLayer.Socket);
                if (!flowClosed || !socketClosed)
                    return TrafficRouterCleanupResult.Failure("Authority handle close was not proven safe.");
            }
            bool safe = true;
            foreach (var task in current.Producers)
                try { await task.ConfigureAwait(false); } catch (OperationCanceledException) { } catch { safe = false; }
            if (safe) current.Table.Close();
            lock (gate)
            {
                if (!safe) { poisoned = true; return TrafficRouterCleanupResult.Failure("Authority producer drain failed."); }
                current.Wake = null;
                current.Cancellation.Dispose();
                session = null;
            }
            return TrafficRouterCleanupResult.Success();
        }
        finally { lifecycle.Release(); }
    }
    /// <summary>
    /// A zero or all-ones handle counts as already closed. If the native close fails, only error
    /// code 6 is treated as closed. On success the field is reset to zero, so a second call is a
    /// no-op.
    /// </summary>
    private bool Close(ref nint handle, WinDivertLayer layer)
    {
        if (handle == IntPtr.Zero || handle == new IntPtr(-1)) return true;
        if (!divert.Close(handle, out int error))
        {
            if (error != 6) return false;
        }
        handle = IntPtr.Zero;
        return true;
    }
    /// <summary>
    /// Blocks the calling thread until the current generation has stopped.
    /// </summary>
    public void Dispose() => StopAsync().GetAwaiter().GetResult();
}
