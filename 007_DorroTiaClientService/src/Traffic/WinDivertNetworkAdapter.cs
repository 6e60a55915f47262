/*
 * Decides, for each packet captured by WinDivert, whether it is injected straight back, queued for
 * tunnel commit, redirected to shared UDP handling or dropped, and runs the worker loops that
 * carry out queued decisions. Capture processing, pending-authority resolution, fragment expiry
 * and close are serialized by one gate in WinDivertNetworkAdapter. IPv4 fragments are matched
 * through a time-limited table, so later fragments follow the verdict given to the first. Admitted
 * work goes to a work owner whose Ready event wakes one of two pumps: the selected pump commits
 * through the outer UDP actor and the direct pump injects. Once CloseAndDrainAsync sets the
 * closing flag, the other entry points return without doing work, and close then wakes both pumps
 * and waits for them to finish. The native wrapper turns the result of each WinDivert call into an
 * out error code.
 */
using DorroTia.Client.Service.Runtime;
using System.Runtime.InteropServices;

namespace DorroTia.Client.Service.Traffic;
using System.Buffers.Binary;

/// <summary>
/// Remembers, per IPv4 fragment chain, the verdict reached for its first fragment, so that later
/// fragments without transport headers can be handled the same way. Entries expire a fixed time
/// after they are recorded, and every operation holds one lock.
/// </summary>
internal sealed class FragmentCorrelationTable
{
    /// <summary>
    /// Lifetime of an entry, counted from its most recent Record call.
    /// </summary>
    public static readonly TimeSpan Expiration = TimeSpan.FromSeconds(30);
    private readonly TimeProvider _timeProvider;
    public int Count { get { lock (_lock) return _entries.Count; } }
    private readonly object _lock = new();
    /// <summary>
    /// Maps each chain key to its verdict and its absolute expiry, in TimeProvider UTC ticks.
    /// </summary>
    private readonly Dictionary<FragmentKey,(FragmentDisposition disposition,long expiresAt)> _entries = [];
    /// <summary>
    /// Earliest expiry seen since the last sweep, or long.MaxValue when none is known. Remove does
    /// not raise it, so it can be earlier than any live entry; the only cost is one extra scan.
    /// </summary>
    private long _nextExpiryTicks = long.MaxValue;
    public FragmentCorrelationTable(TimeProvider? timeProvider=null){_timeProvider=timeProvider??TimeProvider.System;}
    /// <summary>
    /// The boundary is inclusive: an entry whose expiry equals now still counts. An entry found
    /// already expired is deleted on the spot. A miss reports Direct together with false, so
    /// callers must check the return value rather than the disposition.
    /// </summary>
    public bool TryGet(FragmentKey key,out FragmentDisposition disposition){lock(_lock){long now=_timeProvider.GetUtcNow().Ticks;if(_entries.TryGetValue(key,out var e)){if(e.expiresAt>=now){disposition=e.disposition;return true;}_entries.Remove(key);}disposition=FragmentDisposition.Direct;return false;}}
    /// <summary>
    /// Sweeps due entries before writing. Recording a key twice overwrites the verdict and pushes
    /// its expiry to now plus 30 seconds. The earliest-expiry marker only moves earlier here.
    /// </summary>
    public void Record(FragmentKey key,FragmentDisposition disposition){lock(_lock){long now=_timeProvider.GetUtcNow().Ticks;long expiresAt=now+Expiration.Ticks;ExpireDueLocked(now);_entries[key]=(disposition,expiresAt);_nextExpiryTicks=Math.Min(_nextExpiryTicks,expiresAt);}}
    public void ExpireDue(){lock(_lock){ExpireDueLocked(_timeProvider.GetUtcNow().Ticks);}}
    /// <summary>
    /// Returns at once until the earliest known expiry has passed, so most calls do no scan.
    /// Example: entries recorded at t=0s and t=10s expire at 30s and 40s. A sweep at 31s removes
    /// the first, keeps the second and resets the marker to 40s. Keys are collected first and
    /// removed after the loop, because the dictionary cannot change while it is being enumerated.
    /// </summary>
    private void ExpireDueLocked(long now){if(now<=_nextExpiryTicks)return;List<FragmentKey>? expired=null;_nextExpiryTicks=long.MaxValue;foreach(var e in _entries){if(e.Value.expiresAt<now)(expired??=[]).Add(e.Key);else if(e.Value.expiresAt<_nextExpiryTicks)_nextExpiryTicks=e.Value.expiresAt;}if(expired is not null)foreach(var k in expired)_entries.Remove(k);}
    public bool Remove(FragmentKey key){lock(_lock)return _entries.Remove(key);}
    /// <summary>
    /// Also resets the marker, so the next sweep after a clear does no needless scan.
    /// </summary>
    public void Clear(){lock(_lock){_entries.Clear();_nextExpiryTicks=long.MaxValue;}}
}

