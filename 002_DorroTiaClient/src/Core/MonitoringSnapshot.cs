using DorroTia.Client.Contracts;

namespace DorroTia.Client.Core;

/// <summary>
/// Unknown is first, so an unset link kind reads as Unknown.
/// </summary>
public enum LocalLinkKind { Unknown, Wired, Wireless, Other }
public enum MonitoringMetric { Fps, Cpu, Gpu, Ram }

/// <summary>One reading of the game window.</summary>
public interface IGameWindowSnapshotSource
{
    GameMonitoringWindowSnapshot Capture();
}
