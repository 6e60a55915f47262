/*
 * Tests SetupPackage by building zip packages in memory and passing them to Validate,
 * ValidateAndExtract and ExtractThirdParty. The standard package holds a manifest, a deployment
 * document, the server.json it lists, a client executable and a third-party licence. The
 * descriptor carries the deployment document's expected SHA-256. Extra entries can be appended to
 * test path escapes. Each test writes under its own temporary folder, which Dispose deletes.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using DorroTia.Setup.Core;

namespace DorroTia.Tests.Setup;

public sealed class SetupPackageTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets a fresh folder.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("dorrotia-setup-").FullName;
    const string Server = """{"Origin":"https://control.test/"}""";
    /// <summary>
    /// The files map records server.json's SHA-256 as uppercase hex. The triple-dollar raw string
    /// makes {{{ }}} the interpolation, so single JSON braces stay literal.
    /// </summary>
    static readonly byte[] Deployment = Encoding.UTF8.GetBytes(
        $$$"""{"origin":"https://control.test/","files":{"server.json":"{{{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Server)))}}}"}}""");
    /// <summary>
    /// This is the lowercase hex digest of the whole deployment document, and Descriptor passes it
    /// as the expected hash by default.
    /// </summary>
    static readonly string DeploymentSha256 = Convert.ToHexString(SHA256.HashData(Deployment)).ToLowerInvariant();

    static MemoryStream Zip(params (string Name, string Text)[] entries)
    {
        var stream = new MemoryStream();
        // leaveOpen keeps the stream alive after disposal. Disposing the archive writes its
        // central directory, so the stream is returned only after this block ends.
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (name, text) in entries)
            {
                using var entry = archive.CreateEntry(name).Open();
                entry.Write(Encoding.UTF8.GetBytes(text));
            }
        }
        return stream;
    }

    static MemoryStream Package(params (string, string)[] extra) => Zip([
        ("manifest.json", """{"version":"1.2.3","source":"abc123","serverConfigured":true}"""),
        ("setup/deployment/deployment.json", Encoding.UTF8.GetString(Deployment)),
        ("setup/deployment/server.json", Server),
        ("client/DorroTia.exe", "exe"),
        ("ThirdParty/licence.txt", "text"),
        .. extra]);

    /// <summary>
    /// The version, source and flag match the manifest. Passing another hash, such as 64 zeros,
    /// produces a mismatch.
    /// </summary>
    static SetupPayloadDescriptor Descriptor(string? sha256 = null) =>
        new("", 0, "1.2.3", "abc123", true, sha256 ?? DeploymentSha256);

    [Fact]
    public void PackageIsValidatedAndExtractedAndAnEscapingEntryIsRefused()
    {
        using var package = Package();
        var inspection = SetupPackage.Validate(package, Descriptor());
        Assert.Equal(new PackageInspection("1.2.3", "abc123", 4, true), inspection);

        var destination = Path.Combine(folder, "payload");
        var progress = new List<int>();
        SetupPackage.ValidateAndExtract(package, Descriptor(), destination, progress.Add);
        Assert.Equal("exe", File.ReadAllText(Path.Combine(destination, "client", "DorroTia.exe")));
        // Only the first and last progress reports are checked, which must be 0 and 100.
        Assert.Equal([0, 100], new[] { progress[0], progress[^1] });

        // This entry would resolve outside the destination. The checks below confirm that neither
        // the destination nor the escaped file is created.
        using var escaping = Package(("../escaped.txt", "x"));
        var target = Path.Combine(folder, "escaping");
        Assert.Throws<InvalidDataException>(() => SetupPackage.ValidateAndExtract(escaping, Descriptor(), target));
        Assert.False(Directory.Exists(target));
        Assert.False(File.Exists(Path.Combine(folder, "escaped.txt")));
    }

    [Fact]
    public void PackageChecksRefuseAWrongHashAMissingManifestAndAnExistingDestination()
    {
        using var package = Package();
        Assert.Throws<InvalidDataException>(() => SetupPackage.Validate(package, Descriptor(new string('0', 64))));
        // This archive has no manifest.json.
        using var bare = Zip(("client/DorroTia.exe", "exe"));
        Assert.Throws<FileNotFoundException>(() => SetupPackage.Validate(bare, Descriptor()));
        var existing = Directory.CreateDirectory(Path.Combine(folder, "existing")).FullName;
        File.WriteAllText(Path.Combine(existing, "keep.txt"), "mine");
        // The destination must not already exist, and its existing contents must remain untouched.
        Assert.Throws<IOException>(() => SetupPackage.ValidateAndExtract(package, Descriptor(), existing));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(existing, "keep.txt")));
    }

    [Fact]
    public void ThirdPartyMaterialsAloneAreExtractedIntoANewFolder()
    {
        using var package = Package();
        var destination = Path.Combine(folder, "ThirdParty");
        var result = SetupPackage.ExtractThirdParty(package, Descriptor(), destination);
        // Only the ThirdParty/ entry is extracted, with that prefix dropped.
        Assert.Equal((1, false), (result.FileCount, result.AlreadyPresent));
        Assert.Equal(["licence.txt"], Directory.GetFiles(destination).Select(Path.GetFileName));
        Assert.Throws<IOException>(() => SetupPackage.ExtractThirdParty(package, Descriptor(), destination));
        Assert.Throws<DirectoryNotFoundException>(() =>
            SetupPackage.ExtractThirdParty(package, Descriptor(), Path.Combine(folder, "no", "such")));
        // Neither failing call created a folder, so only ThirdParty remains.
        Assert.Single(Directory.GetDirectories(folder));
    }

    public void Dispose() => Directory.Delete(folder, true);
}
