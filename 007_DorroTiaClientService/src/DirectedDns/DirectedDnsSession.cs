using System.Text.Json;

namespace DorroTia.Client.Service.DirectedDns;

/// <summary>
/// What the coordinator publishes for the directed DNS host: the data plane generation and session
/// it belongs to, the selection mode ("ROUTE" or "PROCESS"), the route RTT, the session view it was
/// read from (compared by reference), the selection that view carried and a way to ask the server
/// for a fresh one.
/// </summary>
internal sealed record DirectedDnsSession(long Generation, string SessionId, string Mode, double? RttMs,
    object Observation, JsonElement? CurrentSelection, Func<CancellationToken, Task<JsonElement>> Select);
