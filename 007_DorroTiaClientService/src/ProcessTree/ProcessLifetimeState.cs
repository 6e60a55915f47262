/*
 * Whether a tracked process is alive, has exited, or is unknown.
 */
namespace DorroTia.Client.Service.ProcessTree;

internal enum ProcessLifetimeState
{
    Alive,
    Exited,
    Unknown
}
