/*
 * Immutable records hold a service probe result, one route option with optional selection and
 * measurement data, and saved sign-in details.
 */
using DorroTia.Client.Product.Services;
using System.Text.Json.Serialization;

namespace DorroTia.Client.Core;

public sealed record ServiceSnapshot(
    bool Checked,
    bool Reachable,
    string? Version,
    bool ManagedNetworkingSupported,
    string? State);

public sealed record RouteChoice(
    ProductRoute Route,
    bool Selected,
    bool LastUsed)
{
    public RouteSelectionCandidate? Candidate { get; init; }
    public MeasuredRouteCandidate? Measurement { get; init; }

    /// <summary>
    /// Without a measurement this yields PathReading.None rather than null.
    /// </summary>
    public PathReading Total => Measurement?.Total ?? PathReading.None;
}

public sealed record SavedSignIn(
    string Email,
    [property: JsonIgnore] string? Password,
    bool AutoLogin)
{
    /// <summary>
    /// Keeps the email and password out of text built from this record, while JsonIgnore keeps the
    /// password out of JSON.
    /// </summary>
    public override string ToString() => "[redacted saved sign-in]";
}
