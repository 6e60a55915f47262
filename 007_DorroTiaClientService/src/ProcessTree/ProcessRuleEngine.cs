namespace DorroTia.Client.Service.ProcessTree;

/// <summary>
/// The result of one attribution query. All fields are fixed at construction except Selections and
/// the init-only IsDestination flag.
/// </summary>
public sealed class AttributionDecision
{
    public AttributionVerdict Verdict { get; }
    public string? RuleName { get; }
    public uint ProcessId { get; }
    public ProcessInstanceKey TargetKey { get; }
    public ProcessInstanceKey? MatchedRootKey { get; }
    public string? MatchedRootImageName { get; }
    public long PolicyVersion { get; }

    // Loaded selected-source snapshots whose observed parent/successor closure proves this
    // process. Multiple roots and mixed inheritance/migration evidence are valid; no root
    // priority or product identity is inferred here.
    internal IReadOnlyList<DorroTia.Client.Service.Rules.ActivePolicyBinding> Selections { get; set; } = Array.Empty<DorroTia.Client.Service.Rules.ActivePolicyBinding>();

    // Destination-only completeness/liveness result: this flag is never a collection/exit
    // admission authority and is available only on the explicit EvaluateDestination path.
    public bool HasSelectionAuthority =>
        IsDestination
            ? TargetKey.ProcessId == 0 && TargetKey.Source == ProcessIdentitySource.None && ProcessId == 0
            : TargetKey.IsValid;

    public bool IsDestination { get; init; }
    /// <summary>
    /// A destination decision always carries PID 0 and a default key. On the destination path,
    /// HasSelectionAuthority tests for exactly those values.
    /// </summary>
    internal static AttributionDecision Destination(bool matched, long version) => new(matched ? AttributionVerdict.Matched : AttributionVerdict.NotMatched, null, 0, default, null, null, version) { IsDestination = true };
    public bool IsMatched => Verdict == AttributionVerdict.Matched;
    public bool IsExcluded => Verdict == AttributionVerdict.Excluded;

    public AttributionDecision(AttributionVerdict verdict, string? ruleName, uint processId, ProcessInstanceKey targetKey, ProcessInstanceKey? matchedRootKey, string? matchedRootImageName, long policyVersion)
    {
        Verdict = verdict;
        RuleName = ruleName;
        ProcessId = processId;
        TargetKey = targetKey;
        MatchedRootKey = matchedRootKey;
        MatchedRootImageName = matchedRootImageName;
        PolicyVersion = policyVersion;
    }

    public static AttributionDecision NotMatched(ProcessInstanceKey targetKey, long policyVersion) => new(
        AttributionVerdict.NotMatched, null, targetKey.ProcessId, targetKey, null, null, policyVersion);

    /// <summary>
    /// Use this when only a PID is known. TargetKey is left at its default, so it names no process
    /// instance.
    /// </summary>
    public static AttributionDecision NotMatchedPid(uint processId, long policyVersion) => new(
        AttributionVerdict.NotMatched, null, processId, default, null, null, policyVersion);

    /// <summary>
    /// We cannot PROVE the target is attributable (a live, unclosed process whose tree can no
    /// longer be fully reconstructed because a conflicting product exists). Callers MUST hold
    /// and retry, NOT legalize as a hidden window — the closure invariant is fail-closed:
    /// monitored activity stays visible until proven unrelated. Optional expected identity is
    /// diagnostic only; authoritative PID/freshness admission happens elsewhere.
    /// </summary>
    public static AttributionDecision Unavailable(uint processId, long policyVersion, ProcessInstanceKey expectedKey = default) => new(
        AttributionVerdict.Unavailable, null, processId, expectedKey, null, null, policyVersion);

    public static AttributionDecision Matched(string ruleName, ProcessInstanceKey targetKey, ProcessInstanceKey matchedRootKey, string matchedRootImageName, long policyVersion) => new(
        AttributionVerdict.Matched, ruleName, targetKey.ProcessId, targetKey, matchedRootKey, matchedRootImageName, policyVersion);

