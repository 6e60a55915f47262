/*
 * Interop enums and types for WinDivert packet capture and BoringTun tunnel results. They cover
 * event, layer and shutdown codes, a library-load delegate, endpoint data copied from the address
 * union, and the access flags and operation codes.
 */
using System.Runtime.InteropServices;

namespace DorroTia.Client.Service.Runtime;

internal enum WinDivertEvent : byte { NetworkPacket, FlowEstablished, FlowDeleted, SocketBind, SocketConnect, SocketListen, SocketAccept, SocketClose, ReflectOpen, ReflectClose }
internal enum WinDivertLayer : uint { Network, NetworkForward, Flow, Socket, Reflect }
/// <summary>
/// Both is Receive | Send.
/// </summary>
internal enum WinDivertShutdownMode : uint { Receive = 1, Send = 2, Both = 3 }
/// <summary>
/// Try pattern: returns success and hands back the loaded handle through out.
/// </summary>
internal delegate bool WinDivertTryLoad(string path, out nint handle);

/// <summary>Flow/Socket/Reflect endpoint and native owner metadata copied from the WinDivert address union.</summary>
[StructLayout(LayoutKind.Sequential, Size = 64)]
internal struct WinDivertEndpointData
{
    /// <summary>
    /// Local0–3 and Remote0–3 each give four 32-bit words per address, enough for IPv6. The fields
    /// total 57 bytes, and the layout pads them to exactly 64.
    /// </summary>
    internal ulong Endpoint, Parent; internal uint Process, Local0, Local1, Local2, Local3, Remote0, Remote1, Remote2, Remote3;
    internal ushort LocalPort, RemotePort; internal byte Protocol;
}

[Flags]
internal enum BoringTunAccessFlags : uint { None=0, Authenticated=1, UniqueAccepted=2, ReplayRejected=4, Outbound=8, KeyPresent=16 }
internal enum BoringTunAccessOperation : uint { Write=0, Read=1, Tick=2, ForceHandshake=3, ExistingSessionWrite=4 }

internal enum BoringTunResultType : int { Done=0, WriteToNetwork=1, Error=2, WriteToTunnelIpv4=4, WriteToTunnelIpv6=6 }
