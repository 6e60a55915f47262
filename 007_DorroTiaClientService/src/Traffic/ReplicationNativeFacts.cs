/*
 * Tracks which access keys are live for one replication scope and turns native access observations
 * into packet identities named by the hex form of each key tag. UpdateKeys replaces the key set by
 * retiring missing keys and adding new ones, while copy leases and liveness checks read the same
 * table under the shared host gate. A throwing observer only bumps ObserverErrors. Close retires
 * every key, drops all subscribers and fires the Closed handlers once, after which lookups fail.
 */
using DorroTia.Client.Service.Runtime;

namespace DorroTia.Client.Service.Traffic;

internal sealed class ReplicationNativeFacts : IReplicationNativeFacts
{
    private readonly object _hostGate;
    private readonly Dictionary<string, KeyOwner> _keys = new(StringComparer.Ordinal);
    private readonly ReplicationScope _scope;
    private readonly byte[] _wireSession;
    private readonly ulong _sequence;
    private readonly ulong _transportEpoch;
    private bool _closed;
    private int _activeBorrows;
    internal Action<AuthenticatedReplicationPacket>? AuthenticatedPacket;
    internal Action<NativePacketIdentity>? BusinessClassificationIncomplete;
    internal Action<string>? KeyRetired;
    internal Action<string>? KeyAdded;
    internal Action? Closed;
    /// <summary>
    /// Arguments are the identity, whether the packet was inbound, whether it was unique-accepted
    /// and whether it was replay-rejected, in that order.
    /// </summary>
    internal Action<NativePacketIdentity,bool,bool,bool>? TransportObserved;
    internal long ObserverErrors;
    internal int LiveKeys { get { lock (_hostGate) return _keys.Count; } }
    internal ReplicationNativeFacts(object hostGate,ReplicationScope scope,byte[] wireSession,ulong sequence,ulong transportEpoch)
    { _hostGate=hostGate;_scope=scope;_wireSession=wireSession.ToArray();_sequence=sequence;_transportEpoch=transportEpoch; }
    internal void UpdateKeys(IReadOnlyList<BoringTunAccessKey> keys)
    {
        // Iterates a snapshot so entries can be removed inside the loop; each removed owner is
        // marked not live first, so its outstanding leases and IsLiveKey treat it as retired.
        foreach (var pair in _keys.ToArray())
            if (!keys.Any(key => SameKey(pair.Value.Native,key)))
            { pair.Value.Live=false;_keys.Remove(pair.Key);NotifyKey(KeyRetired,pair.Key); }
        // Retirement still runs after Close, but no keys are added once closed.
        if (_closed) return;
        foreach (var key in keys)
            if (!_keys.Values.Any(owner => SameKey(owner.Native,key)))
            {
                // Keys are matched by their four tag fields but stored under the hex string of
                // KeyTag, the tag that identities and control scopes carry.
                string tag=Convert.ToHexString(key.KeyTag);
                _keys.Add(tag,new KeyOwner { Native=key });
                NotifyKey(KeyAdded,tag);
            }
    }
    private void NotifyKey(Action<string>? notify,string tag)
    {
        // Calls each subscriber on its own, so one that throws does not stop the rest.
        if(notify is null)return;foreach(Action<string> observe in notify.GetInvocationList())
            try{observe(tag);}
            catch{Interlocked.Increment(ref ObserverErrors);}
    }
    private static bool SameKey(BoringTunAccessKey a,BoringTunAccessKey b)=>
        a.KeyTag0==b.KeyTag0 && a.KeyTag1==b.KeyTag1 && a.KeyTag2==b.KeyTag2 && a.KeyTag3==b.KeyTag3;
    internal NativePacketIdentity? Identity(BoringTunAccessObservation facts)
    {
        // Returns null when closed or when the observation has no key; otherwise a linear scan
        // finds the owner with matching tag fields and pairs its tag with the packet counter.
        if (_closed || (facts.Flags & BoringTunAccessFlags.KeyPresent)==0)return null;
        foreach(var pair in _keys){var key=pair.Value.Native;
            if(key.KeyTag0==facts.KeyTag0&&key.KeyTag1==facts.KeyTag1&&key.KeyTag2==facts.KeyTag2&&key.KeyTag3==facts.KeyTag3)
                return new(facts.Counter,pair.Key);}
        return null;
    }
    internal NativePacketIdentity? Outbound(BoringTunAccessObservation facts)=>
        (facts.Flags & BoringTunAccessFlags.Outbound)==0 ? null : Identity(facts);
    internal IReadOnlyList<ControlScope> ControlScopes()
    {
        lock(_hostGate)return _keys.Keys.Select(tag=>new ControlScope(_wireSession.ToArray(),_sequence,_transportEpoch,Convert.FromHexString(tag))).ToArray();
    }
    internal void ObserveTransport(BoringTunAccessObservation facts)
    {
        bool outbound=(facts.Flags & BoringTunAccessFlags.Outbound)!=0;
        // Inbound observations resolve an identity only when authenticated; outbound ones always
        // try.
        var identity=outbound||facts.Authenticated?Identity(facts):null;
        if(identity is null)return;
        try{TransportObserved?.Invoke(identity.Value,!outbound,facts.UniqueAccepted,facts.ReplayRejected);}
        catch{Interlocked.Increment(ref ObserverErrors);}
    }
    public bool TryGetCommittedPacketIdentity(CommitResult result,out NativePacketIdentity identity)
    {
        identity=result.ReplicationNativeIdentity ?? default;
        return result.ReplicationNativeIdentity is not null;
    }
    public bool IsLiveKey(ReplicationScope scope,NativePacketIdentity identity)
    {
        // TryEnter does not wait, so if another thread holds the gate the key is reported as not
        // live instead of blocking the caller.
        if(!Monitor.TryEnter(_hostGate))return false;
        try{return !_closed&&scope==_scope&&identity.KeyTag is not null&&_keys.TryGetValue(identity.KeyTag,out var owner)&&owner.Live;}
        finally{Monitor.Exit(_hostGate);}
    }
    public bool TryAcquireCopyLease(ReplicationScope scope,NativePacketIdentity identity,out IDisposable? lease)
    {
        lease=null;if(!Monitor.TryEnter(_hostGate))return false;
        try{if(_closed||scope!=_scope||identity.KeyTag is null||!_keys.TryGetValue(identity.KeyTag,out var owner)||!owner.Live)return false;
            // The lease counts against both the owner and this host; disposing it undoes both
            // counts.
            lease=new Borrow(owner,this);Interlocked.Increment(ref owner.Borrows);Interlocked.Increment(ref _activeBorrows);return true;}
        finally{Monitor.Exit(_hostGate);}
    }
    public bool ResolveLiveControlScope(ControlScope scope)
    {
        // Resolves only if the sequence, transport epoch, wire session bytes and key tag all still
        // match this instance.
        lock(_hostGate)return!_closed&&scope.Sequence==_sequence&&scope.TransportEpoch==_transportEpoch&&scope.WireSession.AsSpan().SequenceEqual(_wireSession)&&_keys.ContainsKey(Convert.ToHexString(scope.KeyTag));
    }
    internal void Observe(AuthenticatedReplicationPacket packet)
    {
        if(_closed||!_keys.ContainsKey(packet.Identity.KeyTag))return;
        try{AuthenticatedPacket?.Invoke(packet);}catch{Interlocked.Increment(ref ObserverErrors);}
    }
    internal void ObserveIncompleteBusinessClassification(NativePacketIdentity identity)
    {
        if(_closed||!_keys.ContainsKey(identity.KeyTag))return;
        try{BusinessClassificationIncomplete?.Invoke(identity);}catch{Interlocked.Increment(ref ObserverErrors);}
    }
    internal void Close()
    {
        lock(_hostGate)
        {
            if(_closed)return;_closed=true;
            foreach(var pair in _keys){pair.Value.Live=false;NotifyKey(KeyRetired,pair.Key);}_keys.Clear();
            // Closed is captured before the subscribers are cleared, so its handlers run exactly
            // once, still under the gate.
            AuthenticatedPacket=null;BusinessClassificationIncomplete=null;KeyRetired=null;KeyAdded=null;TransportObserved=null;var observe=Closed;Closed=null;
            if(observe is not null)foreach(Action item in observe.GetInvocationList())
                try{item();}catch{Interlocked.Increment(ref ObserverErrors);}
        }
    }
    private sealed class KeyOwner { internal int Borrows;internal bool Live=true;internal BoringTunAccessKey Native; }
    private sealed class Borrow(KeyOwner owner,ReplicationNativeFacts facts):IDisposable
    {
        private KeyOwner? _owner=owner;
        /// <summary>
        /// Exchange makes Dispose idempotent: only the first call finds the owner and decrements
        /// the counters.
        /// </summary>
        public void Dispose(){var released=Interlocked.Exchange(ref _owner,null);if(released is not null){Interlocked.Decrement(ref released.Borrows);Interlocked.Decrement(ref facts._activeBorrows);}}
    }
}
