/*
 * Handles a pipe client's GPU check: it finds exactly one complete, running game session that
 * matches the request's selection. It then samples that session's processes through the
 * IGameGpuProbe and re-reads sessions to confirm the same session and process set lasted through
 * sampling. Session reads go through the full catalog recognition when one is supplied, otherwise
 * straight to the session store, always under a per-call owner string that the finally block
 * releases. An invalid caller scope throws. Cancellation of the caller's own token propagates,
 * while timeouts, ambiguity, handoffs and the filtered read failures become a result with Unknown
 * evidence and an explanatory message.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using DorroTia.Client.Contracts;
using DorroTia.Client.Product.Discovery;
using DorroTia.Client.Service.GameRecognition;

namespace DorroTia.Client.Service.GameAssistantDiagnostics;

internal sealed class ServiceGameGpuCheck
{
    private readonly GameSessionStore sessions;
    private readonly IGameGpuProbe probe;
    private readonly ServiceFullCatalogRecognition? fullCatalog;
    /// <summary>
    /// When null, results are stamped with DateTimeOffset.UtcNow.
    /// </summary>
    private readonly Func<DateTimeOffset>? clock;
    /// <summary>
    /// When null, Task.Delay paces the polling loop.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task>? delay;
    public ServiceGameGpuCheck(
        GameSessionStore sessions,
        IGameGpuProbe probe,
        ServiceFullCatalogRecognition? fullCatalog = null,
        Func<DateTimeOffset>? clock = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        this.sessions = sessions;
        this.probe = probe;
        this.fullCatalog = fullCatalog;
        this.clock = clock;
        this.delay = delay;
    }

    [SuppressMessage("Maintainability", "MA0051:Method is too long", Justification = "Revalidates client-game pipe pins, bounds, bounded session handoff, and cleanup atomically.")]
    internal async Task<GameGpuCheckResult> CheckAsync(GameGpuCheckRequest request, PipeCallerIdentity caller,
        CancellationToken token)
    {
        // The caller process obtained here supplies the Windows session id later passed to the
        // probe.
        if (!caller.HasValidTokenScope || !caller.TryGetProcess(out var sameCaller)) {
            throw new InvalidDataException("CALLER_SCOPE_UNAVAILABLE");
        }
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Caps the whole check, including polling and sampling, at 8 seconds; the caller's token
        // still cancels it too, and caller exit cancels it through the watcher below.
        lifetime.CancelAfter(TimeSpan.FromSeconds(8));
        using var callerPin = caller.ProcessPin.Retain();
        // Watch until cleanup completes so a normal early return cannot leave a pin registration behind.
        await using var callerExitWatcher = callerPin.WatchExit(lifetime.Cancel);
        // A unique owner per call lets the finally block release only the registrations this check
        // made.
        var owner = "game-gpu-check:" + Guid.NewGuid();
        // Resets revision and observation id so the first read is not tied to any earlier
        // observation.
        var query = request.Selection with { SeenRevision = 0, ObservationId = Guid.Empty };
        try {
            lifetime.Token.ThrowIfCancellationRequested();
            if (callerPin.ReadState() != PipeProcessState.Alive) {
                return Result(null,
                    GameGpuEvidence.Unknown(
                        "无法确认发起体检的客户端仍在运行。"));
            }
            // A monitor scan can retain an observation started by a process that exited before its next
            // full snapshot. Wait for that discovery sweep to reconcile; never retain an arbitrary process.
            var latest = Read();
            var attempts = 0;
            // Polls only while nothing matches and the snapshot is incomplete or a process
            // observation is still pending, at most 16 waits of 250 ms (about 4 seconds) inside
            // the 8-second lifetime; a complete snapshot with no match and nothing pending ends
            // the loop at once.
            while (Select(latest, query) is null && (!latest.ObservationComplete ||
                                                     sessions.ProcessObservationPending) && attempts < 16) {
                await (delay ?? Task.Delay)(TimeSpan.FromMilliseconds(250), lifetime.Token).ConfigureAwait(false);
                // Later reads pass the last revision and observation id seen, tying each read to
                // the previous snapshot.
                query = query with { SeenRevision = latest.Revision, ObservationId = latest.ObservationId };
                latest = Read();
                attempts++;
            }
            var game = Select(latest, query);
            if (game is null) {
                return Result(null,
                    GameGpuEvidence.Unknown(
                        "没有唯一、完整且仍在运行的游戏会话；可能尚未启动、仍在交接或同时运行多个实例。未采样 GPU。"));
            }
            var targets = Identities(game);
            // Capture stable evidence even if the client exits before the sampling interval elapses.
            var evidence = await probe.ProbeAsync(targets, checked((int)sameCaller.SessionId), lifetime.Token)
                .ConfigureAwait(false);
            lifetime.Token.ThrowIfCancellationRequested();
            query = query with { SeenRevision = latest.Revision, ObservationId = latest.ObservationId };
            var stable = Select(Read(), query);
            // Requires the same session id and an identical set of process id plus creation time
            // pairs, so a restarted or handed-off process invalidates the sample.
            var sameJob = stable is not null && stable.SessionId == game.SessionId &&
                          targets.ToHashSet().SetEquals(Identities(stable));
            if (callerPin.ReadState() != PipeProcessState.Alive || stable is null || !sameJob) {
                return Result(game.SessionId,
                    GameGpuEvidence.Unknown(
                        "采样期间游戏退出、进程发生交接或观察不完整；本次 GPU 归因无效，请在稳定游戏会话中重新检查。"));
            }
            // An executable path is reported only when every remaining process shares one image
            // path, compared case-insensitively; otherwise it is null.
            var paths = stable.Processes.Select(p => p.ImagePath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            return Result(game.SessionId, evidence) with {
                GameExecutablePath = paths.Length == 1 ? paths[0] : null
            };
        } catch (OperationCanceledException) when (!token.IsCancellationRequested) {
            return Result(null,
                GameGpuEvidence.Unknown(
                    "GPU 短时检查已超时或客户端已结束；未保留为有效结论。"));
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                                or InvalidOperationException or System.ComponentModel
                                                    .Win32Exception
                                                or NotSupportedException) {
            return Result(null,
                GameGpuEvidence.Unknown(
                    "无法读取完整的游戏 GPU 证据；未将读取失败视为未使用独显。"));
        } finally {
            // Runs on return, timeout and exception alike, so no owner registration outlives the
            // call.
            sessions.ReleaseOwner(owner);
            fullCatalog?.ReleaseOwner(owner);
        }

        // Captures the query variable, so the result carries its RecognitionId, which the with
        // expressions never change.
        GameGpuCheckResult Result(Guid? id, GameGpuEvidence evidence)
            => new(query.RecognitionId, id, (clock ?? (() => DateTimeOffset.UtcNow))(), evidence);

        // Routes reads through the full catalog when present, passing the session store along.
        GameSessionSnapshot Read()
            => fullCatalog is null
                ? sessions.Read(owner, query, lifetime.Token)
                : fullCatalog.Read(sessions, owner, query, lifetime.Token);
    }

    /// <summary>
    /// Builds installation roots with exactly one trailing backslash, so a root C:\Games\X becomes
    /// C:\Games\X\ and does not match a process under C:\Games\XY\. Keeps non-ended sessions with
    /// non-exited processes under a root, or equal to the specified executable when one is given.
    /// Returns a session only if the snapshot is complete, exactly one such session remains, and it
    /// is Running, complete, and all its kept processes are Alive with a creation time.
    /// </summary>
    private static GameSessionStateReport? Select(GameSessionSnapshot snapshot, GameSessionQuery query)
    {
        var roots = query.InstallationRoots
            .Select(static r => DiscoveryPath.Normalize(r, true).TrimEnd('\\') + @"\").ToArray();
        var executable = query.SpecifiedApplicationPath is null
            ? null
            : DiscoveryPath.Normalize(query.SpecifiedApplicationPath);
        var retained = snapshot.Sessions
            .Where(s => s.State != "Ended")
            .Select(s => s with {
                Processes = s.Processes
                    .Where(p => p.State != "Exited" && (executable is null
                        ? roots.Any(root => p.ImagePath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        : p.ImagePath.Equals(executable, StringComparison.OrdinalIgnoreCase)))
                    .ToArray()
            })
            .Where(static s => s.Processes.Count > 0)
            .ToArray();
        // A bounded omitted-session snapshot is not evidence that the only match is unique.
        return snapshot.ObservationComplete && retained.Length == 1 && retained[0]?.State == "Running" &&
            retained[0].ObservationComplete && retained[0].Processes.Count > 0 &&
            !retained[0].Processes.Any(static p => p.State != "Alive" || p.CreationTimeUtcTicks is null)
            ? retained[0]
            : null;
    }

    /// <summary>
    /// The non-null creation time is guaranteed by Select's final check; Distinct drops repeated
    /// identities.
    /// </summary>
    private static ProcessInstanceIdentity[] Identities(GameSessionStateReport game)
        => game.Processes.Select(p => new ProcessInstanceIdentity(p.ProcessId, p.CreationTimeUtcTicks!.Value)).Distinct()
            .ToArray();
}
