/*
 * JSON contract records for an access-protection admission, the grant it carries and an optional
 * replication profile. An admission is valid when its status is not "ADMITTED", or when its
 * grant's session id matches its own. Its remaining_ms value becomes a countdown budget, clamped
 * to 0–30 s, that starts when the object is deserialized, when AtReceipt is called, or on the
 * first Remaining call. HasSameRuntimePolicy compares two grants field by field, and the profile
 * maps its mode to a cap and a residual.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace DorroTia.Client.Contracts;

public static class AccessProtectionMode
{
    public const string Off = "off";
    public const string Managed = "managed";
    public const string Replication = "replication";

    /// <summary>
    /// Matching is exact and case-sensitive, so "Managed" or null returns false.
    /// </summary>
    public static bool IsKnown(string mode) =>
        mode is Off or Managed or Replication;
}

public sealed record AccessProtectionGrant
{
    public const int ReplicationVersion = 4;
    public const string ReplicationCarrier = "wg-outer-label1-v1";

    [JsonPropertyName("version")]
    public required int Version { get; init; }

    [JsonPropertyName("backend")]
    public required string Backend { get; init; }

    [JsonPropertyName("carrier")]
    public required string Carrier { get; init; }

    [JsonPropertyName("session_id")]
    public required string SessionId { get; init; }

    [JsonPropertyName("sequence")]
    public required string Sequence { get; init; }

    [JsonPropertyName("transport_epoch")]
    public required string TransportEpoch { get; init; }

    [JsonPropertyName("wire_session_id")]
    public required string WireSessionId { get; init; }

    [JsonPropertyName("peer_public_key")]
    public required string PeerPublicKey { get; init; }

    [JsonPropertyName("client_ipv4")]
    public required string ClientIPv4 { get; init; }

    [JsonPropertyName("mode")]
    public required string Mode { get; init; }

    [JsonPropertyName("carrier_protocol")]
    public required byte CarrierProtocol { get; init; }

    [JsonPropertyName("replication_profile")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AccessReplicationProfile? ReplicationProfile { get; init; }

    [JsonIgnore]
    public bool IsOuterReplication =>
        Mode == AccessProtectionMode.Replication;

    /// <summary>
    /// Version, Backend and the profile's Contract are not compared. Profiles are compared only by
    /// Mode, and two null profiles count as equal.
    /// </summary>
    public bool HasSameRuntimePolicy(AccessProtectionGrant next) =>
        SessionId == next.SessionId
        && PeerPublicKey == next.PeerPublicKey
        && ClientIPv4 == next.ClientIPv4
        && WireSessionId == next.WireSessionId
        && Sequence == next.Sequence
        && TransportEpoch == next.TransportEpoch
        && Mode == next.Mode
        && Carrier == next.Carrier
        && CarrierProtocol == next.CarrierProtocol
        && ReplicationProfile?.Mode == next.ReplicationProfile?.Mode;

    /// <summary>
    /// Parses with the invariant culture. "42" gives true and 42, while "-1" or an empty string
    /// gives false and 0.
    /// </summary>
    public static bool UInt(string value, out ulong number) =>
        ulong.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number);

    /// <summary>
    /// Replaces the record's generated member listing, so no field value appears in string output.
    /// </summary>
    public override string ToString() => "[internal access grant]";
}

public sealed record AccessProtectionAdmission : IJsonOnDeserialized
{
    public const int CurrentVersion = 2;

    long? remainingMilliseconds;
    Receipt? receipt;

    [JsonPropertyName("version")]
    public required int Version { get; init; }

    [JsonPropertyName("status")]
    public required string Status { get; init; }

    [JsonPropertyName("session_id")]
    public required string SessionId { get; init; }

    [JsonPropertyName("grant")]
    public required AccessProtectionGrant Grant { get; init; }

    /// <summary>
    /// Any status other than "ADMITTED" passes. An admitted record also needs a grant whose
    /// SessionId equals this one.
    /// </summary>
    public bool IsValid() =>
        Status != "ADMITTED"
        || Grant is not null && Grant.SessionId == SessionId;

    [JsonPropertyName("remaining_ms")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? RemainingMilliseconds
    {
        // Once a receipt exists, the live countdown is returned, floored at 0. Otherwise the raw
        // stored value is returned.
        get =>
            remainingMilliseconds is null || receipt is null
                ? remainingMilliseconds
                : Math.Max(0, (long)receipt.Remaining.TotalMilliseconds);

        init
        {
            // Dropping the receipt means any countdown restarts from the new value. During
            // deserialization, OnDeserialized then creates a fresh receipt.
            remainingMilliseconds = value;
            receipt = null;
        }
    }

    /// <summary>
    /// The clock starts here, after all properties are set, using the system clock.
    /// </summary>
    void IJsonOnDeserialized.OnDeserialized() =>
        receipt = new(TimeProvider.System, TimeProvider.System.GetTimestamp(), Budget);

    /// <summary>
    /// The copy's lifetime is reduced by the request's duration. For example, a 5000 ms budget and
    /// a 1.2 s request leave 3.8 s from now.
    /// </summary>
    public AccessProtectionAdmission AtReceipt(TimeProvider clock, TimeSpan requestDuration) =>
        this with { receipt = new(clock, clock.GetTimestamp(), Budget - requestDuration) };

    public TimeSpan Remaining(TimeProvider? clock = null)
    {
        clock ??= TimeProvider.System;
        var current = receipt;
        if (current is null)
        {
            current = new(clock, clock.GetTimestamp(), Budget);
            // CompareExchange makes concurrent first callers share a single start timestamp. A
            // losing caller uses the receipt that was already stored.
            current = Interlocked.CompareExchange(ref receipt, current, null) ?? current;
        }
        return current.Remaining;
    }

    /// <summary>
    /// A missing remaining_ms gives a zero budget, so such an admission is never current.
    /// </summary>
    public bool IsCurrent(TimeProvider? clock = null) =>
        IsValid() && Status == "ADMITTED" && Remaining(clock) > TimeSpan.Zero;

    public override string ToString() => "[internal access admission]";
    /// <summary>
    /// Values are clamped to 0–30,000 ms. For example, 45,000 becomes 30 s and -5 becomes 0.
    /// </summary>
    TimeSpan Budget => TimeSpan.FromMilliseconds(Math.Clamp(remainingMilliseconds ?? 0, 0, 30_000));

    sealed record Receipt(
        TimeProvider Clock,
        long Timestamp,
        TimeSpan Lifetime)
    {
        /// <summary>
        /// The result turns negative once the lifetime has elapsed. Callers clamp it or compare it
        /// with zero.
        /// </summary>
        internal TimeSpan Remaining => Lifetime - Clock.GetElapsedTime(Timestamp);
    }
}

public sealed record AccessReplicationProfile(string Contract, string Mode)
{
    public const string CurrentContract = "dorrotia-m-r9n2-v1";
    public const string Light = "light";
    public const string Moderate = "moderate";
    public const string Aggressive = "aggressive";

    [JsonPropertyName("contract")]
    public string Contract { get; init; } = Contract;

    [JsonPropertyName("mode")]
    public string Mode { get; init; } = Mode;

    [JsonIgnore]
    public int TotalCap => Mode switch
    {
        Light => 2,
        Moderate => 3,
        Aggressive => 4,
        _ => 0
    };

    [JsonIgnore]
    public double? PreferredResidual => Mode switch
    {
        Light => 0.009,
        Moderate => 0.007,
        Aggressive => 0.005,
        _ => null
    };

    public bool IsValid() => TotalCap != 0;
}
