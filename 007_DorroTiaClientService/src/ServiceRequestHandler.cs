/*
 * Validates local IPC requests and routes them to the tunnel coordinator and the game-related
 * hosts, turning their results into protocol responses. HandleAsync first honours cancellation,
 * then rejects any operation whose required payload is absent, and only then dispatches.
 * Pipe-owner control operations pass through the coordinator's authorization with a login
 * identity, and others go straight to the switch. Every response carries the protocol version and
 * echoes the operation, and failures carry an error code with a fixed message. Exceptions thrown
 * by the hosts are not turned into failure responses here.
 */
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using DorroTia.Client.Contracts;
using DorroTia.Client.Service.Rules;
using DorroTia.Client.Service.GameOptimization;
using DorroTia.Client.Service.GameMonitoring;
using DorroTia.Client.Service.GameAssistantDiagnostics;
using DorroTia.Client.Service.Traffic;


namespace DorroTia.Client.Service;

/// <summary>Maps authenticated local IPC operations to service capabilities.</summary>
public sealed class ServiceRequestHandler:IAuthenticatedLocalIpcRequestHandler,ILocalIpcRequestHandler{
 readonly BoundedDiagnosticBuffer diagnostics;
 /// <summary>
 /// Only reported in the service status response; no operation here is gated on it.
 /// </summary>
 readonly bool isPrivilegedProcess;
 readonly string serviceVersion;
 readonly ManagedTunnelCoordinator tunnelCoordinator;
 /// <summary>
 /// Neither constructor assigns these hosts; they are set through an object initializer, and each
 /// is used only by the operations routed to it.
 /// </summary>
 internal ServiceClientLifetime ClientLifetime{get;init;}
 internal ProcessGameCatalog ProcessGames{get;init;}
 internal ServiceGameSessions GameSessions{get;init;}
 internal GameOptimizationHost GameOptimization{get;init;}
 internal GameMonitoringHost GameMonitoring{get;init;}
 internal ServiceGameGpuCheck GameGpuCheck{get;init;}
 /// <summary>Derives the privilege decision from the supplied environment.</summary>
 public ServiceRequestHandler(BoundedDiagnosticBuffer diagnostics,IPrivilegeEnvironment privilegeEnvironment,EphemeralConnectionIdentityStore? identityStore=null,ManagedTunnelCoordinator? tunnelCoordinator=null)
  :this(diagnostics,PrivilegeDetector.IsAccepted(privilegeEnvironment??throw new ArgumentNullException(nameof(privilegeEnvironment))),identityStore,tunnelCoordinator){}
 public ServiceRequestHandler(BoundedDiagnosticBuffer diagnostics,bool isPrivilegedProcess,EphemeralConnectionIdentityStore? identityStore=null,ManagedTunnelCoordinator? tunnelCoordinator=null){
  this.diagnostics=diagnostics;
  this.isPrivilegedProcess=isPrivilegedProcess;
  // A supplied coordinator is used as is. Otherwise one is built over the given or a new identity
  // store, with a disabled tunnel backend and null for its remaining three dependencies.
  if(tunnelCoordinator is not null){this.tunnelCoordinator=tunnelCoordinator;}
  else{
   var store=identityStore??new EphemeralConnectionIdentityStore(new WindowsCngWireGuardKeyPairGenerator());
   this.tunnelCoordinator=new ManagedTunnelCoordinator(store,new DisabledManagedTunnelBackend(),null,null,null);
  }
  // ToString(3) yields major.minor.build, for example 1.4.2. A missing version gives unknown, and
  // the result is capped at 128 characters.
  var version=Assembly.GetExecutingAssembly().GetName().Version?.ToString(3)??"unknown";
  serviceVersion=version[..Math.Min(version.Length,128)];
 }
 /// <summary>Back-compat handler surface routed with an empty caller.</summary>
 public Task<LocalIpcResponse> HandleAsync(LocalIpcRequest request,CancellationToken cancellationToken)
  =>HandleAsync(request,new PipeCallerIdentity(false,false,false),cancellationToken);
 public async Task<LocalIpcResponse> HandleAsync(LocalIpcRequest request,PipeCallerIdentity caller,CancellationToken cancellationToken){
  cancellationToken.ThrowIfCancellationRequested();
  // Payload checks run before authorization, so a malformed request is rejected without reaching
  // the coordinator.
  if(!IsPayloadShapeValid(request))return Failure(request.Operation,LocalIpcErrorCode.InvalidRequest,"The request payload was invalid.");
  // Operations that are not pipe-owner control run directly; the rest run only through the
  // coordinator's authorization callback.
  if(!ManagedTunnelCoordinator.IsPipeOwnerControl(request.Operation))
   return await HandleAuthorizedAsync(request,caller,cancellationToken).ConfigureAwait(false);
  // The login identity comes from the session-start payload when present, otherwise from the
  // request's own identity id.
  var loginIdentity=request.UserSessionStart?.LocalIdentityId??request.LocalIdentityId;
  return await tunnelCoordinator.AuthorizeOperation(caller,request.Operation,loginIdentity,
   ()=>HandleAuthorizedAsync(request,caller,cancellationToken)).ConfigureAwait(false);
 }
 async Task<LocalIpcResponse> HandleAuthorizedAsync(LocalIpcRequest request,PipeCallerIdentity caller,CancellationToken cancellationToken)
  {switch(request.Operation){
   case LocalIpcOperation.GetServiceStatus:
    // ServiceState is the coordinator state's enum name, and EphemeralManagedIdentitySupported is
    // always reported as true.
    return Success(request.Operation) with{ServiceStatus=new(){ServiceVersion=serviceVersion,ProtocolVersion=LocalIpcProtocol.ProtocolVersion,ServiceState=tunnelCoordinator.State.ToString(),IsPrivilegedProcess=isPrivilegedProcess,ManagedNetworkingSupported=tunnelCoordinator.IsSupported,EphemeralManagedIdentitySupported=true}};
   case LocalIpcOperation.PrepareConnectionIdentity:
    return PrepareIdentity(request.Operation,request.LocalIdentityId);
   case LocalIpcOperation.DestroyConnectionIdentity:
    return DestroyIdentity(request.Operation,request.LocalIdentityId);
   case LocalIpcOperation.GetConnectionIdentityStatus:
    return GetIdentityStatus(request.Operation);
   case LocalIpcOperation.StopManagedTunnel:return await StopTunnelAsync(request,cancellationToken).ConfigureAwait(false);
   case LocalIpcOperation.SetSelectedApplications:return SetSelectedApplications(request);
   case LocalIpcOperation.GetManagedTunnelStatus:{
    return GetManagedTunnelStatus();
   }
   case LocalIpcOperation.StartUserSession:
    // The null-forgiving accesses here and below rely on IsPayloadShapeValid having rejected
    // requests that lack the matching payload.
    return ToResponse(request.Operation,tunnelCoordinator.StartUserSession(request.UserSessionStart!,caller));
   case LocalIpcOperation.StopUserSession:
    // Cancellation ends only this wait; the coordinator's stop task keeps running.
    return ToResponse(request.Operation,await tunnelCoordinator.StopUserSessionAsync(request.UserSessionOperationKey,request.LocalIdentityId).WaitAsync(cancellationToken).ConfigureAwait(false));
   case LocalIpcOperation.RefreshUserSessionCredentials:
    return ToResponse(request.Operation,await tunnelCoordinator.RefreshUserCredentialsAsync(request.UserSessionOperationKey,request.UserSessionCredentials!,caller,cancellationToken).ConfigureAwait(false));
   case LocalIpcOperation.GetProcessGames:
   case LocalIpcOperation.InspectProcessGame:
   case LocalIpcOperation.BindProcessGame:
   case LocalIpcOperation.GetProcessGameInstances:
   case LocalIpcOperation.SynchronizeProcessGames:
   case LocalIpcOperation.GetProcessRulesSynchronization:
   case LocalIpcOperation.GetGameRuleContent:
    // All seven process-game operations share one handler, which receives the full request and the
    // caller.
    return await ProcessGames.HandleAsync(request,caller,cancellationToken).ConfigureAwait(false);
   case LocalIpcOperation.GetGameSessions:
    // An InvalidDataException for an unavailable caller scope, like any host exception, propagates
    // out of HandleAsync instead of becoming a failure response.
    return Success(request.Operation) with{GameSessions=await GameSessions.ReadAsync(request.GameSessionQuery!,caller,cancellationToken)};
   case LocalIpcOperation.ConfigureGameOptimization:
   case LocalIpcOperation.GetGameOptimization:
    // A read passes no configuration.
    var optimizationStatus=await GameOptimization.RequestAsync(request.Operation==LocalIpcOperation.ConfigureGameOptimization?request.GameOptimization:null,caller,cancellationToken);
    return Success(request.Operation) with{GameOptimization=optimizationStatus};
   case LocalIpcOperation.ConfigureGameMonitoring:
   case LocalIpcOperation.GetGameMonitoring:
    // The monitoring windows are forwarded for both configure and read.
    var monitoringStatus=await GameMonitoring.RequestAsync(request.Operation==LocalIpcOperation.ConfigureGameMonitoring?request.GameMonitoring:null,caller,cancellationToken,request.GameMonitoringWindows);
    return Success(request.Operation) with{GameMonitoring=monitoringStatus};
   case LocalIpcOperation.GetGameMonitoringHistory:
    return Success(request.Operation) with{GameMonitoringHistory=await GameMonitoring.HistoryAsync(request.GameMonitoringHistory!,caller,cancellationToken)};
   case LocalIpcOperation.GetGameMonitoringReport:
    return Success(request.Operation) with{GameMonitoringReport=await GameMonitoring.ReportAsync(request.GameMonitoringReport!,caller,cancellationToken)};
   case LocalIpcOperation.CheckGameGpu:
    var gpuCheck=await GameGpuCheck.CheckAsync(request.GameGpuCheck!,caller,cancellationToken);
    // A check that fails throws; every evidence, Unknown included, is returned with Success=true
    // and the evidence's own detail as message.
    return Success(request.Operation) with{Message=gpuCheck.Evidence.Detail,GameGpuCheck=gpuCheck};
   case LocalIpcOperation.ClearMtuCache:
    // The cache is kept per Windows user, the owner the user session measures under.
    if(!caller.TryGetProcess(out var owner))return Failure(request.Operation,LocalIpcErrorCode.Unauthorized,"CLIENT_PROCESS_UNAVAILABLE");
    MtuCache.Shared.Clear(owner.UserSid);
    return Success(request.Operation);
   case LocalIpcOperation.AttachClientLifetime:
    // The lifetime object builds the whole response itself.
    return ClientLifetime.Attach(caller);
   case LocalIpcOperation.GetDiagnostics:return CreateDiagnosticsResponse(request.Operation);
   // Any operation without a case is answered with UnknownOperation rather than an exception.
   default:return Failure(request.Operation,LocalIpcErrorCode.UnknownOperation,"The requested operation is not supported by this service version.");
  }
 }
 /// <summary>
 /// Returns a bare OK response; callers attach their payload with a with-expression.
 /// </summary>
 internal static LocalIpcResponse Success(LocalIpcOperation operation)
  =>new(){ProtocolVersion=LocalIpcProtocol.ProtocolVersion,Operation=operation,Success=true,ErrorCode=LocalIpcErrorCode.None,Message="OK"};
 /// <summary>
 /// Lists each operation whose payload is required, and any other operation passes even with no
 /// payload. StartUserSession also needs credentials inside its start payload.
 /// </summary>
 static bool IsPayloadShapeValid(LocalIpcRequest request)
  =>request.Operation switch{
   LocalIpcOperation.StartUserSession=>request.UserSessionStart?.Credentials is not null,
   LocalIpcOperation.RefreshUserSessionCredentials=>request.UserSessionCredentials is not null,
   LocalIpcOperation.GetGameSessions=>request.GameSessionQuery is not null,
   LocalIpcOperation.SetSelectedApplications=>request.SelectedApplications is not null,
   LocalIpcOperation.ConfigureGameOptimization=>request.GameOptimization is not null,
   LocalIpcOperation.CheckGameGpu=>request.GameGpuCheck is not null,
   LocalIpcOperation.ConfigureGameMonitoring=>request.GameMonitoring is not null,
   LocalIpcOperation.GetGameMonitoringReport=>request.GameMonitoringReport is not null,
   LocalIpcOperation.GetGameMonitoringHistory=>request.GameMonitoringHistory is not null,
   _=>true
  };
 LocalIpcResponse PrepareIdentity(LocalIpcOperation operation,string localIdentityId){
  // Without an id the store prepares its own current identity.
  var preparation=localIdentityId is null?tunnelCoordinator.PrepareConnectionIdentity():tunnelCoordinator.PrepareConnectionIdentity(localIdentityId);
  // A null result means the preparation is no longer current and maps to IdentityMismatch. A
  // reused identity still succeeds, with Already prepared. as its message.
  if(preparation is null)
   return Failure(operation,LocalIpcErrorCode.IdentityMismatch,"The preparation operation is no longer current.");
  return new LocalIpcResponse{ProtocolVersion=LocalIpcProtocol.ProtocolVersion,Operation=operation,Success=true,ErrorCode=LocalIpcErrorCode.None,Message=preparation.ReusedExisting?"Already prepared.":"OK",PreparedIdentity=preparation};
 }
 LocalIpcResponse DestroyIdentity(LocalIpcOperation operation,string localIdentityId){
  var result=tunnelCoordinator.DestroyConnectionIdentity(localIdentityId);
  // Mismatch and in-use results fail, and any other result succeeds. The message is Already
  // absent. when there was nothing to destroy.
  return result switch{
   IdentityDestroyResult.IdentityMismatch=>Failure(operation,LocalIpcErrorCode.IdentityMismatch,"The identity did not match."),
   IdentityDestroyResult.IdentityInUse=>Failure(operation,LocalIpcErrorCode.IdentityInUse,"The identity is in use."),
   _=>new LocalIpcResponse{ProtocolVersion=LocalIpcProtocol.ProtocolVersion,Operation=operation,Success=true,ErrorCode=LocalIpcErrorCode.None,Message=result==IdentityDestroyResult.AlreadyAbsent?"Already absent.":"OK"}
  };
 }
 LocalIpcResponse GetIdentityStatus(LocalIpcOperation operation)
  =>new LocalIpcResponse{ProtocolVersion=LocalIpcProtocol.ProtocolVersion,Operation=operation,Success=true,ErrorCode=LocalIpcErrorCode.None,Message="OK",IdentityStatus=tunnelCoordinator.GetConnectionIdentityStatus()};
 async Task<LocalIpcResponse> StopTunnelAsync(LocalIpcRequest request,CancellationToken cancellationToken){
  // Cancellation abandons only the caller's wait; the coordinator's
  // stop is not cancelled and runs to completion on its own.
  var stop=tunnelCoordinator.StopAsync(request.LocalIdentityId,CancellationToken.None);
  return ToResponse(request.Operation,await stop.WaitAsync(cancellationToken).ConfigureAwait(false));
 }
 LocalIpcResponse SetSelectedApplications(LocalIpcRequest request)
  =>ToResponse(request.Operation,tunnelCoordinator.SetSelectedApplications(request.SelectedApplications));
 LocalIpcResponse GetManagedTunnelStatus()
  =>CreateManagedTunnelStatusResponse(tunnelCoordinator.GetStatus());
 /// <summary>
 /// Always stamps GetManagedTunnelStatus as the operation, so it fits only that request.
 /// </summary>
 internal static LocalIpcResponse CreateManagedTunnelStatusResponse(ManagedTunnelStatus status)
  =>new()
  {
   ProtocolVersion=LocalIpcProtocol.ProtocolVersion,
   Operation=LocalIpcOperation.GetManagedTunnelStatus,
   Success=true,
   ErrorCode=LocalIpcErrorCode.None,
   Message="OK",
   ManagedTunnelStatus=status
  };
 /// <summary>
 /// Copies success, error code and message from the coordinator result; no payload is attached.
 /// </summary>
 internal static LocalIpcResponse ToResponse(LocalIpcOperation operation,ManagedTunnelOperationResult result)
  =>new()
   {ProtocolVersion=LocalIpcProtocol.ProtocolVersion,Operation=operation,Success=result.Success,ErrorCode=result.ErrorCode,Message=result.Message};
 /// <summary>
 /// Accepts exactly 32 characters of lowercase hexadecimal, such as 32 a characters; uppercase
 /// letters, other lengths or null give false.
 /// </summary>
 static bool IsCanonicalLocalIdentityId(string? value)
  =>value is not null&&value.Length==32&&value.All(c=>(c>='0'&&c<='9')||(c>='a'&&c<='f'));
 internal static LocalIpcResponse Failure(LocalIpcOperation operation,LocalIpcErrorCode errorCode,string message)
  =>new()
  {
   ProtocolVersion=LocalIpcProtocol.ProtocolVersion,
   Operation=operation,
   Success=false,
   ErrorCode=errorCode,
   Message=message
  };
 LocalIpcResponse CreateDiagnosticsResponse(LocalIpcOperation operation){
  // The snapshot's events are copied into an array before the response is built.
  var events=diagnostics.Snapshot().Events.ToArray();
  return new(){ProtocolVersion=LocalIpcProtocol.ProtocolVersion,Operation=operation,Success=true,ErrorCode=LocalIpcErrorCode.None,Message="OK",Diagnostics=new(){Events=events}};
 }
}
