/*
 * Outcome states for a detected game launch and its running session.
 */
namespace DorroTia.Client.Service.GameRecognition;

internal enum GameLaunchState
{
    Pending,
    Confirmed,
    Unconfirmed,
    Ambiguous
}

internal enum GameSessionState
{
    Running,
    Unknown,
    Ended
}