/// <summary>
/// Receives captured packets and routes each one. Fragment verdicts, the fast path for active
/// mappings and admission results all end in one of four outcomes: inject now, queue owned work for
/// a pump, redirect, or drop.
/// </summary>
internal sealed class WinDivertNetworkAdapter
{
    private readonly long _dataPlaneGeneration;
    internal bool PreserveAuthorityOnClose { get; set; }
    /// <summary>
    /// A single-permit gate that serializes packet processing, authority resolution, expiry and the
    /// close sequence.
    /// </summary>
    private readonly SemaphoreSlim _adapterGate = new(1,1);
    private readonly PacketAdmissionController _admissionController;
    private readonly OuterUdpActor _actor;
    private readonly BoringTunHost _host;
    private readonly WinDivertInjectionContextTable _contextTable;
    private readonly INetworkPacketInjector _injector;
    public long DataPlaneGeneration{get{return _dataPlaneGeneration;}}
    private readonly FragmentCorrelationTable _fragmentTable;
    private readonly PacketWorkOwner _workOwner;
    private readonly object _pumpSignals;
    /// <summary>
    /// Each pump semaphore holds at most one permit, so any number of Ready signals that arrive
    /// while a pump is busy collapse into a single wake-up.
    /// </summary>
    private readonly SemaphoreSlim _selectedReady;
    private readonly SemaphoreSlim _directReady;
    private readonly Task _selectedPump;
    private readonly Task _directPump;
    /// <summary>
    /// _pumpsClosing lets the pumps exit once their queues are empty. _closing makes the public
    /// entry points return early. Both are volatile because the pumps and callers read them outside
    /// the gate.
    /// </summary>
    private volatile bool _pumpsClosing;
    private volatile bool _closing;
    /// <summary>
    /// Set to 1 with Interlocked the first time, so the IPv6 warning is logged only once per
    /// adapter.
    /// </summary>
    private int _ipv6BlockDiagnosticLogged;

    public WinDivertNetworkAdapter(long dataPlaneGeneration, PacketAdmissionController admissionController, OuterUdpActor actor,BoringTunHost host, WinDivertInjectionContextTable contextTable,INetworkPacketInjector injector,TimeProvider? timeProvider=null, OutboundQueueOptions? capturedWorkOptions=null)
    {
        // When the caller gives no options, fixed defaults are used to size the work budget.
        var workOptions=capturedWorkOptions??new OutboundQueueOptions(256,524288,0,null);
        _dataPlaneGeneration=dataPlaneGeneration;
        _admissionController=admissionController??throw new ArgumentNullException(nameof(admissionController));
        _actor=actor??throw new ArgumentNullException(nameof(actor));
        _host=host??throw new ArgumentNullException(nameof(host)); _contextTable=contextTable??throw new ArgumentNullException(nameof(contextTable)); _injector=injector??throw new ArgumentNullException(nameof(injector));
        _fragmentTable=new FragmentCorrelationTable(timeProvider);
        // The budget must be configured before WorkOwner is read, and Ready must be subscribed
        // before the pumps start, so that no early signal is lost.
        _admissionController.ConfigureWorkBudget(workOptions, timeProvider);
        _workOwner=_admissionController.WorkOwner;
        // The bytes this thread allocates while creating the signals and starting the pumps are
        // measured and charged to the work owner's budget. The pump methods run synchronously up
        // to their first await, so their allocations happen on this thread.
        long startupBytes=GC.GetAllocatedBytesForCurrentThread();
        _pumpSignals=new object();
        _selectedReady=new SemaphoreSlim(0,1);
        _directReady=new SemaphoreSlim(0,1);
        _workOwner.Ready+=SignalOwnedPump;
        _selectedPump=RunOwnedPumpAsync(false);
        _directPump=RunOwnedPumpAsync(true);
        _workOwner.IncludePumpStorage(GC.GetAllocatedBytesForCurrentThread()-startupBytes);
    }

    /// <summary>
    /// When the packet has known direct authority and no queued UDP direct fallback is pending for
    /// it, the caller's token is replaced with None. Cancellation then cannot abort the gate wait
    /// or the processing of that packet.
    /// </summary>
    internal ValueTask ProcessCapturedPacketAsync(ReadOnlyMemory<byte> packet,WinDivertAddress address,bool ready,CancellationToken cancellationToken)
    {if(_admissionController.HasKnownDirectAuthority(packet.Span)&&!HasQueuedUdpFallback(packet.Span,out _))cancellationToken=CancellationToken.None;return ProcessOutboundPacketCoreAsync(packet,address,ready,cancellationToken);}

