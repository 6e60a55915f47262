/*
 * Indexes every store identity in the catalog by source and source id, keeping each owning
 * product, so a product's claim on a store entry can be checked against all other products that
 * list the same key.
 */
namespace DorroTia.Client.Product.Recognition;

internal sealed class FullCatalogStoreAssociation
{
    private readonly Dictionary<(string Source, string SourceId), (string ProductId, StoreGameIdentity Store)[]> owners;
    internal FullCatalogStoreAssociation(IEnumerable<FullRecognitionProduct> products)
    {
        owners = products.SelectMany(p => p.Stores.Select(s => (ProductId: p.ProductId, Store: s)))
            .GroupBy(x => (x.Store.Source, x.Store.SourceId))
            .ToDictionary(g => g.Key, g => g.ToArray());
    }
    /// <summary>
    /// False when no product lists this key. Otherwise exclusive only if every other owner's entry
    /// has a different, non-null namespace: if A lists (s, 10, null) and B lists (s, 10, "x"), A's
    /// entry is not exclusive.
    /// </summary>
    internal bool IsExclusive(string productId, StoreGameIdentity store) =>
        owners.TryGetValue((store.Source, store.SourceId), out var values) &&
        values.All(x => x.ProductId == productId || !NamespacesOverlap(store, x.Store));
    private static bool NamespacesOverlap(StoreGameIdentity first, StoreGameIdentity second)
        => first.StoreNamespace == null || second.StoreNamespace == null || first.StoreNamespace == second.StoreNamespace;
}
