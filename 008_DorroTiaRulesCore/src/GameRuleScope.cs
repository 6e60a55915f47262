/*
 * Records for a rule's image asset and a scope variant, keeping the variant's optional process and
 * route as raw JSON.
 */
using System.Text.Json;

namespace DorroTia.Rules.Core;

public sealed record GameRuleImage(
	string AssetId,
	string UpdatedAt,
	string Kind);

public sealed record GameRuleScope(
	string ScopeId,
	string VariantId,
	string VariantName,
	string ScopeName,
	string State,
	string ProcessUpdatedAt,
	string RouteUpdatedAt,
	JsonElement? Process,
	JsonElement? Route);