    /// <summary>
    /// True only for a UDP packet whose tuple already has queued work, where the identity of that
    /// work has been committed to UDP direct fallback. Any other protocol or a parse failure gives
    /// false with a default identity.
    /// </summary>
    private bool HasQueuedUdpFallback(ReadOnlySpan<byte>packet,out ConnectionIdentity identity)
    {
        identity=default;
        return PacketAdmissionController.TryParsePacket(packet,out var tuple,out _,out _,out _)&&tuple.Protocol==TransportProtocol.Udp
            &&_workOwner.TryGetQueuedIdentity(tuple,out identity)&&_admissionController.IsCommittedUdpDirectFallback(identity);
    }

    /// <summary>
    /// The lock together with the CurrentCount check stops Release from being called on a semaphore
    /// that is already full, which would throw. Waiters only ever lower the count, so a zero seen
    /// under the lock stays safe to release.
    /// </summary>
    private void SignalOwnedPump(bool direct)
    {
        lock(_pumpSignals)
        {
            var ready=direct?_directReady:_selectedReady;
            if(ready.CurrentCount==0)ready.Release();
        }
    }

    /// <summary>
    /// Loops until close. After each wake-up it drains work until Take returns none. With no work
    /// and no due time it sleeps until the next signal. When work is due later, it waits for either
    /// a signal or that delay, rounded up to whole milliseconds; for example, 2.3 ms becomes a 3 ms
    /// wait. It exits only when no work is left and closing has been flagged.
    /// </summary>
    private async Task RunOwnedPumpAsync(bool direct)
    {
        var ready=direct?_directReady:_selectedReady;
        while(true)
        {
            await ready.WaitAsync().ConfigureAwait(false);
            while(true)
            {
                var dueIn=TimeSpan.MaxValue;
                var work=_workOwner.Take(direct,out var due);
                if(work is null)
                {
                    if(_pumpsClosing)return;
                    if(!due.HasValue)break;
                    dueIn=due.GetValueOrDefault(); await ready.WaitAsync(TimeSpan.FromMilliseconds(Math.Ceiling(dueIn.TotalMilliseconds))).ConfigureAwait(false);continue;
                }
                var transferred=false;
                try
                {
                    // The direct pump passes the work item itself to SafeInjectAsync. A true
                    // result means the work was handed to the shared UDP redirect, and the finally
                    // block must then not release it. A continue inside the try still runs that
                    // finally block.
                    if(direct){transferred=await SafeInjectAsync(work.Admission.RetainedPacket,work.Address,CancellationToken.None,null,null,work.Classification,work).ConfigureAwait(false);continue;}
                    // Work already bound to an active mapping is committed straight through the
                    // actor. Other selected work goes through reservation and batch commit.
                    if(work.Active){await _actor.TryCommitActiveOutboundAsync(work.Admission.RetainedPacket,work.Cancellation,work.Admission.CandidateIdentity).ConfigureAwait(false);continue;}
                    await CommitOwnedCandidateAsync(work).ConfigureAwait(false);
                }
                catch(OperationCanceledException) when(_actor.IsStopped||work.Cancellation.IsCancellationRequested){}
                catch(InvalidOperationException) when(_actor.IsStopped){}
                catch(Exception ex) { _host.PoisonFromOuterTransport("CapturedWorkException:" + ex.GetType().Name); }
                finally{if(!transferred)_workOwner.Release(work);}
            }
        }
    }

    /// <summary>
    /// Queues work only for tunnel candidates and final direct results. Any other settled result
    /// has its work released here. Pending results, and results with no work, are left untouched.
    /// </summary>
    private void DispatchOwnedAdmission(AdmissionResult result)
    {
        var work=result.Work;
        if(work is null||result.IsPending)return;
        if(result.IsTunnelCandidate||result.IsDirectFinal)_workOwner.Queue(work);
        else _workOwner.Release(work);
    }

