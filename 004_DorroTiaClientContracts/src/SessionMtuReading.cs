namespace DorroTia.Client.Contracts;

/// <summary>Current mutable access MTUs reported by a client back into an existing session.</summary>
public sealed record SessionMtuReading(
    string ControlStatus,
    int? ControlUplink,
    int? ControlDownlink,
    int? LocalUplink,
    int? LocalDownlink)
{
    /// <summary>A reading without control figures; a negative local MTU means none is known.</summary>
    public static SessionMtuReading Degraded(int localMtu) =>
        new("DEGRADED", null, null, localMtu < 0 ? null : localMtu, localMtu < 0 ? null : localMtu);
}
