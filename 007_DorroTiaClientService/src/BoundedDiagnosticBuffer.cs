using DorroTia.Client.Contracts;

namespace DorroTia.Client.Service;

/// <summary>
/// The service's in-memory diagnostics for GetDiagnostics: the last MaxDiagnosticEvents messages,
/// each cut to MaxDiagnosticMessageChars, numbered in the order they were recorded.
/// </summary>
public sealed class BoundedDiagnosticBuffer
{
    private readonly object gate = new();
    private readonly Queue<DiagnosticEvent> events = new();
    private readonly TimeProvider clock;
    private long sequence;

    public BoundedDiagnosticBuffer(TimeProvider? clock = null) => this.clock = clock ?? TimeProvider.System;

    public void Record(string message)
    {
        ArgumentNullException.ThrowIfNull(message);
        var text = message.Length > LocalIpcProtocol.MaxDiagnosticMessageChars
            ? message[..LocalIpcProtocol.MaxDiagnosticMessageChars]
            : message;
        lock (gate)
        {
            events.Enqueue(new DiagnosticEvent { Sequence = ++sequence, AtUtc = clock.GetUtcNow(), Message = text });
            while (events.Count > LocalIpcProtocol.MaxDiagnosticEvents) events.Dequeue();
        }
    }

    public DiagnosticsSnapshot Snapshot()
    {
        lock (gate)
            return new DiagnosticsSnapshot { Events = events.ToArray() };
    }
}
