/*
 * Immutable record bundling recognized sessions, other processes, launches and diagnostics with a
 * generation, version and completeness flag.
 */
using System.Collections.Generic;

namespace DorroTia.Client.Service.GameRecognition;

/// <summary>
/// Record equality compares the list members by reference, not by their contents.
/// </summary>
internal sealed record GameRecognitionResult(
    uint Generation,
    long Version,
    bool ObservationComplete,
    IReadOnlyList<RecognizedGameSession> Sessions,
    IReadOnlyList<RecognizedGameProcess> OtherProcesses,
    IReadOnlyList<GameLaunchResult> Launches,
    IReadOnlyList<string> Diagnostics);
