/*
 * Immutable records for game recognition results: one recognized process per process instance,
 * sessions that group those processes, and launch results that list the process keys a launch
 * request produced.
 */
using System;
using System.Collections.Generic;
using DorroTia.Client.Product.Recognition;
using DorroTia.Client.Service.ProcessTree;

namespace DorroTia.Client.Service.GameRecognition;

internal sealed record RecognizedGameProcess(
    string InstallationId,
    string GameId,
    ProcessInstanceKey Key,
    DateTime? CreationTimeUtc,
    string ImagePath,
    GameProcessRole Role,
    ProcessLifetimeState State,
    string Evidence);

internal sealed record RecognizedGameSession(
    Guid SessionId,
    string GameId,
    GameSessionState State,
    bool ObservationComplete,
    IReadOnlyList<RecognizedGameProcess> Processes)
{
    /// <summary>
    /// Not a positional parameter, so it is set only in an object initializer and otherwise keeps
    /// the enum default.
    /// </summary>
    internal GameIdentityKind IdentityKind { get; init; }
}

internal sealed record GameLaunchResult(
    Guid RequestId,
    string InstallationId,
    GameLaunchState State,
    string Evidence,
    IReadOnlyList<ProcessInstanceKey> GameProcesses);
