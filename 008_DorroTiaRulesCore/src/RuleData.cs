/*
 * Holds a game's rule document as deserialized data and flattens it into a compact index entry,
 * with one summary per scope listing which rule parts it carries.
 */
using System;
using System.Linq;
using System.Text.Json;

namespace DorroTia.Rules.Core;

public sealed record GameRuleDocument
{
    public string Kind { get; init; } = "game_rule";
    public int SchemaVersion { get; init; } = 1;
    public string GameId { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string[] Aliases { get; init; } = Array.Empty<string>();
    public string EntryKind { get; init; } = "product";
    public string DisplayKind { get; init; } = "unverified";
    public string[] MemberGameIds { get; init; } = Array.Empty<string>();
    public bool SupportsNetworkAcceleration { get; init; }
    public string RulesUpdatedAt { get; init; } = "";
    public GameRuleImage? Image { get; init; }
    public GameRuleRecognition? Recognition { get; init; }
    public GameRuleScope[] Scopes { get; init; } = Array.Empty<GameRuleScope>();

    /// <summary>
    /// Store identities are the recognition stores plus each package family, wrapped as a
    /// "Microsoft" identity with a null third value; Distinct then drops duplicates. A scope's
    /// Modes is filled only when its State is "ACTIVE": for example, an active scope with Process
    /// set and Route JSON null gives ["PROCESS"], while any inactive scope gives none. A missing
    /// Recognition or Image yields empty arrays and an empty asset id.
    /// </summary>
    public GameRuleIndexEntry ToIndex() => new(GameId, DisplayName, EntryKind, MemberGameIds, (Recognition?.Stores ?? Array.Empty<GameRuleStoreIdentity>()).Concat((Recognition?.PackageFamilies ?? Array.Empty<string>()).Select(p => new GameRuleStoreIdentity("Microsoft", p, null))).Distinct().ToArray(), SupportsNetworkAcceleration, RulesUpdatedAt, Image?.AssetId ?? "", Image?.UpdatedAt, Scopes.Select(s => new GameRuleScopeIndex(s.ScopeId, s.VariantId, s.VariantName, s.ScopeName, (s.State == "ACTIVE" ? new[] { ("PROCESS", s.Process), ("ROUTE", s.Route) } : Array.Empty<(string, JsonElement?)>()).Where(p => p.Item2 is { ValueKind: not JsonValueKind.Null }).Select(p => p.Item1).ToArray(), s.State, s.ProcessUpdatedAt, s.RouteUpdatedAt)).ToArray()) { DisplayKind = DisplayKind, Aliases = Aliases, InstallHints = Recognition?.InstallHints ?? Array.Empty<GameRuleInstallHint>() };
}

/// <summary>
/// Modes holds "PROCESS" and/or "ROUTE", as chosen by ToIndex.
/// </summary>
public sealed record GameRuleScopeIndex(string ScopeId, string VariantId, string VariantName, string ScopeName, string[] Modes, string State, string ProcessUpdatedAt, string RouteUpdatedAt);
