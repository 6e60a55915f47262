using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace DorroTia.Tests.Product;

/// <summary>One request the product server received.</summary>
sealed record ProductRequest(string Method, string Path, string? Authorization, JsonElement? Body);

/// <summary>
/// A product API server on 127.0.0.1 over TLS with a throwaway certificate, as the client reaches
/// the real one: each request is answered by the handler with a status and a JSON body, then closed.
/// </summary>
sealed class ProductServer : IDisposable
{
    readonly TcpListener listener = new(IPAddress.Loopback, 0);
    readonly X509Certificate2 certificate;
    readonly Func<ProductRequest, (int Status, object Body)> handle;
    public X509Certificate2 Root { get; }
    public Uri Origin { get; }
    public List<ProductRequest> Requests { get; } = [];

    public ProductServer(Func<ProductRequest, (int Status, object Body)> handle)
    {
        this.handle = handle;
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddHours(1));
        certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
        Root = X509CertificateLoader.LoadCertificate(created.RawData);
        listener.Start();
        Origin = new Uri($"https://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
        _ = Task.Run(Serve);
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
            var bytes = reply as byte[] ?? JsonSerializer.SerializeToUtf8Bytes(reply);
            await tls.WriteAsync(Encoding.ASCII.GetBytes(
                $"HTTP/1.1 {status} X\r\nContent-Type: application/json\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n"));
            await tls.WriteAsync(bytes);
        }
        catch (Exception error) when (error is IOException or System.Security.Authentication.AuthenticationException) { }
    }

    public void Dispose() => listener.Stop();
}
