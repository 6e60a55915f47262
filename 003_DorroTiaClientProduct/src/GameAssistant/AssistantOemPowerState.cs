/*
 * Immutable snapshot of one vendor power-mode probe, passed to assistant callers.
 */
namespace DorroTia.Client.Product.GameAssistant;

public sealed record AssistantOemPowerState(string Provider, string Target, AssistantValue? Current, AssistantValue? Performance, bool CanRestore, bool? AdapterFitForOverclocking, string Detail);
