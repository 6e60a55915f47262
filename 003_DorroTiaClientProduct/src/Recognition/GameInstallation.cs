/*
 * Records for a game installation, an image path matched to one of its executable rules, and the
 * result of building an installation index.
 */
using System;
using System.Collections.Generic;

namespace DorroTia.Client.Product.Recognition;

public sealed record GameInstallation(
    string InstallationId,
    string GameId,
    string Root,
    string RuleVersion,
    IReadOnlyList<StoreGameIdentity> Associations,
    IReadOnlyList<GameExecutableRule> Executables)
{
    /// <summary>
    /// Not a constructor parameter; it can be set only in an initializer and otherwise holds the
    /// enum's default value.
    /// </summary>
    public GameIdentityKind IdentityKind { get; init; }
}

public sealed record GameImageMatch(
    GameInstallation Installation,
    GameExecutableRule Rule,
    string ImagePath);

public sealed record GameInstallationBuildResult(
    GameInstallationIndex Index,
    bool IsPartial,
    IReadOnlyList<string> Diagnostics);
