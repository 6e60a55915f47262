/*
 * Immutable records that describe a game's store identity, the conditions attached to a rule, and
 * process entries with their path-matching settings.
 */
namespace DorroTia.Rules.Core;

public sealed record GameRuleStoreIdentity(
    string Source, string SourceId, string? Namespace = null);

public sealed record GameRuleCondition(string? Os = null, string? Store = null,
    int? Bit = null, string? UnsupportedReason = null);

public sealed record GameRuleProcess(
    string RelativePath, string Role, string PathMatch,
    bool RequiresGameplayAncestor = false);
