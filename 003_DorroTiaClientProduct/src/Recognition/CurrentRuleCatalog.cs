/*
 * Holds an immutable snapshot of the current rule catalog: reviewed identity definitions, package
 * families, store bindings, the previous definitions with the IDs that changed, and product
 * ordering. Two indexes link store identities to owning definition IDs, and IndexedOwners combines
 * them to answer which products claim a given store identity. Microsoft store IDs are normalized
 * to upper case before any lookup.
 */
namespace DorroTia.Client.Product.Recognition;

using System.Collections.Immutable;
using System.Text.Json;
using DorroTia.Client.Contracts;
using DorroTia.Rules.Core;

/// <summary>
/// 现行规则目录快照。它只提供已审核产品身份、包族和精确商店绑定，不暴露任意规则执行能力。
/// </summary>
internal sealed record CurrentRuleCatalogSnapshot(
    IReadOnlyList<GameIdentityDefinition> DefinitionList,
    IReadOnlyDictionary<string, GameIdentityDefinition> Definitions,
    IReadOnlySet<string> ReviewedIds,
    IReadOnlySet<string> KnownProducts,
    IReadOnlyList<string> PackageFamilies,
    IReadOnlyDictionary<string, string> Bindings,
    IReadOnlyDictionary<string, GameIdentityDefinition> PreviousDefinitions,
    IReadOnlyList<string> ChangedDefinitionIds,
    bool HasStoreIdentityConflict,
    IReadOnlyDictionary<string, int> ProductOrder)
{
    /// <summary>
    /// IndexedOwners looks this up with StoreNamespace cleared and the ID normalized by StoreKey,
    /// so only entries keyed that way are found.
    /// </summary>
    internal IReadOnlyDictionary<StoreGameIdentity, ImmutableHashSet<string>> IndexedStoreOwners { get; init; } =
        ImmutableDictionary<StoreGameIdentity, ImmutableHashSet<string>>.Empty;
    /// <summary>
    /// Every owner ID returned by IndexedStoreOwners must appear here, because IndexedOwners
    /// indexes it directly and a missing ID throws KeyNotFoundException.
    /// </summary>
    internal IReadOnlyDictionary<string, ImmutableArray<StoreGameIdentity>> IndexedStores { get; init; } =
        ImmutableDictionary<string, ImmutableArray<StoreGameIdentity>>.Empty;

    /// <summary>
    /// Upper-casing makes Microsoft IDs match regardless of case: "abc1" and "ABC1" give the same
    /// key. Other sources keep their exact ID.
    /// </summary>
    internal static StoreGameIdentity StoreKey(StoreGameIdentity identity)
        => identity.Source == "Microsoft"
            ? identity with { SourceId = identity.SourceId.ToUpperInvariant() }
            : identity;

    internal IEnumerable<string> IndexedOwners(StoreGameIdentity identity)
    {
        var key = StoreKey(identity);
        // An identity with no entry yields an empty set, so callers get an empty sequence rather
        // than null.
        var owners = IndexedStoreOwners.GetValueOrDefault(key with { StoreNamespace = null })
            ?? ImmutableHashSet.Create<string>();
        // A null namespace on either side matches any namespace. Stored "x" with query null is
        // kept, while stored "x" with query "y" is dropped.
        return owners.Where(id => IndexedStores[id].Any(s =>
            s.Source == key.Source && s.SourceId == key.SourceId &&
            (s.StoreNamespace is null || key.StoreNamespace is null || s.StoreNamespace == key.StoreNamespace)));
    }

    internal long ResolutionProductsVisited { get; init; }
    internal IReadOnlyDictionary<StoreGameIdentity, ImmutableHashSet<string>> StoreOwners { get; init; }
        = ImmutableDictionary<StoreGameIdentity, ImmutableHashSet<string>>.Empty;
}

/// <summary>表示真实游戏识别已命中，但只有待审核主程序证据，尚未列入已商业审核游戏目录。</summary>
public sealed record PendingRecognitionProduct(string GameId, string DisplayName, string MissingEvidence);

/// <summary>表示客户端公开识别目录中的单个用户可见游戏项。</summary>
public sealed record RecognitionProductDescription(
    string RecognitionId,
    string DisplayName,
    bool Matchable,
    string EvidenceLevel,
    string RoleAssurance,
    string ReviewNote,
    IReadOnlyList<string> EvidenceUrls);
