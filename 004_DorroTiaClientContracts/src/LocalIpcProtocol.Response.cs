/*
 * Defines the data shapes a local IPC reply carries, serialized with System.Text.Json.
 * LocalIpcResponse holds fixed outcome fields (operation, success flag, error code, message) plus
 * optional payload properties, one per kind of result, and the trailing records describe service
 * state and the local connection identity. Payloads marked WhenWritingNull are left out of the
 * JSON when unset, while the unmarked ones are written as explicit nulls.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DorroTia.Client.Contracts;

/// <summary>
/// Record equality compares member by member, so the list-typed payloads are compared by reference,
/// not by their items.
/// </summary>
public sealed record LocalIpcResponse
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GameRuleContentChunk? GameRuleContent { get; init; }

    /// <summary>
    ///     入选候选的只读 GPU 检查结果。
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GameGpuCheckResult? GameGpuCheck { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GameMonitoringStatus? GameMonitoring { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GameMonitoringReport? GameMonitoringReport { get; init; }

    /// <summary>
    /// This property has no WhenWritingNull attribute, so an unset history page is written as a
    /// JSON null instead of being omitted.
    /// </summary>
    public GameMonitoringHistoryPage? GameMonitoringHistory { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GameOptimizationStatus? GameOptimization { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GameSessionSnapshot? GameSessions { get; init; }

    /// <summary>
    /// This property is not required, so it stays 0 when the incoming JSON lacks it, and a missing
    /// version reads the same as version 0.
    /// </summary>
    public int ProtocolVersion { get; init; }

    /// <summary>
    /// The four required members must be set in every object initializer, and System.Text.Json
    /// throws a JsonException on JSON that lacks any of them.
    /// </summary>
    public required LocalIpcOperation Operation { get; init; }

    public required bool Success { get; init; }

    public required LocalIpcErrorCode ErrorCode { get; init; }

    public required string Message { get; init; }

    /// <summary>
    /// From here through ManagedTunnelStatus, and also ProcessRulesSynchronization, unset payloads
    /// serialize as nulls rather than being dropped.
    /// </summary>
    public ServiceStatus? ServiceStatus { get; init; }

    public DiagnosticsSnapshot? Diagnostics { get; init; }

    public ConnectionIdentityPreparation? PreparedIdentity { get; init; }

    public ConnectionIdentityStatus? IdentityStatus { get; init; }

    public ManagedTunnelStatus? ManagedTunnelStatus { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ProcessGameCandidate>? ProcessGames { get; init; }

    public ProcessRulesSynchronizationStatus? ProcessRulesSynchronization { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ProcessGameInstance>? ProcessGameInstances { get; init; }

    /// <summary>
    ///     进程检查响应返回的本机进程匹配结果。
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ProcessGameCandidate? InspectedProcessGame { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? NextCatalogCursor { get; init; }
}

/// <summary>
///     Service 运行时状态快照。
/// </summary>
public sealed record ServiceStatus
{
    public required string ServiceVersion { get; init; }

    /// <summary>
    /// This version is separate from the response's own ProtocolVersion, and both default to 0 when
    /// absent.
    /// </summary>
    public int ProtocolVersion { get; init; }

    public required string ServiceState { get; init; }

    public required bool IsPrivilegedProcess { get; init; }

    public required bool ManagedNetworkingSupported { get; init; }

    public required bool EphemeralManagedIdentitySupported { get; init; }
}

/// <summary>
///     公钥生成准备结果。
/// </summary>
public sealed record ConnectionIdentityPreparation
{
    public required string LocalIdentityId { get; init; }

    public required string PublicKey { get; init; }

    public required bool ReusedExisting { get; init; }
}

/// <summary>
///     不泄露私钥的本机公钥身份状态。
/// </summary>
public sealed record ConnectionIdentityStatus
{
    /// <summary>
    /// The flag and the two nullable strings below are independent, and nothing in this type keeps
    /// them consistent with each other.
    /// </summary>
    public required bool HasPreparedIdentity { get; init; }

    public string? LocalIdentityId { get; init; }

    public string? PublicKey { get; init; }
}
