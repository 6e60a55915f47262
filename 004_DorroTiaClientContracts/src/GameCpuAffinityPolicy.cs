/*
 * Defines the CPU affinity policy choices, each with a fixed numeric value.
 */
namespace DorroTia.Client.Contracts;

public enum GameCpuAffinityPolicy
{
    /// <summary>
    /// Zero, so an unset policy field defaults to this value.
    /// </summary>
    SystemDefault = 0,

    PreferPerformanceCores = 1
}
