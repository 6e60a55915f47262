/*
 * Wraps one native BoringTun tunnel generation behind a single lock, _gate, under which every
 * native call, state change and translation lookup runs. Outbound, CommitCandidate and
 * TryCommitActivePacket prepare a captured packet through TunnelPacketPreparer and enforce the
 * inner path MTU, either with local ICMP feedback or with IPv4 fragmentation.
 * WritePreparedInnerLocked then hands the packet to native and copies the encrypted datagram out
 * of the shared _nativeDestination buffer. Inbound, ProcessInboundDatagram decrypts and tracks
 * handshake confirmation, and RestoreAuthenticatedInnerLocked completes a directed DNS exchange,
 * reassembles UDP fragments, or rewrites the destination back to the original local endpoint with
 * fresh checksums. Timer ticks, queued-output drains, directed DNS, session-stop and replication
 * control packets use the same native path. Unexpected native results move the host one way from
 * Healthy to Poisoned, and Close is terminal.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Buffers.Binary;
using System.Threading;
using DorroTia.Client.Service.DirectedDns;
using DorroTia.Client.Service.ProcessTree;
using DorroTia.Client.Service.Runtime;

namespace DorroTia.Client.Service.Traffic;

/// <summary>
/// Owns a BoringTun native handle for one data-plane generation: prepares
/// outbound packets, drives native tunnel operations, and restores inbound
/// packets through reverse translation.
/// </summary>
internal sealed class BoringTunHost
{
    /// <summary>
    /// Interval after the last authentication or the last probe at which ProcessTick forces a
    /// handshake instead of a plain tick, when probing is enabled.
    /// </summary>
    internal static readonly TimeSpan ProtocolProbeCadence = TimeSpan.FromSeconds(25);
    public static readonly TimeSpan FrozenTickCadence = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// Identity of the current service process, built from its process ID and UTC start time. Every
    /// directed DNS translation created by BeginDirectedDns is registered under it.
    /// </summary>
    private static readonly ProcessInstanceKey dnsProcess = ProcessInstanceKey.FromCreationTime(
        (uint)Environment.ProcessId,Process.GetCurrentProcess().StartTime.ToUniversalTime());
    /// <summary>
    /// One in-flight DNS query sent through the tunnel. The socket keeps a local UDP port reserved,
    /// Query is the copy with a randomized transaction ID, and Reply completes when
    /// ConsumeDirectedDns sees a matching answer. Continuations run asynchronously, so completing
    /// Reply under _gate never runs caller code inline. Dispose only closes the reservation socket.
    /// </summary>
    internal sealed class DirectedDnsExchange : IDisposable { internal readonly Socket Reservation; internal readonly uint Resolver; internal readonly byte[] Query; internal readonly TranslationEntry Mapping; internal readonly TaskCompletionSource<byte[]> Reply; public DirectedDnsExchange(Socket reservation,uint resolver,byte[] query,TranslationEntry mapping){Reservation=reservation;Resolver=resolver;Query=query;Mapping=mapping;Reply=new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);} internal ushort Port=>Mapping.ReverseTuple.TranslatedClientPort; public void Dispose()=>Reservation.Dispose(); }
    /// <summary>
    /// Healthy can move to Poisoned once, since PoisonLocked ignores any later reason, and either
    /// state can move to Closed. Nothing returns to Healthy.
    /// </summary>
    private enum HostState { Healthy, Poisoned, Closed }

    /// <summary>
    /// Guards every native tunnel call, the shared output buffer, the state fields and the directed
    /// DNS table. ReplicationNativeFacts is given this same object.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Single output buffer for every native call, so each result is valid only until the next call
    /// and datagrams are copied out under the lock. 65600 is also the size bound checked on native
    /// results and on inbound datagrams.
    /// </summary>
    private readonly byte[] _nativeDestination = new byte[65600];
    private readonly long _dataPlaneGeneration;
    /// <summary>
    /// Native tunnel generation captured at construction and passed with every native call.
    /// </summary>
    private readonly long _boringTunGeneration;
    private readonly uint _exitAddressNbo;
    private readonly ushort _exitPort;
    private readonly TunnelPacketPreparer _preparer;
    private readonly BoringTunTunnel _tunnel;
    private readonly Action<string>? _onPoisoned;
    private ReplicationSession? _replication;
    private bool _replicationLabels;
    private HostState _state = HostState.Healthy;
    /// <summary>
    /// Set by CloseOutboundAdmission and independent of _state, so a Healthy host can already
    /// refuse new outbound packets.
    /// </summary>
    private bool _outboundAdmissionClosed;
    private string? _poisonReason;
    /// <summary>
    /// Set when native produced a network datagram from inbound or directed DNS traffic.
    /// DrainQueuedOutbound keeps reading native with empty input until native answers Done.
    /// </summary>
    private bool _nativeDrainPending;
    /// <summary>
    /// Stopwatch stamps, 0 meaning never. TickContext uses them to describe the tunnel when a tick
    /// poisons the host.
    /// </summary>
    private long _lastHandshakeStamp;
    private long _lastNativeOutputStamp;
    private long _lastNativeInputStamp;
    private readonly bool _connectionProbeEnabled;
    private readonly TimeProvider _connectionClock;
    /// <summary>
    /// Clock timestamp of the first probe still without an authenticated reply, or -1. It is
    /// accessed with Interlocked because UnansweredProbeAge reads it without the lock.
    /// </summary>
    private long _unansweredProbeTimestamp = -1;
    private readonly Ipv4UdpReassembler _returnFragments;
    private bool _returnFragmentAdmissionClosed;
    /// <summary>
    /// Start of the latest forced handshake. While it is set, it, not _authenticatedAt, times the
    /// next probe.
    /// </summary>
    private long? _probeStarted;
    private long? _authenticatedAt;
    /// <summary>
    /// 0 or 1, accessed with Volatile so EntryConnectionConfirmed can be read without the lock. It
    /// is set once an inbound handshake response or transport message is accepted.
    /// </summary>
    private int _entryConnectionConfirmed;
    internal const int MaxOuterPoisonReasonLength = 256;
    /// <summary>
    /// Turns on transport-declaration reading in ProcessInboundDatagram without attaching a
    /// session.
    /// </summary>
    internal void EnableReplicationLabels()=>_replicationLabels=true;
    /// <summary>
    /// Attaches a replication session once, and only to a Healthy host with outbound admission open
    /// and the same data-plane generation. Attaching also enables labels.
    /// </summary>
    internal void AttachReplication(ReplicationSession replication)
    {
        ArgumentNullException.ThrowIfNull(replication);
        lock(_gate)
        {
            if(_state!=HostState.Healthy||_outboundAdmissionClosed||_replication!=null)
                throw new InvalidOperationException("Replication owner is closed or already configured.");
            if(replication.Scope.Generation!=_dataPlaneGeneration)
                throw new ArgumentException("Replication generation mismatch.",nameof(replication));
            _replication=replication;_replicationLabels=true;
        }
    }
    internal bool EntryConnectionConfirmed=>Volatile.Read(ref _entryConnectionConfirmed)!=0;
    /// <summary>
    /// Null until a forced handshake goes unanswered. After that it is the time since the first
    /// unanswered probe, until a confirmed handshake resets the stamp to -1.
    /// </summary>
    internal TimeSpan? UnansweredProbeAge{get{var stamp=Interlocked.Read(ref _unansweredProbeTimestamp);return stamp<0?null:_connectionClock.GetElapsedTime(stamp);}}

    internal GameExitObservation? GameExitObservation { get; set; }

    public long DataPlaneGeneration => _dataPlaneGeneration;
    public long ExpectedBoringTunGeneration => _boringTunGeneration;
    public uint ExitAddressNbo => _exitAddressNbo;
    public ushort ExitPort => _exitPort;
    internal PathMtuController PathMtu=>_preparer.PathMtu;

    public bool IsHealthy { get { lock (_gate) return _state == HostState.Healthy; } }
    /// <summary>
    /// Non-blocking variant that returns false when the lock is busy, so false means either
    /// unhealthy or unknown.
    /// </summary>
    internal bool TryReadHealthy()
    {
        if(!Monitor.TryEnter(_gate))return false;
        try{return _state==HostState.Healthy;}finally{Monitor.Exit(_gate);}
    }
    public bool IsPoisoned { get { lock (_gate) return _state == HostState.Poisoned; } }
    public bool IsClosed { get { lock (_gate) return _state == HostState.Closed; } }
    public string? PoisonReason { get { lock (_gate) return _poisonReason; } }
    /// <summary>
    /// Set by the first outbound write whose remote port is not 53, so port-53 traffic never sets
    /// it.
    /// </summary>
    public bool ProcessPacketCommitted=>Volatile.Read(ref processPacketCommitted)!=0;
    /// <summary>
    /// Runs the caller's direct-send commit under _gate, and only for UDP flows with no active
    /// translation while outbound admission is open. This means the choice cannot interleave with a
    /// tunnel commit. Otherwise it returns false without calling commit.
    /// </summary>
    internal bool TryCommitUdpDirectFallback(ConnectionIdentity identity,Func<bool>commit)
    {
        lock(_gate)
        {
            if(_outboundAdmissionClosed||(identity.Protocol!=TransportProtocol.Udp)||
               _preparer.TryLookupActiveMapping(identity.ToOriginalTuple(),out _))return false;
            return commit();
        }
    }

    /// <summary>
    /// Overload without a poison observer, using the system clock and no connection probe.
    /// </summary>
    public BoringTunHost(
        long dataPlaneGeneration,
        TunnelPacketPreparer preparer,
        BoringTunTunnel tunnel,
        uint exitAddressNbo,
        ushort exitPort)
        : this(dataPlaneGeneration,preparer,tunnel,exitAddressNbo,exitPort,onPoisoned:null)
    {
    }

    public BoringTunHost(
        long dataPlaneGeneration,
        TunnelPacketPreparer preparer,
        BoringTunTunnel tunnel,
        uint exitAddressNbo,
        ushort exitPort,
        Action<string>? onPoisoned)
        : this(dataPlaneGeneration,preparer,tunnel,exitAddressNbo,exitPort,onPoisoned,false,TimeProvider.System)
    {
    }

    /// <summary>
    /// Validates arguments in this order: preparer, tunnel, nonzero exit address and port, matching
    /// preparer generation, open tunnel admission. It then captures the tunnel's generation. The
    /// fragment reassembler shares the connection clock.
    /// </summary>
    internal BoringTunHost(
        long dataPlaneGeneration,
        TunnelPacketPreparer preparer,
        BoringTunTunnel tunnel,
        uint exitAddressNbo,
        ushort exitPort,
        Action<string>? onPoisoned=null,
        bool connectionProbeEnabled=false,
        TimeProvider? connectionClock=null)
    {
        _dataPlaneGeneration = dataPlaneGeneration;
        _preparer = preparer ?? throw new ArgumentNullException(nameof(preparer));
        _tunnel = tunnel ?? throw new ArgumentNullException(nameof(tunnel));
        _onPoisoned=onPoisoned;
        _connectionProbeEnabled=connectionProbeEnabled;
        _connectionClock=connectionClock??TimeProvider.System;
        _returnFragments=new Ipv4UdpReassembler(_connectionClock);

        if (exitAddressNbo == 0)
            throw new ArgumentException("Exit address must be non-zero.", nameof(exitAddressNbo));
        if (exitPort == 0)
            throw new ArgumentException("Exit port must be non-zero.", nameof(exitPort));

        _exitAddressNbo = exitAddressNbo;
        _exitPort = exitPort;

        if (preparer.DataPlaneGeneration != dataPlaneGeneration)
            throw new ArgumentException("Preparer generation must equal the supplied generation");

        if (!tunnel.IsAdmissionOpen)
            throw new ArgumentException("Tunnel admission must be open", nameof(tunnel));

        _boringTunGeneration = tunnel.Generation;
    }

    /// <summary>
    /// Flag behind ProcessPacketCommitted, kept as an int so it can be read and written with
    /// Volatile.
    /// </summary>
    private int processPacketCommitted;
    /// <summary>
    /// Incremented under _gate for each BeginDirectedDns and passed to the translation table with
    /// the new mapping.
    /// </summary>
    private ulong directedDnsEpoch;
    private ReplicationNativeFacts? _replicationNative;
    /// <summary>
    /// Pending directed DNS exchanges keyed by resolver address and translated client port. Replies
    /// are matched on the inner source address and destination port.
    /// </summary>
    private readonly Dictionary<(uint, ushort), DirectedDnsExchange> directedDns = new();

    /// <summary>
    /// Prepare a candidate, validate the resulting packet, and commit it to
    /// native BoringTun while holding the same lock CloseAsync uses.
    /// </summary>
    public CommitResult CommitCandidate(AdmissionResult candidate)
    {
        // A null candidate becomes an empty packet, and on a terminal host DirectBeforeCommit
        // returns that empty packet.
        var originalPacket = candidate?.RetainedPacket ?? Array.Empty<byte>();

        lock (_gate)
        {
            // Checked before the state, so a stopping generation reports GenerationStopping even
            // when it is also poisoned or closed.
            if (_outboundAdmissionClosed)
                return CommitResult.TunnelFinalPathUnavailable(candidate?.CandidateIdentity,null,"GenerationStopping");

            // In a terminal native/inbound state, no new packet may enter native.
            // If the failed capture still names an exact mapping, rendezvous on the
            // final path; otherwise preserve native self-consistency.
            if (_state == HostState.Closed || _state == HostState.Poisoned)
            {
                // A poisoned host reports its first poison reason, or HostPoisoned if none was
                // stored.
                var reason=_state!=HostState.Closed?(_poisonReason??"HostPoisoned"):"HostClosed";
                if(candidate!=null&&_preparer.TryLookupActiveMapping(candidate.Tuple,out var terminalEntry))
                    return CommitResult.TunnelFinalPathUnavailable(terminalEntry.Identity,terminalEntry,reason);
                // Without an exact mapping, the original packet goes direct unchanged, carrying
                // the terminal reason.
                return CommitResult.DirectBeforeCommit(originalPacket,reason);
            }

            // --- Preparation (under the same lock, still pre-native) ---
            PreparedPacketResult prepared = _preparer.PreparePacket(candidate);

            // Preparer outcomes are checked in this order, and only a packet passing all three
            // carries an identity into native.
            if (prepared.IsSelectedPacketDrop)
                return CommitResult.TunnelFinalPathUnavailable(prepared.Identity,null,prepared.Reason);

            if (prepared.IsInvalidCandidate)
                return CommitResult.InvalidCandidate(prepared.Reason);

            if (prepared.IsDirectBeforeCommit)
                return CommitResult.DirectBeforeCommit(prepared.Packet,prepared.Reason);

            var identity = prepared.Identity!.Value;
            return CommitPreparedTunnelPacketLocked(identity, prepared.TranslationEntry, prepared.Packet, originalPacket);
        }
    }

    /// <summary>
    /// Validate path MTU, observe original/final tuple identity, and hand off
    /// to the translated-tuple BoringTun write path. Caller must hold _gate.
    /// </summary>
    private CommitResult CommitPreparedTunnelPacketLocked(
        ConnectionIdentity identity,
        TranslationEntry? entry,
        byte[] rewrittenPacket,
        ReadOnlySpan<byte> originalPacket)
    {
        // Observation uses the original, untranslated packet before any MTU decision, so flows
        // answered with feedback or fragments are observed too.
        GameExitObservation?.Observe(identity,originalPacket,outbound:true);
        // Path MTU enforcement. Read under _gate; never block while held.
        var mtu = PathMtu?.Snapshot;
        // Without a PathMtu controller, the frozen inner MTU constant applies.
        int innerMtu = mtu?.InnerMtu ?? PathMtuController.FrozenInnerMtu;
        // Both conditions must hold: the translated packet exceeds the inner MTU, and the original
        // packet has Don't Fragment set (bit 0x4000 of the flags word at bytes 6-7). The sender
        // then receives a locally built ICMP fragmentation-needed reply instead of a tunnel write.
        if (rewrittenPacket.Length > innerMtu &&
            (BinaryPrimitives.ReadUInt16BigEndian(originalPacket.Slice(6, 2)) & 0x4000) != 0)
        {
            try
            {
                return CommitResult.TunnelFinalLocalFeedback(identity, entry,
                    Ipv4Fragmentation.FragmentationNeeded(originalPacket, innerMtu, _exitAddressNbo));
            }
            catch (ArgumentException)
            {
                // Feedback construction rejected the original packet, so the flow is reported
                // unavailable and nothing is written.
                return CommitResult.TunnelFinalPathUnavailable(identity, entry, "InvalidIpv4FeedbackPacket");
            }
        }

        // With Don't Fragment clear, the translated packet is split to the inner MTU under a fresh
        // shared identification. A single piece replaces the packet and is written at once.
        // Several pieces become a batch that the caller feeds back one index at a time through
        // CommitIpv4Fragment.
        if ((BinaryPrimitives.ReadUInt16BigEndian(rewrittenPacket.AsSpan(6, 2)) & 0x4000) == 0)
        {
            try
            {
                var fragments=Ipv4Fragmentation.Split(rewrittenPacket,innerMtu,
                    Ipv4Identification.Shared.Next());
                if(fragments.Count>1)
                    return CommitResult.TunnelFinalIpv4Fragments(this,identity,entry,fragments);
                rewrittenPacket=fragments[0];
            }
            catch(ArgumentException)
            {
                return CommitResult.TunnelFinalPathUnavailable(
                    identity,entry,"InvalidIpv4FragmentPacket");
            }
        }

        return WritePreparedInnerLocked(identity,entry,rewrittenPacket);
    }

    /// <summary>
    /// Writes one fragment of a batch produced by this host. State is rechecked per fragment, so if
    /// the host stops or poisons mid-batch, the remaining fragments come back unavailable instead
    /// of reaching native.
    /// </summary>
    internal CommitResult CommitIpv4Fragment(CommitResult batch,int index)
    {
        lock(_gate)
        {
            if(!ReferenceEquals(batch.FragmentOwner,this)||
               batch.Disposition!=CommitDisposition.TunnelFinalIpv4Fragments)
                throw new ArgumentException("Fragment batch belongs to another host.",nameof(batch));
            if(_outboundAdmissionClosed||_state!=HostState.Healthy)
                return CommitResult.TunnelFinalPathUnavailable(batch.Identity,batch.TranslationEntry,
                    _outboundAdmissionClosed?"GenerationStopping":_state==HostState.Closed?"HostClosed":_poisonReason);
            return WritePreparedInnerLocked(
                batch.Identity!.Value,batch.TranslationEntry,batch.Ipv4Fragments[index]);
        }
    }

    /// <summary>
    /// Write inner IPv4 under the host lock and map native results to typed
    /// transport actions: outer send, final no-output, or one-way poison.
    /// </summary>
    private CommitResult WritePreparedInnerLocked(
        ConnectionIdentity identity,
        TranslationEntry? entry,
        byte[] rewrittenPacket)
    {
        try
        {
            var innerSpan = rewrittenPacket.AsSpan();
            // Set before the native call, so a write that then fails still counts.
            if(identity.RemotePort!=53)Volatile.Write(ref processPacketCommitted,1);
            // Native encrypts into _nativeDestination. With replication facts, a Write Error
            // throws inside the helper and the catch below turns it into poison.
            BoringTunResult result=InvokeReplicationNativeLocked(BoringTunAccessOperation.Write,innerSpan,out var nativeFacts);

            switch (result.Operation)
            {
                case BoringTunResultType.WriteToNetwork:
                    // A size of zero or larger than the buffer cannot be copied from
                    // _nativeDestination, so it poisons the host.
                    if(result.Size==0||result.Size>(nuint)65600)
                    {
                        PoisonLocked("InvalidWriteToNetworkSize");
                        return CommitResult.TunnelFinalPoisoned(_poisonReason);
                    }
                    var outerDatagramLength=(int)result.Size;
                    var outerDatagram=MaterializeNetworkDatagram(outerDatagramLength);
                    MarkNetworkOutput(outerDatagram);
                    var commit=CommitResult.TunnelFinalNetworkDatagram(identity,entry,outerDatagram);
                    // With replication facts present, the outbound observation's identity travels
                    // with the commit.
                    if(_replicationNative!=null)commit.ReplicationNativeIdentity=_replicationNative.Outbound(nativeFacts);
                    return commit;

                case BoringTunResultType.Done:
                    return CommitResult.TunnelFinalNoOutput(identity,entry);

                // Any other native operation poisons the host, including Error when no replication
                // facts exist.
                default:
                    PoisonLocked($"UnexpectedNativeOperation: {result.Operation}");
                    return CommitResult.TunnelFinalPoisoned(_poisonReason);
            }
        }
        catch (Exception ex)
        {
            // Every exception poisons here; unlike the inbound path, no native error is treated as
            // a droppable packet.
            PoisonLocked("NativeException: " + ex.GetType().Name);
            return CommitResult.TunnelFinalPoisoned(_poisonReason);
        }
    }

    internal bool TryLookupActiveMapping(OriginalPacketTuple tuple,out TranslationEntry? entry)=>_preparer.TryLookupActiveMapping(tuple,out entry);

    internal bool HasActiveEndpointPair(TransportProtocol protocol,uint localAddressNbo,uint remoteAddressNbo)
        =>_preparer.HasActiveEndpointPair(protocol,localAddressNbo,remoteAddressNbo);

    /// <summary>
    /// Prepare and write a packet known by a later kernel capture to carry an
    /// exact active mapping. Native life/admission/generation are respected, but
    /// candidate forwardability is deliberately bypassed here because an earlier
    /// rule-filtered PID slice may be the only owner for a current process.
    /// Returns false only when the observed tuple has no exact candidate.
    /// </summary>
    public bool TryCommitActivePacket(
        ReadOnlySpan<byte> packet,
        out CommitResult? result,
        ConnectionIdentity? expectedIdentity=null)
    {
        // Returns false only in the two cases below. Every other outcome, including terminal host
        // states and preparation exceptions, returns true with a result.
        lock(_gate)
        {
            if(!TunnelPacketPreparer.TryProbeActiveOriginalTuple(packet,out var tuple,out _))
            {
                result=null;return false;
            }
            if(!_preparer.TryLookupActiveMapping(tuple,out var mappedEntry) || mappedEntry==null)
            {
                result=null;return false;
            }
            // When the caller expected a specific flow and the live mapping now belongs to another
            // identity, the result names the expected identity with no entry.
            if(expectedIdentity is ConnectionIdentity exact&&mappedEntry.Identity!=exact)
            {
                result=CommitResult.TunnelFinalPathUnavailable(exact,null,"CapturedOwnerRetired");
                return true;
            }
            // Unlike CommitCandidate, closed admission here still reports the current mapping, so
            // the caller can settle the flow on the final path.
            if(_outboundAdmissionClosed||_state==HostState.Closed||_state==HostState.Poisoned)
            {
                var terminalReason=_outboundAdmissionClosed?"GenerationStopping":
                    (_state!=HostState.Closed?(_poisonReason??"HostPoisoned"):"HostClosed");
                result=CommitResult.TunnelFinalPathUnavailable(mappedEntry.Identity,mappedEntry,terminalReason);
                return true;
            }
            try
            {
                // Preparation exceptions are caught and poison the host, whereas in
                // CommitCandidate they propagate to the caller.
                var prepared=_preparer.PrepareActivePacket(packet);
                switch(prepared.Disposition)
                {
                    case ActivePreparationDisposition.ActivePacketDrop:
                        result=CommitResult.TunnelFinalPathUnavailable(
                            prepared.Identity??mappedEntry.Identity,prepared.TranslationEntry??mappedEntry,prepared.Reason);
                        return true;
                    case ActivePreparationDisposition.PreparedActivePacket:
                        result=CommitPreparedTunnelPacketLocked(
                            prepared.Identity!.Value,prepared.TranslationEntry,prepared.Packet,packet);
                        return true;
                    default:
                        result=CommitResult.TunnelFinalPathUnavailable(mappedEntry.Identity,mappedEntry,
                            prepared.Reason??"NotActiveMappingUnexpected");
                        return true;
                }
            }
            catch(Exception ex)
            {
                PoisonLocked("ActivePrepareException: "+ex.GetType().Name);
                result=CommitResult.TunnelFinalPoisoned(_poisonReason);
                return true;
            }
        }
    }

    /// <summary>
    /// Endpoint and outer length checks happen outside _gate.
    /// </summary>
    public InboundResult ProcessInboundDatagram(uint sourceAddressNbo, ushort sourcePort,
        ReadOnlySpan<byte> wireguardDatagram)
    {
        // Only the configured exit address and port are accepted, before any lock or native work.
        if (sourceAddressNbo != _exitAddressNbo || sourcePort != _exitPort)
            return InboundResult.Drop(InboundDisposition.DropWrongEndpoint, "WrongEndpoint");
        byte? declaredTransport=null;
        // Read before the length check and before decryption. A non-null value also asks native to
        // normalize the declaration.
        if(_replicationLabels)declaredTransport=ReplicationSession.TransportDeclaration(wireguardDatagram);
        if (wireguardDatagram.IsEmpty || wireguardDatagram.Length > 65600)
            return InboundResult.Drop(InboundDisposition.DropInvalidOuterDatagram, "InvalidOuterDatagramLength");

        lock (_gate)
        {
            // Terminal hosts drop inbound traffic without touching native.
            if (_state == HostState.Closed || _state == HostState.Poisoned)
            {
                var hostUnavailable=_state!=HostState.Closed?(_poisonReason??"HostPoisoned"):"HostClosed";
                return InboundResult.Drop(InboundDisposition.DropHostUnavailable, hostUnavailable);
            }

            try
            {
                BoringTunResult result=InvokeReplicationNativeLocked(BoringTunAccessOperation.Read,wireguardDatagram,
                    out var nativeFacts,declaredTransport.HasValue);
                // Replication observes the decrypted plaintext, which is still in
                // _nativeDestination, before any result-specific handling.
                if(nativeFacts.Authenticated)ObserveReplicationInboundLocked(nativeFacts,declaredTransport);
                // A native protocol error becomes an unauthenticated-or-malformed drop through the
                // catch below, not poison.
                if(result.Operation==BoringTunResultType.Error)throw new BoringTunProtocolErrorException((ulong)result.Size,"Read",_boringTunGeneration);
                _lastNativeInputStamp=Stopwatch.GetTimestamp();
                MarkHandshake(wireguardDatagram);
                // Two cases confirm the entry connection. One is a 92-byte WireGuard handshake
                // response (type 2) that made native emit a datagram. The other is a transport
                // message (type 4, at least 32 bytes) that native accepted. For example, an
                // 80-byte type-4 datagram that decrypts to IPv4 confirms, while a type-1
                // initiation never does.
                bool handshake=wireguardDatagram.Length==92&&wireguardDatagram[0]==2&&result.Operation==BoringTunResultType.WriteToNetwork;
                if(!handshake)handshake=wireguardDatagram.Length>=32&&wireguardDatagram[0]==4&&result.Operation is BoringTunResultType.Done or BoringTunResultType.WriteToTunnelIpv4 or BoringTunResultType.WriteToTunnelIpv6;
                if(handshake)
                {
                    // Confirmation ends any probe cycle: the next forced handshake is timed from
                    // now, and UnansweredProbeAge returns to null.
                    _authenticatedAt=_connectionClock.GetTimestamp();_probeStarted=null;Interlocked.Exchange(ref _unansweredProbeTimestamp,-1);
                    Volatile.Write(ref _entryConnectionConfirmed,1);
                }

                switch (result.Operation)
                {
                    case BoringTunResultType.Done:
                        return InboundResult.InboundNoOutput();

                    // Native answers the inbound datagram with one of its own for the exit. More
                    // may be queued behind it, so the drain flag is raised.
                    case BoringTunResultType.WriteToNetwork:
                        if(result.Size==0||result.Size>(nuint)65600)
                        { PoisonLocked("InvalidWriteToNetworkSize"); return InboundResult.Poisoned(_poisonReason); }
                        var responseLength=(int)result.Size;
                        var response=MaterializeNetworkDatagram(responseLength);
                        MarkNetworkOutput(response);
                        _nativeDrainPending=true;
                        return InboundResult.InboundNetworkDatagram(response);

                    case BoringTunResultType.WriteToTunnelIpv6:
                        // IPv6 inner packets are dropped without poisoning.
                        return InboundResult.Drop(InboundDisposition.DropIpv6, "IPv6Unsupported");

                    case BoringTunResultType.WriteToTunnelIpv4:
                    {
                        // The decrypted packet is still a view into the shared buffer, and every
                        // restoring path copies it before returning.
                        var nativeInner=_nativeDestination.AsSpan(0,(int)result.Size);
                        // Replication control packets are consumed here and never restored to the
                        // local stack.
                        if(_replication?.TryConsumeControl(nativeInner)==true)
                            return InboundResult.InboundNoOutput();
                        return RestoreAuthenticatedInnerLocked(nativeInner);
                    }

                    default:
                        PoisonLocked($"UnexpectedNativeOperation: {result.Operation}");
                        return InboundResult.Poisoned(_poisonReason);
                }
            }
            catch (BoringTunProtocolErrorException ex)
            {
                return InboundResult.Drop(InboundDisposition.DropUnauthenticatedOrMalformed, ex.Message);
            }
            catch (Exception ex)
            {
                PoisonLocked("NativeReadException: " + ex.GetType().Name);
                return InboundResult.Poisoned(_poisonReason);
            }
        }
    }

    /// <summary>
    /// Validates the decrypted IPv4 header and transport lengths, then reverses the translation by
    /// looking up the source and destination tuple. It writes back the original local address and
    /// port, clamps a returning SYN's MSS, and returns a new array with recomputed checksums.
    /// Directed DNS replies and related ICMP errors take their own paths.
    /// </summary>
    private InboundResult RestoreAuthenticatedInnerLocked(ReadOnlySpan<byte> inner)
    {
        // Replies to pending directed DNS exchanges are claimed before any other check and never
        // reach the local stack.
        if (ConsumeDirectedDns(inner)) return InboundResult.InboundNoOutput();
        int length=inner.Length;

        if (length < 20)
            return InboundResult.Drop(InboundDisposition.DropInvalidInnerPacket, "IPv4TooShort");
        byte versionIhl=inner[0];
        int version=versionIhl>>4;
        int ihl=(versionIhl&0xF)*4;
        // IHL counts 32-bit words; for example, a first byte of 0x45 gives version 4 and a 20-byte
        // header.
        if (version != 4 || ihl < 20 || ihl>length)
            return InboundResult.Drop(InboundDisposition.DropInvalidInnerPacket, "InvalidVersionOrIhl");
        int totalLength=BinaryPrimitives.ReadUInt16BigEndian(inner.Slice(2, 2));
        // The IP total length must equal the decrypted length exactly, so trailing bytes cause a
        // drop.
        if(totalLength<ihl||totalLength!=length)
            return InboundResult.Drop(InboundDisposition.DropInvalidInnerPacket, "TotalLengthMismatch");
        // The downlink limit applies to each received packet or fragment, before reassembly.
        int returnLimit=_preparer.PathMtu?.Snapshot.DownlinkInnerMtu??PathMtuController.FrozenInnerMtu;
        if(totalLength>returnLimit)
            return InboundResult.Drop(InboundDisposition.DropInvalidInnerPacket,
                $"InnerIpv4ExceedsMtu: {totalLength} > {_preparer.PathMtu?.Snapshot.DownlinkInnerMtu??PathMtuController.FrozenInnerMtu}");

        // 0x3FFF covers More Fragments and the fragment offset, so this matches every fragment,
        // including the first. Only UDP fragments are reassembled.
        if((BinaryPrimitives.ReadUInt16BigEndian(inner.Slice(6,2))&0x3FFF)!=0)
        {
            if(inner[9]!=17)
                return InboundResult.Drop(InboundDisposition.DropInvalidInnerPacket,"FragmentedPacket");
            // After return fragment admission closes, fragments are dropped; partial state was
            // already cleared when it closed.
            if(_returnFragmentAdmissionClosed)
                return InboundResult.Drop(InboundDisposition.DropHostUnavailable,"GenerationStopping");
            var fragment=_returnFragments.Accept(inner,out var repaired,out var fragmentReason);
            if(fragment==Ipv4ReassemblyDisposition.Pending)
                return InboundResult.InboundNoOutput();
            if(fragment==Ipv4ReassemblyDisposition.Invalid)
                return InboundResult.Drop(InboundDisposition.DropInvalidInnerPacket,fragmentReason);
            // Reassembly yields a complete datagram, so the header length and total length are
            // reread from it.
            inner=repaired;
            ihl=(inner[0]&0x0F)*4;
            totalLength=inner.Length;
        }

        var protocol=inner[9];
        // ICMP (protocol 1) of type 3, 11 or 12 carries a quoted client packet. It is restored
        // through that quote rather than through a port tuple.
        bool relatedError=protocol==1&&totalLength>ihl&&
            inner[ihl] is 3 or 11 or 12;
        if(relatedError)return RestoreRelatedIcmpLocked(inner,ihl);
        TransportProtocol transport;
        switch (protocol)
        {
            case 6:
                transport=TransportProtocol.Tcp;
                if(totalLength<ihl+20)
                    return InboundResult.Drop(InboundDisposition.DropInvalidInnerPacket,"TcpSegmentTooShort");
                { int tcpHeader=(inner[ihl+12]>>4)*4;
                  if(tcpHeader<20||ihl+tcpHeader>totalLength)
                      return InboundResult.Drop(InboundDisposition.DropInvalidInnerPacket,"InvalidTcpDataOffset"); }
                break;
            case 17:
                transport=TransportProtocol.Udp;
                if(totalLength<ihl+8)
                    return InboundResult.Drop(InboundDisposition.DropInvalidInnerPacket, "UdpSegmentTooShort");
                { var udpLength=BinaryPrimitives.ReadUInt16BigEndian(inner.Slice(ihl+4,2));
                  // The UDP length field must exactly equal the IP payload length.
                  if(udpLength<8||ihl+udpLength!=totalLength)
                      return InboundResult.Drop(InboundDisposition.DropInvalidInnerPacket,"InvalidUdpLength"); }
                break;
            default:
                return InboundResult.Drop(InboundDisposition.DropUnsupportedInnerProtocol,
                    $"UnsupportedProtocol: {protocol}");
        }

        // Inbound packets run from remote to client, so the IP source and transport source port
        // are the remote side. The destination is the translated client endpoint.
        uint remoteAddress=BinaryPrimitives.ReadUInt32BigEndian(inner.Slice(12,4));
        ushort remotePort=BinaryPrimitives.ReadUInt16BigEndian(inner.Slice(ihl,2));
        uint translatedClientAddress=BinaryPrimitives.ReadUInt32BigEndian(inner.Slice(16,4));
        ushort translatedClientPort=BinaryPrimitives.ReadUInt16BigEndian(inner.Slice(ihl+2,2));

        var reverseTuple=new ReverseWireTuple(
            transport,
            translatedClientAddress,
            translatedClientPort,
            remoteAddress,
            remotePort,
            _dataPlaneGeneration);

        // Only packets whose tuple maps back to a translation in this generation are restored.
        if (!_preparer.TryLookupReverseMapping(reverseTuple, out var entry) || entry == null)
            return InboundResult.Drop(InboundDisposition.DropNoMapping, "NoReverseMapping");
        // Copies out of the native buffer before any rewrite.
        var restored=MaterializeRestoredPacket(totalLength,inner);
        BinaryPrimitives.WriteUInt32BigEndian(restored.AsSpan(16,4),entry.Identity.OriginalLocalAddressNbo);
        BinaryPrimitives.WriteUInt16BigEndian(restored.AsSpan(ihl+2,2),entry.Identity.OriginalLocalPort);
        // When the SYN bit (0x02 in byte ihl+13) is set, the MSS option is lowered to a ceiling
        // derived from the path MTU snapshot. 1400 is the SYN MSS used when there is no snapshot.
        if(transport==TransportProtocol.Tcp&&(restored[ihl+13]&0x02)!=0)
        {
            var mtu=_preparer.PathMtu?.Snapshot;
            int headerLength=(restored[ihl+12]>>4)*4;
            int optionEnd=ihl+headerLength;
            ushort ceiling=TunnelPacketPreparer.GetTcpSynMssCeiling(ihl,headerLength,mtu?.TcpSynMss??1400,mtu?.InnerMtu);
            int optionOffset=ihl+20;
            // The option walk works as follows: kind 0 ends the list and kind 1 is a one-byte pad.
            // Other kinds carry a length byte that must be at least 2 and stay inside the header,
            // and MSS (kind 2) must be exactly 4 bytes. For example, with a ceiling of 1360, an
            // MSS of 1460 becomes 1360, while 1200 stays.
            while(optionOffset<optionEnd)
            {
                byte optionKind=restored[optionOffset];
                if(optionKind==0)break;
                if(optionKind==1){optionOffset++;continue;}
                if(optionOffset+1>=optionEnd)
                    return InboundResult.Drop(InboundDisposition.DropInvalidInnerPacket,"MalformedTcpOptionTruncated");
                int optionLength=restored[optionOffset+1];
                if(optionLength<2||optionOffset+optionLength>optionEnd||
                   (optionKind==2&&optionLength!=4))
                    return InboundResult.Drop(InboundDisposition.DropInvalidInnerPacket,"MalformedTcpOptionLength");
                if(optionKind==2&&BinaryPrimitives.ReadUInt16BigEndian(restored.AsSpan(optionOffset+2,2))>ceiling)
                    BinaryPrimitives.WriteUInt16BigEndian(restored.AsSpan(optionOffset+2,2),ceiling);
                optionOffset+=optionLength;
            }
        }
        // The IPv4 header checksum is zeroed and recomputed because the destination address
        // changed.
        restored[10]=0;
        restored[11]=0;
        var ipCs=TunnelPacketPreparer.ComputeIpChecksum(restored.AsSpan(0,ihl));
        BinaryPrimitives.WriteUInt16BigEndian(restored.AsSpan(10,2),ipCs);

        if (transport == TransportProtocol.Tcp)
        {
            // The TCP checksum is recomputed over the pseudo-header with the restored destination
            // address. It covers the rewritten port and any clamped MSS.
            restored[ihl+16]=0;restored[ihl+17]=0;
            var tcpCs=TunnelPacketPreparer.ComputeTransportChecksum(
                remoteAddress,entry.Identity.OriginalLocalAddressNbo,6,restored.AsSpan(ihl,totalLength-ihl));
            BinaryPrimitives.WriteUInt16BigEndian(restored.AsSpan(ihl+16,2),tcpCs);
        }
        else if(BinaryPrimitives.ReadUInt16BigEndian(inner.Slice(ihl+6,2))!=0)
        {
            restored[ihl+6]=0;restored[ihl+7]=0;
            var udpCs=TunnelPacketPreparer.ComputeTransportChecksum(
                remoteAddress,entry.Identity.OriginalLocalAddressNbo,17,restored.AsSpan(ihl,totalLength-ihl));
            if(udpCs==0)udpCs=0xFFFF;
            BinaryPrimitives.WriteUInt16BigEndian(restored.AsSpan(ihl+6,2),udpCs);
        }

        // The mapping is observed as active only after the packet is fully rebuilt, and if it
        // vanished meanwhile the packet is dropped.
        if(!_preparer.ObserveActiveMapping(entry.Identity))
            return InboundResult.Drop(InboundDisposition.DropNoMapping,"MappingDisappearedBeforeObserve");
        GameExitObservation?.Observe(entry.Identity,restored,outbound:false);
        return InboundResult.InboundRestoredIpv4(entry.Identity,entry,restored);
    }

    /// <summary>
    /// Restores an ICMP error about a translated flow. The quoted datagram's source must map back
    /// to an active translation, and the outer destination must equal that source. Both the quote's
    /// source and the outer destination are then rewritten to the original local endpoint.
    /// </summary>
    private InboundResult RestoreRelatedIcmpLocked(ReadOnlySpan<byte> inner,int ihl)
    {
        // The body needs at least 36 bytes: an 8-byte ICMP header, a 20-byte IPv4 header and 8
        // transport bytes of the quote. A checksum of zero over the whole body means it is intact.
        var body=inner.Slice(ihl);
        // ICMPv4 destination unreachable, time exceeded, or parameter problem.
        // Its trusted outer checksum covers the whole message; the embedded
        // client datagram is translated with the same reverse-tuple guarantee.
        if(body.Length<36||body[0] is not (3 or 11 or 12)||
           TunnelPacketPreparer.ComputeIpChecksum(body)!=0)
            return InboundResult.Drop(InboundDisposition.DropInvalidInnerPacket,"InvalidRelatedIcmp");
        // The quote starts after the ICMP header. It needs fragment offset zero so its ports are
        // present, plus a valid header checksum.
        var quote=body.Slice(8);
        int quoteIhl=(quote[0]&0x0F)*4;
        if(quote[0]>>4!=4||quoteIhl<20||quote.Length<quoteIhl+8||
           (BinaryPrimitives.ReadUInt16BigEndian(quote.Slice(6,2))&0x1FFF)!=0||
           TunnelPacketPreparer.ComputeIpChecksum(quote.Slice(0,quoteIhl))!=0)
            return InboundResult.Drop(InboundDisposition.DropInvalidInnerPacket,"InvalidIcmpQuote");
        // For TCP, an unfragmented quote needs a total length covering a full 20-byte header,
        // while a first fragment (More Fragments set) needs only 8 bytes. For UDP, the length
        // field must equal the quoted payload length, or be at least that when fragmented.
        var protocol=quote[9];
        var quotedTotal=BinaryPrimitives.ReadUInt16BigEndian(quote.Slice(2,2));
        if((protocol is not (6 or 17))||quotedTotal<quoteIhl+(
            protocol==6&&(BinaryPrimitives.ReadUInt16BigEndian(quote.Slice(6,2))&0x2000)==0?20:8)||
            (protocol==17&&((BinaryPrimitives.ReadUInt16BigEndian(quote.Slice(6,2))&0x2000)==0?
             BinaryPrimitives.ReadUInt16BigEndian(quote.Slice(quoteIhl+4,2))!=quotedTotal-quoteIhl:
             BinaryPrimitives.ReadUInt16BigEndian(quote.Slice(quoteIhl+4,2))<quotedTotal-quoteIhl)))
            return InboundResult.Drop(InboundDisposition.DropInvalidInnerPacket,"UnsupportedIcmpQuote");
        // The IP protocol number, 6 or 17, is cast straight to TransportProtocol.
        var transport=(TransportProtocol)protocol;
        // Inside the quote the client's packet ran outbound, so its source is the translated
        // client endpoint and its destination is the remote.
        uint translatedAddress=BinaryPrimitives.ReadUInt32BigEndian(quote.Slice(12,4));
        ushort translatedPort=BinaryPrimitives.ReadUInt16BigEndian(quote.Slice(quoteIhl,2));
        var tuple=new ReverseWireTuple(transport,
            translatedAddress,translatedPort,
            BinaryPrimitives.ReadUInt32BigEndian(quote.Slice(16,4)),
            BinaryPrimitives.ReadUInt16BigEndian(quote.Slice(quoteIhl+2,2)),
            _dataPlaneGeneration);
        // The outer ICMP destination must agree with the quote's source.
        if(BinaryPrimitives.ReadUInt32BigEndian(inner.Slice(16,4))!=translatedAddress||
           !_preparer.TryLookupReverseMapping(tuple,out var entry)||entry==null)
            return InboundResult.Drop(InboundDisposition.DropNoMapping,"NoRelatedIcmpMapping");

        var restored=MaterializeRestoredPacket(inner.Length,inner);
        var quoted=restored.AsSpan(ihl+8);
        uint localAddress=entry.Identity.OriginalLocalAddressNbo;
        ushort localPort=entry.Identity.OriginalLocalPort;

        // Rewrite only the source identity embedded in the quote.
        int transportChecksumOffset=quoteIhl+(protocol==17?6:16);
        if(quoted.Length>=transportChecksumOffset+2)
        {
            ushort originalChecksum=BinaryPrimitives.ReadUInt16BigEndian(quoted.Slice(transportChecksumOffset,2));
            if(protocol!=17||originalChecksum!=0)
            {
                // RFC 1624 patch for the checksum inside the quoted transport
                // segment after the source address and port are replaced.
                uint sum=(~(uint)originalChecksum & 0xFFFF)+
                    (~((translatedAddress>>16)&0xFFFF)&0xFFFF)+(~(translatedAddress&0xFFFF)&0xFFFF)+
                    (~((uint)translatedPort)&0xFFFF)+(localAddress>>16)+(localAddress&0xFFFF)+localPort;
                while((sum>>16)!=0)sum=(sum&0xFFFF)+(sum>>16);
                // Carries are folded back in: for example, 0x1_2345 becomes 0x2346, whose
                // complement 0xDCB9 is the patched checksum. A patched UDP zero is sent as 0xFFFF.
                ushort repaired=(ushort)~sum;
                if(protocol==17&&repaired==0)repaired=0xFFFF;
                BinaryPrimitives.WriteUInt16BigEndian(quoted.Slice(transportChecksumOffset,2),repaired);
            }
        }
        // The quote's source address and port are replaced only after the patch, which needed the
        // old values.
        BinaryPrimitives.WriteUInt32BigEndian(quoted.Slice(12,4),localAddress);
        BinaryPrimitives.WriteUInt16BigEndian(quoted.Slice(quoteIhl,2),localPort);
        // The quoted header checksum and then the outer header checksum are recomputed, since both
        // headers now hold changed addresses.
        quoted[10]=0;quoted[11]=0;
        BinaryPrimitives.WriteUInt16BigEndian(quoted.Slice(10,2),
            TunnelPacketPreparer.ComputeIpChecksum(quoted.Slice(0,quoteIhl)));
        BinaryPrimitives.WriteUInt32BigEndian(restored.AsSpan(16,4),localAddress);
        restored[10]=0;restored[11]=0;
        BinaryPrimitives.WriteUInt16BigEndian(restored.AsSpan(10,2),
            TunnelPacketPreparer.ComputeIpChecksum(restored.AsSpan(0,ihl)));
        // The ICMP checksum at bytes 2-3 is zeroed, then recomputed over the whole message
        // including the rewritten quote.
        restored[ihl+2]=0;restored[ihl+3]=0;
        BinaryPrimitives.WriteUInt16BigEndian(restored.AsSpan(ihl+2,2),
            TunnelPacketPreparer.ComputeIpChecksum(restored.AsSpan(ihl)));
        if(!_preparer.ObserveActiveMapping(entry.Identity))
            return InboundResult.Drop(InboundDisposition.DropNoMapping,"MappingDisappearedBeforeObserve");
        return InboundResult.InboundRestoredIpv4(entry.Identity,entry,restored);
    }

    /// <summary>
    /// Closes the replication facts but keeps the reference, so later native calls still go through
    /// InvokeAccess.
    /// </summary>
    internal void StopAccessProtection(){lock(_gate){
        var replication=_replicationNative;
        if(replication==null)return;
        replication.Close();
    }}

    /// <summary>
    /// Returns at most one queued datagram per call while _nativeDrainPending is set, so reaching
    /// Done takes repeated calls. Any result other than Done or an in-range WriteToNetwork poisons
    /// the host.
    /// </summary>
    internal TickResult DrainQueuedOutbound()
    {
        lock(_gate)
        {
            // A host closed after poisoning still reports its poison reason; a host without one
            // reports HostClosed.
            if(_state!=HostState.Healthy)return TickResult.HostUnavailable(_poisonReason??"HostClosed");
            if(!_nativeDrainPending)return TickResult.TickNoOutput();
            try
            {
                // An empty read asks native for output it already has queued.
                var queued=InvokeReplicationNativeLocked(BoringTunAccessOperation.Read,ReadOnlySpan<byte>.Empty,out _);
                if(queued.Operation==BoringTunResultType.Error)throw new BoringTunProtocolErrorException((ulong)queued.Size,"Read",_boringTunGeneration);
                if(queued.Operation==BoringTunResultType.Done)
                {
                    _nativeDrainPending=false;
                    return TickResult.TickNoOutput();
                }
                if(queued.Operation==BoringTunResultType.WriteToNetwork&&
                   queued.Size>(nuint)0&&queued.Size<=(nuint)65600)
                {
                    var outerDatagram=MaterializeNetworkDatagram((int)queued.Size);
                    MarkNetworkOutput(outerDatagram);
                    return TickResult.TickNetworkDatagram(outerDatagram);
                }
                PoisonLocked("InvalidNativeDrainResult");
            }
            catch(Exception ex)
            {
                PoisonLocked("NativeDrainException: "+ex.GetType().Name);
            }
            return TickResult.Poisoned(_poisonReason);
        }
    }

    /// <summary>
    /// One timer tick of the native tunnel. With the connection probe on, a handshake is forced
    /// when nothing has been authenticated yet, or nothing for ProtocolProbeCadence since the last
    /// authentication or probe; the first unanswered probe starts UnansweredProbeAge.
    /// </summary>
    internal TickResult ProcessTick()
    {
        lock(_gate)
        {
            if(_state!=HostState.Healthy)
                return TickResult.HostUnavailable(_state==HostState.Closed?"HostClosed":_poisonReason??"HostPoisoned");
            try
            {
                // The next probe is timed from the latest probe if one is outstanding, otherwise
                // from the last authentication, and with neither the first tick probes. For
                // example, after authentication at 0 s, ticks before 25 s are plain and the tick
                // at 25 s forces a handshake. Without a reply, the next probe comes at 50 s, while
                // UnansweredProbeAge keeps counting from 25 s.
                var since=_probeStarted??_authenticatedAt;
                bool probe=_connectionProbeEnabled&&!_outboundAdmissionClosed&&
                    (since is null||_connectionClock.GetElapsedTime(since.Value)>=ProtocolProbeCadence);
                // Probing stops once outbound admission is closed, leaving plain ticks.
                var result=InvokeReplicationNativeLocked(probe?BoringTunAccessOperation.ForceHandshake:
                    BoringTunAccessOperation.Tick,ReadOnlySpan<byte>.Empty,out _);
                if(probe)
                {
                    _probeStarted=_connectionClock.GetTimestamp();
                    // Only the first unanswered probe stamps UnansweredProbeAge; later probes
                    // leave it unchanged.
                    if(Interlocked.Read(ref _unansweredProbeTimestamp)<0)
                        Interlocked.Exchange(ref _unansweredProbeTimestamp,_probeStarted.Value);
                }
                if(result.Operation==BoringTunResultType.Done)return TickResult.TickNoOutput();
                if(result.Operation==BoringTunResultType.WriteToNetwork&&result.Size>(nuint)0&&result.Size<=(nuint)65600)
                {
                    var datagram=MaterializeNetworkDatagram((int)result.Size);
                    MarkNetworkOutput(datagram);
                    return TickResult.TickNetworkDatagram(datagram);
                }
                // Any other result poisons the host with the operation, the size and the ages of
                // the last handshake, input and output.
                PoisonLocked($"NativeTick{result.Operation}: {result.Size} {TickContext()}");
            }
            catch(Exception ex)
            {
                PoisonLocked("NativeTickException: "+ex.GetType().Name);
            }
            return TickResult.Poisoned(_poisonReason!);
        }
    }

    /// <summary>
    /// Every datagram leaving native updates the output stamp, and handshake messages also update
    /// the handshake stamp.
    /// </summary>
    private void MarkNetworkOutput(ReadOnlySpan<byte> packet)
    {_lastNativeOutputStamp=Stopwatch.GetTimestamp();MarkHandshake(packet);}
    /// <summary>
    /// Matches a WireGuard handshake initiation (type 1) or response (type 2): the type byte
    /// followed by three zero reserved bytes.
    /// </summary>
    private void MarkHandshake(ReadOnlySpan<byte> packet)
    {if(packet.Length>=4&&packet[0] is 1 or 2 &&packet[1]==0&&packet[2]==0&&packet[3]==0)_lastHandshakeStamp=Stopwatch.GetTimestamp();}
    /// <summary>
    /// Formats milliseconds since a Stopwatch stamp, capped at 999999; a stamp of 0 prints none.
    /// </summary>
    private static string Age(long stamp)=>stamp==0?"none":
        Math.Min(999999,(long)Stopwatch.GetElapsedTime(stamp).TotalMilliseconds).ToString();
    private string TickContext()=>$"handshake_age_ms={Age(_lastHandshakeStamp)} " +
        $"native_input_age_ms={Age(_lastNativeInputStamp)} native_output_age_ms={Age(_lastNativeOutputStamp)} " +
        $"drain_pending={_nativeDrainPending}";
    /// <summary>First generation-teardown step: no new tunnel outer datagrams.</summary>
    internal void CloseOutboundAdmission()
    {
        // Also closes return-fragment admission and drops partial reassemblies. It leaves _state
        // and inbound native reads untouched.
        lock(_gate)
        {
            _outboundAdmissionClosed=true;
            _returnFragmentAdmissionClosed=true;
            _returnFragments.Clear();
        }
    }
    /// <summary>
    /// Stops only inbound fragment reassembly and leaves outbound admission open.
    /// </summary>
    internal void CloseReturnFragmentAdmission()
    {
        lock(_gate){_returnFragmentAdmissionClosed=true;_returnFragments.Clear();}
    }
    /// <summary>
    /// Idempotent. It cancels pending directed DNS replies and retires their translations, closes
    /// replication facts and clears reassembly. A poisoned host keeps its poison reason after
    /// closing.
    /// </summary>
    public void Close()
    {
        lock (_gate)
        {
            if (_state != HostState.Closed)
            {
                CloseDirectedDns();
                _replicationNative?.Close();
                _returnFragments.Clear();
                _state = HostState.Closed;
            }
        }
    }

    /// <summary>
    /// A null, empty or whitespace reason throws before locking. Otherwise the reason is truncated
    /// to 256 characters and poisons only a Healthy host.
    /// </summary>
    internal void PoisonFromOuterTransport(string boundedReason)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(boundedReason);
        var reason=boundedReason.Length<=MaxOuterPoisonReasonLength?
            boundedReason:boundedReason.Substring(0,MaxOuterPoisonReasonLength);
        lock(_gate){if(_state==HostState.Healthy)PoisonLocked(reason);}
    }

    /// <summary>
    /// Copies native output out of the shared buffer, which the next native call overwrites.
    /// </summary>
    private byte[] MaterializeNetworkDatagram(int length)
    {
        var result=new byte[length];
        Buffer.BlockCopy(_nativeDestination,0,result,0,length);
        return result;
    }

    /// <summary>
    /// Copies the first length bytes of the decrypted packet, so later rewrites leave the native
    /// buffer untouched.
    /// </summary>
    private byte[] MaterializeRestoredPacket(int length,ReadOnlySpan<byte> plaintext)
    {
        var result=new byte[length];
        plaintext.Slice(0,length).CopyTo(result);
        return result;
    }

    /// <summary>
    /// Enter the one-way poisoned state; the first poison reason wins.
    /// </summary>
    internal void Poison(string reason)
    {
        lock (_gate)
        {
            PoisonLocked(reason);
        }
    }

    private void PoisonLocked(string reason)
    {
        // First poison reason wins; close is terminal and independent.
        if (_state != HostState.Healthy)
            return;

        // Partial fragments are discarded. The observer then runs while _gate is still held, so it
        // must not wait on another thread that needs this host.
        _returnFragments.Clear();
        _state = HostState.Poisoned;
        _poisonReason = reason;
        try{_onPoisoned?.Invoke(reason);}
        catch(Exception ex) when(ex is not OutOfMemoryException and not StackOverflowException)
        {
            // Observer failure cannot corrupt the native host's terminal state.
        }
    }

    /// <summary>
    /// Reserve a local UDP port and register a directed DNS translation for it.
    /// </summary>
    internal DirectedDnsExchange BeginDirectedDns(IPAddress resolver,byte[] query)
    {
        // ExclusiveAddressUse with an ephemeral bind holds a local UDP port for the exchange's
        // lifetime. The bound port is passed to the translation table together with the client
        // address.
        var reservation=new Socket(AddressFamily.InterNetwork,SocketType.Dgram,ProtocolType.Udp)
        {ExclusiveAddressUse=true};
        try
        {
            reservation.Bind(new IPEndPoint(IPAddress.Any,0));
            // The caller's query is copied, and the copy's first two bytes, the DNS transaction
            // ID, are replaced with a random 16-bit value. The caller's array is left unchanged.
            var queryCopy=query.ToArray();
            BinaryPrimitives.WriteUInt16BigEndian(queryCopy,
                (ushort)RandomNumberGenerator.GetInt32(0x10000));
            // The socket is bound before _gate is taken, so no socket setup happens under the
            // lock.
            lock(_gate)
            {
                // Any exception from here on, including these IOExceptions, disposes the reserved
                // socket in the catch below and is rethrown.
                if(_state!=HostState.Healthy||_outboundAdmissionClosed)
                    throw new IOException("DNS tunnel unavailable");
                // The resolver's first four address bytes are read as a big-endian IPv4 address.
                uint resolverAddress=BinaryPrimitives.ReadUInt32BigEndian(resolver.GetAddressBytes());
                if(!_preparer.DirectedDnsTranslations.TryCreateDirectedDns(_preparer.ClientAddressNbo,
                    (ushort)((IPEndPoint)reservation.LocalEndPoint!).Port,
                    resolverAddress,dnsProcess,++directedDnsEpoch,out var mapping,out _))
                    throw new IOException("DNS wire tuple unavailable");
                var exchange=new DirectedDnsExchange(reservation,resolverAddress,queryCopy,mapping!);
                // Add throws on a duplicate resolver and port key, and that too disposes the
                // socket through the catch.
                directedDns.Add((exchange.Resolver,exchange.Port),exchange);
                return exchange;
            }
        }
        catch
        {
            reservation.Dispose();
            throw;
        }
    }
    /// <summary>
    /// Builds a complete IPv4/UDP packet from the client address and exchange port to port 53 on
    /// the resolver, then encrypts it. It returns the outer datagram, or an empty array when native
    /// produced no output. For example, a 40-byte query gives a 68-byte packet with a UDP length of
    /// 48.
    /// </summary>
    internal byte[] EncodeDirectedDns(DirectedDnsExchange exchange)
    {
        lock(_gate)
        {
            if(_state!=HostState.Healthy||_outboundAdmissionClosed)
                throw new IOException("DNS tunnel stopped");
            // The packet is a 20-byte IPv4 header plus an 8-byte UDP header and the query, and it
            // must fit the inner MTU.
            var packet=new byte[28+exchange.Query.Length];
            if(packet.Length>(_preparer.PathMtu?.Snapshot.InnerMtu??PathMtuController.FrozenInnerMtu))
                throw new IOException("DNS query exceeds MTU");
            // The header is version 4 with a 5-word header, TTL 64 and protocol UDP.
            // Identification, flags and the UDP checksum stay zero, so no UDP checksum is sent.
            packet[0]=0x45;
            packet[8]=64;
            packet[9]=17;
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2),(ushort)packet.Length);
            BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(12),_preparer.ClientAddressNbo);
            BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(16),exchange.Resolver);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(20),exchange.Port);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(22),53);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(24),
                (ushort)(packet.Length-20));
            exchange.Query.CopyTo(packet,28);
            // One's-complement sum of the ten header words with the checksum field still zero,
            // folded and then complemented.
            uint sum=0;
            for(int i=0;i<20;i+=2)
                sum+=BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(i));
            while((sum>>16)!=0)sum=(sum&0xFFFF)+(sum>>16);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(10),(ushort)~sum);
            var nativeResult=InvokeReplicationNativeLocked(BoringTunAccessOperation.Write,
                packet,out _);
            if(nativeResult.Operation==BoringTunResultType.Done)return Array.Empty<byte>();
            if(nativeResult.Operation!=BoringTunResultType.WriteToNetwork)
                throw new IOException("DNS tunnel write failed");
            var outerPacket=MaterializeNetworkDatagram(checked((int)nativeResult.Size));
            MarkNetworkOutput(outerPacket);
            // Native may have more queued after this datagram, so the drain loop must run.
            _nativeDrainPending=true;
            return outerPacket;
        }
    }
    /// <summary>
    /// Removes the table entry and retires its translation only if this exchange is still the one
    /// registered for its key. The socket is then disposed outside the lock, so a second call does
    /// nothing more.
    /// </summary>
    internal void EndDirectedDns(DirectedDnsExchange exchange)
    {
        lock(_gate)
        {
            var key=(exchange.Resolver,exchange.Port);
            if(directedDns.GetValueOrDefault(key)==exchange)
            {
                directedDns.Remove(key);
                _preparer.DirectedDnsTranslations.Retire(exchange.Mapping.Identity,out _);
            }
        }
        exchange.Dispose();
    }
    /// <summary>
    /// Called from Close with _gate held. It cancels each pending reply, so awaiting callers see
    /// cancellation.
    /// </summary>
    private void CloseDirectedDns()
    {
        foreach(var exchange in directedDns.Values)
        {
            _preparer.DirectedDnsTranslations.Retire(exchange.Mapping.Identity,out _);
            exchange.Reply.TrySetCanceled();
            exchange.Dispose();
        }
        directedDns.Clear();
    }

    /// <summary>
    /// Claims decrypted packets that are unfragmented IPv4 UDP datagrams from port 53 to the client
    /// address. The source address and destination port must also match a pending exchange.
    /// </summary>
    private bool ConsumeDirectedDns(ReadOnlySpan<byte> inner)
    {
        if(inner.Length<28||inner[0]>>4!=4||inner[9]!=17||
           (BinaryPrimitives.ReadUInt16BigEndian(inner.Slice(6))&0x3FFF)!=0)
            return false;
        int ihl=(inner[0]&0x0F)*4;
        if(ihl<20||ihl+8>inner.Length||
           BinaryPrimitives.ReadUInt16BigEndian(inner.Slice(2))!=inner.Length||
           BinaryPrimitives.ReadUInt16BigEndian(inner.Slice(ihl))!=53||
           BinaryPrimitives.ReadUInt32BigEndian(inner.Slice(16))!=_preparer.ClientAddressNbo)
            return false;
        ushort port=BinaryPrimitives.ReadUInt16BigEndian(inner.Slice(ihl+2));
        // Once matched, the packet is consumed even when its UDP length or DNS message does not
        // belong to the query. Only a matching reply completes Reply, and only the first one
        // counts.
        if(!directedDns.TryGetValue((BinaryPrimitives.ReadUInt32BigEndian(inner.Slice(12)),port),out var pending))
            return false;
        if(BinaryPrimitives.ReadUInt16BigEndian(inner.Slice(ihl+4))==inner.Length-ihl&&
           DorroTia.Client.Service.DirectedDns.DnsMessage.BelongsTo(
               inner.Slice(ihl+8),pending.Query))
            pending.Reply.TrySetResult(inner.Slice(ihl+8).ToArray());
        return true;
    }

    /// <summary>
    /// Sends a 40-byte packet through the existing session: a 20-byte IPv4 header with protocol
    /// number 253, addressed from and to the client address. The header is followed by a 4-byte
    /// ASCII tag and a 16-byte identifier decoded from 32 hex digits.
    /// </summary>
    internal byte[] EncodeSessionStop(string sessionId)
    {
        lock(_gate)
        {
            if(_state!=HostState.Healthy||_outboundAdmissionClosed)
                throw new IOException("Session stop tunnel unavailable.");
            // Input that is not valid hex throws from Convert.FromHexString. Valid hex of the
            // wrong length throws InvalidDataException below.
            var payload=Convert.FromHexString(sessionId);
            if(payload.Length!=16)
                throw new InvalidDataException("Session identifier cannot be encoded.");
            var packet=new byte[40];
            packet[0]=0x45;
            packet[8]=64;
            packet[9]=253;
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2),(ushort)packet.Length);
            BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(12),_preparer.ClientAddressNbo);
            BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(16),_preparer.ClientAddressNbo);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(10),
                TunnelPacketPreparer.ComputeIpChecksum(packet.AsSpan(0,20)));
            "SCS1"u8.CopyTo(packet.AsSpan(20));payload.CopyTo(packet,24);
            // Calls the tunnel directly with ExistingSessionWrite rather than through
            // InvokeReplicationNativeLocked, and blocks on the task's Result while holding _gate.
            var result=_tunnel.InvokeAccess(BoringTunAccessOperation.ExistingSessionWrite,_boringTunGeneration,
                packet,_nativeDestination).Result;
            if(result.Operation==BoringTunResultType.Done)return Array.Empty<byte>();
            if(result.Operation!=BoringTunResultType.WriteToNetwork)
                throw new IOException("Session stop tunnel write failed.");
            // Unlike directed DNS, this write does not set the drain flag.
            var datagram=MaterializeNetworkDatagram(checked((int)result.Size));
            MarkNetworkOutput(datagram);
            return datagram;
        }
    }

    // Only this transport owner may publish native facts for its live handle.
    internal ReplicationNativeFacts CreateReplicationNativeFacts(
        ReplicationScope scope,byte[] wireSession,ulong sequence,ulong transportEpoch)
    {
        lock(_gate)
        {
            // Only one facts object may exist per host, created while Healthy and for the same
            // data-plane generation. It shares _gate and starts from a snapshot of the tunnel's
            // access keys.
            if(_state!=HostState.Healthy||_replicationNative!=null||
               scope.Generation!=_dataPlaneGeneration)
                throw new InvalidOperationException("Native replication scope is not available.");
            var keys=_tunnel.SnapshotAccessKeys(_boringTunGeneration);
            var facts=new ReplicationNativeFacts(_gate,scope,wireSession,sequence,transportEpoch);
            facts.UpdateKeys(keys);
            // Key retirement goes to whichever session is attached when it fires, and is skipped
            // when none is.
            facts.KeyRetired=tag=>_replication?.RetireKey(tag);
            _replicationNative=facts;
            return facts;
        }
    }

    /// <summary>
    /// Runs the create callback under _gate. Monitor is reentrant, so the callback can call back
    /// into this host, for example through CreateReplicationNativeFacts. The binding must point at
    /// this host and at whatever facts the host holds afterwards; on any failure those facts are
    /// closed and cleared.
    /// </summary>
    internal ReplicationBinding CreateReplicationBinding(Func<BoringTunHost,ReplicationBinding> create)
    {
        lock(_gate)
        {
            if(_state!=HostState.Healthy||_outboundAdmissionClosed||
               _replication!=null||_replicationNative!=null)
                throw new InvalidOperationException("Replication owner is closed or already configured.");
            try
            {
                var binding=create(this)??throw new InvalidOperationException(
                    "Replication binding was not created.");
                if(!ReferenceEquals(binding.Host,this)||
                   !ReferenceEquals(binding.NativeFacts,_replicationNative))
                    throw new InvalidOperationException("Replication binding belongs to another native host.");
                return binding;
            }
            catch
            {
                _replicationNative?.Close();
                _replicationNative=null;
                throw;
            }
        }
    }

    /// <summary>
    /// Ignores a binding whose facts are no longer current. Otherwise it closes them and detaches
    /// the session when it is the binding's.
    /// </summary>
    internal void ReleaseReplicationBinding(ReplicationBinding binding)
    {
        lock(_gate)
        {
            if(!ReferenceEquals(_replicationNative,binding.NativeFacts))return;
            _replicationNative.Close();
            _replicationNative=null;
            if(ReferenceEquals(_replication,binding.Session))_replication=null;
        }
    }

    /// <summary>
    /// Single entry to native for reads, writes, ticks and forced handshakes, all writing into
    /// _nativeDestination. Without replication facts, it calls the plain tunnel methods and leaves
    /// facts default. With facts, it uses InvokeAccess, refreshes live keys, reports the
    /// observation and turns a Write Error into BoringTunProtocolErrorException. Read errors are
    /// left to the caller.
    /// </summary>
    private BoringTunResult InvokeReplicationNativeLocked(
        BoringTunAccessOperation operation,ReadOnlySpan<byte> source,
        out BoringTunAccessObservation facts,bool normalizeTransportDeclaration=false)
    {
        facts=default;
        var replication=_replicationNative;
        if(replication==null)return operation switch
        {
            BoringTunAccessOperation.Write=>_tunnel.Write(_boringTunGeneration,source,_nativeDestination),
            BoringTunAccessOperation.Read=>_tunnel.Read(_boringTunGeneration,source,
                _nativeDestination,normalizeTransportDeclaration),
            BoringTunAccessOperation.Tick=>_tunnel.Tick(_boringTunGeneration,_nativeDestination),
            BoringTunAccessOperation.ForceHandshake=>_tunnel.ForceHandshake(_boringTunGeneration,_nativeDestination),
            _=>throw new ArgumentOutOfRangeException(nameof(operation)),
        };
        var native=_tunnel.InvokeAccess(operation,_boringTunGeneration,source,
            _nativeDestination,normalizeTransportDeclaration);
        facts=native.Observation;if(native.LiveKeys!=null)replication.UpdateKeys(native.LiveKeys);
        replication.ObserveTransport(native.Observation);
        if(operation==BoringTunAccessOperation.Write&&native.Result.Operation==BoringTunResultType.Error)
            throw new BoringTunProtocolErrorException((ulong)native.Result.Size,"Write",_boringTunGeneration);
        return native.Result;
    }

    /// <summary>
    /// Tries once without blocking. A busy lock, an unhealthy or stopping host, absent facts or a
    /// control scope that is not live all return false with an empty datagram.
    /// </summary>
    internal bool TryEncodeReplicationControl(ControlFrame frame,uint clientIp,
        byte protocol,ControlPacketBudget budget,out byte[] datagram)
    {
        datagram=Array.Empty<byte>();
        if(!Monitor.TryEnter(_gate))return false;
        try
        {
            if(_state!=HostState.Healthy||_outboundAdmissionClosed||
               _replicationNative==null||!_replicationNative.ResolveLiveControlScope(frame.Scope))return false;
            var inner=ReplicationControl.WrapIpv4(frame,clientIp,protocol,budget);
            var native=InvokeReplicationNativeLocked(BoringTunAccessOperation.Write,inner,out var facts);
            // The write must produce a datagram with observation flags set that is longer than 32
            // bytes (the header and tag of an empty WireGuard transport message) and fits the
            // budget. Otherwise nothing is returned.
            if(native.Operation!=BoringTunResultType.WriteToNetwork||
               facts.Flags==0||native.Size<=(nuint)32||!budget.Fits(checked((int)native.Size)))return false;
            datagram=MaterializeNetworkDatagram(checked((int)native.Size));
            MarkNetworkOutput(datagram);
            return true;
        }
        finally{Monitor.Exit(_gate);}
    }

    /// <summary>
    /// Reports authenticated inbound UDP plaintext to replication. Fragments are reported as
    /// incomplete. Complete datagrams that map to a translation with a remote port other than 53
    /// are reported with the replay facts and the declared transport.
    /// </summary>
    private void ObserveReplicationInboundLocked(BoringTunAccessObservation facts,
        byte? declaration)
    {
        // The plaintext is read from the shared buffer at the length the native observation
        // reports.
        var inner=_nativeDestination.AsSpan(0,checked((int)facts.PlaintextLength));
        if(inner.Length<20||inner[0]>>4!=4||inner[9]!=17)return;
        if((BinaryPrimitives.ReadUInt16BigEndian(inner.Slice(6))&0x3FFF)!=0)
        {
            var fragmentIdentity=_replicationNative?.Identity(facts);
            if(fragmentIdentity!=null)_replicationNative!.ObserveIncompleteBusinessClassification(
                fragmentIdentity.Value);return;
        }
        if(inner.Length<28)return;
        // Requires a header of at least 20 bytes, a total length within the plaintext and a UDP
        // length equal to the IP payload. Anything else is skipped without a report.
        int ihl=(inner[0]&15)*4,total=BinaryPrimitives.ReadUInt16BigEndian(inner.Slice(2));
        if(ihl<20||total<ihl+8||total>inner.Length||
           BinaryPrimitives.ReadUInt16BigEndian(inner.Slice(ihl+4))!=total-ihl)return;
        // Inbound direction: the IP destination and UDP destination port are the translated client
        // side, and the source is the remote.
        var reverse=new ReverseWireTuple(TransportProtocol.Udp,
            BinaryPrimitives.ReadUInt32BigEndian(inner.Slice(16)),
            BinaryPrimitives.ReadUInt16BigEndian(inner.Slice(ihl+2)),
            BinaryPrimitives.ReadUInt32BigEndian(inner.Slice(12)),
            BinaryPrimitives.ReadUInt16BigEndian(inner.Slice(ihl)),
            _dataPlaneGeneration);
        if(!_preparer.TryLookupReverseMapping(reverse,out var entry)||entry==null)return;
        // DNS is internal bootstrap infrastructure and never a replicated
        // business flow, therefore it is not an independent unsafe observer.
        if(entry.Identity.RemotePort==53)return;
        var identity=_replicationNative?.Identity(facts);
        if(identity!=null)_replicationNative!.Observe(new AuthenticatedReplicationPacket(
            identity.Value,facts.UniqueAccepted,facts.ReplayRejected,declaration,entry));
    }
}
