namespace DorroTia.Client.Core;

public static class SessionPhases
{
    public static bool IsPreparing(this SessionPhase phase)
    {
        return phase is SessionPhase.Preparing or SessionPhase.AwaitingSession or SessionPhase.StartingTunnel;
    }

    public static bool IsFault(this SessionPhase phase)
    {
        return phase is SessionPhase.Failed or SessionPhase.LocalLost or SessionPhase.ServerTerminated;
    }

    /// <summary>
    /// Preparing, running and stopping phases hold a session; fault phases never do.
    /// </summary>
    public static bool HoldsSession(this SessionPhase phase)
    {
        return IsPreparing(phase) || phase is SessionPhase.Active or SessionPhase.Stopping;
    }

    /// <summary>
    /// The environment (and with it the local service connection) may be swapped only while no
    /// session is held.
    /// </summary>
    public static bool CanReplaceEnvironment(this SessionPhase phase) => !HoldsSession(phase);
}
