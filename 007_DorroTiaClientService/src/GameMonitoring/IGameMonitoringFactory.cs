/*
 * Creates a report store per user SID, hardware telemetry per session, and frame capture sources.
 */
namespace DorroTia.Client.Service.GameMonitoring;

using DorroTia.Client.Service.GamePerformance;

internal interface IGameMonitoringFactory
{
    IMonitoringReportStore Store(string userSid);
    IHardwareTelemetrySource Hardware(uint windowsSessionId);
    IGameFrameCaptureSource Frames();
}
