/*
 * Defines the vocabulary and boundaries of a game assistant that inspects a machine, reads and
 * writes settings and previews display changes. Enums name action kinds, finding states, preview
 * decisions, outcomes, power supply states and setting kinds. Interfaces split the work among
 * system access, display previews with a timed decision wait, a journal store with an Acquire
 * handle, OEM power and WMI access, per-executable GPU preferences, and a power recovery child
 * that is sent requests and read for replies.
 */
using System.Linq.Expressions;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace DorroTia.Client.Product.GameAssistant;

public enum AssistantActionKind
{ ReversibleChange, DisplayPreview, SettingsLink, SavedConfigurationChange }
public enum AssistantFindingStatus
{ ActionAvailable, Healthy, Unknown, SelectionRequired, Blocked }
/// <summary>
/// Expired and Abandoned sit beside Confirmed and Cancelled, so a preview can end without an
/// explicit choice.
/// </summary>
public enum AssistantPreviewDecision { Confirmed, Cancelled, Expired, Abandoned }
/// <summary>
/// Covers applying and restoring a change, the steps of a preview, saved configurations, and the
/// ways an action can be refused, blocked or collide with another change.
/// </summary>
public enum AssistantOutcomeStatus
{ Applied, Restored, AlreadyRestored, PreviewStarted, Confirmed,
  SettingsRequired, Rejected, Conflict, Failed, ConfigurationSaved,
  ConflictRetained, Blocked }
public enum AssistantPowerSupply
{ Unknown, NotPresent, Adequate, DischargingOnSupply }
/// <summary>
/// Lists the replay capture sources beside the display, power and per-game GPU preference settings.
/// </summary>
public enum AssistantSettingKind
{ PowerOverlay, DisplayMode, DisplayRegistryMode, NvidiaInstantReplay,
  XboxHistoricalCapture, AmdInstantReplay, GameGpuPreference, OemPowerMode }

public interface IAssistantDisplayControl
{
    Task<AssistantPreviewDecision> WaitForDecisionAsync(
        TimeSpan timeout, CancellationToken token);
    Task PublishAsync(AssistantDisplayReply reply, CancellationToken token);
}

public interface IAssistantPowerLifetimeControl
{
    Task WaitForParentExitOrDisconnectAsync(CancellationToken token);
    Task PublishReadyAsync(CancellationToken token);
    Task PublishResultAsync(AssistantActionResult result,
        CancellationToken token);
}

public interface IAssistantDisplayPreviewHost
{
    Task<AssistantActionResult> BeginAsync(AssistantDisplayRequest request,
        CancellationToken token);
    Task<AssistantActionResult> ConfirmAsync(string previewId,
        CancellationToken token);
    Task<AssistantActionResult> RevertAsync(string previewId,
        CancellationToken token);
}

public interface IAssistantJournalStore
{
    /// <summary>
    /// Acquire hands back an IDisposable, so whatever it takes is released by disposing that
    /// handle; Load and Save are declared apart from it.
    /// </summary>
    IDisposable Acquire();
    AssistantJournal Load();
    void Save(AssistantJournal journal);
}

public interface IAssistantOemPower
{
    AssistantOemPowerState Inspect();
    AssistantValue Read(string target);
    void Write(string target, AssistantValue expected, AssistantValue value);
}

public interface IAssistantPowerRecoveryHost
{
    Task EnsureStartedAsync(CancellationToken token);
    Task StopAsync(CancellationToken token);
}

/// <summary>
/// Extends IDisposable, so its owner must dispose it; ReadReplyAsync returns a nullable reply that
/// callers must handle.
/// </summary>
internal interface IAssistantPowerRecoveryChild : IDisposable
{
    bool HasExited { get; }
    Task SendAsync(AssistantPowerRecoveryRequest request,
        CancellationToken token);
    Task<AssistantPowerRecoveryReply?> ReadReplyAsync();
    void CloseInput();
    Task WaitForExitAsync();
}

public interface IAssistantPowerSystem
{
    Task<AssistantPowerState> InspectPowerAsync(CancellationToken token);
}

internal interface IAssistantPowerProbe
{
    Task<AssistantPowerObservation> InspectAsync(CancellationToken token);
}

internal interface IEffectivePowerNotifications
{
    /// <summary>
    /// Each registration of an int callback returns an IDisposable.
    /// </summary>
    IDisposable Register(Action<int> receive);
}

public interface IAssistantSystem
{
    Task<AssistantMachineState> InspectAsync(string selectedExecutablePath,
        CancellationToken token);
    Task<AssistantValue> ReadAsync(AssistantSetting setting,
        CancellationToken token = default);
    /// <summary>
    /// Like the OEM power and GPU preference writers, this takes the expected current value beside
    /// the new one.
    /// </summary>
    Task WriteAsync(AssistantSetting setting, AssistantValue expected,
        AssistantValue value, CancellationToken token = default);
}

internal interface IGameGpuPreference
{
    AssistantGpuPreferenceState Inspect(string executablePath);
    AssistantValue Read(string executablePath);
    void Write(string executablePath, AssistantValue expected,
        AssistantValue value);
}

internal interface IGameGpuPreferenceStore
{
    (bool Exists, string? Text) Read(string executablePath);
    /// <summary>
    /// Takes an exists flag with the text, mirroring the (Exists, Text) tuple that Read returns.
    /// </summary>
    void Write(string executablePath, bool exists, string text);
}

internal interface IOemWmi : IDisposable
{
    OemMachine Machine();
    bool HasMethod(string className, string method);
    /// <summary>
    /// Input defaults to null and argument to 0, so callers may omit both.
    /// </summary>
    int Call(string className, string method, string output,
        string? input = null, uint argument = 0);
}
