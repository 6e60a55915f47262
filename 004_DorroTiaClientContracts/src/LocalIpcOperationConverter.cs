/*
 * Converts LocalIpcOperation to and from a JSON string, with one switch per direction that lists
 * each named operation explicitly instead of using numeric values. Read accepts only string tokens
 * and maps every unrecognized label to Unknown. Write emits the member name and falls back to
 * "Unknown" for anything it does not list. Because nameof binds each wire label to the member
 * identifier, renaming a member changes both the label accepted and the label written. An
 * operation added to the enum needs an arm in both switches; otherwise it reads as Unknown and is
 * written as "Unknown".
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorroTia.Client.Contracts;

// Enum names are the stable wire vocabulary. Converting unknown labels to
// Unknown preserves safe-enum handling of older or future peers.
internal sealed class LocalIpcOperationConverter : JsonConverter<LocalIpcOperation>
{
    /// <summary>
    /// For example, "GetDiagnostics" yields GetDiagnostics, while "getDiagnostics" or "Reboot"
    /// yields Unknown, because string patterns compare exactly, including case.
    /// </summary>
    public override LocalIpcOperation Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Numbers, booleans, objects, arrays and JSON null are all non-string tokens. A numeric
        // enum value such as 5 is therefore refused with JsonException rather than mapped to
        // Unknown.
        if (reader.TokenType != JsonTokenType.String)
        {
            throw new JsonException("Operation must be a string.");
        }

        // Since a null token was already rejected, GetString yields a real string here. Only a
        // failed exact match falls to the discard arm, so a string token never makes Read throw.
        return reader.GetString() switch
        {
            nameof(LocalIpcOperation.AttachClientLifetime) => LocalIpcOperation.AttachClientLifetime,
            nameof(LocalIpcOperation.GetServiceStatus) => LocalIpcOperation.GetServiceStatus,
            nameof(LocalIpcOperation.GetGameSessions) => LocalIpcOperation.GetGameSessions,
            nameof(LocalIpcOperation.GetGameRuleContent) => LocalIpcOperation.GetGameRuleContent,
            nameof(LocalIpcOperation.ConfigureGameOptimization) => LocalIpcOperation.ConfigureGameOptimization,
            nameof(LocalIpcOperation.GetGameOptimization) => LocalIpcOperation.GetGameOptimization,
            nameof(LocalIpcOperation.ConfigureGameMonitoring) => LocalIpcOperation.ConfigureGameMonitoring,
            nameof(LocalIpcOperation.GetGameMonitoring) => LocalIpcOperation.GetGameMonitoring,
            nameof(LocalIpcOperation.GetGameMonitoringReport) => LocalIpcOperation.GetGameMonitoringReport,
            nameof(LocalIpcOperation.GetGameMonitoringHistory) => LocalIpcOperation.GetGameMonitoringHistory,
            nameof(LocalIpcOperation.CheckGameGpu) => LocalIpcOperation.CheckGameGpu,
            nameof(LocalIpcOperation.GetDiagnostics) => LocalIpcOperation.GetDiagnostics,
            nameof(LocalIpcOperation.ClearMtuCache) => LocalIpcOperation.ClearMtuCache,
            nameof(LocalIpcOperation.PrepareConnectionIdentity) => LocalIpcOperation.PrepareConnectionIdentity,
            nameof(LocalIpcOperation.DestroyConnectionIdentity) => LocalIpcOperation.DestroyConnectionIdentity,
            nameof(LocalIpcOperation.GetConnectionIdentityStatus) => LocalIpcOperation.GetConnectionIdentityStatus,
            nameof(LocalIpcOperation.StartUserSession) => LocalIpcOperation.StartUserSession,
            nameof(LocalIpcOperation.StopUserSession) => LocalIpcOperation.StopUserSession,
            nameof(LocalIpcOperation.RefreshUserSessionCredentials) => LocalIpcOperation.RefreshUserSessionCredentials,
            nameof(LocalIpcOperation.StopManagedTunnel) => LocalIpcOperation.StopManagedTunnel,
            nameof(LocalIpcOperation.SetSelectedApplications) => LocalIpcOperation.SetSelectedApplications,
            nameof(LocalIpcOperation.GetManagedTunnelStatus) => LocalIpcOperation.GetManagedTunnelStatus,
            nameof(LocalIpcOperation.GetProcessGameInstances) => LocalIpcOperation.GetProcessGameInstances,
            nameof(LocalIpcOperation.GetProcessGames) => LocalIpcOperation.GetProcessGames,
            nameof(LocalIpcOperation.InspectProcessGame) => LocalIpcOperation.InspectProcessGame,
            nameof(LocalIpcOperation.SynchronizeProcessGames) => LocalIpcOperation.SynchronizeProcessGames,
            nameof(LocalIpcOperation.GetProcessRulesSynchronization) => LocalIpcOperation.GetProcessRulesSynchronization,
            nameof(LocalIpcOperation.BindProcessGame) => LocalIpcOperation.BindProcessGame,
            _ => LocalIpcOperation.Unknown
        };
    }

    /// <summary>
    /// Write mirrors Read arm for arm, so every listed operation round-trips: GetServiceStatus is
    /// written as "GetServiceStatus" and read back unchanged.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, LocalIpcOperation value, JsonSerializerOptions options)
    {
        // The discard arm covers Unknown and any value cast from an undefined number. For example,
        // (LocalIpcOperation)999 is written as "Unknown" instead of throwing or emitting a number.
        // Reading that back gives Unknown, so such values do not survive a round trip.
        writer.WriteStringValue(value switch
        {
            LocalIpcOperation.AttachClientLifetime => nameof(LocalIpcOperation.AttachClientLifetime),
            LocalIpcOperation.GetServiceStatus => nameof(LocalIpcOperation.GetServiceStatus),
            LocalIpcOperation.GetGameSessions => nameof(LocalIpcOperation.GetGameSessions),
            LocalIpcOperation.GetGameRuleContent => nameof(LocalIpcOperation.GetGameRuleContent),
            LocalIpcOperation.ConfigureGameOptimization => nameof(LocalIpcOperation.ConfigureGameOptimization),
            LocalIpcOperation.GetGameOptimization => nameof(LocalIpcOperation.GetGameOptimization),
            LocalIpcOperation.ConfigureGameMonitoring => nameof(LocalIpcOperation.ConfigureGameMonitoring),
            LocalIpcOperation.GetGameMonitoring => nameof(LocalIpcOperation.GetGameMonitoring),
            LocalIpcOperation.GetGameMonitoringReport => nameof(LocalIpcOperation.GetGameMonitoringReport),
            LocalIpcOperation.GetGameMonitoringHistory => nameof(LocalIpcOperation.GetGameMonitoringHistory),
            LocalIpcOperation.CheckGameGpu => nameof(LocalIpcOperation.CheckGameGpu),
            LocalIpcOperation.GetDiagnostics => nameof(LocalIpcOperation.GetDiagnostics),
            LocalIpcOperation.ClearMtuCache => nameof(LocalIpcOperation.ClearMtuCache),
            LocalIpcOperation.PrepareConnectionIdentity => nameof(LocalIpcOperation.PrepareConnectionIdentity),
            LocalIpcOperation.DestroyConnectionIdentity => nameof(LocalIpcOperation.DestroyConnectionIdentity),
            LocalIpcOperation.GetConnectionIdentityStatus => nameof(LocalIpcOperation.GetConnectionIdentityStatus),
            LocalIpcOperation.StartUserSession => nameof(LocalIpcOperation.StartUserSession),
            LocalIpcOperation.StopUserSession => nameof(LocalIpcOperation.StopUserSession),
            LocalIpcOperation.RefreshUserSessionCredentials => nameof(LocalIpcOperation.RefreshUserSessionCredentials),
            LocalIpcOperation.StopManagedTunnel => nameof(LocalIpcOperation.StopManagedTunnel),
            LocalIpcOperation.SetSelectedApplications => nameof(LocalIpcOperation.SetSelectedApplications),
            LocalIpcOperation.GetManagedTunnelStatus => nameof(LocalIpcOperation.GetManagedTunnelStatus),
            LocalIpcOperation.GetProcessGameInstances => nameof(LocalIpcOperation.GetProcessGameInstances),
            LocalIpcOperation.GetProcessGames => nameof(LocalIpcOperation.GetProcessGames),
            LocalIpcOperation.InspectProcessGame => nameof(LocalIpcOperation.InspectProcessGame),
            LocalIpcOperation.SynchronizeProcessGames => nameof(LocalIpcOperation.SynchronizeProcessGames),
            LocalIpcOperation.GetProcessRulesSynchronization => nameof(LocalIpcOperation.GetProcessRulesSynchronization),
            LocalIpcOperation.BindProcessGame => nameof(LocalIpcOperation.BindProcessGame),
            _ => nameof(LocalIpcOperation.Unknown)
        });
    }
}
