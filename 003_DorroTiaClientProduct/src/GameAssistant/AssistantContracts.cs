/*
 * Immutable contracts for assistant checkups, action results and power state; checkups and action
 * results can both carry an optional display preview with an expiry time.
 */
using System.Text.Json.Serialization;

namespace DorroTia.Client.Product.GameAssistant;

public sealed record AssistantDisplayPreview(string Id, string ActionId, DateTimeOffset ExpiresAt, string OldValue, string NewValue);
public sealed record AssistantCheckup(string SelectedExecutablePath, IReadOnlyList<AssistantFinding> Findings, bool HasRecovery, AssistantDisplayPreview? PendingDisplayPreview = null);
public sealed record AssistantActionOutcome(string ActionId, AssistantOutcomeStatus Status, string Message);
public sealed record AssistantActionResult(bool Success, string Summary, IReadOnlyList<AssistantActionOutcome> Outcomes, bool HasRecovery, AssistantDisplayPreview? PendingDisplayPreview = null);
/// <summary>
/// Kind is written to and read from JSON as its enum member name, not its number.
/// </summary>
public sealed record AssistantSetting([property: JsonConverter(typeof(JsonStringEnumConverter<AssistantSettingKind>))] AssistantSettingKind Kind, string Target);
public sealed record AssistantValue(string RawValue, string DisplayValue);
/// <summary>
/// Derives from InvalidOperationException, so handlers catching that base type also catch it.
/// </summary>
public sealed class AssistantWriteNotStartedException(string message) : InvalidOperationException(message);
public sealed record AssistantPowerState(bool? OnAcPower, Guid? Overlay, string Detail)
{
    /// <summary>
    /// Defaults to Unknown when an object initializer leaves it unset.
    /// </summary>
    public AssistantPowerObservation Observation { get; init; } = AssistantPowerObservation.Unknown;
    public AssistantOemPowerState? Oem { get; init; }
}
