/*
 * Defines the JSON-serialized request record that goes to the administrator process over local
 * IPC. The required Operation selects the action, and the optional payload properties carry its
 * data. Most of them are left out of the JSON when null, so a request carries only what it sets.
 */
using System.Text.Json.Serialization;

namespace DorroTia.Client.Contracts;

/// <summary>管理员进程收到的本机请求；请求者身份必须由操作系统补充，不能由调用方提交。</summary>
public sealed record LocalIpcRequest
{
    /// <summary>
    /// Each property marked WhenWritingNull is dropped from the serialized JSON when it is null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public GameRuleContentRequest? GameRuleContent { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public GameGpuCheckRequest? GameGpuCheck { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public GameMonitoringConfiguration? GameMonitoring { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public GameMonitoringWindowSnapshot? GameMonitoringWindows { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public GameMonitoringReportRequest? GameMonitoringReport { get; init; }
    /// <summary>
    /// This property has no ignore condition, so it is always written, as null when unset.
    /// </summary>
    public GameMonitoringHistoryRequest? GameMonitoringHistory { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public GameOptimizationConfiguration? GameOptimization { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public GameSessionQuery? GameSessionQuery { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public UserSessionStartRequest? UserSessionStart { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? UserSessionOperationKey { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public UserSessionCredentials? UserSessionCredentials { get; init; }

    /// <summary>
    /// Replaces the record's generated ToString, so logging a request never prints member values
    /// such as session credentials.
    /// </summary>
    public override string ToString() => "[local IPC request]";

    public int ProtocolVersion { get; init; }
    /// <summary>
    /// Marked required, so every object initializer must set Operation or the code does not
    /// compile.
    /// </summary>
    public required LocalIpcOperation Operation { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public long? CallerProcessCreationTimeFileTime { get; init; }
    public string LocalIdentityId { get; init; }
    public IReadOnlyList<string> SelectedApplications { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public ProcessGameSelection? ProcessGame { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? ProcessScopeId { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? CatalogCursor { get; init; }
}
