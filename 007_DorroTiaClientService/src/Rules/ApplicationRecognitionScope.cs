/*
 * Holds the selected installation roots of one recognized product, normalized and with duplicates
 * removed. WithRoots gives the binding a new copy when the installations change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DorroTia.Client.Contracts;
using DorroTia.Client.Product.Discovery;
using DorroTia.Client.Product.Recognition;

namespace DorroTia.Client.Service.Rules;

/// <summary>Selected installations for one recognized application product.</summary>
internal sealed class ApplicationRecognitionScope
{
    internal string ProductId { get; }
    internal IReadOnlyList<ProcessRecognitionInstallation> Installations { get; }

    private ApplicationRecognitionScope(string product, IEnumerable<string> roots)
    {
        ProductId = product;
        Installations = roots.Select(root => new ProcessRecognitionInstallation(product,DiscoveryPath.Normalize(root))).Distinct().ToArray();
    }

    internal static ApplicationRecognitionScope? Create(string legacyId, IReadOnlyList<ProcessRecognitionInstallation>? selected, DorroTiaRecognitionAdapter catalog)
    {
        var products=catalog.ProductIds(legacyId);
        // No scope is made unless the legacy id maps to exactly one product. A null selection
        // gives a scope with no installations.
        if(products.Count!=1)return null;var product=products[0];
        return new ApplicationRecognitionScope(product,selected?.Select(s=>s.Root)??Array.Empty<string>());
    }

    /// <summary>
    /// Returns a new scope for the same product and leaves this one unchanged.
    /// </summary>
    internal ApplicationRecognitionScope WithRoots(IEnumerable<string> roots)=>new(ProductId,roots);
}
