/*
 * Result of a start check: a flag plus the blocker messages that explain it.
 */
namespace DorroTia.Client.Core;

public sealed record Readiness(bool CanStart, IReadOnlyList<string> Blockers);
