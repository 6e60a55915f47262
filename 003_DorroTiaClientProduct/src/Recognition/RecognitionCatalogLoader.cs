/*
 * Defines the result records for loading a recognition catalog. The independent result gets
 * definitions, legacy bindings and pending products through its constructor, which also sets
 * products, reviewed legacy ids, full product bindings and diagnostics to empty collections. Any
 * other property can only be filled through an object initializer. ResolvedRecognitionCatalog
 * pairs that result with a full catalog resolution.
 */
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using DorroTia.Rules.Core;

namespace DorroTia.Client.Product.Recognition;

public sealed record IndependentRecognitionCatalogResult
{
    /// <summary>
    /// Sets the uninitialized list properties to empty so readers need no null checks, but
    /// FullCatalog, CurrentRules and the Reviewed* properties keep their default values unless an
    /// initializer supplies them.
    /// </summary>
    public IndependentRecognitionCatalogResult(
        IReadOnlyList<GameIdentityDefinition> Definitions,
        IReadOnlyDictionary<string, string> LegacyGameBindings,
        IReadOnlyList<PendingRecognitionProduct> PendingProducts)
    {
        this.Definitions = Definitions;
        this.LegacyGameBindings = LegacyGameBindings;
        this.PendingProducts = PendingProducts;
        Products = Array.Empty<RecognitionProductDescription>();
        ReviewedLegacyIds = Array.Empty<string>();
        FullProductBindings = new ReadOnlyDictionary<string, string>(
            new Dictionary<string, string>());
        CatalogDiagnostics = Array.Empty<string>();
    }

    public IReadOnlyList<GameIdentityDefinition> Definitions { get; init; }
    public IReadOnlyDictionary<string, string> LegacyGameBindings { get; init; }
    public IReadOnlyList<PendingRecognitionProduct> PendingProducts { get; init; }
    internal CurrentRuleCatalogSnapshot CurrentRules { get; init; }

    public IReadOnlyList<RecognitionProductDescription> Products { get; init; }
    public IReadOnlyList<string> ReviewedLegacyIds { get; init; }
    public FullRecognitionCatalog FullCatalog { get; init; }
    public IReadOnlyDictionary<string, string> FullProductBindings { get; init; }
    public IReadOnlyList<GameIdentityDefinition> ReviewedDefinitions { get; init; }
    public IReadOnlyList<RecognitionProductDescription> ReviewedProducts { get; init; }
    public IReadOnlyList<PendingRecognitionProduct> ReviewedPendingProducts { get; init; }
    public IReadOnlyList<string> CatalogDiagnostics { get; init; }

    /// <summary>
    /// Written by hand because a record with an explicit constructor gets no generated Deconstruct,
    /// so only the three constructor values deconstruct.
    /// </summary>
    public void Deconstruct(
        out IReadOnlyList<GameIdentityDefinition> Definitions,
        out IReadOnlyDictionary<string, string> LegacyGameBindings,
        out IReadOnlyList<PendingRecognitionProduct> PendingProducts)
    {
        Definitions = this.Definitions;
        LegacyGameBindings = this.LegacyGameBindings;
        PendingProducts = this.PendingProducts;
    }
}

public sealed record ResolvedRecognitionCatalog(
    IndependentRecognitionCatalogResult Catalog,
    FullCatalogResolution FullResolution);
