/*
 * Reads the AMD Instant Replay DWORD from the current-user registry hive, and falls back to the
 * local-machine hive only when the user value is missing. It turns the read status into a
 * one-provider ReplayInspection with a detail text. ReadSettingAsync reuses InspectAsync's first
 * provider. WriteSettingAsync only turns the preference off, and re-checks both the combined
 * setting and the raw current-user value before calling the writer.
 */
using Microsoft.Win32;

namespace DorroTia.Client.Product.GameAssistant;

/// <summary>Conservatively reports AMD Instant Replay from its saved configuration.</summary>
public sealed class AmdReplayInspector : IReplayInspector, IReplaySettings
{
    public const string Source = "https://www.amd.com/en/resources/support-articles/faqs/DH3-023.html";
    internal const string CapturePath = @"SOFTWARE\AMD\DVR", CaptureValue = "InstantReplayEnabled";
    private readonly IReplayPreferenceRegistry registry;
    private readonly IReplayPreferenceWriter? writer;

    public AmdReplayInspector() : this(new ReplayPreferenceRegistry()) { }

    internal AmdReplayInspector(IReplayPreferenceRegistry registry, IReplayPreferenceWriter? writer = null)
    {
        this.registry = registry;
        // With no explicit writer, the registry reader is also used as the writer if it implements
        // IReplayPreferenceWriter. If the writer stays null, disabling is neither offered nor
        // attempted.
        this.writer = writer ?? registry as IReplayPreferenceWriter;
    }

    public Task<ReplayInspection> InspectAsync(CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        var hive = RegistryHive.CurrentUser; var read = registry.Read(hive, CapturePath, CaptureValue); token.ThrowIfCancellationRequested();
        // Only Missing triggers the machine fallback. AccessDenied or Invalid under the current
        // user is reported as it is, not replaced by a machine value.
        if (read.Status == ReplayPreferenceReadStatus.Missing) { hive = RegistryHive.LocalMachine; read = registry.Read(hive, CapturePath, CaptureValue); token.ThrowIfCancellationRequested(); }
        var scope = hive == RegistryHive.CurrentUser ? "当前用户 HKCU" : "计算机 HKLM 回退";
        var detail = read.Status == ReplayPreferenceReadStatus.Read
            ? $"{scope} 的 {CaptureValue} 已保存为 {(read.Value == true ? "开启" : "关闭")}。"
            : read.Status switch
            {
                ReplayPreferenceReadStatus.Missing => "两个固定位置均未保存该值；尚未读取 ADL 驱动路径回退，不能按关闭处理。",
                ReplayPreferenceReadStatus.Invalid => "配置类型或数值不受支持；仅接受 DWORD 0/1，不推断其他数值的用户意图。",
                ReplayPreferenceReadStatus.AccessDenied => "无权读取配置；没有用机器默认值替代不可读的用户配置。",
                _ => "配置读取不可用。"
            };
        detail += "这是已保存偏好，未确认运行组件是否采用、捕获是否活动或是否针对同一游戏；请在 AMD Software 的录制设置中核对。";
        // A value is reported only on a successful read. Missing and Invalid both map to Unknown,
        // so neither is treated as off.
        return Task.FromResult(Result(read.Status == ReplayPreferenceReadStatus.Read ? read.Value : null, read.Status switch
        { ReplayPreferenceReadStatus.Read => ReplayReadStatus.Read, ReplayPreferenceReadStatus.AccessDenied => ReplayReadStatus.AccessDenied, ReplayPreferenceReadStatus.Unsupported => ReplayReadStatus.Unsupported, _ => ReplayReadStatus.Unknown }, detail));
    }

    public async Task<AssistantValue> ReadSettingAsync(CancellationToken token = default)
        => (await InspectAsync(token).ConfigureAwait(false)).Providers[0].SavedSetting();

    public async Task WriteSettingAsync(AssistantValue expected, AssistantValue next, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        // The only accepted transition is a confirmed "true" or "false" going to "false". Anything
        // else is rejected before any registry access.
        if (next.RawValue != "false" || expected.RawValue is not ("true" or "false")) throw new AssistantWriteNotStartedException("此操作仅支持关闭已确认的 AMD 即时回放偏好；未写入。");
        if (writer == null) throw new AssistantWriteNotStartedException("当前没有 AMD 配置保存适配器；未写入。");
        // The setting must still match what the caller saw. For example, if expected is "true" but
        // the machine fallback now reads off, the call throws and nothing is written.
        if ((await ReadSettingAsync(token).ConfigureAwait(false)).RawValue != expected.RawValue) throw new AssistantWriteNotStartedException("AMD 即时回放偏好已变化；未写入。");
        // The current-user value is checked directly because the combined read above may have come
        // from the machine hive. A missing user value is accepted; a present one must equal the
        // expected boolean.
        var current = registry.Read(RegistryHive.CurrentUser, CapturePath, CaptureValue);
        if (current.Status == ReplayPreferenceReadStatus.Missing) { }
        else if (current.Status == ReplayPreferenceReadStatus.Read && current.Value == (expected.RawValue == "true")) { }
        else throw new AssistantWriteNotStartedException("AMD 当前用户配置已变化或无法确认；未写入。");
        // The prior read result is passed to the writer along with the location.
        token.ThrowIfCancellationRequested(); writer.DisableCurrentUser(CapturePath, CaptureValue, current);
    }

    /// <summary>
    /// Offering to disable the saved configuration needs both a successful read and a writer.
    /// </summary>
    private ReplayInspection Result(bool? enabled, ReplayReadStatus status, string detail) => new([
        new(
            "AMD",
            enabled,
            status,
            detail,
            Source,
            null)
        {
            EvidenceKind = ReplayConfigurationEvidenceKind.StoredPreference,
            CanDisableSavedConfiguration = status == ReplayReadStatus.Read && writer is not null
        }
        ]);
}
