/*
 * Maintains a lock-guarded projection of a game rule index and the rule bodies fetched for it, and
 * publishes each state as an IndependentRecognitionCatalogResult. SetIndex rebuilds the per-index
 * tables, keeps cached bodies whose ids remain in the index, prepares any supplied documents, then
 * replays every body through ApplyProduct onto emptied derived lists. Apply folds a batch of body
 * changes per game id and updates only the products, definitions, store owners and families those
 * changes touch. Prepare reuses earlier Body, definition, product and description instances when
 * their content is equal, so ApplyProduct's reference checks can skip unchanged games.
 */
using System.Collections.Immutable;
using DorroTia.Rules.Core;

namespace DorroTia.Client.Product.Recognition;

public sealed class GameRuleCatalogProjection
{
    /// <summary>
    /// Order is the product's fixed slot in products and its rank in productOrder; Description is
    /// the unmatched placeholder built from the index entry, used until a body replaces it.
    /// </summary>
    private sealed record Entry(int Order, GameRuleIndexEntry Value, RecognitionProductDescription Description);
    /// <summary>
    /// Document and Content are held weakly, so the parsed document and its serialized bytes can be
    /// collected while the derived values stay cached. Error is set only on bodies from a failed
    /// preparation, which carry no content, definition, product or description.
    /// </summary>
    private sealed record Body(string GameId, string RulesUpdatedAt, WeakReference<GameRuleDocument> Document,
        WeakReference<byte[]> Content, GameIdentityDefinition Definition, FullRecognitionProduct Full, string[] Families,
        RecognitionProductDescription Description, string Error = null);

    private GameRuleIndex index;
    private IndependentRecognitionCatalogResult current;
    /// <summary>
    /// Not readonly because WithIndex gives each clone its own lock object.
    /// </summary>
    private object gate = new();
    private Dictionary<string, Entry> entries = new(StringComparer.Ordinal);
    private Dictionary<string, Body> bodies = new(StringComparer.Ordinal);
    /// <summary>
    /// Static, so RuleVersion stamps are unique across every projection instance in the process,
    /// not just this one.
    /// </summary>
    private static long bodySequence;
    private ImmutableList<RecognitionProductDescription> products = ImmutableList<RecognitionProductDescription>.Empty;
    private ImmutableList<PendingRecognitionProduct> pending = ImmutableList<PendingRecognitionProduct>.Empty;
    private ImmutableList<GameIdentityDefinition> definitions = ImmutableList<GameIdentityDefinition>.Empty;
    private ImmutableList<FullRecognitionProduct> full = ImmutableList<FullRecognitionProduct>.Empty;
    private ImmutableDictionary<string, GameIdentityDefinition> definitionsById = ImmutableDictionary.Create<string, GameIdentityDefinition>(StringComparer.Ordinal);
    /// <summary>
    /// Owners of each store identity taken from body definitions, namespace included; fed only by
    /// ChangeStoreOwner.
    /// </summary>
    private ImmutableDictionary<StoreGameIdentity, ImmutableHashSet<string>> storeOwners =
        ImmutableDictionary<StoreGameIdentity, ImmutableHashSet<string>>.Empty;
    /// <summary>
    /// Number of store identities in storeOwners that currently have more than one owning game.
    /// </summary>
    private int storeConflicts;
    private ImmutableDictionary<string, string> preparationErrors = ImmutableDictionary.Create<string, string>(StringComparer.Ordinal);
    private ImmutableDictionary<string, string> indexVersions = ImmutableDictionary.Create<string, string>(StringComparer.Ordinal);
    /// <summary>
    /// Owners from the index itself, keyed with the namespace cleared, unlike storeOwners.
    /// </summary>
    private ImmutableDictionary<StoreGameIdentity, ImmutableHashSet<string>> indexedStoreOwners =
        ImmutableDictionary<StoreGameIdentity, ImmutableHashSet<string>>.Empty;
    private ImmutableDictionary<string, ImmutableArray<StoreGameIdentity>> indexedStores =
        ImmutableDictionary.Create<string, ImmutableArray<StoreGameIdentity>>(StringComparer.Ordinal);
    private ImmutableDictionary<string, string> bindings = ImmutableDictionary.Create<string, string>(StringComparer.Ordinal);
    private ImmutableDictionary<string, string> fullBindings = ImmutableDictionary.Create<string, string>(StringComparer.Ordinal);
    private IReadOnlyList<string> reviewedIds = ImmutableArray<string>.Empty;
    private ImmutableHashSet<string> reviewed = ImmutableHashSet.Create<string>(StringComparer.Ordinal);
    private IReadOnlyDictionary<string, int> productOrder = ImmutableDictionary<string, int>.Empty;
    private ImmutableHashSet<string> knownProducts = ImmutableHashSet.Create<string>(StringComparer.Ordinal);
    /// <summary>
    /// Case-insensitive reference counts of package families, from the index's Microsoft store ids
    /// plus each body's families; families lists the keys in sorted order.
    /// </summary>
    private ImmutableDictionary<string, int> familyCounts = ImmutableDictionary.Create<string, int>(StringComparer.OrdinalIgnoreCase);
    private ImmutableList<string> families = ImmutableList<string>.Empty;

