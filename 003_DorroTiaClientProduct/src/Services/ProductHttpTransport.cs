/*
 * Builds the SocketsHttpHandler for product HTTP calls, picking one of two setups by whether
 * custom root certificates are supplied. With roots, the connect callback opens the connection and
 * performs TLS itself, trusting only those roots with no revocation check. Without roots, the
 * callback returns the plain connection and the handler applies its own TLS options. Both setups
 * turn off proxy, cookies and redirects, limit connects to ten seconds, and retire pooled
 * connections after two minutes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using DorroTia.Client.Transport;

namespace DorroTia.Client.Product.Services;

public static class ProductHttpTransport
{
    /// <summary>
    /// A null or empty list falls to the second branch, so the platform's default trust applies
    /// there.
    /// </summary>
    public static SocketsHttpHandler CreateHandler(IReadOnlyList<X509Certificate2>? customRoots = null, Func<Socket, System.Net.IPEndPoint, IDisposable>? controlSocketOwner = null) => customRoots is { Count: > 0 }
        ? new SocketsHttpHandler { ConnectCallback = async (context, token) => {
            Stream? raw = null;
            SslStream? ssl = null;
            try
            {
                // A supplied owner callback routes the connect through ConnectOwnedAsync and
                // passes the owner along; otherwise the plain ConnectAsync is used.
                raw = await (controlSocketOwner == null ? ControlApiConnection.ConnectAsync(context, token) : ControlApiConnection.ConnectOwnedAsync(context, token, controlSocketOwner)).ConfigureAwait(false);
                // Passing false means disposing the SslStream also disposes the underlying
                // connection.
                ssl = new SslStream(raw, false);
                var validation = new SslClientAuthenticationOptions { TargetHost=context.DnsEndPoint.Host, EnabledSslProtocols=SslProtocols.Tls12 | SslProtocols.Tls13, ApplicationProtocols=new List<SslApplicationProtocol>{SslApplicationProtocol.Http11}, CertificateChainPolicy=new X509ChainPolicy { TrustMode=X509ChainTrustMode.CustomRootTrust, RevocationMode=X509RevocationMode.NoCheck } };
                // With CustomRootTrust, a server chain validates only if it ends at one of these
                // certificates.
                foreach (var certificate in customRoots) validation.CertificateChainPolicy.CustomTrustStore.Add(certificate);
                await ssl.AuthenticateAsClientAsync(validation, token).ConfigureAwait(false);
                return ssl;
            }
            catch
            {
                // On a failed connect or handshake the handler never receives a stream, so both
                // are disposed here and the original exception is rethrown.
                ssl?.Dispose();
                raw?.Dispose();
                throw;
            }
        }, UseProxy=false, UseCookies=false, ConnectTimeout=TimeSpan.FromSeconds(10),
          PooledConnectionLifetime=TimeSpan.FromMinutes(2),
          AllowAutoRedirect=false }
        : new SocketsHttpHandler { ConnectCallback = (context, token) => controlSocketOwner == null ? ControlApiConnection.ConnectAsync(context, token) : ControlApiConnection.ConnectOwnedAsync(context, token, controlSocketOwner), UseProxy=false, UseCookies=false, ConnectTimeout=TimeSpan.FromSeconds(10), PooledConnectionLifetime=TimeSpan.FromMinutes(2),
          SslOptions=new SslClientAuthenticationOptions { EnabledSslProtocols=SslProtocols.Tls12 | SslProtocols.Tls13, ApplicationProtocols=new List<SslApplicationProtocol>{SslApplicationProtocol.Http11} },
          AllowAutoRedirect=false };
}
