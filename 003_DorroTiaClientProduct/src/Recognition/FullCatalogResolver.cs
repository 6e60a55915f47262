/*
 * Immutable records hold full-catalog recognition results: each capability keeps one product's
 * installation, runtime, ambiguity and evidence signals, and the resolution bundles these with
 * definitions, an installation index, recognition-id map and scan counts.
 */
namespace DorroTia.Client.Product.Recognition;

/// <summary>二值全面识别能力；网络侧始终按已隔离产品分区处理，优化资格默认为假。</summary>
public sealed record FullCatalogCapability(
    string ProductId,
    string RecognitionId,
    string? Root,
    bool InstallationConfirmed,
    bool RuntimeSupported,
    bool Ambiguous,
    IReadOnlyList<string> Evidence,
    IReadOnlyList<string> MissingSignals)
{
    /// <summary>
    /// Computed with no backing field, so neither the constructor nor a with-expression can set it,
    /// and it takes no part in record equality.
    /// </summary>
    public bool NetworkScopeAvailable => false;
    /// <summary>
    /// Stays false even when InstallationConfirmed and RuntimeSupported are both true.
    /// </summary>
    public bool OptimizationEligible => false;
}

/// <summary>全面识别产品集合；安装证据和运行能力分离。</summary>
public sealed record FullCatalogResolution(
    IReadOnlyList<GameIdentityDefinition> Definitions,
    GameInstallationIndex InstallationIndex,
    IReadOnlyList<FullCatalogCapability> Capabilities,
    IReadOnlyDictionary<string, string> ProductRecognitionIds,
    bool IsPartial,
    bool Canceled,
    IReadOnlyList<string> Diagnostics,
    int InspectedRoots,
    int PathChecks);
