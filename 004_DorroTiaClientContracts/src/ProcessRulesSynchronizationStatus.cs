namespace DorroTia.Client.Contracts;

/// <summary>后台规则同步状态通知；不属于 IPC 请求或响应协议。</summary>
public sealed record ProcessRulesSynchronizationStatus(string RuleState, bool ImagesUpdating);
