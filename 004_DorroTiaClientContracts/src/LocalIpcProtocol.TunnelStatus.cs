/*
 * Defines the JSON contracts for reporting a managed tunnel's status, its disconnect reasons, its
 * binding and its diagnostic events over local IPC, and the one serializer configuration used to
 * read and write them. ManagedTunnelStatus nests the binding snapshot, and DiagnosticsSnapshot
 * holds a list of events. Callers go through LocalIpcJson.Serialize and Deserialize, which share a
 * single options instance with camel-case names, strict syntax and a rule that omits the default
 * selection mode.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace DorroTia.Client.Contracts;

public sealed record ManagedTunnelStatus
{
    public SessionMtuReading Mtu { get; init; } = SessionMtuReading.Degraded(-1);
    /// <summary>
    /// Properties marked WhenWritingNull are left out of the JSON when null. Unmarked nullable
    /// properties such as OperationLocalIdentityId are written as an explicit null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public UserSessionStatus? UserSession { get; init; }
    public bool ProcessObserverAvailable { get; init; }
    /// <summary>
    /// A value of "Manual" is not written (see the modifier in CreateOptions). A reader that finds
    /// the property missing falls back to this initializer, so the value survives a round trip.
    /// </summary>
    public string SelectionMode { get; init; } = "Manual";
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PolicyBindingRef { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ProcessObservation { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? SelectedProcessPacketCommitted { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? SelectedProcessReturnObserved { get; init; }
    /// <summary>
    /// Because the property is required, deserializing JSON that lacks runtimeState fails with a
    /// JsonException.
    /// </summary>
    public required string RuntimeState { get; init; }
    public string? OperationLocalIdentityId { get; init; }
    public ManagedTunnelBindingSnapshot? Binding { get; init; }
    public required IReadOnlyList<string> SelectedApplications { get; init; }
    public string? LastDisconnectReason { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AccessProtectionMode { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AccessProtectionState { get; init; }
    public bool AuthenticatedReturnObserved { get; init; }
}

public static class ManagedTunnelDisconnectReason
{
    public const string PolicyRevoked = "PolicyRevoked";
    public const string NetworkCloseUnconfirmed = "NetworkCloseUnconfirmed";
    public const string EntryConnectionTimeout = "EntryConnectionTimeout";
    public const string LineConnectionLost = "LineConnectionLost";
    public const string RouteUnavailable = "RouteUnavailable";
    public const string SystemPowerTransition = "SystemPowerTransition";

    /// <summary>
    /// Returns true only for the three line-level reasons. A null reason returns false.
    /// </summary>
    public static bool IsLineFailure(string? reason) =>
        reason == EntryConnectionTimeout ||
        reason == LineConnectionLost ||
        reason == RouteUnavailable;

    /// <summary>
    /// A null reason counts as known, meaning no disconnect was recorded. Matching is ordinal and
    /// case-sensitive, so "policyrevoked" returns false.
    /// </summary>
    public static bool IsKnown(string? reason) =>
        reason is null ||
        reason == SystemPowerTransition ||
        reason == PolicyRevoked ||
        reason == NetworkCloseUnconfirmed ||
        IsLineFailure(reason);
}

public sealed record ManagedTunnelBindingSnapshot
{
    public required string SessionId { get; init; }
    public required string ClientIPv4 { get; init; }
    public required string PeerPublicKey { get; init; }
    public required string EndpointIPv4 { get; init; }
    public required int EndpointPort { get; init; }
}

public sealed record DiagnosticsSnapshot
{
    public required IReadOnlyList<DiagnosticEvent> Events { get; init; }
}

public sealed record DiagnosticEvent
{
    /// <summary>
    /// Sequence is not required, so an event without it deserializes with 0.
    /// </summary>
    public long Sequence { get; init; }
    public required DateTimeOffset AtUtc { get; init; }
    public required string Message { get; init; }
}

public static class LocalIpcJson
{
    public static JsonSerializerOptions Options { get; } = CreateOptions();

    public static byte[] Serialize<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, Options);

    /// <summary>
    /// Input that is the literal JSON null throws here instead of returning null, so callers never
    /// receive a null T.
    /// </summary>
    public static T Deserialize<T>(ReadOnlySpan<byte> utf8Json) =>
        JsonSerializer.Deserialize<T>(utf8Json, Options) ?? throw new JsonException("The JSON value was null.");

    static JsonSerializerOptions CreateOptions() =>
        new()
        {
            TypeInfoResolver = new DefaultJsonTypeInfoResolver
            {
                Modifiers =
                {
                    static info =>
                    {
                        // The modifier runs for every type contract the resolver builds, and it
                        // changes only ManagedTunnelStatus.
                        if (info.Type != typeof(ManagedTunnelStatus))
                        {
                            return;
                        }

                        // The name compared here is the camel-cased JSON name. Single throws if
                        // that name changes. Equals compares strings ordinally, so "manual" is
                        // still written.
                        info.Properties.Single(p => p.Name == "selectionMode").ShouldSerialize =
                            static (_, value) => !Equals(value, "Manual");
                    },
                },
            },
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = false,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
            AllowTrailingCommas = false,
            ReadCommentHandling = JsonCommentHandling.Disallow,
            Converters =
            {
                new LocalIpcOperationConverter(),
                new JsonStringEnumConverter(null, allowIntegerValues: false),
            },
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Default,
        };
}
