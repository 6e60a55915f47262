namespace DorroTia.Client.Contracts;

/// <summary>
/// Asks the measurement boundary for current or selected game GPU evidence.
/// </summary>
public sealed record GameGpuCheckRequest(GameSessionQuery? Selection);

/// <summary>
/// A measured GPU adapter known by the platform measurer. Its id belongs only
/// to that measurer.
/// </summary>
public sealed record GameGpuAdapter(
    string Id,
    string Name,
    bool? IsHardware,
    bool? IsIntegrated);

/// <summary>
/// One usage interval, scoped by process identity and start time, adapter id
/// and platform GPU engine type.
/// </summary>
public sealed record GameGpuActivity(
    uint ProcessId,
    long BirthUtcTicks,
    string AdapterId,
    string EngineType,
    double UsagePercent);

/// <summary>
/// Measured GPU evidence with its status and detail.
/// </summary>
public sealed record GameGpuEvidence(
    string Status,
    string Detail,
    IReadOnlyList<GameGpuAdapter> Adapters,
    IReadOnlyList<GameGpuActivity> Activity,
    int ValidIntervals)
{
    /// <summary>
    /// Evidence for when nothing was measured, and only the detail varies. Adapters and Activity
    /// are shared empty arrays rather than null, so callers can enumerate them without checks. A
    /// ValidIntervals of 0 records that no usage interval was counted.
    /// </summary>
    public static GameGpuEvidence Unknown(string detail) => new(
        "Unknown",
        detail,
        Array.Empty<GameGpuAdapter>(),
        Array.Empty<GameGpuActivity>(),
        ValidIntervals: 0);
}
