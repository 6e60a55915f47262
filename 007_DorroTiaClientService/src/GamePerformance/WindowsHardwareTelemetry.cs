/*
 * Turns raw snapshots from a monitoring reader into machine CPU percent, per-process CPU readings
 * and window-based process counts for one Windows session. Each Read takes a new snapshot outside
 * the lock. Under the lock it merges that snapshot with the last window PID set pushed through
 * SetWindows and computes deltas against the snapshot kept from the previous Read. Deltas are left
 * unavailable when there is no baseline, a counter runs backwards, a process identity is gone, or
 * the power transition counter changed. Pause and Dispose discard the baseline, so the next Read
 * is a warm-up without CPU percentages.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.NetworkInformation;
using DorroTia.Client.Contracts;

namespace DorroTia.Client.Service.GamePerformance;

internal sealed record MonitoringSystemTimes(ulong Idle, ulong Kernel, ulong User);

internal sealed record MonitoringProcessSample(
    uint ProcessId, long BirthUtcTicks, int SessionId, string Name,
    long? CpuTicks, bool HasWindow);

internal sealed class WindowsHardwareTelemetry : IHardwareTelemetrySource, IInteractiveWindowTelemetry
{
    private readonly int windowsSessionId;
    private readonly IMonitoringHardwareReader reader;
    private readonly object gate = new();
    /// <summary>
    /// Baseline from the last Read; null before the first Read and after Pause or Dispose.
    /// </summary>
    private MonitoringHardwareSnapshot? previous;
    /// <summary>
    /// Power transition count taken just before the reader call that produced previous.
    /// </summary>
    private long previousPowerTransition;
    private readonly TimeProvider time;
    private HashSet<uint>? windowPids;
    private long windowsAt;
    private bool disposed;

    internal WindowsHardwareTelemetry(int windowsSessionId, IMonitoringHardwareReader reader,
        TimeProvider? time = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(windowsSessionId);
        this.windowsSessionId = windowsSessionId;
        this.reader = reader;
        this.time = time ?? TimeProvider.System;
    }

    // Client-pushed; valid only when Snapshot.Available and within 5s.
    public void SetWindows(GameMonitoringWindowSnapshot snapshot)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // Only an available snapshot with at most 16,384 PIDs is kept, minus PID 0; anything
            // else clears coverage, while the timestamp is still reset.
            windowPids = snapshot is { Available: true, ProcessIds.Count: <= 16_384 }
                ? [.. snapshot.ProcessIds.Where(pid => pid != 0)] : null;
            windowsAt = time.GetTimestamp();
        }
    }

    public HardwareTelemetry Read()
    {
        var powerTransition = WindowsPowerLifecycleSource.ConfirmedTransitions;
        // Runs outside the lock, so SetWindows is not blocked while the reader works.
        var current = reader.Read(windowsSessionId);
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            var windowCoverage = windowPids is not null
                && time.GetElapsedTime(windowsAt) <= TimeSpan.FromSeconds(5);
            // A stale set is dropped, so only a new SetWindows call restores coverage.
            if (!windowCoverage) windowPids = null;
            // HasWindow is recomputed for every process and stays false outside the chosen
            // session.
            current = current with
            {
                WindowsAvailable = windowCoverage,
                Processes = [.. current.Processes.Select(p => p with
                {
                    HasWindow = windowCoverage && p.SessionId == windowsSessionId
                        && windowPids!.Contains(p.ProcessId)
                })]
            };
            var diagnostics = current.Diagnostics.ToList();
            diagnostics.Add(windowCoverage
                ? "Windows:ClientVisibleTopLevelPidSnapshot:FreshWithin5Seconds:NotRenderAttribution"
                : "Windows:ClientSnapshotUnavailableOrStale");
            // CpuClockMhz uses CallNtPowerInformation ProcessorInformation
            // Fields: CurrentMhz.
            diagnostics.Add("CpuClock:CallNtPowerInformation/ProcessorInformation/CurrentMhz:OsReportedMean:NotMeasuredEffectiveClock");
            diagnostics.Add("Scope:CpuRamGpu=Machine;ProcessesAndCounts=WindowsSession:" + windowsSessionId);
            diagnostics.Add("Gpu:AdapterReadingsOnly:GameRenderingAttributionNotEstablished");
            double? cpu = null;
            // If any counter went backwards, this Read has no machine CPU figure.
            if (previous?.Times is { } old && current.Times is { } now
                && now.Kernel >= old.Kernel && now.User >= old.User && now.Idle >= old.Idle)
            {
                var total = (double)(now.Kernel - old.Kernel) + (now.User - old.User);
                var idle = (double)(now.Idle - old.Idle);
                // Example: Kernel up 600, User up 400 and Idle up 300 give a total of 1000 and cpu
                // = 100 * 700 / 1000 = 70.
                if (total > 0 && idle <= total)
                    cpu = 100 * (total - idle) / total;
            }
            if (cpu is null) diagnostics.Add("CpuPercent:UnavailableOrWarmingUp");
            var elapsed = previous is null ? 0 : current.MonotonicSeconds - previous.MonotonicSeconds;
            // A counter sampled across a confirmed power transition or a
            // vanished PID/birth has no trustworthy monotonic reference;
            // emit unavailable readings, not clamped zeros.
            var transition = WindowsPowerLifecycleSource.ConfirmedTransitions;
            // The baseline is used only if the transition count is unchanged across the previous
            // Read, this reader call and now. Processes are matched by PID and birth time, so a
            // reused PID gets no value.
            var oldProcesses = previousPowerTransition == transition && powerTransition == transition
                ? previous?.Processes.ToDictionary(p => (p.ProcessId, p.BirthUtcTicks)) : null;
            var processes = current.Processes.Where(p => p.SessionId == windowsSessionId)
                .Select(p =>
            {
                double? value = null;
                if (elapsed > 0 && current.LogicalProcessors > 0 && oldProcesses?
                    .TryGetValue((p.ProcessId, p.BirthUtcTicks), out var old) == true
                    && old.SessionId == p.SessionId && p.CpuTicks is { } now && old.CpuTicks is { } then && now >= then)
                    value = Math.Clamp(100.0 * (now - then) / (10_000_000 * elapsed * current.LogicalProcessors), 0, 100);
                return new ProcessCpuReading(p.ProcessId, p.BirthUtcTicks, p.Name, value, p.HasWindow);
            }).ToArray();
            // Exactly the chosen Session. Failed enumeration/classification
            // publishes absence, not a zero count.
            int? all = current.ProcessEnumerationComplete && current.WindowsAvailable
                ? processes.Count(p => p.HasWindow) : null;
            // Counts processes in the chosen session without a window; null whenever the window
            // count is null.
            int? add = all is { } inWindow ? processes.Length - inWindow : null;
            // Partial enumeration/watcher data is not an all-process zero.
            if (all is null) diagnostics.Add("ApplicationAndBackgroundCounts:Unavailable:IncompleteProcessOrTargetDesktopObservation");
            previous = current;
            previousPowerTransition = powerTransition;
            // Readings with a value come first, highest CPU first, with ties ordered by PID,
            // capped at 20. The counts still cover every session process.
            return new HardwareTelemetry(
                current.At, cpu, current.CpuClockMhz,
                current.MemoryUsedBytes, current.MemoryTotalBytes,
                current.Gpus,
                processes.OrderByDescending(p => p.CpuPercent.HasValue).ThenByDescending(p => p.CpuPercent)
                    .ThenBy(p => p.ProcessId).Take(20).ToArray(),
                all, add, diagnostics);
        }
    }

    // Hidden/idle: previous baselines are often outside the retention window,
    // and holding them is an avoidable leak.
    public void Pause()
    {
        // Clearing the baseline makes the next Read report no CPU percentages.
        lock (gate) { previous = null; reader.Pause(); }
    }

    public void Dispose()
    {
        lock (gate)
        {
            // Repeat calls return early; after the first call, Read and SetWindows throw
            // ObjectDisposedException.
            if (disposed) return;
            disposed = true;
            previous = null;
            reader.Dispose();
        }
    }
}
