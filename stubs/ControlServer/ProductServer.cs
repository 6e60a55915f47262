// Stands in for the transport of the product's control server: HTTPS on 127.0.0.1, one request a
// connection. The control server stand-in (ControlServer.cs) and the tests' per-test servers answer through it.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace DorroTia.Stubs;

/// <summary>One request the product server received.</summary>
sealed record ProductRequest(string Method, string Path, string? Authorization, JsonElement? Body);

/// <summary>A reply whose bytes are sent as they are, with extra header lines ("Name: value\r\n").</summary>
sealed record ProductReply(byte[] Bytes, string Headers = "");

/// <summary>
/// A product API server on 127.0.0.1 over TLS, by default on a free port with a throwaway certificate,
/// as the client reaches the real one: each request is answered by the handler with a status and a
/// JSON body, then closed.
/// </summary>
sealed class ProductServer : IDisposable
{
    readonly TcpListener listener;
    readonly X509Certificate2 certificate;
    readonly Func<ProductRequest, (int Status, object Body)> handle;
    public X509Certificate2 Root { get; }
    public Uri Origin { get; }
    public List<ProductRequest> Requests { get; } = [];

    public ProductServer(Func<ProductRequest, (int Status, object Body)> handle, IPEndPoint? endpoint = null, X509Certificate2? certificate = null)
    {
        this.handle = handle;
        this.certificate = certificate ?? CreateCertificate(TimeSpan.FromHours(1));
        Root = X509CertificateLoader.LoadCertificate(this.certificate.RawData);
        listener = new(endpoint ?? new IPEndPoint(IPAddress.Loopback, 0));
        listener.Start();
        Origin = new Uri($"https://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
        _ = Task.Run(Serve);
    }

    /// <summary>A self-signed certificate, its own root, for localhost and 127.0.0.1, with its key.</summary>
    public static X509Certificate2 CreateCertificate(TimeSpan lifetime)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.Add(lifetime));
        return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
    }

    async Task Serve()
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (Exception error) when (error is SocketException or ObjectDisposedException) { return; }
            _ = Task.Run(() => Answer(client));
        }
    }

    async Task Answer(TcpClient client)
    {
        using var _ = client;
        await using var tls = new SslStream(client.GetStream());
        try
        {
            await tls.AuthenticateAsServerAsync(certificate);
            var reader = new StreamReader(tls, Encoding.UTF8, false, 1, leaveOpen: true);
            var start = (await reader.ReadLineAsync())!.Split(' ');
            string? authorization = null; var length = 0;
            for (string? line; !string.IsNullOrEmpty(line = await reader.ReadLineAsync());)
            {
                var (name, value) = (line[..line.IndexOf(':')], line[(line.IndexOf(':') + 1)..].Trim());
                if (name.Equals("Authorization", StringComparison.OrdinalIgnoreCase)) authorization = value;
                if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)) length = int.Parse(value);
            }
            var body = new char[length];
            for (var read = 0; read < length;) read += await reader.ReadAsync(body.AsMemory(read));
            var received = new ProductRequest(start[0], start[1], authorization,
                length == 0 ? null : JsonDocument.Parse(new string(body)).RootElement.Clone());
            lock (Requests) Requests.Add(received);
            var (status, reply) = handle(received);
            var bytes = (reply as ProductReply)?.Bytes ?? reply as byte[] ?? JsonSerializer.SerializeToUtf8Bytes(reply);
            await tls.WriteAsync(Encoding.ASCII.GetBytes(
                $"HTTP/1.1 {status} X\r\nContent-Type: application/json\r\nContent-Length: {bytes.Length}\r\n{(reply as ProductReply)?.Headers}Connection: close\r\n\r\n"));
            await tls.WriteAsync(bytes);
        }
        catch (Exception error) when (error is IOException or System.Security.Authentication.AuthenticationException) { }
    }

    public void Dispose() => listener.Stop();
}
