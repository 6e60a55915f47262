/*
 * Maps each owner (user SID plus Windows session id) to a JSON recovery file named
 * "<sid>-session-<id>.json" in one directory, and Pending scans that directory to rebuild owners
 * from the file names that For produces.
 */
namespace DorroTia.Client.Service.GameOptimization;

internal sealed class OptimizationRecoveryDirectory(string directory) : IOptimizationRecoveryDirectory
{
    public IResourceRecoveryStore For(OptimizationOwner owner) => new ResourceRecoveryStore(Path.Combine(directory, owner.UserSid + "-session-" + owner.WindowsSessionId.ToString() + ".json"));

    public IEnumerable<(OptimizationOwner Owner, IResourceRecoveryStore Store)> Pending()
    {
        string[] files;
        // A missing directory yields an empty sequence; the scan runs lazily, when enumeration
        // starts.
        try { files = Directory.GetFiles(directory, "*.json"); }
        catch (DirectoryNotFoundException) { files = []; }
        foreach (var file in files)
        {
            var stem = Path.GetFileNameWithoutExtension(file);
            var marker = stem.LastIndexOf("-session-", StringComparison.Ordinal);
            // The offset 9 is the length of "-session-"; for example, "S-1-5-21-7-session-3" gives
            // session 3 and SID "S-1-5-21-7". Names that don't parse are skipped silently.
            if (marker < 0 || !int.TryParse(stem[(marker + 9)..], out var sessionId) || sessionId < 0) continue;
            var sid = stem[..marker];
            if (!sid.StartsWith("S-1-", StringComparison.Ordinal) || !sid.All(c => char.IsAsciiDigit(c) || c is '-' or 'S')) continue;
            yield return (new OptimizationOwner(sid, sessionId), new ResourceRecoveryStore(file));
        }
    }
}
