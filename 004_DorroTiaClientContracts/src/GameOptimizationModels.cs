namespace DorroTia.Client.Contracts;

/// <summary>Per-selection game optimization policy; disabled by default. Each category is orthogonal:
/// <see cref="CpuPriority"/> raises the game process CPU priority class, <see cref="ExecutionQos"/>
/// opts into EcoQoS. Neither category implies the other.</summary>
public sealed record GameOptimizationConfiguration(
    bool Enabled,
    bool CpuPriority,
    bool ExecutionQos,
    IReadOnlyList<GameSessionQuery> Selections)
{
    /// <summary>
    /// No initializer, so this holds the type's default value unless set with an init; neither the
    /// positional constructor nor Disabled sets it.
    /// </summary>
    public GameCpuAffinityPolicy CpuAffinity { get; init; }

    /// <summary>
    /// Not a positional parameter, so it is left out of Deconstruct but still takes part in record
    /// equality.
    /// </summary>
    public int Version { get; init; } = 1;

    /// <summary>
    /// Built anew on every read: all three flags off, no selections, and Version stays 1.
    /// </summary>
    public static GameOptimizationConfiguration Disabled =>
        new(false, false, false, []);
}

/// <summary>A reapplied process optimization, identified by the atomic PID plus creation time and
/// image name (the durable record identity; never bare mutable state).</summary>
public sealed record GameOptimizationAction(
    uint ProcessId,
    long BirthUtcTicks,
    string ImageName,
    string Kind,
    string State);

/// <summary>Game optimization health for the agent status page.</summary>
public sealed record GameOptimizationStatus(
    bool Enabled,
    int SelectedProducts,
    int RunningSessions,
    int PendingRecovery,
    IReadOnlyList<GameOptimizationAction> Actions,
    string? Error = null)
{
    public int Version { get; init; } = 1;

    /// <summary>
    /// Every count is zero, Actions is empty and Error is null.
    /// </summary>
    public static GameOptimizationStatus Off => new(false, 0, 0, 0, []);
}

/// <summary>Per-selection game performance supervision policy; disabled by default.</summary>
public sealed record GamePerformanceConfiguration(
    bool Enabled,
    IReadOnlyList<GameSessionQuery> Selections)
{
    public static GamePerformanceConfiguration Off => new(false, []);
}

/// <summary>Exact major-schema-1 stream identity: OBS process instance plus the SDK swap-chain id
/// (never duration, runtime kind, or display name).</summary>
public sealed record PerformanceStreamId(ProcessInstanceIdentity Process, ulong SwapChain);

/// <summary>One connected OBS instance's HPM metadata/config binding. Carries only ids and the
/// recognition token (never process state or any DTO-crossing Windows type).</summary>
public sealed record PerformanceCaptureBinding(
    Guid RecordingId,
    Guid CaptureId,
    Guid SessionId,
    string RecognitionId,
    ProcessInstanceIdentity Process);
