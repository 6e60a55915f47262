/*
 * Checks the built installer against the deployment folder it packages, taking both paths from
 * assembly metadata on the test assembly. One test loads the setup assembly into a collectible
 * load context and checks three things: its image and text resources are embedded, and its
 * embedded build info records a configured server and the SHA-256 of the deployment manifest on
 * disk. The other test verifies and stages that manifest through PublicDeployment with the same
 * hash, using a fresh temporary folder.
 */
using System.Reflection;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text.Json;
using DorroTia.Setup.Core;

namespace DorroTia.Tests.Setup;

/// <summary>The installer's embedded resources against the deployment folder its build packages.</summary>
public class InstallerPackageTests
{
    /// <summary>
    /// Single throws when the key is missing or repeated, so a build without the metadata fails
    /// here instead of reading some other path.
    /// </summary>
    static string Metadata(string key) => Path.GetFullPath(typeof(InstallerPackageTests).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value!);

    static string Deployment => Path.Combine(Metadata("SetupProject"), "deployment");

    [Fact]
    public void BuildInfoCarriesTheHashOfThePackagedDeploymentManifest()
    {
        // A collectible context lets the setup assembly be unloaded in the finally block rather
        // than staying loaded for the rest of the run.
        var context = new AssemblyLoadContext("setup-resources", isCollectible: true);
        try
        {
            var setup = context.LoadFromAssemblyPath(Metadata("SetupAssembly"));
            // Subset passes when all three named resources are among the assembly's resource
            // names; extra resources are allowed.
            Assert.Subset(setup.GetManifestResourceNames().ToHashSet(),
                new HashSet<string> { "DorroTia.Setup.Mark.png", "DorroTia.Setup.Icon.ico", "DorroTia.Setup.Eula.txt" });
            using var stream = setup.GetManifestResourceStream("DorroTia.Setup.BuildInfo.json")!;
            var buildInfo = JsonDocument.Parse(stream).RootElement;
            var manifest = File.ReadAllBytes(Path.Combine(Deployment, "deployment.json"));
            Assert.True(buildInfo.GetProperty("ServerConfigured").GetBoolean());
            // Convert.ToHexString gives uppercase hex, so the comparison ignores case to match
            // either case in the JSON.
            Assert.Equal(Convert.ToHexString(SHA256.HashData(manifest)),
                buildInfo.GetProperty("DeploymentManifestSha256").GetString(), ignoreCase: true);
        }
        finally
        {
            context.Unload();
        }
    }

    [Fact]
    public void PublicDeploymentAcceptsThePackagedDeploymentFolder()
    {
        var manifest = Path.Combine(Deployment, "deployment.json");
        var sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(manifest)));
        Assert.Equal(["server.json"], PublicDeployment.Verify(manifest, sha256).AccountFiles);
        var target = Path.Combine(Path.GetTempPath(), "dorrotia-deployment-" + Guid.NewGuid().ToString("N"));
        try
        {
            var staged = PublicDeployment.Stage(manifest, sha256, target);
            Assert.StartsWith("https://", staged.Origin);
            Assert.True(File.Exists(Path.Combine(target, "server.json")));
        }
        finally
        {
            if (Directory.Exists(target)) Directory.Delete(target, true);
        }
    }
}
