/*
 * Immutable records that carry a recognition catalog: a source hash plus products and source
 * records, where each product holds aliases, store identities, and install and launch hints built
 * from expressions with match conditions.
 */
namespace DorroTia.Client.Product.Recognition;

public sealed record FullRecognitionCatalog(
    string SourceSha256,
    IReadOnlyList<FullRecognitionProduct> Products,
    IReadOnlyList<FullRecognitionSourceRecord> Records)
{
    /// <summary>
    /// Unless an initializer sets it, this defaults to "offline-research".
    /// </summary>
    public string ArtifactKind { get; init; } = "offline-research";
    public bool CanonicalIdentities { get; init; }
    public string? RedistributionEvidence { get; init; }
    /// <summary>
    /// Defaults to an empty list, so it is never null unless explicitly set so.
    /// </summary>
    public IReadOnlyList<FullCatalogAppliedEvidence> AppliedEvidence { get; init; } = [];
}

public sealed record FullRecognitionProduct(
    string ProductId,
    string DisplayName,
    IReadOnlyList<string> Aliases,
    IReadOnlyList<string> SourceKeys,
    IReadOnlyList<StoreGameIdentity> Stores,
    IReadOnlyList<FullInstallHint> InstallHints,
    IReadOnlyList<FullLaunchHint> LaunchHints,
    IReadOnlyList<string> MissingSignals)
{
    /// <summary>
    /// Also defaults to empty when omitted.
    /// </summary>
    public IReadOnlyList<string> PackageFamilies { get; init; } = [];
}

public sealed record FullInstallHint(string Expression, IReadOnlyList<FullMatchCondition> Conditions)
{
    public string? SourceKey { get; init; }
    public string? RawJson { get; init; }
}
