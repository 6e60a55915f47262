namespace DorroTia.Client.Contracts;

/// <summary>Current mutable access MTUs reported by a client back into an existing session.</summary>
public sealed record SessionMtuReading(
    string ControlStatus,
    int? ControlUplink,
    int? ControlDownlink,
    int? LocalUplink,
    int? LocalDownlink);
