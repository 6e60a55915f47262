/*
 * Groups four values as one immutable value: a BoringTun result, an access observation, the live
 * keys and the count of initialized output bytes.
 */
namespace DorroTia.Client.Service.Runtime;

internal readonly record struct BoringTunAccessCallResult(
    BoringTunResult Result,
    BoringTunAccessObservation Observation,
    IReadOnlyList<BoringTunAccessKey> LiveKeys,
    int InitializedOutputBytes);
