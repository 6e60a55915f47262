/*
 * Pairs one process tree snapshot with the rule engine, or the bound policy, that judges it, under
 * a version number. Matching a key evaluates it once against that snapshot and then answers from a
 * per-snapshot cache guarded by a lock. Verdicts of Unavailable are not cached, so they are
 * evaluated again on the next call. Matching by PID resolves the PID to its live instance first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using DorroTia.Client.Service.Rules;
using DorroTia.Rules.Core;

namespace DorroTia.Client.Service.ProcessTree;

/// <summary>
/// Snapshot pair representing a complete Policy Table view:
/// a process tree snapshot together with the rule engine or bound policy evaluated against it.
/// </summary>
public sealed class PolicyTableSnapshot
{
    private readonly ProcessTreeSnapshot _treeSnapshot;
    /// <summary>
    /// Used only when no bound policy is present.
    /// </summary>
    private readonly ProcessRuleEngine manualPolicy;
    private readonly ActivePolicyBinding boundPolicy;

    public long Version { get; }
    public uint Generation => _treeSnapshot.Generation;
    public DateTime PublishedAtUtc { get; }

    public bool IsDegraded => _treeSnapshot.IsDegraded;
    public bool RebuildRequired => _treeSnapshot.RebuildRequired;
    internal CompiledProcessPolicy? BoundProcessPolicy { get; }
    public ProcessTreeSnapshot TreeSnapshot => _treeSnapshot;

    /// <summary>Thread-safe memoized match results for this exact snapshot.</summary>
    private readonly Dictionary<ProcessInstanceKey, AttributionDecision> _cachedDecisions = [];
    public PolicyTableSnapshot(
        long version,
        DateTime publishedAtUtc,
        ProcessTreeSnapshot treeSnapshot,
        ProcessRuleEngine ruleEngine)
    {
        Version = version;
        PublishedAtUtc = publishedAtUtc;

        _treeSnapshot = treeSnapshot ?? throw new ArgumentNullException(nameof(treeSnapshot));
        ArgumentNullException.ThrowIfNull(ruleEngine);
        manualPolicy = ruleEngine;
    }

    /// <summary>
    /// Runs the public constructor first, then records the bound policy. BoundSelectionVersion is 0
    /// when there is none, and the policy is given the tree to retain verified images.
    /// </summary>
    internal PolicyTableSnapshot(
        long version, DateTime at, ProcessTreeSnapshot tree,
        ProcessRuleEngine engine, ActivePolicyBinding? policy)
        : this(version, at, tree, engine)
    {
        boundPolicy = policy;
        BoundProcessPolicy = policy?.ProcessPolicy;
        BoundSelectionVersion = policy?.SelectionVersion ?? 0;
        boundPolicy?.RetainVerifiedImages(tree);
    }

    internal long BoundSelectionVersion { get; }
    public AttributionDecision MatchProcess(ProcessInstanceKey key)
        => MatchObservedProcess(key, null);
    internal AttributionDecision MatchObservedProcess(
        ProcessInstanceKey key,
        RuntimeProcessImage? observedImage)
    {
        // Lookup, evaluation and storing all happen under one lock, so a key is not evaluated
        // twice at the same time.
        lock (_cachedDecisions)
        {
            if (_cachedDecisions.TryGetValue(key, out var existing))
                return existing;
            // The observed image reaches only the bound policy; the rule engine evaluates from the
            // tree, the key and Version.
            var match = boundPolicy is null
                ? manualPolicy.Evaluate(_treeSnapshot, key, Version)
                : boundPolicy.Evaluate(
                    _treeSnapshot, key, Version, observedImage,
                    BoundProcessPolicy, prepared: true);
            // Unavailable results are returned but not stored, so a later call can produce a
            // definite verdict.
            if (match.Verdict != AttributionVerdict.Unavailable)
                _cachedDecisions[key] = match;
            return match;
        }
    }
    public AttributionDecision MatchPid(uint pid)
    {
        // A PID without a live instance in the tree snapshot gives a not-matched decision and is
        // not cached.
        if (_treeSnapshot.TryGetLiveInstance(pid, out var entry))
        {
            return MatchProcess(entry.Key);
        }
        return AttributionDecision.NotMatchedPid(pid, Version);
    }
}
