/*
 * Schedules delayed duplicate sends of an accepted ciphertext packet: CompleteOriginal checks the
 * packet against the owner scope and size budget, copies it and queues one timed copy per slot. A
 * deadline timer wakes RunDue, which submits due copies one at a time outside the lock and then
 * requeues each group at its next scheduled slot. All group, pressure and drain state is shared
 * under one gate, and CloseAndDrain cancels what is still pending and completes once in-flight
 * sends finish.
 */
using System.Buffers.Binary;
using System.Diagnostics;

namespace DorroTia.Client.Service.Traffic;

/// <summary>
/// Validate requires at least 20 inner bytes, no prefix bytes and 60 bytes of outer headroom. Fits
/// then bounds the ciphertext: with InnerLimit 1420 and OuterIpv4Limit 1480, a 1452-byte packet
/// fits (1452 ≤ 1452, 1452+28 ≤ 1480) and a 1453-byte one does not.
/// </summary>
internal readonly record struct NativePacketIdentity(ulong Counter,string KeyTag);internal readonly record struct FinalReplicationBudget(int InnerLimit,int ProtectionPrefixBytesApplied,int OuterIpv4Limit){internal void Validate(){if(InnerLimit<20||ProtectionPrefixBytesApplied!=0||OuterIpv4Limit<InnerLimit+60)throw new ArgumentException("Final padding-aware budget with zero external declaration bytes is required.");}internal bool Fits(int wgLength)=>wgLength>32&&wgLength<=InnerLimit+32&&wgLength+28<=OuterIpv4Limit;}
/// <summary>
/// Requires TotalCap of 2 to 4, a finite MeanExtra between 0 and TotalCap-1, and SpreadUs from 0 to
/// 15000.
/// </summary>
internal readonly record struct CopyPlan(ulong Revision,ulong ExecutionEpoch,double MeanExtra,int TotalCap,int SpreadUs){internal void Validate(){if(TotalCap is<2 or>4||!double.IsFinite(MeanExtra)||MeanExtra<0||MeanExtra>TotalCap-1||SpreadUs is < 0 or>15000)throw new ArgumentException("Invalid replication plan.");}}
/// <summary>
/// Arm converts the microsecond deadline to whole milliseconds, rounding up (2500 µs ahead becomes
/// 3 ms), and a null deadline stops the timer; each call replaces the wake callback.
/// </summary>
internal sealed class CopyDeadlineTimer:ICopyDeadlineTimer{private readonly Func<long> _clock;private readonly Timer _timer;private Action? _wake;internal CopyDeadlineTimer(Func<long> clock){_clock=clock;_timer=new(_=>Volatile.Read(ref _wake)?.Invoke(),null,Timeout.Infinite,Timeout.Infinite);}public void Arm(long? dueUs,Action wake){Volatile.Write(ref _wake,wake);_timer.Change(dueUs is null?Timeout.InfiniteTimeSpan:TimeSpan.FromMilliseconds((Math.Max(0,dueUs.Value-_clock())+999)/1000),Timeout.InfiniteTimeSpan);}public void Dispose()=>_timer.Dispose();}
/// <summary>
/// A Group owns a private copy of the packet plus one due time and state per copy slot; _fraction
/// carries the fractional part of MeanExtra from one original to the next.
/// </summary>
internal sealed class ReplicationSendGroups:IAsyncDisposable{private enum SlotState{Scheduled,Dispatching,Terminal}private sealed class Group{internal required NativePacketIdentity Identity;internal required byte[] Buffer;internal required long Created;internal required long[] Due;internal required SlotState[] Slots;internal bool Dispatching;internal int NextSlot;internal long Order;}private readonly ReplicationScope _scope;private readonly FinalReplicationBudget _budget;private readonly Func<ReplicationScope,NativePacketIdentity,ReadOnlyMemory<byte>,CopySubmission> _submit;private readonly Func<long> _clock;private readonly ICopyDeadlineTimer _timer;private readonly SortedSet<Group> _groups;private readonly object _gate=new();private readonly TaskCompletionSource _drained=new(TaskCreationOptions.RunContinuationsAsynchronously);private long _nextOrder,_latestCreated;private int _inflight,_running;private bool _closed,_pressured;private double _fraction;
/// <summary>
/// Groups sort by the due time of their next slot, with creation order breaking ties, so a group
/// must be removed before NextSlot changes and added back afterwards.
/// </summary>
internal ReplicationSendGroups(ReplicationScope scope,FinalReplicationBudget budget,Func<ReplicationScope,NativePacketIdentity,ReadOnlyMemory<byte>,CopySubmission> submit,Func<long>? clock=null,ICopyDeadlineTimer? timer=null){budget.Validate();if(scope.Generation<=0||scope.TransportIncarnation<0||(int)scope.Direction>1||string.IsNullOrWhiteSpace(scope.PeerIdentity))throw new ArgumentException("Actual owner scope required.");_scope=scope;_budget=budget;_submit=submit;_clock=clock??MonotonicUs;_timer=timer??new CopyDeadlineTimer(_clock);_groups=new(Comparer<Group>.Create((a,b)=>{var c=a.Due[a.NextSlot].CompareTo(b.Due[b.NextSlot]);return c==0?a.Order.CompareTo(b.Order):c;}));}
internal static long MonotonicUs()=>(long)(Stopwatch.GetTimestamp()*(1_000_000.0/Stopwatch.Frequency));
/// <summary>
/// The copy count is floor(MeanExtra) plus the carried fraction: with MeanExtra 1.5, successive
/// calls schedule 1 and then 2 copies. Slots are spread evenly, so 2 copies with SpreadUs 1000 fall
/// due at now+500 and now+1000. Each new original clears the back-pressure flag.
/// </summary>
internal bool CompleteOriginal(ReplicationScope scope,NativePacketIdentity identity,ReadOnlySpan<byte> ciphertext,SubmissionEvidence evidence,CopyPlan plan,bool allowCopies=true){plan.Validate();if(scope!=_scope||identity.KeyTag is null||identity.KeyTag.Length!=64||!_budget.Fits(ciphertext.Length)||ReplicationSession.TransportDeclaration(ciphertext)!=0||BinaryPrimitives.ReadUInt64LittleEndian(ciphertext[8..])!=identity.Counter)return false;lock(_gate){if(_closed||evidence!=SubmissionEvidence.KnownAccepted)return false;if(!allowCopies)return true;_pressured=false;var count=(int)Math.Floor(plan.MeanExtra);var fraction=plan.MeanExtra-count+_fraction;if(fraction>=1){count++;fraction--;}_fraction=fraction;if(count==0)return true;Group? group=null;try{var now=_clock();var buffer=new byte[ciphertext.Length];ciphertext.CopyTo(buffer);group=new(){Identity=identity,Buffer=buffer,Created=now,Order=_nextOrder++,Due=new long[count],Slots=new SlotState[count]};for(var i=0;i<count;i++)group.Due[i]=checked(now+((long)(i+1)*plan.SpreadUs)/count);_groups.Add(group);_latestCreated=Math.Max(_latestCreated,now);ArmLocked();return true;}catch{if(group is not null&&_groups.Contains(group))CancelLocked(group);return false;}}}
/// <summary>
/// Dispatching groups are skipped, and null disarms the timer.
/// </summary>
private void ArmLocked(){long? next=null;foreach(var g in _groups)if(!g.Dispatching){next=g.Due[g.NextSlot];break;}_timer.Arm(next,RunDue);}
/// <summary>
/// The _running flag allows only one caller to dispatch at a time. If the clock reads earlier than
/// the latest creation time, groups created after that reading are cancelled. The slot number plus
/// 2 is written into byte 1 before the send, and a throwing submit counts as unknown evidence. A
/// WouldBlock or Unavailable refusal sets pressure and cancels every group, while any other refusal
/// cancels only this group.
/// </summary>
internal void RunDue(){if(Interlocked.Exchange(ref _running,1)!=0)return;try{while(true){Group? group=null;int slot=-1;lock(_gate){var now=_clock();if(now<_latestCreated){foreach(var g in _groups.ToArray())if(now<g.Created)CancelLocked(g);_latestCreated=now;}group=_groups.Min;if(group is null||_closed||_pressured||group.Due[group.NextSlot]>now)return;slot=group.NextSlot;group.Slots[slot]=SlotState.Dispatching;group.Dispatching=true;_inflight++;group.Buffer[1]=checked((byte)(slot+2));}CopySubmission submission;try{submission=_submit(_scope,group!.Identity,group.Buffer);}catch{submission=new(SubmissionEvidence.Unknown,CopyFailure.Unexpected,true);}lock(_gate){group!.Slots[slot]=SlotState.Terminal;group.Dispatching=false;_inflight--;if(submission.Evidence==SubmissionEvidence.KnownNotSubmitted){if(submission.Failure is not (CopyFailure.WouldBlock or CopyFailure.Unavailable))CancelLocked(group);else{_pressured=true;foreach(var g in _groups.ToArray())CancelLocked(g);}}if(_groups.Contains(group)){_groups.Remove(group);var n=group.NextSlot;while(n<group.Slots.Length&&group.Slots[n]==SlotState.Terminal)n++;if(n<group.Slots.Length){group.NextSlot=n;try{_groups.Add(group);}catch{CancelLocked(group);}}else ReleaseIfCompleteLocked(group);}CompleteDrainLocked();}}}finally{Volatile.Write(ref _running,0);lock(_gate){try{if(!_closed)ArmLocked();}catch{foreach(var g in _groups.ToArray())CancelLocked(g);}}}}
/// <summary>
/// A slot that is dispatching stays as it is, so its group is released only after that send
/// returns.
/// </summary>
private void CancelLocked(Group g){for(var i=0;i<g.Slots.Length;i++)if(g.Slots[i]==SlotState.Scheduled)g.Slots[i]=SlotState.Terminal;ReleaseIfCompleteLocked(g);}
/// <summary>
/// Removal goes through the sorted set, so it needs the same NextSlot that was used when the group
/// was added.
/// </summary>
private void ReleaseIfCompleteLocked(Group g){if(g.Dispatching||g.Slots.Any(s=>s!=SlotState.Terminal))return;_groups.Remove(g);g.Buffer=[]; }
internal void RetireKey(string actualKeyTag){lock(_gate){foreach(var g in _groups.ToArray())if(g.Identity.KeyTag==actualKeyTag)CancelLocked(g);if(!_closed)ArmLocked();}}
/// <summary>
/// The returned task completes only after no sends are in flight and no groups remain.
/// </summary>
internal Task CloseAndDrain(){lock(_gate){_closed=true;foreach(var g in _groups.ToArray())CancelLocked(g);_timer.Dispose();CompleteDrainLocked();return _drained.Task;}}
private void CompleteDrainLocked(){if(_closed&&_inflight==0&&_groups.Count==0)_drained.TrySetResult();}public ValueTask DisposeAsync()=>new(CloseAndDrain());}