    /// <summary>
    /// Handles one captured packet while holding the gate. IPv4 fragments are resolved first
    /// through the fragment table. Then the service-control bypass and the check for an unavailable
    /// selected path apply to whole IPv4 packets. Next comes the fast path for active mappings, and
    /// last the full admission, whose verdict picks queue, redirect, inject or drop.
    /// </summary>
    private async ValueTask ProcessOutboundPacketCoreAsync(ReadOnlyMemory<byte> packet,WinDivertAddress capturedAddress,bool tcpSocketAuthorityReady,CancellationToken cancellationToken)
    {
        if(_closing)return;
        // The service-control lookup uses the capture timestamp and is done before the gate is
        // awaited.
        var serviceControl=ServiceControlSockets.Shared.Find(packet.Span,capturedAddress.Timestamp);
        await _adapterGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        var gateHeld=true;
        try
        {
            var direct=CancellationToken.None;
        // Checked again under the gate, because close may have begun while this call was waiting.
        if(_closing)return;
        
        // PHASE 0: IP FRAGMENT REASSEMBLY
        // Check if this packet belongs to a fragmented packet chain we've already evaluated
        if (packet.Length >= 20 && ((packet.Span[0] >> 4) & 0xF) == 4) // IPv4
        {
            // IHL is the low nibble times 4. For example, a first byte of 0x45 gives 20 bytes;
            // anything under 20, or longer than the packet, counts as malformed.
            var ihl = (packet.Span[0] & 0xF) * 4;
            if (ihl >= 20 && packet.Length >= ihl)
            {
                // Bytes 6–7 hold the flags and the offset. Bit 0x2000 is More Fragments and the
                // low 13 bits are the offset. For example, 0x2000 is a first fragment and 0x00B9
                // is a last fragment at offset 185. A packet is a fragment if either part is set.
                var flags = BinaryPrimitives.ReadUInt16BigEndian(packet.Span.Slice(6, 2));
                var mf = (flags & 0x2000) != 0;
                var fragmentOffset = (ushort)(flags & 0x1FFF);
                var isFragment = mf || fragmentOffset > 0;

                // SERVICE CONTROL BYPASS
                if (!isFragment && serviceControl is not null)
                {
                    // Only whole packets that match a service-control socket take this path; they
                    // are injected under the control lease and skip admission entirely.
                    await SafeInjectAsync(packet, capturedAddress, direct, serviceControl).ConfigureAwait(false);
                    return;
                }
                if (isFragment)
                {
                    var protocol = packet.Span[9];
                    var sourceAddress = BinaryPrimitives.ReadUInt32BigEndian(packet.Span.Slice(12, 4));
                    var destinationAddress = BinaryPrimitives.ReadUInt32BigEndian(packet.Span.Slice(16, 4));
                    // The key is built from protocol, addresses and the IP identification in bytes
                    // 4–5, together with the data-plane generation and capture interface indices.
                    // Chains therefore never match across generations or interfaces.
                    var fragKey = new FragmentKey(protocol, sourceAddress, destinationAddress, BinaryPrimitives.ReadUInt16BigEndian(packet.Span.Slice(4, 2)),_dataPlaneGeneration,capturedAddress.IfIdx,capturedAddress.SubIfIdx);
            
                    // Only the first fragment carries the transport header, so this is the only
                    // place where ports can be read.
                    if (fragmentOffset == 0 && mf)
                    {
                        // First fragment: evaluate ports.
                        if(packet.Length >= ihl + 4){
                            // Valid TCP or UDP port check.
                            if (protocol == 6 || protocol == 17)
                            {
                                var sourcePort = BinaryPrimitives.ReadUInt16BigEndian(packet.Span.Slice(ihl, 2));
                                var destPort = BinaryPrimitives.ReadUInt16BigEndian(packet.Span.Slice(ihl + 2, 2));
                                var tuple = new OriginalPacketTuple(protocol == 6 ? TransportProtocol.Tcp : TransportProtocol.Udp, sourceAddress, sourcePort, destinationAddress, destPort);
                                
                                // For a chain that belongs to an active tunnel mapping, this first
                                // fragment is not injected, and its follow-ups are recorded to be
                                // dropped.
                                if (_host.TryLookupActiveMapping(tuple, out var mapping) && mapping is not null)
                                {
                                    _fragmentTable.Record(fragKey, FragmentDisposition.DropCommitted);
                                    return;
                                }

                                // Selected authority: the fragment is not injected directly.
                                if (_admissionController.HasSelectedAuthority(tuple))
                                {
                                    // A chain with selected authority is dropped without any
                                    // record, so its later fragments take the endpoint-pair path
                                    // below.
                                    return;
                                }

                                // If neither matched, direct the fragment.
                                _fragmentTable.Record(fragKey, FragmentDisposition.Direct);
                                // Recording Direct before the injection lets later fragments of
                                // this chain be injected without looking at the endpoints again.
                                await SafeInjectAsync(packet, capturedAddress, direct).ConfigureAwait(false);
                                return; // first fragment evaluated
                            }
                        }

                        // No usable ports: evaluate by endpoint pair.
                        var protoType = protocol switch
                        {
                            17=>TransportProtocol.Udp,
                            6=>TransportProtocol.Tcp,
                            _=>default
                        };
                        // A first fragment too short to hold ports, or from a protocol other than
                        // 6 or 17, is judged by its endpoint pair alone. Other protocols map to
                        // default and are always recorded as Direct.
                        if (protoType != default && _host.HasActiveEndpointPair(protoType, sourceAddress, destinationAddress))
                        {
                            _fragmentTable.Record(fragKey, FragmentDisposition.DropCommitted);
                            return;
                        }
                        
                        // If neither matched, direct the fragment.
                        _fragmentTable.Record(fragKey, FragmentDisposition.Direct);
                        await SafeInjectAsync(packet, capturedAddress, direct).ConfigureAwait(false);
                        return;
                    }
                    else // Subsequent fragments (MF=1 with offset>0, or last fragment with offset>0):
                    {
                        // An expired entry is removed by TryGet and treated like an unknown chain.
                        if (_fragmentTable.TryGet(fragKey, out var firstFragmentDisposition))
                        {
                            // Follow-up fragments of a chain whose first fragment was claimed by a
                            // tunnel mapping are dropped silently.
                            if (firstFragmentDisposition == FragmentDisposition.DropCommitted)
                            {
                                // Drop committed follow-ups — silent, do not inject.
                            }
                            else
                            {
                                await SafeInjectAsync(packet, capturedAddress, direct).ConfigureAwait(false);
                            }

                            // Track and clean up state after last fragment of followed-up chain
                            if (!mf)
                            {
                                // A fragment with MF clear ends the chain, so its entry is removed
                                // early instead of waiting to expire.
                                _fragmentTable.Remove(fragKey);
                            }
                            return;
                        }

                        // No recorded state: evaluate by endpoint pair.
                        var orphanProto = protocol switch
                        {
                            17=>TransportProtocol.Udp,
                            6=>TransportProtocol.Tcp,
                            _=>default
                        };

                        // A fragment whose first fragment was never seen, or whose entry expired,
                        // is dropped if its TCP or UDP endpoint pair has an active tunnel.
                        // Otherwise it is injected.
                        if (orphanProto != default && _host.HasActiveEndpointPair(orphanProto, sourceAddress, destinationAddress))
                        {
                            return;
                        }

                        await SafeInjectAsync(packet, capturedAddress, direct).ConfigureAwait(false);
                        return;
                    }
                }
                else if (_admissionController.IsSelectedPathUnavailableForPacket(packet.Span))
                {
                    // A whole IPv4 packet whose selected path is unavailable is dropped before
                    // admission.
                    return;
                }
            }
            else
            {
                // Malformed header or bad length: inject directly.
                await SafeInjectAsync(packet, capturedAddress, direct).ConfigureAwait(false);
                // Packets with a bad IHL, and all non-IPv4 packets below, skip admission.
                // SafeInjectAsync may still redirect them when they have selected authority.
                return;
            }
        }
        else
        {
            // Not IPv4: inject directly.
            await SafeInjectAsync(packet, capturedAddress, direct).ConfigureAwait(false);
            return;
        }

        // PHASE FAST-PATH FOR ACTIVE CONNECTIONS
        if(TunnelPacketPreparer.TryProbeActiveOriginalTuple(packet.Span,out var fastPathTuple,out _))
        {
            // A packet whose tuple already has an active mapping skips admission. It is owned as a
            // tunnel candidate and queued for the selected pump. If the actor is stopped it is
            // dropped, so nothing new is queued during drain.
            if(_host.TryLookupActiveMapping(fastPathTuple,out var fastPathMapping))
            {
                if(_actor.IsStopped) return; // Drain! Do not enqueue
                var fastPathCandidate=AdmissionResult.TunnelCandidate(fastPathTuple,fastPathMapping.Identity,null,"ActiveMapping");
                // If TryOwn refuses, for example when the work budget is spent, the packet is
                // dropped.
                if(_workOwner.TryOwn(fastPathCandidate,packet.Span,capturedAddress,cancellationToken,null,true,true)) _workOwner.Queue(fastPathCandidate.Work);
                return;
            }
        }

        var admission =
            _admissionController.AdmitPacket(packet.Span, tcpSocketAuthorityReady, capturedAddress, cancellationToken);
        if (admission.Disposition is AdmissionDisposition.TunnelCandidate)
        {
            DispatchOwnedAdmission(admission);
            return;
        }

        // Work from fail-closed and unknown results is released by DispatchOwnedAdmission, because
        // those results are neither tunnel candidates nor final direct results.
        if (admission.Disposition is AdmissionDisposition.FailClosedSelected or AdmissionDisposition.DropUnknown)
        {
            DispatchOwnedAdmission(admission);
            return;
        }

        // Any other result that is not final direct, such as a pending one, leaves the packet
        // unhandled here. ResolvePendingAuthorityAsync may dispatch it later.
        if (admission.Disposition is not AdmissionDisposition.DirectFinal)
        {
            return;
        }

        // A final direct result that already carries owned work is queued for the direct pump
        // instead of being injected inline.
        if(admission.Work is not null)
        {
            DispatchOwnedAdmission(admission);
            return;
        }

        // When this tuple's UDP flow already has queued work committed to direct fallback, the
        // packet is queued behind that work as a tunnel candidate instead of being injected ahead
        // of it.
        if(HasQueuedUdpFallback(packet.Span,out var queuedFallbackIdentity))
        {
            var fallback=AdmissionResult.TunnelCandidate(admission.Tuple,queuedFallbackIdentity,null,"QueuedUdpDirectFallback");
            if(_workOwner.TryOwn(fallback,packet.Span,capturedAddress,cancellationToken,null,false,false))_workOwner.Queue(fallback.Work);
            return;
        }

        // If direct work for this tuple is still queued, the packet is queued as well, so it is
        // not sent before those packets.
        if(_workOwner.HasDirectWork(admission.Tuple))
        {
            if(_admissionController.OwnQueuedDirect(admission,packet.Span,capturedAddress,cancellationToken))_workOwner.Queue(admission.Work);
            return;
        }

        // Prefers the packet the admission retained, when it is non-empty, over the raw capture.
        var injected = admission.RetainedPacket is { Length: > 0 } ? admission.RetainedPacket : packet;
        if (injected.IsEmpty) return;
        await SafeInjectAsync(injected, capturedAddress, direct).ConfigureAwait(false);
        return;
        }
        catch (OperationCanceledException) when (!gateHeld && _actor.IsStopped) { return; }
        catch (InvalidOperationException) when (!gateHeld && _actor.IsStopped) { return; }
        finally
        {
            // Releases the gate on every path, including the early returns inside the try block.
            if (gateHeld) _adapterGate.Release();
        }
    }

