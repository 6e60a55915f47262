/*
 * Immutable game-monitoring settings: an on/off flag, session selections and two warning
 * thresholds defaulting to 10 and 275, with init-only GPU, live-monitoring and cleanup options.
 */
using System;
using System.Collections.Generic;

namespace DorroTia.Client.Contracts;

public sealed record GameMonitoringConfiguration(
    bool Enabled,
    IReadOnlyList<GameSessionQuery> Selections,
    int ApplicationWarningThreshold = 10,
    int BackgroundWarningThreshold = 275)
{
    public string? SelectedGpuId { get; init; }
    public bool LiveMonitoringEnabled { get; init; } = true;
    public bool CleanupExpiredRecordsAtStartup { get; init; }

    /// <summary>
    /// Only the two thresholds are checked, each must be above zero; Enabled and Selections play no
    /// part, so Off passes with 10 and 275.
    /// </summary>
    public bool IsValid()
        => ApplicationWarningThreshold > 0 && BackgroundWarningThreshold > 0;

    /// <summary>
    /// Builds a new disabled instance with no selections on each access, forcing
    /// LiveMonitoringEnabled to false instead of its default true.
    /// </summary>
    public static GameMonitoringConfiguration Off => new(
        false,
        Array.Empty<GameSessionQuery>())
    {
        LiveMonitoringEnabled = false
    };
}
