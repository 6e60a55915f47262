/*
 * Reads catalog artwork files from disk as raw bytes and keeps decoded images in a bounded
 * least-recently-used cache keyed by the combined path. Get checks any cached entry against the
 * file's current length and last write time and reuses it on a match. Otherwise it rereads the
 * bytes, runs the caller's decode delegate and stores the image, evicting the oldest entries until
 * both the count limit and the byte budget fit. I/O, permission and path errors become null
 * instead of exceptions.
 */
using System.IO;

namespace DorroTia.Client.Core;

public sealed record CatalogArtworkReference(string FileName, CatalogArtworkKind Kind, string? Directory = null);
public sealed record CatalogArtworkBytes(byte[] Bytes);

/// <summary>
/// BytesPerPixel defaults to 4 and feeds the cache's memory estimate for the image.
/// </summary>
public sealed record DecodedCatalogArtwork<T>(T Image, int Width, int Height, int BytesPerPixel = 4) where T : class;

public static class CatalogArtworkFile
{
    public const int MaxDecodedWidth = 640;
    public const int MaxDecodedHeight = 640;

    public static CatalogArtworkBytes? Read(string directory, string fileName)
    {
        // Missing, unreadable or malformed paths all collapse to null, so callers treat every read
        // failure as no artwork.
        try { return new CatalogArtworkBytes(File.ReadAllBytes(Path.Combine(directory, fileName))); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return null; }
    }
}

public sealed class CatalogArtworkCache<T> where T : class
{
    public const int MaxEntries = 32;
    public const long MaxCachedBytes = 16L * 1024 * 1024;

    /// <summary>
    /// InputLength and LastWriteUtc record the file as it was read, so a later change to the file
    /// invalidates the entry.
    /// </summary>
    private sealed record Entry(string Key, T Image, long Bytes, long InputLength, DateTime LastWriteUtc);
    private readonly Dictionary<string, LinkedListNode<Entry>> entries = new(StringComparer.Ordinal);
    private readonly LinkedList<Entry> recency = new();

    public int Count => entries.Count;
    public long CachedBytes { get; private set; }

    public T? Get(string directory, string fileName, Func<CatalogArtworkBytes, DecodedCatalogArtwork<T>?> decode)
    {
        // Failures from file metadata or reading become a null miss, while exceptions of other
        // types thrown by the decode delegate still propagate.
        try { return GetCore(directory, fileName, decode); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return null; }
    }

    private T? GetCore(string directory, string fileName, Func<CatalogArtworkBytes, DecodedCatalogArtwork<T>?> decode)
    {
        string path = Path.Combine(directory, fileName);
        string key = path;
        FileInfo file;
        try { file = new FileInfo(path); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException) { return null; }
        if (entries.TryGetValue(key, out LinkedListNode<Entry>? node))
        {
            // A hit needs the file to still exist with the same length and write time; otherwise
            // the stale entry is dropped and its bytes are released before rereading.
            if (file.Exists && file.Length == node.Value.InputLength && file.LastWriteTimeUtc == node.Value.LastWriteUtc)
            {
                recency.Remove(node); recency.AddLast(node); return node.Value.Image;
            }
            recency.Remove(node); entries.Remove(key); CachedBytes -= node.Value.Bytes;
        }

        CatalogArtworkBytes? artwork = CatalogArtworkFile.Read(directory, fileName);
        if (artwork is null) return null;
        DecodedCatalogArtwork<T>? decoded = decode(artwork);
        if (decoded is null) return null;

        // A 300x400 image at 4 bytes per pixel from a 50,000-byte file costs 480,000 + 50,000 =
        // 530,000 bytes.
        long bytes = (long)decoded.Width * decoded.Height * decoded.BytesPerPixel + artwork.Bytes.Length;
        // Anything over the 16 MiB budget is returned uncached, which lets the eviction loop below
        // always finish once the cache is empty.
        if (bytes > MaxCachedBytes) return decoded.Image;
        while (entries.Count >= MaxEntries || CachedBytes + bytes > MaxCachedBytes)
        {
            // Hits and inserts go to the tail, so the head is the least recently used entry.
            LinkedListNode<Entry> eldest = recency.First!;
            recency.RemoveFirst(); entries.Remove(eldest.Value.Key); CachedBytes -= eldest.Value.Bytes;
        }
        entries.Add(key, recency.AddLast(new Entry(key, decoded.Image, bytes, artwork.Bytes.Length, file.LastWriteTimeUtc)));
        CachedBytes += bytes;
        return decoded.Image;
    }

    public void Clear()
    {
        entries.Clear(); recency.Clear(); CachedBytes = 0;
    }
}
