/*
 * Reads a setup package ZIP from a seekable stream. It checks the embedded manifest.json, can
 * verify embedded public deployment files against the descriptor's SHA-256 value, and extracts
 * either the whole archive or only its ThirdParty/ subtree. Each public entry point rewinds the
 * stream to position 0 and opens its own read-only archive with the stream left open, so the
 * caller keeps the stream and can inspect and then extract from it. Full extraction writes into a
 * new directory and deletes it on failure. Third-party extraction writes into a dot-prefixed
 * sibling staging directory, moves it into place only after every file is written, and refuses
 * volume roots, Program Files and reparse points in the path.
 */
using System.IO.Compression;
using DorroTia.Client.Contracts;

namespace DorroTia.Setup.Core;

public static class SetupPackage
{
    /// <summary>
    /// Same check as extraction, plus verification of the embedded public deployment files when the
    /// manifest says the server is configured.
    /// </summary>
    public static PackageInspection Validate(Stream payload, SetupPayloadDescriptor descriptor) => Inspect(payload, descriptor, readPublicConfiguration: true);

    private static PackageInspection Inspect(Stream payload, SetupPayloadDescriptor descriptor, bool readPublicConfiguration)
    {
        // Rewinding is needed because the same stream is read again by later archive opens;
        // leaveOpen keeps disposal of the archive from closing the caller's stream.
        payload.Position = 0;
        using var archive = new ZipArchive(payload, ZipArchiveMode.Read, leaveOpen: true);
        PackageManifest manifest;
        using (var stream = (archive.GetEntry("manifest.json") ?? throw new FileNotFoundException("Package manifest is missing.")).Open())
        using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8, true, -1, leaveOpen: true)) manifest = System.Text.Json.JsonSerializer.Deserialize<PackageManifest>(reader.ReadToEnd(), JsonOptions) ?? throw new System.Text.Json.JsonException("Package manifest is null.");
        // The loader reads setup/deployment/<name> fully into memory on demand. A missing
        // descriptor hash is passed on as an empty string rather than skipping verification.
        if (manifest.ServerConfigured && readPublicConfiguration) PublicDeployment.Verify(name => { using var s = (archive.GetEntry("setup/deployment/" + name) ?? throw new FileNotFoundException("Missing embedded public deployment file: " + name)).Open(); using var m = new MemoryStream(); s.CopyTo(m); return m.ToArray(); }, descriptor.DeploymentManifestSha256 ?? "");
        // Counts file entries only, skipping names ending in "/". The minus one removes
        // manifest.json, which must exist to get here, so a package with the manifest and two
        // files reports 2.
        return new PackageInspection(manifest.Version, manifest.Source, archive.Entries.Count(entry => !entry.FullName.EndsWith("/", StringComparison.Ordinal)) - 1, manifest.ServerConfigured);
    }

    /// <summary>
    /// Case-insensitive binding lets "version" or "Version" fill the same property.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    private sealed class PackageManifest { public string Version { get; set; } = null!; public string Source { get; set; } = null!; public bool ServerConfigured { get; set; } }

    public static PackageInspection ValidateAndExtract(Stream payload, SetupPayloadDescriptor descriptor, string destination, Action<int>? progress = null)
    {
        // Public deployment files are not verified on this path; only the manifest is read and
        // checked.
        var inspection = Inspect(payload, descriptor, readPublicConfiguration: false);
        var root = Path.GetFullPath(destination);
        // Refusing an existing destination ensures the cleanup in the catch block only deletes a
        // directory this call created.
        if (Directory.Exists(root) || File.Exists(root)) throw new IOException("Setup extraction destination already exists.");
        Directory.CreateDirectory(root);
        try
        {
            payload.Position = 0;
            using var archive = new ZipArchive(payload, ZipArchiveMode.Read, leaveOpen: true);
            // The total is the sum of uncompressed entry lengths, which the progress percentage is
            // measured against.
            long total = archive.Entries.Sum(entry => entry.Length), done = 0; int lastPercent = -1; var buffer = new byte[81920];
            progress?.Invoke(0);
            foreach (var entry in archive.Entries)
            {
                var relative = entry.FullName.EndsWith("/", StringComparison.Ordinal) ? entry.FullName[..^1] : entry.FullName;
                var path = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
                // Appending the separator rejects both escapes such as "../x" and an entry
                // resolving to the root itself, as well as siblings like "<root>2" that share the
                // prefix.
                if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("ZIP entry escapes extraction root.");
                if (entry.FullName.EndsWith("/", StringComparison.Ordinal)) { Directory.CreateDirectory(path); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                using var input = entry.Open();
                // CreateNew throws if the file already exists, so two entries with the same name
                // fail the extraction instead of one overwriting the other.
                using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                int read;
                // The percentage uses long arithmetic, and the callback fires only when it
                // changes. For example, 50 of 200 bytes done gives 25. A zero total is treated as
                // 100.
                while ((read = input.Read(buffer)) > 0) { output.Write(buffer, 0, read); done += read; int percent = total == 0 ? 100 : (int)(done * 100 / total); if (percent != lastPercent) { lastPercent = percent; progress?.Invoke(percent); } }
            }
            return inspection;
        }
        catch { if (Directory.Exists(root)) Directory.Delete(root, recursive: true); throw; }
    }

    public static ThirdPartyExtractionResult ExtractThirdParty(Stream payload, SetupPayloadDescriptor descriptor, string destination)
    {
        var requested = Canonical(destination);
        var volumeRoot = Path.GetPathRoot(requested)!;
        // Canonical leaves a root such as "C:\" untrimmed, so equal lengths mean the destination
        // is the volume root itself.
        if (requested.Length == volumeRoot.Length) throw new InvalidDataException("ThirdParty destination must be below a volume root.");
        foreach (var protectedRoot in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
            if (!string.IsNullOrWhiteSpace(protectedRoot) && IsSameOrBelow(requested, protectedRoot)) throw new InvalidDataException("ThirdParty materials must be extracted outside Program Files.");

        var parent = Directory.GetParent(requested)?.FullName ?? throw new InvalidDataException("ThirdParty destination must have a parent directory.");
        if (!Directory.Exists(parent)) throw new DirectoryNotFoundException("Choose an existing parent directory for third-party materials.");
        // Checks the existing parent and each of its ancestors, so the staging directory and the
        // final move cannot pass through a link or junction.
        RejectReparseAncestors(parent);
        if (File.Exists(requested)) throw new IOException("ThirdParty destination already exists as a file.");
        if (Directory.Exists(requested)) throw new IOException("ThirdParty destination already exists; no materials were copied.");

        // Staging as a sibling keeps the later Directory.Move a rename within one parent
        // directory.
        var stage = Path.Combine(parent, ".DorroTia-ThirdParty-" + Guid.NewGuid().ToString("N"));
        if (Directory.Exists(stage) || File.Exists(stage)) throw new IOException("ThirdParty extraction staging path already exists.");
        Directory.CreateDirectory(stage);
        try
        {
            int count = 0;
            payload.Position = 0;
            using (var archive = new ZipArchive(payload, ZipArchiveMode.Read, leaveOpen: true))
            {
                foreach (var entry in archive.Entries)
                {
                    // Only file entries under ThirdParty/ are copied. Empty directories are not
                    // recreated, because directories only come from the file paths.
                    if (entry.FullName.EndsWith("/", StringComparison.Ordinal) || !entry.FullName.StartsWith("ThirdParty/", StringComparison.OrdinalIgnoreCase)) continue;
                    var relative = entry.FullName["ThirdParty/".Length..].Replace('\\', '/');
                    var destinationPath = Path.GetFullPath(Path.Combine(stage, relative.Replace('/', Path.DirectorySeparatorChar)));
                    EnsureBelow(stage, destinationPath);
                    Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
                    using var input = entry.Open();
                    using var output = new FileStream(destinationPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    input.CopyTo(output);
                    // Flushing to disk before the move means the directory that appears at the
                    // destination already holds written data.
                    output.Flush(true);
                    count++;
                }
            }
            // The move fails if the destination appeared after the earlier checks. In that case,
            // or on any other failure, the stage still exists and the finally block removes it.
            Directory.Move(stage, requested);
            return new ThirdPartyExtractionResult(requested, count, false);
        }
        finally { if (Directory.Exists(stage)) DeleteExtractionStage(stage, parent); }
    }

    private static string Canonical(string path)
    {
        var full = Path.GetFullPath(path);
        var root = Path.GetPathRoot(full)!;
        // Trailing separators are trimmed, so "C:\Data\" becomes "C:\Data", but a bare root is
        // kept because "C:" would no longer name the root.
        return full.Length <= root.Length ? full : full.TrimEnd(Path.DirectorySeparatorChar);
    }

    private static void EnsureBelow(string root, string path)
    {
        if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("ThirdParty path escapes its destination.");
    }

    private static bool IsSameOrBelow(string path, string root)
    {
        // Appending the separator keeps "C:\Program FilesX" from matching a root of "C:\Program
        // Files".
        var c = Canonical(path); var r = Canonical(root); return c.Equals(r, StringComparison.OrdinalIgnoreCase) || c.StartsWith(r + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private static void DeleteExtractionStage(string stage, string parent)
    {
        var canonicalStage = Canonical(stage);
        // Deletion proceeds only if the path is a direct child of the parent and carries the
        // staging prefix.
        if (!string.Equals(Path.GetDirectoryName(canonicalStage), Canonical(parent), StringComparison.OrdinalIgnoreCase) || !Path.GetFileName(canonicalStage).StartsWith(".DorroTia-ThirdParty-", StringComparison.Ordinal)) throw new InvalidDataException("Refusing to remove an unexpected ThirdParty extraction stage.");
        RejectReparseAncestors(canonicalStage);
        // Any reparse point inside the stage stops the recursive delete, so it cannot reach
        // content outside the stage.
        foreach (var entry in Directory.EnumerateFileSystemEntries(canonicalStage, "*", SearchOption.AllDirectories))
            if ((File.GetAttributes(entry) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Reparse point in ThirdParty extraction stage.");
        Directory.Delete(canonicalStage, recursive: true);
    }

    internal static void RejectReparseAncestors(string path)
    {
        string? current = Canonical(path);
        while (current is not null)
        {
            // Path components that do not exist are skipped. The walk ends when GetParent returns
            // null above the volume root.
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Reparse point in ThirdParty destination path.");
            current = Directory.GetParent(current)?.FullName;
        }
    }
}
