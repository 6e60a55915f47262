namespace DorroTia.Client.Core;

public static class SessionPhases
{
    public static bool IsPreparing(this SessionPhase phase)
    {
        return phase is SessionPhase.Preflight or SessionPhase.Pairing or SessionPhase.Arming;
    }

    public static bool IsFault(this SessionPhase phase)
    {
        return phase is SessionPhase.Fault or SessionPhase.RestoreRequired or SessionPhase.RestoreUnknown;
    }

    /// <summary>
    /// Preparing, running and stopping phases hold a session; fault phases never do.
    /// </summary>
    public static bool HoldsSession(this SessionPhase phase)
    {
        return IsPreparing(phase) || phase is SessionPhase.Running or SessionPhase.Stopping;
    }
}
