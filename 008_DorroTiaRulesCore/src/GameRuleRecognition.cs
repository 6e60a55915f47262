/*
 * Immutable records holding the signals for recognizing a game: store identities, processes,
 * package families, and install or launch hints gated by conditions, plus evidence and review
 * text.
 */
using System.Text.Json;

namespace DorroTia.Rules.Core;

public sealed record GameRuleInstallHint(
	string Expression,
	GameRuleCondition[] Conditions);

public sealed record GameRuleLaunchHint(
	string Executable,
	string? Arguments,
	string? WorkingDirectory,
	GameRuleCondition[] Conditions);

public sealed record GameRuleRecognition
{
	/// <summary>
	/// Unset arrays start empty, so enumerating them needs no null check.
	/// </summary>
	public GameRuleStoreIdentity[] Stores { get; init; } = [];
	public GameRuleProcess[] Processes { get; init; } = [];
	public GameRuleInstallHint[] InstallHints { get; init; } = [];
	public GameRuleLaunchHint[] LaunchHints { get; init; } = [];
	public string[] PackageFamilies { get; init; } = [];
	public string[] MissingSignals { get; init; } = [];
	/// <summary>
	/// If not set, these strings and EvidenceUrls stay null despite default!.
	/// </summary>
	public string EvidenceLevel { get; init; } = default!;
	public string RoleAssurance { get; init; } = default!;
	public string ReviewNote { get; init; } = default!;
	public string[] EvidenceUrls { get; init; } = default!;
}
