/*
 * Supplies the Windows monitoring parts: a report store in a subdirectory named after each user
 * SID, hardware telemetry for a Windows session built on the injected process-tree snapshot and
 * optional GPU counter feed, and frame capture through the configured PresentMon executable.
 */
namespace DorroTia.Client.Service.GameMonitoring;

internal sealed class WindowsGameMonitoringFactory : IGameMonitoringFactory
{
    private readonly string directory;
    private readonly string executable;
    private readonly Func<DorroTia.Client.Service.ProcessTree.ProcessTreeSnapshot> processes;
    private readonly GamePerformance.GpuCounterFeed? gpuFeed;

    public WindowsGameMonitoringFactory(
        string directory,
        string presentMonExecutable,
        Func<DorroTia.Client.Service.ProcessTree.ProcessTreeSnapshot> processes,
        GamePerformance.GpuCounterFeed? gpuFeed = null)
    {
        this.directory = directory;
        executable = presentMonExecutable;
        this.processes = processes;
        this.gpuFeed = gpuFeed;
    }

    public IMonitoringReportStore Store(string userSid) =>
        new MonitoringReportStore(Path.Combine(directory, userSid));

    /// <summary>
    /// The checked cast throws OverflowException for session ids above int.MaxValue instead of
    /// wrapping to a negative number.
    /// </summary>
    public GamePerformance.IHardwareTelemetrySource Hardware(uint windowsSessionId) =>
        new GamePerformance.WindowsHardwareTelemetry(
            checked((int)windowsSessionId),
            new GamePerformance.MonitoringWindowsHardwareReader(processes, gpuFeed),
            null);

    public GamePerformance.IGameFrameCaptureSource Frames() =>
        new GamePerformance.PresentMonCaptureSource(executable);
}
