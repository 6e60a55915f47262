/*
 * Turns Windows-native power and display calls, plus optional replay, GPU-preference, power-probe
 * and OEM-power adapters, into one machine snapshot and into per-setting reads and writes.
 * Inspection queries each source separately. A recognised native failure becomes a null, Unknown
 * or placeholder part instead of failing the whole snapshot, while cancellation of the caller's
 * token still propagates. ReadAsync and WriteAsync dispatch on the setting kind and check its
 * exact target string before delegating. An unknown kind, a mismatched target or an absent adapter
 * throws NotSupportedException. The power-overlay write checks the current value against the
 * expected one here; other kinds pass expected to the adapter that writes.
 */
namespace DorroTia.Client.Product.GameAssistant;

using System.ComponentModel;
using System.IO;

/// <summary>
/// Separated Windows-native contract. Tests can drive the adapter without changing the
/// platform, registry, deliveries, elevation, or persistent machine configuration.
/// </summary>
internal interface IAssistantWindowsNative
{
    bool? ReadAcPower();
    Guid ReadAcMode();
    void SetAcMode(Guid value);
    IReadOnlyList<AssistantDisplayState> InspectDisplays(CancellationToken token);
    AssistantDisplayMode ReadDisplayMode(AssistantDisplayTarget target, bool persisted = false);
    void SetDisplayMode(AssistantDisplayTarget target, AssistantDisplayMode expected,
        AssistantDisplayMode value, bool persistOnly = false);
    /// <summary>
    /// This default interface body means an implementation that does not override it reports no
    /// desktop GPU state.
    /// </summary>
    public AssistantDesktopGpuState? InspectDesktopGpu() => null;
}

/// <summary>
/// Concrete Windows adapter. Writes fetch a fresh value immediately before mutation,
/// return only verified effects, and never claim performance from a request or setting.
/// </summary>
public sealed partial class WindowsAssistantSystem : IAssistantSystem, IAssistantPowerSystem
{
    private readonly IAssistantWindowsNative native;
    private readonly IReplayInspector? replay;
    private readonly IGameGpuPreference? gpuPreference;
    private readonly IAssistantPowerProbe? powerProbe;
    private readonly IAssistantOemPower? oemPower;

    /// <summary>
    /// The public constructor wires the concrete Windows implementations. The internal one lets
    /// each optional adapter be null, which drops that part from inspection and makes its settings
    /// unsupported.
    /// </summary>
    public WindowsAssistantSystem() : this(new AssistantWindowsNative(),
        new ReplayInspectionService(),
        new GameGpuPreference(new WindowsGameGpuPreferenceStore()),
        new WindowsPowerObservation(), new OemPowerModes(() => new WindowsOemWmi())) {
    }

    internal WindowsAssistantSystem(IAssistantWindowsNative native,
        IReplayInspector? replay = null,
        IGameGpuPreference? gpuPreference = null,
        IAssistantPowerProbe? powerProbe = null,
        IAssistantOemPower? oemPower = null)
    {
        this.native = native;
        this.replay = replay;
        this.gpuPreference = gpuPreference;
        this.powerProbe = powerProbe;
        this.oemPower = oemPower;
    }

