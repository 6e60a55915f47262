namespace DorroTia.Client.Core;

/// <summary>Phases from the design's start and stop procedures.</summary>
public enum SessionPhase
{
    /// <summary>
    /// Idle is first, so an unset SessionPhase reads as Idle.
    /// </summary>
    Idle,
    Preparing,
    AwaitingSession,
    StartingTunnel,
    Active,
    Stopping,
    Failed,
    LocalLost,
    ServerTerminated,
}

/// <summary>How the launcher chooses a route.</summary>
public static class RoutePreferences
{
    public const string LastUsed = "last-used";
    public const string FirstAvailable = "first-available";
}

public enum AccelerationUiState { Default, Active }