    public GameRuleCatalogProjection(GameRuleIndex index, IEnumerable<GameRuleDocument> documents) { SetIndex(index, documents); }
    public GameRuleIndex Index { get { lock (gate) return index; } }
    public IndependentRecognitionCatalogResult Current { get { lock (gate) return current; } }

    public GameRuleCatalogProjection WithIndex(GameRuleIndex next, IEnumerable<GameRuleDocument> documents)
    {
        GameRuleCatalogProjection clone;
        // MemberwiseClone shares all fields, so the clone gets a fresh lock and its own copy of
        // bodies, the one collection Apply mutates in place. The immutable collections can stay
        // shared because they are only ever replaced.
        lock (gate) { clone = (GameRuleCatalogProjection)MemberwiseClone(); clone.gate = new(); clone.bodies = new(bodies, StringComparer.Ordinal); }
        clone.SetIndex(next, documents); return clone;
    }
    public bool MatchesBody(string id, ReadOnlySpan<byte> content)
    {
        // False when the body failed, has no content, or its weakly held bytes were already
        // collected, so a false result means re-preparation is needed, not necessarily a mismatch.
        lock (gate) return bodies.TryGetValue(id, out var entry) && entry.Error is null && entry.Content is not null
            && entry.Content.TryGetTarget(out var cached) && content.SequenceEqual(cached);
    }
    /// <summary>
    /// An id missing from the index never matches; an index entry with a null version accepts any
    /// body version.
    /// </summary>
    private bool MatchesIndexVersion(string id, string version) => indexVersions.TryGetValue(id, out var expected)
        && (expected is null || expected == version);
    public bool MatchesIndexVersion(GameRuleDocument document) { lock (gate) return MatchesIndexVersion(document.GameId, document.RulesUpdatedAt); }
    /// <summary>
    /// Stricter than MatchesIndexVersion: the index must give a non-null version, and the cached
    /// body must exist, have no error and carry that exact version.
    /// </summary>
    public bool IsBodyCurrent(string id) { lock (gate) return indexVersions.GetValueOrDefault(id) is not null && bodies.TryGetValue(id, out var body) && body.Error is null && MatchesIndexVersion(id, body.RulesUpdatedAt); }

