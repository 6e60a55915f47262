using Microsoft.Win32;

namespace DorroTia.Client.Product.GameAssistant;

/// <summary>
/// Conservatively reports the saved Xbox Game Bar background-recording preference of the current
/// user, and can save it as off. Like the AMD inspector it reads only the saved preference, never
/// whether capture is running.
/// </summary>
public sealed class XboxReplayInspector : IReplayInspector, IReplaySettings
{
    public const string Source = "ms-settings:gaming-gamedvr";
    internal const string CapturePath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\GameDVR",
        CaptureValue = "HistoricalCaptureEnabled", AppCaptureValue = "AppCaptureEnabled";
    private readonly IReplayPreferenceRegistry registry;
    private readonly IReplayPreferenceWriter? writer;

    public XboxReplayInspector() : this(new ReplayPreferenceRegistry()) { }

    internal XboxReplayInspector(IReplayPreferenceRegistry registry, IReplayPreferenceWriter? writer = null)
    {
        this.registry = registry;
        this.writer = writer ?? registry as IReplayPreferenceWriter;
    }

    public Task<ReplayInspection> InspectAsync(CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        var read = registry.Read(RegistryHive.CurrentUser, CapturePath, CaptureValue);
        // Background recording saved on while captures as a whole are saved off records nothing,
        // so it does not count as a second recorder.
        var captures = registry.Read(RegistryHive.CurrentUser, CapturePath, AppCaptureValue);
        token.ThrowIfCancellationRequested();
        var conflicting = read is { Status: ReplayPreferenceReadStatus.Read, Value: true }
            && captures is { Status: ReplayPreferenceReadStatus.Read, Value: false };
        var detail = read.Status switch
        {
            ReplayPreferenceReadStatus.Read => $"当前用户 HKCU 的 {CaptureValue} 已保存为 {(read.Value == true ? "开启" : "关闭")}。"
                + (conflicting ? "游戏捕获总开关已保存为关闭，后台录制不会生效。" : ""),
            ReplayPreferenceReadStatus.Missing => "未保存后台录制偏好；Windows 默认值未知，不能按关闭处理。",
            ReplayPreferenceReadStatus.Invalid => "配置类型或数值不受支持；仅接受 DWORD 0/1。",
            ReplayPreferenceReadStatus.AccessDenied => "无权读取当前用户的后台录制配置。",
            _ => "配置读取不可用。"
        } + "这是已保存偏好，未确认捕获是否活动；请在 Windows 捕获设置中核对。";
        var status = read.Status switch
        {
            ReplayPreferenceReadStatus.Read => ReplayReadStatus.Read,
            ReplayPreferenceReadStatus.AccessDenied => ReplayReadStatus.AccessDenied,
            ReplayPreferenceReadStatus.Unsupported => ReplayReadStatus.Unsupported,
            _ => ReplayReadStatus.Unknown
        };
        return Task.FromResult(new ReplayInspection([
            new("Xbox", status == ReplayReadStatus.Read ? read.Value : null, status, detail, Source, Source)
            {
                EvidenceKind = ReplayConfigurationEvidenceKind.StoredPreference,
                HasConflictingCaptureConfiguration = conflicting,
                CanDisableSavedConfiguration = status == ReplayReadStatus.Read && writer is not null
            }]));
    }

    public async Task<AssistantValue> ReadSettingAsync(CancellationToken token = default)
        => (await InspectAsync(token).ConfigureAwait(false)).Providers[0].SavedSetting();

    public Task WriteSettingAsync(AssistantValue expected, AssistantValue next, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        if (next.RawValue != "false" || expected.RawValue is not ("true" or "false"))
            throw new AssistantWriteNotStartedException("此操作仅支持关闭已确认的 Xbox 后台录制偏好；未写入。");
        if (writer == null) throw new AssistantWriteNotStartedException("当前没有 Xbox 配置保存适配器；未写入。");
        // The writer re-reads the value and writes only if it still equals what was read here.
        var current = registry.Read(RegistryHive.CurrentUser, CapturePath, CaptureValue);
        if (current.Status != ReplayPreferenceReadStatus.Read || current.Value != (expected.RawValue == "true"))
            throw new AssistantWriteNotStartedException("Xbox 后台录制偏好已变化或无法确认；未写入。");
        writer.DisableCurrentUser(CapturePath, CaptureValue, current);
        return Task.CompletedTask;
    }
}
