/*
 * Declares status enums and interfaces for replay capture settings: reading and writing the
 * setting, finding an endpoint, inspecting state, reading registry preferences by hive, path and
 * name, and reading or disabling saved configurations keyed by a provider string.
 */
using System.ServiceProcess;
using System.Text.Json;
using Microsoft.Win32;
using DorroTia.Client.Product.Recognition;

namespace DorroTia.Client.Product.GameAssistant;

public enum ReplayReadStatus
{ Read, Unknown, Unavailable, Unsupported, AccessDenied }

public enum ReplayConfigurationEvidenceKind
{ ProviderReported, StoredPreference }

internal enum ReplayPreferenceReadStatus
{ Read, Missing, Invalid, AccessDenied, Unavailable, Unsupported }

public interface IReplaySettings
{
    Task<AssistantValue> ReadSettingAsync(CancellationToken token = default);
    /// <summary>
    /// The caller passes the value it expects to be current alongside the new one.
    /// </summary>
    Task WriteSettingAsync(AssistantValue expected, AssistantValue next,
        CancellationToken token = default);
}

public interface IReplayEndpointDiscovery
{
    /// <summary>
    /// The result is nullable, so callers must handle a null Uri.
    /// </summary>
    Task<Uri?> FindEndpointAsync(CancellationToken token);
}

public interface IReplayInspector
{
    Task<ReplayInspection> InspectAsync(CancellationToken token = default);
}

internal interface IReplayPreferenceRegistry
{
    ReplayPreferenceValue Read(RegistryHive hive, string path, string name);
}

internal interface IReplayPreferenceWriter
{
    /// <summary>
    /// Takes the expected preference value with the path and name.
    /// </summary>
    void DisableCurrentUser(string path, string name,
        ReplayPreferenceValue expected);
}

public interface IReplaySavedConfigurationSettings
{
    Task<AssistantValue> ReadSavedConfigurationAsync(string provider,
        CancellationToken token = default);
    Task DisableSavedConfigurationAsync(string provider,
        AssistantValue expected, CancellationToken token = default);
}
