using DorroTia.Client.Contracts;

namespace DorroTia.Client.Service.GamePerformance;

/// <summary>
/// Opens and replaces native instrumentation without permitting an earlier asynchronous rebind to restore retired bindings.
/// </summary>
internal interface IGameFrameCaptureSource : IAsyncDisposable
{
    string? Error { get; }
    /// <summary>
    /// Durable segment owners which may still deliver already-opened handles.
    /// </summary>
    IReadOnlyCollection<Guid> RetainedRecordingIds { get; }
    /// <summary>
    /// Replaces the active bindings. An earlier call finishing later must not bring back bindings
    /// this call retired. Each callback receives the binding it concerns.
    /// </summary>
    Task UpdateAsync(
        IReadOnlyList<PerformanceCaptureBinding> bindings,
        Action<PerformanceCaptureBinding, PresentMonInput> submit,
        Action<PerformanceCaptureBinding, string> lost,
        CancellationToken token,
        IReadOnlyCollection<Guid>? liveRecordings = null);
    /// <summary>
    /// Coalesced availability signal. Payload submission remains the queue's bounded path.
    /// </summary>
    void SetDataAvailable(Action wake) { }
}
