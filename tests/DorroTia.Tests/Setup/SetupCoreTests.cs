/*
 * Tests the setup core on temp folders that each test instance creates and Dispose removes. It
 * checks reading the installed-version record, verifying and staging a hashed public deployment,
 * Windows argument quoting, and the named single-instance handle. Deployments are built by a
 * helper that writes a test certificate, a server record and a manifest of SHA-256 hashes.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DorroTia.Setup.Core;

namespace DorroTia.Tests.Setup;

public sealed class SetupCoreTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("dorrotia-core-").FullName;

    [Fact]
    public void InstalledRecordNamesAChildOfTheRoot()
    {
        var root = Directory.CreateDirectory(Path.Combine(folder, "DorroTia")).FullName;
        // With no current.txt there is no installed record.
        Assert.Null(InstalledDorroTia.Read(root));

        var version = Path.Combine(root, "1.2.3");
        File.WriteAllText(Path.Combine(root, "current.txt"), version + "\r\n");
        // A trailing separator on the root and a CRLF after the recorded path are both accepted.
        var installed = InstalledDorroTia.Read(root + Path.DirectorySeparatorChar);
        Assert.Equal(new InstalledDorroTia(version, Path.Combine(version, "service", "DorroTia.Client.Service.exe")), installed);

        File.WriteAllText(Path.Combine(root, "current.txt"), Path.Combine(folder, "elsewhere"));
        // A recorded path outside the root, or a grandchild of it, is rejected as invalid data.
        Assert.Throws<InvalidDataException>(() => InstalledDorroTia.Read(root));
        File.WriteAllText(Path.Combine(root, "current.txt"), Path.Combine(version, "nested"));
        Assert.Throws<InvalidDataException>(() => InstalledDorroTia.Read(root));
    }

    /// <summary>
    /// Writes a self-signed P-256 CA, valid from a day before now to a day after, with server.json
    /// naming it. deployment.json maps each file to its uppercase hex SHA-256. Returns the manifest
    /// path.
    /// </summary>
    string Deployment(string name, string certificateFile)
    {
        var source = Directory.CreateDirectory(Path.Combine(folder, name, "deployment")).FullName;
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var ca = new CertificateRequest("CN=DorroTia Test CA", key, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // GetFullPath resolves "../", so an escaping name writes the certificate one level above
        // the deployment folder.
        File.WriteAllText(Path.GetFullPath(Path.Combine(source, certificateFile)), ca.ExportCertificatePem());
        File.WriteAllText(Path.Combine(source, "server.json"),
            $$"""{"Origin":"https://control.test/","CertificateFile":"{{certificateFile}}"}""");
        string Sha256(string file) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(source, file))));
        // Three dollar signs make {{{ }}} the holes, so the manifest's own closing "}}" stays
        // literal.
        File.WriteAllText(Path.Combine(source, "deployment.json"),
            $$$"""{"files":{"server.json":"{{{Sha256("server.json")}}}","{{{certificateFile}}}":"{{{Sha256(certificateFile)}}}"}}""");
        return Path.Combine(source, "deployment.json");
    }

    [Fact]
    public void PublicDeploymentIsVerifiedAndStagedOnceIntoANewFolder()
    {
        var manifest = Deployment("good", "ca.pem");
        var sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(manifest)));
        var target = Path.Combine(folder, "staged");

        // Staging checks the manifest hash and copies the three files into a new folder. The
        // reported hash is lowercased.
        var inspection = PublicDeployment.Stage(manifest, sha256, target);
        Assert.Equal(("https://control.test/", sha256.ToLowerInvariant()), (inspection.Origin, inspection.ManifestSha256));
        Assert.Equal(["ca.pem", "deployment.json", "server.json"], Directory.GetFiles(target).Select(Path.GetFileName).Order());
        // Staging into a target that already exists throws, so a folder is staged only once.
        Assert.Throws<IOException>(() => PublicDeployment.Stage(manifest, sha256, target));
        Assert.Throws<InvalidDataException>(() => PublicDeployment.Verify(manifest, new string('a', 64)));
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(manifest)!, "server.json"), """{"Origin":"https://elsewhere.test/"}""");
        // Changing server.json after hashing breaks its listed hash, so verification fails.
        Assert.Throws<InvalidDataException>(() => PublicDeployment.Verify(manifest, sha256));

        var escaping = Deployment("escaping", "../ca.pem");
        // A certificate path leaving the deployment folder throws IOException, even with an empty
        // expected hash.
        Assert.Throws<IOException>(() => PublicDeployment.Stage(escaping, "", Path.Combine(folder, "escaped")));
        Assert.False(File.Exists(Path.Combine(folder, "ca.pem")));
    }

    [Fact]
    public void WindowsArgumentsAreQuotedForTheCommandLineParser()
    {
        // Follows the Windows argument parsing rules. An argument without spaces is unchanged, and
        // an empty one becomes "".
        Assert.Equal(@"C:\plain\path", SetupPlanner.QuoteWindowsArgument(@"C:\plain\path"));
        Assert.Equal("\"\"", SetupPlanner.QuoteWindowsArgument(""));
        // Backslashes before the closing quote are doubled, so the trailing "\" cannot escape it.
        Assert.Equal("\"C:\\Program Files\\DorroTia\\\\\"", SetupPlanner.QuoteWindowsArgument(@"C:\Program Files\DorroTia\"));
        Assert.Equal("\"say \\\\\\\"hi\\\"\"", SetupPlanner.QuoteWindowsArgument("say \\\"hi\""));
        // 1223 is the Win32 ERROR_CANCELLED code, returned when the UAC prompt is declined.
        Assert.True(SetupPlanner.IsUacCancelled(1223));
    }

    [Fact]
    public void OneSetupInstanceAtATimeAndAWorkerJoinsIt()
    {
        // A GUID keeps each run's global name distinct.
        var name = "Global\\DorroTia.Setup.Test-" + Guid.NewGuid().ToString("N");
        // A worker cannot open the instance before a first instance creates it.
        Assert.Throws<WaitHandleCannotBeOpenedException>(() => SetupPlanner.OpenInstance(true, name));
        using var first = SetupPlanner.OpenInstance(false, name);
        Assert.NotNull(first);
        // A second non-worker instance gets null while the first is held, but a worker joins it.
        Assert.Null(SetupPlanner.OpenInstance(false, name));
        using var worker = SetupPlanner.OpenInstance(true, name);
        Assert.NotNull(worker);
    }

    public void Dispose() => Directory.Delete(folder, true);
}
