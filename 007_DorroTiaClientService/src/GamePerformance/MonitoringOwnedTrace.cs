/*
 * Queries and stops ETW trace sessions through ControlTraceW and turns lost-event counts into
 * diagnostic strings. Control acts only on names made of "DorroTia-" followed by a 32-digit GUID
 * with no dashes; any other name gets a fixed nonzero status without calling the API.
 * ReadDiagnostic passes control code 0 and compares the session's three loss counters with the
 * caller's previous values, while Stop passes code 1 and throws on unexpected failure.
 */
using System;
using System.Runtime.InteropServices;

namespace DorroTia.Client.Service.GamePerformance;

internal static class MonitoringOwnedTrace
{
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)][DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = false)] private static extern uint ControlTraceW(ulong handle, string name, nint properties, uint controlCode);
    internal static string? ReadDiagnostic(string name, ref (uint EventsLost, uint LogBuffersLost, uint RealTimeBuffersLost) previous)
    {
        var (status, properties) = Control(name, 0);
        return LossDiagnostic(status, (properties.EventsLost, properties.LogBuffersLost, properties.RealTimeBuffersLost), ref previous);
    }

    /// <summary>
    /// A nonzero status leaves previous unchanged. Otherwise any change, even a decrease, is
    /// reported, and previous is updated. For example, previous (0,0,0) and current (3,0,0) report
    /// a loss, and a later (3,0,0) returns null.
    /// </summary>
    internal static string? LossDiagnostic(uint status, (uint EventsLost, uint LogBuffersLost, uint RealTimeBuffersLost) current,
        ref (uint EventsLost, uint LogBuffersLost, uint RealTimeBuffersLost) previous)
    {
        if (status != 0) return "PresentMonEtwLossStatusUnavailable";
        var changed = current != previous;
        previous = current;
        return changed ? "PresentMonEtwEventsOrBuffersLost" : null;
    }

    internal static void Stop(string name)
    {
        var status = Control(name, 1).Status;
        // Status 4201 is accepted alongside success; an invalid name gets the nonzero status from
        // Control and throws here.
        if (status != 0 && status != 4201)
            throw new InvalidOperationException("PresentMonTraceCleanupFailed:" + status);
    }

    private static (uint Status, TraceProperties Properties) Control(string name, uint code)
    {
        if (!name.StartsWith("DorroTia-", StringComparison.Ordinal) || !Guid.TryParseExact(name["DorroTia-".Length..], "N", out _))
            return (87, default);
        // Room for the properties struct plus the UTF-16 logger name and its terminator; a
        // 41-character name adds 84 bytes.
        var size = Marshal.SizeOf<TraceProperties>() + (name.Length + 1) * 2;
        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            Marshal.Copy(new byte[size], 0, buffer, size);
            // The name area follows the struct at LoggerNameOffset, and the header records the
            // whole buffer size.
            var properties = new TraceProperties { Wnode = new() { BufferSize = (uint)size }, LoggerNameOffset = (uint)Marshal.SizeOf<TraceProperties>() };
            Marshal.StructureToPtr(properties, buffer, false);
            return (ControlTraceW(0, name, buffer, code), Marshal.PtrToStructure<TraceProperties>(buffer));
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    private struct TraceProperties
    {
        internal Wnode Wnode;
        internal uint BufferSize, MinimumBuffers, MaximumBuffers, MaximumFileSize, LogFileMode, FlushTimer, EnableFlags;
        internal int AgeLimit;
        internal uint NumberOfBuffers, FreeBuffers, EventsLost, BuffersWritten, LogBuffersLost, RealTimeBuffersLost;
        internal nint LoggerThreadId;
        internal uint LogFileNameOffset, LoggerNameOffset;
    }
    private struct Wnode { internal uint BufferSize, ProviderId; internal ulong HistoricalContext, TimeStamp; internal Guid Guid; internal uint ClientContext, Flags; }
}
