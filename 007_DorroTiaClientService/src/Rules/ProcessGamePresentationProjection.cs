using System.Text.Json;
using DorroTia.Client.Contracts;
using DorroTia.Rules.Core;

namespace DorroTia.Client.Service.Rules;

/// <summary>
/// Maps a catalog ProcessGameInfo onto the ProcessGameCandidate shape; the modes are copied into a
/// new array, and DiscoveryHints is filled only when a verified profile is passed, otherwise it
/// stays null.
/// </summary>
internal static class ProcessGamePresentationProjection
{
    internal static ProcessGameCandidate Candidate(ProcessGameInfo game, JsonElement? profile = null) =>
        new(game.ScopeId, game.GameId)
        {
            Modes = game.AvailableModes.ToArray(),
            SupportsNetworkAcceleration = game.SupportsNetworkAcceleration,
            DiscoveryHints = (JsonElement?)profile is { } verified ? ProcessDiscoveryProjection.FromVerifiedProfile(verified) : null,
            Presentation = new ProcessGamePresentation(game.DisplayName, game.VariantName, game.ScopeName)
            {
                DisplayKind = game.DisplayKind,
                Aliases = game.Aliases
            }
        };
}
