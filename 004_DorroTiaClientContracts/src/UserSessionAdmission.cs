/*
 * Pairs a session id and its initial admission deadline with optional traffic and
 * access-protection admissions, which are left out of written JSON when null.
 */
using System.Text.Json.Serialization;

namespace DorroTia.Client.Contracts;

/// <summary>Client facts that can be verified without making server/client time equivalent.</summary>
public sealed record UserSessionAdmission
{
    public required string SessionId { get; init; }

    public required DateTimeOffset InitialAdmissionDeadline { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AccountTrafficAdmission? TrafficAdmission { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AccessProtectionAdmission? AccessProtection { get; init; }

    public override string ToString() => "[account admission]";

    /// <summary>
    /// True when each present sub-admission carries this record's SessionId; a missing one passes,
    /// so a record with neither is always valid.
    /// </summary>
    public bool IsValid() =>
        (TrafficAdmission is null || TrafficAdmission.SessionId == SessionId)
        && (AccessProtection is null || AccessProtection.SessionId == SessionId);
}
