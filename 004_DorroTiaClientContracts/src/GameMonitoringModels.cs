/*
 * Immutable records for one process's CPU reading, one GPU's telemetry and a window snapshot
 * listing process ids; nullable numbers let a reading leave a metric absent.
 */
using System.Collections.Generic;

namespace DorroTia.Client.Contracts;

public sealed record ProcessCpuReading(
    uint ProcessId,
    long BirthUtcTicks,
    string Name,
    double? CpuPercent,
    bool HasWindow);

public sealed record GpuTelemetry(
    string Id,
    string Name,
    double? UsagePercent,
    double? TemperatureCelsius,
    double? ClockMhz,
    long? DedicatedUsedBytes,
    long? DedicatedTotalBytes,
    string Source);

public sealed record GameMonitoringWindowSnapshot(
    bool Available,
    IReadOnlyList<uint> ProcessIds);
