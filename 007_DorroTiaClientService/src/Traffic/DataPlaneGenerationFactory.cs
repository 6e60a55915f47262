/*
 * Holds the failure type and the factory contract used when building a data-plane generation.
 * DataPlaneConstructionException is an InvalidOperationException that also carries a
 * cleanup-safety flag, an optional cleanup exception, a holder for partially built components, and
 * optional stage and code strings. The factory interface gives a default async method that wraps
 * the synchronous result. PartialConstructionCleanupHolder stores whichever components exist, and
 * any of them may be null, but it reports that it cannot retry and never completes a cleanup.
 */
using System;
using System.Threading.Tasks;
using System.Threading;

namespace DorroTia.Client.Service.Traffic;

internal sealed class DataPlaneConstructionException : InvalidOperationException {
    public bool CleanupSafe { get; }

    public Exception? CleanupException { get; }

    public IPartialConstructionCleanupHolder? PartialCleanupHolder { get; }

    public string? FailureStage { get; }

    public string? FailureCode { get; }

    public DataPlaneConstructionException(
        string message,
        Exception innerException,
        bool cleanupSafe,
        Exception? cleanupException = null,
        IPartialConstructionCleanupHolder? partialCleanupHolder = null,
        string? failureStage = null,
        string? failureCode = null)
        : base(message, innerException) {
        CleanupSafe = cleanupSafe;
        CleanupException = cleanupException;
        PartialCleanupHolder = partialCleanupHolder;
        FailureStage = failureStage;
        FailureCode = failureCode;
    }
}

internal interface IDataPlaneGenerationFactory {
    IDataPlaneGeneration CreateGeneration(
        long generation,
        FlowAuthorityTable flowAuthorityTable,
        ManagedTunnelStartContext context,
        uint boringTunIndex,
        Action<string>? onFault = null);

    /// <summary>
    /// This default runs synchronously and ignores the token. An exception from CreateGeneration is
    /// thrown directly to the caller rather than returned as a faulted task.
    /// </summary>
    Task<IDataPlaneGeneration> CreateGenerationAsync(
        long generation,
        FlowAuthorityTable flowAuthorityTable,
        ManagedTunnelStartContext context,
        uint boringTunIndex,
        Action<string>? onFault,
        CancellationToken token)
        => Task.FromResult(CreateGeneration(generation, flowAuthorityTable, context, boringTunIndex, onFault));
}

internal sealed class PartialConstructionCleanupHolder : IPartialConstructionCleanupHolder {
    private readonly OuterUdpActor? _actor;
    private readonly IOuterDatagramTransport? _transport;
    private readonly ITickScheduler? _tickScheduler;
    private readonly WinDivertNetworkHost? _networkHost;
    private readonly DorroTia.Client.Service.Runtime.BoringTunTunnel? _tunnel;
    private readonly TranslationTable? _translationTable;
    private readonly WinDivertInjectionContextTable? _contextTable;

    /// <summary>
    /// Always false for this holder.
    /// </summary>
    public bool CanRetry => false;

    public PartialConstructionCleanupHolder(
        OuterUdpActor? actor,
        IOuterDatagramTransport? transport,
        ITickScheduler? tickScheduler,
        WinDivertNetworkHost? networkHost,
        DorroTia.Client.Service.Runtime.BoringTunTunnel? tunnel,
        TranslationTable? translationTable,
        WinDivertInjectionContextTable? contextTable) {
        _actor = actor;
        _transport = transport;
        _tickScheduler = tickScheduler;
        _networkHost = networkHost;
        _tunnel = tunnel;
        _translationTable = translationTable;
        _contextTable = contextTable;
    }

    /// <summary>
    /// Returns false at once without touching any stored component.
    /// </summary>
    public ValueTask<bool> TryCompleteCleanupAsync() {
        return ValueTask.FromResult(false);
    }
}
