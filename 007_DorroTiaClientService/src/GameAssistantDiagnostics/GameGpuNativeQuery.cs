using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using DorroTia.Client.Contracts;
using DorroTia.Client.Product.GameAssistant;
using DorroTia.Client.Service.GamePerformance;

namespace DorroTia.Client.Service.GameAssistantDiagnostics;

/// <summary>
/// The Windows side of one GPU check: the DXGI/DXCore adapter inventory, the target processes held
/// open so their identity can be rechecked, and the PDH "GPU Engine" utilization counters. While
/// monitoring samples the same session, its published counter samples are used instead of a second
/// PDH query.
/// </summary>
internal sealed class GameGpuNativeQuery : IGameGpuNativeQuery, ISharedGameGpuQuery
{
    private readonly IReadOnlyList<ProcessInstanceIdentity> targets;
    private readonly int session;
    private readonly GameGpuAdapterInventory inventory;
    private readonly SafeProcessHandle[] handles;
    private readonly GpuCounterFeed.Subscription? shared;
    private nint query, engines;

    internal GameGpuNativeQuery(IReadOnlyList<ProcessInstanceIdentity> targets, int windowsSessionId, GpuCounterFeed? feed)
    {
        this.targets = targets;
        session = windowsSessionId;
        // SYNCHRONIZE | PROCESS_QUERY_LIMITED_INFORMATION: enough to wait on and read the birth.
        handles = [.. targets.Select(t => OpenProcess(0x00100000 | 0x1000, false, t.ProcessId))];
        try
        {
            inventory = new GameGpuAdapterInventory();
            shared = feed?.Subscribe(windowsSessionId);
        }
        catch
        {
            foreach (var handle in handles) handle.Dispose();
            throw;
        }
    }

    public GameGpuInventory Inventory => inventory.Inventory;

    public bool UsesRecording => shared is not null;

    public bool IsInventoryCurrent() => inventory.IsCurrent();

    /// <summary>
    /// Every target is still running, with the same birth, in the asked session.
    /// </summary>
    public bool ValidateTargets()
    {
        for (var i = 0; i < handles.Length; i++)
        {
            var handle = handles[i];
            // 258 is WAIT_TIMEOUT: the process has not exited.
            if (handle.IsInvalid || WaitForSingleObject(handle, 0) != 258 ||
                !GetProcessTimes(handle, out var created, out _, out _, out _) ||
                DateTime.FromFileTimeUtc(created).Ticks != targets[i].CreationTimeUtcTicks ||
                !ProcessIdToSessionId(targets[i].ProcessId, out var owner) || owner != session) return false;
        }
        return true;
    }

    public bool WarmUp()
    {
        if (shared is not null) return true;
        if (MonitoringGpuTelemetry.PdhOpenQueryW(null, UIntPtr.Zero, out query) != 0)
        {
            query = 0;
            return false;
        }
        return MonitoringGpuTelemetry.PdhAddEnglishCounterW(query, MonitoringGpuTelemetry.EngineCounter, UIntPtr.Zero, out engines) == 0 &&
            MonitoringGpuTelemetry.PdhCollectQueryData(query) == 0;
    }

    public GameGpuInterval ReadInterval() =>
        query != 0 && engines != 0 && MonitoringGpuTelemetry.PdhCollectQueryData(query) == 0
            ? Interval(MonitoringGpuTelemetry.ReadCounter(engines))
            : new([], false, "GpuCounterReadUnavailable");

    public async Task<GameGpuInterval> ReadNextAsync(CancellationToken token) =>
        Interval(await shared!.ReadNextAsync(token).ConfigureAwait(false));

    /// <summary>
    /// Keeps the engine readings of the targets. A target's counter that is invalid or does not
    /// parse makes the interval incomplete; other processes' counters are ignored.
    /// </summary>
    internal GameGpuInterval Interval(IReadOnlyList<MonitoringCounterValue>? values)
    {
        if (values is null) return new([], false, "GpuCounterReadUnavailable");
        var pids = targets.Select(static t => t.ProcessId).ToHashSet();
        var readings = new List<GameGpuEngineReading>();
        foreach (var value in values)
        {
            if (value.Valid && GameGpuEvidenceAnalyzer.TryParse(value.Name, value.Value, out var reading))
            {
                if (pids.Contains(reading!.ProcessId)) readings.Add(reading);
            }
            else if (pids.Any(pid => value.Name.StartsWith("pid_" + pid + "_", StringComparison.OrdinalIgnoreCase)))
                return new([], false, "GpuCounterReadUnavailable");
        }
        return new(readings, true);
    }

    public void Dispose()
    {
        if (query != 0) MonitoringGpuTelemetry.PdhCloseQuery(query);
        query = engines = 0;
        shared?.Dispose();
        inventory.Dispose();
        foreach (var handle in handles) handle.Dispose();
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(SafeProcessHandle process, uint milliseconds);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessTimes(SafeProcessHandle process, out long created, out long exited, out long kernel, out long user);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ProcessIdToSessionId(uint pid, out uint session);
}
