using System.ComponentModel;
using System.ServiceProcess;
using DorroTia.Client.Contracts;
using DorroTia.Client.Product.Services;

namespace DorroTia.Client;

/// <summary>
/// The client's first step: the installed Windows service is started when it is not running, then
/// the client attaches to it, so the service follows this process's lifetime.
/// </summary>
internal static class InstalledServiceStartup
{
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(30);

    public static async Task StartAndAttachAsync(CancellationToken cancellationToken = default)
    {
        await Task.Run(EnsureRunning, cancellationToken).ConfigureAwait(false);
        await using var pipe = new NamedPipeClientService();
        await pipe.SendAsync(new LocalIpcRequest { Operation = LocalIpcOperation.AttachClientLifetime }, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// A missing or refused service surfaces as its Win32Exception; a service that does not reach
    /// Running in time as a cancellation.
    /// </summary>
    private static void EnsureRunning()
    {
        using var service = new ServiceController(LocalIpcProtocol.ServiceName);
        try
        {
            if (service.Status == ServiceControllerStatus.Running) return;
            if (service.Status is ServiceControllerStatus.Stopped or ServiceControllerStatus.StopPending)
            {
                service.WaitForStatus(ServiceControllerStatus.Stopped, StartTimeout);
                service.Start();
            }
            service.WaitForStatus(ServiceControllerStatus.Running, StartTimeout);
        }
        catch (InvalidOperationException error) when (error.InnerException is Win32Exception native)
        {
            throw native;
        }
        catch (System.ServiceProcess.TimeoutException error)
        {
            throw new OperationCanceledException("SERVICE_START_TIMEOUT", error);
        }
    }
}
