using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using DorroTia.Client.Contracts;
using DorroTia.Client.Product.Services;
using DorroTia.Rules.Core;

namespace DorroTia.Client.Core;

/// <summary>
/// Where the company server stands and how to speak to it: the service origin and
/// an optional certificate file to trust, read from the client's installed
/// <c>server.json</c>.
/// </summary>
public sealed record AccessProfile(string Origin,
    string? CertificateFile = null)
{
    /// <summary>The platform's per-user product directory.</summary>
    public static string UserDirectory => DorroTiaProductPaths.UserRoot;

    /// <summary>Reads the installed configuration beside the client.</summary>
    public static AccessProfile Load() => Load(AppContext.BaseDirectory);

    /// <summary>
    /// Takes the directory as a parameter so the configuration can be read from a folder other than
    /// the client's.
    /// </summary>
    internal static AccessProfile Load(string directory)
    {
        var configuration = PublicServerConfiguration.Load(Path.Combine(directory,
            "server.json"));
        return new AccessProfile(configuration.Origin, configuration.CertificateFile);
    }

    /// <summary>A client for the account service, trusting the installed
    /// certificate when there is one; callers own the disposal.</summary>
    public UserAccountClient OpenAccount() => OpenAccount(AppContext.BaseDirectory);

    internal UserAccountClient OpenAccount(string directory)
    {
        // Without a certificate file, the client is built from the origin alone, with no handler.
        if (CertificateFile is null)
        {
            return new UserAccountClient(new Uri(Origin));
        }

        // CertificateFile is combined with the directory; an absolute path there replaces the
        // directory entirely.
        var pinned = new TrustOwner(PublicServerConfiguration.ParsePublicCa(
            File.ReadAllBytes(Path.Combine(directory, CertificateFile))));
        // If the client constructor throws, the handler and its certificate are disposed here. On
        // success they are handed on and not disposed.
        try
        {
            return new UserAccountClient(new Uri(Origin), pinned, null, true);
        }
        catch
        {
            pinned.Dispose();
            throw;
        }
    }

    /// <summary>A client for the rule service, with the same trust.</summary>
    public GameRuleClient OpenUpdates() => OpenUpdates(AppContext.BaseDirectory);

    internal GameRuleClient OpenUpdates(string directory)
    {
        if (CertificateFile is null)
        {
            return new GameRuleClient(new Uri(Origin));
        }

        var pinned = new TrustOwner(PublicServerConfiguration.ParsePublicCa(
            File.ReadAllBytes(Path.Combine(directory, CertificateFile))));
        try
        {
            return new GameRuleClient(new Uri(Origin), pinned);
        }
        catch
        {
            pinned.Dispose();
            throw;
        }
    }

    /// <summary>
    /// A handler that owns the trusted certificate and disposes it with itself. Its inner handler
    /// takes the server's chain only when it ends at that certificate.
    /// </summary>
    private sealed class TrustOwner(X509Certificate2 certificate) : DelegatingHandler(ProductHttpTransport.CreateHandler([certificate]))
    {
        protected override void Dispose(bool disposing)
        {
            // The base handler is released first; the certificate is released only on explicit
            // disposal, not on finalization.
            base.Dispose(disposing);
            if (disposing)
            {
                certificate.Dispose();
            }
        }
    }
}
