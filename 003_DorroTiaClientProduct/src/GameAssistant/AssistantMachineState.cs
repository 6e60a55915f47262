/*
 * Immutable records that snapshot the machine for the game assistant: a power observation, a
 * display with its available modes, and an aggregate state that combines them with GPU, replay and
 * GPU-preference data. Records give value equality, so two snapshots with equal fields compare
 * equal.
 */
using System;
using System.Collections.Generic;

namespace DorroTia.Client.Product.GameAssistant;

/// <summary>一次电源观测的瞬间：电池、省电与供电不是三个临时字符串，而是一次完整状态。</summary>
public sealed record AssistantPowerObservation(
    bool? Mobile,
    bool? BatteryPresent,
    bool? EnergySaver,
    AssistantPowerSupply Supply,
    int? EffectiveMode)
{
    /// <summary>
    /// Every field is null and the supply is Unknown; each access builds a new instance, but these
    /// still compare equal.
    /// </summary>
    public static AssistantPowerObservation Unknown => new(null, null, null, AssistantPowerSupply.Unknown, null);

    /// <summary>
    /// A null or out-of-range mode falls to "未知"; for example 3 yields "高性能".
    /// </summary>
    public string EffectiveLabel => EffectiveMode switch
    {
        0 => "节能",
        1 => "偏重续航",
        2 => "平衡",
        3 => "高性能",
        4 => "最佳性能",
        5 => "游戏模式",
        6 => "混合现实",
        _ => "未知",
    };
}

public sealed record AssistantSessionBinding(string RecognitionId, Guid SessionId);

public sealed record AssistantDisplayMode(
    int Width,
    int Height,
    int Orientation,
    int BitsPerPixel,
    int Frequency,
    int Flags,
    int FixedOutput,
    int PositionX,
    int PositionY)
{
    /// <summary>
    /// Frequency is left out, so 1920×1080 at 60 Hz matches the same geometry at 144 Hz.
    /// </summary>
    public bool SameGeometry(AssistantDisplayMode other) => Width == other.Width
        && Height == other.Height && Orientation == other.Orientation && BitsPerPixel == other.BitsPerPixel
        && Flags == other.Flags && FixedOutput == other.FixedOutput && PositionX == other.PositionX
        && PositionY == other.PositionY;
    public override string ToString() => $"{Width} × {Height}, {Frequency} Hz, 方向 {Orientation}, {BitsPerPixel} bit";
}

public sealed record AssistantDisplayState(
    string DeviceName,
    string Identity,
    AssistantDisplayMode CurrentMode,
    IReadOnlyList<AssistantDisplayMode> Modes,
    string Detail,
    AssistantDisplayMode? PersistedMode = null);

/// <summary>
/// Displays defaults to empty; properties not given in an initializer keep their type's default.
/// </summary>
public sealed record AssistantMachineState(AssistantPowerState Power, AssistantDisplayState Display)
{
    public IReadOnlyList<AssistantDisplayState> Displays { get; init; } = [];

    public AssistantDesktopGpuState DesktopGpu { get; init; }

    public ReplayInspection Replay { get; init; }

    public AssistantGpuPreferenceState GpuPreference { get; init; }
}
