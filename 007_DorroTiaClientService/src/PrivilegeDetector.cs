using System.Security.Principal;

namespace DorroTia.Client.Service;

/// <summary>The service runs only under its configured identity, LocalSystem.</summary>
public static class PrivilegeDetector
{
    public static bool IsAccepted(IPrivilegeEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(environment);
        return environment.IsLocalSystem;
    }
}

/// <summary>
/// The current process token. Off Windows there is no such token, and both answers are false.
/// </summary>
public sealed class WindowsPrivilegeEnvironment : IPrivilegeEnvironment
{
    public bool IsLocalSystem
    {
        get
        {
            if (!OperatingSystem.IsWindows()) return false;
            using var identity = WindowsIdentity.GetCurrent();
            return identity.IsSystem;
        }
    }

    public bool IsAdministrator
    {
        get
        {
            if (!OperatingSystem.IsWindows()) return false;
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
