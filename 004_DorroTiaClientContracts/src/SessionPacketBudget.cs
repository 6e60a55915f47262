/*
 * JSON form, with snake_case names, of a session's measured packet budget: identifiers, status,
 * inner and outer IPv4 MTU figures for each direction, and the bytes reserved for replication with
 * their placement. The string members and the reservation must be set at creation, while the MTU
 * figures and the nested access probe may stay null.
 */
using System.Text.Json.Serialization;

namespace DorroTia.Client.Contracts;

/// <summary>Client-measured mutable access endpoint MTU evidence.</summary>
public sealed record SessionPacketBudget
{
    [JsonPropertyName("contract")]
    public required string Contract { get; init; }

    [JsonPropertyName("session_id")]
    public required string SessionId { get; init; }

    [JsonPropertyName("budget_id")]
    public required string BudgetId { get; init; }

    [JsonPropertyName("status")]
    public required string Status { get; init; }

    [JsonPropertyName("uplink_inner_ipv4")]
    public int? UplinkInnerIpv4 { get; init; }

    [JsonPropertyName("downlink_inner_ipv4")]
    public int? DownlinkInnerIpv4 { get; init; }

    [JsonPropertyName("reserved_replication_bytes")]
    public required int ReservedReplicationBytes { get; init; }

    [JsonPropertyName("replication_placement")]
    public required string ReplicationPlacement { get; init; }

    [JsonPropertyName("access_uplink_outer_ipv4")]
    public int? AccessUplinkOuterIpv4 { get; init; }

    [JsonPropertyName("access_downlink_outer_ipv4")]
    public int? AccessDownlinkOuterIpv4 { get; init; }

    [JsonPropertyName("access_probe")]
    public SessionAccessMtuProbe? AccessProbe { get; init; }

    /// <summary>
    /// Fixed text keeps the budget's values out of logs.
    /// </summary>
    public override string ToString() => "[session packet budget]";
}
