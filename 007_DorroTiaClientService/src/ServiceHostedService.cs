using Microsoft.Extensions.Hosting;

namespace DorroTia.Client.Service;

/// <summary>Bridges the local IPC server and the managed tunnel coordinator
/// into the generic .NET host lifetime. Stopping the service signals the
/// IPC loop to stop, lets the coordinator stop its tunnel for the host,
/// and then waits for the IPC loop to finish.</summary>
public sealed class ServiceHostedService:BackgroundService{
 readonly Func<CancellationToken,Task> runIpcAsync;
 readonly Func<Task> stopTunnelAsync;
 internal ServiceHostedService(LocalIpcServer server,ManagedTunnelCoordinator coordinator)
  :this(server.RunAsync,coordinator.StopForHostAndReportAsync){}
 internal ServiceHostedService(Func<CancellationToken,Task> runIpcAsync,Func<Task>? stopTunnelAsync=null){
  this.runIpcAsync=runIpcAsync;
  this.stopTunnelAsync=stopTunnelAsync??(()=>Task.CompletedTask);
 }
 protected override Task ExecuteAsync(CancellationToken stoppingToken)=>runIpcAsync(stoppingToken);
 /// <summary>
 /// base.StopAsync is started first so the IPC loop's token is cancelled while the tunnel stops.
 /// The finally block still waits for the loop when the tunnel stop throws.
 /// </summary>
 public override async Task StopAsync(CancellationToken cancellationToken){
  var ipcStop=base.StopAsync(cancellationToken);
  try{await stopTunnelAsync().ConfigureAwait(false);}
  finally{await ipcStop.ConfigureAwait(false);}
 }
}
