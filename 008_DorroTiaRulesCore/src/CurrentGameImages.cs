/*
 * Keeps a local mirror of game images in one directory, storing each game as an image file plus a
 * JSON metadata file named after the game id. Find reads that metadata and returns null when it is
 * absent or unreadable. NeedsUpdate compares the record with the server's asset id and timestamp.
 * Replace writes the image and then the metadata, and removes the file of the other image format.
 * RetainCurrent deletes mirror files for games outside the kept set. Every path is built by
 * FilePath, which rejects names that resolve outside the directory.
 */
namespace DorroTia.Rules.Core;

using System.Text.Json;
using System.Text.Json.Serialization;

public sealed record LocalGameImage(
    string Directory, string FileName, string AssetId, string UpdatedAt);

public sealed class CurrentGameImages
{
    readonly string directory;
    readonly Action<string, byte[]> write;

    public CurrentGameImages(string directory) : this(directory, GameRuleStore.Write)
    {}

    internal CurrentGameImages(string directory, Action<string, byte[]> write)
    {
        // Normalised once here, so FilePath can compare it directly against the parent of each
        // resolved path.
        this.directory = Path.GetFullPath(directory);
        this.write = write;
    }

    string MetadataPath(string gameId) => FilePath(gameId + ".json");

    /// <summary>
    /// A name is accepted only if its resolved parent is exactly the mirror directory, compared
    /// ordinally. For example, "../x.json" or "sub/x.json" throws InvalidDataException instead of
    /// reaching another folder.
    /// </summary>
    string FilePath(string fileName)
    {
        var path = Path.GetFullPath(Path.Combine(directory, fileName));
        if (!String.Equals(Path.GetDirectoryName(path),
                Path.TrimEndingDirectorySeparator(directory), StringComparison.Ordinal))
            throw new InvalidDataException("IMAGE_FILE_NAME_INVALID");
        return path;
    }

    Metadata ReadMetadata(string gameId) =>
        JsonSerializer.Deserialize<Metadata>(File.ReadAllBytes(MetadataPath(gameId))) ??
            throw new JsonException("IMAGE_METADATA_NULL");

    /// <summary>
    /// FindReference and Find both delegate to FindCore and return the same result.
    /// </summary>
    public LocalGameImage? FindReference(string gameId) => FindCore(gameId);

    public LocalGameImage? Find(string gameId) => FindCore(gameId);

    /// <summary>
    /// The returned Directory is always the mirror directory, not a value read from the metadata. A
    /// missing metadata file, a rejected path or bad JSON all end in null.
    /// </summary>
    LocalGameImage? FindCore(string gameId)
    {
        try
        {
            if (File.Exists(MetadataPath(gameId)))
            {
                var metadata = ReadMetadata(gameId);
                return new LocalGameImage(
                    directory, metadata.FileName, metadata.AssetId, metadata.UpdatedAt);
            }
        }
        catch (Exception exception) when (exception is IOException or
            InvalidDataException or UnauthorizedAccessException or JsonException)
        {
            // An absent or corrupt mirror makes this client fetch the bytes once more.
        }
        return null;
    }

    /// <summary>
    /// True when there is no readable local record, when the asset id differs, or when
    /// RulesTimestamp.Equal reports the timestamps as different.
    /// </summary>
    public bool NeedsUpdate(ProcessGameInfo game)
    {
        var local = Find(game.GameId);
        return local is null || local.AssetId != game.ImageAssetId ||
            !RulesTimestamp.Equal(local.UpdatedAt, game.ImageUpdatedAt);
    }

    public void RetainCurrent(IEnumerable<ProcessGameInfo> currentGames,
        IEnumerable<string> retainedGameIds)
    {
        // Ids are matched case-insensitively, so "Abc.png" survives when "abc" is current or
        // retained.
        var retained = currentGames.Select(game => game.GameId).Concat(retainedGameIds)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        string[] files;
        // With no mirror directory there is nothing to prune.
        try { files = Directory.GetFiles(directory); }
        catch (DirectoryNotFoundException) { return; }
        foreach (var file in files)
        {
            var extension = Path.GetExtension(file);
            // Only files with these three extensions are considered, and any other file in the
            // directory is left in place.
            if ((extension is ".json" or ".png" or ".jpg") &&
                !retained.Contains(Path.GetFileNameWithoutExtension(file)))
                File.Delete(file);
        }
    }

    public void Replace(string gameId, string assetId, byte[] bytes, string updatedAt)
    {
        // A leading byte of 0x89 selects .png. Any other first byte, or an empty array, is stored
        // as .jpg.
        var png = bytes.Length != 0 && bytes[0] == 0x89;
        var image = gameId + (png ? ".png" : ".jpg");
        var imagePath = FilePath(image);
        var metadataPath = MetadataPath(gameId);
        // All three paths are validated before anything is written, so an invalid game id throws
        // without touching the disk.
        var otherPath = FilePath(gameId + (png ? ".jpg" : ".png"));
        Directory.CreateDirectory(directory);
        // The metadata is written after the image it names, and the other-format file is deleted
        // last.
        write(imagePath, bytes);
        write(metadataPath, JsonSerializer.SerializeToUtf8Bytes(
            new Metadata(image, assetId, updatedAt)));
        File.Delete(otherPath);
    }

    /// <summary>
    /// Unknown JSON members are skipped when the metadata is read back.
    /// </summary>
    [JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Skip)]
    sealed record Metadata(string FileName, string AssetId, string UpdatedAt);
}
