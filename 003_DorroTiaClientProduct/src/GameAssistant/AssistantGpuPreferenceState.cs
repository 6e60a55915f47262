/*
 * Holds, for one executable path, the current and high-performance AssistantValue settings plus a
 * detail string.
 */
namespace DorroTia.Client.Product.GameAssistant;

public sealed record AssistantGpuPreferenceState(
    string ExecutablePath,
    AssistantValue Current,
    AssistantValue HighPerformance,
    string Detail);
