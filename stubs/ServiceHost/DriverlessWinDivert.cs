// Stands in for WinDivert (WinDivert.dll and its kernel driver, DefaultWinDivertNative and the FLOW and SOCKET
// calls of OwnedProcessAuthorityRouter), which only Windows has. There is no driver here, so nothing is
// captured: a handle opens on any layer and its Recv waits until a packet is delivered to it (on this machine
// none is) or until the handle is shut down or closed, as WinDivert's does; packets the service sends back in
// have no driver to take them and go nowhere. Checksums are computed as WinDivert's helper computes them.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using DorroTia.Client.Service.Runtime;
using DorroTia.Client.Service.Traffic;

namespace DorroTia.Stubs.ServiceHost;

internal class DriverlessWinDivert : IWinDivertNative
{
    const int InvalidHandle = 6, NoData = 232;
    readonly ConcurrentDictionary<nint, (WinDivertLayer Layer, BlockingCollection<(byte[], WinDivertAddress)> Pending)> handles = new();
    long lastHandle;

    public nint Open(string filter, WinDivertLayer layer, short priority, ulong flags, out int lastError)
    {
        var handle = (nint)Interlocked.Increment(ref lastHandle);
        handles[handle] = (layer, new());
        lastError = 0;
        return handle;
    }

    public bool SetParam(nint handle, uint param, ulong value, out int lastError) => Known(handle, out lastError);

    public bool Recv(nint handle, byte[] packet, uint packetLen, ref uint readLen, ref WinDivertAddress address, out int lastError)
    {
        if (!handles.TryGetValue(handle, out var open)) { lastError = InvalidHandle; return false; }
        if (!open.Pending.TryTake(out var next, Timeout.Infinite)) { lastError = NoData; return false; }
        var (delivered, at) = next;
        delivered.AsSpan(0, Math.Min(delivered.Length, (int)packetLen)).CopyTo(packet);
        readLen = (uint)Math.Min(delivered.Length, (int)packetLen);
        address = at;
        lastError = 0;
        return true;
    }

    public virtual bool Send(nint handle, byte[] packet, uint packetLen, nint sendLen, ref WinDivertAddress address, out int lastError) =>
        Known(handle, out lastError);

    /// <summary>What is already pending can still be received; then Recv reports no data.</summary>
    public bool Shutdown(nint handle, WinDivertShutdownMode how, out int lastError)
    {
        if (!handles.TryGetValue(handle, out var open)) { lastError = InvalidHandle; return false; }
        open.Pending.CompleteAdding();
        lastError = 0;
        return true;
    }

    public bool Close(nint handle, out int lastError)
    {
        if (!handles.TryRemove(handle, out var open)) { lastError = InvalidHandle; return false; }
        open.Pending.CompleteAdding();
        lastError = 0;
        return true;
    }

    /// <summary>The IPv4 header checksum and the TCP or UDP checksum of an unfragmented packet.</summary>
    public void CalcChecksums(byte[] packet, ref WinDivertAddress address)
    {
        if (packet.Length < 20 || packet[0] >> 4 != 4) return;
        var headerLength = (packet[0] & 0xF) * 4;
        var length = Math.Min(packet.Length, BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(2)));
        packet[10] = packet[11] = 0;
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(10), TunnelPacketPreparer.ComputeIpChecksum(packet.AsSpan(0, headerLength)));
        var at = packet[9] switch { 6 => 16, 17 => 6, _ => -1 };
        if (at < 0 || (BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(6)) & 0x3FFF) != 0 || length < headerLength + at + 2) return;
        var segment = packet.AsSpan(headerLength, length - headerLength);
        segment.Slice(at, 2).Clear();
        BinaryPrimitives.WriteUInt16BigEndian(segment[at..], TunnelPacketPreparer.ComputeTransportChecksum(
            BinaryPrimitives.ReadUInt32BigEndian(packet.AsSpan(12)), BinaryPrimitives.ReadUInt32BigEndian(packet.AsSpan(16)), packet[9], segment));
    }

    /// <summary>The driver's part: a packet that every open handle of the layer receives.</summary>
    protected void Deliver(WinDivertLayer layer, byte[] packet, WinDivertAddress address)
    {
        foreach (var open in handles.Values)
            if (open.Layer == layer && !open.Pending.IsAddingCompleted) open.Pending.TryAdd((packet, address));
    }

    bool Known(nint handle, out int lastError)
    {
        lastError = handles.ContainsKey(handle) ? 0 : InvalidHandle;
        return lastError == 0;
    }
}
