using System.Text.Json.Serialization;

namespace DorroTia.Client.Contracts;

public enum LocalIpcOperation
{
    GetServiceStatus,

    /// <summary>Query service-retained diagnostics without sending log contents through IPC payloads.</summary>
    GetDiagnostics,

    /// <summary>Prepare a managed private-routing identity and wireguard-nt tunnel without starting game routing.</summary>
    PrepareConnectionIdentity,

    /// <summary>Stop and remove a managed private-routing identity together with service-retained lookup bindings.</summary>
    DestroyConnectionIdentity,

    /// <summary>Test whether an identity currently has an active managed tunnel and selected-application scope.</summary>
    GetConnectionIdentityStatus,

    /// <summary>Stop managed networking without deleting identity records or exiting the service.</summary>
    StopManagedTunnel,

    /// <summary>Replace the service-owned selected-application scope for the active managed tunnel.</summary>
    SetSelectedApplications,

    GetManagedTunnelStatus,

    /// <summary>Read the service-retained catalogue of local processes with effective game-entry rules.</summary>
    GetProcessGames,

    /// <summary>Inspect one process source without reading any donor process memory.</summary>
    InspectProcessGame,

    /// <summary>Bind a source to one service-side connection and one service-side process rule.</summary>
    BindProcessGame,

    /// <summary>Refresh service-side process occurrence state without reading donor process memory.</summary>
    SynchronizeProcessGames,

    /// <summary>Read rule-only scan/merge/remove progress without source identity or process content.</summary>
    GetProcessRulesSynchronization,

    /// <summary>Read state-only selected-process instances without process arguments.</summary>
    GetProcessGameInstances,

    /// <summary>Create or resume the one retained in-memory logical session for the current bound process source.</summary>
    StartUserSession,

    /// <summary>Enter the service-owned idempotent stop transaction without destroying the retained intent projection.</summary>
    StopUserSession,

    /// <summary>Reprojects already prepared credentials into the retained session's current identity intent without reauthenticating.</summary>
    RefreshUserSessionCredentials,

    /// <summary>Read bounded redacted retained-session diagnostics.</summary>
    GetGameSessions,

    GetGameRuleContent,

    ConfigureGameOptimization,

    GetGameOptimization,

    /// <summary>Bind one UI, game root, host process, and optional game child to a single monitoring transaction.</summary>
    ConfigureGameMonitoring,

    /// <summary>Read the current active/inactive monitoring status and its aggregate-only summary.</summary>
    GetGameMonitoring,

    GetGameMonitoringReport,

    CheckGameGpu,

    ClearMtuCache,

    AttachClientLifetime,

    /// <summary>Read one page of finished monitoring reports (request field GameMonitoringHistory).</summary>
    GetGameMonitoringHistory,

    /// <summary>
    /// Earlier members take implicit values from 0 in declaration order, so inserting or reordering
    /// them shifts their numbers; Unknown stays at 999.
    /// </summary>
    Unknown = 999
}

public enum LocalIpcErrorCode
{
    /// <summary>
    /// None is 0, the enum default, so an unset error code reads as no error.
    /// </summary>
    None,
    UnsupportedProtocolVersion,
    UnknownOperation,
    InvalidRequest,
    Unauthorized,
    IdentityMismatch,
    ManagedNetworkingUnavailable,
    IdentityInUse,
    Busy,
    CleanupIncomplete,
    ManagedTunnelStartFailed,
    FrameTooLarge,
    MalformedFrame,
    InternalError,
    StaleIdempotencyKey,
    ShortLivedCredentialRequired,
    MutationInProgress,
    LocalidentityConflict,
    UserSessionAlreadyExists,
    GameUnsupported,
    ClientProcessUnavailable,
    Cancelled
}

public sealed record UserSessionCredentials(
    string Origin,
    string AccountId,
    string DeviceId,
    string Token)
{
    /// <summary>
    /// Replaces the synthesized record output so the token and account details never appear in logs
    /// or interpolated strings; JSON serialization still writes every field.
    /// </summary>
    public override string ToString() => "[user session credentials]";
}

public sealed record UserSessionStartRequest
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ClientVersionSnapshot? ClientVersion { get; init; }
    public required string OperationKey { get; init; }

    public required string LocalIdentityId { get; init; }
    public required UserSessionCredentials Credentials { get; init; }

    /// <summary>Empty is allowed only with AutomaticRoute.</summary>
    public required string RouteId { get; init; }

    /// <summary>When true, the service selects the route itself.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool AutomaticRoute { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ExpectedPathId { get; init; }

    /// <summary>
    /// Zero is left out of the JSON, so a reader cannot tell version 0 from an absent version.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ulong ExpectedPathVersion { get; init; }

    public string? SelectedScopeId { get; init; }

    /// <summary>
    /// Defaults to an empty list when the sender leaves it unset.
    /// </summary>
    public IReadOnlyList<string> SelectedApplications { get; init; } = [];

    public string? PolicyBindingRef { get; init; }

    /// <summary>
    /// Defaults to an empty string rather than null, so it is written as "" when unset.
    /// </summary>
    public string AccessMode { get; init; } = "";

    public int AccessProtectionVersion { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AccessReplicationProfile? ReplicationProfile { get; init; }

    /// <summary>
    /// Replaces the synthesized record output, which would list identifiers and route fields, with
    /// a fixed marker.
    /// </summary>
    public override string ToString() => "[user session intent]";
}

public sealed record UserSessionStatus
{
    public required string OperationKey { get; init; }
    public required string Phase { get; init; }
    public string? SessionId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? RouteId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? RouteName { get; init; }

    /// <summary>
    /// As in the request, false is omitted from the JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool AutomaticRoute { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, string>? RouteReadErrors { get; init; }

    public string? ErrorCode { get; init; }
    public string? FailureStage { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TerminationReason { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SessionLineMetrics? LineMetrics { get; init; }

    public string? NodeApplicationStatus { get; init; }

    /// <summary>
    /// Nullable, so a missing report stays distinct from version 0.
    /// </summary>
    public ulong? NodeAppliedSessionVersion { get; init; }
}

/// <summary>
/// Values are separate bits, so a candidate matched by both rule kinds holds 3.
/// </summary>
[Flags]
public enum ProcessCandidateBasis
{
    LegacyRule = 1,
    IndependentRule = 2,
    CompleteImage = 4
}
