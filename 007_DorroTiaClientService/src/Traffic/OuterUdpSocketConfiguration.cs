/*
 * Prepares the outer UDP socket before it is bound. It sets the don't-fragment flag and, on
 * Windows only, uses an IOControl call to stop ICMP port-unreachable messages from being reported.
 */
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace DorroTia.Client.Service.Traffic;

internal static class OuterUdpSocketConfiguration
{
    private const int SioUdpConnReset = unchecked((int)0x9800000C);

    public static void Configure(Socket socket)
    {
        ArgumentNullException.ThrowIfNull(socket);
        // With the flag set, outgoing IPv4 datagrams are not fragmented.
        socket.DontFragment = true;

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // Disable reporting of ICMP port-unreachable as connection resets on this socket.
            socket.IOControl(
                (IOControlCode)SioUdpConnReset,
                [0],
                optionOutValue: null);
        }
    }
}
