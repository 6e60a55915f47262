/*
 * Holds one timestamped monitoring read of CPU, memory, processes and GPUs, and declares the
 * disposable reader that produces it for a given Windows session.
 */
namespace DorroTia.Client.Service.GamePerformance;

using DorroTia.Client.Contracts;

internal sealed record MonitoringHardwareSnapshot(
    DateTimeOffset At,
    double MonotonicSeconds,
    int LogicalProcessors,
    MonitoringSystemTimes Times,
    double? CpuClockMhz,
    long? MemoryUsedBytes,
    long? MemoryTotalBytes,
    IReadOnlyList<MonitoringProcessSample> Processes,
    bool ProcessEnumerationComplete,
    bool WindowsAvailable,
    IReadOnlyList<GpuTelemetry> Gpus,
    IReadOnlyList<string> Diagnostics);

internal interface IMonitoringHardwareReader : IDisposable
{
    MonitoringHardwareSnapshot Read(int windowsSessionId);
    /// <summary>
    /// The default body does nothing, so readers need not override it.
    /// </summary>
    void Pause() { }
}
