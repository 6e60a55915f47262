/*
 * Describes a periodic tick's outcome: a datagram for the network, no output, an unavailable host,
 * or a poisoned state.
 */
namespace DorroTia.Client.Service.Traffic;
internal sealed class TickResult(TickDisposition disposition, byte[] networkDatagram, string? reason)
{
    public TickDisposition Disposition { get; } = disposition;
    public byte[] NetworkDatagram { get; } = networkDatagram ?? [];
    public string? Reason { get; } = reason;
    public bool IsNetworkDatagram => Disposition == TickDisposition.TickNetworkDatagram;
    public bool IsNoOutput => Disposition == TickDisposition.TickNoOutput;
    public bool IsHostUnavailable => Disposition == TickDisposition.TickHostUnavailable;
    public bool IsPoisoned => Disposition == TickDisposition.TickPoisoned;
    /// <summary>
    /// Only this factory carries bytes; the others store an empty array plus their reason text.
    /// </summary>
    public static TickResult TickNetworkDatagram(byte[] datagram) => new(TickDisposition.TickNetworkDatagram, datagram, "WriteToNetwork");
    public static TickResult TickNoOutput() => new(TickDisposition.TickNoOutput, [], "Done");
    public static TickResult HostUnavailable(string reason) => new(TickDisposition.TickHostUnavailable, [], reason);
    public static TickResult Poisoned(string reason) => new(TickDisposition.TickPoisoned, [], reason);
}