    public static AttributionDecision Excluded(string ruleName, ProcessInstanceKey targetKey, long policyVersion) => new(
        AttributionVerdict.Excluded, ruleName, targetKey.ProcessId, targetKey, null, null, policyVersion);
}

/// <summary>
/// Matches image basenames against the selected and excluded sets. Exclusion takes precedence over
/// selection, and an incomplete ancestor chain can turn a miss into Unavailable.
/// </summary>
public sealed class ProcessRuleEngine
{
    private readonly HashSet<string> selected;
    private readonly HashSet<string> excluded;

    public ProcessRuleEngine(IEnumerable<string>? selected = null, IEnumerable<string>? excluded = null)
    {
        // Comparison is ordinal and case-insensitive, so "App.exe" and "app.EXE" count as one
        // entry. A null set becomes an empty set.
        this.selected = new HashSet<string>(selected ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        this.excluded = new HashSet<string>(excluded ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
    }

    public AttributionDecision Evaluate(ProcessTreeSnapshot snapshot, ProcessInstanceKey targetKey, long policyVersion)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // A target absent from the snapshot is NotMatched rather than Unavailable. Only a known
        // target with a broken ancestor chain yields Unavailable.
        if (!snapshot.TryGetInstance(targetKey, out var entry))
        {
            return AttributionDecision.NotMatched(targetKey, policyVersion);
        }

        // The depth limit of int.MaxValue walks the whole recorded chain. complete is false when
        // the chain stops before reaching a root.
        var ancestors = snapshot.GetAncestors(targetKey, out bool complete, int.MaxValue);
        // Exclusion is checked first, against the target and every known ancestor, even when the
        // chain is incomplete. An excluded ancestor therefore wins over a selected target.
        if (excluded.Contains(entry.ImageName) || ancestors.Any(ancestor => excluded.Contains(ancestor.ImageName)))
        {
            return AttributionDecision.Excluded("manual-applications", targetKey, policyVersion);
        }
        // A broken chain only matters when something is selected, because a missing ancestor could
        // be the selected one.
        bool unavailable = !complete && selected.Count != 0;
        // This runs before the selected checks. For example, with selected = {"a.exe"}, excluded =
        // {"b.exe"} and an incomplete chain, even a target named a.exe returns Unavailable.
        if (unavailable && excluded.Count != 0)
        {
            // Fail-closed across precedence: while the target's tree cannot be fully
            // reconstructed and a conflicting (excluded) product exists, an unattributed
            // target could be an untracked selected→excluded child we cannot observe.
            // The full prior selection+successor closure is required before trusting
            // exclusion. Do NOT legalize directly to the hidden window — report Unavailable
            // so the caller holds and retries.
            return AttributionDecision.Unavailable(targetKey.ProcessId, policyVersion, targetKey);
        }
        if (selected.Contains(entry.ImageName))
        {
            // The target is its own matched root.
            return AttributionDecision.Matched("manual-applications", targetKey, targetKey, entry.ImageName, policyVersion);
        }
        // The first selected ancestor in the order GetAncestors returns becomes the matched root.
        foreach (var ancestor in ancestors)
        {
            if (!selected.Contains(ancestor.ImageName)) continue;
            return AttributionDecision.Matched("manual-applications", targetKey, ancestor.Key, ancestor.ImageName, policyVersion);
        }

        // With a complete chain, no selected name anywhere means NotMatched. With an incomplete
        // chain and a non-empty selection, the answer is Unavailable. For example, selected =
        // {"a.exe"} with the parent unknown could still have a.exe above the gap.
        if (!unavailable) return AttributionDecision.NotMatched(targetKey, policyVersion);
        return AttributionDecision.Unavailable(targetKey.ProcessId, policyVersion, targetKey);
    }
}
