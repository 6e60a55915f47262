/*
 * Ties one signed-in account and device to an account client and a session service. The factory
 * first checks server.json and any certificate file it names, then the configured origin. It then
 * fetches the account and confirms its ID before returning a connection. A connection checks
 * refreshed credentials against its own origin, account and device. It sends game-exit reports in
 * the background and counts them, so the account client is disposed only once Dispose has been
 * called and every report has finished.
 */
using DorroTia.Client.Contracts;
using DorroTia.Client.Product.Services;
using DorroTia.Client.Service.Rules;
using DorroTia.Client.Service.Traffic;
using System.Net.NetworkInformation;
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace DorroTia.Client.Service;

internal sealed class UserSessionConnection(UserAccountClient api, UserLoginSession login, UserAccountView account, TimeProvider clock) : IDisposable
{
    private readonly UserAccountClient accountClient = api; private readonly TimeProvider timeProvider = clock; private readonly string accountId = account.ID; private readonly string deviceId = login.DeviceId; internal UserSessionService Sessions { get; } = new(api, login, account, clock);
    internal string Origin { get { return accountClient.ProductApiOrigin; } } internal string AccountId { get { return accountId; } } internal string DeviceId { get { return deviceId; } }
    internal async Task<UserSessionService> ReadRefreshAsync(UserSessionCredentials credentials, CancellationToken token)
    {
        // Refreshed credentials may bring a new token but must keep the same origin, account and
        // device.
        if (credentials.Origin != Origin || credentials.AccountId != AccountId || credentials.DeviceId != DeviceId) throw new InvalidOperationException("ACCOUNT_AUTHORITY_CHANGED");
        UserLoginSession nextLogin = new(credentials.Token, credentials.DeviceId); UserAccountView refreshed = await accountClient.AccountAsync(nextLogin, token).ConfigureAwait(false);
        if (refreshed.ID != AccountId) throw new InvalidOperationException("ACCOUNT_AUTHORITY_CHANGED");
        // Checked after the fetch, so a cancellation during the fetch still stops a new service
        // being returned.
        token.ThrowIfCancellationRequested(); return new UserSessionService(accountClient, nextLogin, refreshed, timeProvider);
    }
    internal void QueueGameExitReport(GameExitObservation observation, string sessionId, string routeId, string pathId, UserSessionCredentials credentials)
    {
        // Observations with no related traffic are never reported.
        if (!observation.HasRelatedTraffic) return;
        // Counted before the task starts, so a Dispose that arrives in the meantime waits for this
        // report.
        lock (reportGate) reports++;
        _ = Task.Run(async () =>
        {
            try
            {
                // When Finish returns null, nothing is sent, but the finally block still lowers
                // the count.
                byte[]? bytes = observation.Finish(sessionId, routeId, pathId); if (bytes is null) return;
                using CancellationTokenSource deadline = new(TimeSpan.FromSeconds(5));
                await accountClient.SendGameExitReportAsync(new UserLoginSession(credentials.Token, credentials.DeviceId), bytes, deadline.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException) { }
            finally { lock (reportGate) if (--reports == 0 && disposeRequested) accountClient.Dispose(); }
        });
    }
    private readonly object reportGate = new();
    private int reports;
    private bool disposeRequested;
    public void Dispose()
    {
        lock (reportGate)
        {
            disposeRequested = true;
            // While reports are still pending, disposal is left to the last report's finally
            // block.
            if (reports == 0) accountClient.Dispose();
        }
    }
}

internal sealed class InstalledUserSessionConnectionFactory : IUserSessionConnectionFactory
{
    /// <summary>
    /// Refuses a reparse point or an untrusted owner. It also refuses any non-inherit-only allow
    /// rule giving an untrusted identity create, delete, permission-change or take-ownership
    /// rights. CreateFiles is the same bit as WriteData.
    /// </summary>
    private static void CheckAccountDestination(string path) { if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("ACCOUNT_CONFIG_REPARSE"); FileSecurity security = new FileInfo(path).GetAccessControl(); if (!Trusted(security.GetOwner(typeof(SecurityIdentifier)))) throw new InvalidDataException("ACCOUNT_CONFIG_OWNER"); foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier))) if (rule.AccessControlType == AccessControlType.Allow && (rule.PropagationFlags & PropagationFlags.InheritOnly) == 0 && !Trusted(rule.IdentityReference) && (rule.FileSystemRights & (FileSystemRights.CreateFiles | FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.Delete | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership)) != 0) throw new InvalidDataException("ACCOUNT_CONFIG_WRITABLE"); }
    /// <summary>
    /// Only LocalSystem, the built-in Administrators group and one fixed SID count as trusted; an
    /// identity that is not a SID never does.
    /// </summary>
    internal static bool Trusted(IdentityReference identity) { return identity is SecurityIdentifier sid && (sid.IsWellKnown(WellKnownSidType.LocalSystemSid) || sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid) || sid.Value == @"S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464"); }
    public async Task<UserSessionConnection> OpenAsync(UserSessionCredentials credentials, TimeProvider clock, CancellationToken token)
    {
        // The file is checked before server.json is parsed.
        string directory = AppContext.BaseDirectory; string serverPath = Path.Combine(directory, "server.json"); CheckAccountDestination(serverPath); PublicServerConfiguration server = PublicServerConfiguration.Load(serverPath);
        string? certificate = server.CertificateFile; if (certificate is not null) CheckAccountDestination(Path.Combine(directory, certificate));
        return await OpenAsync(directory, server, credentials, clock, token).ConfigureAwait(false);
    }
    /// <summary>
    /// Opens the connection to the origin of a server.json already loaded from directory (a
    /// certificate file it names is read from there too).
    /// </summary>
    internal static async Task<UserSessionConnection> OpenAsync(string directory, PublicServerConfiguration server,
        UserSessionCredentials credentials, TimeProvider clock, CancellationToken token)
    {
        // The origin is cut to scheme and server and lowercased, and must then equal the
        // credentials' origin exactly.
        if (new Uri(server.Origin).GetComponents(UriComponents.SchemeAndServer, UriFormat.UriEscaped).ToLowerInvariant() != credentials.Origin) throw new InvalidOperationException(@"ACCOUNT_ORIGIN_CHANGED");
        UserAccountClient api = ProcessGameConfiguration.OpenAccount(directory, server);
        // Any failure, including cancellation, disposes the client and rethrows. On success, the
        // returned connection owns the client.
        try
        {
            UserLoginSession login = new(credentials.Token, credentials.DeviceId);
            UserAccountView account = await api.AccountAsync(login, token).ConfigureAwait(false);
            if (account.ID != credentials.AccountId) throw new InvalidOperationException("ACCOUNT_AUTHORITY_CHANGED");
            return new UserSessionConnection(api, login, account, clock);
        }
        catch { api.Dispose(); throw; }
    }
}