    /// <summary>
    /// Under the gate, asks the admission controller to settle a tuple whose authority was pending,
    /// and dispatches any result it gives. It does nothing after close.
    /// </summary>
    public async ValueTask ResolvePendingAuthorityAsync(
        OriginalPacketTuple tuple,
        bool tcpSocketAuthorityReady,
        CancellationToken cancellationToken = default)
    {
        if (_closing) return;
        await _adapterGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_closing)
            {
                return;
            }

            var resolved = _admissionController.ResolvePendingAuthority(
                tuple,
                tcpSocketAuthorityReady);
            if (resolved is not null) DispatchOwnedAdmission(resolved);
        }
        finally
        {
            _adapterGate.Release();
        }
    }

    /// <summary>
    /// Sweeps expired fragment chains under the gate, so the sweep never interleaves with packet
    /// processing.
    /// </summary>
    public async ValueTask ExpireDueAsync(CancellationToken cancellationToken = default)
    {
        if(_closing)return;
        await _adapterGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try{if(_closing)return;_fragmentTable.ExpireDue();}finally { _adapterGate.Release(); }
    }

    /// <summary>
    /// Setting _closing before taking the gate makes new calls return early. Waiting for the gate
    /// lets any packet already in progress finish. Under the gate, owned work is drained and
    /// closed, fragment state is cleared and both pumps are woken to exit. The pumps are awaited
    /// outside the gate, so pump work that needs the gate through a redirect cannot deadlock.
    /// Direct submission is retired afterwards unless authority is to be preserved.
    /// </summary>
    public async ValueTask CloseAndDrainAsync(CancellationToken cancellationToken=default)
    {
        _closing=true;
        await _adapterGate.WaitAsync().ConfigureAwait(false);
        try
        {
            _workOwner.BeginDrain();
            _admissionController.CloseOwnedWork();
            _fragmentTable.Clear();
            _pumpsClosing=true;
            SignalOwnedPump(false);
            SignalOwnedPump(true);
        }
        finally{_adapterGate.Release();}
        await Task.WhenAll(_selectedPump,_directPump).ConfigureAwait(false);
        if(!PreserveAuthorityOnClose)_admissionController.RetireDirectSubmission();
    }
    
    /// <summary>
    /// Tries to reserve an injection context once. If that fails, stale entries are pruned and the
    /// reservation is tried once more. The prune predicate is true when a stored tuple still has an
    /// active mapping whose identity equals the stored identity.
    /// </summary>
    internal bool TryReserveInjectionContext(OriginalPacketTuple tuple,ConnectionIdentity identity,WinDivertAddress address)
    {
        bool Reserve()=>_contextTable.TryReserve(tuple,identity,address,true);
        if(Reserve())return true;
        _contextTable.PruneStale((t,storedIdentity)=>
            _host.TryLookupActiveMapping(t,out var m)&&m is not null&&m.Identity.Equals(storedIdentity));
        return Reserve();
    }

    /// <summary>
    /// Tells the context table whether the identity still owned a live mapping for its tuple when
    /// its reservation ended.
    /// </summary>
    private void CompleteInjectionReservation(ConnectionIdentity identity)
    {
        bool wasLive=_host.TryLookupActiveMapping(identity.ToOriginalTuple(),out var mapping)&&mapping?.Identity==identity;
        _contextTable.CompleteReservation(identity,wasLive);
    }

    /// <summary>
    /// Falls back to direct injection only for UDP candidates with a commit result that allows it,
    /// a candidate identity and a non-empty retained packet. The host must also accept the
    /// fallback, which it is handed a callback to record in the admission controller. The packet is
    /// then injected with the identity as the expected fallback.
    /// </summary>
    private async ValueTask TryFallbackUdpAsync(AdmissionResult candidate, CommitResult result, WinDivertAddress address)
    {
        if (candidate.Tuple.Protocol != TransportProtocol.Udp ||
            !result.CanFallbackDirect ||
            !candidate.CandidateIdentity.HasValue ||
            candidate.RetainedPacket is not { Length: > 0 } ||
            !_host.TryCommitUdpDirectFallback(
                candidate.CandidateIdentity.Value,
                () => _admissionController.CommitUdpDirectFallback(
                    candidate.CandidateIdentity.Value)))
        {
            return;
        }
        ServiceRuntimeLog.Info("TUNNEL_UDP_DIRECT_BEFORE_COMMIT reason=" + result.Reason);
        await SafeInjectAsync(
            candidate.RetainedPacket,
            address,
            CancellationToken.None,
            null,
            candidate.CandidateIdentity).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs the selected commit for a single candidate, between reserving and completing its
    /// injection context. If the reservation fails the packet is dropped, and the pump releases the
    /// work. The first callback injects directly when the identity has already switched to UDP
    /// direct fallback. The second callback handles a failed commit through TryFallbackUdpAsync.
    /// </summary>
    private async ValueTask CommitOwnedCandidateAsync(PacketWork work)
    {
        var candidate=work.Admission;
        var identity=candidate.CandidateIdentity.Value;
        if(!TryReserveInjectionContext(candidate.Tuple,identity,work.Address))return;
        try{
            await _actor.CommitOutboundBatchAsync(
                [candidate],
                async owned=>
                {
                    if(!_admissionController.IsCommittedUdpDirectFallback(identity))return false;
                    await SafeInjectAsync(owned.RetainedPacket,work.Address,CancellationToken.None,null,identity).ConfigureAwait(false);
                    return true;
                },
                (owned,commit)=>TryFallbackUdpAsync(owned,commit,work.Address),
                work.Cancellation).ConfigureAwait(false);
        }
        finally{CompleteInjectionReservation(identity);}
    }

    /// <summary>
    /// Returns true only when the directWork item was handed over by a redirect. A successful
    /// direct injection also returns false, so callers must not read the result as delivery.
    /// Packets sent under a control lease go through SubmitControl; all others go through
    /// SubmitDirect with the expected fallback and classification.
    /// </summary>
    private async ValueTask<bool> SafeInjectAsync(ReadOnlyMemory<byte> packet, WinDivertAddress address,
        CancellationToken ct,ServiceControlSockets.Lease? control = null,ConnectionIdentity? expectedUdpFallback=null,object? expectedClassification=null,PacketWork? directWork=null)
    {
        // Non-control packets with selected authority are redirected instead of injected directly.
        if (control is null && _admissionController.HasSelectedAuthorityForPacket(packet.Span))
        {
            // A packet that has selected authority and no control lease is never injected
            // directly; it can only be redirected.
            return RedirectSharedUdp(packet,address,ct,directWork);
        }

        if (packet.IsEmpty) return false;
        try
        {
            var outcome=await _injector.InjectDirectAsync(packet,address,send=>control is null?_admissionController.SubmitDirect(packet,send,expectedUdpFallback,expectedClassification):_admissionController.SubmitControl(control,send),ct).ConfigureAwait(false);
            // For non-Control packets, SelectedDenied/Retired returned by the fence means the
            // packet could not be sent as direct; recover as a shared tunnel candidate rather
            // than leaking the capture to arbitrary direct egress.
            if(outcome==DirectSubmissionOutcome.SelectedDenied&&packet.Span[0]>>4==6)
            {
                // IPv6 packets denied as selected are dropped rather than redirected. The warning
                // is logged only the first time.
                if(Interlocked.Exchange(ref _ipv6BlockDiagnosticLogged,1)==0)
                    ServiceRuntimeLog.Warning("SELECTED_IPV6_BLOCKED: 此已归属流不支持 IPv6 加速，已阻止普通注回；IPv4 回退取决于应用。");
                return false;
            }
            // A non-control packet denied or retired by the submission fence gets a second chance
            // as shared UDP work, not direct egress.
            if(control is null&&outcome is DirectSubmissionOutcome.SelectedDenied or DirectSubmissionOutcome.Retired)
                return RedirectSharedUdp(packet,address,ct,directWork);
        }
        catch (Exception ex) { _host.PoisonFromOuterTransport("InjectorException: " + ex.GetType().Name); }
        return false;
    }

    /// <summary>
    /// Refuses once closing or when the packet lacks shared UDP authority. A pump's work item is
    /// passed to the controller, which decides whether ownership moves. A packet without work is
    /// admitted again with TCP authority marked ready, and the result is dispatched; false is
    /// returned because no work changed hands.
    /// </summary>
    private bool RedirectSharedUdp(ReadOnlyMemory<byte> packet,WinDivertAddress address,CancellationToken ct,PacketWork? directWork)
    {
        if(_closing||!_admissionController.HasSharedUdpAuthority(packet.Span))return false;
        if(directWork is not null)return _admissionController.RedirectSharedUdp(directWork);
        DispatchOwnedAdmission(_admissionController.AdmitPacket(packet.Span,true,address,ct));
        return false;
    }
}

