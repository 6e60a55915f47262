/*
 * Immutable records carry one observed snapshot of a recognition's game sessions and launches,
 * plus one page of history entries with a continuation cursor. HasCurrentRunningEvidence combines
 * a session's own state and process confidence with the snapshot's diagnostics, so that
 * snapshot-wide gap or reset signals veto every session in it.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace DorroTia.Client.Contracts;

public sealed record GameSessionHistoryEntry(
    string Kind, Guid Id, string State, string Evidence = "")
{
    public string RecognitionId { get; init; } = "";
    public Guid ObservationId { get; init; }
    public long Revision { get; init; }
    public DateTime At { get; init; }
}

public sealed record GameSessionSnapshot(
    string RecognitionId,
    bool ObservationComplete,
    IReadOnlyList<GameSessionStateReport> Sessions,
    IReadOnlyList<GameLaunchStateReport> Launches,
    IReadOnlyList<string> Diagnostics)
{
    public int Version { get; init; } = 1;
    public long Revision { get; init; }
    public Guid ObservationId { get; init; }
    public string IdentityKind { get; init; } = "CatalogProduct";
    public IReadOnlyList<GameSessionHistoryEntry> History { get; init; } =
        Array.Empty<GameSessionHistoryEntry>();
    public string HistoryNextCursor { get; init; } = "";

    public bool HistoryMore { get; init; }
    /// <summary>
    /// Any IdentityKind other than the default "CatalogProduct" makes this false.
    /// </summary>
    public bool ProductIdentityConfirmed => IdentityKind == "CatalogProduct";

    public bool OptimizationExecutionEligible { get; init; }

    /// <summary>
    /// All three conditions must hold: state "Running"; either a complete observation or at least
    /// one "FullMatch" process; and no gap or reset diagnostic. For example, a Running session with
    /// ObservationComplete false and only partial matches yields false.
    /// </summary>
    public bool HasCurrentRunningEvidence(GameSessionStateReport session) => session.State == "Running"
        && (session.ObservationComplete || session.Processes.Any(
            static process => process.Confidence == "FullMatch"))
        && !Diagnostics.Any(static message =>
            message is "GAME_SESSION_HISTORY_GAP" or "GAME_SESSION_OBSERVATION_RESET");
}
