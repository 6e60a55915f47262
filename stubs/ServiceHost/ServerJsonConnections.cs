// Stands in for InstalledUserSessionConnectionFactory's check of who may write server.json and its certificate
// file, which reads Windows ACLs: the account connection is opened from the server.json in the given folder
// (beside this start) as the installed factory opens it, without that check.
using DorroTia.Client.Contracts;
using DorroTia.Client.Service;

namespace DorroTia.Stubs.ServiceHost;

sealed class ServerJsonConnections(string directory) : IUserSessionConnectionFactory
{
    public Task<UserSessionConnection> OpenAsync(UserSessionCredentials credentials, TimeProvider clock, CancellationToken token) =>
        InstalledUserSessionConnectionFactory.OpenAsync(directory,
            PublicServerConfiguration.Load(Path.Combine(directory, "server.json")), credentials, clock, token);
}
