/*
 * Wraps any failure while configuring the outer UDP socket, using a fixed diagnostic code as both
 * the message and Code.
 */
namespace DorroTia.Client.Service.Traffic;

internal sealed class OuterUdpTransportConfigurationException : InvalidOperationException
{
    public const string DiagnosticCode = "OUTER_UDP_CONFIG/UDP_CONNRESET_CONFIG_FAILED";
    public string Code => DiagnosticCode;

    public OuterUdpTransportConfigurationException(Exception innerException)
        : base(DiagnosticCode, innerException)
    {
    }
}
