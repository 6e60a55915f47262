/*
 * JSON form, with snake_case names, of one probe round's result; every member must be set when the
 * record is created.
 */
using System.Text.Json.Serialization;

namespace DorroTia.Client.Contracts;

/// <summary>Client-generated fact that the entry answered one exact MTU ICMP.</summary>
public sealed record SessionAccessMtuProbe
{
    [JsonPropertyName("round_id")]
    public required string RoundId { get; init; }

    [JsonPropertyName("max_outer_ipv4")]
    public required int MaxOuterIpv4 { get; init; }

    [JsonPropertyName("entry_backend")]
    public required string EntryBackend { get; init; }

    [JsonPropertyName("carrier_inner_ipv4")]
    public required int CarrierInnerIpv4 { get; init; }

    /// <summary>
    /// Fixed text keeps logs and string interpolation from printing the probe's values.
    /// </summary>
    public override string ToString() => "[access MTU probe]";
}
