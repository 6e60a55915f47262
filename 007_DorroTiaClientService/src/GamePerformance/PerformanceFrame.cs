/*
 * Holds one parsed frame: binding, swap chain, millisecond timestamp and interval, optional drop
 * flag.
 */
using DorroTia.Client.Contracts;
namespace DorroTia.Client.Service.GamePerformance;

internal sealed record PerformanceFrame(PerformanceCaptureBinding Binding, ulong SwapChain, double TimestampMs, double IntervalMs, bool? Dropped = null);
