/*
 * Locates and reads the installed DorroTia layout, verifies and stages public deployment
 * manifests, and supplies small setup helpers. InstalledDorroTia resolves the install root from
 * the Windows uninstall registration or the default program root, then follows current.txt to the
 * active versioned directory. PublicDeployment.Verify hashes each file the manifest lists before
 * using it, and Stage runs that verification before copying anything. SetupPlanner offers a
 * named-mutex single-instance guard, Windows command-line quoting and a UAC-cancel check.
 */
using DorroTia.Client.Contracts;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DorroTia.Setup.Core;

public sealed record InstalledDorroTia(string Root, string ServicePath)
{
    /// <summary>
    /// Returns the parent of the registered InstallLocation, not the location itself, and only when
    /// DisplayName is exactly "DorroTia" and the location is non-blank; otherwise, and off Windows,
    /// it falls back to DorroTiaProductPaths.ProgramRoot.
    /// </summary>
    public static string LocateInstallRoot()
    {
        // A versioned install can keep another copied executable outside the
        // directory that DorroTia is currently installed from.
        if (OperatingSystem.IsWindows())
        {
            using var registeredUninstall = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall\DorroTia");
            if (registeredUninstall?.GetValue("DisplayName") as string == "DorroTia" &&
                registeredUninstall.GetValue("InstallLocation") is string installLocation &&
                !string.IsNullOrWhiteSpace(installLocation))
            {
                return Path.GetDirectoryName(Path.GetFullPath(installLocation))
                    ?? throw new InvalidDataException("The registered DorroTia installation location is invalid.");
            }
        }
        return DorroTiaProductPaths.ProgramRoot;
    }

