using System.ComponentModel;
using System.ServiceProcess;
using DorroTia.Client.Contracts;
using DorroTia.Client.Product.Services;

namespace DorroTia.Client;

/// <summary>
/// The client's first step: the installed Windows service must run (it is set to start with
/// Windows; a stopped one is started), then this process attaches to its lifetime with
/// AttachClientLifetime, so the service winds acceleration down when the last client exits.
/// A missing service or a refused start is a Win32Exception, a start that does not finish in
/// time or an unreachable pipe a ClientServiceUnavailableException, and a refused attach a
/// LocalIpcRequestFailedException: App reports each and exits.
/// </summary>
public static class InstalledServiceStartup
{
    private static readonly TimeSpan StartWait = TimeSpan.FromSeconds(30);

    public static async Task StartAndAttachAsync(CancellationToken cancellationToken = default)
    {
        await Task.Run(EnsureRunning, cancellationToken).ConfigureAwait(false);
        await using var pipe = new NamedPipeClientService();
        await pipe.SendAsync(new LocalIpcRequest { Operation = LocalIpcOperation.AttachClientLifetime }, cancellationToken)
            .ConfigureAwait(false);
    }

    private static void EnsureRunning()
    {
        using var service = new ServiceController(DorroTiaProductPaths.ServiceName);
        try
        {
            if (service.Status == ServiceControllerStatus.Running) return;
            if (service.Status == ServiceControllerStatus.Stopped) service.Start();
            service.WaitForStatus(ServiceControllerStatus.Running, StartWait);
        }
        catch (InvalidOperationException exception) when (exception.InnerException is Win32Exception win32)
        {
            // Not installed, or the user may not start it.
            throw win32;
        }
        catch (System.ServiceProcess.TimeoutException exception)
        {
            throw new ClientServiceUnavailableException("The local service did not start in time.", exception);
        }
    }
}
