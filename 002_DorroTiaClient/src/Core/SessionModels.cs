/*
 * Two immutable records describe an acceleration session: SessionTarget names what is being
 * accelerated, and SessionSnapshot holds the session's phase, route, endpoints and observation
 * flags, deriving its UI state from them.
 */
using System;
using System.Collections.Generic;
using DorroTia.Client.Contracts;

namespace DorroTia.Client.Core;

public sealed record SessionTarget(
    TargetMode Mode,
    string CandidateId,
    string GameId,
    IReadOnlyList<string> Applications)
{
    public string GameMode { get; init; }
    public bool IsApplicationGroup { get; init; }
}

public sealed record SessionSnapshot
{
    public SessionMtuReading Mtu { get; init; }
    public SessionPhase Phase { get; init; }
    /// <summary>
    /// Computed on each read, so a changed copy is never stale; an Active session that is
    /// Interrupted or StatusUnconfirmed still reports Default.
    /// </summary>
    public AccelerationUiState UiState => Phase == SessionPhase.Active && !Interrupted && !StatusUnconfirmed
        ? AccelerationUiState.Active
        : AccelerationUiState.Default;

    /// <summary>
    /// Only Stopping can hide status, and only with a ReasonCode or failed local cleanup; Stopping
    /// with neither still shows it.
    /// </summary>
    public bool HideStatus => Phase == SessionPhase.Stopping && (ReasonCode != null || LocalCleanupFailed);
    public bool LocalCleanupFailed { get; init; }
    public string? ReasonCode { get; init; }
    public string? FailureStage { get; init; }
    public IReadOnlyDictionary<string, string> RouteReadErrors { get; init; }
    public SessionTarget? Target { get; init; }
    public string? RouteId { get; init; }
    public string? RouteName { get; init; }
    public string? SessionId { get; init; }
    public string? ClientAddress { get; init; }
    public string? EntryEndpoint { get; init; }
    public DateTimeOffset? ActiveSince { get; init; }
    public bool StatusUnconfirmed { get; init; }
    public bool Interrupted { get; init; }
    public bool AuthenticatedReturnObserved { get; init; }
    public bool ProcessObserverAvailable { get; init; }
    public string? ProcessObservation { get; init; }
    public bool SelectedProcessPacketCommitted { get; init; }
    public bool SelectedProcessReturnObserved { get; init; }
}
