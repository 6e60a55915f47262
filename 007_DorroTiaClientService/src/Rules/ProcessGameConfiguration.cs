/*
 * Opens rule-related resources: a local rule store under the product rules root, and HTTP clients
 * for rule updates and user accounts described by a server.json file. Both client paths choose
 * their handler the same way. With no certificate file they use the product's default transport;
 * otherwise they use a TrustOwner that trusts only the CA read from that file. If building the
 * client throws, the handler is disposed and the exception rethrown.
 */
using System.Net.Http;
using DorroTia.Client.Contracts;
using DorroTia.Rules.Core;

namespace DorroTia.Client.Service.Rules;

internal static class ProcessGameConfiguration
{
    internal static GameRuleStore OpenContentDirectory() =>
        new(Path.Combine(DorroTiaProductPaths.RulesRoot, "current"));

    /// <summary>
    /// Returns null when the directory, by default the application base directory, has no
    /// server.json, so callers must handle updates being unavailable.
    /// </summary>
    internal static GameRuleClient? OpenUpdates(string? directory = null)
    {
        directory ??= AppContext.BaseDirectory;
        var config = Path.Combine(directory, "server.json");
        if (!File.Exists(config)) return null;
        var loaded = PublicServerConfiguration.Load(config);
        // CertificateFile is resolved relative to the same directory as server.json.
        HttpMessageHandler handler = loaded.CertificateFile is null
            ? DorroTia.Client.Product.Services.ProductHttpTransport.CreateHandler(null, DorroTia.Client.Service.Traffic.ServiceControlSockets.Shared.Register)
            : new TrustOwner(PublicServerConfiguration.ParsePublicCa(
                File.ReadAllBytes(Path.Combine(directory, loaded.CertificateFile))));
        // On success the handler is handed to the client and is not disposed here.
        try { return new GameRuleClient(new Uri(loaded.Origin), handler); }
        catch { handler.Dispose(); throw; }
    }

    internal static DorroTia.Client.Product.Services.UserAccountClient OpenAccount(
        string directory, PublicServerConfiguration config)
    {
        // Same handler choice as OpenUpdates, but the caller supplies the directory and the
        // already-loaded configuration.
        HttpMessageHandler handler = config.CertificateFile is null
            ? DorroTia.Client.Product.Services.ProductHttpTransport.CreateHandler(null, DorroTia.Client.Service.Traffic.ServiceControlSockets.Shared.Register)
            : new TrustOwner(PublicServerConfiguration.ParsePublicCa(File.ReadAllBytes(Path.Combine(directory, config.CertificateFile))));
        // disposeHandler: true passes ownership of the handler to the account client.
        try { return new DorroTia.Client.Product.Services.UserAccountClient(new Uri(config.Origin), handler, disposeHandler: true); }
        catch { handler.Dispose(); throw; }
    }

    /// <summary>
    /// The handler owns the trusted certificate and disposes it after its own base disposal. Its
    /// inner handler trusts only that certificate as root.
    /// </summary>
    private sealed class TrustOwner(System.Security.Cryptography.X509Certificates.X509Certificate2 trusted)
        : DelegatingHandler(DorroTia.Client.Product.Services.ProductHttpTransport.CreateHandler([trusted], DorroTia.Client.Service.Traffic.ServiceControlSockets.Shared.Register))
    {
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // Runs after base disposal, so the inner handler is released before the certificate it
            // trusts.
            if (disposing) trusted.Dispose();
        }
    }
}
