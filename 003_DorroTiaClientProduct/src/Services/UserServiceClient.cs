/*
 * Declares records that map JSON bodies for user sessions, node application, access protection,
 * traffic policy and session operations onto typed C# objects for System.Text.Json. Most
 * properties bind to snake_case keys through JsonPropertyName. Members marked required make
 * deserialization throw when their key is absent. Properties without required may be left out and
 * default to null.
 */
namespace DorroTia.Client.Product.Services;

using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using DorroTia.Client.Contracts;

internal sealed record UserSessionConnection {
    [JsonPropertyName("session_id")]
    public required string SessionId { get; init; }

    [JsonPropertyName("client_public_key")]
    public required string ClientPublicKey { get; init; }

    [JsonPropertyName("client_ipv4")]
    public required string ClientIPv4 { get; init; }

    [JsonPropertyName("route_id")]
    public required string RouteId { get; init; }

    [JsonPropertyName("selected_scope_id")]
    public string? SelectedScopeId { get; init; }

    /// <summary>
    /// Held as a raw JsonElement, so the policy's inner shape is not checked here; it is null when
    /// the key is missing.
    /// </summary>
    [JsonPropertyName("selected_game_policy")]
    public System.Text.Json.JsonElement? SelectedGamePolicy { get; init; }

    [JsonPropertyName("ingress_public_key")]
    public required string IngressPublicKey { get; init; }

    [JsonPropertyName("ingress_endpoint")]
    public required string IngressEndpoint { get; init; }
}

internal sealed record UserNodeApplication {
    [JsonPropertyName("status")]
    public required string Status { get; init; }

    /// <summary>
    /// Both required and nullable: the key must be present, but its value may be JSON null.
    /// </summary>
    [JsonPropertyName("session_version")]
    public required ulong? SessionVersion { get; init; }
}

internal sealed record UserAccessProtectionObservation {
    [JsonPropertyName("status")]
    public required string Status { get; init; }

    /// <summary>
    /// AccessProtectionAdmission is defined in the contracts namespace, so its JSON shape is set by
    /// that type.
    /// </summary>
    [JsonPropertyName("admission")]
    public required AccessProtectionAdmission Admission { get; init; }
}

internal sealed record UserTrafficPolicyObservation {
    [JsonPropertyName("status")]
    public required string Status { get; init; }

    [JsonPropertyName("policy")]
    public required UserTrafficPolicyResponse Policy { get; init; }
}

/// <summary>
/// No property here has JsonPropertyName, so its JSON keys come from the property names under
/// whatever naming policy the serializer options apply.
/// </summary>
internal sealed record UserSessionReference {
    public required string ID { get; init; }
    public required string UserID { get; init; }
    public required string DeviceID { get; init; }
    public required string State { get; init; }
    public required bool TerminationConfirmed { get; init; }
    public required ulong Version { get; init; }
    public required ulong EntitlementEpoch { get; init; }
    public required string InitialAdmissionDeadline { get; init; }
    public required string CreatedAt { get; init; }
    public required string ActiveAt { get; init; }
}

/// <summary>
/// Skip ignores JSON members that have no matching property, even when the serializer options are
/// set to disallow them.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Skip)]
internal sealed record UserSessionOperationResponse {
    /// <summary>
    /// Not required, so a missing key leaves this null.
    /// </summary>
    [JsonPropertyName("released_session_id")]
    public string? ReleasedSessionId { get; init; }

    [JsonPropertyName("operation_id")]
    public required string OperationId { get; init; }

    [JsonPropertyName("expected_account_version")]
    public required string ExpectedAccountVersion { get; init; }

    [JsonPropertyName("state")]
    public required string State { get; init; }

    [JsonPropertyName("termination_confirmed")]
    public required bool TerminationConfirmed { get; init; }

    /// <summary>
    /// The nested session is required and must satisfy every required member of
    /// UserSessionReference.
    /// </summary>
    [JsonPropertyName("session")]
    public required UserSessionReference Session { get; init; }
}
