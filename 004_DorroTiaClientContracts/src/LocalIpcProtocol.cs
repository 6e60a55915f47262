/*
 * Shared constants fix the contract between client and service over a local named pipe: protocol
 * version, frame and field size limits, and concurrency caps. A helper checks whether a service
 * start account names LocalSystem.
 */
namespace DorroTia.Client.Contracts;

public static class LocalIpcProtocol
{
    public const int ProtocolVersion = 16;
    public const string PipeName = "dorrotia-client-service-v1";
    public const string ServiceName = "DorroTia Client Service";
    public const int MaxFrameBytes = 64 * 1024;
    public const int MaxDiagnosticEvents = 128;
    public const int MaxDiagnosticMessageChars = 256;
    public const int MaxResponseMessageChars = 256;
    public const int MaxServiceVersionChars = 128;
    public const int MaxServiceStateChars = 32;
    public const int MaxLocalIdentityIdChars = 32;
    /// <summary>
    /// Matches the base64 length of a 32-byte WireGuard key.
    /// </summary>
    public const int MaxWireGuardPublicKeyChars = 44;

    public static readonly TimeSpan RequestLifetime = Timeout.InfiniteTimeSpan;

    public const int MaxRequestLifetimeSeconds = 5;
    public const int MaxConcurrentClients = 4;
    public const int MaxProcessGamesPerPage = 16;

    /// <summary>
    /// Accepts only the four spellings compared below, ignoring case. Null, empty or any other form
    /// returns false.
    /// </summary>
    public static bool IsLocalSystemAccount(string? startAccount)
    {
        if (string.IsNullOrEmpty(startAccount)) return false;
        return string.Equals(startAccount, "LocalSystem", StringComparison.OrdinalIgnoreCase)
               || string.Equals(startAccount, @".\LocalSystem", StringComparison.OrdinalIgnoreCase)
               || string.Equals(startAccount, Environment.MachineName + @"\LocalSystem", StringComparison.OrdinalIgnoreCase)
               || string.Equals(startAccount, @"NT AUTHORITY\LocalSystem", StringComparison.OrdinalIgnoreCase);
    }
}
