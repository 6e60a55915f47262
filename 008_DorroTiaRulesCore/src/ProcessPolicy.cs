/*
 * Holds a compiled process-matching policy read from JSON: terms, each made of a condition on the
 * process itself plus ancestor conditions, and exclusions that have a selector id and a scope. A
 * condition matches on the executable name, ignoring case, optionally narrowed by an image path
 * suffix. It also matches any path under one of its installation roots. WithApplicationRoots
 * derives a new policy that attaches those roots, and NeedsAncestors tells callers whether
 * ancestor information is needed.
 */
using System.Text.Json;

namespace DorroTia.Rules.Core;

public sealed record ProcessImageCondition(
    string ExecutableName,
    string? ImagePathSuffix)
{
    public IReadOnlyList<string> InstallationRoots { get; init; } = Array.Empty<string>();

    /// <summary>
    /// A condition that has roots can match by path whatever the name, so any name is a candidate
    /// for it. Otherwise only the exact name, ignoring case, qualifies.
    /// </summary>
    public bool IsCandidateName(string name) =>
        InstallationRoots.Count != 0 ||
        string.Equals(ExecutableName, name, StringComparison.OrdinalIgnoreCase);

    public bool Matches(string name, string? path)
    {
        // The suffix has to follow a '/' after backslashes are normalized, so suffix "bin/app.exe"
        // matches "C:\x\bin\app.exe" but not "C:\x\mybin\app.exe".
        var executable = string.Equals(ExecutableName, name, StringComparison.OrdinalIgnoreCase) &&
            (ImagePathSuffix is null || (path is not null &&
                path.Replace('\\', '/').EndsWith("/" + ImagePathSuffix,
                    StringComparison.OrdinalIgnoreCase)));
        return executable || (path is not null && InstallationRoots.Count != 0 &&
            MatchesInstallation(path));
    }

    private bool MatchesInstallation(string path)
    {
        var normalized = path.Replace('\\', '/');
        foreach (var root in InstallationRoots)
        {
            // The path must continue past the root with a '/', so root "C:/Apps/Tool" matches
            // "C:/Apps/Tool/a.exe" but neither "C:/Apps/ToolX/a.exe" nor the root itself. Roots
            // are compared as stored, in the form WithApplicationRoots normalizes them to.
            if (normalized.Length > root.Length && normalized[root.Length] == '/' &&
                normalized.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }
}

public sealed record CompiledProcessTerm(
    ProcessImageCondition All,
    IReadOnlyList<ProcessImageCondition> Ancestors);

public sealed record CompiledProcessExclusion(
    string SelectorId,
    ProcessImageCondition All,
    string Scope);

public sealed class CompiledProcessPolicy
{
    public IReadOnlyList<CompiledProcessTerm> Terms { get; }
    public IReadOnlyList<CompiledProcessExclusion> Exclusions { get; }
    public bool NeedsAncestors { get; }

    private CompiledProcessPolicy(
        CompiledProcessTerm[] terms,
        CompiledProcessExclusion[] exclusions)
    {
        Terms = Array.AsReadOnly(terms);
        Exclusions = Array.AsReadOnly(exclusions);
        // The "SUBTREE" comparison is exact and case-sensitive.
        NeedsAncestors = terms.Any(t => t.Ancestors.Count != 0) ||
            exclusions.Any(e => e.Scope == "SUBTREE");
    }

    public CompiledProcessPolicy WithApplicationRoots(IEnumerable<string> installations)
    {
        // Backslashes become '/', trailing slashes are trimmed and duplicates that differ only by
        // case are dropped. With no roots left, the same instance comes back.
        var roots = installations
            .Select(path => path.Replace('\\', '/').TrimEnd('/'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (roots.Length == 0)
        {
            return this;
        }

        var sharedRoots = Array.AsReadOnly(roots);
        // Ancestor conditions that are value-equal to the condition of some ancestor-free term get
        // the shared roots. Other ancestor conditions stay as they are.
        var ancestorFreeConditions = Terms.Where(t => t.Ancestors.Count == 0).Select(t => t.All).ToHashSet();
        var terms = Terms
            .Select(t => t with
            {
                Ancestors = Array.AsReadOnly(t.Ancestors
                    .Select(a => ancestorFreeConditions.Contains(a) ? a with { InstallationRoots = sharedRoots } : a)
                    .ToArray())
            })
            .ToList();
        // This added term has an empty executable name, so in practice it matches by path alone:
        // any process whose image lies under one of the roots.
        terms.Add(new CompiledProcessTerm(
            new ProcessImageCondition(string.Empty, null) { InstallationRoots = sharedRoots },
            Array.Empty<ProcessImageCondition>()));
        // Exclusions carry over unchanged, and NeedsAncestors is computed again in the
        // constructor.
        return new CompiledProcessPolicy(terms.ToArray(), Exclusions.ToArray());
    }

    public static CompiledProcessPolicy Read(JsonElement process)
    {
        try
        {
            // The "terms" and "exclusions" arrays and their listed properties are required. A
            // missing property or a wrong JSON kind ends in InvalidDataException
            // PROCESS_POLICY_INVALID, with the original error as its inner exception.
            var terms = process.GetProperty("terms").EnumerateArray()
                .Select(term => new CompiledProcessTerm(
                    ReadAll(term.GetProperty("all")),
                    Array.AsReadOnly(term.GetProperty("ancestors").EnumerateArray().Select(ReadAll).ToArray())))
                .ToArray();
            var exclusions = process.GetProperty("exclusions").EnumerateArray()
                .Select(exclusion => new CompiledProcessExclusion(
                    exclusion.GetProperty("selector_id").GetString()!,
                    ReadAll(exclusion.GetProperty("all")),
                    exclusion.GetProperty("scope").GetString()!))
                .ToArray();
            return new CompiledProcessPolicy(terms, exclusions);
        }
        catch (Exception error) when (error is InvalidOperationException or
            KeyNotFoundException or FormatException or NullReferenceException)
        {
            throw new InvalidDataException("PROCESS_POLICY_INVALID", error);
        }
    }

    internal static ProcessImageCondition ReadAll(JsonElement all)
    {
        return new ProcessImageCondition(
            all.GetProperty("executable_name").GetString()!,
            all.TryGetProperty("image_path_suffix", out var suffix) ? suffix.GetString() : null);
    }
}
