using System.Text.Json;

namespace DorroTia.Client.Service.GamePerformance;

/// <summary>
/// Reads the durably written prefix of a JSONL file: the whole lines within the bytes counted when
/// it was opened (or within maxBytes). A torn last line, a line that does not parse, or a file
/// shorter than maxBytes sets Truncated. The file stays open until Dispose, and Records may be
/// enumerated again; each pass reads the same prefix from the start.
/// </summary>
internal class JsonlReadPrefix<T> : IDisposable
{
    private readonly IEnumerable<T>? records;
    private readonly FileStream? file;
    private readonly long offset, end;

    internal bool Truncated { get; private set; }

    internal IEnumerable<T> Records => records ?? ReadFile();

    internal JsonlReadPrefix(IEnumerable<T> records, bool truncated)
    {
        this.records = records;
        Truncated = truncated;
    }

    internal JsonlReadPrefix(string file, long? maxBytes, long offset)
    {
        // ReadWrite and Delete sharing let the writer keep appending and retention delete the file
        // while this prefix is read.
        this.file = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        try
        {
            var length = this.file.Length;
            var limit = Math.Min(maxBytes ?? length, length);
            Truncated = maxBytes > length;
            this.offset = Math.Clamp(offset, 0, limit);
            end = LastLineEnd(this.file, this.offset, limit);
            Truncated |= end < limit;
        }
        catch
        {
            this.file.Dispose();
            throw;
        }
    }

    internal static JsonlReadPrefix<T> OpenFile(string path, long? bytes = null, long offset = 0) => new(path, bytes, offset);

    /// <summary>
    /// The position just after the last newline at or before limit, or start when there is none.
    /// </summary>
    private static long LastLineEnd(FileStream stream, long start, long limit)
    {
        var buffer = new byte[4096];
        for (var position = limit; position > start;)
        {
            var size = (int)Math.Min(buffer.Length, position - start);
            position -= size;
            stream.Position = position;
            stream.ReadExactly(buffer, 0, size);
            var last = Array.LastIndexOf(buffer, (byte)'\n', size - 1);
            if (last >= 0) return position + last + 1;
        }
        return start;
    }

    private IEnumerable<T> ReadFile()
    {
        var buffer = new byte[8192];
        var line = new List<byte>();
        for (var position = offset; position < end;)
        {
            // Positioned before every read, so a caller that stops a pass early cannot shift the next.
            file!.Position = position;
            var read = file.Read(buffer, 0, (int)Math.Min(buffer.Length, end - position));
            if (read == 0)
            {
                Truncated = true;
                yield break;
            }
            position += read;
            var start = 0;
            for (var i = 0; i < read; i++)
            {
                if (buffer[i] != (byte)'\n') continue;
                line.AddRange(new ArraySegment<byte>(buffer, start, i - start));
                start = i + 1;
                if (Parse(line) is { } record) yield return record;
                line.Clear();
            }
            line.AddRange(new ArraySegment<byte>(buffer, start, read - start));
        }
    }

    private T? Parse(List<byte> line)
    {
        var bytes = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(line);
        if (bytes.Length > 0 && bytes[^1] == (byte)'\r') bytes = bytes[..^1];
        if (bytes.IsEmpty) return default;
        try { return JsonSerializer.Deserialize<T>(bytes); }
        catch (JsonException)
        {
            // A torn line left by a crash, which a later append closed with a newline.
            Truncated = true;
            return default;
        }
    }

    public virtual void Dispose() => file?.Dispose();
}
