/*
 * Tracks and reports one pass that looks for installed games. DiscoveryBudget is handed to each
 * reader of IInstalledGameDiscoverySource. Every counting call first checks the cancellation
 * token, and each noted failure marks the run partial. DiscoveryReport carries the found hints
 * together with the budget's counters and failures. DiscoveryPath accepts only absolute
 * drive-letter paths whose segments are legal Windows names, and builds child paths under a root.
 */
namespace DorroTia.Client.Product.Discovery;

public sealed record DiscoveryReport(IReadOnlyList<InstalledGameHint> Items, bool Partial, bool Canceled, IReadOnlyList<string> Diagnostics, int Entries, int PathChecks, long BytesRead, TimeSpan Elapsed)
{ public IReadOnlyList<DiscoveryFailure> Failures { get; init; } }

public sealed class DiscoveryBudget
{
 private readonly CancellationToken token;
 private readonly Func<TimeSpan> elapsed;
 /// <summary>
 /// Diagnostics keep at most 24 distinct codes. Failures have no cap and are deduplicated by record
 /// value equality.
 /// </summary>
 private readonly HashSet<string> diagnostics = new(StringComparer.Ordinal);
 private readonly HashSet<DiscoveryFailure> failures = new();
 public int Entries { get; private set; }
 public int PathChecks { get; private set; }
 public long BytesRead { get; private set; }
 public bool Partial { get; private set; }
 public TimeSpan Elapsed => elapsed();
 /// <summary>
 /// Each read builds a fresh copy sorted by ordinal order.
 /// </summary>
 public IReadOnlyList<string> Diagnostics => diagnostics.Order(StringComparer.Ordinal).ToArray();
 public IReadOnlyList<DiscoveryFailure> Failures => Array.AsReadOnly(failures.ToArray());
 public DiscoveryBudget(CancellationToken token, Func<TimeSpan>? elapsed = null)
 { this.token = token; var watch = System.Diagnostics.Stopwatch.StartNew(); this.elapsed = elapsed ?? (() => watch.Elapsed); }
 public void Check() => token.ThrowIfCancellationRequested();
 /// <summary>
 /// A cancelled token throws OperationCanceledException before the counter moves.
 /// </summary>
 public void TakeEntry() { Check(); Entries++; }
 public void PathCheck() { Check(); PathChecks++; }
 public void ReadBytes(int count) { Check(); if (count < 0) throw new ArgumentOutOfRangeException(nameof(count)); BytesRead += count; }
 /// <summary>
 /// Once 24 codes are stored, a new code is left out of Diagnostics, but its failure is still
 /// recorded and Partial is still set.
 /// </summary>
 public void Note(string code, string? channel = null, string? identity = null, string? storeNamespace = null) { Partial = true; failures.Add(new(code,channel,identity,storeNamespace)); if (diagnostics.Count < 24) diagnostics.Add(code); }
}
/// <summary>One noted failure: its code and the source, id and namespace it concerns. Equal values are one failure.</summary>
public sealed record DiscoveryFailure(string Code, string? Source, string? SourceId, string? StoreNamespace);
/// <summary>
/// One installation found by discovery: display name, install root, the source that found it and
/// its id there. Store records add their namespace, package name and launch entry.
/// </summary>
public sealed record InstalledGameHint(string Name, string Root, string Source, string SourceId)
{
 public string? StoreNamespace { get; init; }
 public string? LaunchExecutable { get; init; }
 public string? LaunchArguments { get; init; }
 public string? PackageFullName { get; init; }
 public string DisplayLabel => Name + "（" + Source + "）";
}
public sealed record UninstallRecord(string Name, string Root, string Identity);
public sealed record GogInstallRecord(string ProductId, string Name, string Root);
public interface IInstalledGameDiscoverySource
{
 IEnumerable<UninstallRecord> ReadUninstallRecords(DiscoveryBudget budget);
 IEnumerable<string> ReadSteamRoots(DiscoveryBudget budget);
 string EpicManifestDirectory { get; }
 /// <summary>
 /// These default to empty, so a source only has to supply the first three members.
 /// </summary>
 IEnumerable<string> ReadShortcutTargets(DiscoveryBudget budget) => [];
 IEnumerable<GogInstallRecord> ReadGogRecords(DiscoveryBudget budget) => [];
 IEnumerable<WindowsRegisteredPackage> ReadWindowsRegisteredPackages(DiscoveryBudget budget) => [];
}

