/*
 * Holds what one provider's replay inspection found: the saved switch, how the read went, and
 * flags for which changes are allowed. ReplayInspection groups that evidence for several
 * providers.
 */
namespace DorroTia.Client.Product.GameAssistant;

public sealed record ReplayProviderEvidence(
    string Provider, bool? ConfigurationEnabled, ReplayReadStatus ReadStatus,
    string Detail, string SourceUrl, string? SettingsUri = null)
{
    /// <summary>
    /// Fixed at "Unknown" and not derived from any other field.
    /// </summary>
    public string SameGameCapture => "Unknown";
    public bool CanSetInstantReplay { get; init; }
    public bool CanDisableSavedConfiguration { get; init; }
    public ReplayConfigurationEvidenceKind EvidenceKind { get; init; }
    public bool HasConflictingCaptureConfiguration { get; init; }
    /// <summary>The saved switch as a setting value; anything but a successful read throws the detail.</summary>
    internal AssistantValue SavedSetting() => ReadStatus == ReplayReadStatus.Read && ConfigurationEnabled is { } enabled
        ? new(enabled ? "true" : "false", enabled ? "开启" : "关闭") : throw new InvalidOperationException(Detail);
}

public sealed record ReplayInspection(IReadOnlyList<ReplayProviderEvidence> Providers);
