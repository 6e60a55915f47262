/*
 * Stores the recovery journal as JSON at one full path, with a sibling lock file serializing
 * access. Callers hold the handle from Acquire while they Load and Save.
 */
using System.Diagnostics;
using System.Text.Json;

namespace DorroTia.Client.Product.GameAssistant;

/// <summary>Persists recovery records with an exclusive lock and atomic replacement.</summary>
public sealed class AssistantJournalStore : IAssistantJournalStore
{
    private readonly string path;
    private TimeSpan? acquisitionWait;
    /// <summary>
    /// With no wait given, the lock is tried once and contention throws at once.
    /// </summary>
    public AssistantJournalStore(string recoveryPath, TimeSpan? acquisitionWait = null) { this.acquisitionWait = acquisitionWait; path = Path.GetFullPath(recoveryPath); }

    public IDisposable Acquire()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var start = Stopwatch.GetTimestamp();
        var wait = acquisitionWait ?? TimeSpan.Zero;
        while (true)
        {
            // The open stream is the lock; disposing it releases the lock.
            try { return new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            // Windows reports sharing violations as 32 or 33; Linux reports another holder's
            // advisory lock as EAGAIN (11). Only those contention codes retry.
            catch (IOException e) when (((e.HResult & 0xffff) is 32 or 33 || (OperatingSystem.IsLinux() && (e.HResult & 0xffff) == 11)) && Stopwatch.GetElapsedTime(start) < wait)
            { Thread.Sleep(TimeSpan.FromMilliseconds(50)); }
        }
    }
    public AssistantJournal Load()
    {
        // A missing file yields an empty version-1 journal rather than an error.
        if (!File.Exists(path)) return new AssistantJournal(1, [], []);
        using var stream = File.OpenRead(path);
        // A JSON null body is treated as corruption.
        return JsonSerializer.Deserialize<AssistantJournal>(stream) ?? throw new JsonException("恢复记录为空。");
    }
    public void Save(AssistantJournal journal)
    {
        // A unique temp name keeps concurrent writers from colliding on a partially written file.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            { JsonSerializer.Serialize(stream, journal); stream.Flush(flushToDisk: true); }
            // The data is flushed to disk before this replacement, so readers see either the old
            // journal or the complete new one. The finally block removes the temp file only if the
            // move did not happen.
            File.Move(temp, path, overwrite: true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
