/*
 * Records that System.Text.Json binds to snake_case account-service payloads: login result, error
 * body, route list and current-session snapshot. Attributes fix the wire names.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using DorroTia.Client.Contracts;

namespace DorroTia.Client.Product.Services;

internal sealed record UserLoginResponse
{
    [JsonPropertyName("token")] public required string Token { get; init; }

    [JsonPropertyName("device_id")] public required string DeviceId { get; init; }

    [JsonPropertyName("login_validity")] public required string LoginValidity { get; init; }

    /// <summary>
    /// A record's generated ToString would print the token and device id, so this fixed text keeps
    /// them out of logs.
    /// </summary>
    public override string ToString() => "[redacted user login response]";
}

internal sealed record UserErrorResponse
{
    [JsonPropertyName("error")] public required string Error { get; init; }

    /// <summary>
    /// Only Error is required; Outcome, route id and read error stay null when the service omits
    /// them.
    /// </summary>
    [JsonPropertyName("outcome")] public string? Outcome { get; init; }

    [JsonPropertyName("route_id")] public string? RouteId { get; init; }

    [JsonPropertyName("read_error")] public string? ReadError { get; init; }
}

internal sealed record UserRouteListResponse
{
    [JsonPropertyName("routes")] public List<UserRouteResponse>? Routes { get; init; }

    /// <summary>
    /// Routes and ReadErrors may each be absent and then come back null.
    /// </summary>
    [JsonPropertyName("read_errors")]
    public Dictionary<string, string>? ReadErrors { get; init; }
}

internal sealed record UserRouteResponse
{
    [JsonPropertyName("id")] public required string ID { get; init; }

    [JsonPropertyName("name")] public required string Name { get; init; }
}

internal sealed record UserCurrentSessionResponse
{
    /// <summary>
    /// Kept as a raw JsonElement so its shape is not fixed here; a missing property leaves it null.
    /// </summary>
    [JsonPropertyName("game_domain_dns")]
    public JsonElement? DirectedDnsSelection { get; init; }

    [JsonPropertyName("mtu_budget")]
    public SessionPacketBudget? MtuBudget { get; init; }

    [JsonPropertyName("line_metrics")]
    public JsonElement? LineMetrics { get; init; }

    /// <summary>
    /// Ignored by the serializer, so it is never read from the payload and must be set by whoever
    /// builds the record, for example with a with-expression.
    /// </summary>
    [JsonIgnore]
    public TimeSpan ReadDuration { get; init; }

    [JsonIgnore]
    public long? ReadCompletedTimestamp { get; init; }

    [JsonPropertyName("end_reason")]
    public string? EndReason { get; init; }

    /// <summary>
    /// Required members make deserialization throw a JsonException when the property is missing
    /// from the response.
    /// </summary>
    [JsonPropertyName("contract")]
    public required string Contract { get; init; }

    [JsonPropertyName("current_session")]
    public required UserSessionReference CurrentSession { get; init; }

    [JsonPropertyName("connection")]
    public UserSessionConnection? Connection { get; init; }

    [JsonPropertyName("node_application")]
    public required UserNodeApplication NodeApplication { get; init; }

    [JsonPropertyName("access_protection")]
    public required UserAccessProtectionObservation AccessProtection { get; init; }

    [JsonPropertyName("traffic_policy")]
    public required UserTrafficPolicyObservation TrafficPolicy { get; init; }
}
