/*
 * Defines the records that carry product session, tunnel, route and error data, and a helper for
 * parsing their timestamps. Properties marked with JsonPropertyName map to snake_case JSON keys
 * and are required, so object initializers must set them all. Properties marked JsonIgnore are
 * skipped by System.Text.Json in both directions and keep their defaults unless an initializer
 * sets them. Timestamp fields are held as strings and are meant to be converted through
 * ParseTimestamp.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using DorroTia.Client.Contracts;

namespace DorroTia.Client.Product.Services;

public sealed record ProductSessionView
{
    [JsonPropertyName("session_id")]
    public required string SessionId { get; init; }
    [JsonPropertyName("desired_state")]
    public required string DesiredState { get; init; }
    [JsonPropertyName("lifecycle_state")]
    public required string LifecycleState { get; init; }
    [JsonPropertyName("termination_reason")]
    public required string TerminationReason { get; init; }
    [JsonPropertyName("client_prefix")]
    public required string ClientPrefix { get; init; }
    [JsonPropertyName("initial_admission_deadline")]
    public required string InitialAdmissionDeadline { get; init; }
    [JsonPropertyName("created_at")]
    public required string CreatedAt { get; init; }
    [JsonPropertyName("tunnel")]
    public required ProductTunnelDescriptor Tunnel { get; init; }

    // Product-only authorization retained by the coordinator. Do not render to
    // a user and do not replace lifecycle or line-state evidence.
    [JsonIgnore]
    public JsonElement? DirectedDnsSelection { get; init; }
    [JsonIgnore]
    public SessionPacketBudget? MtuBudget { get; init; }
    [JsonIgnore]
    public ulong SessionVersion { get; init; }
    [JsonIgnore]
    public ulong EntitlementEpoch { get; init; }
    [JsonIgnore]
    public bool TerminationConfirmed { get; init; }
    [JsonIgnore]
    public string? AccountId { get; init; }
    [JsonIgnore]
    public string? DeviceId { get; init; }
    [JsonIgnore]
    public SessionLineMetrics? LineMetrics { get; init; }
    [JsonIgnore]
    public string NodeApplicationStatus { get; init; } = "UNOBSERVED";
    [JsonIgnore]
    public ulong? NodeAppliedSessionVersion { get; init; }
    [JsonIgnore]
    public JsonElement? SelectedGamePolicy { get; init; }
    [JsonIgnore]
    public string? CurrentAccessStatus { get; init; }
    [JsonIgnore]
    public AccessProtectionAdmission? CurrentAccessAdmission { get; init; }
    [JsonIgnore]
    public string? CurrentTrafficStatus { get; init; }
    [JsonIgnore]
    public AccountTrafficAdmission? CurrentTrafficAdmission { get; init; }

    /// <summary>
    /// This override replaces the record's generated ToString, which would otherwise print every
    /// property, including the tunnel key and the account and device ids.
    /// </summary>
    public override string ToString() => "[session view]";
}

public sealed record ProductTunnelDescriptor
{
    [JsonPropertyName("peer_public_key")]
    public required string PeerPublicKey { get; init; }

    [JsonPropertyName("endpoint")]
    public required string Endpoint { get; init; }
}

public sealed record ProductRoute
{
    [JsonPropertyName("route_id")]
    public required string RouteId { get; init; }
    [JsonPropertyName("display_name")]
    public required string DisplayName { get; init; }
    [JsonPropertyName("availability")]
    public required string Availability { get; init; }
    /// <summary>
    /// JsonIgnore keeps this out of the route JSON, so it stays null unless the code building the
    /// route sets it.
    /// </summary>
    [JsonIgnore]
    public string? ReadError { get; init; }
}

public sealed record ProductApiError
{
    [JsonPropertyName("code")]
    public required string Code { get; init; }

    [JsonPropertyName("retryable")]
    public required bool Retryable { get; init; }

    [JsonPropertyName("outcome")]
    public required string Outcome { get; init; }

    /// <summary>
    /// Because of JsonIgnore, this map is never filled from the error payload and stays null unless
    /// it is set in code.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyDictionary<string, string>? RouteReadErrors { get; init; }
}

public static class ProductSessionValidation
{
    /// <summary>
    /// The parse normalizes the result to UTC, and input without an offset is taken as UTC. For
    /// example, the fraction ".123456789" is cut to ".1234567" before parsing. Invalid input makes
    /// Parse throw FormatException.
    /// </summary>
    public static DateTimeOffset ParseTimestamp(string timestamp) =>
        DateTimeOffset.Parse(
            // .NET's parser accepts at most seven fractional digits, while the
            // validated instant is unchanged by truncating the eighth+ digits.
            System.Text.RegularExpressions.Regex.Replace(timestamp, @"(\.[0-9]{7})[0-9]+", "$1"),
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal);
}
