/*
 * Defines the JSON shape of a route-candidates response by mapping snake_case wire names onto an
 * immutable record. Only Status and SelectedScopeId must be present, and every other member falls
 * back to a default when absent.
 */
using System.Formats.Asn1;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using DorroTia.Client.Contracts;

namespace DorroTia.Client.Product.Services;

public sealed record RouteCandidatesResult
{
    [JsonPropertyName("default_route_strategy")]
    public string DefaultRouteStrategy { get; init; } = "fastest";

    /// <summary>
    /// Absent lists default to empty rather than null, so consumers can enumerate them without null
    /// checks.
    /// </summary>
    [JsonPropertyName("route_region_ids")]
    public IReadOnlyList<string> RouteRegionIds { get; init; } = [];

    /// <summary>
    /// Nullable, so a payload with no elapsed time stays distinguishable from zero.
    /// </summary>
    [JsonPropertyName("elapsed_ms")]
    public long? ElapsedMs { get; init; }

    [JsonPropertyName("entry_addresses")]
    public IReadOnlyList<string> EntryAddresses { get; init; } = [];

    [JsonPropertyName("continent_code")]
    public string? ContinentCode { get; init; }

    [JsonPropertyName("status")]
    public required string Status { get; init; }

    [JsonPropertyName("selected_scope_id")]
    public required string SelectedScopeId { get; init; }

    [JsonPropertyName("routes")]
    public IReadOnlyList<RouteSelectionCandidate> Routes { get; init; } = [];

    [JsonPropertyName("regions")]
    public IReadOnlyList<RouteRegion> Regions { get; init; } = [];

    /// <summary>
    /// An absent field yields an empty dictionary, not null.
    /// </summary>
    [JsonPropertyName("read_errors")]
    public IReadOnlyDictionary<string, string> ReadErrors { get; init; } =
        new Dictionary<string, string>();
}
