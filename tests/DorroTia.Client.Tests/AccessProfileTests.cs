/*
 * Checks that an account connection opened from a folder's server.json trusts the server only
 * through the certificate file named there. With the server's own root in ca.pem, the version read
 * succeeds. With another test server's root, the same read throws HttpRequestException.
 */
using System.Text.Json;
using DorroTia.Client.Core;
using DorroTia.Tests.Product;

namespace DorroTia.Client.Tests;

public class AccessProfileTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, which Dispose deletes along with
    /// everything in it.
    /// </summary>
    readonly string directory = Directory.CreateTempSubdirectory("dorrotia-profile-").FullName;
    public void Dispose() => Directory.Delete(directory, true);

    void Install(ProductServer server, ProductServer root)
    {
        File.WriteAllText(Path.Combine(directory, "server.json"), JsonSerializer.Serialize(new { Origin = server.Origin.ToString(), CertificateFile = "ca.pem" }));
        File.WriteAllText(Path.Combine(directory, "ca.pem"), root.Root.ExportCertificatePem());
    }

    [Fact]
    public async Task TheAccountServerIsTrustedOnlyThroughThePinnedRoot()
    {
        using var server = new ProductServer(_ => (200, new { platform = "windows", client_version = "1.0.0", status = "CURRENT" }));
        using var stranger = new ProductServer(_ => (200, new { }));
        Install(server, server);
        using (var client = AccessProfile.Load(directory).OpenAccount(directory))
            Assert.Equal("1.0.0", (await client.ReadClientVersionAsync("1.0.0", default)).ClientVersion);
        // The origin stays the same and only ca.pem changes to the stranger's root, so that root
        // alone makes the second read fail.
        Install(server, stranger);
        using (var client = AccessProfile.Load(directory).OpenAccount(directory))
            await Assert.ThrowsAsync<HttpRequestException>(() => client.ReadClientVersionAsync("1.0.0", default));
    }
}
