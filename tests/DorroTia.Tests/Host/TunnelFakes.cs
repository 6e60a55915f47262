/*
 * Supplies two doubles for the tunnel coordinator. FakeBackend reports a data plane that is
 * supported, confirmed and seeing authenticated return traffic; it records every start context and
 * counts stops and session-stop intents for tests to assert on. ProductServerConnections opens
 * each user session connection against a ProductServer's origin and loads the account before
 * returning the connection.
 */
using DorroTia.Client.Product.Services;
using DorroTia.Client.Service;
using DorroTia.Tests.Product;

namespace DorroTia.Tests.Host;

/// <summary>The data plane seam: a backend that is up as soon as it starts and records what it was given.</summary>
sealed class FakeBackend : IManagedTunnelBackend
{
    public List<ManagedTunnelStartContext> Started { get; } = [];
    public int Stops, StopIntents;
    public bool IsSupported => true;
    public bool RequiresSelectedApplications => false;
    public bool RequiresConnectionConfirmation => false;
    public bool EntryConnectionConfirmed => true;
    public TimeSpan? UnansweredProbeAge => null;
    public bool ProcessPacketCommitted => false;
    public bool ProcessReturnObserved => false;
    public bool AuthenticatedReturnObserved => true;
    /// <summary>
    /// The generation id follows the number of starts, so it is 1 after the first StartAsync and 2
    /// after a second.
    /// </summary>
    public long OwnedGenerationId => Started.Count;
    public bool CanRetryCleanup => false;
    public Task StartAsync(ManagedTunnelStartContext context, CancellationToken cancellationToken = default)
    {
        // Started is locked because starts may arrive from coordinator background work while a
        // test reads the list.
        lock (Started) Started.Add(context);
        return Task.CompletedTask;
    }
    public Task StopAsync(CancellationToken cancellationToken = default) { Interlocked.Increment(ref Stops); return Task.CompletedTask; }
    public void BeginTrafficRelease(string localIdentityId) { }
    public void RetryRecovery() { }
    /// <summary>
    /// The record action runs at once on the caller's thread, so the session end is committed
    /// before this returns.
    /// </summary>
    public void CommitSessionEnd(Action recordEnd) => recordEnd();
    public Task SendSessionStopAsync(string localIdentityId, string sessionId, CancellationToken cancellationToken)
    {
        Interlocked.Increment(ref StopIntents);
        return Task.CompletedTask;
    }
}

/// <summary>The account connection opened against the test's product server instead of server.json's origin.</summary>
sealed class ProductServerConnections(ProductServer server) : IUserSessionConnectionFactory
{
    public async Task<DorroTia.Client.Service.UserSessionConnection> OpenAsync(DorroTia.Client.Contracts.UserSessionCredentials credentials, TimeProvider clock, CancellationToken token)
    {
        // The handler is built from the server's Root and is disposed together with the client.
        var api = new UserAccountClient(server.Origin, ProductHttpTransport.CreateHandler([server.Root]), disposeHandler: true);
        var login = new UserLoginSession(credentials.Token, credentials.DeviceId);
        return new DorroTia.Client.Service.UserSessionConnection(api, login, await api.AccountAsync(login, token), clock);
    }
}
