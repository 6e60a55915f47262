/*
 * Receives a snapshot of interactive windows for game monitoring.
 */
namespace DorroTia.Client.Service.GamePerformance;

using DorroTia.Client.Contracts;

internal interface IInteractiveWindowTelemetry
{
    void SetWindows(GameMonitoringWindowSnapshot snapshot);
}
