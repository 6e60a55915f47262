/*
 * Binds either a compiled process policy or a destination route policy to a game scope. It decides
 * whether a process instance or a packet belongs to any binding in the current selection set.
 * Evaluate passes a process key to each selection, which checks exclusions first and then terms
 * with their ancestor chains, loading image evidence only when it is needed. Each binding caches
 * verified images under its own imageGate, and RetainVerifiedImages carries them from one snapshot
 * to the next. SelectionVersion is bumped when the set, or a binding's installation roots, change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DorroTia.Client.Contracts;
using DorroTia.Client.Service.ProcessTree;
using DorroTia.Client.Service.Traffic;
using DorroTia.Rules.Core;

namespace DorroTia.Client.Service.Rules;

internal sealed class ActivePolicyBinding
{
    /// <summary>
    /// The whole array is published through Volatile reads and writes, so readers see either the
    /// old set or the new one. The constructor replaces this empty value with the binding itself.
    /// </summary>
    private ActivePolicyBinding[] selections = [];
    private long selectionVersion;
    internal long SelectionVersion => Volatile.Read(ref selectionVersion);
    internal bool HasProcessPolicies => Volatile.Read(ref selections).Any(p => p.processPolicy is not null);
    /// <summary>
    /// Starts at 1 and is cleared to 0 only when ReplaceSelections drops this binding. Nothing sets
    /// it back.
    /// </summary>
    private int selected = 1;
    internal bool Selected => Volatile.Read(ref selected) != 0;

    internal ActivePolicyBinding? DestinationSelection(OriginalPacketTuple tuple) =>
        Volatile.Read(ref selections).FirstOrDefault(p => p.RoutePolicy?.Matches(tuple) == true);
    internal bool MatchesDestination(OriginalPacketTuple tuple) => DestinationSelection(tuple) is not null;

    internal void ReplaceSelections(IEnumerable<ActivePolicyBinding> values)
    {
        var previous = Volatile.Read(ref selections);
        // An incoming value with the same ScopeId and route kind is replaced by the existing
        // instance, so that instance's image cache and observation state survive the swap.
        var next = values.Select(value => previous.FirstOrDefault(p => p.ScopeId == value.ScopeId && p.IsRoute == value.IsRoute) ?? value).ToArray();
        // Each previous binding that is not carried into the new set is marked unselected before
        // the new array is published.
        foreach (var old in previous)
            if (!next.Contains(old)) Volatile.Write(ref old.selected, 0);
        Volatile.Write(ref selections, next);
        Interlocked.Increment(ref selectionVersion);
    }

    /// <summary>
    /// The policy as read from the profile. processPolicy is this policy widened with the
    /// installation roots, and it is rebuilt from this one whenever those roots change.
    /// </summary>
    private readonly CompiledProcessPolicy? selectedPolicy;
    private CompiledProcessPolicy? processPolicy;
    internal CompiledProcessPolicy? ProcessPolicy => Volatile.Read(ref processPolicy);
    private ApplicationRecognitionScope? recognitionScope;
    internal string? RecognitionProductId => recognitionScope?.ProductId;
    /// <summary>
    /// 0 means nothing observed, 1 a matched instance and 2 an unavailable identity. A match always
    /// overwrites the value, while unavailability only fills an unset one.
    /// </summary>
    private int processObservation;
    private readonly object imageGate = new object();
    private readonly Dictionary<ProcessInstanceKey,RuntimeProcessImage> verifiedImages = new();
    private int admissionEnabled = 1;

    internal string ScopeId { get; }
    internal string GameId { get; }
    internal string DisplayKind { get; }
    internal string VariantId { get; }
    internal ProcessSelectionAuthority ProcessSelection { get; }
    internal bool IsRoute => RoutePolicy is not null;
    internal RouteDestinationPolicy? RoutePolicy { get; }
    /// <summary>
    /// Matched wins across selections. If one binding saw a match and another had only unavailable
    /// evidence, the result is MATCHED_INSTANCE.
    /// </summary>
    internal string ProcessObservation => Volatile.Read(ref selections).Any(p => Volatile.Read(ref p.processObservation) == 1)?"MATCHED_INSTANCE":Volatile.Read(ref selections).Any(p => Volatile.Read(ref p.processObservation) == 2)?"IDENTITY_UNAVAILABLE":"NOT_OBSERVED";
    internal string Reference { get; }
    internal bool AdmissionEnabled { get => Volatile.Read(ref admissionEnabled) != 0; set => Volatile.Write(ref admissionEnabled, value ? 1 : 0); }
    internal bool CanAdmitNewFlow => AdmissionEnabled;

    internal ActivePolicyBinding(ProcessGameInfo game, System.Text.Json.JsonElement profile, ProcessSelectionAuthority selection, ApplicationRecognitionScope? recognitionScope = null)
    {
        ScopeId = game.ScopeId;
        GameId = game.GameId;
        DisplayKind = game.DisplayKind;
        VariantId = game.VariantId;
        ProcessSelection = selection;
        // A profile whose kind is destination_policy makes a route binding with no process policy.
        // Any other kind is read as a compiled process policy.
        if (profile.GetProperty("kind").GetString() == "destination_policy") RoutePolicy=new RouteDestinationPolicy(profile); else selectedPolicy = CompiledProcessPolicy.Read(profile);
        this.recognitionScope = IsRoute ? null : recognitionScope;
        // Route bindings carry no recognition scope, so their process policy is built with an
        // empty root list.
        processPolicy = selectedPolicy?.WithApplicationRoots(this.recognitionScope?.Installations.Select(i => i.Root) ?? Array.Empty<string>());
        Reference = ScopeId;
        selections = new[] { this };
    }

    /// <summary>
    /// Builds a replacement binding from the receipt's content, keeping the same scope identity and
    /// recognition scope. It then swaps the replacement into a copy of the selections wherever the
    /// ScopeId matches.
    /// </summary>
    internal ActivePolicyBinding FromSessionPolicy(System.Text.Json.JsonElement receipt)
    {
        var content = receipt.GetProperty("content");
        var game = new ProcessGameInfo(ScopeId,GameId,VariantId,"","","","",null,null,null) { DisplayKind = DisplayKind };
        var current = new ActivePolicyBinding(game, content, ProcessSelection, recognitionScope);
        current.selections = selections.Select(p => p.ScopeId == ScopeId ? current : p).ToArray();
        return current;
    }

    /// <summary>
    /// The first matching selection's decision is returned, with every matching selection attached.
    /// Without a match, an unavailable decision wins over an excluded one, and otherwise the result
    /// is NotMatched. The policy override applies only to this binding's own entry.
    /// </summary>
    internal AttributionDecision Evaluate(ProcessTreeSnapshot tree, ProcessInstanceKey key, long version, RuntimeProcessImage? observedImage = null, CompiledProcessPolicy? policy = null, bool prepared = false)
    {
        if (!prepared) RetainVerifiedImages(tree);
        AttributionDecision? firstMatch=null,unavailable=null,excluded=null;List<ActivePolicyBinding>? matched=null;
        foreach(var selection in Volatile.Read(ref selections)){var decision=selection.EvaluateSingle(tree,key,version,observedImage,ReferenceEquals(selection,this)?policy:null);if(decision.IsMatched){firstMatch??=decision;(matched??=new()).Add(selection);}if(decision.Verdict==AttributionVerdict.Unavailable)unavailable=decision;if(decision.IsExcluded)excluded=decision;}
        if(firstMatch is not null){firstMatch.Selections=matched;return firstMatch;}
        // When several selections are unavailable or excluded, the last one evaluated is the one
        // reported.
        return unavailable??excluded??AttributionDecision.NotMatched(key,version);
    }

    private AttributionDecision EvaluateSingle(ProcessTreeSnapshot tree, ProcessInstanceKey key, long version, RuntimeProcessImage? observedImage, CompiledProcessPolicy? policy)
    {
        lock (imageGate)
        {
        // An invalid key, a key missing from the live tree, or a PID that now belongs to a
        // different instance gives Unavailable, not NotMatched.
        if (!key.IsValid || !tree.TryGetLiveInstance(key.ProcessId, out var target) || target.Key != key)
            return AttributionDecision.Unavailable(key.ProcessId, version, key);
        var selected = policy ?? ProcessPolicy;
        if (selected is null) return AttributionDecision.NotMatched(key, version);

        var complete = true;
        // Ancestors are read only when the policy needs them. complete stays true when none are
        // read.
        IReadOnlyList<ProcessSnapshotEntry> ancestors = selected.NeedsAncestors ? tree.GetAncestors(key, out complete, int.MaxValue) : Array.Empty<ProcessSnapshotEntry>();
        return EvaluateSelected(selected, target, ancestors, complete, version, observedImage); }
    }

    internal void RetainVerifiedImages(ProcessTreeSnapshot tree)
    {
        foreach(var selection in Volatile.Read(ref selections)) lock(selection.imageGate) selection.RetainVerifiedImagesCore(tree);
    }
    /// <summary>
    /// Cached evidence for an instance missing from the new snapshot moves to the entry with the
    /// same birth, but only if exactly one such entry exists. With zero candidates, or several, the
    /// evidence is dropped.
    /// </summary>
    private void RetainVerifiedImagesCore(ProcessTreeSnapshot tree)
    {
        foreach (var old in verifiedImages.Keys.Where(k => !tree.Entries.ContainsKey(k)).ToArray())
        {
            var successors = tree.Entries.Values.Where(e => FlatProcessTree.SameBirth(old, old.CreateTimeUtc, e.Key, e.CreateTimeUtc)).ToArray();
            if (successors.Length == 1) verifiedImages[successors[0].Key] = verifiedImages[old];
            verifiedImages.Remove(old);
        }
    }

    /// <summary>
    /// Returns true whenever a selection with this scope and product exists, even if its roots did
    /// not change. The version is bumped only on a real change.
    /// </summary>
    internal bool UpdateSelectedInstallations(string scopeId,string productId,IReadOnlyList<string> roots)
    {
        var selection = Volatile.Read(ref selections).FirstOrDefault(p=>p.ScopeId == scopeId && p.RecognitionProductId == productId);
        if (selection is null) return false;
        if(selection.UpdateInstallations(productId,roots)) Interlocked.Increment(ref selectionVersion);
        return true;
    }
    internal bool UpdateInstallations(string productId, IReadOnlyList<string> roots)
    {
        // Route bindings and other products are refused. The roots are compared as a
        // case-insensitive set, so a reordered or case-variant list counts as unchanged and leaves
        // the policy as it is.
        lock(imageGate){if(selectedPolicy is null || recognitionScope?.ProductId != productId) return false;var updated=recognitionScope.WithRoots(roots);if(updated.Installations.Select(i=>i.Root).ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(recognitionScope.Installations.Select(i=>i.Root))) return false;recognitionScope=updated;Volatile.Write(ref processPolicy,selectedPolicy.WithApplicationRoots(updated.Installations.Select(i=>i.Root)));return true;}
    }

    /// <summary>
    /// Applicability is a fail-closed tri-state: true, false, or evidence unavailable.
    /// Image evidence is demand-loaded by stable instance and never rereads recycled PIDs.
    /// </summary>
    private AttributionDecision EvaluateSelected(CompiledProcessPolicy policy, ProcessSnapshotEntry target, IReadOnlyList<ProcessSnapshotEntry> ancestors,
        bool complete, long version, RuntimeProcessImage? observedImage)
    {
        // observations remembers reads for this evaluation only, failed reads included, so each
        // entry is read at most once.
        var key = target.Key;var observations = new Dictionary<ProcessInstanceKey, RuntimeProcessImage?>();
        bool exclusionUndecided = false;
        foreach (var exclusion in policy.Exclusions)
        {
            // SUBTREE exclusions test the target and every ancestor. Other scopes test only the
            // target.
            IEnumerable<ProcessSnapshotEntry> participants = exclusion.Scope == "SUBTREE"
                ? ancestors.Prepend(target) : new[] { target };
            foreach (var entry in participants)
            {
                var local = MatchesImage(exclusion.All, entry);
                if (local == true) return AttributionDecision.Excluded(exclusion.SelectorId, key, version);
                exclusionUndecided |= local is null;
            }
            // An incomplete ancestor chain leaves a SUBTREE exclusion undecided, because an unseen
            // ancestor might match.
            if (exclusion.Scope == "SUBTREE" && !complete) exclusionUndecided = true;
        }

        var evidenceComplete = true;var termIndex=0;
        // Terms are tried in order and the first fully proven one decides. termIndex counts from
        // 1, so the third term reports as term-3.
        foreach (var term in policy.Terms)
    {
        var termNumber = ++termIndex;
        var local = MatchesImage(term.All, target);
        if (local == false) continue;
        var termComplete = local is not null;var termExcluded = false;
        var currentAncestor = target;
        foreach (var condition in term.Ancestors)
        { 
            // Each condition scans the whole ancestor list, not only the entries above the
            // previous match. currentAncestor just records the last ancestor that matched.
            var matchedAncestor = false;var ancestorUndecided = !complete;
            foreach (var entry in ancestors)
            {
                var ancestorMatch = MatchesImage(condition, entry);
                if (ancestorMatch == true) { matchedAncestor = true; currentAncestor = entry; break; }
                ancestorUndecided |= ancestorMatch is null;
            }
            // A term is skipped only when no ancestor matched, every check gave a definite false
            // and the chain was complete.
            if (!matchedAncestor && !ancestorUndecided) { termExcluded = true; break; }
            termComplete &= matchedAncestor;
        }
        if (termExcluded) continue;
        if (!termComplete) { evidenceComplete = false; continue; }
        // A proven term still gives Unavailable if any exclusion was undecided. For example, if
        // term 2 matches the target and has no ancestor conditions, the decision is term-2, rooted
        // at the target. A term whose executable name is empty reports as installation.
        return exclusionUndecided ? Unavailable() : Match(term.All.ExecutableName.Length == 0 ? "installation" : "term-" + termNumber, currentAncestor);
        }

        // No term matched, but at least one could not be settled, so the answer is Unavailable.
        if (!evidenceComplete) return Unavailable();
        return AttributionDecision.NotMatched(key, version);

    // Evidence is taken in this order: the caller's observed image for the target, then cached
    // evidence for exited or non-current entries, then a single live read. Any non-null result is
    // cached in verifiedImages.
    RuntimeProcessImage? EvidenceFor(ProcessSnapshotEntry entry){
        if(entry.Key==key&&observedImage is not null){verifiedImages[key]=observedImage;return observedImage;}
        if((!entry.IsAlive||!entry.IsCurrent)&&verifiedImages.TryGetValue(entry.Key,out var verified))return verified;
        if(!observations.TryGetValue(entry.Key,out var image))observations[entry.Key]=image=entry.IsAlive&&entry.IsCurrent&&ProcessSelection.TryRead(entry,out var read)?read:null;
        if(image is not null)verifiedImages[entry.Key]=image;return image;
    }
    bool? MatchesImage(ProcessImageCondition condition, ProcessSnapshotEntry entry)
    {
        // A cheap check on the snapshot's image name rejects an entry before any evidence is
        // loaded. Missing evidence returns null, which means undecided.
        if(!condition.IsCandidateName(entry.ImageName)) return false;
        var image = EvidenceFor(entry);
        return image is null ? null : condition.Matches(image.Name, image.Path);
    }
    AttributionDecision Unavailable()
    {
        Interlocked.CompareExchange(ref processObservation, 2, 0);
        return AttributionDecision.Unavailable(key.ProcessId, version, key);
    }
    AttributionDecision Match(string rule, ProcessSnapshotEntry root)
    {
        Volatile.Write(ref processObservation, 1);
        return AttributionDecision.Matched(rule, key, root.Key, root.ImageName, version);
    }
    }
}
