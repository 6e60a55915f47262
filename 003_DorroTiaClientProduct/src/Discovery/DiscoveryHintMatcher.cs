/*
 * Matches one rule's discovery hints against installed game roots. For each root, Match tries
 * every hinted relative executable and suggests the root on the first one that exists. If none
 * exists, the caller allows descendant search and every hint is a bare name without '/',
 * MatchingChildRoots walks the subdirectories breadth-first and suggests each child that holds a
 * hinted file, with the original root kept as RegistrationRoot. One DiscoveryBudget is handed to
 * every file-system call and supplies the partial flag, diagnostics and path-check count. The
 * report keeps whatever suggestions were gathered, even when canceled.
 */
namespace DorroTia.Client.Product.Discovery;

public sealed record RuleDiscoveryReport(
    IReadOnlyList<InstallationRootSuggestion> Suggestions,
    bool Partial,
    bool Canceled,
    IReadOnlyList<string> Diagnostics,
    int PathChecks)
{
    /// <summary>
    /// Holds each failing item's Root exactly as given, not the normalized form used for matching.
    /// </summary>
    internal IReadOnlyList<string> UnavailableRoots { get; init; } = Array.Empty<string>();
}

public static class DiscoveryRuleMatcher
{
    public static RuleDiscoveryReport Match(DorroTia.Client.Contracts.ProcessGameCandidate rule, IReadOnlyList<InstalledGameHint> installed, IDiscoveryFileSystem files, CancellationToken token, Func<TimeSpan>? elapsed = null, Func<string, bool>? acceptsRelativePath = null, Func<InstalledGameHint, bool>? searchDescendants = null)
    {
        var budget = new DiscoveryBudget(token, elapsed);
        var suggestions = new List<InstallationRootSuggestion>(); var unavailable = new List<string>(); var canceled = false;
        try
        {
            var hints = rule.DiscoveryHints;
            // Throwing here skips every root, so the report comes back with no suggestions and
            // only the DISCOVERY_HINTS_UNAVAILABLE note.
            if (hints is null || hints.RelativeExecutables is not { Count: > 0 }) throw new System.IO.InvalidDataException("DISCOVERY_HINTS_UNAVAILABLE");
            foreach (var item in installed)
            {
                budget.Check();
                try
                {
                    var root = DiscoveryPath.Normalize(item.Root); var found = false;
                    // A null filter accepts every path, and the filter runs before Exists, so a
                    // rejected path costs no file-system check.
                    foreach (var relative in hints.RelativeExecutables) { var candidate = DiscoveryPath.Child(root, relative); if ((acceptsRelativePath?.Invoke(relative)!=false) && files.Exists(candidate, false, budget)) { found = true; break; } }
                    if (found) suggestions.Add(new InstallationRootSuggestion(item) { RegistrationRoot = root });
                    else if (searchDescendants?.Invoke(item)==true && hints.RelativeExecutables.All(static x => !x.Contains('/')))
                        foreach (var child in MatchingChildRoots(root, hints.RelativeExecutables, files, budget, acceptsRelativePath)) suggestions.Add(new InstallationRootSuggestion(item with { Root = child }) { RegistrationRoot = root });
                }
                catch (Exception exception) when (InstalledGameDiscovery.Recoverable(exception)) { unavailable.Add(item.Root); budget.Note("ROOT_UNAVAILABLE"); }
            }
            // This last check still marks a cancellation that arrives after the final root.
            budget.Check();
        }
        catch (OperationCanceledException) { canceled = true; budget.Note("CANCELED"); }
        catch (System.IO.InvalidDataException) { budget.Note("DISCOVERY_HINTS_UNAVAILABLE"); }
        return new RuleDiscoveryReport(suggestions, budget.Partial, canceled, budget.Diagnostics, budget.PathChecks) { UnavailableRoots = unavailable };
    }

    /// <summary>
    /// Lazy iterator: suggestions yielded before a later exception stay in Match's list. Every
    /// directory is queued whether or not it matched, so nested matching roots are reported too.
    /// </summary>
    private static IEnumerable<string> MatchingChildRoots(string root, IReadOnlyList<string> names, IDiscoveryFileSystem files, DiscoveryBudget budget, Func<string, bool>? acceptsRelativePath)
    {
        var pending = new Queue<string>();
        pending.Enqueue(root);
        while (pending.TryDequeue(out var current))
        {
            foreach (var name in files.EnumerateNames(current, budget))
            {
                budget.Check();
                if (!DiscoveryPath.Segment(name)) continue;
                var child = DiscoveryPath.Child(current, name); bool directory;
                try { directory = files.Exists(child, true, budget); }
                catch (System.IO.InvalidDataException exception) when (exception.Message == "REPARSE_OR_TYPE_REJECTED") { directory = false; }
                if (!directory) continue;
                var matches = false;
                foreach (var item in names)
                {
                    // Builds the path relative to the root by slicing off the root and one
                    // separator. For example, root C:\G, child C:\G\A\B and item x.exe give
                    // "A/B/x.exe".
                    var relative = child[(root.Length + 1)..].Replace('\\', '/') + "/" + item;
                    if ((acceptsRelativePath?.Invoke(relative) ?? true) && files.Exists(DiscoveryPath.Child(child, item), false, budget)) { matches = true; break; }
                }
                if (matches) yield return child;
                pending.Enqueue(child);
            }
        }
    }
}
