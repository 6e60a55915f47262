/*
 * Immutable records for a detected finding and the previewed actions that could resolve it.
 */
namespace DorroTia.Client.Product.GameAssistant;

public sealed record AssistantActionPreview(string Id, string FindingId, string Title, string Target, string OldValue, string NewValue, string Cost, AssistantActionKind Kind, string? SettingsUri = null)
{ public bool IncludeInOneClickByDefault { get; init; } = true; }

public sealed record AssistantFinding(string Id, string Title, string Detail, AssistantFindingStatus Status, bool Dismissed, IReadOnlyList<AssistantActionPreview> Actions)
{ public string? Summary { get; init; } }
