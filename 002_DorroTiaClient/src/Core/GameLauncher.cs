using System.ComponentModel;
using System.Diagnostics;
using DorroTia.Client.Contracts;

namespace DorroTia.Client.Core;

/// <summary>
/// Starts the executable from its own folder, as the user, and reports the process by id and
/// creation time so the service can tell it from a later process with the same id.
/// </summary>
public sealed class ProcessGameLauncher : IGameLauncher
{
    public Task<ProcessInstanceIdentity?> LaunchObservedAsync(string executablePath) => Task.Run<ProcessInstanceIdentity?>(() =>
    {
        using var process = Process.Start(new ProcessStartInfo(executablePath)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(executablePath) ?? "",
        }) ?? throw new InvalidOperationException("GAME_NOT_STARTED");
        try
        {
            // The start time can only be read while the process lives; a game that exits at once
            // is started but not observed.
            return new ProcessInstanceIdentity((uint)process.Id, process.StartTime.ToUniversalTime().Ticks);
        }
        catch (Exception error) when (error is InvalidOperationException or Win32Exception or NotSupportedException)
        {
            return null;
        }
    });
}
