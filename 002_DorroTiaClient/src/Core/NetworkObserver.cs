using System.Net.NetworkInformation;
using DorroTia.Client.Contracts;

namespace DorroTia.Client.Core;

/// <summary>Latency and independent probe-drop rates for one observation path.</summary>
/// <param name="LatencyMs">Compatibility alias for the latest positive sample.</param>
/// <param name="LossPercent">Percentage of ICMP echo attempts that produced no reply.</param>
/// <param name="Samples">Compatibility alias for positive latency samples.</param>
public sealed partial record PathReading(double? LatencyMs, double? LossPercent, int Samples)
{
    /// <summary>Newest positive echo latency.</summary>
    public double? LatestLatencyMs { get; init; } = LatencyMs;
    /// <summary>
    /// NetworkDetails.Entry shows a range only when both this and MaximumLatencyMs are set.
    /// </summary>
    public double? MinimumLatencyMs { get; init; }
    public double? MaximumLatencyMs { get; init; }
    /// <summary>Whether the latest completed attempt was answered; null when none completed.</summary>
    public bool? LastAttemptAnswered { get; init; }
    public DateTimeOffset? LatestAnsweredAt { get; init; }
    public DateTimeOffset? ObservedAt { get; init; }
    /// <summary>
    /// When present, this is appended to the entry text as its own failure line.
    /// </summary>
    public string? ProbeError { get; init; }
    /// <summary>
    /// An unmeasured reading has no latency, no loss and zero samples.
    /// </summary>
    public static PathReading None { get; } = new(null, null, 0);
}
/// <summary>Entry path to the live line plus the line's authoritative backbone reading.</summary>
public sealed record NetworkReading(PathReading Entry, PathReading Backbone, LocalLinkKind LocalLink)
{
    /// <summary>Local-entry-to-line-exit RTT and a transport-complement loss estimate.</summary>
    public PathReading Estimate => new(
        Entry.LatencyMs is {} entry && Backbone.LatencyMs is {} backbone ? entry + backbone : null,
        Entry.LossPercent is {} entryLoss && Backbone.LossPercent is {} backboneLoss
            ? 100 * (1 - (1 - entryLoss / 100) * (1 - backboneLoss / 100))
            : null,
        0);
    /// <summary>
    /// Both paths are null here, so Estimate is null too. Estimate needs both legs: 10% entry loss
    /// and 20% backbone loss give 100 × (1 − 0.9 × 0.8) = 28%.
    /// </summary>
    public static NetworkReading None { get; } = new(PathReading.None, PathReading.None, LocalLinkKind.Unknown);
}
/// <summary>Metrics for one managed internet line.</summary>
public sealed record LineMetrics(SessionLineEstimate Estimate)
{
    /// <summary>Round-trip latency of the line.</summary>
    public double? LatencyMs => Estimate.RttMs;
    /// <summary>Loss as a percentage; null when the line has no loss rate.</summary>
    public double? LossPercent => Estimate.LossRate is { } rate ? rate * 100 : null;
    /// <summary>Observation time of the line estimate.</summary>
    public DateTimeOffset? ObservedAt => Estimate.ObservedAt;
}
public interface INetworkObserver : IDisposable
{
    void Watch(string entryAddress, string routeId, string? sessionId = null);
    NetworkReading Read();

    /// <summary>
    /// The default implementation ignores the window and forwards to the public Watch.
    /// </summary>
    internal void Watch(string entryAddress, string routeId, string? sessionId, CompletedProbeWindow window) =>
        Watch(entryAddress, routeId, sessionId);
}
public sealed partial record PathReading
{
    /// <summary>A single reading: one sample when it has a latency.</summary>
    public PathReading(double? latencyMs, double? lossPercent) : this(latencyMs, lossPercent, latencyMs is null ? 0 : 1) { }

    /// <summary>At least one answer with a latency has been seen.</summary>
    public bool Measured => Samples > 0;
}
