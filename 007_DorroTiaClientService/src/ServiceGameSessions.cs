/*
 * Tracks, per calling process, the recognition ids it holds open against a game session store. The
 * process's owner entry is kept only while the process is alive and holds at least one id.
 * ReadAsync pins the caller's process, watches for its exit, reads a snapshot and then adds or
 * removes the query's id. One gate serializes ReadAsync, exit retirement and disposal over the
 * owner map. Each retirement releases the store, closes the owner, then releases the full catalog.
 */
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using DorroTia.Client.Contracts;
using DorroTia.Client.Service.GameRecognition;
namespace DorroTia.Client.Service;

sealed class ServiceGameSessions:IAsyncDisposable,IDisposable{
 readonly GameSessionStore store;
 readonly ServiceFullCatalogRecognition? fullCatalog;
 readonly SemaphoreSlim gate=new(1,1);
 readonly Dictionary<PipeProcessInstance,Owner> owners=new();
 bool disposed;
 public ServiceGameSessions(GameSessionStore store,ServiceFullCatalogRecognition? fullCatalog=null){this.store=store;this.fullCatalog=fullCatalog;}
 /// <summary>
 /// Creation time is part of the key, so a reused process id with a new creation time yields a
 /// different key.
 /// </summary>
 static string Key(PipeProcessInstance process)=>$"{process.UserSid}/{process.SessionId}/{process.ProcessId}/{process.CreationTimeFileTime}";
 internal async Task<GameSessionSnapshot> ReadAsync(GameSessionQuery query,PipeCallerIdentity caller,CancellationToken token){
  if(!caller.HasValidTokenScope||!caller.TryGetProcess(out var process))throw new InvalidDataException("CALLER_SCOPE_UNAVAILABLE");
  // History reads skip the gate and never create or retire an owner.
  if(query.ReadHistory)return store.ReadHistory(Key(process),query,token);
  await gate.WaitAsync(token);
  try{
   ObjectDisposedException.ThrowIf(disposed,this);
   // Sweeps owners that exited or hold no ids before this caller is resolved, so stale entries do
   // not outlive the next non-history read.
   foreach(var owner in owners.Where(o=>o.Value.Exited||o.Value.Products.Count==0).ToArray()){store.ReleaseOwner(Key(owner.Key));await owner.Value.Close();fullCatalog?.ReleaseOwner(Key(owner.Key));owners.Remove(owner.Key);}
   // If the exit watch cannot be registered, the fresh pin is disposed before rethrowing, so no
   // pin is held outside the map.
   if(!owners.TryGetValue(process,out var retained)){retained=new Owner(caller.ProcessPin.Retain());try{retained.Watch=retained.Pin.WatchExit(()=>{retained.Exited=true;store.ReleaseOwner(Key(process));_=RetireExitedOwnerAsync(process,retained);});}catch{retained.Pin.Dispose();throw;}owners.Add(process,retained);}
   object? failure=null;GameSessionSnapshot? snapshot=null;
   try
   {
    snapshot=fullCatalog is null?store.Read(Key(process),query,token):fullCatalog.Read(store,Key(process),query,token);
    if(retained.Exited||retained.Pin.ReadState()!=PipeProcessState.Alive){store.ReleaseOwner(Key(process));throw new InvalidDataException("CALLER_SCOPE_UNAVAILABLE");}
    if(query.Release)retained.Products.Remove(query.RecognitionId);else retained.Products.Add(query.RecognitionId);
   }
   catch(Exception ex){failure=ex;}
   // This also runs after a failed read: a new owner whose first read threw has no ids yet and is
   // removed here.
   if(retained.Products.Count==0){store.ReleaseOwner(Key(process));await retained.Close();fullCatalog?.ReleaseOwner(Key(process));owners.Remove(process);}
   // Rethrows only after cleanup, keeping the original stack trace.
   if(failure is not null)ExceptionDispatchInfo.Capture((Exception)failure).Throw();
   return snapshot!;
  }finally{gate.Release();}
 }
 async Task RetireExitedOwnerAsync(PipeProcessInstance process,Owner expected){
  await gate.WaitAsync();
  // The reference check leaves alone any owner that replaced the exited one; the store was already
  // released by the exit callback.
  try{if(owners.TryGetValue(process,out var current)&&ReferenceEquals(current,expected)){await current.Close();fullCatalog?.ReleaseOwner(Key(process));owners.Remove(process);}}
  catch(Exception caught) when(caught is not OutOfMemoryException and not StackOverflowException){}finally{gate.Release();}
 }
 public async ValueTask DisposeAsync(){await gate.WaitAsync();try{disposed=true;foreach(var owner in owners.ToArray()){store.ReleaseOwner(Key(owner.Key));await owner.Value.Close();fullCatalog?.ReleaseOwner(Key(owner.Key));owners.Remove(owner.Key);}}finally{gate.Release();}}
 public void Dispose()=>DisposeAsync().AsTask().GetAwaiter().GetResult();
 /// <summary>
 /// Exited is written by the exit callback outside the gate and read under it. Close disposes the
 /// watch before the pin.
 /// </summary>
 sealed class Owner{internal readonly IPipeProcessPin Pin;internal IAsyncDisposable? Watch;internal volatile bool Exited;internal readonly HashSet<string> Products;public Owner(IPipeProcessPin pin){Pin=pin;Products=new(StringComparer.Ordinal);}internal async ValueTask Close(){if(Watch is not null)await Watch.DisposeAsync();Pin.Dispose();}}
}
