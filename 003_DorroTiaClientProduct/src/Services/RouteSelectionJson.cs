/*
 * Defines the JSON shapes for route selection candidates and their measured quality, mapping
 * snake_case wire names onto records through System.Text.Json attributes. Each candidate's route
 * id, path id and path version are combined by Identity into one value-equal key. Both observed_at
 * fields go through ObservationTimeJsonConverter, so a malformed time fails deserialization with a
 * JsonException.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DorroTia.Client.Product.Services;

/// <summary>
/// Record equality compares all three strings, so the same route on a new path version is a
/// different identity.
/// </summary>
public sealed record RouteCandidateIdentity(string RouteId, string PathId, string PathVersion);

public sealed record RouteRegion([property: JsonPropertyName("region_id")] string RegionId,
    [property: JsonPropertyName("display_name")] string DisplayName)
{
    /// <summary>
    /// Defaults to an empty array, so an absent field reads as empty rather than null.
    /// </summary>
    [JsonPropertyName("related_region_ids")]
    public IReadOnlyList<string> RelatedRegionIds { get; init; } = Array.Empty<string>();
}

/// <summary>
/// System.Text.Json rejects a payload that lacks any of the required properties, while the other
/// fields fall back to null or zero.
/// </summary>
public sealed record RouteSelectionCandidate
{
    [JsonPropertyName("id")]
    public required string RouteId { get; init; }

    [JsonPropertyName("name")]
    public required string Name { get; init; }

    [JsonPropertyName("path_id")]
    public required string PathId { get; init; }

    [JsonPropertyName("path_version")]
    public required string PathVersion { get; init; }

    [JsonPropertyName("exit_region_id")]
    public string? ExitRegionId { get; init; }

    [JsonPropertyName("continent")]
    public string? Continent { get; init; }

    [JsonPropertyName("country")]
    public string? Country { get; init; }

    [JsonPropertyName("city")]
    public string? City { get; init; }

    [JsonPropertyName("hop_count")]
    public int HopCount { get; init; }

    [JsonPropertyName("priority_score")]
    public double PriorityScore { get; init; }

    [JsonPropertyName("estimate")]
    public RouteCandidateEstimate? Estimate { get; init; }

    [JsonPropertyName("entry_address")]
    public string? EntryAddress { get; init; }

    [JsonPropertyName("exit_quality")]
    public RouteExitQualitySummary? ExitQuality { get; init; }

    /// <summary>
    /// Built anew on each read and kept out of serialized output.
    /// </summary>
    [JsonIgnore]
    public RouteCandidateIdentity Identity => new(RouteId, PathId, PathVersion);
}

/// <summary>
/// Every field is nullable, so a missing measurement stays null, whereas RouteExitQualitySummary
/// reads missing numbers as zero.
/// </summary>
public sealed record RouteCandidateEstimate
{
    [JsonPropertyName("rtt_ms")]
    public double? RttMs { get; init; }

    [JsonPropertyName("loss_rate")]
    public double? LossRate { get; init; }

    [JsonPropertyName("observed_at")]
    [JsonConverter(typeof(ObservationTimeJsonConverter))]
    public DateTimeOffset? ObservedAt { get; init; }
}

public sealed record RouteExitQualitySummary
{
    [JsonPropertyName("score_rtt_ms")]
    public double ScoreRttMs { get; init; }

    [JsonPropertyName("loss_rate")]
    public double LossRate { get; init; }

    [JsonPropertyName("observed_at")]
    [JsonConverter(typeof(ObservationTimeJsonConverter))]
    public DateTimeOffset? ObservedAt { get; init; }
}

/// <summary>
/// Reads an observed_at time: null stays null, a string is parsed as a UTC timestamp with extra
/// fraction digits truncated, and any other token is malformed.
/// </summary>
public sealed class ObservationTimeJsonConverter : JsonConverter<DateTimeOffset?>
{
    /// <summary>
    /// Lets null tokens and null values reach Read and Write, which handle them explicitly.
    /// </summary>
    public override bool HandleNull => true;

    public override DateTimeOffset? Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
    {
        if (reader.TokenType == System.Text.Json.JsonTokenType.Null) return null;
        // Numbers, booleans and other non-string tokens are rejected here.
        if (reader.TokenType != System.Text.Json.JsonTokenType.String) throw new System.Text.Json.JsonException();
        // A FormatException from parsing is rethrown as a JsonException with the original as inner
        // exception, so callers catch one exception type.
        try { return ProductSessionValidation.ParseTimestamp(reader.GetString()!); }
        catch (FormatException exception) { throw new System.Text.Json.JsonException(null, exception); }
    }

    public override void Write(System.Text.Json.Utf8JsonWriter writer, DateTimeOffset? value, System.Text.Json.JsonSerializerOptions options)
    {
        if (value is { } time) writer.WriteStringValue(time);
        else writer.WriteNullValue();
    }
}
