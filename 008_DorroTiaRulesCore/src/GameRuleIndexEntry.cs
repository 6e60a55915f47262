/*
 * Holds one game's index entry and turns it into ProcessGameInfo views: one per scope, or a single
 * game-level view when the entry has no scopes. Every view gets the entry's acceleration flag,
 * display kind and aliases.
 */
using System.Text.Json.Serialization;
namespace DorroTia.Rules.Core;
public sealed record GameRuleIndexEntry(string GameId, string DisplayName, string EntryKind, string[] MemberGameIds,
    GameRuleStoreIdentity[] Stores, bool SupportsNetworkAcceleration, string RulesUpdatedAt, string ImageAssetId,
    string ImageUpdatedAt, GameRuleScopeIndex[] Scopes)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ReadError { get; init; }
    public GameRuleInstallHint[] InstallHints { get; init; } = Array.Empty<GameRuleInstallHint>();
    public string DisplayKind { get; init; } = "unverified";
    public string[] Aliases { get; init; } = Array.Empty<string>();
    public IEnumerable<ProcessGameInfo> NetworkViews()
    {
        // Each scope view is keyed by its ScopeId. Only a scope whose State is exactly "ACTIVE"
        // passes its Modes on; any other state gives an empty mode list.
        if (Scopes.Length != 0)
            return Scopes.Select(s => new ProcessGameInfo(s.ScopeId, GameId, s.VariantId, DisplayName, s.VariantName,
                s.ScopeName, ImageAssetId, RulesUpdatedAt, ImageUpdatedAt,
                s.State == "ACTIVE" ? s.Modes : Array.Empty<string>())
            {
                SupportsNetworkAcceleration = SupportsNetworkAcceleration,
                DisplayKind = DisplayKind,
                Aliases = Aliases
            });
        // With no scopes, the game id doubles as the scope id and the variant and scope names stay
        // empty, so callers still get exactly one view for the game.
        return
        [
            new ProcessGameInfo(GameId, GameId, "", DisplayName, "", "", ImageAssetId, RulesUpdatedAt,
                ImageUpdatedAt, Array.Empty<string>())
            {
                SupportsNetworkAcceleration = SupportsNetworkAcceleration,
                DisplayKind = DisplayKind,
                Aliases = Aliases
            }
        ];
    }
}