    public IndependentRecognitionCatalogResult SetIndex(GameRuleIndex next, IEnumerable<GameRuleDocument> documents)
    {
        lock (gate)
        {
            var nextEntries = new Dictionary<string, Entry>(StringComparer.Ordinal); var nextBodies = new Dictionary<string, Body>(StringComparer.Ordinal);
            var nextProducts = ImmutableList.CreateBuilder<RecognitionProductDescription>(); var nextPending = ImmutableList.CreateBuilder<PendingRecognitionProduct>();
            var nextIds = ImmutableArray.CreateBuilder<string>();
            var nextBindings = ImmutableDictionary.CreateBuilder<string, string>(StringComparer.Ordinal); var nextReviewed = ImmutableHashSet.CreateBuilder<string>(StringComparer.Ordinal);
            var nextFamilyCounts = ImmutableDictionary.CreateBuilder<string, int>(StringComparer.OrdinalIgnoreCase);
            var nextVersions = ImmutableDictionary.CreateBuilder<string, string>(StringComparer.Ordinal);
            var nextStores = ImmutableDictionary.CreateBuilder<string, ImmutableArray<StoreGameIdentity>>(StringComparer.Ordinal);
            var nextStoreOwners = ImmutableDictionary.CreateBuilder<StoreGameIdentity, ImmutableHashSet<string>>();
            // DistinctBy keeps the first index entry for each game id, so later duplicates are
            // ignored entirely.
            foreach (var entry in next.Games.DistinctBy(entry => entry.GameId, StringComparer.Ordinal))
            {
                nextIds.Add(entry.GameId); nextVersions[entry.GameId] = entry.RulesUpdatedAt;
                // Every entry, product or not, contributes its Microsoft store source ids to the
                // family counts.
                foreach (var source in entry.Stores.Where(store => store.Source == "Microsoft"))
                { nextFamilyCounts.TryGetValue(source.SourceId, out var count); nextFamilyCounts[source.SourceId] = count + 1; }
                // Non-product entries never get a product slot; they are bound to their member
                // only when they have exactly one member, otherwise they stay unbound. Their ids
                // still reach reviewedIds and indexVersions.
                if (entry.EntryKind != "product") { if (entry.MemberGameIds.Length == 1) nextBindings[entry.GameId] = entry.MemberGameIds[0]; continue; }
                nextBindings[entry.GameId] = entry.GameId; nextReviewed.Add(entry.GameId);
                var stores = entry.Stores.Select(store => CurrentRuleCatalogSnapshot.StoreKey(
                    new StoreGameIdentity(store.Source, store.SourceId, store.Namespace))).Distinct().ToImmutableArray();
                nextStores[entry.GameId] = stores;
                foreach (var ownerStore in stores)
                {
                    // The namespace is cleared so store entries that differ only by namespace
                    // share one owner set.
                    var installAuthority = ownerStore with { StoreNamespace = null };
                    nextStoreOwners[installAuthority] = (nextStoreOwners.GetValueOrDefault(installAuthority)
                        ?? ImmutableHashSet.Create<string>(StringComparer.Ordinal)).Add(entry.GameId);
                }
                // Placeholder for a product with no usable body yet: not matchable, default
                // evidence and assurance codes, a not-cached review note and no evidence links.
                var description = new RecognitionProductDescription(entry.GameId, entry.DisplayName, false,
                    "CURRENT_GAME_RULE", "INSTALLATION_CONTEXT_REQUIRED",
                    "GAME_RULE_BODY_NOT_CACHED", []);
                var pendingProduct = new PendingRecognitionProduct(entry.GameId, entry.DisplayName, description.ReviewNote);
                // Order equals the product's index in nextProducts, so
                // products.SetItem(entry.Order, …) later hits this exact slot.
                nextEntries[entry.GameId] = new(nextProducts.Count, entry, description);
                nextProducts.Add(description); nextPending.Add(pendingProduct);
            }
            // Cached bodies survive only for ids still in the new index, non-product entries
            // included; supplied documents below are added even when their ids are not indexed.
            foreach (var (id, body) in bodies) if (nextVersions.ContainsKey(id)) nextBodies[id] = body;
            foreach (var document in documents)
            {
                // The previous body comes from the old cache so Prepare can reuse it when the
                // document instance or its bytes are unchanged.
                bodies.TryGetValue(document.GameId, out var previous);
                nextBodies[document.GameId] = PrepareBody(document, null, previous);
            }
            // All derived state is emptied here and rebuilt by the ApplyProduct replay below with
            // a null previous body, so store owners and conflict counts restart from zero and
            // families restart from the index counts alone.
            preparationErrors = preparationErrors.Clear();
            index = next; entries = nextEntries; bodies = nextBodies; indexVersions = nextVersions.ToImmutable();
            indexedStores = nextStores.ToImmutable(); indexedStoreOwners = nextStoreOwners.ToImmutable();
            familyCounts = nextFamilyCounts.ToImmutable();
            families = familyCounts.Keys.Order(StringComparer.OrdinalIgnoreCase).ToImmutableList();
            products = nextProducts.ToImmutable(); pending = nextPending.ToImmutable();
            definitions = ImmutableList<GameIdentityDefinition>.Empty; full = ImmutableList<FullRecognitionProduct>.Empty;
            definitionsById = definitionsById.Clear(); fullBindings = fullBindings.Clear();
            storeOwners = storeOwners.Clear(); storeConflicts = 0;
            bindings = nextBindings.ToImmutable(); reviewedIds = nextIds.ToImmutable(); reviewed = reviewedIds.ToImmutableHashSet(StringComparer.Ordinal);
            knownProducts = nextReviewed.ToImmutable(); productOrder = entries.ToImmutableDictionary(p => p.Key, p => p.Value.Order, StringComparer.Ordinal);
            // A body without recognition data and without an error changes nothing, so its product
            // keeps the index placeholder.
            foreach (var body in bodies.Values) ApplyProduct(body.GameId, null, body);
            return current = Snapshot(null, []);
        }
    }