    public static InstalledDorroTia? Read(string? installRoot = null)
    {
        // Trimming the trailing separator lets the comparison below match, since
        // Path.GetDirectoryName returns the parent without one.
        installRoot = Path.GetFullPath(installRoot ?? DorroTiaProductPaths.ProgramRoot).TrimEnd(Path.DirectorySeparatorChar);
        var recordPath = Path.Combine(installRoot, "current.txt");
        // No record means nothing is installed, so the caller gets null rather than an exception.
        if (!File.Exists(recordPath)) return null;
        var root = Path.GetFullPath(File.ReadAllText(recordPath).Trim());
        // The recorded directory must be a direct child of the install root, compared
        // case-insensitively: for root C:\P\DorroTia, a record of C:\P\DorroTia\v2 passes, while
        // C:\Other\v2 or C:\P\DorroTia\a\b throws.
        if (!string.Equals(Path.GetDirectoryName(root), installRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The current installation record points outside DorroTia. Preserve it for manual review.");
        return new(root, Path.Combine(root, "service", "DorroTia.Client.Service.exe"));
    }
}

public sealed record PublicDeploymentInspection(
    string Origin,
    string ManifestSha256,
    string[] AccountFiles);

/// <summary>
/// Inspects and stages normal public-CA deployment files. The private CA path
/// is intentionally not handled here.
/// </summary>
public static class PublicDeployment
{
    public static PublicDeploymentInspection Verify(string manifestPath, string expectedSha256)
    {
        var full = Path.GetFullPath(manifestPath);
        var root = Path.GetDirectoryName(full);
        // The manifest is read from the given path itself, and every other name from the
        // manifest's directory.
        return Verify(
            name => File.ReadAllBytes(name == "deployment.json" ? manifestPath : Path.Combine(root!, name)),
            expectedSha256);
    }

    internal static PublicDeploymentInspection Verify(
        Func<string, byte[]> readFile,
        string expectedSha256)
    {
        var manifest = readFile("deployment.json");
        using var manifestDocument = JsonDocument.Parse(manifest);
        // The manifest lists each account file with its SHA-256, so the manifest's own hash
        // binds the server configuration and the certificate too.
        manifestDocument.RootElement.TryGetProperty("files", out var listed);
        byte[] ReadListed(string name)
        {
            var bytes = readFile(name);
            // A name missing from "files", or listed with a non-string value, leaves expected
            // null, which never equals a hex digest, so unlisted files are rejected.
            var expected = listed.ValueKind == JsonValueKind.Object && listed.TryGetProperty(name, out var sha256)
                && sha256.ValueKind == JsonValueKind.String ? sha256.GetString() : null;
            if (!string.Equals(expected, Convert.ToHexString(SHA256.HashData(bytes)), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"The public deployment file {name} does not match its manifest.");
            return bytes;
        }
        var server = PublicServerConfiguration.Parse(ReadListed("server.json"));
        var files = new List<string> { "server.json" };
        if (server.CertificateFile is { } certificateFile)
        {
            // The parsed certificate is disposed at once; parsing here only validates the bytes.
            using var _ = PublicServerConfiguration.ParsePublicCa(ReadListed(certificateFile));
            files.Add(certificateFile);
        }

        var actual = Convert.ToHexString(SHA256.HashData(manifest)).ToLowerInvariant();
        // A null or empty expected hash skips this pin, leaving only the per-file checks; the
        // returned hash is always lowercase hex.
        if (!string.IsNullOrEmpty(expectedSha256) &&
            !string.Equals(actual, expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The public deployment manifest does not match the expected SHA-256.");
        return new(server.Origin, actual, [.. files]);
    }

    public static PublicDeploymentInspection Stage(
        string manifestPath,
        string expectedSha256,
        string destination)
    {
        var inspection = Verify(manifestPath, expectedSha256);
        var destinationFull = Path.GetFullPath(destination);
        SetupPackage.RejectReparseAncestors(destinationFull);
        // An existing destination is never overwritten or merged into.
        if (Directory.Exists(destinationFull) || File.Exists(destinationFull))
            throw new IOException("Public deployment destination already exists; preserve it.");
        Directory.CreateDirectory(destinationFull);
        var source = Path.GetDirectoryName(Path.GetFullPath(manifestPath))!;
        foreach (var relative in inspection.AccountFiles)
        {
            var target = Path.GetFullPath(Path.Combine(destinationFull, relative));
            // Appending the separator keeps a sibling such as D:\stage2 from passing as inside
            // D:\stage; a listed name like ..\x resolves outside and throws.
            if (!target.StartsWith(Path.TrimEndingDirectorySeparator(destinationFull) +
                                   Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Public deployment copy leaves its destination.");
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(Path.Combine(source, relative), target);
        }
        // The manifest is copied under the fixed name deployment.json, the same name Verify reads,
        // so the staged directory can be verified again.
        File.Copy(manifestPath, Path.Combine(destinationFull, "deployment.json"));
        return inspection;
    }
}
public sealed record SetupPayloadDescriptor(
    string PayloadZipSha256,
    long PayloadZipLength,
    string PackageVersion,
    string SourceCommit,
    bool ServerConfigured,
    string? DeploymentManifestSha256 = null);

public sealed record PackageInspection(
    string Version,
    string Source,
    int ManifestFileCount,
    bool ServerConfigured);

public sealed record ThirdPartyExtractionResult(
    string Destination,
    int FileCount,
    bool AlreadyPresent);

public static class SetupPlanner
{
    public static Mutex? OpenInstance(bool worker = false, string name = "Global\\DorroTia.Setup")
    {
        // Workers attach to the mutex a parent already created; Mutex.OpenExisting throws if none
        // exists.
        if (worker) return Mutex.OpenExisting(name);
        // The mutex is created unowned, so only its existence marks a running setup; null tells
        // the caller another instance already holds the name.
        var mutex = new Mutex(false, name, out var created);
        if (created) return mutex;
        mutex.Dispose();
        return null;
    }

    /// <summary>
    /// Follows Windows command-line parsing, where backslashes matter only before a quote: a run
    /// before a quote is doubled plus one escape, a run at the end is doubled before the closing
    /// quote, and others stay literal. For example, say "hi"\ becomes "say \"hi\"\\".
    /// </summary>
    public static string QuoteWindowsArgument(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (value.Length == 0) return "\"\"";
        // Values without whitespace or quotes pass through unchanged, backslashes included.
        if (!value.Any(char.IsWhiteSpace) && !value.Contains('"')) return value;
        var quoted = new StringBuilder(value.Length + 2).Append('"');
        var slashes = 0;
        foreach (var character in value)
        {
            if (character == '\\') { slashes++; continue; }
            if (character == '"') quoted.Append('\\', slashes * 2 + 1).Append('"');
            else quoted.Append('\\', slashes).Append(character);
            slashes = 0;
        }
        return quoted.Append('\\', slashes * 2).Append('"').ToString();
    }

    public static bool IsUacCancelled(int nativeErrorCode) =>
        nativeErrorCode == 1223; // ERROR_CANCELLED from ShellExecute/Run as.
}
