/*
 * Immutable result pairing a recognition id, optional session id, timestamp and GPU evidence, plus
 * an optional executable path set by initializer.
 */
using System;

namespace DorroTia.Client.Contracts;

public sealed record GameGpuCheckResult(
    string RecognitionId,
    Guid? SessionId,
    DateTimeOffset At,
    GameGpuEvidence Evidence)
{
    public string? GameExecutablePath { get; init; }
}
