/*
 * Checks that a client which attaches its lifetime through the service request handler keeps the
 * service running until the client process exits. At that point the service asks its host to stop.
 * A recording host lifetime turns StopApplication into a completed task. The tunnel coordinator
 * and the monitoring and optimization hosts are built from fakes. The temporary recovery directory
 * is deleted when the test class is disposed.
 */
using DorroTia.Client.Contracts;
using DorroTia.Client.Service;
using DorroTia.Client.Service.GameMonitoring;
using DorroTia.Client.Service.GameOptimization;
using DorroTia.Client.Service.GamePerformance;
using DorroTia.Tests.Performance;
using Microsoft.Extensions.Hosting;
using DorroTia.Stubs.ServiceHost;

namespace DorroTia.Tests.Host;

public sealed class ClientLifetimeTests : IDisposable
{
    readonly string directory = Directory.CreateTempSubdirectory("dorrotia-lifetime-").FullName;
    public void Dispose() => Directory.Delete(directory, true);

    sealed class Lifetime : IHostApplicationLifetime
    {
        /// <summary>
        /// Completed by StopApplication. RunContinuationsAsynchronously keeps the awaiting test
        /// from running inline on the thread that requested the stop.
        /// </summary>
        public TaskCompletionSource StopRequested { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// These host tokens never fire; only StopRequested records anything.
        /// </summary>
        public CancellationToken ApplicationStarted => CancellationToken.None;
        public CancellationToken ApplicationStopping => CancellationToken.None;
        public CancellationToken ApplicationStopped => CancellationToken.None;
        public void StopApplication() => StopRequested.TrySetResult();
    }

    /// <summary>Nothing is monitored in this test, so the monitoring parts are never asked for.</summary>
    sealed class NoMonitoring : IGameMonitoringFactory
    {
        /// <summary>
        /// Any call here throws NotSupportedException, so any use of monitoring during the test
        /// would fail it.
        /// </summary>
        public IMonitoringReportStore Store(string userSid) => throw new NotSupportedException();
        public IHardwareTelemetrySource Hardware(uint windowsSessionId) => throw new NotSupportedException();
        public IGameFrameCaptureSource Frames() => throw new NotSupportedException();
    }

    [Fact]
    public async Task AnAttachedClientKeepsTheServiceUntilItsProcessExits()
    {
        using var game = new RunningGame();
        var lifetime = new Lifetime();
        var coordinator = new ManagedTunnelCoordinator(new EphemeralConnectionIdentityStore(new X25519KeyPairs()), new FakeBackend());
        var clientLifetime = new ServiceClientLifetime(lifetime, coordinator, new GameMonitoringHost(game.Sessions, new NoMonitoring()),
            new GameOptimizationHost(game.Sessions, new WindowsProcessResources(new FakeWindowsResources()), new OptimizationRecoveryDirectory(directory)));
        var handler = new ServiceRequestHandler(new BoundedDiagnosticBuffer(), false, tunnelCoordinator: coordinator) { ClientLifetime = clientLifetime };
        await clientLifetime.StartAsync(CancellationToken.None);

        var attached = await handler.HandleAsync(new LocalIpcRequest
            { ProtocolVersion = LocalIpcProtocol.ProtocolVersion, Operation = LocalIpcOperation.AttachClientLifetime }, game.Caller(), CancellationToken.None);
        // The short pause gives a premature stop time to happen, so the assertion below would
        // catch it.
        await Task.Delay(100);
        Assert.Equal((true, LocalIpcOperation.AttachClientLifetime), (attached.Success, attached.Operation));
        Assert.False(lifetime.StopRequested.Task.IsCompleted);

        // Ending the client process should make the service request a stop within ten seconds;
        // StopAsync then shuts the lifetime service down.
        game.Client.Exit();
        await lifetime.StopRequested.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await clientLifetime.StopAsync(CancellationToken.None);
    }
}
