/*
 * Immutable records for applied catalog evidence: each applied fact carries its sources, store and
 * platform conditions, missing local signals, and a list of per-field before and after JSON
 * changes.
 */
namespace DorroTia.Client.Product.Recognition;

public sealed record FullCatalogEvidenceChange(
    string Field,
    string BeforeJson,
    string AfterJson);

public sealed record FullCatalogAppliedEvidence(
    string FactId,
    string SourceKey,
    string ProductId,
    System.Collections.Generic.IReadOnlyList<string> SourceUrls,
    string RetrievedOnUtc,
    string Store,
    string StoreId,
    string Os,
    string VersionCondition,
    System.Collections.Generic.IReadOnlyList<string> MissingLocalSignals,
    System.Collections.Generic.IReadOnlyList<FullCatalogEvidenceChange> Changes);
