/*
 * Inspects the machine's power, display, GPU and capture-replay settings, turns each change it
 * could make into a plan keyed by a hashed action id, and applies, previews, dismisses or restores
 * those plans on request. Every public operation waits on one semaphore, and any that touch the
 * journal hold the store lock while they load and save it. InspectAsync rebuilds `plans` and
 * `lastCheckup`, and ApplyAsync, BeginDisplayPreviewAsync and the dismissal calls accept only ids
 * from that latest inspection. Reversible power changes are journaled as Prepared before the write
 * and moved to Applied or Restored after a read-back, so the restore paths can walk unfinished
 * entries newest first and put original values back. Display changes go through a separate preview
 * host, and power writes can start a recovery host first.
 */
using System.IO;
using System.Security.Cryptography;
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using DorroTia.Client.Contracts;
namespace DorroTia.Client.Product.GameAssistant;
public sealed class GameAssistantActions
{
    /// <summary>
    /// Compared against the machine's current power overlay: InspectAsync offers a switch to
    /// BestPerformance, and keeps that offer out of one-click when the overlay is already
    /// BestEfficiency.
    /// </summary>
    public static readonly Guid BestPerformance = new("ded574b5-45a0-4f42-8737-46345c09c238");
    public static readonly Guid BestEfficiency = new("961cc777-2547-4f9d-8174-7d86181b8a7a");
    /// <summary>
    /// Single key for the AC overlay setting. Journal entries are matched against it by record
    /// equality, so any unfinished entry for it blocks new power offers.
    /// </summary>
    private static readonly AssistantSetting AcPower = new(AssistantSettingKind.PowerOverlay, "Windows/user/AC");
    private readonly IAssistantSystem system;
    private readonly IAssistantJournalStore store;
    /// <summary>
    /// Admits one operation at a time. It is not reentrant, so RecoverPowerAfterRestartAsync
    /// releases it before calling RestoreMatchingAsync, which acquires it again.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Maps each action id to its plan. InspectAsync rebuilds it. Saved changes and started
    /// previews remove their own entry, and a restore or a display decision clears it, so an id is
    /// usable only until one of those happens.
    /// </summary>
    private readonly Dictionary<string, Plan> plans = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a finding id to the id stored in the journal's dismissed list. Display findings map to
    /// a monitor-based id, so a dismissal follows the monitor even when the finding id changes with
    /// the number of displays.
    /// </summary>
    private readonly Dictionary<string, string> dismissalIds = new(StringComparer.Ordinal);
    private readonly IAssistantDisplayPreviewHost? displayHost;
    private readonly IAssistantPowerRecoveryHost? powerRecoveryHost;
    /// <summary>
    /// Ids of power journal entries written by this instance. Power entries not in the set count as
    /// left over from an earlier run; TrackPowerRecovery and RecoverPowerAfterRestartAsync rely on
    /// this.
    /// </summary>
    private readonly HashSet<string> ownedPowerEntries = new(StringComparer.Ordinal);
    private AssistantCheckup? lastCheckup;
    /// <summary>
    /// Set while a display preview is running. While it is set, InspectAsync returns the cached
    /// checkup and ApplyAsync refuses to write.
    /// </summary>
    private AssistantDisplayPreview? pendingPreview;
    /// <summary>
    /// Session binding stamped onto journal entries for power settings. ApplyAutomaticPowerAsync
    /// swaps it in for the duration of its apply.
    /// </summary>
    private AssistantSessionBinding? restoreSession;
    /// <summary>
    /// Both flags are recomputed by TrackPowerRecovery from the journal each time it is loaded, so
    /// they reflect the last journal seen, not live state.
    /// </summary>
    public bool HasPowerRecovery { get; private set; }
    public bool HasPreviousPowerRecovery { get; private set; }
    /// <summary>
    /// Uses the same recovery path for the journal store, the display preview host and the power
    /// recovery host.
    /// </summary>
    public GameAssistantActions(string recoveryPath) : this(new WindowsAssistantSystem(), new AssistantJournalStore(recoveryPath), new DisplayPreviewHost(recoveryPath), new PowerRecoveryHost(recoveryPath)) { }
    /// <summary>
    /// Both hosts are optional. Without a display host no preview is ever offered. Without a power
    /// recovery host, power writes go ahead without starting one.
    /// </summary>
    public GameAssistantActions(IAssistantSystem system, IAssistantJournalStore journalStore, IAssistantDisplayPreviewHost? displayHost = null, IAssistantPowerRecoveryHost? powerRecoveryHost = null)
    { this.system = system ?? throw new ArgumentNullException(nameof(system)); store = journalStore ?? throw new ArgumentNullException(nameof(journalStore)); this.displayHost = displayHost; this.powerRecoveryHost = powerRecoveryHost; }
    /// <summary>
    /// Rebuilds the checkup. The journal is loaded under its lock, the system is inspected once,
    /// and findings are added in a fixed order: power, the power readings, each display, GPU,
    /// replay and game mode. Every write offer is recorded in `plans` under its hashed id.
    /// </summary>
    public async Task<AssistantCheckup> InspectAsync(string? selectedExecutablePath, CancellationToken token = default, GameGpuCheckResult? gpu = null, AssistantSessionBinding? gameSession = null)
    {
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // A running preview freezes state. The cached result is returned with the preview
            // attached, and `plans` is left intact so the preview can still be confirmed or
            // reverted.
            if (pendingPreview is not null && lastCheckup is not null)
            {
                return lastCheckup with { PendingDisplayPreview = pendingPreview, HasRecovery = true };
            }
            // State is reset before any work. If the inspection throws after this point,
            // `lastCheckup` stays null and ApplyAsync rejects every id until a later inspection
            // succeeds.
            plans.Clear();
            dismissalIds.Clear();
            lastCheckup = null;
            using var journalLock = store.Acquire();
            var journal = store.Load();
            TrackPowerRecovery(journal);
            // The game session is kept only when it has a non-empty RecognitionId and a non-empty
            // SessionId; otherwise it is cleared.
            restoreSession = gameSession is { RecognitionId.Length: > 0 } && gameSession.SessionId != Guid.Empty ? gameSession : null;
            token.ThrowIfCancellationRequested();
            var machine = await system.InspectAsync(selectedExecutablePath, token).ConfigureAwait(false);
            var findings = new List<AssistantFinding>();
            var power = machine.Power;
            var actions = new List<AssistantActionPreview>();
            // Only the three overlays that PowerValue labels count as known. With an unknown
            // overlay on AC power, none of the branches below sets a status, so it stays Unknown
            // and only the settings link is offered.
            var known = power.Overlay is not null && IsKnownOverlay(power.Overlay.Value);
            var hasAcRecovery = RecoveryEntries(journal).Any(e => e.Setting == AcPower);
            var powerStatus = AssistantFindingStatus.Unknown;
            var powerDetail = power.Detail;
            // The order of these checks matters. An unfinished journal entry for the AC overlay
            // blocks first, then discharging while plugged in, and only after that is the overlay
            // compared to BestPerformance.
            if (hasAcRecovery)
            {
                powerStatus = AssistantFindingStatus.Blocked;
                powerDetail += " 存在本助手的待恢复记录；请先恢复或检查冲突。";
            }
            else if (power.OnAcPower == true && power.Observation.Supply == AssistantPowerSupply.DischargingOnSupply)
            {
                powerStatus = AssistantFindingStatus.Blocked;
                powerDetail += " 已接电但仍耗电，暂不提高性能模式。";
            }
            else if (power.OnAcPower == true && known)
            {
                if (power.Overlay!.Value == BestPerformance)
                {
                    powerStatus = AssistantFindingStatus.Healthy;
                }
                else
                {
                    powerStatus = AssistantFindingStatus.ActionAvailable;
                    var oldValue = PowerValue(power.Overlay.Value);
                    var newValue = PowerValue(BestPerformance);
                    var id = ActionId("power", AcPower.Target, oldValue.RawValue, newValue.RawValue);
                    var action = new AssistantActionPreview(id, "power", "使用最佳性能电源模式", AcPower.Target, oldValue.DisplayValue, newValue.DisplayValue, "永久保存 Windows 交流供电用户模式；可能增加功耗、温度和风扇噪声。之后由用户在系统设置中修改。", AssistantActionKind.SavedConfigurationChange)
                    { IncludeInOneClickByDefault = power.Overlay != BestEfficiency && power.Observation.EnergySaver != true };
                    // The id is a hash of the category, target and raw old and new values, so an
                    // unchanged situation yields the same id in every inspection.
                    plans[id] = new(action, AcPower, oldValue, newValue);
                    actions.Add(action);
                }
            }
            else if (power.OnAcPower != true)
            {
                powerStatus = AssistantFindingStatus.Blocked;
                powerDetail += " 未确认交流供电，不提供性能模式写入。";
            }
            // The settings link is a fallback. It is added only when no write was offered and the
            // power state is not already healthy.
            if (actions.Count == 0 && powerStatus != AssistantFindingStatus.Healthy)
            {
                actions.Add(Link("power", "打开电源设置", "ms-settings:powersleep", "电源模式由用户在 Windows 设置中确认。"));
            }
            findings.Add(Finding("power", "Windows 电源模式", powerDetail, powerStatus, actions, journal));
            AddPowerReadings(power, findings, journal);
            // When the per-display list is empty, the single machine-level display is checked
            // instead.
            foreach (var display in machine.Displays.Count > 0 ? machine.Displays : new[] { machine.Display })
            {
                var status = AssistantFindingStatus.SelectionRequired;
                var detail = display.Detail;
                var displayActions = new List<AssistantActionPreview>();
                // An offer needs a device name, an identity and a current mode with a frequency
                // above 1 and positive dimensions. Anything else falls through to the generic
                // settings link.
                if (display.DeviceName is not null && display.Identity is not null && display.CurrentMode is { Frequency: > 1, Width: > 0, Height: > 0 } current)
                {
                    // Picks the fastest mode with the same geometry. For example, with a current
                    // mode of 60 Hz and candidate modes of 60, 120 and 144 Hz at the same
                    // geometry, `higher` is the 144 Hz mode, and with no faster mode the display
                    // is Healthy.
                    var higher = display.Modes.Where(m => m.SameGeometry(current) && m.Frequency > current.Frequency && m.Frequency > 1)
                        .MaxBy(m => m.Frequency);
                    status = higher is null ? AssistantFindingStatus.Healthy : AssistantFindingStatus.ActionAvailable;
                    detail += $" 当前：{current}。";
                    if (higher is not null)
                    {
                        detail += $" 相同分辨率、方向、色深和扫描模式下，系统枚举到 {higher.Frequency} Hz。";
                        var setting = DisplayPreviewWatchdog.DisplaySetting(display);
                        var hasRecovery = RecoveryEntries(journal).Any(e => e.Setting.Target == setting.Target);
                        // A preview is offered only when a display host exists, the persisted mode
                        // is known and shares the current geometry, and no unfinished journal
                        // entry targets this display. Otherwise the user gets a Windows settings
                        // link, with a Blocked status if a recovery entry exists.
                        if (displayHost is not null && current.Frequency > 1 && display.PersistedMode is { Frequency: > 1 } persistedMode
                            && persistedMode.SameGeometry(current) && !hasRecovery)
                        {
                            var old = DisplayPreviewWatchdog.DisplayValue(current);
                            var next = DisplayPreviewWatchdog.DisplayValue(higher);
                            // The persisted mode is part of the hash, so a change to the saved
                            // mode produces a new id even when the current and target modes are
                            // the same.
                            var id = ActionId("display", setting.Target, old.RawValue, next.RawValue, DisplayPreviewWatchdog.DisplayValue(persistedMode).RawValue);
                            var action = new AssistantActionPreview(id, "display", "预览更高刷新率", display.DeviceName, old.DisplayValue, next.DisplayValue, $"屏幕可能短暂黑屏；可能增加功耗。独立恢复进程在15秒未确认、客户端退出或断连时回退。确认后永久保存，之后由用户在系统设置中修改。原持久配置：{persistedMode}；确认后：{higher}。", AssistantActionKind.DisplayPreview);
                            plans[id] = new(action, setting, old, next, DisplayPreviewWatchdog.DisplayValue(persistedMode));
                            displayActions.Add(action);
                        }
                        else
                        {
                            if (hasRecovery)
                            {
                                status = AssistantFindingStatus.Blocked;
                                detail += " 请先处理已有显示恢复记录。";
                            }
                            displayActions.Add(Link("display", "在 Windows 中选择刷新率", "ms-settings:display-advanced", "当前不能开始独立恢复预览；由 Windows 完成模式确认与回退。刷新率提高可能增加功耗。", current.ToString(), higher.ToString(), display.DeviceName));
                        }
                    }
                }
                else
                {
                    // A display that reports a current mode but failed the checks above becomes
                    // Unknown; one with no current mode stays SelectionRequired.
                    if (display.CurrentMode is not null)
                        status = AssistantFindingStatus.Unknown;
                    detail += " 可在 Windows 显示设置中查看此显示器。";
                    displayActions.Add(Link("display", "打开显示设置", "ms-settings:display-advanced", "需要用户明确选择目标显示器。"));
                }
                // The device name is added only when several displays exist, so a single-display
                // machine keeps the plain "display" id.
                var findingId = machine.Displays.Count > 1 ? "display:" + display.DeviceName : "display";
                // Dismissal is keyed by the monitor identity, falling back to the device name and
                // then to a fixed literal.
                var dismissalId = "display-monitor:" + (display.Identity ?? display.DeviceName ?? "unknown");
                dismissalIds[findingId] = dismissalId;
                findings.Add(Finding(findingId, "显示器刷新率", detail, status, displayActions, journal, dismissalId));
            }
            var gpuEvidence = gpu?.Evidence ?? GameGpuEvidence.Unknown("还没有这款游戏的 GPU 数据。");
            // Maps the evidence status string. Any status not listed, including a missing one,
            // becomes Unknown.
            var gpuStatus = gpuEvidence.Status switch
            {
                "IntegratedOnly" => AssistantFindingStatus.ActionAvailable,
                "DiscreteObserved" or "NoDiscreteAvailable" => AssistantFindingStatus.Healthy,
                _ => AssistantFindingStatus.Unknown
            };
            // Keeps only samples with usage above zero and groups them by adapter id, ignoring
            // case. Each group lists its distinct engine types under the adapter's name, or a
            // fallback name when the adapter is not in the evidence.
            var activity = string.Join("；", gpuEvidence.Activity
                .Where(a => a.UsagePercent > 0)
                .GroupBy(a => a.AdapterId, StringComparer.OrdinalIgnoreCase)
                .Select(group => (gpuEvidence.Adapters.FirstOrDefault(a => a.Id.Equals(group.Key, StringComparison.OrdinalIgnoreCase))?.Name ?? "未知 GPU")
                    + "：" + string.Join("、", group.Select(a => a.EngineType).Distinct()) + " 引擎有活动"));
            var gpuActions = new List<AssistantActionPreview>();
            var gpuDetail = gpuEvidence.Detail + (activity.Length == 0 ? "" : " 观察到：" + activity + "。")
                + (gpuEvidence.Status == "IntegratedOnly" ? " 若你主动选择省电，可忽略此项。" : "");
            // With neither GPU evidence nor a selected executable, the evidence detail is replaced
            // by a plain "cannot read" message.
            if (gpu is null && string.IsNullOrWhiteSpace(selectedExecutablePath))
            {
                gpuDetail = "无法读取当前显卡与显示输出信息。";
            }
            var desktopGpu = machine.DesktopGpu;
            if (desktopGpu is not null)
            {
                var outputs = desktopGpu.Outputs.Select(output => (
                    output.DeviceName,
                    desktopGpu.Adapters.FirstOrDefault(a => a.Id == output.AdapterId))).ToArray();
                var hasDiscrete = desktopGpu.Adapters.Any(a => a is { IsHardware: true, IsIntegrated: false });
                var integratedOutputs = outputs.Where(x => x.Item2 is { IsHardware: true, IsIntegrated: true }).ToArray();
                // Routing is ActionAvailable when some output sits on a hardware integrated
                // adapter and a hardware discrete adapter exists. It is Healthy when there is at
                // least one output, every output maps to a hardware adapter whose IsIntegrated
                // value is known, and either no output is integrated or the adapter list is
                // complete. Otherwise it is Unknown. For example, one output on an integrated
                // adapter, no discrete adapter and a complete list gives Healthy.
                var discreteRouting = integratedOutputs.Length is not 0 && hasDiscrete ? AssistantFindingStatus.ActionAvailable
                    : outputs.Length is not 0 && (integratedOutputs.Length is 0 || desktopGpu.Complete) && outputs.All(x => x.Item2 is { IsHardware: true, IsIntegrated: not null }) ? AssistantFindingStatus.Healthy : AssistantFindingStatus.Unknown;
                // ActionAvailable from either source wins. An Unknown routing keeps the evidence
                // status, and a Healthy routing replaces it, even when the evidence was Unknown.
                gpuStatus = gpuStatus == AssistantFindingStatus.ActionAvailable || discreteRouting == AssistantFindingStatus.ActionAvailable ? AssistantFindingStatus.ActionAvailable
                    : discreteRouting == AssistantFindingStatus.Unknown ? gpuStatus : discreteRouting;
                // Once desktop adapter data exists, the detail is rebuilt from the output routing.
                // The selected game's evidence detail is appended only when GPU evidence was
                // passed and its status is not "Unknown".
                gpuDetail = integratedOutputs.Length is not 0 ? "当前显示输出由集显承载："
                        + string.Join("、", integratedOutputs.Select(x => x.DeviceName + " / " + x.Item2!.Name))
                        + (hasDiscrete ? "。可检查独显直连或高性能 GPU 设置；切换方式取决于设备硬件与厂商支持。" : desktopGpu.Complete ? "。本机未检测到可用独显，无需调整 GPU 选择。" : "。适配器信息不完整，无法确认是否有可用独显。")
                    : discreteRouting == AssistantFindingStatus.Healthy ? "当前显示输出由独显承载。" : "无法确认当前显示输出的 GPU 类型。";
                if (gpu is not null && gpuEvidence.Status != "Unknown")
                {
                    gpuDetail += " 所选游戏：" + gpuEvidence.Detail;
                }
            }
            // The per-executable preference is used only when the selected path, made absolute,
            // matches the preference's path ignoring case, and the evidence does not say no
            // discrete GPU is available.
            if (gpuEvidence.Status != "NoDiscreteAvailable" && machine.GpuPreference is { } preference
                && !string.IsNullOrWhiteSpace(selectedExecutablePath)
                && string.Equals(Path.GetFullPath(selectedExecutablePath), preference.ExecutablePath, StringComparison.OrdinalIgnoreCase))
            {
                gpuDetail += " 当前偏好：" + preference.Current.DisplayValue + "。" + preference.Detail;
                var setting = new AssistantSetting(AssistantSettingKind.GameGpuPreference, preference.ExecutablePath);
                // A write is offered only when the current preference differs from high
                // performance and no unfinished journal entry exists for this executable.
                if (preference.Current.RawValue != preference.HighPerformance.RawValue && !RecoveryEntries(journal).Any(e => e.Setting == setting))
                {
                    var id = ActionId("gpu", setting.Target, preference.Current.RawValue, preference.HighPerformance.RawValue);
                    var action = new AssistantActionPreview(id, "gpu", "设为独显优先", preference.ExecutablePath, preference.Current.DisplayValue, "高性能 GPU（下次启动）", "永久保存所选 EXE 的 Windows 高性能 GPU 偏好；保留 HDR 等其他设置，之后由用户在系统设置中修改。通常需下次启动游戏生效，不能迁移当前运行进程或保证应用采用；多独显由 Windows 选择，可能增加耗电和发热。", AssistantActionKind.SavedConfigurationChange)
                    { IncludeInOneClickByDefault = gpuEvidence.Status == "IntegratedOnly" && preference.Current.DisplayValue != "省电 GPU" };
                    plans[id] = new(action, setting, preference.Current, preference.HighPerformance);
                    gpuActions.Add(action);
                }
            }
            // This link is always added. Its target falls back to a generic label when no
            // executable is selected.
            gpuActions.Add(Link("gpu", "打开图形设置", "ms-settings:display-advancedgraphics", string.IsNullOrWhiteSpace(selectedExecutablePath) ? "查看 Windows 图形设置与显卡选项。" : "按实际游戏 EXE 选择 GPU；设置后下次启动再检查实际 GPU，可能增加功耗。", target: selectedExecutablePath ?? "系统图形设置"));
            findings.Add(Finding("gpu", "GPU", gpuDetail, gpuStatus, gpuActions, journal));
            var replayActions = new List<AssistantActionPreview>();
            var replay = machine.Replay;
            // Counts a provider as recording in the background only when its configuration was
            // read, is enabled and has no conflicting capture setting. Names are made distinct,
            // and two or more of them trigger the duplicate-recording note.
            var backgroundReplayOn = replay?.Providers.Where(p => p.ReadStatus == ReplayReadStatus.Read && p.ConfigurationEnabled == true
                && !p.HasConflictingCaptureConfiguration)
                .Select(p => p.Provider).Distinct(StringComparer.Ordinal).ToArray() ?? Array.Empty<string>();
            var summary = replay is null || replay.Providers.Count == 0 ? "暂时读不到回放状态。" : string.Join("\n", replay.Providers.Select(p => p.Provider + " 即时回放配置：" + (p.ReadStatus == ReplayReadStatus.Read ? p.ConfigurationEnabled == true ? "开启" : p.ConfigurationEnabled == false ? "关闭" : "未知" : "未知") + (p.EvidenceKind == ReplayConfigurationEvidenceKind.StoredPreference ? "（已保存偏好，生效状态未知）" : "") + "。" + p.Detail));
            summary += backgroundReplayOn.Length >= 2 ? "\n至少两套后台回放已开启（" + string.Join("、", backgroundReplayOn) + "），可能重复录制。" : "";
            var nvidia = replay?.Providers.SingleOrDefault(p => p.Provider == "NVIDIA");
            var nvidiaSetting = new AssistantSetting(AssistantSettingKind.NvidiaInstantReplay, "NVIDIA/current-user/InstantReplay");
            // NVIDIA is gated on CanSetInstantReplay, while Xbox and AMD below are gated on
            // CanDisableSavedConfiguration. None of these replay offers is in one-click by
            // default.
            if (nvidia is { ReadStatus: ReplayReadStatus.Read, ConfigurationEnabled: true, CanSetInstantReplay: true })
            {
                var old = new AssistantValue("true", "开启");
                var next = new AssistantValue("false", "关闭");
                var id = ActionId("replay", nvidiaSetting.Target, old.RawValue, next.RawValue);
                var action = new AssistantActionPreview(id, "replay", "关闭 NVIDIA 即时回放（可选）", nvidiaSetting.Target, old.DisplayValue, next.DisplayValue, "关闭当前用户的 NVIDIA 即时回放配置，可能丢失未保存片段；关闭后不自动恢复。实际停录需另行确认。", AssistantActionKind.SavedConfigurationChange)
                { IncludeInOneClickByDefault = false };
                plans[id] = new(action, nvidiaSetting, old, next);
                replayActions.Add(action);
            }
            foreach (var provider in (string[])["Xbox", "AMD"])
            {
                var evidence = replay?.Providers.SingleOrDefault(p => p.Provider == provider);
                if (evidence is { ReadStatus: ReplayReadStatus.Read, ConfigurationEnabled: true, CanDisableSavedConfiguration: true })
                {
                    var setting = provider == "Xbox"
                        ? new AssistantSetting(AssistantSettingKind.XboxHistoricalCapture, "Xbox/current-user/HistoricalCapture")
                        : new AssistantSetting(AssistantSettingKind.AmdInstantReplay, "AMD/current-user/InstantReplay");
                    var old = new AssistantValue("true", "已保存开启");
                    var next = new AssistantValue("false", "已保存关闭");
                    var id = ActionId("replay", setting.Target, old.RawValue, next.RawValue);
                    var action = new AssistantActionPreview(id, "replay", provider == "Xbox" ? "关闭 Xbox 后台录制配置（可选）" : "关闭 AMD 即时回放配置（可选）",
                        provider == "Xbox" ? "当前用户的 Xbox 后台录制偏好" : "当前用户的 AMD 即时回放偏好",
                        old.DisplayValue, next.DisplayValue,
                        "仅保存所选回放开关的关闭配置并读回确认，不保证性能改善。配置关闭后不自动恢复，未确认实际停止录制，可能丢失未保存片段。只修改后台回放偏好，不修改手动录制或直播的开关。" + (provider == "AMD" ? "机器默认配置开启时，将为当前用户保存关闭偏好。" : ""),
                        AssistantActionKind.SavedConfigurationChange)
                    { IncludeInOneClickByDefault = false };
                    plans[id] = new(action, setting, old, next);
                    replayActions.Add(action);
                }
            }
            replayActions.Add(Link("replay", "打开 Windows 捕获设置", "ms-settings:gaming-gamedvr", "仅打开设置不计作已优化；关闭回放可能丢失未保存的片段。Xbox 仅确认已保存偏好，生效状态请在设置中核对；AMD 请在 AMD Software 的录制设置中核对。"));
            // The list always holds the settings link, so the check filters by kind. Replay is
            // Healthy only when fewer than two providers record and no saved-configuration change
            // was offered.
            findings.Add(Finding("replay", "后台录像与重复回放", summary, backgroundReplayOn.Length < 2 && !replayActions.Any(a => a.Kind == AssistantActionKind.SavedConfigurationChange) ? AssistantFindingStatus.Healthy : AssistantFindingStatus.ActionAvailable, replayActions, journal));
            // Game mode is never read, so it is always Unknown and offers only a settings link.
            findings.Add(Finding("game-mode", "Windows 游戏模式", "请在 Windows 设置中查看。", AssistantFindingStatus.Unknown, [Link("game-mode", "打开游戏模式设置", "ms-settings:gaming-gamemode", "由 Windows 管理游戏模式；不保证每个游戏都提高帧率。")], journal));
            return lastCheckup = new(selectedExecutablePath, findings.ToArray(), HasRecovery(journal));
        }
        finally { gate.Release(); }    }
    /// <summary>
    /// Applies a selection from the latest inspection. If any id is null or unknown, or no
    /// inspection exists, the whole request is rejected and nothing is written. Duplicate ids are
    /// applied once.
    /// </summary>
    public async Task<AssistantActionResult> ApplyAsync(IReadOnlyList<string> actionIds, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(actionIds);
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Writes are refused while a display preview runs, since the preview host owns the
            // display state until it is confirmed or reverted.
            if (pendingPreview is not null && displayHost is not null)
            {
                return new(false, "请先确认或恢复显示预览。", [new AssistantActionOutcome("", AssistantOutcomeStatus.Rejected, "显示预览正在进行。")], HasRecovery: true, PendingDisplayPreview: pendingPreview);
            }
            using var journalLock = store.Acquire();
            var journal = store.Load();
            if (actionIds.Count == 0 || lastCheckup is null || actionIds.Any(id => id is null || !plans.ContainsKey(id)))
            {
                return Result([new AssistantActionOutcome("", AssistantOutcomeStatus.Rejected, "请先检查并明确选择本次展示的操作。")], journal);
            }
            var selected = actionIds.Distinct(StringComparer.Ordinal).Select(id => plans[id]).ToArray();
            // Exceptions accepted by Handled become a failed result that reports recovery as
            // present. Anything else, cancellation included, propagates to the caller.
            return await ApplyPlansCoreAsync(selected, journal, false, token).ConfigureAwait(false);
        }
        catch (Exception ex) when (Handled(ex)) { return new(false, "无法安全执行操作；请保留恢复记录。", [new AssistantActionOutcome("", AssistantOutcomeStatus.Failed, ex.Message)], HasRecovery: true); }
        finally { gate.Release(); }
    }
    /// <summary>
    /// Processes plans in order. Saved-configuration changes go through SavePreferenceAsync,
    /// previews are rejected, settings links are reported as SettingsRequired, and only reversible
    /// changes are journaled. A failed save, a write that never started, or any handled exception
    /// stops the remaining plans; conflicts and rejections do not.
    /// </summary>
    private async Task<AssistantActionResult> ApplyPlansCoreAsync(IReadOnlyList<Plan> selected, AssistantJournal journal, bool automatic, CancellationToken token)
    {
        var outcomes = new List<AssistantActionOutcome>();
        foreach (var plan in selected)
        {
            token.ThrowIfCancellationRequested();
            if (plan.Preview.Kind is AssistantActionKind.SavedConfigurationChange)
            {
                var save = await SavePreferenceAsync(plan, token).ConfigureAwait(false);
                outcomes.Add(save);
                if (save.Status is AssistantOutcomeStatus.Failed)
                {
                    // Only a Failed save stops the loop; a Conflict moves on to the next plan.
                    break;
                }
                continue;
            }
            if (plan.Preview.Kind is not AssistantActionKind.ReversibleChange)
            {
                outcomes.Add(plan.Preview.Kind == AssistantActionKind.DisplayPreview
                    ? new(plan.Preview.Id, AssistantOutcomeStatus.Rejected, "显示调整必须使用独立恢复进程的预览、倒计时与确认入口；本次未写入。")
                    : new(plan.Preview.Id, AssistantOutcomeStatus.SettingsRequired, "需由用户打开设置并操作；本助手没有应用此项。"));
                continue;
            }
            // Writing over an unfinished entry would lose the original value that the existing
            // record must restore, so the plan is rejected.
            if (RecoveryEntries(journal).Any(e => e.Setting == plan.Setting))
            {
                outcomes.Add(new(plan.Preview.Id, AssistantOutcomeStatus.Rejected, "已有待恢复记录，不能覆盖原值。"));
                continue;
            }
            try
            {
                var current = await system.ReadAsync(plan.Setting, token).ConfigureAwait(false);
                // Compare before write: if the value moved since the inspection, the plan's Old
                // value no longer describes what would be restored.
                if (!Same(current, plan.Old))
                {
                    outcomes.Add(new(plan.Preview.Id, AssistantOutcomeStatus.Conflict, "状态已在检查后改变，请重新检查；未修改。"));
                    continue;
                }
                token.ThrowIfCancellationRequested();
                // The recovery host is started before the journal entry exists, so a power change
                // is never recorded without a host that can undo it.
                if (IsPowerSetting(plan.Setting) && powerRecoveryHost is not null)
                {
                    await powerRecoveryHost.EnsureStartedAsync(token).ConfigureAwait(false);
                }
                // The entry is saved as Prepared before the write. If the process stops mid-write,
                // the restore paths still find it and decide by comparing the current value
                // against Original and Written.
                var entry = new AssistantJournalEntry(Guid.NewGuid().ToString("N"), plan.Preview.Id, plan.Setting, plan.Old, plan.New, "Prepared")
                { RestoreSession = IsPowerSetting(plan.Setting) ? restoreSession : null, AutomaticPower = automatic };
                // Restored entries are dropped whenever a new entry is appended, so finished
                // history does not accumulate.
                journal = journal with { Entries = [.. journal.Entries.Where(e => e.State != "Restored"), entry] };
                store.Save(journal);
                if (IsPowerSetting(entry.Setting))
                {
                    // Marks the entry as this run's own, so TrackPowerRecovery does not count it
                    // as left over from an earlier run.
                    ownedPowerEntries.Add(entry.Id);
                }
                try { await system.WriteAsync(entry.Setting, entry.Original, entry.Written).ConfigureAwait(false); }
                catch (AssistantWriteNotStartedException ex)
                {
                    var completed = Replace(journal, entry with { State = "Restored" });
                    store.Save(completed);
                    journal = completed;
                    outcomes.Add(new(entry.ActionId, AssistantOutcomeStatus.Conflict, ex.Message + " 未修改，也不会在恢复时撤销这次外部变更。"));
                    break;
                }
                // The read-back takes no token, so a cancellation after the write cannot leave the
                // result unchecked.
                current = await system.ReadAsync(entry.Setting).ConfigureAwait(false);
                if (!Same(current, entry.Written))
                {
                    // The entry stays Prepared. The handler below records a failure and stops, and
                    // the restore paths later decide from the live value.
                    throw new IOException("写入后读回不一致；保留恢复记录，结果未确认。");
                }
                journal = Replace(journal, entry with { State = "Applied" });
                store.Save(journal);
                outcomes.Add(new(entry.ActionId, AssistantOutcomeStatus.Applied, plan.Preview.Title + "已写入并读回一致；不代表游戏性能已验证。"));
            }
            catch (Exception ex) when (Handled(ex)) { outcomes.Add(new(plan.Preview.Id, AssistantOutcomeStatus.Failed, ex.Message)); break; }
        }
        // Result refreshes the power-recovery flags from the final journal, and the cached
        // checkup's recovery flag is kept in step.
        var result = Result(outcomes, journal);
        if (lastCheckup is not null) { lastCheckup = lastCheckup with { HasRecovery = result.HasRecovery }; }
        return result;
    }
    /// <summary>
    /// Permanent changes that are not journaled: read, compare, write, read back. The plan is
    /// removed in every case, so the same id cannot be applied twice without a new inspection.
    /// Replay kinds go to SaveDisabledReplayAsync, which follows the same steps with
    /// replay-specific messages.
    /// </summary>
    private async Task<AssistantActionOutcome> SavePreferenceAsync(Plan plan, CancellationToken token)
    {
        if (plan.Setting.Kind is AssistantSettingKind.NvidiaInstantReplay or AssistantSettingKind.XboxHistoricalCapture or AssistantSettingKind.AmdInstantReplay)
        {
            return await SaveDisabledReplayAsync(plan, token).ConfigureAwait(false);
        }
        try
        {
            var current = await system.ReadAsync(plan.Setting, token).ConfigureAwait(false);
            if (!Same(current, plan.Old))
            {
                return new(plan.Preview.Id, AssistantOutcomeStatus.Conflict, "设置已在检查后改变，请重新检查；未修改。");
            }
            token.ThrowIfCancellationRequested();
            // The expected old value is passed along, so the system can refuse the write if the
            // value no longer matches.
            await system.WriteAsync(plan.Setting, plan.Old, plan.New).ConfigureAwait(false);
            current = await system.ReadAsync(plan.Setting).ConfigureAwait(false);
            // A write that reads back differently is reported as Failed and does not stop the
            // loop; an exception here is also reported as Failed.
            return Same(current, plan.New)
                ? new(plan.Preview.Id, AssistantOutcomeStatus.ConfigurationSaved, plan.Preview.Title + "已永久保存；之后由用户在系统设置中修改。")
                : new(plan.Preview.Id, AssistantOutcomeStatus.Failed, "保存结果未确认，请重新检查或在系统设置中核对。");
        }
        catch (AssistantWriteNotStartedException ex) { return new(plan.Preview.Id, AssistantOutcomeStatus.Conflict, ex.Message); }
        catch (Exception ex) when (Handled(ex)) { return new(plan.Preview.Id, AssistantOutcomeStatus.Failed, "保存结果未确认：" + ex.Message); }
        finally { plans.Remove(plan.Preview.Id); }
    }
    private async Task<AssistantActionOutcome> SaveDisabledReplayAsync(Plan plan, CancellationToken token)
    {
        try
        {
            var current = await system.ReadAsync(plan.Setting, token).ConfigureAwait(false);
            if (!Same(current, plan.Old))
            {
                return new(plan.Preview.Id, AssistantOutcomeStatus.Conflict, "录制配置已在检查后改变，请重新检查；未修改。");
            }
            token.ThrowIfCancellationRequested();
            await system.WriteAsync(plan.Setting, plan.Old, plan.New).ConfigureAwait(false);
            current = await system.ReadAsync(plan.Setting).ConfigureAwait(false);
            return Same(current, plan.New)
                ? new(plan.Preview.Id, AssistantOutcomeStatus.ConfigurationSaved, plan.Preview.Title + "：配置已关闭并读回确认；实际录制是否停止未确认。关闭后不自动恢复。")
                : new(plan.Preview.Id, AssistantOutcomeStatus.Failed, "写入后未读回关闭配置，保存结果未确认；实际录制是否停止未确认，请重新体检或在设置中核对。");
        }
        catch (AssistantWriteNotStartedException ex) { return new(plan.Preview.Id, AssistantOutcomeStatus.Conflict, ex.Message); }
        catch (Exception ex) when (Handled(ex)) { return new(plan.Preview.Id, AssistantOutcomeStatus.Failed, "录制配置保存结果未确认；实际录制是否停止未确认。请重新体检或在设置中核对。" + ex.Message); }
        finally { plans.Remove(plan.Preview.Id); }
    }
    /// <summary>
    /// Restores every unfinished entry and also reverts any running display preview first.
    /// </summary>
    public Task<AssistantActionResult> RestoreAsync(CancellationToken token = default)
        => RestoreMatchingAsync(_ => true, true, token);

    /// <summary>
    /// Restores matching unfinished entries, newest first. An entry already at its original value
    /// is closed, except a Prepared vendor-mode entry, which is kept as a Conflict. A value changed
    /// by someone else is left alone and its record kept. Otherwise the entry is marked Restoring,
    /// written back and read back. The first handled failure stops the loop.
    /// </summary>
    private async Task<AssistantActionResult> RestoreMatchingAsync(Func<AssistantJournalEntry, bool> matches, bool revertDisplay, CancellationToken token)
    {
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            if (revertDisplay && pendingPreview is not null && displayHost is not null)
            {
                var revert = await displayHost.RevertAsync(pendingPreview.Id, token).ConfigureAwait(false);
                pendingPreview = revert.PendingDisplayPreview;
                // If the preview host fails to revert, the result is returned before the journal
                // is touched.
                if (!revert.Success) { return revert; }
            }
            using var journalLock = store.Acquire();
            var journal = store.Load();
            var outcomes = new List<AssistantActionOutcome>();
            // With nothing to restore this returns an empty result, which Result reports as a
            // success.
            if (!revertDisplay && !RecoveryEntries(journal).Any(matches)) { return Result(outcomes, journal); }
            if (powerRecoveryHost is not null && RecoveryEntries(journal).Any(e => matches(e) && IsPowerSetting(e.Setting)))
            {
                await powerRecoveryHost.EnsureStartedAsync(token).ConfigureAwait(false);
            }
            // Reverse undoes later changes before earlier ones. The snapshot is needed because
            // `journal` is replaced during the loop; each entry is matched back by its Id in
            // Replace.
            foreach (var entry in RecoveryEntries(journal).Where(matches).Reverse().ToArray())
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    var current = await system.ReadAsync(entry.Setting, token).ConfigureAwait(false);
                    if (Same(current, entry.Original))
                    {
                        // A vendor switch recorded only as Prepared may not have taken effect yet,
                        // so seeing the original value does not prove it is finished.
                        if (entry.Setting.Kind == AssistantSettingKind.OemPowerMode && entry.State == "Prepared")
                        {
                            outcomes.Add(new(entry.ActionId, AssistantOutcomeStatus.Conflict, "厂商切换结果未确认，当前仍为原值；保留记录，稍后核对。")); continue;
                        }
                        var completed = Replace(journal, entry with { State = "Restored" });
                        store.Save(completed); journal = completed;
                        outcomes.Add(new(entry.ActionId, AssistantOutcomeStatus.AlreadyRestored, "已是原值，无需写入。")); continue;
                    }
                    if (!Same(current, entry.Written))
                    {
                        outcomes.Add(new(entry.ActionId, AssistantOutcomeStatus.Conflict, "当前值已由外部改变，保留外部修改及原始恢复记录。")); continue;
                    }
                    token.ThrowIfCancellationRequested();
                    // Restoring is saved before the write so an interrupted restore remains an
                    // unfinished entry for the next attempt.
                    journal = Replace(journal, entry with { State = "Restoring" });
                    store.Save(journal);
                    await system.WriteAsync(entry.Setting, entry.Written, entry.Original).ConfigureAwait(false);
                    current = await system.ReadAsync(entry.Setting).ConfigureAwait(false);
                    if (!Same(current, entry.Original)) { throw new IOException("恢复后读回不一致；保留恢复记录。"); }
                    var restored = Replace(journal, entry with { State = "Restored" });
                    store.Save(restored); journal = restored;
                    outcomes.Add(new(entry.ActionId, AssistantOutcomeStatus.Restored, "原值已恢复并读回一致。"));
                }
                catch (Exception ex) when (Handled(ex)) { outcomes.Add(new(entry.ActionId, AssistantOutcomeStatus.Failed, ex.Message)); break; }
            }
            // Restored values make every offered plan stale, so all plans are dropped until the
            // next inspection.
            plans.Clear();
            return Result(outcomes, journal);
        }
        catch (Exception ex) when (Handled(ex)) { return new(false, "恢复未完成；请保留恢复记录。", [new AssistantActionOutcome("", AssistantOutcomeStatus.Failed, ex.Message)], HasRecovery: true); }
        finally { gate.Release(); }
    }
    public Task<AssistantCheckup> DismissAsync(string findingId, CancellationToken token = default) => SetDismissedAsync(findingId, true, token);
    public Task<AssistantCheckup> UndismissAsync(string findingId, CancellationToken token = default) => SetDismissedAsync(findingId, false, token);
    /// <summary>
    /// Only findings in the current checkup can be dismissed; any other id throws
    /// ArgumentException, which is not caught here. The flag is stored in the journal under the
    /// mapped dismissal id. Dismissing twice keeps one copy, and undismissing removes every copy.
    /// </summary>
    private async Task<AssistantCheckup> SetDismissedAsync(string findingId, bool dismissed, CancellationToken token)
    {
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            if (lastCheckup is null || !lastCheckup.Findings.Any(f => f.Id == findingId))
            {
                throw new ArgumentException("只能忽略当前检查中已展示的提醒。", nameof(findingId));
            }
            using var journalLock = store.Acquire();
            var journal = store.Load();
            var dismissalId = dismissalIds.GetValueOrDefault(findingId, findingId);
            var next = journal with { DismissedFindingIds = [.. dismissed
                ? journal.DismissedFindingIds.Append(dismissalId).Distinct(StringComparer.Ordinal)
                : journal.DismissedFindingIds.Where(id => id != dismissalId)] };
            store.Save(next);
            return lastCheckup = lastCheckup with
            {
                HasRecovery = HasRecovery(next),
                Findings = [.. lastCheckup.Findings.Select(f => f.Id == findingId
                    ? f with { Dismissed = dismissed } : f)]
            };
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Requires no running preview, a display host, a current checkup and a DisplayPreview plan for
    /// the id. The request carries a fresh preview id, the selected executable (or an empty string)
    /// and the plan's old, new and persisted modes.
    /// </summary>
    public async Task<AssistantActionResult> BeginDisplayPreviewAsync(string actionId, CancellationToken token = default)
    {
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            if (pendingPreview is not null || displayHost is null || lastCheckup is null || !plans.TryGetValue(actionId, out var plan) || plan.Preview.Kind != AssistantActionKind.DisplayPreview)
            {
                return new(false, "请先检查并明确选择可用的显示预览。", [new AssistantActionOutcome(actionId, AssistantOutcomeStatus.Rejected, "未开始预览。")], lastCheckup?.HasRecovery == true);
            }
            var request = new AssistantDisplayRequest(Guid.NewGuid().ToString("N"), actionId, lastCheckup.SelectedExecutablePath ?? "",
                plan.Setting, plan.Old, plan.New, 0, 0, plan.Persisted);
            var result = await displayHost.BeginAsync(request, token).ConfigureAwait(false);
            // On failure the host's recovery flag is combined with the existing one, so a failed
            // start never hides recovery records already known.
            if (!result.Success) { result = result with { HasRecovery = result.HasRecovery || lastCheckup.HasRecovery }; }
            pendingPreview = result.PendingDisplayPreview;
            lastCheckup = lastCheckup with { HasRecovery = result.HasRecovery, PendingDisplayPreview = pendingPreview };
            // The plan is consumed whether or not the host started the preview.
            plans.Remove(actionId);
            return result;
        }
        finally { gate.Release(); }
    }

    public Task<AssistantActionResult> ConfirmDisplayPreviewAsync(string previewId, CancellationToken token = default) => DecideDisplayAsync(previewId, true, token);
    public Task<AssistantActionResult> RevertDisplayPreviewAsync(string previewId, CancellationToken token = default) => DecideDisplayAsync(previewId, false, token);
    /// <summary>
    /// Acts only on the preview that is currently running. The host's answer becomes the new
    /// pending preview, which may be null or may still be set, and all plans are dropped because
    /// the display state has changed.
    /// </summary>
    private async Task<AssistantActionResult> DecideDisplayAsync(string id, bool keep, CancellationToken token)
    {
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            if (displayHost is null || pendingPreview?.Id != id)
            {
                return new(false, "没有匹配的活动预览。", [new AssistantActionOutcome(id, AssistantOutcomeStatus.Rejected, "未修改显示器。")], lastCheckup?.HasRecovery == true);
            }
            var result = keep ? await displayHost.ConfirmAsync(id, token).ConfigureAwait(false) : await displayHost.RevertAsync(id, token).ConfigureAwait(false);
            pendingPreview = result.PendingDisplayPreview;
            if (lastCheckup is not null) { lastCheckup = lastCheckup with { HasRecovery = result.HasRecovery, PendingDisplayPreview = pendingPreview }; }
            plans.Clear();
            return result;
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// Settings-link plans store null setting and values. ApplyPlansCoreAsync never reads them,
    /// because a SettingsLink plan is reported as SettingsRequired before any read. Links with the
    /// same finding, target, old and new text hash to the same id and replace each other in
    /// `plans`.
    /// </summary>
    private AssistantActionPreview Link(string finding, string title, string uri, string cost, string old = "未知 / 待确认", string next = "由用户在 Windows 设置中确认", string target = "当前 Windows 用户")
    {
        var id = ActionId(finding, target, old, next);
        var action = new AssistantActionPreview(id, finding, title, target, old, next, cost, AssistantActionKind.SettingsLink, uri);
        plans[id] = new(action, null!, null!, null!);
        return action;
    }
    /// <summary>
    /// A finding is shown as dismissed when the journal lists its dismissal id, or its own id when
    /// no dismissal id is given.
    /// </summary>
    private static AssistantFinding Finding(string id, string title, string detail, AssistantFindingStatus status, IReadOnlyList<AssistantActionPreview> actions, AssistantJournal journal, string? dismissalId = null)
        => new(id, title, detail, status, journal.DismissedFindingIds.Contains(dismissalId ?? id, StringComparer.Ordinal), actions);
    /// <summary>
    /// SHA-256 of the values joined with a NUL separator, returned as 64 uppercase hex characters.
    /// The separator keeps ("ab","c") and ("a","bc") from producing the same id.
    /// </summary>
    private static string ActionId(params string[] values)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\0', values))));
    }
    public static bool IsKnownOverlay(Guid value) => value == Guid.Empty || value == BestPerformance || value == BestEfficiency;
    public static AssistantValue PowerValue(Guid value) => new(value.ToString("D"), value == Guid.Empty ? "平衡" : value == BestPerformance ? "最佳性能" : value == BestEfficiency ? "最佳能效" : "未知 Windows 电源模式");
    /// <summary>
    /// Compares raw values by ordinal comparison; display text plays no part.
    /// </summary>
    private static bool Same(AssistantValue a, AssistantValue b) => string.Equals(a.RawValue, b.RawValue, StringComparison.Ordinal);
    /// <summary>
    /// An entry is unfinished when it is not Restored and it is one of three kinds: an automatic
    /// power change; a display registry mode not yet Applied; or a display mode with no Applied
    /// registry entry sharing its ActionId. Power entries without AutomaticPower are never counted.
    /// </summary>
    internal static IEnumerable<AssistantJournalEntry> RecoveryEntries(AssistantJournal journal) => journal.Entries.Where(e =>
        e.State != "Restored" && (
            (IsPowerSetting(e.Setting) && e.AutomaticPower) ||
            (e.Setting.Kind == AssistantSettingKind.DisplayRegistryMode && e.State != "Applied") ||
            (e.Setting.Kind == AssistantSettingKind.DisplayMode && !journal.Entries.Any(saved => saved.ActionId == e.ActionId && saved.Setting.Kind == AssistantSettingKind.DisplayRegistryMode && saved.State == "Applied"))));
    private static bool HasRecovery(AssistantJournal journal) => RecoveryEntries(journal).Any();
    private static AssistantJournal Replace(AssistantJournal journal, AssistantJournalEntry entry) => journal with { Entries = [.. journal.Entries.Select(e => e.Id == entry.Id ? entry : e)] };
    /// <summary>
    /// Success means every outcome is Applied, Restored, AlreadyRestored or ConfigurationSaved; an
    /// empty list counts as success and gets the "nothing to restore" message.
    /// </summary>
    private AssistantActionResult Result(IReadOnlyList<AssistantActionOutcome> outcomes, AssistantJournal journal)
    {
        TrackPowerRecovery(journal);
        var success = outcomes.All(o => o.Status is AssistantOutcomeStatus.Applied or AssistantOutcomeStatus.Restored or AssistantOutcomeStatus.AlreadyRestored or AssistantOutcomeStatus.ConfigurationSaved);
        return new(success, outcomes.Count == 0 ? "没有需要恢复的操作。" : success ? "已完成。" : "部分操作未完成，详见操作详情。", outcomes, HasRecovery(journal));
    }
    /// <summary>
    /// Exception types treated as operational failures. Anything else, including
    /// OperationCanceledException, propagates.
    /// </summary>
    private static bool Handled(Exception ex) => ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or Win32Exception or JsonException or NotSupportedException or InvalidOperationException;
    /// <summary>
    /// Restores power entries left by an earlier run, meaning those not in `ownedPowerEntries`. The
    /// check and the host start happen under the gate, which is then released before
    /// RestoreMatchingAsync acquires it again, so another operation can run in between.
    /// </summary>
    public async Task<AssistantActionResult> RecoverPowerAfterRestartAsync(CancellationToken token = default)
    {
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            using var journalLock = store.Acquire();
            var journal = store.Load(); TrackPowerRecovery(journal);
            if (!HasPreviousPowerRecovery)
            {
                return Result([], journal);
            }
            if (powerRecoveryHost is not null)
            {
                await powerRecoveryHost.EnsureStartedAsync(token).ConfigureAwait(false);
            }
        }
        finally { gate.Release(); }
        return await RestoreMatchingAsync(e => IsPowerSetting(e.Setting) && !ownedPowerEntries.Contains(e.Id), false, token).ConfigureAwait(false);
    }
    /// <summary>
    /// Restores only entries flagged as automatic power changes, leaving any display preview
    /// running.
    /// </summary>
    public Task<AssistantActionResult> RestoreAutomaticPowerAsync(CancellationToken token = default)
        => RestoreMatchingAsync(e => IsPowerSetting(e.Setting) && e.AutomaticPower, false, token);
    /// <summary>
    /// Stops the host only when no power recovery is pending, judged by the flag from the last
    /// journal load.
    /// </summary>
    public async Task ReleasePowerRecoveryHostIfIdleAsync(CancellationToken token = default)
    {
        await gate.WaitAsync(token).ConfigureAwait(false);
        try { if (!HasPowerRecovery && powerRecoveryHost is not null) { await powerRecoveryHost.StopAsync(token).ConfigureAwait(false); } }
        finally { gate.Release(); }
    }
    /// <summary>
    /// Unlike the idle variant, this stops the host without taking the gate or checking for pending
    /// recovery.
    /// </summary>
    public Task StopPowerRecoveryHostAsync(CancellationToken token = default) => powerRecoveryHost?.StopAsync(token) ?? Task.CompletedTask;
    /// <summary>
    /// The policy is checked before the gate is taken. Under the gate, any pending power recovery,
    /// a system without power support, or no confirmed AC supply ends the call without writing.
    /// Otherwise it builds reversible overlay and vendor plans and applies them as automatic. The
    /// first result value is false only while waiting for power; a partly failed apply still
    /// returns true, with the details in the nested result.
    /// </summary>
    public async Task<AssistantAutomaticPowerResult> ApplyAutomaticPowerAsync(AssistantPowerPolicy policy, AssistantSessionBinding binding, CancellationToken token = default)
    {
        if (!policy.Enabled || (!policy.WindowsPerformance && !policy.OemPerformance))
        {
            return new(true, "会话电源调整未开启。", null);
        }
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            using var journalLock = store.Acquire();
            var journal = store.Load(); TrackPowerRecovery(journal);
            if (HasPowerRecovery) { return new(true, "已有电源调整，结束后恢复。", null); }
            if (system is not IAssistantPowerSystem powerSystem)
            {
                return new(true, "电源适配器不可用。", null);
            }
            var power = await powerSystem.InspectPowerAsync(token).ConfigureAwait(false);
            if (power.OnAcPower != true || power.Observation.Supply == AssistantPowerSupply.DischargingOnSupply)
            {
                return new(false, "等待接电且供电状态允许。", null);
            }
            var selected = new List<Plan>();
            if (policy.WindowsPerformance && power.Overlay is { } overlay && IsKnownOverlay(overlay) && overlay != BestPerformance)
            {
                var old = PowerValue(overlay); var next = PowerValue(BestPerformance);
                // The id hashes the session id and the starting overlay, so the same session from
                // the same overlay always yields the same id.
                var id = ActionId("auto-power", binding.SessionId.ToString(), old.RawValue);
                var action = new AssistantActionPreview(id, "power", "会话 Windows 性能模式", AcPower.Target, old.DisplayValue, next.DisplayValue, "游戏结束后恢复。", AssistantActionKind.ReversibleChange);
                selected.Add(new(action, AcPower, old, next));
            }
            // The vendor change needs a restorable provider whose current and performance presets
            // are both known and differ.
            if (policy.OemPerformance && power.Oem is { CanRestore: true, Current: not null, Performance: not null } oem && oem.Current.RawValue != oem.Performance.RawValue)
            {
                var setting = new AssistantSetting(AssistantSettingKind.OemPowerMode, oem.Target);
                var action = new AssistantActionPreview(ActionId("auto-oem", binding.SessionId.ToString(), oem.Target, oem.Current.RawValue), "oem-power", "会话厂商性能模式", oem.Provider, oem.Current.DisplayValue, oem.Performance.DisplayValue, "游戏结束后恢复。", AssistantActionKind.ReversibleChange);
                selected.Add(new(action, setting, oem.Current, oem.Performance));
            }
            if (selected.Count == 0)
            {
                return new(true, "已是目标档位，或此设备不支持所选调整。", null);
            }
            // Power journal entries take their RestoreSession from this field, so the binding is
            // swapped in for this apply and put back in finally, even on failure.
            var previousBinding = restoreSession;
            try
            {
                restoreSession = binding;
                var result = await ApplyPlansCoreAsync(selected, journal, true, token).ConfigureAwait(false);
                return new(true, result.Success ? "会话性能模式已应用，结束后恢复。" : "电源调整未完成，请查看结果。", result);
            }
            finally { restoreSession = previousBinding; }
        }
        finally { gate.Release(); }
    }
    private static bool IsPowerSetting(AssistantSetting setting)
        => setting.Kind is AssistantSettingKind.PowerOverlay or AssistantSettingKind.OemPowerMode;
    /// <summary>
    /// HasPowerRecovery counts every unfinished power entry; HasPreviousPowerRecovery counts only
    /// those not written by this instance.
    /// </summary>
    private void TrackPowerRecovery(AssistantJournal journal)
    {
        HasPowerRecovery = RecoveryEntries(journal).Any(e => IsPowerSetting(e.Setting));
        HasPreviousPowerRecovery = RecoveryEntries(journal).Any(e => IsPowerSetting(e.Setting) && !ownedPowerEntries.Contains(e.Id));
    }
    /// <summary>
    /// Restores every unfinished power entry, automatic or from an earlier run, without touching a
    /// display preview.
    /// </summary>
    public Task<AssistantActionResult> RestorePowerOnCloseAsync(CancellationToken token = default)
        => RestoreMatchingAsync(e => IsPowerSetting(e.Setting), false, token);
    /// <summary>
    /// Adds three findings: supply, effective mode and vendor mode. It adds nothing when the
    /// observation is Unknown and there is no vendor data.
    /// </summary>
    private void AddPowerReadings(AssistantPowerState power, List<AssistantFinding> findings, AssistantJournal journal)
    {
        var p = power.Observation;
        if (p == AssistantPowerObservation.Unknown && power.Oem is null) { return; }
        var source = (power.OnAcPower == true ? "已接电" : power.OnAcPower == false ? (p.Mobile == true ? "正在使用电池" : "未接交流电") : "供电未知")
            + " · " + (p.Supply is AssistantPowerSupply.DischargingOnSupply ? "电池仍在耗电" : p.Supply is AssistantPowerSupply.Adequate ? "系统供电状态正常" : p.Supply is AssistantPowerSupply.NotPresent ? "未检测到外部供电" : "供电能力未知");
        var energySaver = p.EnergySaver == true ? "节能已开启" : p.EnergySaver == false ? "节能未开启" : "节能未知";
        // ActionAvailable when the battery drains while plugged in, or when a mobile device runs
        // on battery; Unknown when AC state or supply is unknown; otherwise Healthy.
        findings.Add(Finding("power-supply", "供电", source + "。接电仍耗电不一定是充电器故障；未推断充电瓦数。", p.Supply == AssistantPowerSupply.DischargingOnSupply
            || (power.OnAcPower == false && p.Mobile == true) ? AssistantFindingStatus.ActionAvailable : power.OnAcPower is null || p.Supply is AssistantPowerSupply.Unknown ? AssistantFindingStatus.Unknown : AssistantFindingStatus.Healthy, [], journal) with { Summary = source });
        // Healthy only when the effective mode falls between 0 and 6 inclusive.
        findings.Add(Finding("power-effective", "生效模式", "Windows 当前生效类别与用户保存的选择分别读取；不能据此推断厂商功率和帧率。", p.EffectiveMode is >= 0 and <= 6 ? AssistantFindingStatus.Healthy : AssistantFindingStatus.Unknown, [], journal) with { Summary = p.EffectiveLabel + " · " + energySaver });
        var oem = power.Oem;
        var actions = new List<AssistantActionPreview>();
        var status = AssistantFindingStatus.Unknown;
        var summary = oem?.Detail ?? "厂商模式未知";
        if (oem?.Current is not null) { summary = oem.Provider + " · " + oem.Current.DisplayValue; }
        // The vendor mode is judged only with a restorable provider, known presets, AC power and
        // no drain. Then it is Healthy if already at performance, offers a non-one-click save if
        // not, and is Blocked when an unfinished entry for that target exists.
        if (oem is { CanRestore: true, Current: not null, Performance: not null } && power.OnAcPower == true && p.Supply != AssistantPowerSupply.DischargingOnSupply)
        {
            status = AssistantFindingStatus.Healthy;
            if (oem.Current.RawValue != oem.Performance.RawValue)
            {
                var setting = new AssistantSetting(AssistantSettingKind.OemPowerMode, oem.Target);
                if (!RecoveryEntries(journal).Any(e => e.Setting == setting))
                {
                    var id = ActionId("oem-power", setting.Target, oem.Current.RawValue, oem.Performance.RawValue);
                    var action = new AssistantActionPreview(id, "oem-power", "使用厂商性能模式", oem.Provider, oem.Current.DisplayValue, oem.Performance.DisplayValue, "永久保存厂商标准预设，可能增加功耗、温度和风扇噪声；之后由用户在厂商设置中修改。不修改自定义功率、风扇曲线或超频。", AssistantActionKind.SavedConfigurationChange)
                    { IncludeInOneClickByDefault = false };
                    plans[id] = new(action, setting, oem.Current, oem.Performance);
                    actions.Add(action); status = AssistantFindingStatus.ActionAvailable;
                }
                else { status = AssistantFindingStatus.Blocked; }
            }
        }
        findings.Add(Finding("oem-power", "厂商性能模式", oem?.Detail ?? "未取得厂商模式。", status, actions, journal) with { Summary = summary });
    }
    /// <summary>
    /// Persisted is set only for display previews, where it carries the saved mode alongside the
    /// current and target modes.
    /// </summary>
    private sealed record Plan(AssistantActionPreview Preview, AssistantSetting Setting, AssistantValue Old, AssistantValue New, AssistantValue? Persisted = null);
}
