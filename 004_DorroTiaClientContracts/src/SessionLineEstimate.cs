namespace DorroTia.Client.Contracts;

/// <summary>
/// Client-local, connection-scoped measurements.
/// Missing measurements remain null instead of becoming zero.
/// </summary>
public sealed record SessionLineEstimate
{
    /// <summary>
    /// Keeps object-initializer syntax available alongside the positional constructor.
    /// </summary>
    public SessionLineEstimate()
    {
    }

    /// <summary>
    /// A null argument is stored as null, meaning not measured.
    /// </summary>
    public SessionLineEstimate(double? rttMs, double? lossRate, DateTimeOffset? observedAt = null)
    {
        RttMs = rttMs;
        LossRate = lossRate;
        ObservedAt = observedAt;
    }

    public double? RttMs { get; init; }

    public double? LossRate { get; init; }

    public DateTimeOffset? ObservedAt { get; init; }
}
