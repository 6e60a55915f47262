using System.Text.Json.Serialization;

namespace DorroTia.Client.Contracts;

/// <summary>
/// Immutable carrier for the witness's public client-version answer. It
/// encodes one of three ownership states: configured and current, configured
/// and suggested, or unconfigured.
/// </summary>
public sealed record ClientVersionSnapshot
{
    /// <summary>Desktop platform label from witness policy ownership</summary>
    [JsonPropertyName("platform")]
    public string Platform { get; init; } = "";

    /// <summary>
    /// Current client version.
    /// </summary>
    [JsonPropertyName("client_version")]
    public string ClientVersion { get; init; } = "";

    /// <summary>Witness ownership bit for the configured or unconfigured branch</summary>
    [JsonPropertyName("configured")]
    public bool Configured { get; init; }

    /// <summary>
    /// Witness ownership state among UNKNOWN, UNCONFIGURED, CURRENT, SUGGESTED
    /// and RETIRED. An absent field leaves UNKNOWN and is therefore a read
    /// fault for the view.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; init; } = "UNKNOWN";

    /// <summary>
    /// Candidate release destination owned by the witness.
    /// </summary>
    [JsonPropertyName("update_url")]
    public string UpdateUrl { get; init; } = "";

    /// <summary>
    /// True when the snapshot is configured and its status is RETIRED.
    /// </summary>
    [JsonIgnore]
    public bool IsRetired => Configured && Status == "RETIRED";

    /// <summary>
    /// True when the status is none of UNCONFIGURED, CURRENT, SUGGESTED or RETIRED.
    /// </summary>
    [JsonIgnore]
    public bool ReadFailed => Status is not "UNCONFIGURED" and not "CURRENT" and not "SUGGESTED" and not "RETIRED";
}
