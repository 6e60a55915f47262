/*
 * Immutable records for the game catalog: store identities, rules matching executables under an
 * install root, installations resolved to a root with their store associations and executables,
 * and manual installs that tie a game id to a root.
 */
namespace DorroTia.Client.Product.Recognition;
public sealed record StoreGameIdentity(
    string Source,
    string SourceId,
    string? StoreNamespace = null);
public sealed record GameExecutableRule(
    string RelativePath,
    GameProcessRole Role,
    bool RequiresGameplayAncestor = false,
    GameExecutablePathMatch PathMatch = GameExecutablePathMatch.ExactRelativePath);
public sealed record GameResolvedInstallation(
    string Root,
    IReadOnlyList<StoreGameIdentity> Associations,
    IReadOnlyList<GameExecutableRule> Executables);
public sealed record GameIdentityDefinition(
    string GameId,
    string RuleVersion,
    IReadOnlyList<StoreGameIdentity> Stores,
    IReadOnlyList<GameExecutableRule> Executables)
{
    public GameIdentityKind IdentityKind { get; init; }
    public IReadOnlyList<GameResolvedInstallation> ResolvedInstallations { get; init; }
}
public sealed record ManualGameInstallation(string GameId, string Root);