    public IndependentRecognitionCatalogResult Apply(IEnumerable<GameRuleBodyChange> changes)
    {
        lock (gate)
        {
            // Maps each game id to its body before the batch and its body after the last change
            // for that id, so several changes to one id fold into one transition.
            var rebuilt = new Dictionary<string, (Body Previous, Body Next)>(StringComparer.Ordinal);
            foreach (var change in changes)
            {
                var exists = rebuilt.TryGetValue(change.GameId, out var snapshot);
                // A repeated id is prepared against the body produced by its earlier change in
                // this batch, not against the cached one.
                var previous = exists ? snapshot.Next : bodies.GetValueOrDefault(change.GameId);
                // A fetched document filed under a different id is copied with the change's id, so
                // the body is always stored and reported under the requested game.
                var document = change.Document is { } fetched && fetched.GameId != change.GameId
                    ? fetched with { GameId = change.GameId }
                    : change.Document;
                // A change without a document removes the body for that id.
                var body = document is null ? null : PrepareBody(document, change.Content, previous);
                rebuilt[change.GameId] = (exists ? snapshot.Previous : previous, body);
            }
            // previousDefinitions is the immutable map from before this batch; the snapshot hands
            // it to consumers together with the ids whose definition instance changed.
            var previousDefinitions = definitionsById; var changedDefinitions = ImmutableArray.CreateBuilder<string>(); var changed = false;
            foreach (var (id, (previous, next)) in rebuilt)
            {
                // Prepare returns the previous instance when nothing differs, so such ids skip all
                // updates.
                if (ReferenceEquals(previous, next)) continue;
                if (next is null) bodies.Remove(id); else bodies[id] = next;
                if (!ReferenceEquals(previous?.Definition, next?.Definition)) changedDefinitions.Add(id);
                changed |= ApplyProduct(id, previous, next);
            }
            // With no effective change the existing result instance is returned, letting callers
            // detect no-ops by reference.
            if (!changed) return current;
            return current = Snapshot(previousDefinitions, changedDefinitions.ToImmutable());
        }
    }