    public async Task<AssistantPowerState> InspectPowerAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // If the native read throws, ac and overlay stay null and the detail carries the exception
        // message. overlay.Value is only used right after it is assigned.
        bool? ac = null;
        Guid? overlay = null;
        string detail;
        try
        {
            ac = native.ReadAcPower();
            overlay = native.ReadAcMode();
            detail = "Windows 交流供电用户配置：" +
                GameAssistantActions.PowerValue(overlay.Value).DisplayValue +
                "。用户配置可能被其他系统信号覆盖；未将其视为实际生效模式、OEM 性能模式或性能提升。";
        }
        catch (Exception ex) when (NativeFailure(ex))
        {
            detail = "无法确认 Windows 用户电源模式：" + ex.Message;
        }
        var observation = AssistantPowerObservation.Unknown;
        AssistantOemPowerState? oem = null;
        // A failed probe leaves the observation Unknown and adds no detail.
        if (powerProbe is not null)
            try { observation = await powerProbe.InspectAsync(token).ConfigureAwait(false); }
            catch (Exception ex) when (NativeFailure(ex)) { }
        if (oemPower is not null)
            try { oem = oemPower.Inspect(); }
            catch (Exception ex) when (OemPowerModes.Failure(ex))
            {
                // A failed OEM read yields an "Unknown" placeholder rather than null. Null then
                // means only that no OEM adapter exists.
                oem = new AssistantOemPowerState("Unknown", "", null, null, false, null,
                    "厂商模式读取未完成。");
            }
        return new AssistantPowerState(ac, overlay, detail) { Observation = observation, Oem = oem };
    }

    public async Task<AssistantMachineState> InspectAsync(string selectedExecutablePath,
        CancellationToken token)
    {
        // InspectPowerAsync checks the token before doing any work.
        var power = await InspectPowerAsync(token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        IReadOnlyList<AssistantDisplayState> displays;
        try { displays = native.InspectDisplays(token); }
        catch (Exception ex) when (NativeFailure(ex))
        {
            // The failure becomes a single placeholder display carrying the message, so
            // FirstOrDefault below picks it as the main display.
            displays = [new(null, null, null, [], "无法读取显示器：" + ex.Message)];
        }
        // An empty list falls back to a "no display" placeholder.
        var display = displays.FirstOrDefault() ??
            new AssistantDisplayState(null, null, null, [], "没有可用的显示器。");
        AssistantDesktopGpuState? desktopGpu = null;
        try { desktopGpu = native.InspectDesktopGpu(); }
        catch (Exception ex) when (NativeFailure(ex)) { }
        ReplayInspection? recording = null;
        if (replay is not null)
        {
            // The linked source cancels when the caller's token does, or after 3 seconds,
            // whichever comes first.
            using var replayTimeout = CancellationTokenSource
                .CreateLinkedTokenSource(token);
            replayTimeout.CancelAfter(TimeSpan.FromSeconds(3));
            // When only the 3-second timeout fires, the filter is true, the cancellation is
            // swallowed and recording stays null. Caller cancellation fails the filter and
            // propagates.
            try { recording = await replay.InspectAsync(replayTimeout.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { }
            catch (Exception ex) when (NativeFailure(ex)) { }
        }
        AssistantGpuPreferenceState? gpuState = null;
        // GPU preference is only inspected for a non-blank executable path. SecurityException is
        // also tolerated for this source.
        if (gpuPreference is not null && !string.IsNullOrWhiteSpace(selectedExecutablePath))
        {
            token.ThrowIfCancellationRequested();
            try { gpuState = gpuPreference.Inspect(selectedExecutablePath); }
            catch (Exception ex) when (NativeFailure(ex) || ex is System.Security.SecurityException) { }
        }
        return new AssistantMachineState(power, display)
        {
            Displays = displays,
            DesktopGpu = desktopGpu,
            Replay = recording,
            GpuPreference = gpuState
        };
    }

    /// <summary>
    /// Reads the one setting the kind and target name. Display settings read the live mode, or the
    /// saved one for DisplayRegistryMode.
    /// </summary>
    public async Task<AssistantValue> ReadAsync(AssistantSetting setting, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        switch (setting.Kind)
        {
            case AssistantSettingKind.PowerOverlay:
                ValidatePowerSetting(setting);
                return GameAssistantActions.PowerValue(native.ReadAcMode());
            case AssistantSettingKind.DisplayMode or AssistantSettingKind.DisplayRegistryMode:
                // The saved mode is read only for DisplayRegistryMode; DisplayMode reads the live
                // mode.
                return DisplayPreviewWatchdog.DisplayValue(native.ReadDisplayMode(DisplayPreviewWatchdog.ParseTarget(setting),
                    persisted: setting.Kind == AssistantSettingKind.DisplayRegistryMode));
            case AssistantSettingKind.NvidiaInstantReplay:
                return await ReplaySettings(setting).ReadSettingAsync(token).ConfigureAwait(false);
            case AssistantSettingKind.XboxHistoricalCapture or AssistantSettingKind.AmdInstantReplay:
                // SavedReplayProvider validates the kind and target pair, and it is also run
                // inside SavedReplaySettings before the adapter is returned.
                return await SavedReplaySettings(setting).ReadSavedConfigurationAsync(SavedReplayProvider(setting), token).ConfigureAwait(false);
            case AssistantSettingKind.GameGpuPreference:
                return GpuPreference().Read(setting.Target);
            case AssistantSettingKind.OemPowerMode:
                return OemPower().Read(setting.Target);
            default:
                throw new NotSupportedException("没有支持此项设置的适配器；未修改。");
        }
    }

    /// <summary>
    /// Writes only when the live value still equals expected; otherwise nothing is started. Saved
    /// recording configurations can only be switched off.
    /// </summary>
    public async Task WriteAsync(AssistantSetting setting, AssistantValue expected, AssistantValue value,
        CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        switch (setting.Kind)
        {
            case AssistantSettingKind.PowerOverlay:
                ValidatePowerSetting(setting);
                // Format "D" requires the hyphenated 32-digit form. A bad value fails before the
                // current mode is even read.
                if (!Guid.TryParseExact(value.RawValue, "D", out var mode))
                    throw new AssistantWriteNotStartedException("Windows 电源模式值无效；未修改。");
                // The current and expected values are compared as RawValue strings. Any difference
                // stops the write before SetAcMode.
                if (GameAssistantActions.PowerValue(native.ReadAcMode()).RawValue != expected.RawValue)
                    throw new AssistantWriteNotStartedException("Windows 电源模式已变化；请重新检查。");
                native.SetAcMode(mode);
                return;
            case AssistantSettingKind.DisplayMode or AssistantSettingKind.DisplayRegistryMode:
                // Expected is parsed and passed on, so the native layer checks it. persistOnly
                // limits DisplayRegistryMode to the saved mode.
                native.SetDisplayMode(DisplayPreviewWatchdog.ParseTarget(setting), DisplayPreviewWatchdog.ParseMode(expected),
                    DisplayPreviewWatchdog.ParseMode(value), persistOnly: setting.Kind == AssistantSettingKind.DisplayRegistryMode);
                return;
            case AssistantSettingKind.NvidiaInstantReplay:
                await ReplaySettings(setting).WriteSettingAsync(expected, value, token).ConfigureAwait(false);
                return;
            case AssistantSettingKind.XboxHistoricalCapture or AssistantSettingKind.AmdInstantReplay:
                // Only the raw value "false" is accepted, so saved recording configurations can
                // only be switched off.
                if (value.RawValue != "false")
                    throw new AssistantWriteNotStartedException("录制配置只能保存为关闭；未写入。");
                await SavedReplaySettings(setting).DisableSavedConfigurationAsync(SavedReplayProvider(setting), expected, token).ConfigureAwait(false);
                return;
            case AssistantSettingKind.GameGpuPreference:
                GpuPreference().Write(setting.Target, expected, value);
                return;
            case AssistantSettingKind.OemPowerMode:
                OemPower().Write(setting.Target, expected, value);
                return;
            default:
                throw new NotSupportedException("没有支持此项设置的适配器；未修改。");
        }
    }

    /// <summary>
    /// These accessors turn an absent optional adapter into NotSupportedException at the point of
    /// use.
    /// </summary>
    private IAssistantOemPower OemPower() => oemPower ??
        throw new NotSupportedException("厂商电源模式适配器不可用。");

    private IGameGpuPreference GpuPreference() => gpuPreference ??
        throw new NotSupportedException("游戏 GPU 偏好适配器不可用。");

    private static void ValidatePowerSetting(AssistantSetting setting)
    {
        // The target must match "Windows/user/AC" exactly; any other string is rejected.
        if (setting.Kind != AssistantSettingKind.PowerOverlay ||
            setting.Target != "Windows/user/AC")
            throw new NotSupportedException("没有支持此项设置的适配器；未修改。");
    }

    private IReplaySettings ReplaySettings(AssistantSetting setting)
    {
        // The replay adapter must also implement IReplaySettings. An inspector without it cannot
        // read or write this setting.
        if (setting.Target != "NVIDIA/current-user/InstantReplay" ||
            replay is not IReplaySettings adapter)
            throw new NotSupportedException("NVIDIA 即时回放的受支持设置接口不可用；保留恢复记录。");
        return adapter;
    }

    /// <summary>
    /// A null setting falls through to the default arm and throws. A matching kind with a different
    /// target also throws.
    /// </summary>
    private static string SavedReplayProvider(AssistantSetting setting) => setting?.Kind switch
    {
        AssistantSettingKind.XboxHistoricalCapture when
            setting.Target == "Xbox/current-user/HistoricalCapture" => "Xbox",
        AssistantSettingKind.AmdInstantReplay when
            setting.Target == "AMD/current-user/InstantReplay" => "AMD",
        _ => throw new NotSupportedException("录制配置的提供方与目标不匹配；未修改。")
    };

    private IReplaySavedConfigurationSettings SavedReplaySettings(AssistantSetting setting)
    {
        // The result is discarded; the call only rejects a mismatched kind and target before the
        // adapter cast.
        _ = SavedReplayProvider(setting);
        return replay as IReplaySavedConfigurationSettings ??
            throw new NotSupportedException("录制配置保存适配器不可用。");
    }

    /// <summary>
    /// These exception types count as recoverable native failures in inspection. Others, including
    /// OperationCanceledException, propagate.
    /// </summary>
    private static bool NativeFailure(Exception ex) => ex is Win32Exception or IOException or
        UnauthorizedAccessException or NotSupportedException or EntryPointNotFoundException or
        DllNotFoundException or InvalidOperationException or ArgumentException;
}
