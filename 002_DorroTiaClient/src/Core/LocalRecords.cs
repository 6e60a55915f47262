using System.Text.Json;
using DorroTia.Client.Contracts;

namespace DorroTia.Client.Core;

/// <summary>The user's own client records: library, preferences and performance choices.</summary>
public sealed record LocalRecords
{
    public IReadOnlyList<LibraryEntry> Library { get; init; } = [];
    public UiPreferences Preferences { get; init; } = new();
    public IReadOnlyList<OptimizationSelection>? OptimizationSelections { get; init; } = [];
    public IReadOnlyList<Guid> AcknowledgedGameReports { get; init; } = [];
}

/// <summary>Settings the user chooses in the client.</summary>
public sealed record UiPreferences
{
    public bool ReduceMotion { get; init; }
    public bool PreventIdleSleep { get; init; }
    public bool MinimizeToTrayOnClose { get; init; } = true;
    public bool ConfirmCloseWhileActive { get; init; } = true;
    public bool KeepPerformanceRecordsForever { get; init; }
    public string RoutePreference { get; init; } = RoutePreferences.LastUsed;
    public string? LastRouteId { get; init; }
    public bool GameOptimizationEnabled { get; init; }
    public bool GameCpuPriority { get; init; } = true;
    public bool GameExecutionQos { get; init; } = true;
    public GameCpuAffinityPolicy GameCpuAffinity { get; init; }
    public bool GamePowerOptimizationEnabled { get; init; }
    public bool GameWindowsPerformance { get; init; } = true;
    public bool GameOemPerformance { get; init; }
    public bool GameRecordingEnabled { get; init; }
    public bool GameReportAutoPopup { get; init; } = true;
    public int ApplicationWarningThreshold { get; init; } = 10;
    public int BackgroundWarningThreshold { get; init; } = 275;
    public string? MonitoringGpuId { get; init; }

    /// <summary>Per game id; a game missing here optimizes with acceleration.</summary>
    public IReadOnlyDictionary<string, bool> OptimizeWithAcceleration { get; init; } = new Dictionary<string, bool>(StringComparer.Ordinal);
}

/// <summary>A game chosen for performance optimization, with the label shown for it.</summary>
public sealed record OptimizationSelection(string Label, GameSessionQuery Query);

/// <summary>
/// Keeps the records as one JSON file. A file over the size limit is refused on both read and
/// write with InvalidDataException, and a write goes through a temporary file.
/// </summary>
public sealed class FileLocalRecordStore(string directory) : ILocalRecordStore
{
    internal const int MaxBytes = 4 * 1024 * 1024;
    private string FilePath => Path.Combine(directory, "client-records.json");

    public LocalRecords Load()
    {
        if (!File.Exists(FilePath)) return new();
        if (new FileInfo(FilePath).Length > MaxBytes) throw new InvalidDataException("LOCAL_RECORDS_TOO_LARGE");
        return JsonSerializer.Deserialize<LocalRecords>(File.ReadAllBytes(FilePath)) ?? new();
    }

    public void Save(LocalRecords records) => WriteAtomically(FilePath, JsonSerializer.SerializeToUtf8Bytes(records), MaxBytes);

    internal static void WriteAtomically(string path, byte[] bytes, int maxBytes)
    {
        if (bytes.Length > maxBytes) throw new InvalidDataException("LOCAL_RECORDS_TOO_LARGE");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + ".tmp";
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(bytes);
            stream.Flush(flushToDisk: true);
        }
        File.Move(temporary, path, overwrite: true);
    }
}

/// <summary>The compatibility-mode list: executable file names, one JSON array.</summary>
public sealed class FileManualApplicationStore(string directory) : IManualApplicationStore
{
    private const int MaxBytes = 256 * 1024;
    private string FilePath => Path.Combine(directory, "manual-applications.json");

    public IReadOnlyList<string> Load()
    {
        if (!File.Exists(FilePath)) return [];
        if (new FileInfo(FilePath).Length > MaxBytes) throw new InvalidDataException("MANUAL_LIST_TOO_LARGE");
        return JsonSerializer.Deserialize<string[]>(File.ReadAllBytes(FilePath)) ?? [];
    }

    public void Save(IReadOnlyList<string> applications) =>
        FileLocalRecordStore.WriteAtomically(FilePath, JsonSerializer.SerializeToUtf8Bytes(applications), MaxBytes);
}