    private Body PrepareBody(GameRuleDocument document, byte[] content, Body previous)
    {
        // Listed exception types, including those from Enum.Parse and JSON handling, become an
        // error body instead of failing the whole batch; any other exception propagates.
        try { return Prepare(document, content, previous); }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException
            or System.Text.Json.JsonException or NotSupportedException or NullReferenceException or OverflowException)
        { return new(document.GameId, document.RulesUpdatedAt, new(document), null, null, null, [], null, exception.Message); }
    }
    private Body Prepare(GameRuleDocument document, byte[] content, Body previous)
    {
        // Fast path: the very same document instance is still weakly held by a successful previous
        // body.
        if (previous is { Error: null } && previous.Document.TryGetTarget(out var cachedDocument) && ReferenceEquals(cachedDocument, document)) return previous;
        ReadOnlyMemory<byte> serialized = GameRuleParser.SerializedContent(document);
        ArraySegment<byte> reusableContent;
        System.Runtime.InteropServices.MemoryMarshal.TryGetArray(serialized, out reusableContent);
        // Identical serialized bytes mean identical rules, so the previous body is kept and its
        // weak references are pointed at the new document and array, preserving every derived
        // instance.
        if (previous is { Error: null, Content: { } previousContent } && previousContent.TryGetTarget(out var cachedContent)
            && serialized.Span.SequenceEqual(cachedContent))
        { previous.Document.SetTarget(document); previous.Content.SetTarget(reusableContent.Array); return previous; }
        var contentReference = new WeakReference<byte[]>(reusableContent.Array);
        var recognition = document.Recognition;
        // A document without recognition data yields a body with content but no definition,
        // product, families or description.
        if (recognition is null) return new(document.GameId, document.RulesUpdatedAt, new(document), contentReference, null, null, [], null);
        // Package families also become Microsoft store identities with no namespace, merged and
        // deduplicated with the explicit stores.
        var stores = recognition.Stores.Select(store => new StoreGameIdentity(store.Source, store.SourceId, store.Namespace))
            .Concat(recognition.PackageFamilies.Select(p => new StoreGameIdentity("Microsoft", p, null))).Distinct().ToImmutableArray();
        GameIdentityDefinition definition = null;
        // A definition exists only when at least one process has the Gameplay role. Unknown role
        // or path-match names make Enum.Parse throw, which PrepareBody turns into an error body.
        if (recognition.Processes.Any(p => p.Role == nameof(GameProcessRole.Gameplay)))
            definition = new(document.GameId, "", stores, recognition.Processes.Select(p => new GameExecutableRule(
                p.RelativePath, Enum.Parse<GameProcessRole>(p.Role), p.RequiresGameplayAncestor, Enum.Parse<GameExecutablePathMatch>(p.PathMatch))).ToImmutableArray());
        var fullProduct = new FullRecognitionProduct(document.GameId, document.DisplayName,
            document.Aliases.ToImmutableArray(), [], stores,
            recognition.InstallHints.Select(h => new FullInstallHint(h.Expression, Conditions(h.Conditions)))
                .ToImmutableArray(),
            recognition.LaunchHints.Select(h => new FullLaunchHint(h.Executable, h.Arguments, h.WorkingDirectory,
                Conditions(h.Conditions))).ToImmutableArray(), recognition.MissingSignals.ToImmutableArray())
        { PackageFamilies = recognition.PackageFamilies.ToImmutableArray() };
        var description = new RecognitionProductDescription(document.GameId, document.DisplayName, definition is not null,
            recognition.EvidenceLevel ?? "CURRENT_GAME_RULE",
            recognition.RoleAssurance ?? "INSTALLATION_CONTEXT_REQUIRED",
            recognition.ReviewNote ?? "GAME_RULE_BODY_NOT_CACHED",
            (recognition.EvidenceUrls ?? []).ToImmutableArray());
        // An equal definition keeps the previous instance and RuleVersion; a changed one gets a
        // new sequence number, for example the third definition stamped in the process gets "3".
        if (SameDefinition(previous?.Definition, definition)) definition = previous?.Definition;
        else if (definition is not null) definition = definition with { RuleVersion = Interlocked.Increment(ref bodySequence).ToString(System.Globalization.CultureInfo.InvariantCulture) };
        if (previous?.Full is { } previousProduct && SameProduct(previousProduct, fullProduct)) fullProduct = previousProduct;
        // Records compare arrays by reference, so EvidenceUrls is compared by sequence and then
        // copied into the candidate before record equality checks the remaining fields.
        if (previous?.Description is { } previousDescription && previousDescription.EvidenceUrls.SequenceEqual(description.EvidenceUrls)
            && previousDescription == description with { EvidenceUrls = previousDescription.EvidenceUrls })
            description = previousDescription;
        // Families are deduplicated and sorted case-insensitively, so the same set in any order or
        // casing yields the same array.
        var familyArray = recognition.PackageFamilies.Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase).ToArray();
        // Reusing the previous array lets ApplyProduct's reference check on Families succeed.
        if (previous is not null && familyArray.AsSpan().SequenceEqual(previous.Families))
            familyArray = previous.Families;
        return new(document.GameId, document.RulesUpdatedAt, new(document), contentReference,
            definition, fullProduct, familyArray, description);
    }

    /// <summary>
    /// Equality that ignores RuleVersion: sequences are compared element-wise, then copied from
    /// left into right so record equality judges only the other fields. Two nulls are equal; one
    /// null is not.
    /// </summary>
    private static bool SameDefinition(GameIdentityDefinition left, GameIdentityDefinition right)
    {
        if (left is not null && right is not null)
        {
            if (left.Stores.SequenceEqual(right.Stores) && left.Executables.SequenceEqual(right.Executables))
                return left == right with { RuleVersion = left.RuleVersion, Stores = left.Stores, Executables = left.Executables };
            return false;
        }
        return left is null && right is null;
    }
    /// <summary>
    /// Same technique as SameDefinition, applied to each array field and to each install and launch
    /// hint pair, whose Conditions arrays are compared separately before record equality.
    /// </summary>
    private static bool SameProduct(FullRecognitionProduct left, FullRecognitionProduct right) =>
        left.Aliases.SequenceEqual(right.Aliases) && left.SourceKeys.SequenceEqual(right.SourceKeys)
        && left.Stores.SequenceEqual(right.Stores) && left.MissingSignals.SequenceEqual(right.MissingSignals)
        && left.PackageFamilies.SequenceEqual(right.PackageFamilies)
        && left.InstallHints.Count == right.InstallHints.Count
        && left.InstallHints.Zip(right.InstallHints).All(pair => pair.First.Conditions.SequenceEqual(pair.Second.Conditions)
            && pair.First == pair.Second with { Conditions = pair.First.Conditions })
        && left.LaunchHints.Count == right.LaunchHints.Count
        && left.LaunchHints.Zip(right.LaunchHints).All(pair => pair.First.Conditions.SequenceEqual(pair.Second.Conditions)
            && pair.First == pair.Second with { Conditions = pair.First.Conditions })
        && left == right with { Aliases = left.Aliases, SourceKeys = left.SourceKeys, Stores = left.Stores,
            InstallHints = left.InstallHints, LaunchHints = left.LaunchHints, MissingSignals = left.MissingSignals,
            PackageFamilies = left.PackageFamilies };

    /// <summary>
    /// Returns whether anything visible changed. Preparation errors are tracked for every id, but
    /// only indexed products update the lists. The reference checks rely on Prepare reusing equal
    /// instances.
    /// </summary>
    private bool ApplyProduct(string id, Body previous, Body next)
    {
        var errorChanged = preparationErrors.GetValueOrDefault(id) != next?.Error;
        preparationErrors = next?.Error is { } error ? preparationErrors.SetItem(id, error) : preparationErrors.Remove(id);
        if (!entries.TryGetValue(id, out var entry)) return errorChanged;
        if (!errorChanged && ReferenceEquals(previous?.Definition, next?.Definition) && ReferenceEquals(previous?.Full, next?.Full)
            && ReferenceEquals(previous?.Description, next?.Description) && previous?.Families == next?.Families) return false;
        // Neither body carries a product and the error state is unchanged, so the placeholder
        // stays as is.
        if (previous?.Full is null && next?.Full is null && !errorChanged) return false;
        // A failed body shows the placeholder with the error as its review note; a missing
        // description falls back to the placeholder; otherwise the body's description is shown
        // under the index's display name.
        var description = next?.Error is null ? next?.Description : null;
        var productDescription = next?.Error is null
            ? description is null ? entry.Description : description with { DisplayName = entry.Value.DisplayName }
            : entry.Description with { ReviewNote = next.Error };
        products = products.SetItem(entry.Order, productDescription);
        // Only non-matchable products stay pending; a matchable one is removed from the pending
        // list.
        pending = ReplaceOrdered(pending, productOrder, id, productDescription.Matchable ? null : new PendingRecognitionProduct(id, entry.Value.DisplayName, productDescription.ReviewNote), p => p.GameId);
        definitions = ReplaceOrdered(definitions, productOrder, id, next?.Definition, p => p.GameId);
        // Old stores are released before new ones are claimed, so an unchanged store set nets to
        // no conflict change.
        foreach (var store in previous?.Definition?.Stores ?? []) ChangeStoreOwner(store, id, false);
        foreach (var store in next?.Definition?.Stores ?? []) ChangeStoreOwner(store, id, true);
        definitionsById = next?.Definition is not null ? definitionsById.SetItem(id, next.Definition) : definitionsById.Remove(id);
        full = ReplaceOrdered(full, productOrder, id, next?.Full is { } fullProduct ? fullProduct with { DisplayName = entry.Value.DisplayName } : null, p => p.ProductId);
        fullBindings = next?.Full is null ? fullBindings.Remove(id) : fullBindings.SetItem(id, id);
        var oldFamilies = previous?.Families ?? [];
        var newFamilies = next?.Families ?? [];
        // Families are compared case-insensitively; on any difference all old ones are released
        // and all new ones counted, keeping the reference counts balanced.
        if (!oldFamilies.AsSpan().SequenceEqual(newFamilies, StringComparer.OrdinalIgnoreCase))
        {
            foreach (var family in oldFamilies) RemoveFamily(family);
            foreach (var family in newFamilies) AddFamily(family);
        }
        return true;
    }
    /// <summary>
    /// The list must be sorted by positions and every item's id must be in positions, or the
    /// lookups throw. Binary search finds the slot for id: with positions a=0, b=1, c=2 and list
    /// [a, c], inserting b ends at low=1 and gives [a, b, c]. A null value removes an existing
    /// item.
    /// </summary>
    internal static ImmutableList<T> ReplaceOrdered<T>(ImmutableList<T> list, IReadOnlyDictionary<string, int> positions,
        string id, T value, Func<T, string> identity) where T : class
    {
        var low = 0; var high = list.Count; var position = positions[id];
        while (low < high)
        {
            var middle = low + (high - low) / 2;
            if (positions[identity(list[middle])] < position) low = middle + 1; else high = middle;
        }
        var exists = low < list.Count && identity(list[low]) == id;
        return value is null ? exists ? list.RemoveAt(low) : list
            : exists ? list.SetItem(low, value) : list.Insert(low, value);
    }
    /// <summary>
    /// A store leaving a multi-owner set lowers storeConflicts, and entering one raises it: adding
    /// y to {x} adds one conflict, and removing y from {x, y} takes it back.
    /// </summary>
    private void ChangeStoreOwner(StoreGameIdentity store, string id, bool add)
    {
        var owners = storeOwners.GetValueOrDefault(store) ?? ImmutableHashSet<string>.Empty;
        var next = add ? owners.Add(id) : owners.Remove(id);
        if (owners.Count > 1) storeConflicts--;
        if (next.Count > 1) storeConflicts++;
        storeOwners = next.Count == 0 ? storeOwners.Remove(store) : storeOwners.SetItem(store, next);
    }
    private void AddFamily(string family)
    {
        var count = familyCounts.GetValueOrDefault(family); familyCounts = familyCounts.SetItem(family, count + 1);
        // A count of zero means the family is absent, so BinarySearch returns the complement of
        // the insertion point and ~position restores it, keeping families sorted.
        if (count == 0) { var position = families.BinarySearch(family, StringComparer.OrdinalIgnoreCase); families = families.Insert(~position, family); }
    }
    private void RemoveFamily(string family)
    {
        // The indexer throws for a family never counted, so every removal must follow a matching
        // AddFamily or index count.
        var count = familyCounts[family];
        if (count > 1)
        {
            familyCounts = familyCounts.SetItem(family, count - 1);
            return;
        }

        familyCounts = familyCounts.Remove(family);
        // The last reference is gone, so the family leaves both the counts and the sorted list.
        families = families.RemoveAt(families.BinarySearch(family, StringComparer.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Each diagnostic reads "id: message". A conflict flag is set whenever any store has more than
    /// one definition owner.
    /// </summary>
    private IndependentRecognitionCatalogResult Snapshot(IReadOnlyDictionary<string, GameIdentityDefinition> previousDefinitions,
        ImmutableArray<string> changedDefinitions) => new(definitions, bindings, pending)
    {
        CatalogDiagnostics = preparationErrors.Select(error => error.Key + ": " + error.Value).ToImmutableArray(),
        Products = products, ReviewedDefinitions = definitions, ReviewedProducts = products, ReviewedLegacyIds = reviewedIds,
        FullCatalog = new("", full, []) { ArtifactKind = "current-game-rules", CanonicalIdentities = true }, FullProductBindings = fullBindings,
        CurrentRules = new(definitions, definitionsById, reviewed, knownProducts, families, bindings, previousDefinitions,
            changedDefinitions, storeConflicts != 0, productOrder) { StoreOwners = storeOwners, IndexedStoreOwners = indexedStoreOwners, IndexedStores = indexedStores }
    };
    /// <summary>
    /// Maps each rule condition to a full match condition and carries over its unsupported reason.
    /// </summary>
    internal static IReadOnlyList<FullMatchCondition> Conditions(GameRuleCondition[] values) => values.Select(c => new FullMatchCondition(c.Os,
        c.Store, c.Bit) { UnsupportedReason = c.UnsupportedReason }).ToImmutableArray();
}
