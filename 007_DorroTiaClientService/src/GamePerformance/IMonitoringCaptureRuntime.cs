/*
 * Abstracts starting a capture executable with arguments under a session name. Its output and
 * error come back as text readers, and target processes can be opened and checked against a
 * process identity.
 */
namespace DorroTia.Client.Service.GamePerformance;

using DorroTia.Client.Contracts;

internal interface IMonitoringCaptureProcess : IAsyncDisposable
{
    TextReader StandardOutput { get; }
    TextReader StandardError { get; }
    string ReadDiagnostic();
}

internal interface IMonitoringCaptureRuntime
{
    bool IsAvailable(string executablePath);
    IMonitoringTargetProcess OpenTarget(ProcessInstanceIdentity identity);
    IMonitoringCaptureProcess Start(string executablePath, IReadOnlyList<string> arguments, string sessionName);
}

internal interface IMonitoringTargetProcess : IDisposable
{
    bool Matches(ProcessInstanceIdentity identity);
}