/// <summary>
/// Carries the data-plane generation and the native error code, which may be absent, for a
/// NETWORK-layer close that could not be confirmed.
/// </summary>
internal sealed class NetworkCloseUnconfirmedException(long generation,int? nativeErrorCode)
    :InvalidOperationException($"WinDivert NETWORK close unconfirmed: generation={generation} code={nativeErrorCode}")
{
    internal long Generation{get;}=generation;
    internal int? NativeErrorCode{get;}=nativeErrorCode;
}
/// <summary>
/// Each call returns its own last error through an out parameter, so callers never read thread
/// error state themselves. This also lets the native layer be replaced, for example in tests.
/// </summary>
internal interface IWinDivertNative
{
    nint Open(string filter,WinDivertLayer layer,short priority,ulong flags,out int lastError);
    bool SetParam(nint handle,uint param,ulong value,out int lastError);
    bool Recv(nint handle,byte[] packet,uint packetLen,ref uint readLen,ref WinDivertAddress address,out int lastError);
    bool Send(nint handle,byte[] packet,uint packetLen,nint sendLen,ref WinDivertAddress address,out int lastError);
    bool Shutdown(nint handle,WinDivertShutdownMode how,out int lastError);
    bool Close(nint handle,out int lastError);
    /// <summary>
    /// Default interface method: it recomputes checksums over the entire array with flags 0,
    /// whatever length was received.
    /// </summary>
    void CalcChecksums(byte[] packet,ref WinDivertAddress address){WinDivertNative.WinDivertHelperCalcChecksums(packet,(uint)packet.Length,ref address,0);}
}
internal sealed class DefaultWinDivertNative:IWinDivertNative
{
    public static readonly DefaultWinDivertNative Instance=new();
    public nint Open(string filter,WinDivertLayer layer,short priority,ulong flags,out int lastError){
        var handle=WinDivertNative.WinDivertOpen(filter,layer,priority,flags);
        // A handle of zero or -1 is treated as a failed open, and the Win32 error is captured
        // right away. A valid handle reports 0.
        lastError=handle==nint.Zero||handle==new nint(-1)?Marshal.GetLastWin32Error():0;
        return handle;
    }
    public bool SetParam(nint handle,uint param,ulong value,out int lastError){
        bool n=WinDivertNative.WinDivertSetParam(handle,param,value);
        // The error is read only on failure, before any other call can overwrite it; success
        // reports 0. The same pattern applies to Recv, Send, Shutdown and Close.
        lastError=n?0:Marshal.GetLastWin32Error();
        return n;
    }
    public bool Recv(nint handle,byte[] packet,uint packetLen,ref uint readLen,ref WinDivertAddress address,out int lastError){
        bool n=WinDivertNative.WinDivertRecv(handle,packet,packetLen,ref readLen,ref address);
        lastError=n?0:Marshal.GetLastWin32Error();
        return n;
    }
    public bool Send(nint handle,byte[] packet,uint packetLen,nint sendLen,ref WinDivertAddress address,out int lastError){
        bool n=WinDivertNative.WinDivertSend(handle,packet,packetLen,sendLen,ref address);
        lastError=n?0:Marshal.GetLastWin32Error();
        return n;
    }
    public bool Shutdown(nint handle,WinDivertShutdownMode how,out int lastError){
        bool n=WinDivertNative.WinDivertShutdown(handle,how);
        lastError=n?0:Marshal.GetLastWin32Error();
        return n;
    }
    public bool Close(nint handle,out int lastError){
        bool n=WinDivertNative.WinDivertClose(handle);
        lastError=n?0:Marshal.GetLastWin32Error();
        return n;
    }
}

/// <summary>WinDivert data-plane send failure.</summary>
public sealed class WinDivertSendException(int errorCode,string message):Exception(message)
{
    /// <summary>
    /// The native error code given at construction, exposed alongside the message.
    /// </summary>
    public int ErrorCode{get;}=errorCode;
}