public static class DiscoveryPath
{
 public static string Normalize(string path) => Normalize(path, false);
 /// <summary>
 /// For example, "c:/Games/X/" becomes "C:\Games\X". "d:/" becomes "D:\" only when allowDriveRoot
 /// is true. Otherwise it is trimmed to "d:" and fails the length check with LOCAL_PATH_REQUIRED.
 /// </summary>
 public static string Normalize(string path, bool allowDriveRoot)
 { if (string.IsNullOrWhiteSpace(path)) throw new InvalidDataException("PATH_REJECTED"); path=path.Replace('/', '\\'); if (allowDriveRoot && path.Length==3 && char.IsAsciiLetter(path[0]) && path[1]==':' && path[2]=='\\') { var root=char.ToUpperInvariant(path[0]); return root+path[1..]; } path=path.TrimEnd('\\'); if (path.Length<4||!char.IsAsciiLetter(path[0])||path[1]!=':'||path[2]!='\\') throw new InvalidDataException("LOCAL_PATH_REQUIRED"); if (path[3..].Split('\\').Any(p=>!Segment(p))) throw new InvalidDataException("PATH_REJECTED"); var letter=char.ToUpperInvariant(path[0]); return letter+path[1..]; }
 /// <summary>
 /// Device names are tested on the text before the first dot, so "con.txt" is rejected. COM or LPT
 /// followed by 1–9 or ¹²³ is rejected, while "COM0" passes.
 /// </summary>
 public static bool Segment(string value)
 { if (value is ""or"."or".."||value.EndsWith(' ')||value.EndsWith('.')||value.Any(c=>char.IsControl(c)||"\\/:*?<>|\"".Contains(c))) return false; var name=value.Split('.')[0].ToUpperInvariant(); if (name is "CON" or "PRN" or "AUX" or "NUL") return false; if (name.Length==4&&(name.StartsWith("COM")||name.StartsWith("LPT"))) return !"123456789¹²³".Contains(name[3]); return true; }
 public static string Child(string root, string relative) => Child(root,relative,false);
 /// <summary>
 /// The relative part must use '/' separators. The final Normalize call forbids drive roots, so the
 /// result is always at least one segment below a drive.
 /// </summary>
 public static string Child(string root, string relative, bool allowDriveRoot)
 { root=Normalize(root,allowDriveRoot); if (string.IsNullOrEmpty(relative)||relative.StartsWith('/')||relative.Contains('\\')) throw new InvalidDataException("RELATIVE_PATH_REJECTED"); if (relative.Split('/').Any(x=>!Segment(x))) throw new InvalidDataException("RELATIVE_PATH_REJECTED"); return Normalize(root.TrimEnd('\\')+"\\"+relative.Replace('/','\\')); }
 /// <summary>
 /// The trailing backslash keeps "C:\Games2" from counting as inside "C:\Games". Neither argument
 /// is normalized here.
 /// </summary>
 public static bool Within(string root, string path) => path.Equals(root, StringComparison.OrdinalIgnoreCase) || path.StartsWith(root.TrimEnd('\\')+"\\", StringComparison.OrdinalIgnoreCase);
 /// <summary>
 /// Returns the text after the last backslash, which is empty for "C:\".
 /// </summary>
 public static string Name(string path) => path[(path.LastIndexOf('\\')+1)..];
}
public sealed record InstallationRootSuggestion(InstalledGameHint Installation)
{ public string DisplayLabel => Installation.DisplayLabel; internal string RegistrationRoot { get; init; } }
